/*
 * Plays one RTSP session over a single TCP connection. Start connects and runs the
 * request/response handshake on the caller's thread, then hands reading to a pump thread while a
 * second thread sends a keep-alive request about every 15 seconds. All reads go through the _rx
 * buffer and its _rxPos/_rxLen cursors: first the handshake reads, and after Start only the pump
 * does, so interleaved packets and text replies are parsed from one byte sequence in order. Writes
 * from the handshake, Stop and the keep-alive thread take _writeLock. RTP payloads are rebuilt
 * into Annex B access units in _au and raised through Frame, stamped with a local millisecond time
 * derived from the latest RTCP sender report.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PoomsaeIVR.Media;

/// <summary>
/// 最小可用的 RTSP 1.0 客户端，只为了对接平板上的直播。
///
/// 协议面很小：OPTIONS / DESCRIBE / SETUP / PLAY + 拿到 TCP 上交织的 RTP 就够了。
///
/// 设计要点：
///   1. 用 TCP interleaved（`$` 帧）收发 RTP，跨网段 / 经过 NAT 时比 UDP 稳得多；
///   2. 完成码流重组（RFC 6184）：单 NAL、分片 NAL、STAP-A 聚合；
///      码流自带参数集时沿用码流里的，关键帧缺参数集时才用 SDP 里的 SPS/PPS 补上；
///   3. 每个客户端独立线程读，拼好的访问单元通过 Frame 事件交出；
///   4. 用 RTCP SR 把 RTP 时间戳映射到本机时钟。
/// </summary>
public sealed class RtspClient : IDisposable
{
    /// <summary>和平板端约定好的交织通道：0 是视频 RTP，1 是 RTCP。</summary>
    private const int RtpChannel = 0, RtcpChannel = 1;

    /// <summary>
    /// Prepended to every NAL unit placed in _au, so access units are delivered in Annex B form.
    /// </summary>
    private static readonly byte[] StartCode = { 0, 0, 0, 1 };

    private readonly string _host;
    private readonly int _port;
    private readonly string _url;

    /// <summary>
    /// Created in Start and set back to null by CloseTransport. Stop and SendNoReply test _stream
    /// for null to see whether a connection is open.
    /// </summary>
    private TcpClient _tcp = null!;
    private NetworkStream _stream = null!;
    private Thread? _pump;
    private Thread? _keepAlive;
    /// <summary>
    /// _running is read by the pump and keep-alive threads and cleared by Stop or by the pump
    /// itself. _aborted is set by Abort and never cleared, and _abortCts is never reset, so an
    /// aborted instance fails every later Start with OperationCanceledException.
    /// </summary>
    private volatile bool _running;
    private volatile bool _aborted;
    private readonly CancellationTokenSource _abortCts = new();
    private readonly object _writeLock = new();

    // ---- RTSP 会话状态 ----
    private string _session = string.Empty;
    /// <summary>
    /// CSeq counter, incremented before each request, so the first request carries 1.
    /// </summary>
    private int _cseq;

    // ---- 自实现的收包缓冲（不使用 StreamReader）----
    //
    // 走 StreamReader 的话「读一行」会把 TCP 上紧跟在头部后面的 RTP 数据一并吸进读缓冲，
    // 之后再取 NetworkStream 就对不上偏移了，视频会悄悄花掉。
    private readonly byte[] _rx = new byte[256 * 1024];
    /// <summary>
    /// The unread bytes in _rx run from _rxPos up to _rxLen.
    /// </summary>
    private int _rxPos, _rxLen;

    // ---- H.264 重组 ----
    private byte[] _sps = Array.Empty<byte>();
    private byte[] _pps = Array.Empty<byte>();
    /// <summary>
    /// The current access unit in Annex B form. _auTs is its RTP timestamp; _auHasSps and _auKey
    /// record whether an SPS (type 7) or an IDR slice (type 5) has been appended.
    /// </summary>
    private readonly MemoryStream _au = new(256 * 1024);
    private uint _auTs;
    private bool _auHasSps, _auKey;

    // ---- 时间同步：用 RTCP SR 把 RTP 时间戳映射到本机时钟 ----
    private bool _hasSr;
    private uint _srRtp;
    /// <summary>
    /// Values from the last sender report: its RTP timestamp and the local NowMs time it arrived.
    /// The report's NTP time is not used.
    /// </summary>
    private long _srArrivalMs;
    /// <summary>
    /// Holds one interleaved payload and is reused for every packet, so its contents are valid only
    /// until the next ReadInterleaved.
    /// </summary>
    private readonly byte[] _payload = new byte[64 * 1024 + 6 * 1024];
    /// <summary>
    /// NowMs adds the monotonic tick delta to the wall clock captured here, so later changes to the
    /// system clock do not shift frame times.
    /// </summary>
    private readonly long _tickBase = Environment.TickCount64;
    private readonly long _wallBase = DateTimeOffset.Now.ToUnixTimeMilliseconds();

    /// <summary>
    /// Raised synchronously from CompleteAccessUnit, normally on the pump thread. It can also fire
    /// on the thread calling Start, when RTP arrives ahead of a handshake reply.
    /// </summary>
    public event Action<AccessUnit>? Frame;
    public event Action<string>? Log;

    public string Host => _host;
    public long FramesReceived { get; private set; }
    public long BytesReceived { get; private set; }
    public bool IsRunning => _running;

    /// <summary>
    /// The defaults give port 8554 and path /live.
    /// </summary>
    public RtspClient(string host, int port = 8554, string path = "/live")
    {
        _host = host;
        _port = port;
        _url = $"rtsp://{host}:{port}{path}";
    }

    public byte[] Sps => _sps;
    public byte[] Pps => _pps;

    /// <summary>建立连接并开始接收码流。失败时抛出异常（由调用方负责超时与重试策略）。</summary>
    public void Start()
    {
        // A second call while streaming does nothing.
        if (_running) return;
        // A retry after a failed handshake starts with no session id and no bytes left from it.
        _session = string.Empty;
        _rxPos = _rxLen = 0;

        _tcp = new TcpClient
        {
            NoDelay = true,
            ReceiveBufferSize = 8 * 1024 * 1024
        };

        try
        {
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(_abortCts.Token);
            // The 4-second connect limit is linked to _abortCts. A timeout becomes
            // TimeoutException, while an Abort lets the cancellation propagate.
            connectCts.CancelAfter(4000);
            try
            {
                _tcp.ConnectAsync(_host, _port, connectCts.Token).AsTask().GetAwaiter().GetResult();
            }
            catch (OperationCanceledException) when (!_aborted)
            {
                throw new TimeoutException($"{_host}:{_port} 连接超时");
            }

            _stream = _tcp.GetStream();
            // During the handshake a read fails after 5 seconds without data.
            _stream.ReadTimeout = 5000;

            Handshake();

            // While streaming, a read may wait 20 seconds; a longer silence makes Read throw and
            // ends the pump.
            _stream.ReadTimeout = 20000;
            if (_aborted) throw new OperationCanceledException();
        }
        catch (Exception)
        {
            // Any failure, including a handshake error, closes the socket so the next Start begins
            // on a new connection. After Abort the caller sees OperationCanceledException instead
            // of the original error.
            CloseTransport();
            if (_aborted) throw new OperationCanceledException();
            throw;
        }

        // _running must be true before the threads start, because both loops exit as soon as they
        // see it false.
        _running = true;
        _pump = new Thread(PumpLoop) { IsBackground = true, Name = "rtsp-" + _host };
        _pump.Start();
        _keepAlive = new Thread(KeepAliveLoop) { IsBackground = true, Name = "rtsp-keep-" + _host };
        _keepAlive.Start();

        Log?.Invoke($"{_host} 已连接 {_url}");
    }

    public void Stop()
    {
        // This also passes when the pump has already stopped on its own, since _stream is still
        // set then, so the socket is closed in either case.
        if (!_running && _stream == null) return;
        _running = false;

        // TEARDOWN is sent without waiting for a reply, and a failed write is ignored.
        try { SendNoReply("TEARDOWN", _url); } catch { }

        // Closing the socket makes the pump's blocking Read return or throw, so the joins below
        // can finish. Each join waits at most 800 ms.
        CloseTransport();

        _pump?.Join(800);
        _keepAlive?.Join(800);
        _pump = null;
        _keepAlive = null;
    }

    /// <summary>立即取消正在进行的连接或读取，可从任何线程调用（比如用户点停止时）。</summary>
    public void Abort()
    {
        // Disposing the TcpClient breaks a pending connect or read. The fields are cleared later
        // by CloseTransport, from Start's failure path or from Stop.
        _aborted = true;
        try { _abortCts.Cancel(); } catch { }
        try { _tcp?.Dispose(); } catch { }
    }

    private void CloseTransport()
    {
        try { _stream?.Dispose(); } catch { }
        try { _tcp?.Dispose(); } catch { }
        _stream = null!;
        _tcp = null!;
    }

    // ============================================================
    // 握手
    // ============================================================

    private void Handshake()
    {
        // The OPTIONS result is not checked; DESCRIBE runs regardless.
        SendRequest("OPTIONS", _url, string.Empty);

        // DESCRIBE 在平板侧可能比服务端就绪更晚，短间隔轮询一小段时间即可。
        var sdp = string.Empty;
        // Up to 25 attempts with a 300 ms pause each, about 7.5 seconds of waiting plus request
        // time. An attempt succeeds only with status 200 and an SDP body containing m=video. Abort
        // ends the wait at once, because the token's wait handle becomes signalled.
        for (var i = 0; i < 25; i++)
        {
            var describe = SendRequest("DESCRIBE", _url, "Accept: application/sdp\r\n");
            if (describe.Status == 200 && describe.Body.Contains("m=video", StringComparison.Ordinal))
            {
                sdp = describe.Body;
                break;
            }
            if (_abortCts.Token.WaitHandle.WaitOne(300)) throw new OperationCanceledException();
        }
        if (sdp.Length == 0)
        {
            throw new IOException("平板未就绪（SDP 获取失败），请确认平板正在直播");
        }
        // SPS and PPS from the SDP are stored before SETUP, so they are ready when the first
        // keyframe arrives.
        ParseSdp(sdp);

        // Requests RTP and RTCP interleaved on channels 0 and 1, matching RtpChannel and
        // RtcpChannel. SendRequest stores the reply's Session header, which PLAY then carries.
        var setup = SendRequest("SETUP", _url + "/trackID=0", "Transport: RTP/AVP/TCP;unicast;interleaved=0-1\r\n");
        if (setup.Status != 200)
        {
            throw new IOException($"SETUP 失败：{setup.Status}");
        }

        var play = SendRequest("PLAY", _url, "Range: npt=0.000-\r\n");
        if (play.Status != 200)
        {
            throw new IOException($"PLAY 失败：{play.Status}");
        }
    }

    /// <summary>读取平板在 SDP 里带的参数集（sprop-parameter-sets）。</summary>
    private void ParseSdp(string sdp)
    {
        // Lines are split on LF, and Trim removes a trailing CR. For "a=fmtp:96
        // packetization-mode=1;sprop-parameter-sets=A,B;x=1" the value is cut at the following
        // ';', giving A as the SPS and B as the PPS.
        foreach (var raw in sdp.Split('\n'))
        {
            var line = raw.Trim();
            if (!line.StartsWith("a=fmtp:", StringComparison.Ordinal)) continue;

            var markerIndex = line.IndexOf("sprop-parameter-sets=", StringComparison.Ordinal);
            if (markerIndex < 0) continue;
            // First entry is SPS, second PPS; the value ends at the next ';' parameter. A later fmtp
            // line overwrites earlier values.
            var sets = line[(markerIndex + "sprop-parameter-sets=".Length)..].Split(';')[0].Trim()
                .Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (sets.Length >= 1) _sps = SafeBase64(sets[0].Trim());
            if (sets.Length >= 2) _pps = SafeBase64(sets[1].Trim());
        }

        if (_sps.Length == 0)
        {
            Log?.Invoke($"{_host} SDP 中没有参数集，将依赖码流内的 SPS/PPS");
        }
    }

    /// <summary>
    /// Malformed Base64 gives an empty array. An empty SPS turns off the keyframe patching in
    /// CompleteAccessUnit, which checks _sps.Length.
    /// </summary>
    private static byte[] SafeBase64(string text)
    {
        try { return Convert.FromBase64String(text); }
        catch { return Array.Empty<byte>(); }
    }

    // ============================================================
    // 请求 / 响应
    // ============================================================

    private (int Status, string Body) SendRequest(string method, string url, string extraHeaders)
    {
        // Writes and then reads on the same thread; it is called only from Handshake, before the
        // pump starts reading.
        WriteRequest(method, url, extraHeaders);

        var response = ReadResponse();
        if (response.Headers.TryGetValue("Session", out var session))
        {
            // Session 后面可能带 ";timeout=..."，后续只带会话号即可。
            var semicolon = session.IndexOf(';');
            _session = semicolon > 0 ? session[..semicolon] : session;
        }

        // Non-200 replies are logged, except for OPTIONS; the status is returned for the caller to
        // act on.
        if (response.Status != 200 && method != "OPTIONS")
        {
            Log?.Invoke($"{_host} {method} -> {response.Status}");
        }

        return (response.Status, response.Body);
    }

    /// <summary>
    /// Used after the pump has taken over reading. The server's reply is consumed later by the pump
    /// through DrainMessage, like any message that does not start with '$'.
    /// </summary>
    private void SendNoReply(string method, string url)
    {
        if (_stream == null) return;
        WriteRequest(method, url, string.Empty);
    }

    private void WriteRequest(string method, string url, string extraHeaders)
    {
        var sb = new StringBuilder(256);
        sb.Append(method).Append(' ').Append(url).Append(" RTSP/1.0\r\n");
        sb.Append("CSeq: ").Append(++_cseq).Append("\r\n");
        sb.Append("User-Agent: PoomsaeIVR/1.0\r\n");
        if (_session.Length > 0)
        {
            sb.Append("Session: ").Append(_session).Append("\r\n");
        }
        // extraHeaders must end in CRLF itself; the bare CRLF after it ends the header block.
        sb.Append(extraHeaders);
        sb.Append("\r\n");

        var bytes = Encoding.ASCII.GetBytes(sb.ToString());
        // Keeps writes from Stop and the keep-alive thread from interleaving on the socket.
        lock (_writeLock)
        {
            _stream.Write(bytes);
            _stream.Flush();
        }
    }

    /// <summary>读取一个 RTSP 响应；读到的交织 RTP 帧当场交给重组器，不丢。</summary>
    private (int Status, Dictionary<string, string> Headers, string Body) ReadResponse()
    {
        // 响应之前收到的交织帧全部当场消化掉。
        while (true)
        {
            // A reply may be preceded by interleaved frames, such as RTP sent right after PLAY;
            // these are decoded here, not skipped. EnsureData also ensures _rx[_rxPos] is
            // readable.
            if (!EnsureData()) throw new IOException("RTSP 连接已断开");
            if (_rx[_rxPos] != (byte)'$') break;
            ReadInterleaved();
        }

        // For "RTSP/1.0 200 OK", parts[1] is "200"; a line that does not parse leaves status at 0.
        var statusLine = ReadLine();
        var status = 0;
        var parts = statusLine.Split(' ');
        if (parts.Length > 1) int.TryParse(parts[1], out status);

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (true)
        {
            var line = ReadLine();
            if (line.Length == 0) break;
            var colon = line.IndexOf(':');
            if (colon > 0)
            {
                // Header names are case-insensitive, and a repeated header keeps its last value.
                headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
        }

        var body = string.Empty;
        // A body is read only when its length is between 1 byte and 1 MiB.
        if (headers.TryGetValue("Content-Length", out var lengthText)
            && int.TryParse(lengthText, out var length)
            && length > 0 && length < 1024 * 1024)
        {
            var buffer = new byte[length];
            ReadExact(buffer, 0, length);
            body = Encoding.UTF8.GetString(buffer);
        }

        return (status, headers, body);
    }

    // ============================================================
    // 收包线程
    // ============================================================

    private void PumpLoop()
    {
        // Each pass consumes one whole interleaved frame or one text message, so the next byte is
        // expected to start a new message.
        while (_running)
        {
            try
            {
                if (!EnsureData()) break;
                if (_rx[_rxPos] == '$')
                {
                    ReadInterleaved();
                }
                else
                {
                    // 服务端主动发来的请求（极少见）整条丢弃，不影响会话。
                    DrainMessage();
                }
            }
            catch (Exception ex)
            {
                if (_running) Log?.Invoke($"{_host} 读取失败：{ex.GetType().Name} {ex.Message}");
                break;
            }
        }

        // Still running here means the loop ended because of the connection rather than Stop, so
        // the client marks itself stopped and reports the drop.
        if (_running)
        {
            _running = false;
            Log?.Invoke($"{_host} 码流中断");
        }
    }

    private void DrainMessage()
    {
        // 请求行、头部连同正文（Content-Length）一起读掉，正文不会被当成下一条消息
        ReadResponse();
    }

    private void KeepAliveLoop()
    {
        // The loop checks _running every second, so Stop is noticed within a second. GET_PARAMETER
        // goes out on every 15th tick, about every 15 seconds, and a failed write ends the loop.
        var ticks = 0;
        while (_running)
        {
            Thread.Sleep(1000);
            if (!_running) return;
            if (++ticks < 15) continue;
            ticks = 0;
            try { SendNoReply("GET_PARAMETER", _url); }
            catch { break; }
        }
    }

    // ============================================================
    // 读取底层
    // ============================================================

    /// <summary>保证读缓冲里有数据可读，没有时阻塞读一次。返回 false 表示连接已关闭。</summary>
    private bool EnsureData()
    {
        // Refills only when the buffer is empty, starting again at index 0. A Read returning 0
        // means the peer has closed the connection.
        if (_rxPos < _rxLen) return true;
        _rxPos = 0;
        _rxLen = 0;
        var read = _stream.Read(_rx, 0, _rx.Length);
        if (read <= 0) return false;
        _rxLen = read;
        BytesReceived += read;
        return true;
    }

    private string ReadLine()
    {
        var sb = new StringBuilder(128);
        while (true)
        {
            if (!EnsureData()) throw new IOException("RTSP 连接已断开");
            // Bytes map to characters one to one. CR is dropped and LF ends the line; a line over
            // 8192 characters is returned in pieces.
            var b = _rx[_rxPos++];
            if (b == '\n') break;
            if (b != '\r') sb.Append((char)b);
            if (sb.Length > 8192) break;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Copies what is already buffered first, then refills _rx from the stream until count bytes
    /// are delivered. The connection closing midway throws.
    /// </summary>
    private void ReadExact(byte[] target, int offset, int count)
    {
        while (count > 0)
        {
            if (_rxPos >= _rxLen)
            {
                _rxPos = 0;
                _rxLen = 0;
                var read = _stream.Read(_rx, 0, _rx.Length);
                if (read <= 0) throw new IOException("RTSP 连接已断开");
                _rxLen = read;
                BytesReceived += read;
            }
            var n = Math.Min(count, _rxLen - _rxPos);
            Buffer.BlockCopy(_rx, _rxPos, target, offset, n);
            _rxPos += n;
            offset += n;
            count -= n;
        }
    }

    /// <summary>解析一帧 TCP 交织数据：`$` + 通道 + 长度(2) + 负载。</summary>
    private void ReadInterleaved()
    {
        // The 4-byte header may straddle the end of _rx, so it is pulled in whole first.
        // _rx[_rxPos] is the '$' the caller has already checked.
        EnsureBuffered(4);
        var channel = _rx[_rxPos + 1];
        // The length is big-endian: 0x05 0xDC gives 1500 bytes of payload.
        var length = (_rx[_rxPos + 2] << 8) | _rx[_rxPos + 3];
        _rxPos += 4;

        // An empty frame is skipped. A frame too big for _payload is read into a throwaway array
        // so the stream stays aligned.
        if (length <= 0 || length > _payload.Length)
        {
            if (length > 0) ReadExact(new byte[length], 0, length);
            return;
        }

        ReadExact(_payload, 0, length);

        // Payloads on other channels are read and dropped.
        if (channel == RtpChannel)
        {
            HandleRtp(_payload, length);
        }
        else if (channel == RtcpChannel)
        {
            HandleRtcp(_payload, length);
        }
    }

    /// <summary>
    /// Moves the unread bytes to the start of _rx before reading more, so the needed bytes end up
    /// contiguous.
    /// </summary>
    private void EnsureBuffered(int count)
    {
        while (_rxLen - _rxPos < count)
        {
            // 已经消化掉的部分整体前移，腾出尾部空间。
            if (_rxPos > 0)
            {
                var remaining = _rxLen - _rxPos;
                Buffer.BlockCopy(_rx, _rxPos, _rx, 0, remaining);
                _rxLen = remaining;
                _rxPos = 0;
            }
            var read = _stream.Read(_rx, _rxLen, _rx.Length - _rxLen);
            if (read <= 0) throw new IOException("RTSP 连接已断开");
            _rxLen += read;
            BytesReceived += read;
        }
    }

    // ============================================================
    // RTP / H.264 重组（RFC 6184）
    // ============================================================

    private void HandleRtp(byte[] data, int length)
    {
        // A packet shorter than the fixed 12-byte RTP header is dropped.
        if (length < 12) return;

        var b0 = data[0];
        var marker = (data[1] & 0x80) != 0;
        var csrcCount = b0 & 0x0F;
        var hasExtension = (b0 & 0x10) != 0;
        var timestamp = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(4));

        // The payload offset skips the fixed header, the CSRCs and any extension. With CC 2 and an
        // extension length word of 3, offset is 12 + 8 = 20, then 20 + 4 + 12 = 36.
        var offset = 12 + csrcCount * 4;
        if (hasExtension)
        {
            if (length < offset + 4) return;
            var ext = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset + 2));
            offset += 4 + ext * 4;
        }
        // A packet with no payload left is dropped.
        if (offset >= length) return;

        // 一个访问单元开始时 RTP 时间戳一定变化，作为重组断帧的兜底（万一某个 marker 位丢失）。
        if (_au.Length > 0 && timestamp != _auTs)
        {
            CompleteAccessUnit();
        }

        // Takes the low 5 bits of the first payload byte: 24 is STAP-A, 28 is FU-A, and anything
        // else is a single NAL unit copied as it is.
        var nal = data[offset] & 0x1F;
        if (nal == 24)
        {
            HandleStapA(data, offset + 1, length, timestamp, marker);
            return;
        }
        if (nal == 28)
        {
            HandleFuA(data, offset, length, timestamp, marker);
            return;
        }

        AppendNal(data, offset, length - offset, timestamp);
        // The marker bit ends the access unit.
        if (marker) CompleteAccessUnit();
    }

    private void AppendNal(byte[] data, int offset, int size, uint ts)
    {
        if (size <= 0) return;
        // The first NAL unit of an access unit sets its timestamp.
        if (_au.Length == 0) _auTs = ts;

        _au.Write(StartCode, 0, StartCode.Length);
        _au.Write(data, offset, size);

        var type = data[offset] & 0x1F;
        if (type == 7) _auHasSps = true;
        if (type == 5) _auKey = true;
    }

    private void HandleStapA(byte[] data, int offset, int length, uint ts, bool marker)
    {
        if (_au.Length == 0) _auTs = ts;

        // Each aggregated unit is a 2-byte size followed by the NAL, for example 00 05 then five
        // NAL bytes. A zero size, or one running past the packet, stops parsing of the rest.
        while (offset + 2 <= length)
        {
            var size = (data[offset] << 8) | data[offset + 1];
            offset += 2;
            if (size <= 0 || offset + size > length) break;
            AppendNal(data, offset, size, ts);
            offset += size;
        }

        if (marker) CompleteAccessUnit();
    }

    private void HandleFuA(byte[] data, int offset, int length, uint ts, bool marker)
    {
        if (offset + 2 > length) return;

        var indicator = data[offset];
        var header = data[offset + 1];
        // The FU header carries the start and end flags and the real NAL type. The NAL header is
        // rebuilt from the indicator's top three bits and that type, so indicator 0x7C with header
        // 0x85 gives a starting IDR fragment and header byte 0x65.
        var start = (header & 0x80) != 0;
        var end = (header & 0x40) != 0;
        var nalType = header & 0x1F;

        if (start)
        {
            // A start fragment with a new timestamp first closes whatever is pending.
            if (_au.Length > 0 && ts != _auTs) CompleteAccessUnit();
            _auTs = ts;
            _au.Write(StartCode, 0, StartCode.Length);
            _au.WriteByte((byte)((indicator & 0xE0) | nalType));
        }

        // Fragment data is appended only if something is already buffered; otherwise the fragment
        // has no header to follow and is dropped.
        if (_au.Length > 0)
        {
            _au.Write(data, offset + 2, length - offset - 2);
        }

        if (nalType == 7) _auHasSps = true;
        if (nalType == 5) _auKey = true;

        // Only an end fragment with the marker set closes the unit here; otherwise a timestamp
        // change closes it later.
        if (end && marker) CompleteAccessUnit();
    }

    private void CompleteAccessUnit()
    {
        // The state is copied and reset before Frame is raised, so a handler gets a new array it
        // can keep.
        if (_au.Length == 0) return;

        var data = _au.ToArray();
        var ts = _auTs;
        var key = _auKey;
        var hasSps = _auHasSps;
        _au.SetLength(0);
        _auKey = false;
        _auHasSps = false;

        // 码流自带 SPS 就沿用；只有关键帧里缺参数集时才拿 SDP 的补上。
        if (key && !hasSps && _sps.Length > 0)
        {
            var prefixed = new byte[2 * StartCode.Length + _sps.Length + _pps.Length];
            var p = 0;
            Buffer.BlockCopy(StartCode, 0, prefixed, p, StartCode.Length); p += StartCode.Length;
            Buffer.BlockCopy(_sps, 0, prefixed, p, _sps.Length); p += _sps.Length;
            Buffer.BlockCopy(StartCode, 0, prefixed, p, StartCode.Length); p += StartCode.Length;
            Buffer.BlockCopy(_pps, 0, prefixed, p, _pps.Length); p += _pps.Length;

            var combined = new byte[prefixed.Length + data.Length];
            Buffer.BlockCopy(prefixed, 0, combined, 0, prefixed.Length);
            Buffer.BlockCopy(data, 0, combined, prefixed.Length, data.Length);
            data = combined;
        }

        FramesReceived++;
        var arrival = NowMs();
        // TimeMs is the sender-report based time when available; ArrivalMs is always the local
        // time at completion.
        var frame = new AccessUnit { Data = data, RtpTimestamp = ts, TimeMs = MapToPcClock(ts, arrival), KeyFrame = key, ArrivalMs = arrival };
        Frame?.Invoke(frame);
    }

    /// <summary>优先用 RTCP SR 锁定的对应关系；否则退回到「到达时刻」。</summary>
    private long MapToPcClock(uint rtpTs, long arrivalMs)
    {
        // The signed cast keeps deltas correct across a 32-bit wrap, and dividing by 90 turns 90
        // kHz ticks into ms. So 180000 ticks after the report map to the report's arrival time +
        // 2000 ms.
        if (!_hasSr) return arrivalMs;
        var deltaTicks = (int)(rtpTs - _srRtp);
        var mapped = _srArrivalMs + deltaTicks / 90d;

        // 映射结果异常（相对刚收到的包太远）时退回到到达时刻。
        if (mapped > arrivalMs + 400 || mapped < arrivalMs - 10_000) return arrivalMs;
        // Reached only when mapped lies between arrival - 10 s and arrival + 400 ms.
        return (long)Math.Round(mapped);
    }

    private void HandleRtcp(byte[] data, int length)
    {
        var offset = 0;
        // Walks a compound RTCP packet. The length field counts 32-bit words minus one, so a value
        // of 6 means 28 bytes.
        while (offset + 8 <= length)
        {
            var pt = data[offset + 1];
            var words = (BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset + 2)) + 1) * 4;
            if (words < 8 || offset + words > length) break;
            // Packet type 200 is a sender report. Its RTP timestamp sits at byte 16, after the
            // 4-byte header, the sender SSRC and the 8-byte NTP time.
            if (pt == 200 && words >= 20)
            {
                _srRtp = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset + 16));
                _srArrivalMs = NowMs();
                _hasSr = true;
            }
            offset += words;
        }
    }

    private long NowMs() => _wallBase + (Environment.TickCount64 - _tickBase);

    public void Dispose()
    {
        // Stop closes the connection and joins the threads before disposing the access-unit buffer
        // they write to.
        Stop();
        _au.Dispose();
    }
}
