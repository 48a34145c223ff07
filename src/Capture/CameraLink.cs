/*
 * Connects one camera's RTSP stream and decodes it for preview. Every access unit is counted and
 * passed to UnitReceived. It is then decoded, but a preview frame is converted and raised at most
 * once every 33 ms. Connect serializes callers on a lock and tears down any previous client. The
 * new client is published to _rtsp only after Start succeeds, so Disconnect and IsStreaming never
 * see a half-started one. The decoder is created on first connect and kept across reconnects;
 * Disconnect flushes it and Dispose frees it along with the device client.
 */
using PoomsaeIVR.Codec;
using PoomsaeIVR.Device;
using PoomsaeIVR.Media;

namespace PoomsaeIVR.Capture;

/// <summary>一路相机：设备客户端 + RTSP 码流 + H.264 解码 + 预览。</summary>
public sealed class CameraLink : IDisposable
{
    public CameraLink(int index, string label)
    {
        Index = index;
        Label = label;
    }

    public int Index { get; }
    public string Label { get; }
    public string Host { get; set; } = string.Empty;
    public DeviceClient Device { get; } = new();
    public DeviceStatus? Status { get; set; }

    private RtspClient? _rtsp;
    private VideoDecoder? _decoder;
    private long _lastPreviewMs;
    private long _frames;

    /// <summary>帧到达后的回调，由采集器接入录制器。</summary>
    public event Action<AccessUnit>? UnitReceived;

    /// <summary>
    /// Read atomically to pair with the Interlocked.Increment in OnFrame, so the 64-bit count is
    /// never read half-written.
    /// </summary>
    public long Frames => Interlocked.Read(ref _frames);
    public bool IsStreaming => _rtsp?.IsRunning == true;
    public string? LastError { get; private set; }
    private readonly object _connectGate = new();

    /// <summary>预览帧，节流到约 30fps。</summary>
    public event Action<FrameData>? Preview;
    public event Action<string>? Log;

    /// <summary>连接这台相机的 RTSP。</summary>
    /// <remarks>
    /// 并发的连接请求由 <see cref="_connectGate"/> 串行化。
    /// </remarks>
    public void Connect(string host, CancellationToken token = default)
    {
        lock (_connectGate)
        {
            token.ThrowIfCancellationRequested();
            ConnectLocked(host, token);
        }
    }

    private void ConnectLocked(string host, CancellationToken token)
    {
        // Dropping the old client first means a reconnect never has two clients feeding the same
        // decoder.
        Disconnect();
        LastError = null;
        // ??= reuses the decoder across reconnects; only Dispose frees it and sets it back to
        // null.
        _decoder ??= new VideoDecoder();
        var client = new RtspClient(host, 8554, "/live");
        // Each client log line is prefixed with this camera's label before being re-raised.
        client.Log += message => Log?.Invoke($"[{Label}] {message}");
        client.Frame += OnFrame;
        try
        {
            // 注册撤销挂钩：取消时中止正在进行的连接，而不是等到超时。
            using var _ = token.Register(client.Abort);
            client.Start();
        }
        catch (Exception ex)
        {
            // A cancelled connect leaves LastError empty. Other failures keep their message, and
            // either way the half-built client is unhooked and disposed before the exception
            // propagates.
            if (ex is not OperationCanceledException)
            {
                LastError = ex.Message;
            }
            client.Frame -= OnFrame;
            try { client.Dispose(); } catch { }
            throw;
        }
        // 客户端在 Start() 成功之后才发布到 _rtsp。
        Interlocked.Exchange(ref _rtsp, client);
        // The cancel registration ends with the try block, so a cancel arriving after Start
        // returned is caught here and the just-published client is torn down.
        if (token.IsCancellationRequested)
        {
            Disconnect();
            throw new OperationCanceledException(token);
        }
    }

    public void Disconnect()
    {
        // Swapping _rtsp to null means only one caller gets a given client to stop; later or
        // concurrent calls return early.
        var client = Interlocked.Exchange(ref _rtsp, null);
        if (client is null)
        {
            return;
        }

        // Teardown errors from Stop and Dispose are swallowed so the decoder flush below always
        // runs.
        client.Frame -= OnFrame;
        try { client.Stop(); } catch { }
        try { client.Dispose(); } catch { }
        _decoder?.Flush();
    }

    private void OnFrame(AccessUnit unit)
    {
        Interlocked.Increment(ref _frames);
        UnitReceived?.Invoke(unit);

        // Units arriving at t, t+20 and t+40 ms: t renders, t+20 does not (20 < 33), and t+40
        // does. Every unit is still decoded so the decoder keeps its reference frames.
        var now = Environment.TickCount64;
        var wantPreview = now - _lastPreviewMs >= 33;
        if (wantPreview)
        {
            _lastPreviewMs = now;
        }

        try
        {
            var decoded = _decoder?.Decode(unit.Data, wantPreview);
            if (decoded is not null)
            {
                Preview?.Invoke(decoded);
            }
        }
        catch (Exception ex)
        {
            // Decode errors are recorded rather than thrown, so one bad unit doesn't break the
            // frame callback.
            LastError = ex.Message;
        }
    }

    public void Dispose()
    {
        Disconnect();
        _decoder?.Dispose();
        _decoder = null;
        Device.Dispose();
    }
}
