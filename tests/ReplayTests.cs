/*
 * Checks the replay side end to end: SelfTest runs over the shared recorded session, and
 * ReplayController instances opened on that session are stepped, scrubbed, brightened and compared
 * pixel by pixel. Other tests write their own sessions through TestMedia.Record or
 * RecordingSession, sometimes while a background task keeps appending. These check that the
 * controller, RecordingIndex and FrameWindow follow files that are still growing, cut short or
 * rewritten. Every FrameData array a Render returns goes back through Release, and each controller
 * is disposed by a using declaration.
 */
using FFmpeg.AutoGen;
using PoomsaeIVR.Codec;
using PoomsaeIVR.Diagnostics;
using PoomsaeIVR.Recording;
using PoomsaeIVR.Replay;

namespace PoomsaeIVR.Tests;

/// <summary>The replay engine (ReplayController, FrameWindow, MemoryBudget) through SelfTest and the controller.</summary>
[Collection("session")]
public class ReplayTests(SessionFixture session)
{
    /// <summary>
    /// The two names passed to every controller and session; camera 0 and camera 1 in Render arrays
    /// and Append calls follow their order.
    /// </summary>
    private static readonly string[] Names = ["机位 1", "机位 2"];

    [Fact]
    public void SelfTest_DecodesCachesAndExportsTheSession()
    {
        var log = Path.Combine(TestMedia.TempFolder(), "selftest.log");
        // Run returns 0 on success and writes its report to the log, and the export patterns
        // demand a positive byte count, so an empty export fails the test.
        Assert.Equal(0, SelfTest.Run(session.Directory, log));
        var text = File.ReadAllText(log);
        Assert.Contains("结果: OK", text);
        Assert.Contains("非零像素", text);
        Assert.Matches("缓存一致性 #\\d+: 完全一致", text);
        Assert.Matches("缓存后前进 #\\d+: 完全一致", text);
        Assert.Matches(@"导出 cam1: \S+ [1-9]\d* 字节", text);
        Assert.Matches(@"导出 cam2: \S+ [1-9]\d* 字节", text);
    }

    [Fact]
    public void Render_StepsForwardAndBack_AndGivesNullForACameraWithoutAFrame()
    {
        using var controller = Open();
        var first = controller.Render(0);
        Assert.NotNull(first[0]);
        Assert.Null(first[1]);   // The second camera starts 50 ms later
        Release(first);

        // The ticks step forward one at a time, back again, then jump far ahead and back one,
        // covering both sequential and seeking renders. By tick 10 both cameras must have a frame
        // of the test size.
        foreach (var tick in new[] { 10, 11, 12, 11, 10, 200, 199 })
        {
            var frames = controller.Render(tick);
            Assert.Equal(tick, controller.Tick);
            Assert.All(frames, frame => Assert.Equal((TestMedia.Width, TestMedia.Height), (frame!.Width, frame.Height)));
            Release(frames);
        }
        // Camera 0's frame index equals the last tick, 199, while camera 1, which starts later, is
        // checked against what the timeline maps that tick to rather than a fixed number.
        Assert.Equal(199, controller.IndexAt(0));
        Assert.Equal(controller.Timeline.IndexFor(199, 1), controller.IndexAt(1));
        // A tick past the end is clamped, so Tick reads the last frame index, Frames - 1.
        Release(controller.Render(10_000));
        Assert.Equal(SessionFixture.Frames - 1, controller.Tick);
    }

    [Fact]
    public void WaitCached_FillsTheFramesBehind_SoSteppingBackMissesNothing()
    {
        using var controller = Open();
        // With Scrub set, the render at 300 is followed by waiting up to 5000 ms on each of ticks
        // 280 to 299 until WaitCached reports it cached.
        controller.Scrub = true;
        Release(controller.Render(300));
        for (var tick = 280; tick <= 299; tick++) Assert.True(controller.WaitCached(tick, 5000));
        // The miss count is read after the cache is filled; stepping back from 299 to 280 must
        // leave it unchanged, so all 20 frames came from the cache.
        var misses = controller.CacheMisses;
        for (var tick = 299; tick >= 280; tick--)
        {
            var frames = controller.Render(tick);
            Assert.All(frames, Assert.NotNull);
            Release(frames);
        }
        Assert.Equal(misses, controller.CacheMisses);
    }

    [Fact]
    public void SetBrightness_BeforeTheFirstRender_ShowsInTheFirstPicture()
    {
        using var plain = Open();
        using var bright = Open();
        // Brightness is set on one of two identical controllers before either renders, so any
        // difference in camera 0's pixels at tick 100 shows the setting reached the first picture.
        bright.SetBrightness(1.5f);
        var normal = plain.Render(100);
        var brightened = bright.Render(100);
        Assert.False(normal[0]!.Pixels.AsSpan().SequenceEqual(brightened[0]!.Pixels));
        Release(normal);
        Release(brightened);
    }

    [Fact]
    public void RunLive_FollowsASessionThatIsStillBeingWritten()
    {
        var root = TestMedia.TempFolder();
        // Only 30 frames are written up front; the task appends the rest for both cameras, one
        // pair per frame interval, until the fixture's total is reached or stop is cancelled.
        using var recording = TestMedia.Record(root, session.Units, 30);
        using var stop = new CancellationTokenSource();
        var writer = Task.Run(async () =>
        {
            for (var i = 30; i < SessionFixture.Frames && !stop.IsCancellationRequested; i++)
            {
                recording.Append(0, TestMedia.Unit(session.Units[i], TestMedia.TimeOf(i, 0)));
                recording.Append(1, TestMedia.Unit(session.Units[i], TestMedia.TimeOf(i, 1)));
                await Task.Delay(1000 / TestMedia.Fps);
            }
        });
        var log = Path.Combine(root, "livetest.log");
        // RunLive reads the directory while the writer appends. The writer is cancelled and
        // awaited before the assertions, the log serves as the failure message, and it must report
        // a positive count of new frames.
        var code = SelfTest.RunLive(recording.Directory, 3, 200, log);
        stop.Cancel();
        writer.Wait();
        Assert.True(code == 0, File.ReadAllText(log));
        Assert.Matches(@"新增 [1-9]", File.ReadAllText(log));
    }

    [Fact]
    public void Render_AFrameThatWasShortWhenSkippedTo_ComesOutRightOnceWritten()
    {
        string directory;
        // Records frames 0 to 40; the session is disposed at once so its files are closed before
        // one is cut, and only the directory path is kept.
        using (var recording = TestMedia.Record(TestMedia.TempFolder(), session.Units, 41)) directory = recording.Directory;
        var data = Path.Combine(directory, "cam1.h264");
        var full = File.ReadAllBytes(data);
        File.WriteAllBytes(data, full[..^10]);   // The recorder has not written the end of frame 40 yet
        using var live = new ReplayController(directory, Names);
        live.Refresh();
        // Rendering tick 31 first makes tick 40 a jump ahead, and camera 0's frame there is
        // incomplete, so it comes back null.
        Release(live.Render(31));
        Assert.Null(live.Render(40)[0]);

        // The 10 missing bytes are appended with read and write sharing, then tick 40 is rendered
        // again on the same controller and must match what a fresh controller decodes from the
        // complete file.
        using (var rest = new FileStream(data, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) rest.Write(full, full.Length - 10, 10);
        var shown = live.Render(40);
        using var fresh = new ReplayController(directory, Names);
        fresh.Refresh();
        var expected = fresh.Render(40);
        Assert.True(expected[0]!.Pixels.AsSpan().SequenceEqual(shown[0]!.Pixels));
        Release(expected);
        Release(shown);
    }

    [Fact]
    public void Timeline_WhileRecording_FollowsTheCameraThatGoesOnAfterTheFirstStops()
    {
        using var recording = new RecordingSession(TestMedia.TempFolder(), Names, DateTimeOffset.Now.ToUnixTimeMilliseconds());
        using var controller = new ReplayController(recording.Directory, Names);
        // Camera 0 gets 30 frames and camera 1 none, so Refresh reports 30 ticks; camera 1 then
        // gets 90 frames, running past camera 0's end.
        for (var i = 0; i < 30; i++) recording.Append(0, TestMedia.Unit(session.Units[i], TestMedia.TimeOf(i, 0)));
        recording.Flush();
        Assert.Equal(30, controller.Refresh());

        for (var i = 0; i < 90; i++) recording.Append(1, TestMedia.Unit(session.Units[i], TestMedia.TimeOf(i, 1)));
        recording.Flush();
        controller.Refresh();
        var last = controller.TickCount - 1;
        // At the last tick camera 0 holds its final frame 29 while camera 1 reaches 89, and the
        // timeline ends at camera 1's last timestamp.
        Assert.Equal((29, 89), (controller.Timeline.IndexFor(last, 0), controller.Timeline.IndexFor(last, 1)));
        Assert.Equal(TestMedia.TimeOf(89, 1), controller.Timeline.EndTimeMs);
    }

    [Fact]
    public void RecordingSession_StartedAgainInTheSameSecond_KeepsTheEarlierRecording()
    {
        var root = TestMedia.TempFolder();
        // Both sessions share one start time, so the later one must take a different directory of
        // the same eight-digit, six-digit name form, and the earlier index must still read its one
        // frame.
        var start = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        string earlierIndex;
        using (var earlier = new RecordingSession(root, Names, start))
        {
            earlier.Append(0, TestMedia.Unit(session.Units[0], 1000));
            earlierIndex = earlier.IndexPath(0);
        }
        using var later = new RecordingSession(root, Names, start);
        Assert.NotEqual(Path.GetDirectoryName(earlierIndex), later.Directory);
        Assert.Matches(@"^\d{8}-\d{6}$", Path.GetFileName(later.Directory));
        Assert.Equal(1, new RecordingIndex(earlierIndex).Refresh());
    }

    [Fact]
    public void RecordingIndex_ReadsAFileTheRecorderWroteAnewFromItsStart()
    {
        var path = Path.Combine(TestMedia.TempFolder(), "cam1.idx");
        var index = new RecordingIndex(path);
        // The same RecordingIndex reads 5 entries, then the file is replaced by a shorter 3-entry
        // index, and Refresh must report 3, reading from the start again instead of past the old
        // length.
        foreach (var frames in new[] { 5, 3 })
        {
            using (var recording = TestMedia.Record(TestMedia.TempFolder(), session.Units, frames))
                File.Copy(recording.IndexPath(0), path, overwrite: true);
            Assert.Equal(frames, index.Refresh());
        }
    }

    /// <summary>Over budget: what lies outside the span goes first, then the side the playhead moves away from; a frame
    /// that would itself go first is not stored.</summary>
    [Fact]
    public void FrameWindow_OverBudget_DropsOutsideTheSpanThenTheSideLeftBehind()
    {
        // Each Raw frame costs 100 bytes, so the 300-byte budget holds three. Focused on 50 and
        // moving forward, storing 48 to 51 needs 400, and 48, behind the playhead, is the one
        // dropped.
        using var window = new FrameWindow(Path.Combine(session.Directory, "cam1.h264"),
            Path.Combine(session.Directory, "cam1.idx"), spanFrames: 10, cacheBytes: 300);
        window.Focus(50, 1);
        foreach (var index in new[] { 48, 49, 50, 51 }) window.Store(index, Raw());
        Assert.Equal(new[] { false, true, true, true }, new[] { 48, 49, 50, 51 }.Select(window.Contains));

        // Reversing the direction puts 51 behind the playhead, so it is dropped when 47 arrives.
        window.Focus(50, -1);
        window.Store(47, Raw());
        Assert.True(window.Contains(47));
        Assert.False(window.Contains(51));

        window.Store(90, Raw());   // Outside the span: it would be the first to go
        Assert.False(window.Contains(90));

        // After the move to 52, storing 53 leaves 49, 50 and 53, exactly filling the 300-byte
        // budget.
        window.Focus(52, 0);
        window.Store(53, Raw());
        Assert.False(window.Contains(47));   // The farthest from the focus
        Assert.Equal(3, window.CachedCount);
        Assert.Equal(300, window.CachedBytes);
    }

    /// <summary>Opens the session as ReplayWindow does: construct, then read the indexes.</summary>
    private ReplayController Open()
    {
        var controller = new ReplayController(session.Directory, Names);
        // Refresh returns the tick count read from the indexes, which must equal the fixture's
        // frame total before any render.
        Assert.Equal(SessionFixture.Frames, controller.Refresh());
        return controller;
    }

    /// <summary>
    /// Only the 100-byte Y plane is filled, with U and V empty, so each stored copy weighs 100
    /// bytes in the budget test.
    /// </summary>
    private static RawFrame Raw() => new()
    {
        Y = new byte[100], U = [], V = [], Width = 10, Height = 10, Format = AVPixelFormat.AV_PIX_FMT_YUV420P,
    };

    private static void Release(FrameData?[] frames)
    {
        // Entries are null for a camera without a frame, so only present frames are released.
        foreach (var frame in frames) frame?.Release();
    }
}
