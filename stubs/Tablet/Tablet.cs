// Stand-in for the tablet's camera app: its state, the HTTP side (/status, /apply, /time) and the RTSP side (/live).
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace TabletStandIn;

/// <summary>
/// One tablet on one loopback address, with the fixed ports the program uses: RTSP 1.0 on 8554 (path /live, RTP over the
/// same TCP connection) and HTTP on 8555.
/// </summary>
public sealed class Tablet(string host, string model, string device, int batteryLevel) : IDisposable
{
    private static readonly string[] Sizes = ["1920x1080", "1280x720", "960x540", "640x360", "320x240", "160x120"];

    private readonly object _gate = new();
    private readonly List<RtspSession> _sessions = [];
    private readonly Queue<long> _recent = new();   // When the frames of the last second were sent
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private TcpListener? _rtsp;
    private TcpListener? _http;
    private Encoder? _encoder;
    private volatile bool _disposed;
    private long _frames;

    public string Host { get; } = host;
    public int Width { get; private set; } = 640;
    public int Height { get; private set; } = 360;
    public int Fps { get; private set; } = 30;
    public long ExposureNs { get; private set; } = 4_000_000;
    public int Iso { get; private set; } = 800;
    public bool AutoIso { get; private set; }
    public long Bitrate { get; private set; } = 2_000_000;

    /// <summary>Binds both ports and starts the encoder.</summary>
    public void Start()
    {
        var address = IPAddress.Parse(Host);
        _rtsp = new TcpListener(address, 8554);
        _http = new TcpListener(address, 8555);
        _rtsp.Start();
        _http.Start();
        StartEncoder();
        new Thread(() => Accept(_rtsp, client => new RtspSession(this, client).Run())) { IsBackground = true }.Start();
        new Thread(() => Accept(_http, Answer)) { IsBackground = true }.Start();
    }

    private void Accept(TcpListener listener, Action<TcpClient> serve)
    {
        while (!_disposed)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch (Exception) { return; }
            new Thread(() =>
            {
                try { serve(client); }
                catch (Exception) { }
                finally { client.Dispose(); }
            }) { IsBackground = true }.Start();
        }
    }

    private void StartEncoder()
    {
        lock (_gate)
        {
            _encoder?.Dispose();
            _encoder = new Encoder(Width, Height, Fps, Bitrate, OnUnit);
        }
    }

    /// <summary>Sends a finished picture to every client that plays.</summary>
    private void OnUnit(List<byte[]> nals, bool key)
    {
        RtspSession[] sessions;
        uint timestamp = RtpNow;
        lock (_gate)
        {
            _frames++;
            long now = _clock.ElapsedMilliseconds;
            _recent.Enqueue(now);
            while (_recent.Count > 0 && now - _recent.Peek() > 1000) _recent.Dequeue();
            sessions = _sessions.ToArray();
        }
        foreach (var session in sessions) session.Send(nals, key, timestamp);
    }

    /// <summary>The 90 kHz media clock.</summary>
    internal uint RtpNow => (uint)(_clock.ElapsedTicks * 90_000 / Stopwatch.Frequency);

    /// <summary>The SDP of the stream, or null while the encoder has not written its parameter sets yet.</summary>
    internal string? Sdp()
    {
        var encoder = _encoder;
        if (encoder is null || encoder.Sps.Length == 0 || encoder.Pps.Length == 0) return null;
        return "v=0\r\n" +
               $"o=- 0 0 IN IP4 {Host}\r\n" +
               "s=live\r\n" +
               $"c=IN IP4 {Host}\r\n" +
               "t=0 0\r\n" +
               "m=video 0 RTP/AVP 96\r\n" +
               "a=rtpmap:96 H264/90000\r\n" +
               "a=fmtp:96 packetization-mode=1;sprop-parameter-sets=" +
               $"{Convert.ToBase64String(encoder.Sps)},{Convert.ToBase64String(encoder.Pps)};profile-level-id={Convert.ToHexString(encoder.Sps, 1, 3)}\r\n" +
               "a=control:trackID=0\r\n";
    }

    internal void Play(RtspSession session)
    {
        lock (_gate) if (!_sessions.Contains(session)) _sessions.Add(session);
    }

    internal void Leave(RtspSession session)
    {
        lock (_gate) _sessions.Remove(session);
    }

    // ---- HTTP ----------------------------------------------------------

    private void Answer(TcpClient client)
    {
        var stream = client.GetStream();
        var request = RtspSession.ReadLine(stream) ?? string.Empty;
        while (!string.IsNullOrEmpty(RtspSession.ReadLine(stream))) { }
        var target = request.Split(' ').ElementAtOrDefault(1) ?? "/";
        var path = target.Split('?')[0];
        var query = target.Contains('?') ? target[(target.IndexOf('?') + 1)..] : string.Empty;

        string? body = path switch
        {
            "/status" => Status(),
            "/apply" => Apply(query) ? "{\"ok\":true}" : "{\"ok\":false}",
            "/time" => JsonSerializer.Serialize(new
            {
                epochMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                nanoTime = (long)(Stopwatch.GetTimestamp() * (1e9 / Stopwatch.Frequency)),
            }),
            _ => null,
        };
        var payload = Encoding.UTF8.GetBytes(body ?? "{}");
        var head = $"HTTP/1.1 {(body is null ? "404 Not Found" : "200 OK")}\r\nContent-Type: application/json\r\n" +
                   $"Content-Length: {payload.Length}\r\nConnection: close\r\n\r\n";
        stream.Write(Encoding.ASCII.GetBytes(head));
        stream.Write(payload);
    }

    private string Status()
    {
        int clients, measured;
        long frames;
        lock (_gate)
        {
            clients = _sessions.Count;
            long now = _clock.ElapsedMilliseconds;
            measured = _recent.Count(t => now - t <= 1000);
            frames = _frames;
        }
        return JsonSerializer.Serialize(new
        {
            streaming = clients > 0,
            width = Width, height = Height, fps = Fps, exposureNs = ExposureNs, iso = Iso, autoIso = AutoIso,
            bitrate = Bitrate, bufferWidth = Width, bufferHeight = Height, measuredFps = (double)measured,
            frames, clients, ip = Host, model, device,
            batteryLevel, batteryPlugged = false, batteryCurrentMa = 350, batteryCurrentSure = true, batteryC = 31.5,
            // No sensor of its own: no frame-rate ceiling (0) and no manual-sensor claim (null), which leaves both to
            // the program's known-device profile, as an older camera app does.
            maxFps = 0, maxBitrate = 20_000_000, api = 34, sizes = Sizes, manual = (bool?)null,
        });
    }

    /// <summary>Applies every value of an /apply request and restarts the encoder; false when one is missing or
    /// malformed.</summary>
    private bool Apply(string query)
    {
        var values = query.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : string.Empty);
        long Read(string name) => values.TryGetValue(name, out var text) && long.TryParse(text, out var number) && number >= 0
            ? number : -1;
        long width = Read("width"), height = Read("height"), fps = Read("fps"), exposure = Read("exposureNs"),
             iso = Read("iso"), autoIso = Read("autoIso"), bitrate = Read("bitrate");
        if (width <= 0 || height <= 0 || fps <= 0 || exposure < 0 || iso < 0 || autoIso is < 0 or > 1 || bitrate <= 0)
            return false;

        lock (_gate)
        {
            (Width, Height, Fps, ExposureNs, Iso, AutoIso, Bitrate) =
                ((int)width, (int)height, (int)fps, exposure, (int)iso, autoIso == 1, bitrate);
            StartEncoder();
        }
        return true;
    }

    public void Dispose()
    {
        _disposed = true;
        _rtsp?.Stop();
        _http?.Stop();
        lock (_gate)
        {
            _encoder?.Dispose();
            _encoder = null;
            foreach (var session in _sessions.ToArray()) session.Close();
        }
    }
}
