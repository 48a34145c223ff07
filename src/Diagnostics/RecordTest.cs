/*
 * Records two cameras for a fixed number of seconds into a RecordingSession and returns a process
 * exit code. Each CameraLink's UnitReceived event appends to the session under that link's index,
 * while the main thread flushes the session every 250 ms and prints progress. Cameras are disposed
 * before the final flush and session dispose. The exit code is 0 when at least one frame was
 * written, even if a camera failed to connect.
 */
using System.Diagnostics;
using System.Threading;
using PoomsaeIVR.Capture;
using PoomsaeIVR.Recording;

namespace PoomsaeIVR.Diagnostics;

/// <summary>Drives the recorder without the UI (for unattended testing).</summary>
internal static class RecordTest
{
    public static int Run(string outputDir, int seconds, string[] hosts)
    {
        if (hosts.Length == 0)
        {
            // With no hosts given, the code falls back to two built-in hosts, one per camera.
            hosts = ["192.168.0.8", "192.168.0.9"];
        }

        Directory.CreateDirectory(outputDir);
        var names = new[] { "机位 1", "机位 2" };
        var session = new RecordingSession(outputDir, names, DateTimeOffset.Now.ToUnixTimeMilliseconds());

        var cameras = new CameraLink[names.Length];
        var failures = new List<string>();
        for (var i = 0; i < names.Length; i++)
        {
            // Copy the loop index so each event handler captures its own camera number instead of
            // the shared loop variable.
            var camera = i;
            cameras[i] = new CameraLink(camera, names[camera]);
            cameras[i].UnitReceived += unit => session.Append(camera, unit);
            cameras[i].Log += message => Console.WriteLine(message);
            try
            {
                // Cameras past the end of the host list reuse the last host; with one host, camera
                // 1 gets index Math.Min(1, 0) = 0.
                cameras[i].Connect(hosts[Math.Min(camera, hosts.Length - 1)]);
            }
            catch (Exception ex)
            {
                // A failed connect is only recorded, so the other camera still records and all
                // failures are printed at the end.
                failures.Add($"{names[camera]}：{ex.Message}");
            }
        }

        Console.WriteLine($"录制 {seconds}s → {session.Directory}");
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.Elapsed.TotalSeconds < seconds)
        {
            Thread.Sleep(250);
            session.Flush();
            Console.Write($"\r  {stopwatch.Elapsed.TotalSeconds:0.0}s / {seconds}s  已写 {session.TotalFrames:N0} 帧");
        }

        Console.WriteLine();
        foreach (var camera in cameras)
        {
            camera.Dispose();
        }

        var frames = session.TotalFrames;
        var bytes = session.TotalBytes;
        session.Flush();
        session.Dispose();

        Console.WriteLine($"完成：{frames:N0} 帧 / {bytes / 1048576.0:0.0} MB");
        Console.WriteLine($"  cam1.h264 + cam1.idx = {session.DataPath(0)}");
        foreach (var failure in failures)
        {
            Console.WriteLine($"  连接失败 {failure}");
        }

        // Only an empty recording fails the run; connection failures alone do not change the exit
        // code.
        return frames > 0 ? 0 : 1;
    }
}
