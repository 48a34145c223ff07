/*
 * Loads a camera's fixed-size 24-byte index records into memory incrementally and answers seek
 * questions over them. Refresh reads only the bytes past the last whole record it consumed, so it
 * can be called repeatedly while another process appends. FindByTime picks the frame for a
 * playback time, and FindKeyFrameAtOrBefore then backs up to where decoding can start. Both
 * lookups work on whatever Refresh has loaded so far.
 */
using System.IO;

namespace PoomsaeIVR.Recording;

/// <summary>
/// 一路相机的帧索引：每个 AU 一条 {文件偏移, 展示时间, 大小, 是否关键帧}。定位回放时间点就靠它。
/// 写入端只顺序 append；读写可能跨进程（录像进程写、回放进程读），所以支持在读的同时刷新。
/// </summary>
public sealed class RecordingIndex
{
    private readonly string _path;

    private readonly List<FrameIndexEntry> _entries = new(4096);
    /// <summary>
    /// File offset just past the last whole record consumed; it is always a multiple of RecordSize,
    /// so a half-written trailing record is re-read on the next call.
    /// </summary>
    private long _readPosition;

    public RecordingIndex(string indexPath)
    {
        _path = indexPath;
    }

    public IReadOnlyList<FrameIndexEntry> Entries => _entries;
    public int Count => _entries.Count;
    public bool Exists => File.Exists(_path);

    /// <summary>把文件里新增的记录读进来；返回现有条数。可在录像进程还在写时反复调用。</summary>
    public int Refresh()
    {
        if (!Exists) return _entries.Count;
        try
        {
            using var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024);
            // A file shorter than what was already read means it was recreated. Entries are
            // dropped and the new file is read from its start.
            if (fs.Length < _readPosition) Reset(0); // 文件被重建了
            if (fs.Length <= _readPosition) return _entries.Count;
            fs.Seek(_readPosition, SeekOrigin.Begin);
            // Reads up to 256 records per pass; the loop continues only while a pass fills the
            // whole buffer.
            var buffer = new byte[FrameIndexEntry.RecordSize * 256];
            int read;
            do
            {
                read = fs.Read(buffer, 0, buffer.Length);
                if (read < FrameIndexEntry.RecordSize) break;
                // Rounds down to whole records, e.g. 100 bytes read gives 96 usable and leaves 4
                // bytes for a later Refresh.
                int usable = (read / FrameIndexEntry.RecordSize) * FrameIndexEntry.RecordSize;
                for (int i = 0; i < usable; i += FrameIndexEntry.RecordSize)
                {
                    // Layout: offset int64 at byte 0, time int64 at byte 8, size int32 at byte 16,
                    // flags int32 at byte 20, with bit 0 marking a key frame.
                    int size = BitConverter.ToInt32(buffer, i + 16);
                    int flags = BitConverter.ToInt32(buffer, i + 20);
                    // A record with an implausible size is skipped, but its bytes still count
                    // toward _readPosition, so it is never re-read.
                    if (size <= 0 || size > 32 * 1024 * 1024) continue;
                    _entries.Add(new FrameIndexEntry(
                        BitConverter.ToInt64(buffer, i),
                        BitConverter.ToInt64(buffer, i + 8),
                        size,
                        (flags & 1) != 0));
                }
                _readPosition += usable;
            } while (read >= buffer.Length);
        }
        catch (IOException)
        {
            // 被录像进程独占写时读不到，下次再试。
        }
        return _entries.Count;
    }

    private void Reset(long length)
    {
        _entries.Clear();
        // Rounds the position down to a record boundary, e.g. length 50 gives 48; Refresh passes
        // 0, so reading restarts at the file's beginning.
        _readPosition = (length / FrameIndexEntry.RecordSize) * FrameIndexEntry.RecordSize;
    }

    /// <summary>回到 <paramref name="index"/> 这一帧能解码出来的最近一个关键帧的下标。</summary>
    public int FindKeyFrameAtOrBefore(int index)
    {
        // The index is clamped to the last entry; with an empty list the loop never runs.
        for (int i = Math.Min(index, _entries.Count - 1); i >= 0; i--)
            if (_entries[i].KeyFrame) return i;
        // Returned when no key frame is found at or before the index, including when no entries
        // are loaded.
        return 0;
    }

    /// <summary>展示时间不晚于 <paramref name="timeMs"/> 的最后一帧；时间早于第一帧就返回 0。</summary>
    public int FindByTime(long timeMs)
    {
        // Empty is the only case that returns -1; otherwise the result is always a valid index.
        if (_entries.Count == 0) return -1;
        // Binary search that assumes TimeMs never decreases; e.g. times 0, 40, 80 with timeMs 50
        // return 1, and timeMs -5 leaves result at 0.
        int lo = 0, hi = _entries.Count - 1, result = 0;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            if (_entries[mid].TimeMs <= timeMs)
            {
                result = mid;
                lo = mid + 1;
            }
            else hi = mid - 1;
        }
        return result;
    }
}

/// <summary>索引里一条记录的内存表示：这一帧的字节从 <see cref="Offset"/> 开始存 <see cref="Size"/> 个字节。</summary>
public readonly struct FrameIndexEntry
{
    /// <summary>固定记录长度（字节）。</summary>
    public const int RecordSize = 24;

    public readonly long Offset;
    public readonly long TimeMs;
    public readonly int Size;
    public readonly bool KeyFrame;

    public FrameIndexEntry(long offset, long timeMs, int size, bool keyFrame)
    {
        Offset = offset;
        TimeMs = timeMs;
        Size = size;
        KeyFrame = keyFrame;
    }
}
