namespace PoomsaeIVR.Replay;

/// <summary>
/// The shared clock of the replay. Records are not aligned when recording, so the time is aligned when playing instead.
///
/// One axis for the whole session makes the playback positions of the cameras comparable. The axis is taken from the
/// camera with the most frames not yet on it; every tick on it maps to the last frame of each camera at or before that
/// time.
/// </summary>
public sealed class ReplayTimeline(params ReplayTrack[] tracks)
{
    private readonly ReplayTrack[] _tracks = tracks;
    /// <summary>
    /// One frame index per tick for each camera, or -1 where that camera has no frame at or before
    /// the tick's time.
    /// </summary>
    private readonly List<int>[] _cameraIndex = tracks.Select(_ => new List<int>(65536)).ToArray();
    /// <summary>
    /// How far the merge has walked through each camera's entries. It only moves forward, so each
    /// Refresh picks up where the last one stopped.
    /// </summary>
    private readonly int[] _consumed = new int[tracks.Length];

    private readonly List<long> _times = new(65536);
    private int _reference = -1;

    public int TickCount => _times.Count;
    public int TrackCount => _tracks.Length;

    public int Reference => _reference < 0 ? 0 : _reference;
    public long TimeAt(int tick) =>
        _times.Count == 0 ? 0 : _times[Math.Clamp(tick, 0, _times.Count - 1)];

    /// <summary>The first and last tick of the session on its one axis (0 when there is none) - what the scrubber's whole
    /// range is.</summary>
    public long StartTimeMs => _times.Count == 0 ? 0 : _times[0];
    public long EndTimeMs => _times.Count == 0 ? 0 : _times[^1];
    public long DurationMs => _times.Count == 0 ? 0 : _times[^1] - _times[0];

    public int IndexFor(int tick, int track) =>
        tick < 0 || tick >= _times.Count ? -1 : _cameraIndex[track][tick];

    public int LastIndex(int track)
    {
        for (int t = _times.Count - 1; t >= 0; t--)
        {
            int i = _cameraIndex[track][t];
            if (i >= 0) return i;
        }
        return -1;
    }

    /// <summary>
    /// Finds the last tick at or before timeMs. A time before the first tick gives tick 0, never
    /// -1.
    /// </summary>
    public int FindTick(long timeMs)
    {
        if (_times.Count == 0) return 0;
        int l = 0, h = _times.Count - 1, best = 0;
        while (l <= h)
        {
            int m = (l + h) / 2;
            if (_times[m] <= timeMs) { best = m; l = m + 1; }
            else h = m - 1;
        }
        return best;
    }

    public int Refresh()
    {
        foreach (var track in _tracks) track.Refresh();

        // Picked again on every refresh: the camera with the most frames not yet on the axis carries it on, so a camera
        // that started first, runs slower or stopped earlier does not hold it.
        int best = -1, bestCount = 0;
        for (int i = 0; i < _tracks.Length; i++)
            if (_tracks[i].Entries.Count - _consumed[i] > bestCount) { bestCount = _tracks[i].Entries.Count - _consumed[i]; best = i; }
        if (best < 0) return 0;
        _reference = best;

        var reference = _tracks[_reference].Entries;
        int added = 0;
        // Only ticks past the ones already on the axis are added. Existing ticks are never
        // rewritten, so a frame older than the axis's end gets its tick at that end.
        while (_consumed[_reference] < reference.Count)
        {
            long time = reference[_consumed[_reference]].TimeMs;
            if (_times.Count > 0) time = Math.Max(time, _times[^1]);
            _times.Add(time);
            for (int t = 0; t < _tracks.Length; t++)
            {
                var entries = _tracks[t].Entries;
                while (_consumed[t] < entries.Count && entries[_consumed[t]].TimeMs <= time) _consumed[t]++;
                // This is -1 while the camera's first frame still lies after this tick.
                _cameraIndex[t].Add(_consumed[t] - 1);
            }
            added++;
        }
        return added;
    }
}
