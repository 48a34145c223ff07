/*
 * Runs the replay pipeline against a recording directory without a UI and records timings and
 * checks into a text log. Run works through a sequence of steps on one ReplayController:
 * seek-and-decode probes, sequential throughput, backward scrubbing, throttled reverse playback
 * over the precache, cached-versus-fresh pixel comparisons, a brightness redraw, and trimmed clip
 * export. RunLive instead polls a recording that is still growing and renders its newest tick.
 * Both call VideoDecoder.Initialize before building the controller, release every frame they get
 * back, and write the log in a finally block whatever the outcome.
 */
using System.Diagnostics;
using System.Text;
using System.Threading;
using PoomsaeIVR.Codec;
using PoomsaeIVR.Export;
using PoomsaeIVR.Replay;

namespace PoomsaeIVR.Diagnostics;

/// <summary>
/// Verifies the replay decoding pipeline without a UI: loads a recording,
/// builds a timeline, seeks, and decodes frames. Writes results to a log file
/// so unattended runs can be inspected afterwards.
/// </summary>
public static class SelfTest
{
    public static int Run(string directory, string? logPath = null)
    {
        // Without an explicit path, the log goes next to the executable.
        logPath ??= Path.Combine(AppContext.BaseDirectory, "selftest.log");
        var log = new StringBuilder();
        var totalWatch = Stopwatch.StartNew();
        ReplayController? controller = null;
        try
        {
            VideoDecoder.Initialize();
            controller = new ReplayController(directory, new[] { "机位 1", "机位 2" });
            // Refresh runs before TickCount, DurationMs or the tracks are read.
            controller.Refresh();

            log.AppendLine($"目录: {directory}");
            log.AppendLine($"内存: 物理 {MemoryBudget.PhysicalTotalBytes / 1048576.0:0} MB, " +
                           $"空闲 {MemoryBudget.AvailableBytes / 1048576.0:0} MB, " +
                           $"两路自动预算 {MemoryBudget.AutoTotalBytes() / 1048576.0:0} MB");
            log.AppendLine($"帧数(tick): {controller.TickCount}  时长: {controller.DurationMs} ms");
            for (var camera = 0; camera < 2; camera++)
            {
                var track = controller.Track(camera);
                log.AppendLine($"cam{camera + 1}: {track.Entries.Count} 帧, {track.DataLength} 字节");
            }

            // Decode a spread of ticks and check the pictures are non-black.
            var probes = new[] { 0, 1, 2, 60, 61, 200, 300, Math.Max(0, controller.TickCount - 1) };
            // Probe ticks are fixed apart from the last one, which Math.Max keeps at 0 for an
            // empty recording. A negative timeline index is logged as no picture and skipped.
            foreach (var tick in probes)
            {
                for (var camera = 0; camera < 2; camera++)
                {
                    var track = controller.Track(camera);
                    var index = controller.Timeline.IndexFor(tick, camera);
                    if (index < 0)
                    {
                        log.AppendLine($"tick {tick} cam{camera + 1}: 无画面");
                        continue;
                    }

                    // Resetting first makes each timing cover a seek plus decode from a reset
                    // track, not a continuation of the previous probe.
                    track.Reset();
                    var watch = Stopwatch.StartNew();
                    var frame = track.Render(index, true);
                    watch.Stop();
                    if (frame == null)
                    {
                        log.AppendLine($"tick {tick} cam{camera + 1}: 解码失败");
                        continue;
                    }

                    // The finally block releases the frame even if formatting the log line throws.
                    try
                    {
                        log.AppendLine($"tick {tick} cam{camera + 1} #{index}: {frame.Width}x{frame.Height} 非零像素 {NonZeroRatio(frame):P1} 定位+解码 {watch.ElapsedMilliseconds} ms");
                    }
                    finally
                    {
                        frame.Release();
                    }
                }
            }

            // Sequential decode throughput (the playback hot path).
            var throughputFrames = Math.Min(120, controller.TickCount - 1);
            // This times up to 120 ticks; with TickCount 50 it runs 49. The fps divisor is clamped
            // to 1 ms so a very fast run cannot divide by zero.
            var throughput = Stopwatch.StartNew();
            for (var tick = 0; tick < throughputFrames; tick++)
            {
                foreach (var frame in controller.Render(tick))
                {
                    frame?.Release();
                }
            }

            throughput.Stop();
            log.AppendLine($"{throughputFrames} 帧顺序解码: {throughput.ElapsedMilliseconds} ms " +
                           $"({throughputFrames * 1000.0 / Math.Max(1, throughput.ElapsedMilliseconds):0.0} fps)");

            // Scrub mode: time the first seek, then step backwards frame by frame.
            controller.Scrub = true;
            // With TickCount 100, scrubStart is 99 and the 30 backward steps render ticks 98 down
            // to 69.
            var scrubStart = Math.Min(400, controller.TickCount - 1);
            var firstWatch = Stopwatch.StartNew();
            foreach (var frame in controller.Render(scrubStart))
            {
                frame?.Release();
            }
            firstWatch.Stop();

            var backwardTotal = 0L;
            var backwardSlow = 0;
            for (var step = 1; step <= 30; step++)
            {
                var watch = Stopwatch.StartNew();
                foreach (var frame in controller.Render(scrubStart - step))
                {
                    frame?.Release();
                }

                watch.Stop();
                backwardTotal += watch.ElapsedMilliseconds;
                // Steps slower than 40 ms are counted separately from the average, which is the
                // total divided by 30.
                if (watch.ElapsedMilliseconds > 40)
                {
                    backwardSlow++;
                }
            }

            log.AppendLine($"后退步进: 首次定位 {firstWatch.ElapsedMilliseconds} ms, " +
                           $"30 步平均 {backwardTotal / 30.0:0.0} ms, 超过 40 ms 的步数 {backwardSlow}");
            controller.Scrub = false;

            // Paused preview: build the cache, then stream a retreat across it.
            var parked = Math.Min(900, controller.TickCount - 1);
            // The controller is parked on tick 900, or the last tick if fewer, with scrubbing off,
            // and then left idle so it can fill its cache.
            foreach (var frame in controller.Render(parked))
            {
                frame?.Release();
            }

            Thread.Sleep(1200); // precache completes with the decoder idle
            log.AppendLine($"停放 1.2 s 后缓存: {controller.CachedFrames} 帧");

            // CacheMisses is cumulative, so only the difference from this snapshot is attributed
            // to the 180-step retreat.
            var missesBefore = controller.CacheMisses;
            var hitStopwatch = Stopwatch.StartNew();
            var slowFrames = 0;
            var worst = 0L;
            var slowLog = new StringBuilder();
            for (var step = 1; step <= 180; step++)
            {
                // Absolute schedule at about 60 fps: per-frame Sleep(16) granularity would
                // turn a pure cache test into a timing test of the scheduler.
                var target = step * 16.7;
                // Each step waits for an absolute target time, so step 3 waits until 50.1 ms. If a
                // render overruns, later targets are already past and steps run back to back,
                // catching up instead of drifting.
                while (hitStopwatch.Elapsed.TotalMilliseconds < target)
                {
                    Thread.Sleep(1);
                }

                var watch = Stopwatch.StartNew();
                foreach (var frame in controller.Render(parked - step))
                {
                    frame?.Release();
                }

                watch.Stop();
                if (watch.ElapsedMilliseconds > worst)
                {
                    worst = watch.ElapsedMilliseconds;
                }

                // Renders over 25 ms count as stutters; only the first six are listed with their
                // tick and time.
                if (watch.ElapsedMilliseconds > 25)
                {
                    slowFrames++;
                    if (slowFrames <= 6)
                    {
                        slowLog.Append($" #{parked - step}({watch.ElapsedMilliseconds}ms)");
                    }
                }
            }

            hitStopwatch.Stop();
            var cacheMisses = controller.CacheMisses - missesBefore;
            log.AppendLine($"倒放 180 帧(按 60 fps 节流): {hitStopwatch.ElapsedMilliseconds} ms, " +
                           $"卡顿(>25 ms) {slowFrames} 帧, 最慢 {worst} ms, " +
                           $"缓存命中 {180 - cacheMisses}/180{slowLog}");

            log.AppendLine($"内存预载: 两路 {controller.CachedFrames} 帧 / " +
                           $"{controller.CachedBytes / 1048576.0:0.0} MB " +
                           $"(预算 {controller.CacheBudgetBytes / 1048576.0:0} MB, " +
                           $"窗口 ±{controller.EffectiveWindowSeconds:0.0} s), " +
                           $"命中 {controller.CacheHits} 次 / 未命中 {controller.CacheMisses} 次");

            // Cache coherence: a frame served from memory must equal a fresh decode,
            // and a navigation through cached frames must stay byte-exact.
            var track0 = controller.Track(0);
            // Probe five frames before the index mapped from scrubStart on camera 0, clamped at 0.
            var probeIndex = Math.Max(0, controller.Timeline.IndexFor(scrubStart, 0) - 5);
            // Render once without resetting, then reset and render again. The two pixel arrays are
            // compared byte for byte, and arrays of different lengths compare unequal.
            var cached = track0.Render(probeIndex, false);
            track0.Reset();
            var fresh = track0.Render(probeIndex, true);
            var cacheOk = cached != null && fresh != null &&
                          cached.Pixels.AsSpan(0, cached.Pixels.Length).SequenceEqual(fresh.Pixels.AsSpan(0, fresh.Pixels.Length));
            // The result is "cannot compare" if either render returned null, and otherwise equal
            // or unequal.
            log.AppendLine($"缓存一致性 #{probeIndex}: {(cached == null || fresh == null ? "无法比较" : cacheOk ? "完全一致" : "不一致！")}");
            cached?.Release();
            fresh?.Release();

            var cacheIndex = controller.Timeline.IndexFor(scrubStart, 0);
            // This renders ticks scrubStart-29 through scrubStart+1 in order, so the next check
            // steps one frame past scrubStart's index after that navigation.
            for (var step = -29; step <= 1; step++)
            {
                foreach (var frame in controller.Render(scrubStart + step)) frame?.Release();
            }

            // The frame reached by navigating is compared with a decode of the same index after
            // Reset.
            var viaCache = track0.Render(cacheIndex + 1, true);
            track0.Reset();
            var viaFresh = track0.Render(cacheIndex + 1, true);
            var navOk = viaCache != null && viaFresh != null &&
                        viaCache.Pixels.AsSpan(0, viaCache.Pixels.Length).SequenceEqual(viaFresh.Pixels.AsSpan(0, viaFresh.Pixels.Length));
            log.AppendLine($"缓存后前进 #{cacheIndex + 1}: {(viaCache == null || viaFresh == null ? "无法比较" : navOk ? "完全一致" : "不一致！")}");
            viaCache?.Release();
            viaFresh?.Release();
            controller.Scrub = false;

            // Brightness redraw from memory.
            controller.SetBrightness(1.35f);
            // Redraw returns one frame per camera. Only camera 0's size is logged, shown as 0x0
            // when that frame is null.
            var brightened = controller.Redraw();
            log.AppendLine($"亮度重绘: {brightened[0]?.Width ?? 0}x{brightened[0]?.Height ?? 0}");
            foreach (var frame in brightened)
            {
                frame?.Release();
            }

            // Brightness is restored so it does not carry into the export step.
            controller.SetBrightness(1.0f);

            // Export a trimmed range of both cameras.
            var startTick = Math.Min(30, controller.TickCount - 1);
            // Export spans ticks 30 to 90, each clamped to the last tick.
            var endTick = Math.Min(90, controller.TickCount - 1);
            for (var camera = 0; camera < 2; camera++)
            {
                var track = controller.Track(camera);
                if (track.Entries.Count == 0)
                {
                    continue;
                }

                var startIndex = controller.Timeline.IndexFor(startTick, camera);
                var endIndex = controller.Timeline.IndexFor(endTick, camera);
                // An unmapped start falls back to the first entry and an unmapped end to the last
                // entry.
                if (startIndex < 0)
                {
                    startIndex = 0;
                }

                if (endIndex < 0)
                {
                    endIndex = track.Entries.Count - 1;
                }

                var keyIndex = track.KeyFrameBefore(startIndex);
                // Ranges run from the index KeyFrameBefore returns for startIndex through
                // endIndex, and their count is logged as the exported frame count.
                var ranges = track.FrameRanges(keyIndex, endIndex);
                var output = Path.Combine(Path.GetTempPath(), $"selftest-cam{camera + 1}.mp4");
                try
                {
                    // An export failure is logged per camera, so the other camera still exports
                    // and the run can still end as OK.
                    var path = ClipExporter.Export(track.DataPath, ranges, 1920, 1080, track.FrameRate, output);
                    log.AppendLine($"导出 cam{camera + 1}: {path} {(path != null && File.Exists(path) ? new FileInfo(path).Length : 0)} 字节 ({ranges.Count} 帧 @ {track.FrameRate:0.00} fps)");
                }
                catch (Exception ex)
                {
                    log.AppendLine($"导出 cam{camera + 1} 失败: {ex.Message}");
                }
            }

            log.AppendLine($"总计 {totalWatch.ElapsedMilliseconds} ms");
            log.AppendLine("结果: OK");
            // Mismatches and slow steps are only logged. Only an exception thrown out of the steps
            // makes Run return 1.
            return 0;
        }
        catch (Exception ex)
        {
            log.AppendLine("结果: 失败");
            log.AppendLine(ex.ToString());
            return 1;
        }
        finally
        {
            // The controller is disposed even after a failure. Errors writing the log are
            // swallowed so they cannot replace the return code.
            controller?.Dispose();
            try
            {
                File.WriteAllText(logPath, log.ToString());
            }
            catch
            {
            }
        }
    }

    /// <summary>Renders repeatedly while a live recording is in progress.</summary>
    public static int RunLive(string directory, int seconds = 10, int intervalMs = 250, string? logPath = null)
    {
        logPath ??= Path.Combine(AppContext.BaseDirectory, "livetest.log");
        var log = new StringBuilder();
        ReplayController? controller = null;
        try
        {
            VideoDecoder.Initialize();
            // Scrub is enabled for the whole live run.
            controller = new ReplayController(directory, new[] { "机位 1", "机位 2" }) { Scrub = true };

            var watch = Stopwatch.StartNew();
            var lastTick = -1;
            var rendered = 0;
            var emptyFrames = 0;
            while (watch.ElapsedMilliseconds < seconds * 1000)
            {
                controller.Refresh();
                // Until the recording has ticks, the loop only sleeps and polls again.
                if (controller.TickCount == 0)
                {
                    Thread.Sleep(intervalMs);
                    continue;
                }

                // Pause mode: park on the newest frame and redecode only on change.
                var tick = controller.TickCount - 1;
                // A redecode happens only when the newest tick changes, so a stalled recording is
                // not rendered repeatedly.
                if (tick != lastTick)
                {
                    var renderWatch = Stopwatch.StartNew();
                    var frames = controller.Render(tick);
                    renderWatch.Stop();
                    rendered++;
                    // A render counts as empty only when every camera returned null.
                    if (frames.All(f => f == null))
                    {
                        emptyFrames++;
                    }

                    // On the first render lastTick is -1, so advance equals tick + 1.
                    var advance = tick - lastTick;
                    log.AppendLine($"+{watch.ElapsedMilliseconds,6} ms  tick {tick}  " +
                                   $"总帧数 {controller.TickCount}  新增 {advance}  " +
                                   $"渲染 {renderWatch.ElapsedMilliseconds} ms");
                    foreach (var frame in frames)
                    {
                        frame?.Release();
                    }

                    lastTick = tick;
                }

                Thread.Sleep(intervalMs);
            }

            log.AppendLine($"渲染 {rendered} 次, 空画面 {emptyFrames} 次");
            // The live run passes only if it rendered at least once and never produced an all-null
            // result.
            var ok = emptyFrames == 0 && rendered > 0;
            log.AppendLine(ok ? "结果: OK" : "结果: 失败");
            return ok ? 0 : 1;
        }
        catch (Exception ex)
        {
            log.AppendLine("结果: 失败");
            log.AppendLine(ex.ToString());
            return 1;
        }
        finally
        {
            controller?.Dispose();
            try
            {
                File.WriteAllText(logPath, log.ToString());
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Samples every 997th element from index 0; a 4000-element array gives samples at 0, 997,
    /// 1994, 2991 and 3988. An empty array returns 0 instead of dividing by zero.
    /// </summary>
    private static double NonZeroRatio(FrameData frame)
    {
        var pixels = frame.Pixels;
        var nonZero = 0;
        var sampled = 0;
        for (var i = 0; i < pixels.Length; i += 997)
        {
            sampled++;
            if (pixels[i] != 0)
            {
                nonZero++;
            }
        }

        return sampled == 0 ? 0 : (double)nonZero / sampled;
    }
}
