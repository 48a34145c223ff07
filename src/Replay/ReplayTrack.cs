using PoomsaeIVR.Codec;
using PoomsaeIVR.Recording;

namespace PoomsaeIVR.Replay;

/// <summary>
/// One camera's recording.
/// Decoding carries state → forward frame by frame reuses the decoder, seeking goes to the nearest key frame.
/// </summary>
public sealed class ReplayTrack(string dataPath, string indexPath, string name, int windowSeconds = 5, long cacheBytes = 0) : IDisposable
{
    private readonly string _dataPath = dataPath;
    private readonly string _indexPath = indexPath;
    /// <summary>
    /// A zero or negative span is raised to one second.
    /// </summary>
    private readonly int _windowSeconds = Math.Max(1, windowSeconds);
    private readonly long _cacheBytes = cacheBytes;
    private readonly RecordingIndex _index = new(indexPath);

    private FileStream? _data;
    private VideoDecoder? _decoder;
    private bool _disposed;

    private FrameWindow? _window;
    private RawFrame? _shownRaw;   // Raw image of the shown frame → brightness can be redrawn without decoding
    private int _decodedIndex = -1;
    private int _lastRequest = -1;  // The previous requested index → which way the requests go
    private int _shownIndex = -1;

    /// <summary>The frame cache of this track (null until the track is opened).</summary>
    public FrameWindow? Window => _window;

    /// <summary>When on, decoded frames are kept in the window (off: nothing is cached, which suits a playback that only
    /// runs forward).</summary>
    public bool Scrub { get; set; }

    public string Name { get; } = name;
    public string DataPath => _dataPath;
    public int FrameWidth => _decoder?.Width ?? 0;
    public int FrameHeight => _decoder?.Height ?? 0;

    public IReadOnlyList<FrameIndexEntry> Entries => _index.Entries;
    public int Count
    {
        // Rereads the index first, so the count grows while the recording is still being written.
        get { Refresh(); return _index.Count; }
    }

    public bool IsReady => File.Exists(_dataPath) && _index.Exists;
    public long DataLength => File.Exists(_dataPath) ? new FileInfo(_dataPath).Length : 0;

    /// <summary>Starting point for seeking: the nearest key frame at or before this one.</summary>
    public int KeyFrameBefore(int index)
    {
        Refresh();
        var entries = _index.Entries; if (entries.Count == 0) return 0;
        index = Math.Clamp(index, 0, entries.Count - 1);
        for (int i = index; i >= 0; i--) if (entries[i].KeyFrame) return i;
        return 0;
    }


    public int Refresh()
    {
        // After Dispose the index is not read again; the last known count is returned.
        if (_disposed) return _index.Count;
        _index.Refresh();
        return _index.Count;
    }

    public long TimeAt(int index)
    {
        var entries = _index.Entries;
        return entries.Count == 0 ? 0 : entries[Math.Clamp(index, 0, entries.Count - 1)].TimeMs;
    }

    public int FindByTime(long timeMs) => _index.FindByTime(timeMs);

    /// <summary>File range of one frame.</summary>
    public (long Offset, int Size) RangeOf(int index)
    {
        var entries = _index.Entries;
        if (entries.Count == 0) return (0, 0);
        var entry = entries[Math.Clamp(index, 0, entries.Count - 1)];
        return (entry.Offset, entry.Size);
    }

    /// <summary>File range covering frames <c>from..to</c> inclusive, as one contiguous span of the data file.</summary>
    public (long Offset, long Size) RangeFor(int from, int to)
    {
        var entries = _index.Entries;
        if (entries.Count == 0) return (0, 0);
        var first = entries[Math.Clamp(from, 0, entries.Count - 1)];
        var last  = entries[Math.Clamp(to, 0, entries.Count - 1)];
        long offset = first.Offset;
        long end = last.Offset + last.Size;
        return (offset, Math.Max(0, end - offset));
    }

    /// <summary>File range of each frame from <c>from</c> to <c>to</c> inclusive.</summary>
    public List<(long Offset, int Size)> FrameRanges(int from, int to)
    {
        Refresh();
        var entries = _index.Entries;
        var ranges = new List<(long Offset, int Size)>();
        if (entries.Count == 0) return ranges;
        from = Math.Clamp(from, 0, entries.Count - 1);
        to   = Math.Clamp(to, from, entries.Count - 1);
        for (int i = from; i <= to; i++) ranges.Add((entries[i].Offset, entries[i].Size));
        return ranges;
    }

    /// <summary>Frame count / observed recording time of the track (NTSC 29.97 comes out at 29.97)</summary>
    public double FrameRate
    {
        get
        {
            var entries = _index.Entries;
            // With fewer than two frames, or all frames at one time, 60 is assumed. For example,
            // 300 frames spanning 9966 ms give 299 × 1000 / 9966 ≈ 30.0.
            if (entries.Count < 2) return 60.0;
            long span = entries[^1].TimeMs - entries[0].TimeMs;
            return span > 0 ? (entries.Count - 1) * 1000.0 / span : 60.0;
        }
    }

    public void SetBrightness(float value) => _decoder?.SetBrightness(value, false);
    public float Brightness
    {
        get => _decoder?.Brightness ?? 1f;
        set => SetBrightness(value);
    }

    /// <summary>
    /// The frame at this index. If it is the next frame, it carries forward on the existing decoding state, otherwise it
    /// comes from the window or seeks. Null when it is the shown frame already.
    /// <c>redraw</c> redraws even if it is the same frame (after a brightness change).
    /// </summary>
    public FrameData? Render(int index, bool redraw = false)
    {
        Refresh();
        var entries = _index.Entries;
        if (entries.Count == 0) return null;
        index = Math.Clamp(index, 0, entries.Count - 1);
        EnsureOpen();
        var decoder = _decoder!;

        // 0 for the first request or a repeat, 1 going forward, -1 going back. The window uses
        // this to decide which side to keep.
        int direction = _lastRequest < 0 || index == _lastRequest ? 0 : index > _lastRequest ? 1 : -1;
        _window?.Focus(index, direction);
        _lastRequest = index;

        if (index == _shownIndex)
        {
            if (!redraw) return null;
            if (_shownRaw is not null)
                return decoder.ConvertRaw(_shownRaw);          // Change brightness from the saved image, no re-decoding
            return decoder.HasFrame ? decoder.Reconvert() : null;
        }

        // If the requested image is already in the window and is not simply the next frame, it is shown without decoding.
        if (index != _decodedIndex + 1 && _window is not null
            && _window.TryGet(index, out var raw))
        {
            var jumped = decoder.ConvertRaw(raw);
            // If the conversion fails, this falls through to decoding.
            if (jumped is not null)
            {
                // _decodedIndex stays put here: the decoder still holds its older position.
                _shownIndex = index;
                _shownRaw = raw;
                return jumped;
            }
        }

        // Next frame: carry forward on the decoder.
        // Two frames ahead: carry forward while capturing the intermediate frame for the window, so the window has no hole.
        FrameData? result;
        // HasFrame is required because a flushed decoder has nothing to carry forward from.
        if (index == _decodedIndex + 1 && decoder.HasFrame)
        {
            result = StepForward(index);
        }
        else if (index == _decodedIndex + 2 && decoder.HasFrame)
        {
            // Must be captured before the next decode, which replaces the image on the decoder.
            Remember(_decodedIndex);                           // The image still on the decoder is captured as-is
            DecodeAt(index - 1, render: false);
            Remember(index - 1);
            result = DecodeAt(index, render: true);
            Remember(index);
        }
        else if (_decodedIndex >= 0 && index > _decodedIndex + 2 && index - _decodedIndex <= 150 && !HasKeyFrameBetween(_decodedIndex + 1, index))
        {
            result = DecodeForward(index);
        }
        else
        {
            result = SeekAndDecode(index);
        }

        if (result is not null)
        {
            _shownIndex = index;
            // When scrubbing, save the image so that a brightness change does not re-decode.
            _shownRaw = Scrub && _window is not null && _window.TryGet(index, out var saved) ? saved : null;
        }
        return result;
    }

    /// <summary>Carries forward onto the next index: keeps the frame still on the decoder, then decodes the requested one.</summary>
    private FrameData? StepForward(int index)
    {
        // Captured first, because decoding the next frame overwrites it.
        Remember(_decodedIndex);
        var frame = DecodeAt(index, render: true);
        if (Scrub) Remember(index);
        return frame;
    }

    /// <summary>Save the last decoded image into the cache. Skip if it was already saved.</summary>
    private void Remember(int index)
    {
        // Nothing is cached while Scrub is off, or for -1 (nothing decoded yet).
        if (!Scrub || index < 0 || _window is null) return;
        if (_window.Contains(index)) return;
        var raw = _decoder!.CaptureRaw();
        if (raw is not null) _window.Store(index, raw);
    }

    /// <summary>Does a key frame lie inside this range? Then seeking to it is cheaper than carrying forward.</summary>
    private bool HasKeyFrameBetween(int from, int to)
    {
        var entries = _index.Entries;
        for (int i = Math.Max(0, from); i <= to && i < entries.Count; i++)
            if (entries[i].KeyFrame) return true;
        return false;
    }

    private FrameData? DecodeForward(int index)
    {
        int start = _decodedIndex;
        FrameData? frame = null;
        for (int i = start + 1; i <= index; i++)
        {
            frame = DecodeAt(i, render: i == index);
            if (Scrub) Remember(i);
        }
        return frame;
    }

    private FrameData? SeekAndDecode(int index)
    {
        int key = _index.FindKeyFrameAtOrBefore(index);
        // Decoding restarts at a key frame, so the decoder state and position are cleared first.
        _decoder!.Flush();
        _decodedIndex = -1;

        FrameData? frame = null;
        // Jump: the decoder starts cold, so the shown frame is forgotten.
        _shownIndex = -1;
        _shownRaw = null;

        for (int i = key; i <= index; i++)
        {
            // Only the target is rendered; the frames before it are decoded just to build up the
            // decoder state.
            frame = DecodeAt(i, render: i == index);
            // Every frame decoded from the key frame on is cached, so the frames around a jump then play from memory.
            Remember(i);
        }
        return frame;
    }

    /// <summary>Read and decode one frame; every frame fed to the decoder moves the decoded position.</summary>
    private FrameData? DecodeAt(int index, bool render)
    {
        var entry = _index.Entries[index];
        var payload = new byte[entry.Size];
        int read = ReadAt(payload, entry.Offset, entry.Size);
        // A short read (the file ends early or is not fully written yet) returns null and leaves
        // the decoded position unchanged.
        if (read != entry.Size) return null;

        if (_decoder is null) return null;
        var frame = _decoder.Decode(payload, render);
        _decodedIndex = index;
        return frame;
    }

    private int ReadAt(byte[] buffer, long offset, int count)
    {
        if (_data is null) return 0;
        // The stream is shared by every read, so each read seeks first.
        _data.Seek(offset, SeekOrigin.Begin);
        int read = 0;
        while (read < count)
        {
            int n = _data.Read(buffer, read, count - read);
            // End of file stops the loop, and the caller sees the short count.
            if (n <= 0) break;
            read += n;
        }
        return read;
    }

    private void EnsureOpen()
    {
        if (_decoder is not null) return;
        _decoder = new VideoDecoder();
        if (File.Exists(_dataPath))
        {
            // The sharing flags let another process keep writing to the file, or delete it, while
            // this one reads it.
            _data = new FileStream(_dataPath, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 20, FileOptions.None);
        }
        // The window is made only once. Without a data file, ReadAt returns 0 and every decode
        // gives null.
        _window ??= new FrameWindow(_dataPath, _indexPath, WindowSpanFrames, _cacheBytes);
        _window.Start();
    }

    /// <summary>How many frames the history holds = <see cref="_windowSeconds"/> × the track's frame rate (at least 8).</summary>
    public int WindowSpanFrames
    {
        get
        {
            Refresh();
            double rate = FrameRate;
            // Rates outside 1..240 count as 60. For example, 5 s at 29.97 gives round(149.85) =
            // 150 frames, and 1 s at 5 fps gives 5, which is raised to 8.
            if (rate < 1 || rate > 240) rate = 60.0;
            return Math.Max(8, (int)Math.Round(_windowSeconds * rate));
        }
    }

    /// <summary>Bytes the cache may hold right now.</summary>
    public long CacheBudgetBytes => _window?.BudgetBytes ?? 0;

    public long MaxCacheBytes => _window?.MaxBytes ?? _cacheBytes;

    /// <summary>What the cache is actually sized for right now - frames capped by the bytes, in seconds at this track's rate.</summary>
    public double EffectiveWindowSeconds
    {
        get
        {
            double rate = FrameRate;
            if (rate < 1 || rate > 240) rate = 60.0;
            // Before the track is opened, this falls back to the frame-based span. For example,
            // 150 frames at 30 fps gives 5 s.
            return (_window?.EffectiveSpanFrames ?? WindowSpanFrames) / rate;
        }
    }

    public long CachedBytes => _window?.CachedBytes ?? 0;
    public int CachedFrames => _window?.CachedCount ?? 0;

    /// <summary>Hits / misses of the frames this track had to answer (the decoder's own state is not counted - it is no cache).</summary>
    public long CacheHits => _window?.Hits ?? 0;
    public long CacheMisses => _window?.Misses ?? 0;

    /// <summary>How many frames of <c>from</c>...<c>to</c> are already in this track's cache.</summary>
    public int CachedInRange(int from, int to) => _window?.CachedInRange(from, to) ?? 0;

    /// <summary>Whether this frame of the track is already in memory (for the timeline's cache-range overlay).</summary>
    public bool IsCached(int index) => _window?.Contains(index) ?? false;

    /// <summary>Clear cache and decoding state (on a session reload/start, so frames decoded for one session do not carry over into the next)</summary>
    public void Reset()
    {
        // The decoder, stream and window object stay open; only their contents and positions are
        // cleared.
        _decoder?.Flush();
        _decodedIndex = -1;
        _shownIndex = -1;
        _shownRaw = null;
        _lastRequest = -1;
        _window?.Clear();
    }

    public void Dispose()
    {
        // A second call does nothing.
        if (_disposed) return;
        _disposed = true;
        _window?.Dispose();
        _window = null;
        _decoder?.Dispose();
        _decoder = null;
        _data?.Dispose();
        _data = null;
    }
}
