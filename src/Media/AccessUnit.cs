/*
 * Carries one chunk of Annex-B bytes with its timestamps; the recording writer stores Data, TimeMs
 * and KeyFrame for each unit it writes.
 */
namespace PoomsaeIVR.Media;

/// <summary>一个访问单元（AU）：前端给的任意一段 Annex-B 字节，包含零个或多个 NALU（SPS/PPS/IDR/P/AUD/SEI）。</summary>
public sealed class AccessUnit
{
    public required byte[] Data { get; init; }
    /// <summary>RTP 时间戳（90 kHz）。</summary>
    public required uint RtpTimestamp { get; init; }
    /// <summary>展示时间（ms）。</summary>
    public required long TimeMs { get; init; }
    public required bool KeyFrame { get; init; }
    /// <summary>到达主机的时间（ms）。</summary>
    public long ArrivalMs { get; init; }
}
