/*
 * Reviews a recorded session for two camera tracks, showing each chosen tick through one
 * WriteableBitmap per camera and reading all tick, time and cache state from a ReplayController.
 * The constructor builds the controller and three dispatcher timers. OnLoaded then refreshes the
 * controller, fixes the inclusive tick range and the slider, and renders the first frame.
 * Playback, stepping, slider seeks and the live tail all end in RenderAt, which clamps to that
 * range. In and out marks feed both the loop bounds and the clip export, and a review record is
 * written on load and again on close.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PoomsaeIVR.Codec;
using PoomsaeIVR.Export;
using PoomsaeIVR.Recording;
using PoomsaeIVR.Replay;

namespace PoomsaeIVR;

/// <summary>
/// Reviews a session (or a single camera): a theater-sized split view with
/// frame-accurate step-through and scrubbing, the controls of a small NLE
/// (step, frame slider, reverse, in/out, loop, zoom/pan) and clip export.
///
/// Every piece of state that drifts with time lives in <see cref="_controller"/>
/// as explicit ticks; this class owns the window, the controls and the
/// playback clock.
/// </summary>
public partial class ReplayWindow : Window
{
    /// <summary>
    /// Owns decoding, the shared timeline and the frame cache; every tick, time and cache figure
    /// shown here is read back from it.
    /// </summary>
    private readonly ReplayController _controller;
    /// <summary>
    /// One bitmap per camera, index 0 feeding Image0 and 1 feeding Image1; a bitmap is replaced
    /// only when the frame size changes.
    /// </summary>
    private readonly WriteableBitmap?[] _bitmaps = new WriteableBitmap?[2];
    private readonly bool _live;
    /// <summary>
    /// Fires every 16 ms while playing and moves the picture by comparing wall time against the
    /// anchor pair below.
    /// </summary>
    private readonly DispatcherTimer _playTimer;
    /// <summary>
    /// Polls the recording every 700 ms for new frames; it is started in the constructor, but only
    /// a live, untrimmed review acts on it.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// Debounce for slider moves: each value change restarts it, so the seek runs 90 ms after the
    /// last change.
    /// </summary>
    private readonly DispatcherTimer _seekTimer;

    private bool _playing;
    private double _rate = 1.0;
    /// <summary>
    /// When true and not playing, each refresh that finds new frames jumps to the newest tick.
    /// </summary>
    private bool _follow;
    /// <summary>
    /// Holds wall-clock milliseconds from Environment.TickCount64 at the anchor, despite the name;
    /// _playAnchorMs holds the media time shown at that moment.
    /// </summary>
    private long _playAnchorTick;
    private long _playAnchorMs;

    // View.
    private double _zoom = 1.0;
    private double _panX;
    private double _panY;
    private float _brightness = 1f;
    /// <summary>
    /// Raised while this code writes the slider's range or value, so OnTimelineValueChanged does
    /// not take its own writes for a user seek.
    /// </summary>
    private bool _suppressTimeline;
    /// <summary>
    /// True while the slider holds mouse capture; UpdateTimelineValue leaves the thumb alone during
    /// that time.
    /// </summary>
    private bool _timelineDrag;
    /// <summary>
    /// Offset between the value under the pointer and the thumb's value when the thumb itself is
    /// grabbed, so dragging does not snap the thumb to the pointer.
    /// </summary>
    private double _timelineGrab;
    private bool _loop;
    /// <summary>
    /// Loop bounds copied from LoopBounds when the loop starts or a mark changes; playback wraps
    /// from _loopTo back to _loopFrom.
    /// </summary>
    private int _loopFrom;
    private int _loopTo;
    private bool _reverse;
    /// <summary>
    /// Bumped on each switch into reverse, so the continuation of an older background wait sees a
    /// stale token and does nothing.
    /// </summary>
    private int _prepareToken;
    private const double DialMaxAngle = 135.0;
    /// <summary>
    /// Speed detents in ascending order; StepRate's search for the first detent at or above the
    /// rate depends on that order.
    /// </summary>
    private static readonly double[] Rates =
        { 0.1, 0.15, 0.2, 0.25, 0.3, 0.4, 0.5, 0.6, 0.75, 1.0, 1.25, 1.5, 2.0, 2.5, 3.0, 4.0 };
    private bool _dialDrag;
    /// <summary>
    /// Zero reviews the whole recording; a positive value moves the range start back only that many
    /// seconds from the end and turns off the live tail.
    /// </summary>
    private readonly int _trailingSeconds;
    /// <summary>
    /// Inclusive tick range under review; the slider, the frame counter and every RenderAt clamp
    /// use it.
    /// </summary>
    private int _rangeStart;
    private int _rangeEnd;
    /// <summary>
    /// A negative value means the range ends at the last tick the controller has.
    /// </summary>
    private readonly int _endTick;
    private readonly bool _autoplay;
    /// <summary>
    /// Created once, so the write on load and the write on close go to the same record file.
    /// </summary>
    private string? _reviewPath;
    /// <summary>
    /// Marks to restore on load; -1 means none.
    /// </summary>
    private readonly int _restoreMarkIn;
    private readonly int _restoreMarkOut;

    /// <summary>The projector window, or null when nothing is projected.</summary>
    private ProjectorWindow? _projector;

    /// <summary>
    /// Ctrl+drag pan state: the pointer position and the pan values at mouse down.
    /// </summary>
    private bool _dragging;
    private Point _dragFrom;
    private double _dragPanX;
    private double _dragPanY;

    public string SessionDirectory { get; }

    public ReplayWindow(string directory, string[] names, bool live,
                        int trailingSeconds = 0, int endTick = -1, bool autoplay = false,
                        int markIn = -1, int markOut = -1)
    {
        InitializeComponent();

        // The full path is kept for the property, while the controller and the path label get the
        // directory as passed.
        SessionDirectory = Path.GetFullPath(directory);
        _live = live;
        // Negative trailing spans count as zero, that is, the whole recording.
        _trailingSeconds = Math.Max(0, trailingSeconds);
        _endTick = endTick;
        _autoplay = autoplay;
        _restoreMarkIn = markIn;
        _restoreMarkOut = markOut;
        var settings = AppSettings.Load();
        // Auto mode hands the controller a budget of 0; otherwise megabytes are clamped to
        // 128..8192 and turned into bytes. The cast to long comes before the multiply because 8192
        // * 1024 * 1024 = 8,589,934,592 would overflow int; 500 MB becomes 524,288,000 bytes and
        // 64 MB is raised to 128 MB.
        var cacheBudget = settings.ReplayCacheAuto
            ? 0L
            : (long)Math.Clamp(settings.ReplayCacheMb, 128, 8192) * 1024 * 1024;
        _controller = new ReplayController(directory, names, settings.ReplayWindowSeconds, cacheBudget);
        // Sets the needle and label for the starting rate of 1.0 before any frame exists.
        UpdateDial();
        PathText.Text = directory;
        PathText.ToolTip = directory;
        LiveBadge.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
        SpanBadge.Visibility = _trailingSeconds > 0 ? Visibility.Visible : Visibility.Collapsed;
        SpanText.Text = _trailingSeconds > 0
            ? $"只回看最近 {_trailingSeconds} 秒"
            : string.Empty;

        // Fewer than two names falls back to numbered labels; the waiting captions reuse whichever
        // label results.
        Label0.Text = names.ElementAtOrDefault(0) ?? "机位 1";
        Label1.Text = names.ElementAtOrDefault(1) ?? "机位 2";
        Waiting0.Text = Label0.Text + " 无画面";
        Waiting1.Text = Label1.Text + " 无画面";

        // Same 0.4..1.8 range that AdjustBrightness keeps, so a stored setting outside it cannot
        // reach the controller.
        _brightness = Math.Clamp(settings.Brightness, 0.4f, 1.8f);
        _controller.SetBrightness(_brightness);

        // Scrub mode is the paused state; Play turns it off and Pause turns it back on.
        _controller.Scrub = true;

        // Input priority keeps the 16 ms play tick from waiting behind lower-priority dispatcher
        // work.
        _playTimer = new DispatcherTimer(DispatcherPriority.Input)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _playTimer.Tick += OnPlayTick;

        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _refreshTimer.Tick += OnRefreshTick;
        _refreshTimer.Start();

        _seekTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(90) };
        _seekTimer.Tick += OnSeekTimer;

        Loaded += OnLoaded;
        Closing += OnClosing;
        // A resize changes the pan limits, so pan is clamped again before the transforms are
        // reapplied.
        SizeChanged += (_, _) => { ClampPan(); ApplyTransforms(); };
    }

    /// <summary>
    /// The order matters: Refresh must load the index before SetRange reads TickCount, and the
    /// range must exist before the slider is sized and the saved marks are clamped into it.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _controller.Refresh();
        SetRange();
        UpdateTimelineRange();
        // Saved marks are pulled into the current range, so a mark from a longer review lands on
        // the nearest range edge; -1 stays "no mark".
        _markIn = _restoreMarkIn < 0 ? -1 : Math.Clamp(_restoreMarkIn, _rangeStart, _rangeEnd);
        _markOut = _restoreMarkOut < 0 ? -1 : Math.Clamp(_restoreMarkOut, _rangeStart, _rangeEnd);
        _follow = _live;
        // A live review opens on the newest tick and follows it; a finished recording opens on the
        // range start.
        RenderAt(_live ? _rangeEnd : _rangeStart, redraw: false, cache: true);
        ApplyTransforms();
        WriteReview();
        if (_autoplay) Play();
        Focus();
    }

    /// <summary>
    /// Stores the range and marks with mark times relative to the range start; for range 10..59
    /// Frames is 50, and an empty range gives 0 rather than a negative count.
    /// </summary>
    private void WriteReview()
    {
        _reviewPath ??= ReviewRecord.NewPath(_controller.Directory, DateTime.Now);
        var start = _controller.Timeline.TimeAt(_rangeStart);
        var record = new ReviewRecord
        {
            CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            Session = _controller.Directory,
            Cameras = new[] { Label0.Text, Label1.Text },
            SpanSeconds = _trailingSeconds,
            StartTick = _rangeStart,
            EndTick = _rangeEnd,
            Frames = Math.Max(0, _rangeEnd - _rangeStart + 1),
            MarkIn = _markIn,
            MarkOut = _markOut,
            MarkInTime = _markIn >= 0 ? Format(_controller.Timeline.TimeAt(_markIn) - start) : string.Empty,
            MarkOutTime = _markOut >= 0 ? Format(_controller.Timeline.TimeAt(_markOut) - start) : string.Empty
        };
        record.Save(_reviewPath);
    }

    /// <summary>
    /// Picks the inclusive range from the tick count, the optional end tick and the trailing span.
    /// </summary>
    private void SetRange()
    {
        // With no ticks, count is 0, so both range ends become 0.
        var count = Math.Max(0, _controller.TickCount - 1);
        _rangeEnd = _endTick >= 0 ? Math.Clamp(_endTick, 0, count) : count;
        if (_trailingSeconds <= 0 || _controller.TickCount == 0)
        {
            _rangeStart = 0;
            return;
        }

        var end = _controller.Timeline.TimeAt(_rangeEnd);
        // Example: with a 5 s span and the end tick at 20,000 ms, the start is the tick FindTick
        // returns for 15,000 ms.
        var first = _controller.Timeline.FindTick(end - _trailingSeconds * 1000L);
        // When the span covers no more than the end tick, the start steps one tick back so there
        // are two frames where the recording has them.
        if (first >= _rangeEnd) first = Math.Max(0, _rangeEnd - 1);
        _rangeStart = Math.Clamp(first, 0, _rangeEnd);
    }

    internal string DebugSummary => InfoText.Text;
    internal int TickCountForTest => _controller.TickCount;

    /// <summary>
    /// Sets marks as fractions of the range: for range 100..200, ratios 0.25 and 0.75 give marks
    /// 125 and 175. A one-tick span is treated as 1 so the ratios still move the marks.
    /// </summary>
    internal void ApplyMarksForTest(double fromRatio, double toRatio)
    {
        var span = Math.Max(1, _rangeEnd - _rangeStart);
        _markIn = _rangeStart + (int)Math.Round(span * fromRatio);
        _markOut = _rangeStart + (int)Math.Round(span * toRatio);
        UpdateInfo();
    }

    /// <summary>
    /// Decodes one tick across both tracks and shows it. <paramref name="redraw"/>
    /// redisplays a missing camera even when its frame number has not changed.
    /// </summary>
    private void RenderAt(int tick, bool redraw = false, bool cache = true)
    {
        // With no decodable frames only the placeholder text is updated, and the bitmaps keep
        // whatever they showed.
        if (!_controller.HasFrames)
        {
            UpdateInfo();
            return;
        }

        // Every seek, step and play tick is clamped here to the range; the Math.Max keeps Clamp
        // valid if the range end sits before its start.
        tick = Math.Clamp(tick, _rangeStart, Math.Max(_rangeStart, _rangeEnd));

        // Passing cache: false turns scrub mode off for this one render. The finally puts the
        // previous mode back even when Render throws.
        var saved = _controller.Scrub;
        if (!cache) _controller.Scrub = false;
        FrameData?[] frames;
        try
        {
            frames = _controller.Render(tick, redraw);
        }
        finally
        {
            _controller.Scrub = saved;
        }

        for (var camera = 0; camera < frames.Length; camera++)
        {
            var frame = frames[camera];
            // A null slot leaves that camera's picture and waiting caption as they were.
            if (frame is null) continue;
            try
            {
                ShowFrame(camera, frame);
            }
            finally
            {
                // Each frame is released after it is copied into the bitmap, also when the copy
                // throws.
                frame.Release();
            }
        }

        UpdateInfo();
        UpdateTimelineValue();
    }

    /// <summary>
    /// Reuses the camera's bitmap while the frame size holds and builds a new one when the size
    /// changes, pointing the matching Image at it. Pixels are copied as 32-bit BGRA rows with the
    /// frame's stride, and the "no picture" caption is hidden once a frame arrives.
    /// </summary>
    private void ShowFrame(int camera, FrameData frame)
    {
        var bitmap = _bitmaps[camera];
        if (bitmap == null || bitmap.PixelWidth != frame.Width || bitmap.PixelHeight != frame.Height)
        {
            bitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null);
            _bitmaps[camera] = bitmap;
            (camera == 0 ? Image0 : Image1).Source = bitmap;
        }

        bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, frame.Width, frame.Height),
            frame.Pixels, frame.Stride, 0);
        (camera == 0 ? Waiting0 : Waiting1).Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Builds the status line and the mark line from controller state.
    /// </summary>
    private void UpdateInfo()
    {
        if (!_controller.HasFrames)
        {
            InfoText.Text = "录像尚无可用画面";
            MarkText.Text = string.Empty;
            return;
        }

        // Frame counters measure from the start of the requested video range.
        // Raw index 0 may be the first old frame still held in the ring buffer.
        var tick = _controller.Tick;
        var start = _controller.Timeline.TimeAt(_rangeStart);
        var relativeMs = _controller.CurrentTimeMs - start;
        // Per-camera frame numbers are the controller's track indexes plus one, so they can differ
        // between cameras for the same tick.
        var index1 = _controller.IndexAt(0) + 1;
        var index2 = _controller.IndexAt(1) + 1;
        // The counter is one-based against an inclusive range: range 100..399 at tick 150 reads 51
        // / 300.
        var relativeCount = Math.Max(0, _rangeEnd - _rangeStart);

        InfoText.Text = $"帧 {tick - _rangeStart + 1:N0} / {relativeCount + 1:N0}" +
                        $"    {Format(relativeMs)}    机位1 #{index1:N0}    机位2 #{index2:N0}" +
                        $"    缩放 {_zoom:0.0}×    亮度 {_brightness:0.00}";
        var inText = _markIn >= 0 ? Format(_controller.Timeline.TimeAt(_markIn) - start) : "--";
        var outText = _markOut >= 0 ? Format(_controller.Timeline.TimeAt(_markOut) - start) : "--";
        var cached = _controller.CachedFrames;
        // Cache figures divide bytes by 1,048,576 to show MB and appear only once at least one
        // frame is cached.
        var cache = cached > 0
            ? $"    内存 {cached:N0} 帧 / {_controller.CachedBytes / 1048576.0:0} MB" +
              $" · ±{_controller.EffectiveWindowSeconds:0.0}s"
            : string.Empty;
        MarkText.ToolTip = cached > 0
            ? $"解码缓存：{cached:N0} 帧 / {_controller.CachedBytes / 1048576.0:0.0} MB" +
              $"\n预算 {_controller.CacheBudgetBytes / 1048576.0:0} MB" +
              $"\n窗口深度 ±{_controller.EffectiveWindowSeconds:0.0} 秒" +
              $"\n命中 {_controller.CacheHits:N0} 次 / 未命中 {_controller.CacheMisses:N0} 次"
            : null;
        // A missing mark counts as time 0 and a negative result shows as zero, so the duration is
        // only meaningful once both marks are set.
        MarkText.Text = $"入点 {inText}    出点 {outText}    时长 " +
                        Format(Math.Max(0L,
                            (_markOut >= 0 ? _controller.Timeline.TimeAt(_markOut) : 0L) -
                            (_markIn >= 0 ? _controller.Timeline.TimeAt(_markIn) : 0L))) +
                        (_loop ? "    · 循环中" : string.Empty) + cache;
        UpdateMarkBand();
    }

    private void OnTimelineSizeChanged(object sender, SizeChangedEventArgs e) => UpdateMarkBand();
    private int _markIn = -1, _markOut = -1;

    /// <summary>
    /// Places the in line, the out line and the band between them over the slider, mapping ticks by
    /// the slider's own minimum and maximum.
    /// </summary>
    private void UpdateMarkBand()
    {
        var width = MarkCanvas.ActualWidth;
        if (width <= 0) return;
        var minimum = Timeline.Minimum;
        // Maximum is kept at least one above minimum, so a one-tick range does not divide by zero.
        var maximum = Math.Max(minimum + 1, Timeline.Maximum);
        // Ticks map into the width less 7 px at each edge: on a 214 px canvas spanning 0..100,
        // tick 50 lands at 7 + 0.5 × 200 = 107.
        double X(int tick) => 7d + Math.Clamp((tick - minimum) / (maximum - minimum), 0, 1) * Math.Max(0, width - 14);
        var hasIn = _markIn >= 0;
        var hasOut = _markOut >= 0;
        MarkInLine.Visibility = hasIn ? Visibility.Visible : Visibility.Collapsed;
        MarkOutLine.Visibility = hasOut ? Visibility.Visible : Visibility.Collapsed;
        MarkBand.Visibility = hasIn && hasOut ? Visibility.Visible : Visibility.Collapsed;
        if (hasIn) Canvas.SetLeft(MarkInLine, X(_markIn));
        if (hasOut) Canvas.SetLeft(MarkOutLine, X(_markOut));
        if (hasIn && hasOut)
        {
            // The band runs from the lower mark to the higher one whichever was set first, and is
            // at least 1 px wide.
            var left = X(Math.Min(_markIn, _markOut));
            var right = X(Math.Max(_markIn, _markOut));
            Canvas.SetLeft(MarkBand, left);
            MarkBand.Width = Math.Max(1, right - left);
        }
    }

    /// <summary>
    /// Formats as minutes:seconds.milliseconds; minutes come from TotalMinutes so they run past 59,
    /// 75,250 ms gives 01:15.250, and negative input shows as 00:00.000.
    /// </summary>
    private static string Format(long milliseconds)
    {
        if (milliseconds < 0) milliseconds = 0;
        var time = TimeSpan.FromMilliseconds(milliseconds);
        return $"{(int)time.TotalMinutes:00}:{time.Seconds:00}.{time.Milliseconds:000}";
    }

    /// <summary>
    /// Changing Minimum or Maximum can coerce the slider's Value, so the flag keeps that coerced
    /// change from being taken for a seek.
    /// </summary>
    private void UpdateTimelineRange()
    {
        _suppressTimeline = true;
        Timeline.Minimum = _rangeStart;
        Timeline.Maximum = Math.Max(_rangeStart, _rangeEnd);
        _suppressTimeline = false;
        UpdateMarkBand();
    }

    /// <summary>
    /// Moves the thumb to the controller's tick unless the user is dragging it, where the move
    /// would fight the pointer.
    /// </summary>
    private void UpdateTimelineValue()
    {
        _suppressTimeline = true;
        if (!_timelineDrag)
            Timeline.Value = Math.Clamp(_controller.Tick, 0, (int)Timeline.Maximum);
        _suppressTimeline = false;
    }

    /// <summary>
    /// Only user changes get here; each one restarts the debounce instead of decoding at once.
    /// </summary>
    private void OnTimelineValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressTimeline || !_controller.HasFrames) return;
        _seekTimer.Stop();
        _seekTimer.Start();
    }

    /// <summary>
    /// Returns null when the slider's template has no PART_Track; callers then skip the pointer
    /// math.
    /// </summary>
    private Track? TimelineTrack() =>
        Timeline.Template?.FindName("PART_Track", Timeline) as Track;

    /// <summary>
    /// Takes over the slider's own click handling and pauses. Grabbing the thumb records the offset
    /// and keeps the frame; a click elsewhere on the track seeks straight to that point.
    /// </summary>
    private void OnTimelineMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!_controller.HasFrames) return;
        e.Handled = true;
        Pause();
        var track = TimelineTrack();
        var thumbGrab = track?.Thumb?.IsMouseOver == true;
        _timelineGrab = thumbGrab && track is not null
            ? track.ValueFromPoint(e.GetPosition(track)) - Timeline.Value
            : 0;
        // _timelineDrag follows whether capture succeeded, so move and up events are ignored when
        // capture failed.
        _timelineDrag = Timeline.CaptureMouse();
        if (thumbGrab)
        {
            // Grabbing the thumb keeps the current frame; dragging moves on from there.
            return;
        }
        MoveTimelineTo(e);
        // Seeks at once instead of waiting for the debounce that MoveTimelineTo just started;
        // SeekToTimeline stops that timer.
        SeekToTimeline();
    }

    /// <summary>
    /// During a drag only the slider value moves; each change restarts the debounce, so decoding
    /// waits until the pointer pauses.
    /// </summary>
    private void OnTimelineMouseMove(object sender, MouseEventArgs e)
    {
        if (!_timelineDrag) return;
        e.Handled = true;
        MoveTimelineTo(e);
    }

    /// <summary>
    /// Releasing capture raises LostMouseCapture, where the final seek happens.
    /// </summary>
    private void OnTimelineMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_timelineDrag) return;
        e.Handled = true;
        MoveTimelineTo(e);
        Timeline.ReleaseMouseCapture();
    }

    /// <summary>
    /// Ends a drag, also when capture is taken away. A pending debounced seek runs now; otherwise
    /// the thumb snaps back to the tick on screen.
    /// </summary>
    private void OnTimelineLostCapture(object sender, MouseEventArgs e)
    {
        if (!_timelineDrag) return;
        _timelineDrag = false;
        if (_seekTimer.IsEnabled) SeekToTimeline();
        else UpdateTimelineValue();
    }

    private void MoveTimelineTo(MouseEventArgs e)
    {
        var track = TimelineTrack();
        if (track is null) return;
        // The grab offset is subtracted so the thumb keeps its distance from the pointer.
        var value = track.ValueFromPoint(e.GetPosition(track)) - _timelineGrab;
        // ValueFromPoint can return NaN or infinity when the track has no size, and such values
        // are dropped.
        if (double.IsNaN(value) || double.IsInfinity(value)) return;
        // Rounding snaps the slider to whole ticks.
        Timeline.Value = Math.Clamp(Math.Round(value), Timeline.Minimum, Timeline.Maximum);
    }

    private void OnSeekTimer(object? sender, EventArgs e) => SeekToTimeline();

    /// <summary>
    /// A seek pauses, leaves loop mode and stops live following before rendering the slider's tick.
    /// </summary>
    private void SeekToTimeline()
    {
        _seekTimer.Stop();
        Pause();
        StopLoop();
        _follow = false;
        RenderAt((int)Math.Round(Timeline.Value));
    }

    private void OnTogglePlay(object sender, RoutedEventArgs e) => TogglePlay();

    private void TogglePlay()
    {
        if (_playing) Pause();
        else Play();
    }

    /// <summary>
    /// Starts playback without moving the clock past what is shown: any jump to a start frame
    /// happens first, and Reanchor then bases the schedule on the frame actually displayed.
    /// </summary>
    private void Play()
    {
        if (!_controller.HasFrames) return;
        if (_reverse)
        {
            // At or below the floor there is nothing left to reverse into, so reverse restarts
            // from the top of the loop or of the range.
            var floor = _loop ? _loopFrom : _rangeStart;
            if (_controller.Tick <= floor) RenderAt(_loop ? _loopTo : _rangeEnd);
            _playing = true;
            _controller.Scrub = false;
            Reanchor();
            _playTimer.Start();
            PlayButton.Content = "暂停 (空格)";
            return;
        }
        if (_loop)
        {
            _follow = false;
            // Outside the loop, or on its last tick, forward play restarts at the loop start.
            if (_controller.Tick < _loopFrom || _controller.Tick >= _loopTo)
                RenderAt(_loopFrom);
        }
        else if (_controller.Tick >= _rangeEnd)
        {
            // At the end, a finished recording rewinds to the range start; a live one stays on the
            // current tick and follows new frames.
            _follow = _live;
            RenderAt(_live ? _controller.Tick : _rangeStart);
        }
        _playing = true;
        // Playback decodes sequentially; paused seeking uses scrub mode.
        _controller.Scrub = false;
        Reanchor();
        _playTimer.Start();
        PlayButton.Content = "暂停 (空格)";
    }

    /// <summary>
    /// Re-bases the wall-clock schedule on the tick actually on screen.
    /// Speed changes and play/pause must not jump the clock.
    /// </summary>
    private void Reanchor()
    {
        // Stores the media time on screen with the wall time now; OnPlayTick measures all progress
        // from this pair.
        _playAnchorMs = _controller.CurrentTimeMs;
        _playAnchorTick = Environment.TickCount64;
    }

    private void Pause()
    {
        _playing = false;
        // Paused seeking goes back to scrub decoding.
        _controller.Scrub = true;
        _playTimer.Stop();
        PlayButton.Content = "播放 (空格)";
    }

    /// <summary>
    /// Playback follows <b>timestamps</b>, never frame counts: the schedule is
    /// wall-clock time compared against where each track actually is, so the
    /// two tracks stay welded and a dropped frame is made up. The cost is that
    /// we may hop several decoded frames in one tick.
    /// </summary>
    private void OnPlayTick(object? sender, EventArgs e)
    {
        if (!_playing) return;
        // Wall milliseconds since the last anchor, which the current rate turns into media time.
        var elapsedWall = Environment.TickCount64 - _playAnchorTick;
        if (_reverse)
        {
            var floor = _loop ? _loopFrom : _rangeStart;
            // Reverse never plays faster than realtime.
            var reverseRate = Math.Min(_rate, 1.0);
            // Reverse example: anchor 10,000 ms, 300 ms elapsed at rate 2, which is capped to 1,
            // gives a due time of 9,700 ms.
            var due = _playAnchorMs - (long)Math.Round(elapsedWall * reverseRate);
            var target = _controller.Timeline.FindTick(due);
            if (target < floor) target = floor;

            // Only moves backwards, so a tick that maps to the same frame decodes nothing.
            if (target < _controller.Tick) RenderAt(target);

            // Reaching the floor wraps to the loop top and re-anchors there, or pauses when not
            // looping.
            if (target > floor) return;
            if (_loop)
            {
                RenderAt(_loopTo);
                Reanchor();
            }
            else Pause();
            return;
        }
        // Forward example: anchor 10,000 ms, 500 ms elapsed at 0.5× gives media time 10,250 ms,
        // and FindTick gives the tick for it.
        var point = _playAnchorMs + (long)Math.Round(elapsedWall * _rate);
        var end = _loop ? _loopTo : _rangeEnd;
        var forwardTarget = _controller.Timeline.FindTick(point);
        // The target is capped at the loop end or the range end, so a live recording waits at
        // _rangeEnd until the refresh timer extends it.
        if (forwardTarget > end) forwardTarget = end;

        // Moves only forward, so a tick that maps to the frame already shown leaves it on screen.
        if (forwardTarget > _controller.Tick) RenderAt(forwardTarget);

        if (forwardTarget < end) return;
        if (_loop)
        {
            RenderAt(_loopFrom);
            // Re-base on the frame actually shown after the wrap.
            _playAnchorMs = _controller.CurrentTimeMs;
            _playAnchorTick = Environment.TickCount64;
        }
        else if (_live)
        {
            // Live playback at the end keeps running and re-anchors on every tick it sits there,
            // so new frames play from the current position instead of catching up in a burst.
            _follow = true;
            _playAnchorMs = _controller.CurrentTimeMs;
            _playAnchorTick = Environment.TickCount64;
        }
        else Pause();
    }

    /// <summary>
    /// Pauses, stops following, and moves by delta; RenderAt's clamp keeps a step past either end
    /// on the edge frame.
    /// </summary>
    private void StepBy(int delta)
    {
        if (!_controller.HasFrames) return;
        Pause();
        _follow = false;
        RenderAt(_controller.Tick + delta);
    }

    private void OnPreviousFrame(object sender, RoutedEventArgs e) => StepBy(-1);
    private void OnNextFrame(object sender, RoutedEventArgs e) => StepBy(1);
    private void OnToggleReverse(object sender, RoutedEventArgs e) => ToggleReverse();

    /// <summary>
    /// Leaving reverse only re-anchors if playing. Entering reverse makes sure frames behind the
    /// playhead are cached first, then plays or re-anchors.
    /// </summary>
    private void ToggleReverse()
    {
        if (!_controller.HasFrames) return;
        if (_reverse)
        {
            _reverse = false;
            ReverseButton.Content = "倒放 (B)";
            StatusText.Text = "正向播放";
            if (_playing) ApplyRate(false);
            return;
        }
        _reverse = true;
        ReverseButton.Content = "正放 (B)";
        _follow = false;
        // PREPARE BEFORE GOING: the decoder only runs forward, so fill the
        // frames behind us first -- afterwards reverse moves are memory reads.
        var token = ++_prepareToken;
        var from = _controller.Tick;
        // If the frame just behind is already cached, reverse starts at once.
        if (_controller.IsCached(from - 1))
        {
            if (!_playing) Play(); else ApplyRate(false);
            StatusText.Text = "倒放：画面已在内存中";
            return;
        }
        StatusText.Text = "倒放：正在把前一个 GOP 解到内存…";
        // The wait runs on the thread pool for at most 1.5 s; the continuation runs on the UI
        // thread once the wait ends, however it ends.
        System.Threading.Tasks.Task.Run(() =>
                {
                    // 40 ticks: roughly the GOP behind us.
                    _controller.WaitCached(from - 40, millisecondsTimeout: 1500);
                })
            .ContinueWith(_ =>
            {
                // A later toggle has changed the token, or reverse was switched off meanwhile, so
                // this older preparation is dropped.
                if (token != _prepareToken || !_reverse) return;
                if (!_playing) Play(); else ApplyRate(false);
                StatusText.Text = "倒放：画面已在内存中";
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
    }

    // ---- Speed: a dial with detents, log-scaled ----------------------------

    /// <summary>
    /// Maps the needle angle to a rate: full right is 4x, full left 0.1x,
    /// straight up 1x, log-scaled on each side.
    /// </summary>
    private static double RateFromAngle(double angle)
    {
        // Example: +67.5° normalizes to 0.5 and gives 4^0.5 = 2.0; −67.5° gives 0.1^0.5 ≈ 0.316.
        var normalized = Math.Clamp(angle / DialMaxAngle, -1, 1);
        return normalized >= 0 ? Math.Pow(4.0, normalized) : Math.Pow(0.1, -normalized);
    }

    private static double AngleFromRate(double rate)
    {
        // Inverse of RateFromAngle: 2.0 gives log₄2 = 0.5, that is 67.5°, and 0.25 gives about
        // −0.602, that is about −81.3°. Rates reaching here come from the positive Rates table.
        var normalized = rate >= 1 ? Math.Log(rate, 4.0) : -Math.Log(rate, 0.1);
        return Math.Clamp(normalized, -1, 1) * DialMaxAngle;
    }

    /// <summary>
    /// Picks the detent nearest by ratio, comparing |ln(detent / rate)|: 0.35 is 0.154 from 0.3 and
    /// 0.134 from 0.4, so it snaps to 0.4. On a tie the earlier, slower detent wins because the
    /// comparison is strict.
    /// </summary>
    private static double SnapRate(double rate)
    {
        var best = Rates[0]; var distance = double.MaxValue;
        foreach (var r in Rates)
        {
            var d = Math.Abs(Math.Log(r / rate));
            if (d < distance) { distance = d; best = r; }
        }
        return best;
    }

    private void SetRate(double rate, bool announce = true)
    {
        rate = SnapRate(Math.Clamp(rate, Rates[0], Rates[^1]));
        // An unchanged rate only redraws the dial, which pulls the needle back onto its detent
        // while the user drags between detents.
        if (Math.Abs(rate - _rate) < 1e-9) { UpdateDial(); return; }
        _rate = rate;
        ApplyRate(announce);
    }

    /// <summary>
    /// Applies the chosen speed and re-bases the playback clock. Re-basing is not
    /// optional: if the clock keeps its old anchor, handing the new rate to the
    /// timer makes the next tick compute <c>elapsedMs * _rate</c> from the old
    /// base, so slowing down maps elapsed time to a *smaller* media time than the
    /// one on screen and playback stalls until the new schedule catches up with
    /// the position.
    /// </summary>
    private void ApplyRate(bool announce = true)
    {
        // The needle is set first so it matches the rate even when the announcement is skipped.
        UpdateDial();
        if (_playing)
        { _playAnchorMs = _controller.CurrentTimeMs; _playAnchorTick = Environment.TickCount64; }
        if (!announce) return;
        // Status messages split at exactly 1×, above 1.25× where a decode-limit note is added, and
        // everything else.
        if (Math.Abs(_rate - 1.0) < 1e-9)
            StatusText.Text = "回放速度 1.0×（原速）";
        else if (_rate > 1.25)
            StatusText.Text = $"回放速度 {_rate:0.0#}×（解码上限≈1.5×，会尽量快播）";
        else
            StatusText.Text = $"回放速度 {_rate:0.0#}×";
    }

    private void UpdateDial()
    {
        SpeedRotation.Angle = AngleFromRate(_rate);
        // Rates below 0.2 get two decimals so 0.15 shows as "0.15×"; from 0.2 up, 1.25 shows as
        // "1.25×" and 2 as "2.0×".
        SpeedText.Text = _rate < 0.2 ? $"{_rate:0.00}×" : $"{_rate:0.0#}×";
        SpeedText.Foreground = FindResource(Math.Abs(_rate - 1.0) < 1e-9 ? "MutedBrush" : "AccentBrush") as System.Windows.Media.Brush;
    }

    /// <summary>Stepping walks the detents rather than doing arithmetic on the
    /// raw rate, so [ / ] and the wheel always land on a quoted speed.</summary>
    private void StepRate(int direction)
    {
        // Finds the current detent, falls back to the first detent at or above the rate, then to
        // the last, and moves one step clamped at both ends: 1.0 is index 9, so +1 gives 1.25.
        var index = Array.FindIndex(Rates, r => Math.Abs(r - _rate) < 1e-9);
        if (index < 0) index = Array.FindIndex(Rates, r => r >= _rate);
        if (index < 0) index = Rates.Length - 1;
        SetRate(Rates[Math.Clamp(index + direction, 0, Rates.Length - 1)]);
    }

    private void RateFromPoint(System.Windows.Point point)
    {
        // Reads the angle of the pointer around the dial's centre; a point within half a pixel of
        // the centre has no usable direction and is ignored.
        var cx = SpeedDial.ActualWidth / 2;
        var cy = SpeedDial.ActualHeight / 2;
        var dx = point.X - cx;
        var dy = point.Y - cy;
        if (Math.Abs(dx) < .5 && Math.Abs(dy) < .5) return;
        // 0° is straight up; the handle sweeps -135°..135° from lower left to right.
        var angle = Math.Atan2(dx, -dy) * 180 / Math.PI;
        // Angles past ±135° are held at the end of the sweep.
        angle = angle > 0 ? Math.Min(angle, DialMaxAngle) : Math.Max(angle, -DialMaxAngle);
        SetRate(RateFromAngle(angle));
    }

    /// <summary>
    /// A double-click resets to 1×; otherwise the dial captures the mouse so a drag keeps steering
    /// after it leaves the control.
    /// </summary>
    private void OnDialDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2) { SetRate(1.0); e.Handled = true; return; }
        _dialDrag = true;
        SpeedDial.CaptureMouse();
        SpeedDial.Cursor = System.Windows.Input.Cursors.SizeAll;
        RateFromPoint(e.GetPosition(SpeedDial));
        e.Handled = true;
    }
    private void OnDialMove(object sender, MouseEventArgs e)
    {
        if (!_dialDrag) return;
        RateFromPoint(e.GetPosition(SpeedDial));
        e.Handled = true;
    }
    private void OnDialUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dialDrag) return;
        _dialDrag = false;
        SpeedDial.ReleaseMouseCapture();
        SpeedDial.Cursor = System.Windows.Input.Cursors.Hand;
        e.Handled = true;
    }
    private void OnDialWheel(object sender, MouseWheelEventArgs e)
    {
        // One detent per wheel notch whatever the size of Delta.
        StepRate(e.Delta > 0 ? 1 : -1);
        e.Handled = true;
    }

    internal void SetRateForTest(double rate) => SetRate(rate, announce: false);
    internal string RateSummary => $"{_rate:0.##}× 指针 {SpeedRotation.Angle:0.#}° 文字 {SpeedText.Text}";
    internal int TickForTest => _controller.Tick;
    internal void PlayForTest() => Play();
    internal void PlayTickForTest(long elapsedMs)
    {
        // Backdates the anchor so the next tick sees elapsedMs of wall time without waiting.
        _playAnchorTick = Environment.TickCount64 - elapsedMs;
        OnPlayTick(this, EventArgs.Empty);
    }

    // ---- Live tail ------------------------------------------------------

    private void OnRefreshTick(object? sender, EventArgs e)
    {
        // Only a live, untrimmed review grows; Refresh returning 0 means no new ticks.
        if (!_live || _trailingSeconds > 0) return;
        if (_controller.Refresh() == 0) return;

        var end = _rangeEnd;
        // The range end jumps to the newest tick while the range start stays put.
        _rangeEnd = Math.Max(0, _controller.TickCount - 1);
        UpdateTimelineRange();
        // An out point on the end follows the growing end of a live recording; one set before the
        // end stays where the user put it.
        if (_markOut >= 0 && _markOut == end) _markOut = _rangeEnd;
        // Following while paused shows the new end without adding it to the cache; during playback
        // OnPlayTick picks up the larger _rangeEnd by itself.
        if (_follow && !_playing) RenderAt(_rangeEnd, cache: false);
        UpdateInfo();
    }

    // ---- View -----------------------------------------------------------

    private void SetViewMode(int mode)
    {
        // Mode 0 shows camera 1 only, 1 camera 2 only, and −1 both with a 14 px gap; the pane
        // sizes change, so pan is clamped again.
        View0.Visibility = mode == 1 ? Visibility.Collapsed : Visibility.Visible;
        View1.Visibility = mode == 0 ? Visibility.Collapsed : Visibility.Visible;
        Column0.Width = mode == 1 ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        ColumnGap.Width = mode == -1 ? new GridLength(14) : new GridLength(0);
        Column1.Width = mode == 0 ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        ClampPan();
        ApplyTransforms();
    }
    private void OnViewCamera0(object sender, RoutedEventArgs e) => SetViewMode(0);
    private void OnViewCamera1(object sender, RoutedEventArgs e) => SetViewMode(1);
    private void OnViewBoth(object sender, RoutedEventArgs e) => SetViewMode(-1);

    private void ZoomBy(double factor)
    {
        // Zoom stays in 1..8 (five presses of E give 1.25^5 ≈ 3.05). Back at 1× the pan resets,
        // because there is nothing to pan.
        _zoom = Math.Clamp(_zoom * factor, 1.0, 8.0);
        if (_zoom <= 1.0001) { _zoom = 1; _panX = 0; _panY = 0; }
        ClampPan();
        ApplyTransforms();
    }

    private void PanBy(double dx, double dy)
    {
        // Panning an unzoomed picture would only move it off the view, so it is ignored.
        if (_zoom <= 1.0001) return;
        _panX += dx;
        _panY += dy;
        ClampPan();
        ApplyTransforms();
    }

    /// <summary>
    /// Keeps the zoomed picture covering the view, so panning never reveals
    /// an empty border.
    /// </summary>
    private void ClampPan()
    {
        // Measures camera 1's pane when visible, else camera 2's; both cameras share one pan.
        var view = View0.Visibility == Visibility.Visible ? (FrameworkElement)View0 : View1;
        var width = view.ActualWidth;
        var height = view.ActualHeight;
        if (width <= 0 || height <= 0) return;
        // A view 800 px wide at 2× allows ±400 px horizontally, which is half the overflow on each
        // side.
        var limitX = width * (_zoom - 1) / 2;
        var limitY = height * (_zoom - 1) / 2;
        _panX = Math.Clamp(_panX, -limitX, limitX);
        _panY = Math.Clamp(_panY, -limitY, limitY);
    }

    private void ApplyTransforms()
    {
        // Both cameras get the same scale and offset, so the split view stays aligned.
        Scale0.ScaleX = Scale0.ScaleY = _zoom;
        Scale1.ScaleX = Scale1.ScaleY = _zoom;
        Pan0.X = _panX;
        Pan0.Y = _panY;
        Pan1.X = _panX;
        Pan1.Y = _panY;
        UpdateInfo();
    }

    private void AdjustBrightness(float delta)
    {
        // Same 0.4..1.8 range as the constructor; redraw makes the current tick show again with
        // the new brightness.
        _brightness = Math.Clamp(_brightness + delta, 0.4f, 1.8f);
        _controller.SetBrightness(_brightness);
        RenderAt(_controller.Tick, redraw: true);
    }

    private void OnResetView(object sender, RoutedEventArgs e) => ResetView();

    private void ResetView()
    {
        // Zero pan is inside every limit, so no clamp is needed.
        _zoom = 1;
        _panX = _panY = 0;
        ApplyTransforms();
    }

    private void OnViewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Ctrl+drag pans the zoomed picture.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        if (_zoom <= 1.0001) return;
        _dragging = true;
        // Pan is the mouse-down pan plus the total pointer movement since then, measured in window
        // coordinates, so repeated moves do not add up error.
        _dragFrom = e.GetPosition(this);
        _dragPanX = _panX;
        _dragPanY = _panY;
        var element = (FrameworkElement)sender;
        element.CaptureMouse();
        element.Cursor = System.Windows.Input.Cursors.SizeAll;
        e.Handled = true;
    }

    private void OnViewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        var now = e.GetPosition(this);
        _panX = _dragPanX + (now.X - _dragFrom.X);
        _panY = _dragPanY + (now.Y - _dragFrom.Y);
        ClampPan();
        ApplyTransforms();
        e.Handled = true;
    }

    private void OnViewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        var element = (FrameworkElement)sender;
        element.ReleaseMouseCapture();
        element.Cursor = System.Windows.Input.Cursors.Arrow;
        e.Handled = true;
    }

    // ---- In / out points and loop ----------------------------------------

    private void OnMarkIn(object sender, RoutedEventArgs e)
    {
        // Sets the in mark at the current tick; if the out mark is missing or earlier, it moves to
        // the range end.
        if (!_controller.HasFrames) return;
        _markIn = _controller.Tick;
        if (_markOut < _markIn) _markOut = Math.Max(_markIn, _rangeEnd);
        UpdateInfo();
        RefreshLoopBounds();
    }

    private void OnMarkOut(object sender, RoutedEventArgs e)
    {
        if (!_controller.HasFrames) return;
        _markOut = _controller.Tick;
        // Sets the out mark at the current tick; if the in mark is missing or later, it moves to
        // the lesser of the out mark and the range start.
        if (_markIn < 0 || _markIn > _markOut) _markIn = Math.Min(_markOut, _rangeStart);
        UpdateInfo();
        RefreshLoopBounds();
    }

    private void OnToggleLoop(object sender, RoutedEventArgs e) => ToggleLoop();

    /// <summary>
    /// Toggles loop mode; a loop needs at least two distinct ticks, and starting it moves the
    /// playhead inside and plays.
    /// </summary>
    private void ToggleLoop()
    {
        if (_loop) { StopLoop(); return; }
        if (!_controller.HasFrames) return;
        var (from, to) = LoopBounds();
        if (to - from < 1)
        {
            StatusText.Text = "这段不足两帧，没法循环";
            return;
        }
        _loopFrom = from;
        _loopTo = to;
        _loop = true;
        _follow = false;
        LoopButton.Content = "停止循环 (L)";
        LoopButton.Foreground = FindResource("AccentBrush") as System.Windows.Media.Brush;
        LoopButton.Background = FindResource("AccentDimBrush") as System.Windows.Media.Brush;
        // With at least one mark, the status shows the loop ends relative to the range start; with
        // none it loops the whole range.
        StatusText.Text = _markIn >= 0 || _markOut >= 0
            ? "循环 " + Format(_controller.Timeline.TimeAt(from) - _controller.Timeline.TimeAt(_rangeStart)) + " → " +
              Format(_controller.Timeline.TimeAt(to) - _controller.Timeline.TimeAt(_rangeStart))
            : "循环整段";
        if (_controller.Tick < from || _controller.Tick >= to) RenderAt(from);
        Play();
        UpdateInfo();
    }

    private void StopLoop()
    {
        if (!_loop) return;
        _loop = false;
        LoopButton.Content = "出入点循环 (L)";
        LoopButton.Foreground = FindResource("MutedBrush") as System.Windows.Media.Brush;
        LoopButton.Background = System.Windows.Media.Brushes.Transparent;
        UpdateInfo();
    }

    /// <summary>
    /// Missing marks fall back to the range ends and reversed marks are swapped: marks in 80 and
    /// out 40 on range 50..300 give 50..80 after clamping.
    /// </summary>
    private (int from, int to) LoopBounds()
    {
        var from = _markIn >= 0 ? _markIn : _rangeStart;
        var to = _markOut >= 0 ? _markOut : _rangeEnd;
        if (to < from) (from, to) = (to, from);
        return (Math.Clamp(from, _rangeStart, _rangeEnd), Math.Clamp(to, _rangeStart, _rangeEnd));
    }

    /// <summary>
    /// Re-reads the loop bounds after an in or out point changes while the
    /// loop runs, and brings the playhead back inside when it fell outside.
    /// </summary>
    private void RefreshLoopBounds()
    {
        if (!_loop) return;
        var (from, to) = LoopBounds();
        // A loop squeezed below two ticks by a mark change is switched off.
        if (to - from < 1) { StopLoop(); return; }
        _loopFrom = from;
        _loopTo = to;
        if (_controller.Tick < from || _controller.Tick >= to) RenderAt(from);
        UpdateInfo();
    }

    // ---- Export ---------------------------------------------------------

    private async void OnExport(object sender, RoutedEventArgs e)
    {
        // Exports each camera's clip between the marks into a folder the user picks. With no marks
        // the span is the whole recording from tick 0, not only the reviewed range.
        if (!_controller.HasFrames) return;
        Pause();

        var inTick = _markIn >= 0 ? _markIn : 0;
        var outTick = _markOut >= 0 ? _markOut : _controller.TickCount - 1;
        if (outTick < inTick) (inTick, outTick) = (outTick, inTick);

        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "选择导出目录",
            InitialDirectory = Directory.Exists(_controller.Directory)
                ? _controller.Directory
                : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
        };
        if (dialog.ShowDialog(this) != true) return;
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");

        // Everything goes to one shared folder, so each file carries the
        // camera in its name. The two-camera preview is a screen layout and
        // never becomes a combined video file.
        var plans = new List<(string Source, List<(long Position, int Length)> Ranges,
                              double FrameRate, int Width, int Height, string Target)>();
        var usedKeyFrame = false;
        for (var camera = 0; camera < 2; camera++)
        {
            var track = _controller.Track(camera);
            var entries = track.Entries;
            if (entries.Count == 0) continue;

            // Timeline.IndexFor turns the tick into this camera's own frame index; a negative
            // result falls back to the track's first or last entry.
            var firstIndex = _controller.Timeline.IndexFor(inTick, camera);
            var lastIndex = _controller.Timeline.IndexFor(outTick, camera);
            if (firstIndex < 0) firstIndex = 0;
            if (lastIndex < 0) lastIndex = entries.Count - 1;

            // Stream copy only splits on keyframes, so the file may start a
            // little before the requested time.
            var aligned = track.KeyFrameBefore(firstIndex);
            if (aligned < firstIndex) usedKeyFrame = true;
            var ranges = track.FrameRanges(aligned, lastIndex);
            if (ranges.Count == 0) continue;

            // Missing size metadata falls back to the last displayed bitmap, then to 1920×1080.
            var width = track.FrameWidth > 0 ? track.FrameWidth : _bitmaps[camera]?.PixelWidth ?? 1920;
            var height = track.FrameHeight > 0 ? track.FrameHeight : _bitmaps[camera]?.PixelHeight ?? 1080;

            plans.Add((track.DataPath, ranges, track.FrameRate, width, height,
                       Path.Combine(dialog.FolderName, $"clip-{stamp}-cam{camera + 1}.mp4")));
        }
        if (plans.Count == 0)
        {
            StatusText.Text = "没有可导出的画面";
            return;
        }

        ExportButton.IsEnabled = false;
        StatusText.Text = "正在导出…";
        // The exporter's log is marshalled onto the UI thread, because Export runs on a pool
        // thread.
        ClipExporter.Log = message => Dispatcher.BeginInvoke(() => StatusText.Text = message);

        try
        {
            // One clip at a time: two cameras would otherwise fight over the
            // same disk and CPU for no benefit.
            var results = await System.Threading.Tasks.Task.Run(() =>
                plans.Select(plan =>
                {
                    try
                    {
                        return ClipExporter.Export(plan.Source, plan.Ranges, plan.Width, plan.Height,
                                                   plan.FrameRate, plan.Target);
                    }
                    catch (Exception exception)
                    {
                        return "失败：" + exception.Message;
                    }
                }).ToArray());
            // A result counts as a success when it is not null and does not start with the failure
            // prefix built above.
            var successes = results.Count(result => result is not null && !result.StartsWith("失败", StringComparison.Ordinal));
            StatusText.Text = successes > 0
                ? $"已导出 {successes} 个片段 → {dialog.FolderName}" + (usedKeyFrame ? "（已自动对齐到前一个关键帧）" : string.Empty)
                : "导出失败：" + string.Join("；", results);
        }
        finally
        {
            ExportButton.IsEnabled = true;
            // The static callback lets go of this window once the export is over.
            ClipExporter.Log = null;
        }
    }

    // ---- Input ----------------------------------------------------------

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // Over the speed dial the wheel belongs to OnDialWheel; elsewhere Ctrl+wheel zooms by 1.12
        // per notch and a plain wheel steps one frame.
        if (SpeedDial.IsMouseOver) return;   // the dial turns the rate
        if (_controller.HasFrames)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
                ZoomBy(e.Delta > 0 ? 1.12 : 1 / 1.12);
            else
                StepBy(e.Delta > 0 ? 1 : -1);
            e.Handled = true;
            return;
        }
        base.OnMouseWheel(e);
    }

    /// <summary>
    /// Keyboard map for the whole window; keys not handled here are passed on unhandled.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Alt combinations surface as SystemKey.
        var nav = e.Key == Key.System ? e.SystemKey : e.Key;
        switch (nav)
        {
            case Key.D1:
                SetViewMode(0);
                break;
            case Key.D2:
                SetViewMode(1);
                break;
            case Key.D3:
                SetViewMode(-1);
                break;
            case Key.Escape:
                Close();
                break;
            case Key.Space:
                TogglePlay();
                break;
            case Key.F:
                StepBy(1);
                break;
            case Key.G:
                StepBy(-1);
                break;
            case Key.Right:
                StepBy(1);           // forward, regardless of direction state
                break;
            case Key.Left:
                StepBy(-1);
                break;
            case Key.E:
                ZoomBy(1.25);
                break;
            case Key.Q:
                ZoomBy(1 / 1.25);
                break;
            case Key.W:
                // W, S, A and D add ±70 px to the pan, which ClampPan then limits; they do nothing
                // at 1×.
                PanBy(0, 70);
                break;
            case Key.S:
                PanBy(0, -70);
                break;
            case Key.A:
                PanBy(70, 0);
                break;
            case Key.D:
                PanBy(-70, 0);
                break;
            case Key.Z:
                AdjustBrightness(-0.05f);
                break;
            case Key.C:
                AdjustBrightness(0.05f);
                break;
            case Key.R:
                ResetView();
                break;
            case Key.P:
                ToggleProjector();
                break;
            case Key.I:
                OnMarkIn(this, new RoutedEventArgs());
                break;
            case Key.O:
                OnMarkOut(this, new RoutedEventArgs());
                break;
            case Key.L:
                ToggleLoop();
                break;
            case Key.B:
                ToggleReverse();
                break;
            case Key.OemOpenBrackets:
                StepRate(-1);
                break;
            case Key.OemCloseBrackets:
                StepRate(+1);
                break;
            case Key.Home:
                Pause();
                _follow = false;
                // RenderAt clamps tick 0 to the range start, so Home lands on the first reviewed
                // frame.
                RenderAt(0);
                break;
            case Key.End:
                Pause();
                // End goes to the last tick, clamped to the range end, and in a live review
                // resumes following.
                _follow = _live;
                RenderAt(_controller.TickCount - 1);
                break;
            default:
                base.OnPreviewKeyDown(e);
                return;
        }

        e.Handled = true;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnToggleProjector(object sender, RoutedEventArgs e) => ToggleProjector();

    /// <summary>
    /// Opens the views on a second screen or closes an open projector. Open returns null when no
    /// extended screen is found, and Activate hands focus back here so the shortcuts keep working.
    /// </summary>
    private void ToggleProjector()
    {
        if (_projector is not null)
        {
            // The Closed handler registered below resets the button and state.
            _projector.Close();
            return;
        }

        var opened = ProjectorWindow.Open(this, ViewsGrid);
        if (opened is null)
        {
            MessageBox.Show(this, "没有检测到扩展屏。\n\n请接好第二块显示器，并在 Windows 里按 Win+P 选择「扩展」，然后再按 P。",
                "投屏", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _projector = opened;
        opened.Notice += message => StatusText.Text = message;
        // The Closed handler clears the reference, so both the P toggle and the window's own close
        // land in the same state.
        opened.Closed += (_, _) =>
        {
            _projector = null;
            ProjectButton.Content = "投屏 (P)";
            StatusText.Text = "已关闭投屏";
        };
        ProjectButton.Content = "关闭投屏 (P)";
        StatusText.Text = "已投屏到扩展屏";
        Activate();
    }

    /// <summary>
    /// The projector closes and the timers stop before the controller is disposed, so no tick
    /// reaches a disposed controller. Brightness is saved and the review record is rewritten with
    /// the final marks first.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        _projector?.Close();
        _playTimer.Stop();
        _refreshTimer.Stop();
        _seekTimer.Stop();
        var settings = AppSettings.Load();
        settings.Brightness = _brightness;
        settings.Save();
        WriteReview();
        _controller.Dispose();
    }
}
