using System.Diagnostics.CodeAnalysis;
using PoomsaeIVR.Codec;
using PoomsaeIVR.Recording;

namespace PoomsaeIVR.Replay;

/// <summary>
/// One track's cache of raw decoded frames by frame index, and the decoding ahead of need that fills it.
/// The decoder only runs forward, so a background thread fills the frames behind the playhead - what stepping back and
/// reverse play need - GOP by GOP, while the track's own decoder serves forward play.
/// Used at once by the UI thread, the fill thread and waiting callers; every member is thread-safe.
/// </summary>
public sealed class FrameWindow(string dataPath, string indexPath, int spanFrames, long cacheBytes) : IDisposable
{
    /// <summary>What the machine keeps free whatever the budget says.</summary>
    private const long ReserveBytes = 512L * 1024 * 1024;
    /// <summary>A forward focus younger than this means forward play: the fill rests.</summary>
    private const int ForwardRestMs = 200;

    private readonly string _dataPath = dataPath;
    private readonly string _indexPath = indexPath;
    private readonly int _spanFrames = Math.Max(1, spanFrames);
    private readonly object _gate = new();
    private readonly Dictionary<int, RawFrame> _frames = [];
    private readonly AutoResetEvent _wake = new(false);

    private long _bytes;
    private long _frameBytes;      // Size of one raw frame once one is known
    private int _focus = -1;
    private int _direction;
    private long _focusAt;
    private long _hits;
    private long _misses;
    private int _generation;        // Counts Clear calls, so a cleared window is filled again at the same focus
    private Thread? _thread;
    private volatile bool _disposed;

    /// <summary>The most this cache may hold: the given bytes, or half of the automatic budget for two cameras.</summary>
    public long MaxBytes { get; } = cacheBytes > 0 ? cacheBytes : MemoryBudget.AutoTotalBytes() / 2;

    /// <summary>What it may hold right now: <see cref="MaxBytes"/>, lowered so the machine keeps 512 MB free.</summary>
    public long BudgetBytes
    {
        get
        {
            long held = Interlocked.Read(ref _bytes);
            return Math.Clamp(held + MemoryBudget.AvailableBytes - ReserveBytes, 0, MaxBytes);
        }
    }

    /// <summary>The span in frames, capped by what the budget holds once the size of a frame is known.</summary>
    public int EffectiveSpanFrames
    {
        get
        {
            long frame = Interlocked.Read(ref _frameBytes);
            return frame <= 0 ? _spanFrames : (int)Math.Min(_spanFrames, BudgetBytes / frame);
        }
    }

    public long Hits => Interlocked.Read(ref _hits);
    public long Misses => Interlocked.Read(ref _misses);

    public int CachedCount { get { lock (_gate) return _frames.Count; } }
    public long CachedBytes => Interlocked.Read(ref _bytes);

    public bool Contains(int index)
    {
        lock (_gate) return _frames.ContainsKey(index);
    }

    public bool TryGet(int index, [MaybeNullWhen(false)] out RawFrame raw)
    {
        bool found;
        lock (_gate) found = _frames.TryGetValue(index, out raw);
        Interlocked.Increment(ref found ? ref _hits : ref _misses);
        return found;
    }

    public int CachedInRange(int from, int to)
    {
        lock (_gate)
        {
            int count = 0;
            for (int i = from; i <= to; i++)
                if (_frames.ContainsKey(i)) count++;
            return count;
        }
    }

    public void Store(int index, RawFrame raw) => TryStore(index, raw);

    /// <summary>Where the playhead is and which way it moves (1 forward, -1 back, 0 a first or repeated request).</summary>
    public void Focus(int index, int direction)
    {
        lock (_gate)
        {
            _focus = index;
            _direction = direction;
            _focusAt = Environment.TickCount64;
        }
        _wake.Set();
    }

    public void Clear()
    {
        lock (_gate)
        {
            _frames.Clear();
            Interlocked.Exchange(ref _bytes, 0);
            _generation++;
        }
    }

    /// <summary>Starts the fill thread (once).</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_thread is not null || _disposed) return;
            _thread = new Thread(FillLoop) { IsBackground = true, Name = "FrameWindow " + Path.GetFileName(_dataPath) };
            _thread.Start();
        }
    }

    /// <summary>Stores a frame, then drops frames until it fits; false when the new frame would itself be the first to
    /// go.</summary>
    private bool TryStore(int index, RawFrame raw)
    {
        lock (_gate)
        {
            if (_frames.ContainsKey(index)) return true;
            _frames[index] = raw;
            _bytes += raw.Bytes;
            _frameBytes = raw.Bytes;
            long budget = BudgetBytes;
            bool first = true;
            while (_bytes > budget && _frames.Count > 0)
            {
                int victim = NextVictim();
                _bytes -= _frames[victim].Bytes;
                _frames.Remove(victim);
                if (victim == index && first) return false;
                first = false;
            }
            return _frames.ContainsKey(index);
        }
    }

    /// <summary>
    /// The frame to drop first: outside the span around the focus the farthest one, then from the side the playhead moves
    /// away from (forward: the lowest index, back: the highest, standing: the farthest from the focus).
    /// </summary>
    private int NextVictim()
    {
        int span = _spanFrames;
        int best = -1;
        long bestScore = long.MinValue;
        foreach (int index in _frames.Keys)
        {
            long distance = Math.Abs((long)index - _focus);
            long score = _direction switch
            {
                1 => -index,
                -1 => index,
                _ => distance,
            };
            // Anything outside the span goes before anything inside it.
            if (distance > span) score = long.MaxValue / 2 + distance;
            if (score > bestScore) { bestScore = score; best = index; }
        }
        return best;
    }

    private void FillLoop()
    {
        var index = new RecordingIndex(_indexPath);
        FileStream? data = null;
        VideoDecoder? decoder = null;
        (int Focus, int Generation) filled = (-1, -1);
        try
        {
            decoder = new VideoDecoder();
            while (!_disposed)
            {
                _wake.WaitOne(50);
                if (_disposed) break;
                int focus, direction, generation;
                long focusAt;
                lock (_gate) { focus = _focus; direction = _direction; focusAt = _focusAt; generation = _generation; }
                if (focus < 0 || filled == (focus, generation)) continue;
                // Forward play decodes on the track's own decoder: rest until the focus stands still or moves back.
                if (direction == 1 && Environment.TickCount64 - focusAt < ForwardRestMs) continue;

                if (data is null)
                {
                    if (!File.Exists(_dataPath)) continue;
                    data = new FileStream(_dataPath, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 20, FileOptions.None);
                }
                index.Refresh();
                if (index.Count == 0) continue;
                if (FillBehind(focus, index, data, decoder)) filled = (focus, generation);
            }
        }
        catch (Exception)
        {
            // The fill is only ahead of need: without it the track decodes on demand.
        }
        finally
        {
            decoder?.Dispose();
            data?.Dispose();
        }
    }

    /// <summary>
    /// From the key frame at or before the focus, GOP by GOP backwards, decodes each GOP from its key frame and stores
    /// every frame not yet held, down to <see cref="EffectiveSpanFrames"/> behind the focus or until the budget is full.
    /// Returns false when a new focus far away abandoned the work.
    /// </summary>
    private bool FillBehind(int focus, RecordingIndex index, FileStream data, VideoDecoder decoder)
    {
        var entries = index.Entries;
        focus = Math.Min(focus, entries.Count - 1);
        int floor = Math.Max(0, focus - EffectiveSpanFrames);
        int end = focus;
        while (end >= floor)
        {
            int key = index.FindKeyFrameAtOrBefore(end);
            int from = Math.Max(key, floor);
            if (CachedInRange(from, end) < end - from + 1)
            {
                decoder.Flush();
                for (int i = key; i <= end; i++)
                {
                    if (_disposed || FocusMovedFar(focus)) return false;
                    var entry = entries[i];
                    var payload = new byte[entry.Size];
                    data.Seek(entry.Offset, SeekOrigin.Begin);
                    if (data.ReadAtLeast(payload, entry.Size, throwOnEndOfStream: false) != entry.Size) return true;
                    decoder.Decode(payload, render: false);
                    if (i < floor || Contains(i)) continue;
                    var raw = decoder.CaptureRaw();
                    if (raw is not null && !TryStore(i, raw)) return true;   // The budget is full
                }
            }
            if (key == 0) break;
            end = key - 1;
        }
        return true;
    }

    private bool FocusMovedFar(int focus)
    {
        lock (_gate) return _focus != focus && Math.Abs(_focus - focus) > _spanFrames;
    }

    public void Dispose()
    {
        _disposed = true;
        _wake.Set();
        _thread?.Join();
        Clear();
        _wake.Dispose();
    }
}
