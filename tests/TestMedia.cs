using System.Diagnostics;
using PoomsaeIVR.Media;
using PoomsaeIVR.Recording;

namespace PoomsaeIVR.Tests;

/// <summary>Test video from Debian's <c>ffmpeg</c> CLI, written into sessions through the program's RecordingSession.</summary>
internal static class TestMedia
{
    public const int Width = 160, Height = 120, Fps = 30;

    /// <summary>H.264 Annex-B with an access-unit delimiter before every picture and a key frame every 30 frames.</summary>
    public static byte[] Encode(int frames, int width = Width, int height = Height)
    {
        var info = new ProcessStartInfo("ffmpeg",
            $"-v error -f lavfi -i testsrc2=size={width}x{height}:rate={Fps} -frames:v {frames} -c:v libx264 " +
            "-preset ultrafast -tune zerolatency -g 30 -sc_threshold 0 -x264-params aud=1 -f h264 -")
        { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(info)!;
        using var output = new MemoryStream();
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.BaseStream.CopyTo(output);
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error.Result);
        return output.ToArray();
    }

    /// <summary>Splits the stream before each access-unit delimiter (NAL type 9).</summary>
    public static List<byte[]> AccessUnits(byte[] stream)
    {
        var starts = new List<int>();
        for (var i = 0; i + 4 < stream.Length; i++)
            if (stream[i] == 0 && stream[i + 1] == 0 && stream[i + 2] == 0 && stream[i + 3] == 1 && (stream[i + 4] & 0x1F) == 9)
                starts.Add(i);
        starts.Add(stream.Length);
        return starts.Zip(starts.Skip(1), (from, to) => stream[from..to]).ToList();
    }

    public static bool IsKeyFrame(byte[] unit)
    {
        for (var i = 0; i + 3 < unit.Length; i++)
            if (unit[i] == 0 && unit[i + 1] == 0 && unit[i + 2] == 1 && (unit[i + 3] & 0x1F) == 5) return true;
        return false;
    }

    public static AccessUnit Unit(byte[] data, long timeMs) => new()
    {
        Data = data, TimeMs = timeMs, RtpTimestamp = (uint)(timeMs * 90), KeyFrame = IsKeyFrame(data),
    };

    /// <summary>
    /// A two-camera session of <paramref name="frames"/> frames; the second camera starts 50 ms after the first.
    /// Returns the open session, so a caller can keep appending to it.
    /// </summary>
    public static RecordingSession Record(string root, List<byte[]> units, int frames)
    {
        var session = new RecordingSession(root, ["机位 1", "机位 2"], DateTimeOffset.Now.ToUnixTimeMilliseconds());
        for (var i = 0; i < frames; i++)
        {
            session.Append(0, Unit(units[i], TimeOf(i, 0)));
            session.Append(1, Unit(units[i], TimeOf(i, 1)));
        }
        session.Flush();
        return session;
    }

    public static long TimeOf(int frame, int camera) => 1000 + frame * 1000L / Fps + camera * 50;

    public static string TempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "ivr-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}

/// <summary>One recorded session shared by the replay and export tests.</summary>
public sealed class SessionFixture : IDisposable
{
    public const int Frames = 450;

    public SessionFixture()
    {
        Units = TestMedia.AccessUnits(TestMedia.Encode(Frames));
        using var session = TestMedia.Record(TestMedia.TempFolder(), Units, Frames);
        Directory = session.Directory;
    }

    internal List<byte[]> Units { get; }
    public string Directory { get; }

    public void Dispose()
    {
        try { System.IO.Directory.Delete(Path.GetDirectoryName(Directory)!, true); } catch (IOException) { }
    }
}

[CollectionDefinition("session")]
public sealed class SessionCollection : ICollectionFixture<SessionFixture>;
