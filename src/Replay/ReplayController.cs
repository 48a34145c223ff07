using PoomsaeIVR.Codec;

namespace PoomsaeIVR.Replay;

/// <summary>
/// One recorded session on one clock: a track per camera (<c>camN.h264</c> + <c>camN.idx</c>) and the timeline that
/// maps every tick to each camera's frame.
/// </summary>
public sealed class ReplayController : IDisposable
{
    private readonly ReplayTrack[] _tracks;
    private float _brightness = 1f;

    /// <param name="cacheBytes">Cache for all cameras, shared evenly; 0 = automatic per track.</param>
    public ReplayController(string directory, string[] names, int windowSeconds = 5, long cacheBytes = 0)
    {
        Directory = Path.GetFullPath(directory);
        long share = cacheBytes > 0 ? cacheBytes / Math.Max(1, names.Length) : 0;
        _tracks = names.Select((name, camera) => new ReplayTrack(
            Path.Combine(Directory, $"cam{camera + 1}.h264"),
            Path.Combine(Directory, $"cam{camera + 1}.idx"),
            name, windowSeconds, share)).ToArray();
        Timeline = new ReplayTimeline(_tracks);
    }

    public string Directory { get; }
    public ReplayTimeline Timeline { get; }
    public ReplayTrack Track(int camera) => _tracks[camera];

    /// <summary>The tick on screen.</summary>
    public int Tick { get; private set; }
    public int TickCount => Timeline.TickCount;
    public long DurationMs => Timeline.DurationMs;
    public bool HasFrames => TickCount > 0;
    public long CurrentTimeMs => Timeline.TimeAt(Tick);

    /// <summary>The camera's frame index at <see cref="Tick"/>, -1 when it has none.</summary>
    public int IndexAt(int camera) => Timeline.IndexFor(Tick, camera);

    /// <summary>Reads what the recorder appended; returns the ticks added.</summary>
    public int Refresh() => Timeline.Refresh();

    /// <summary>Paused seeking keeps decoded frames in the tracks' windows; playback does not.</summary>
    public bool Scrub
    {
        get => _tracks.Length > 0 && _tracks[0].Scrub;
        set { foreach (var track in _tracks) track.Scrub = value; }
    }

    /// <summary>
    /// Shows one tick: a frame per camera, or null where a camera has no frame at that tick or its frame is already on
    /// screen (keep what is shown). The caller releases every frame it gets.
    /// </summary>
    public FrameData?[] Render(int tick, bool redraw = false)
    {
        var frames = new FrameData?[_tracks.Length];
        if (!HasFrames) return frames;
        Tick = Math.Clamp(tick, 0, TickCount - 1);
        for (int camera = 0; camera < _tracks.Length; camera++)
        {
            int index = Timeline.IndexFor(Tick, camera);
            if (index < 0) continue;
            var track = _tracks[camera];
            frames[camera] = track.Render(index, redraw);
            // A brightness set before the track's decoder existed reaches it only now: draw that camera again once.
            if (Math.Abs(track.Brightness - _brightness) > 0.001f)
            {
                track.SetBrightness(_brightness);
                frames[camera]?.Release();
                frames[camera] = track.Render(index, redraw: true);
            }
        }
        return frames;
    }

    /// <summary>The tick on screen again (after a brightness change).</summary>
    public FrameData?[] Redraw() => Render(Tick, redraw: true);

    public void SetBrightness(float value)
    {
        _brightness = value;
        foreach (var track in _tracks) track.SetBrightness(value);
    }

    /// <summary>Every camera that has a frame at this tick holds it in memory.</summary>
    public bool IsCached(int tick)
    {
        for (int camera = 0; camera < _tracks.Length; camera++)
        {
            int index = Timeline.IndexFor(tick, camera);
            if (index >= 0 && !_tracks[camera].IsCached(index)) return false;
        }
        return true;
    }

    /// <summary>Waits (off the UI thread) until the tick is in memory or the timeout passes; true when it got there.</summary>
    public bool WaitCached(int tick, int millisecondsTimeout)
    {
        tick = Math.Max(0, tick);
        long deadline = Environment.TickCount64 + millisecondsTimeout;
        while (!IsCached(tick))
        {
            if (Environment.TickCount64 >= deadline) return false;
            Thread.Sleep(5);
        }
        return true;
    }

    public int CachedFrames => _tracks.Sum(t => t.CachedFrames);
    public long CachedBytes => _tracks.Sum(t => t.CachedBytes);
    public long CacheBudgetBytes => _tracks.Sum(t => t.CacheBudgetBytes);
    public long CacheHits => _tracks.Sum(t => t.CacheHits);
    public long CacheMisses => _tracks.Sum(t => t.CacheMisses);

    /// <summary>The shallowest cache among the cameras that have frames, in seconds.</summary>
    public double EffectiveWindowSeconds =>
        _tracks.Where(t => t.Entries.Count > 0).Select(t => t.EffectiveWindowSeconds).DefaultIfEmpty(0).Min();

    public void Dispose()
    {
        foreach (var track in _tracks) track.Dispose();
    }
}
