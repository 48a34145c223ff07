/*
 * Picks the startup mode from the command-line arguments. The update-install, self-test,
 * live-test, record and UI-check switches each end the process with an exit code. Otherwise a
 * license check runs, and an expired license stops startup. After that, --review or --replay opens
 * a replay window modally, or the main window is shown. Pump and SaveVisual serve only the
 * UI-check mode: Pump runs the dispatcher for a bounded time so windows lay out and render, and
 * SaveVisual turns a window's content into a PNG. OnUnhandled logs dispatcher exceptions to
 * crash.log and marks them handled.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using PoomsaeIVR.Diagnostics;
using PoomsaeIVR.Licensing;
using PoomsaeIVR.Update;

namespace PoomsaeIVR;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // 未处理异常兜底：写日志、通知主界面、继续运行
        DispatcherUnhandledException += OnUnhandled;

        // 更新管理：删旧备份 / 换文件
        if (e.Args.Length >= 2 && e.Args[0] == "--cleanup")
        {
            // This branch does not return, so startup goes on to the checks below after the
            // background cleanup has been started with the given path.
            Updater.CleanupInBackground(e.Args[1]);
        }
        // Expects the switch, two arguments passed through, and a process id to wait for, plus an
        // optional fifth argument that becomes null when absent; a non-numeric id skips this
        // branch and startup falls through.
        if (e.Args.Length >= 4 && e.Args[0] == "--installupdate"
            && int.TryParse(e.Args[3], out var waitPid))
        {
            var code = Updater.InstallFiles(e.Args[1], e.Args[2], waitPid,
                e.Args.Length >= 5 ? e.Args[4] : null);
            Environment.Exit(code);
            return;
        }

        // 自检（不开窗口）
        if (e.Args.Length >= 2 && e.Args[0] == "--selftest")
        {
            Environment.Exit(SelfTest.Run(e.Args[1], null));
            return;
        }
        // 实况自检
        if (e.Args.Length >= 2 && e.Args[0] == "--livetest")
        {
            Environment.Exit(SelfTest.RunLive(e.Args[1], 10, 250, null));
            return;
        }
        // 录制测试
        if (e.Args.Length >= 3 && e.Args[0] == "--record")
        {
            // Every argument after the seconds value is forwarded to RecordTest.Run unchanged.
            var rest = e.Args.Skip(3).ToArray();
            // A second argument that is not a number exits with 1, as a recording without frames does.
            Environment.Exit(int.TryParse(e.Args[2], out var seconds) ? RecordTest.Run(e.Args[1], seconds, rest) : 1);
            return;
        }

        // 让每个界面真正显示一次，逐个查错
        if (e.Args.Length >= 2 && e.Args[0] == "--uicheck")
        {
            // The optional third argument is the trailing span; a missing or non-numeric value
            // gives 0, which also makes the third constructor argument below true.
            var trailingSeconds = e.Args.Length >= 3 && int.TryParse(e.Args[2], out var c) ? c : 0;
            var log = Path.Combine(AppContext.BaseDirectory, "uicheck.log");
            void Log(string line)
            {
                // Logging failures are swallowed so one unwritable line does not abort the
                // remaining checks.
                try { File.AppendAllText(log, line + Environment.NewLine); } catch { }
            }
            // Truncates the log so each run starts with an empty file.
            File.WriteAllText(log, string.Empty);
            try
            {
                var main = new MainWindow();
                // The main window is never shown, so it is measured and arranged by hand at
                // 1520×940 before it is captured.
                main.Measure(new Size(1520, 940)); main.Arrange(new Rect(0, 0, 1520, 940));
                Log("MainWindow OK");
                SaveVisual(main, 1520, 940, "uicheck-main.png");

                // Each test window sits far off-screen and out of the taskbar, but it is really
                // shown so that its templates load and render.
                var replay = new ReplayWindow(e.Args[1],
                    new[] { "机位 1", "机位 2" }, trailingSeconds <= 0, trailingSeconds,
                    -1, true, -1, -1)
                { WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, Width = 1520, Height = 900, ShowInTaskbar = false };
                replay.Show();
                // Gives the window 2.2 s of message loop before its summary is read.
                Pump(2200);
                Log("ReplayWindow " + replay.DebugSummary);
                SaveVisual(replay, 1520, 900, "uicheck-replay.png");
                replay.Close();

                // 高级区的界面在默认状态下不显示；这里单独验证其中的拖动与速率按钮。
                var marked = new ReplayWindow(e.Args[1],
                        new[] { "机位 1", "机位 2" }, trailingSeconds <= 0, trailingSeconds,
                        -1, false, -1, -1)
                { WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, Width = 1520, Height = 900, ShowInTaskbar = false };
                marked.Show();
                Pump(2200);

                // The mark and rate checks need more than 30 ticks of footage; with fewer, no
                // Marks or Rate line is logged.
                if (marked.TickCountForTest > 30)
                {
                    marked.ApplyMarksForTest(0.31, 0.68);
                    marked.SetRateForTest(2);
                    Pump(400);
                    // Captured here, after the 2× rate has settled for 400 ms and before CheckRate
                    // changes the rate.
                    var rateSummary = marked.RateSummary;

                    // 按给定速率播 1 s，量一下实际走过的帧数
                    string CheckRate(double rate)
                    {
                        marked.SetRateForTest(rate);
                        var before = marked.TickForTest;
                        marked.PlayForTest();
                        marked.PlayTickForTest(1000);
                        // Counts ticks over one simulated second; the expected figure is 60 ×
                        // rate, so 15 at 0.25×, 60 at 1× and 120 at 2×.
                        var moved = marked.TickForTest - before;
                        return $"{rate:0.##}× → {moved} 帧（应为 {60 * rate:0}）";
                    }

                    Log("Marks " + marked.DebugSummary);
                    SaveVisual(marked, 1520, 900, "uicheck-replay-marks.png");
                    // Each call leaves the window at its own rate, so the three run in sequence
                    // from slow to fast.
                    var quarterSpeed = CheckRate(0.25);
                    var normalSpeed = CheckRate(1);
                    var doubleSpeed = CheckRate(2);
                    Log($"Rate {rateSummary}｜{quarterSpeed}，{normalSpeed}，{doubleSpeed}");
                }
                marked.Close();
                var window = new UpdateWindow { WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowInTaskbar = false };
                window.Show();
                Pump(2500);
                Log("UpdateWindow " + window.StatusForTest);
                window.Close();
                main.Close(); replay.Close();
            }
            catch (Exception ex) { Log("FAILED"); Log(ex.ToString()); }
            // Exits 0 even after a failure; the outcome is recorded only in uicheck.log.
            Environment.Exit(0);
            return;
        }

        // 到期检查放在主界面之前，过期则根本不进入拍摄流程
        var license = License.Evaluate();
        if (license.Expired)
        {
            ShowExpired(license);
            Shutdown();
            return;
        }

        // 打开一条保存的回放记录
        if (e.Args.Length >= 2 && e.Args[0] == "--review" && File.Exists(e.Args[1]))
        {
            var review = Replay.ReviewRecord.Load(e.Args[1]);
            // A record that fails to load and a record whose session folder is gone both get the
            // same warning and shut down.
            if (review == null || !Directory.Exists(review.Session))
            {
                MessageBox.Show("这条回放记录指向的录像目录不存在。", "无法回放",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown();
                return;
            }

            // Saved camera names are used only when there are at least two; otherwise the two
            // default labels are used.
            var cams = review.Cameras is { Length: >= 2 } saved ? saved : new[] { "机位 1", "机位 2" };
            new ReplayWindow(review.Session, cams, false, review.SpanSeconds, review.EndTick,
                true, review.MarkIn, review.MarkOut).ShowDialog();
            Shutdown();
            return;
        }

        // 命令行复盘
        if (e.Args.Length >= 2 && e.Args[0] == "--replay" && Directory.Exists(e.Args[1]))
        {
            // Uses the same -1 tick and mark values as the UI-check windows, and the span is 0.
            var replay = new ReplayWindow(e.Args[1], new[] { "机位 1", "机位 2" }, false, 0, -1, false, -1, -1);
            replay.ShowDialog();
            Shutdown();
            return;
        }

        new MainWindow().Show();
    }

    /// <summary>真正跑一遍消息循环（只停够 <paramref name="milliseconds"/> 就回来）。
    /// XAML 里的样式与渲染都要过这一步才会变成像素。
    /// 计时器用调用方给的优先级（默认 Background），另有一个有界超时兜底。</summary>
    private static void Pump(int milliseconds,
                             System.Windows.Threading.DispatcherPriority priority = System.Windows.Threading.DispatcherPriority.Background)
    {
        // PushFrame below runs a nested message loop until this frame's Continue becomes false.
        var frame = new System.Windows.Threading.DispatcherFrame();
        var started = Environment.TickCount64;

        var timer = new System.Windows.Threading.DispatcherTimer(priority)
        {
            Interval = TimeSpan.FromMilliseconds(milliseconds)
        };
        // The normal exit: after the requested time, this one-shot timer stops itself and ends the
        // frame.
        timer.Tick += (_, __) => { timer.Stop(); frame.Continue = false; };
        timer.Start();

        // 兜底：消息循环被阻塞时也得能结束
        var guard = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Send)
        { Interval = TimeSpan.FromMilliseconds(200) };
        guard.Tick += (_, __) =>
        {
            if (Environment.TickCount64 - started >= Math.Max(4000, milliseconds * 10L))
            {
                guard.Stop(); timer.Stop(); frame.Continue = false;
            }
        };
        guard.Start();

        // Blocks here, while still dispatching messages, until either timer clears Continue.
        System.Windows.Threading.Dispatcher.PushFrame(frame);
        guard.Stop();   // 用完显式停掉
    }

    /// <summary>把一个窗口的内容真正渲染成 PNG，交给人去看、去比对改动。</summary>
    private static void SaveVisual(Window window, int width, int height, string file)
    {
        // The content is taken off the window because an element can have only one logical parent,
        // and the Border below needs it as its child. The cast assumes the content is a
        // FrameworkElement.
        var content = (FrameworkElement)window.Content;
        window.Content = null;

        var host = new System.Windows.Controls.Border
        {
            Background = window.Background,
            Child = content,
            Width = width, Height = height
        };

        // An explicit layout pass at exactly the requested size, so the capture does not depend on
        // the window's own size.
        host.Measure(new Size(width, height));
        host.Arrange(new Rect(0, 0, width, height));
        host.UpdateLayout();

        // At 96 DPI, one layout unit is one pixel, so the image is exactly width × height pixels.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(host);

        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        // Written to the program folder, replacing any earlier file with the same name.
        using var stream = File.Create(Path.Combine(AppContext.BaseDirectory, file));
        encoder.Save(stream);

        host.Child = null;                  // 从这个临时容器脱钩，好让原父级再用
        // Puts the content back so the window can still be shown, pumped or closed afterward.
        window.Content = content;
    }

    private static void ShowExpired(License.Status status)
    {
        var text = status.Reason + "\n\n"
                 + $"本版本有效期至 {License.ExpiresText}，到期后需要在线升级到新版本才能继续使用。\n\n"
                 + "现在检查更新吗？";
        // Yes is the default button; any other answer returns without offering the update.
        if (MessageBox.Show(text, "版本已过期", MessageBoxButton.YesNo,
                MessageBoxImage.Warning, MessageBoxResult.Yes) != MessageBoxResult.Yes) return;

        // If the update window cannot be opened, the update site is opened as a fallback.
        try { new UpdateWindow().ShowDialog(); }
        catch (Exception) { Updater.OpenSite(); }
    }

    /// <summary>未处理异常的兜底。绝不允许因为界面上的一个 bug 整台程序失踪：
    /// 通知主界面、继续运行，错误落到 crash.log。</summary>
    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        var log = Path.Combine(AppSettings.DataPath, "crash.log");
        try
        {
            Directory.CreateDirectory(AppSettings.DataPath);
            // Writing the log is best-effort; a failure here must not throw again from inside the
            // handler.
            File.AppendAllText(log, $"==== {DateTime.Now:yyyy-MM-dd HH:mm:ss} ====\n{e.Exception}\n\n");
        }
        catch (Exception) { }

        var detail = e.Exception.GetType().Name + ": " + e.Exception.Message;
        // During review or replay there is no main window, so the exception is only logged.
        var main = Windows.OfType<MainWindow>().FirstOrDefault();
        main?.NotifyFailure("界面异常（已写入 crash.log）：" + detail);
        // Marking the exception handled keeps the dispatcher and the application running.
        e.Handled = true;
    }
}
