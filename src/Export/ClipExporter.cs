/*
 * Turns a list of H.264 frames, stored as Annex B byte ranges in a recording file, into a
 * standalone MP4 file. Export checks its inputs and reads the first frame so that
 * H264ParamSets.Extract can pull out the SPS and PPS. It then passes the open source stream to
 * WriteMp4. WriteMp4 copies every frame into a single mdat, with ToAvcc replacing start codes by
 * 4-byte length prefixes, then patches the mdat size and appends a moov built from the Box,
 * FullBox and big-endian helpers. The avcC record from BuildAvcC declares 4-byte length prefixes,
 * which matches what ToAvcc writes.
 */
using System.Buffers.Binary;
using System.IO;

namespace PoomsaeIVR.Export;

/// <summary>把 H.264 访问单元里的参数集提出来——MP4 把参数集放在 avcC 盒子里而不是比特流里，少了会解不出画面。</summary>
public sealed class H264ParamSets
{
    /// <summary>
    /// Each array holds one NAL unit without its start code but with its header byte. So Sps[0] is
    /// the NAL header, and Sps[1] to Sps[3] are the profile, compatibility and level bytes that
    /// BuildAvcC copies.
    /// </summary>
    public byte[] Sps { get; init; } = Array.Empty<byte>();
    public byte[] Pps { get; init; } = Array.Empty<byte>();

    /// <summary>
    /// BuildAvcC reads Sps[1] to Sps[3], so it needs at least four SPS bytes. Extract already keeps
    /// only an SPS longer than 4 bytes and a PPS longer than 2 bytes.
    /// </summary>
    public bool IsValid => Sps.Length >= 4 && Pps.Length >= 2;

    /// <summary>生成 ISO/IEC 14496-15 的 AVCDecoderConfigurationRecord（avcC 盒子的内容）。</summary>
    public byte[] BuildAvcC()
    {
        // The fixed part is 11 bytes: six header bytes, two SPS length bytes, one PPS count and
        // two PPS length bytes. With a 25-byte SPS and a 4-byte PPS the record is 40 bytes: the
        // SPS starts at offset 8, the PPS count is at 33 and the PPS fills 36 to 39.
        var output = new byte[11 + Sps.Length + Pps.Length];
        output[0] = 1;            // configurationVersion
        output[1] = Sps[1];       // AVCProfileIndication
        output[2] = Sps[2];       // profile_compatibility
        output[3] = Sps[3];       // AVCLevelIndication
        output[4] = 0xFF;         // lengthSizeMinusOne=3（4 字节长度前缀）+ 6 位保留
        output[5] = 0xE1;         // numOfSequenceParameterSets=1 + 保留
        output[6] = (byte)(Sps.Length >> 8);
        output[7] = (byte)Sps.Length;
        Buffer.BlockCopy(Sps, 0, output, 8, Sps.Length);
        var p = 8 + Sps.Length;
        output[p++] = 1;          // numOfPictureParameterSets
        output[p++] = (byte)(Pps.Length >> 8);
        output[p++] = (byte)Pps.Length;
        Buffer.BlockCopy(Pps, 0, output, p, Pps.Length);
        return output;
    }

    /// <summary>扫一遍访问单元，把第一个 SPS（类型 7）和第一个 PPS（类型 8）抠出来。</summary>
    public static H264ParamSets Extract(ReadOnlySpan<byte> data)
    {
        byte[] sps = Array.Empty<byte>(), pps = Array.Empty<byte>();
        var i = 0;
        var length = data.Length;
        while (i + 4 < length)
        {
            // A start code is 00 00 01 or 00 00 00 01. Any position that does not begin with two
            // zero bytes is skipped one byte at a time.
            if (data[i] != 0 || data[i + 1] != 0) { i++; continue; }
            // payload is the index of the NAL header byte. For 00 00 00 01 67 at i = 0, data[2] is
            // 0 and data[3] is 1, so payload is 4, and 0x67 & 0x1F gives type 7, an SPS. A value
            // of -1 means the zeros were not a start code.
            var payload = data[i + 2] == 1 ? i + 3 : (data[i + 2] == 0 && i + 3 < length && data[i + 3] == 1 ? i + 4 : -1);
            if (payload < 0 || payload >= length) { i++; continue; }

            var end = length;
            // The NAL unit runs up to the next 3- or 4-byte start code, or to the end of the span
            // if none follows. The search starts one byte past the header so the current start
            // code is not found again.
            for (var j = payload + 1; j + 3 <= length; j++)
            {
                if (data[j] == 0 && data[j + 1] == 0 &&
                    (data[j + 2] == 1 || (data[j + 2] == 0 && j + 3 < length && data[j + 3] == 1)))
                { end = j; break; }
            }
            var type = data[payload] & 0x1F;
            var size = end - payload;
            // Only the first SPS and first PPS of sufficient size are kept; later ones are ignored
            // even if they differ.
            if (type == 7 && sps.Length == 0 && size > 4) sps = data.Slice(payload, size).ToArray();
            if (type == 8 && pps.Length == 0 && size > 2) pps = data.Slice(payload, size).ToArray();
            // Scanning resumes at the next start code; payload + 1 guarantees progress.
            i = Math.Max(end, payload + 1);
            // The loop stops once both sets are found, so the rest of a large frame is not
            // scanned. If either set is never found, its array stays empty and IsValid is false.
            if (sps.Length > 0 && pps.Length > 0) break;
        }
        return new H264ParamSets { Sps = sps, Pps = pps };
    }
}

/// <summary>
/// 从一段连续码流范围里抠出一段原始画面，打成可脱机播放的 MP4。
/// 原理：起始码变长度前缀、写 avcC。
/// </summary>
public static class ClipExporter
{
    /// <summary>
    /// Timescale of both the movie and the media header: 90000 ticks per second, the unit that
    /// per-frame durations and track durations are expressed in.
    /// </summary>
    private const int TimeBase = 90_000;

    /// <summary>日志出口。</summary>
    public static Action<string>? Log { get; set; }

    /// <summary>frames 里每一项是 (偏移, 长度)，按播放顺序给。</summary>
    public static string Export(string dataPath, IReadOnlyList<(long Offset, int Length)> frames,
        int width, int height, double frameRate, string outputPath)
    {
        // Frames become samples 1 to n in list order, so an empty list is rejected before any file
        // is created.
        if (frames.Count == 0) throw new InvalidOperationException("所选片段为空");
        // A rate outside 1 to 240 fps falls back to 60, which keeps the per-frame tick count
        // between 375 and 90000.
        if (frameRate is < 1 or > 240) frameRate = 60d;
        if (width <= 0 || height <= 0) throw new InvalidOperationException("画面尺寸无效");

        Codec.VideoDecoder.Initialize();

        // 录制方可能还开着同一个文件在写，共享模式把写入和删除也放开，避免报「正在被另一进程读写」。
        using var source = new FileStream(dataPath, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 1024 * 1024);

        // SPS/PPS 从片段起始帧取，缺了导出的文件无法独立播放。
        var first = ReadFrame(source, frames[0]);
        // Only the first frame is searched, so a clip must start on a frame that carries both
        // sets. This check runs before the output file is created.
        var sets = H264ParamSets.Extract(first);
        if (!sets.IsValid) throw new InvalidOperationException("片段起始帧缺少 SPS/PPS，无法独立播放");

        // The same source stream serves every frame, and ReadFrame seeks for each one, so offsets
        // need not be in file order.
        WriteMp4(source, frames, sets, width, height, frameRate, outputPath);
        return outputPath;
    }

    /// <summary>
    /// Reads exactly Length bytes at Offset, looping over short reads. Reaching end of file first
    /// throws IOException, so a range past the end of the file fails the whole export.
    /// </summary>
    private static byte[] ReadFrame(FileStream source, (long Offset, int Length) frame)
    {
        var buffer = new byte[frame.Length];
        source.Seek(frame.Offset, SeekOrigin.Begin);
        var read = 0;
        while (read < frame.Length)
        {
            var n = source.Read(buffer, read, frame.Length - read);
            if (n <= 0) break;
            read += n;
        }
        if (read != frame.Length) throw new IOException("读取录像片段失败");
        return buffer;
    }

    /// <summary>
    /// 逐帧转成长度前缀写进 mdat，再在文件尾写 moov（一个视频轨，单个 chunk）。
    /// mdat 前先留 8 字节 free：片段超过 4 GiB 时把它改成 64 位的 mdat 头。
    /// </summary>
    private static void WriteMp4(FileStream source, IReadOnlyList<(long Offset, int Length)> frames, H264ParamSets sets,
        int width, int height, double frameRate, string outputPath)
    {
        // Every sample gets the same duration. At 60 fps that is 90000 / 60 = 1500 ticks; at 29.97
        // fps it rounds to 3003. The Max keeps it at least 1.
        var delta = (uint)Math.Max(1, Math.Round(TimeBase / frameRate));
        var sizes = new List<uint>(frames.Count);
        // Holds the 1-based sample numbers of frames that contain an IDR slice, for the stss box.
        var keys = new List<uint>();

        using var output = new FileStream(outputPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 1024 * 1024);
        // ftyp is 32 bytes: 8 for the header, 4 for the major brand, 4 for the minor version and
        // four compatible brands of 4 bytes each. So the placeholder free box starts at 32 and the
        // mdat payload at 48.
        var ftyp = Box("ftyp", Ascii("isom"), U32(512), Ascii("isomiso2avc1mp41"));
        output.Write(ftyp);
        var headerAt = output.Position;
        // An empty 8-byte free box, followed by an mdat header whose size field stays 0 until it
        // is patched.
        output.Write(Box("free"));
        output.Write(U32(0));
        output.Write(Ascii("mdat"));
        var dataAt = output.Position;

        for (var i = 0; i < frames.Count; i++)
        {
            var sample = ToAvcc(ReadFrame(source, frames[i]), out var keyFrame);
            output.Write(sample);
            sizes.Add((uint)sample.Length);
            // A frame is listed as a sync sample when ToAvcc found a NAL unit of type 5 in it.
            if (keyFrame) keys.Add((uint)i + 1);
            if ((i + 1) % 300 == 0) Log?.Invoke($"正在导出 {i + 1}/{frames.Count} 帧…");
        }

        // mdat 的大小：能放进 32 位就写在原来的头里，否则占用前面的 free，改写成 size=1 + 64 位大小。
        var mdatSize = output.Position - dataAt + 8;
        // mdatSize counts the 8-byte mdat header plus the payload. In the 32-bit case the free box
        // stays, and only the size field 8 bytes further on is filled. In the 64-bit case a
        // 16-byte header (size 1, type, 64-bit size) overwrites both the free box and the old
        // header, hence the + 8. The payload start dataAt stays the same either way.
        output.Seek(headerAt, SeekOrigin.Begin);
        if (mdatSize <= uint.MaxValue)
        {
            output.Seek(8, SeekOrigin.Current);
            output.Write(U32((uint)mdatSize));
        }
        else
        {
            output.Write(U32(1));
            output.Write(Ascii("mdat"));
            output.Write(U64((ulong)mdatSize + 8));
        }
        // Moves back to the end so that moov is appended after the media data.
        output.Seek(0, SeekOrigin.End);

        // Duration of the track and the movie in 90 kHz ticks: 600 frames at 1500 ticks each give
        // 900000, which is ten seconds.
        var duration = delta * (uint)frames.Count;
        // Unity transformation matrix in 16.16 fixed point, with the last element in 2.30; mvhd
        // and tkhd both use it.
        var identity = Concat(U32(0x00010000), U32(0), U32(0), U32(0), U32(0x00010000), U32(0), U32(0), U32(0), U32(0x40000000));
        // Version 0 layout: creation and modification times of zero, timescale, duration, rate
        // 1.0, volume 1.0, reserved bytes, matrix, pre-defined bytes, and next track ID 2 because
        // the only track has ID 1.
        var mvhd = FullBox("mvhd", 0, 0, U32(0), U32(0), U32(TimeBase), U32(duration), U32(0x00010000), U16(0x0100),
            new byte[10], identity, new byte[24], U32(2));
        // Flags 3 mark the track as enabled and in the movie, and the track ID is 1. Width and
        // height are 16.16 fixed point, so 1920 is written as 1920 << 16.
        var tkhd = FullBox("tkhd", 0, 3, U32(0), U32(0), U32(1), U32(0), U32(duration), new byte[8], U16(0), U16(0),
            U16(0), U16(0), identity, U32((uint)width << 16), U32((uint)height << 16));
        var mdhd = FullBox("mdhd", 0, 0, U32(0), U32(0), U32(TimeBase), U32(duration), U16(0x55C4), U16(0));
        var hdlr = FullBox("hdlr", 0, 0, U32(0), Ascii("vide"), new byte[12], Ascii("VideoHandler\0"));
        var vmhd = FullBox("vmhd", 0, 1, new byte[8]);
        // A single url entry with flag 1 means the media is in this same file.
        var dinf = Box("dinf", FullBox("dref", 0, 0, U32(1), FullBox("url ", 0, 1)));

        // Visual sample entry: reserved bytes, data reference index 1, frame size, 72 dpi
        // resolution in 16.16, one frame per sample, an empty compressor name, depth 24 and
        // pre-defined -1, followed by the avcC record.
        var avc1 = Box("avc1", new byte[6], U16(1), new byte[16], U16((ushort)width), U16((ushort)height),
            U32(0x00480000), U32(0x00480000), U32(0), U16(1), new byte[32], U16(0x0018), U16(0xFFFF),
            Box("avcC", sets.BuildAvcC()));
        var stsd = FullBox("stsd", 0, 0, U32(1), avc1);
        // A single stts run: frames.Count samples, each lasting delta ticks.
        var stts = FullBox("stts", 0, 0, U32(1), U32((uint)frames.Count), U32(delta));
        // Samples that are not listed here are not sync samples.
        var stss = FullBox("stss", 0, 0, U32((uint)keys.Count), Concat(keys.Select(U32).ToArray()));
        // One chunk holds all samples: from chunk 1 onward, frames.Count samples per chunk, using
        // sample description 1.
        var stsc = FullBox("stsc", 0, 0, U32(1), U32(1), U32((uint)frames.Count), U32(1));
        // A sample size of 0 means per-sample sizes follow, one 32-bit entry per frame in write
        // order.
        var stsz = FullBox("stsz", 0, 0, U32(0), U32((uint)frames.Count), Concat(sizes.Select(U32).ToArray()));
        // The single chunk starts at dataAt, the first payload byte after the mdat header.
        var stco = dataAt > uint.MaxValue
            ? FullBox("co64", 0, 0, U32(1), U64((ulong)dataAt))
            : FullBox("stco", 0, 0, U32(1), U32((uint)dataAt));
        var stbl = Box("stbl", stsd, stts, stss, stsc, stsz, stco);

        // Nesting order: trak holds tkhd and mdia; mdia holds mdhd, hdlr and minf; minf holds
        // vmhd, dinf and the sample table.
        var trak = Box("trak", tkhd, Box("mdia", mdhd, hdlr, Box("minf", vmhd, dinf, stbl)));
        output.Write(Box("moov", mvhd, trak));
        Log?.Invoke($"已导出 {frames.Count} 帧 → {outputPath}");
    }

    /// <summary>
    /// The size covers the 8-byte header plus the body. The type must be exactly four ASCII
    /// characters, which is why "url " has a trailing space; any other length shifts the layout.
    /// </summary>
    private static byte[] Box(string type, params byte[][] parts)
    {
        var body = Concat(parts);
        var box = new byte[8 + body.Length];
        BinaryPrimitives.WriteUInt32BigEndian(box, (uint)box.Length);
        Ascii(type).CopyTo(box, 4);
        body.CopyTo(box, 8);
        return box;
    }

    /// <summary>
    /// Prefixes one word with the version in the top byte and 24 bits of flags. For example, vmhd
    /// with flags 1 and 8 zero bytes becomes a 20-byte box whose first body word is 0x00000001.
    /// </summary>
    private static byte[] FullBox(string type, byte version, uint flags, params byte[][] parts) =>
        Box(type, [U32(((uint)version << 24) | flags), .. parts]);

    private static byte[] Concat(params byte[][] parts)
    {
        var output = new byte[parts.Sum(part => part.Length)];
        var at = 0;
        foreach (var part in parts)
        {
            part.CopyTo(output, at);
            at += part.Length;
        }
        return output;
    }

    private static byte[] Ascii(string text) => System.Text.Encoding.ASCII.GetBytes(text);

    /// <summary>
    /// MP4 box fields are big-endian; U16, U32 and U64 each return a new array.
    /// </summary>
    private static byte[] U16(ushort value)
    {
        var output = new byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(output, value);
        return output;
    }

    private static byte[] U32(uint value)
    {
        var output = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(output, value);
        return output;
    }

    private static byte[] U64(ulong value)
    {
        var output = new byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(output, value);
        return output;
    }

    /// <summary>把 Annex-B 起始码换成 4 字节长度前缀，顺便判断这一帧里有没有 IDR。</summary>
    private static byte[] ToAvcc(byte[] annexB, out bool keyFrame)
    {
        // Each NAL unit keeps its header byte; only its start code is replaced. For 00 00 00 01 65
        // AA BB, payload is 4, end is 7 and size is 3, giving 00 00 00 03 65 AA BB. Bytes before
        // the first start code are dropped.
        var output = new MemoryStream(annexB.Length + 16);
        keyFrame = false;
        var i = 0;
        var length = annexB.Length;
        while (i + 3 < length)
        {
            if (annexB[i] != 0 || annexB[i + 1] != 0) { i++; continue; }
            var payload = annexB[i + 2] == 1 ? i + 3 : (annexB[i + 2] == 0 && i + 3 < length && annexB[i + 3] == 1 ? i + 4 : -1);
            if (payload < 0) { i++; continue; }

            var end = length;
            for (var j = payload + 1; j + 3 <= length; j++)
            {
                if (annexB[j] == 0 && annexB[j + 1] == 0 &&
                    (annexB[j + 2] == 1 || (annexB[j + 2] == 0 && j + 3 < length && annexB[j + 3] == 1)))
                { end = j; break; }
            }

            var size = end - payload;
            if (size > 0)
            {
                // Type 5 marks an IDR slice. SPS and PPS NAL units are copied as well, so they
                // also stay in-band in the samples.
                if ((annexB[payload] & 0x1F) == 5) keyFrame = true;
                output.WriteByte((byte)(size >> 24));
                output.WriteByte((byte)(size >> 16));
                output.WriteByte((byte)(size >> 8));
                output.WriteByte((byte)size);
                output.Write(annexB, payload, size);
            }
            // Math.Max keeps the loop moving when a start code ends the buffer and size is 0.
            i = Math.Max(end, payload + 1);
        }
        return output.ToArray();
    }
}
