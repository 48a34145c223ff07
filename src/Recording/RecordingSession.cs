/*
 * Writes each camera's access units to a data file and a parallel 24-byte-per-frame index file
 * inside a new per-session directory, plus a JSON description. Append routes a unit to one
 * camera's sink under a single lock, and any key frame or a 200 ms gap flushes every sink. The
 * files are opened with sharing so RecordingIndex can read them while recording continues. After
 * Dispose, Append and Flush do nothing.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace PoomsaeIVR.Recording;

/// <summary>
/// 一段正在进行的录像：每路相机一个 <c>camN.h264</c>（AU 字节流）+ 一个
/// <c>camN.idx</c>（帧索引），外加一个 <c>session.json</c>。只追加写。
/// </summary>
public sealed class RecordingSession : IDisposable
{
    /// <summary>
    /// Owns one camera's data and index streams; _offset tracks where the next unit's bytes start
    /// in the data file.
    /// </summary>
    private sealed class CameraSink : IDisposable
    {
        public string DataPath { get; }
        public string IndexPath { get; }
        public long Frames { get; private set; }
        public long Bytes => _offset;

        private readonly FileStream _data;
        private readonly FileStream _index;
        private readonly byte[] _record = new byte[FrameIndexEntry.RecordSize];
        private long _offset;
        private int _pendingRecords;
        private bool _indexDirty;

        public CameraSink(string dataPath, string indexPath)
        {
            DataPath = dataPath;
            IndexPath = indexPath;
            const int bufferSize = 1024 * 1024;
            // 只 Write 不读，所以允许别的进程按需接着读（回放会话在录像还没关时就去读）。
            _data = new FileStream(dataPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete, bufferSize, FileOptions.None);
            _index = new FileStream(indexPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.None);
        }

        public void Write(Media.AccessUnit unit)
        {
            int length = unit.Data.Length;
            // Empty units write neither data nor an index record, so offsets in the index stay
            // contiguous.
            if (length <= 0) return;
            // The record stores the offset before this write, e.g. after units of 100 and 50
            // bytes, the third unit's record says offset 150.
            long offset = _offset;
            _data.Write(unit.Data, 0, length);
            _offset += length;
            Frames++;

            // Fills the same layout that RecordingIndex.Refresh parses; the buffer is reused for
            // every record.
            BitConverter.TryWriteBytes(_record.AsSpan(0, 8), offset);
            BitConverter.TryWriteBytes(_record.AsSpan(8, 8), unit.TimeMs);
            BitConverter.TryWriteBytes(_record.AsSpan(16, 4), length);
            BitConverter.TryWriteBytes(_record.AsSpan(20, 4), unit.KeyFrame ? 1 : 0);
            _index.Write(_record, 0, FrameIndexEntry.RecordSize);
            _indexDirty = true;
            _pendingRecords++;
        }

        public void Flush()
        {
            try
            {
                // 只把缓冲区推给操作系统，不调 FlushFileBuffers——后者会把 USB 写盘卡住几十毫秒，丢帧就是为它发生的。
                _data.Flush(flushToDisk: false);
                // The data stream is pushed first; the index is flushed only when a record was
                // written since the last flush.
                if (_indexDirty)
                {
                    _index.Flush(flushToDisk: false);
                    _indexDirty = false;
                }
            }
            catch (IOException)
            {
            }
        }

        public void Dispose()
        {
            Flush();
            // A final flush that fails (disk full) still closes the handle; the error is swallowed
            // like Flush's, so the index and the other cameras' streams are closed too.
            try { _data.Dispose(); } catch (IOException) { }
            try { _index.Dispose(); } catch (IOException) { }
        }
    }

    public string Directory { get; }
    public long StartTimeMs { get; }
    public string[] Names { get; }

    private readonly CameraSink[] _sinks;
    /// <summary>
    /// One timer shared by all cameras, so a key frame on any camera resets it and flushes every
    /// sink.
    /// </summary>
    private readonly Stopwatch _sinceFlush = Stopwatch.StartNew();
    /// <summary>
    /// Serialises Append, Flush and Dispose across all cameras.
    /// </summary>
    private readonly object _gate = new();
    private bool _closed;

    public RecordingSession(string root, IReadOnlyList<string> names, long startTimeMs)
    {
        StartTimeMs = startTimeMs;
        Names = names.ToArray();
        // The local start time to the second becomes the directory name, which is the shape
        // RetentionSweeper.SessionName accepts. A name an earlier session already holds moves on to
        // the next free second, so Create never truncates that session's files.
        var start = DateTimeOffset.FromUnixTimeMilliseconds(startTimeMs).ToLocalTime();
        string stamp = start.ToString("yyyyMMdd-HHmmss");
        // If a session already uses the name for 12:00:00, 12:00:01 is tried, then 12:00:02, until
        // a free name is found.
        for (int i = 1; System.IO.Directory.Exists(Path.Combine(root, stamp)); i++)
            stamp = start.AddSeconds(i).ToString("yyyyMMdd-HHmmss");
        Directory = System.IO.Directory.CreateDirectory(Path.Combine(root, stamp)).FullName;

        _sinks = new CameraSink[names.Count];
        for (int i = 0; i < names.Count; i++)
        {
            // Files are numbered from 1, so camera index 0 writes cam1.h264 and cam1.idx.
            string dataPath = Path.Combine(Directory, $"cam{i + 1}.h264");
            string indexPath = Path.Combine(Directory, $"cam{i + 1}.idx");
            _sinks[i] = new CameraSink(dataPath, indexPath);
        }

        // The JSON records each camera's name and file names in the same order as the sinks.
        var meta = new
        {
            startTimeMs,
            createdAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            cameras = names.Select((name, index) => new { name, video = $"cam{index + 1}.h264", index = $"cam{index + 1}.idx" }).ToArray()
        };
        File.WriteAllText(Path.Combine(Directory, "session.json"),
            JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true }));
    }

    public long TotalFrames => _sinks.Sum(s => s.Frames);
    public long TotalBytes => _sinks.Sum(s => s.Bytes);
    public string DataPath(int camera) => _sinks[camera].DataPath;
    public string IndexPath(int camera) => _sinks[camera].IndexPath;

    public void Append(int camera, Media.AccessUnit unit)
    {
        // The unsigned cast turns a negative camera number into a large value, so one comparison
        // rejects both ends of the range.
        if ((uint)camera >= (uint)_sinks.Length) return;
        lock (_gate)
        {
            // Units arriving after Dispose are dropped rather than written to closed streams.
            if (_closed) return;
            _sinks[camera].Write(unit);
            // 遇到关键帧或距上次刷新超过 200 ms 就刷一次。
            if (unit.KeyFrame || _sinceFlush.ElapsedMilliseconds > 200)
                FlushLocked();
        }
    }

    public void Flush()
    {
        lock (_gate)
            FlushLocked();
    }

    private void FlushLocked()
    {
        if (_closed) return;
        _sinceFlush.Restart();
        foreach (var sink in _sinks)
            sink.Flush();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // A second Dispose returns here, so sinks are disposed only once.
            if (_closed) return;
            _closed = true;
            foreach (var sink in _sinks)
                sink.Dispose();
        }
    }
}
