// Stand-in for the tablet's camera app: one RTSP 1.0 client connection, with RTP and RTCP interleaved on it.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace TabletStandIn;

/// <summary>
/// Answers OPTIONS, DESCRIBE, SETUP, PLAY, GET_PARAMETER and TEARDOWN; once playing, sends each picture from the next key
/// frame on as RTP on channel 0 (single NAL units, FU-A above 1400 bytes, SPS and PPS in one STAP-A) and a sender report
/// on channel 1 about once a second.
/// </summary>
internal sealed class RtspSession(Tablet tablet, TcpClient client)
{
    private const int MaxPayload = 1400;

    private readonly NetworkStream _stream = client.GetStream();
    private readonly object _write = new();
    private readonly string _id = Random.Shared.Next(100000, 999999).ToString();
    private readonly uint _ssrc = (uint)Random.Shared.Next();
    private ushort _sequence = (ushort)Random.Shared.Next(0, ushort.MaxValue);
    private bool _keySeen;
    private uint _packets, _octets;
    private long _lastReport = long.MinValue;

    public void Run()
    {
        try
        {
            while (true)
            {
                var requestLine = ReadLine(_stream);
                if (requestLine is null) return;
                if (requestLine.Length == 0) continue;
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (var line = ReadLine(_stream); !string.IsNullOrEmpty(line); line = ReadLine(_stream))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
                }
                if (headers.TryGetValue("Content-Length", out var length) && int.TryParse(length, out var skip))
                    _stream.ReadExactly(new byte[skip]);

                var cseq = headers.GetValueOrDefault("CSeq", "0");
                switch (requestLine.Split(' ')[0])
                {
                    case "OPTIONS":
                        Reply(cseq, "200 OK", "Public: OPTIONS, DESCRIBE, SETUP, PLAY, GET_PARAMETER, TEARDOWN\r\n");
                        break;
                    case "DESCRIBE":
                        var sdp = tablet.Sdp();
                        if (sdp is null) Reply(cseq, "503 Service Unavailable", string.Empty);
                        else Reply(cseq, "200 OK", $"Content-Base: rtsp://{tablet.Host}:8554/live/\r\nContent-Type: application/sdp\r\n", sdp);
                        break;
                    case "SETUP":
                        Reply(cseq, "200 OK", $"Transport: RTP/AVP/TCP;unicast;interleaved=0-1;ssrc={_ssrc:X8}\r\nSession: {_id};timeout=60\r\n");
                        break;
                    case "PLAY":
                        Reply(cseq, "200 OK", $"Session: {_id}\r\nRange: npt=0.000-\r\n");
                        tablet.Play(this);
                        break;
                    case "GET_PARAMETER":
                        Reply(cseq, "200 OK", $"Session: {_id}\r\n");
                        break;
                    case "TEARDOWN":
                        Reply(cseq, "200 OK", $"Session: {_id}\r\n");
                        return;
                    default:
                        Reply(cseq, "405 Method Not Allowed", string.Empty);
                        break;
                }
            }
        }
        finally
        {
            tablet.Leave(this);
        }
    }

    private void Reply(string cseq, string status, string headers, string body = "")
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        var text = $"RTSP/1.0 {status}\r\nCSeq: {cseq}\r\n{headers}Content-Length: {bytes.Length}\r\n\r\n";
        lock (_write)
        {
            _stream.Write(Encoding.ASCII.GetBytes(text));
            _stream.Write(bytes);
        }
    }

    /// <summary>Sends one picture; a client that just started waits for a key frame.</summary>
    public void Send(List<byte[]> nals, bool key, uint timestamp)
    {
        _keySeen |= key;
        if (!_keySeen) return;
        var packets = new List<(byte[] Payload, int Offset, int Length, byte[]? Header)>();
        var sps = nals.FirstOrDefault(n => (n[0] & 0x1F) == 7);
        var pps = nals.FirstOrDefault(n => (n[0] & 0x1F) == 8);
        if (sps is not null && pps is not null)
        {
            var stap = new byte[1 + 2 + sps.Length + 2 + pps.Length];
            stap[0] = (byte)((Math.Max(sps[0], pps[0]) & 0x60) | 24);
            BinaryPrimitives.WriteUInt16BigEndian(stap.AsSpan(1), (ushort)sps.Length);
            sps.CopyTo(stap, 3);
            BinaryPrimitives.WriteUInt16BigEndian(stap.AsSpan(3 + sps.Length), (ushort)pps.Length);
            pps.CopyTo(stap, 5 + sps.Length);
            packets.Add((stap, 0, stap.Length, null));
        }
        foreach (var nal in nals.Where(n => n != sps && n != pps))
        {
            if (nal.Length <= MaxPayload)
            {
                packets.Add((nal, 0, nal.Length, null));
                continue;
            }
            // FU-A: the NAL header becomes an indicator and a fragment header, the rest goes in pieces.
            for (int offset = 1; offset < nal.Length; offset += MaxPayload)
            {
                int size = Math.Min(MaxPayload, nal.Length - offset);
                byte fragment = (byte)((nal[0] & 0x1F) | (offset == 1 ? 0x80 : 0) | (offset + size == nal.Length ? 0x40 : 0));
                packets.Add((nal, offset, size, [(byte)((nal[0] & 0xE0) | 28), fragment]));
            }
        }

        lock (_write)
        {
            try
            {
                for (int i = 0; i < packets.Count; i++)
                {
                    var (payload, offset, length, header) = packets[i];
                    int headerLength = header?.Length ?? 0;
                    var packet = new byte[4 + 12 + headerLength + length];
                    packet[0] = (byte)'$';
                    packet[1] = 0;
                    BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)(packet.Length - 4));
                    packet[4] = 0x80;
                    packet[5] = (byte)((i == packets.Count - 1 ? 0x80 : 0) | 96);
                    BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(6), _sequence++);
                    BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), timestamp);
                    BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(12), _ssrc);
                    header?.CopyTo(packet, 16);
                    Buffer.BlockCopy(payload, offset, packet, 16 + headerLength, length);
                    _stream.Write(packet);
                    _packets++;
                    _octets += (uint)(packet.Length - 16);
                }
                if (Environment.TickCount64 - _lastReport >= 1000) SendReport();
            }
            catch (Exception)
            {
                Close();
            }
        }
    }

    /// <summary>RTCP sender report: the wall clock (NTP) against the media clock, with the counts so far.</summary>
    private void SendReport()
    {
        _lastReport = Environment.TickCount64;
        var report = new byte[4 + 28];
        report[0] = (byte)'$';
        report[1] = 1;
        BinaryPrimitives.WriteUInt16BigEndian(report.AsSpan(2), 28);
        report[4] = 0x80;
        report[5] = 200;
        BinaryPrimitives.WriteUInt16BigEndian(report.AsSpan(6), 6);
        BinaryPrimitives.WriteUInt32BigEndian(report.AsSpan(8), _ssrc);
        var ntp = DateTime.UtcNow - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        BinaryPrimitives.WriteUInt32BigEndian(report.AsSpan(12), (uint)ntp.TotalSeconds);
        BinaryPrimitives.WriteUInt32BigEndian(report.AsSpan(16), (uint)(ntp.TotalSeconds % 1 * 4294967296.0));
        BinaryPrimitives.WriteUInt32BigEndian(report.AsSpan(20), tablet.RtpNow);
        BinaryPrimitives.WriteUInt32BigEndian(report.AsSpan(24), _packets);
        BinaryPrimitives.WriteUInt32BigEndian(report.AsSpan(28), _octets);
        _stream.Write(report);
    }

    public void Close()
    {
        tablet.Leave(this);
        client.Dispose();
    }

    /// <summary>One CRLF-terminated line, or null when the connection closed.</summary>
    internal static string? ReadLine(Stream stream)
    {
        var line = new StringBuilder();
        while (true)
        {
            int b = stream.ReadByte();
            if (b < 0) return line.Length > 0 ? line.ToString() : null;
            if (b == '\n') return line.ToString();
            if (b != '\r') line.Append((char)b);
        }
    }
}
