// Stand-in for the tablet's camera app: Debian's ffmpeg CLI plays the camera's H.264 encoder.
using System.Diagnostics;

namespace TabletStandIn;

/// <summary>
/// Runs <c>ffmpeg</c> on a test pattern in real time and hands out its output one access unit at a time (split on the
/// access-unit delimiters): the NAL units without start codes, and whether it is a key frame.
/// </summary>
internal sealed class Encoder : IDisposable
{
    private readonly Process _process;
    private readonly Action<List<byte[]>, bool> _unit;
    private readonly Thread _reader;
    private List<byte[]> _nals = [];

    public Encoder(int width, int height, int fps, long bitrate, Action<List<byte[]>, bool> unit)
    {
        _unit = unit;
        var info = new ProcessStartInfo("ffmpeg",
            $"-v error -re -f lavfi -i testsrc2=size={width}x{height}:rate={fps} -c:v libx264 -preset ultrafast " +
            $"-tune zerolatency -g {fps} -b:v {bitrate} -x264-params aud=1 -f h264 -")
        { RedirectStandardOutput = true, RedirectStandardInput = true };
        _process = Process.Start(info) ?? throw new InvalidOperationException("ffmpeg 启动失败");
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "encoder" };
        _reader.Start();
    }

    /// <summary>The latest parameter sets the encoder wrote.</summary>
    public byte[] Sps { get; private set; } = [];
    public byte[] Pps { get; private set; } = [];

    private void ReadLoop()
    {
        var stream = _process.StandardOutput.BaseStream;
        var data = new byte[1 << 20];
        int length = 0;
        try
        {
            while (true)
            {
                if (length == data.Length) Array.Resize(ref data, data.Length * 2);
                int read = stream.Read(data, length, data.Length - length);
                if (read <= 0) return;
                length += read;

                // Every NAL followed by another start code is complete.
                int start = FindStartCode(data, 0, length, out int code);
                if (start < 0) continue;
                while (true)
                {
                    int next = FindStartCode(data, start + code, length, out int nextCode);
                    if (next < 0) break;
                    OnNal(data[(start + code)..next]);
                    start = next;
                    code = nextCode;
                }
                Buffer.BlockCopy(data, start, data, 0, length - start);
                length -= start;
            }
        }
        catch (Exception)
        {
            // The encoder was stopped (an apply restarts it, Dispose ends it).
        }
    }

    private void OnNal(byte[] nal)
    {
        if (nal.Length == 0) return;
        int type = nal[0] & 0x1F;
        if (type == 7) Sps = nal;
        if (type == 8) Pps = nal;
        if (type != 9)
        {
            _nals.Add(nal);
            return;
        }
        // An access-unit delimiter starts the next picture: the one collected so far is complete.
        if (_nals.Count == 0) return;
        var unit = _nals;
        _nals = [];
        _unit(unit, unit.Any(n => (n[0] & 0x1F) == 5));
    }

    /// <summary>Position of the next 3- or 4-byte start code at or after <paramref name="from"/>, or -1.</summary>
    private static int FindStartCode(byte[] data, int from, int length, out int code)
    {
        for (int i = from; i + 2 < length; i++)
        {
            if (data[i] != 0 || data[i + 1] != 0 || data[i + 2] != 1) continue;
            bool four = i > from && data[i - 1] == 0;
            code = four ? 4 : 3;
            return four ? i - 1 : i;
        }
        code = 0;
        return -1;
    }

    public void Dispose()
    {
        try { _process.Kill(); } catch (InvalidOperationException) { }
        _process.WaitForExit(2000);
        _process.Dispose();
    }
}
