/*
 * Runs a two-camera capture console in which cameras 0 and 1 each pair a CameraLink with parallel
 * arrays of controls and per-camera state, all indexed the same way. Connect buttons go through
 * ToggleConnectionAsync; a successful connect turns on auto-reconnect, which the 500 ms
 * DispatcherTimer services alongside status polling, the recording clock and a once-a-minute
 * retention sweep. Preview frames from the links are drawn on the UI thread, and any frame that
 * arrives while one is still pending is dropped; encoded units go to the current RecordingSession
 * when one exists. The parameter boxes are filled once from the first device status read back and
 * are then narrowed by each device's limits, and applying them sends every camera with a host its
 * own adjusted copy. Settings are saved as they change and again on closing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using PoomsaeIVR.Capture;
using PoomsaeIVR.Codec;
using PoomsaeIVR.Device;
using PoomsaeIVR.Media;
using PoomsaeIVR.Recording;
using PoomsaeIVR.Replay;
using PoomsaeIVR.Update;
using Path = System.IO.Path;

namespace PoomsaeIVR;

public partial class MainWindow : Window
{
    /// <summary>
    /// Values are Mbps as strings. SetBitrate inserts any missing value in numeric order, so the
    /// list can grow at runtime; being observable lets the combo box see those insertions.
    /// </summary>
    private readonly ObservableCollection<string> _bitrateChoices =
        new(["6", "8", "10", "12", "15", "18", "20", "24", "30"]);

    /// <summary>
    /// Entry 0 is the auto choice and every later entry must parse as an integer, because
    /// ShowExposure uses int.Parse from index 1 when it inserts a read-back ISO.
    /// </summary>
    private readonly ObservableCollection<string> _isoChoices =
        new(["自动", "50", "64", "80", "100", "125", "160", "200", "250", "320", "400", "500", "600", "640", "800"]);

    /// <summary>
    /// Exposure is 1e9/N nanoseconds, rounded; for example, 1/60 gives 16,666,666.7, stored as
    /// 16666667. The first entry's 0 means auto, and IndexOfShutter relies on it sitting at index
    /// 0.
    /// </summary>
    private static readonly ShutterOption[] Shutters =
    [
        new("自动", 0),
        new("1/3", 333333333L),
        new("1/4", 250000000L),
        new("1/6", 166666667L),
        new("1/8", 125000000L),
        new("1/12", 83333333L),
        new("1/15", 66666667L),
        new("1/24", 41666667L),
        new("1/30", 33333333L),
        new("1/48", 20833333L),
        new("1/50", 20000000L),
        new("1/60", 16666667L),
        new("1/96", 10416667L),
        new("1/100", 10000000L),
        new("1/120", 8333333L),
        new("1/125", 8000000L),
        new("1/192", 5208333L),
        new("1/200", 5000000L),
        new("1/240", 4166667L),
        new("1/250", 4000000L),
        new("1/320", 3125000L),
        new("1/500", 2000000L),
    ];

    /// <summary>
    /// The order matters because index 0 means 60 fps and index 1 means 30 fps wherever
    /// FpsBox.SelectedIndex is read or set.
    /// </summary>
    private static readonly string[] FpsChoices = ["60", "30"];
    /// <summary>
    /// Indexes map to seconds in SelectedReplaySpan and in the constructor: 0→15, 1→30, 2→60, 3→0,
    /// where 0 stands for everything.
    /// </summary>
    private static readonly string[] SpanChoices = ["15 秒", "30 秒", "60 秒", "全部"];
    // 0 → 1920×1080，1 → 1440×1080
    private static readonly string[] ResolutionChoices = ["1920×1080 (16:9)", "1440×1080 (4:3)"];
    /// <summary>
    /// ApplyDeviceLimits puts this tooltip back whenever no reachable camera is limited to auto
    /// exposure.
    /// </summary>
    private const string ExposureTip =
        // 快门选数字、ISO 选「自动」：快门不变，平板按画面亮度自己调 ISO（平板 APK 要 0.5）
        "快门选数字、ISO 选「自动」：快门不变，平板按画面亮度自己调 ISO（平板 APK 要 0.5）。\n" +
        // 快门选「自动」：相机自己调快门和 ISO，两个一起自动，暗处快门会变慢
        "快门选「自动」：相机自己调快门和 ISO，两个一起自动，暗处快门会变慢。\n点「应用到两台」生效。";

    /// <summary>
    /// Slot 0 and slot 1 of every per-camera array below belong to the same camera.
    /// </summary>
    private readonly CameraLink[] _cameras;
    private readonly Image[] _previews;
    private readonly TextBlock[] _hints;
    private readonly Ellipse[] _dots;
    /// <summary>
    /// ShowFrame creates these lazily and replaces one whenever the incoming frame size changes.
    /// </summary>
    private readonly WriteableBitmap?[] _bitmaps = new WriteableBitmap?[2];
    /// <summary>
    /// A 0/1 flag per camera. OnPreview sets it with Interlocked on the link's thread, and the UI
    /// thread clears it after drawing, so at most one frame per camera waits in the dispatcher
    /// queue.
    /// </summary>
    private readonly int[] _previewBusy = new int[2];

    private readonly Border[] _badges;
    private readonly AppSettings _settings;
    private readonly DispatcherTimer _timer;
    private readonly ExposureChoice _exposure;
    /// <summary>
    /// Non-null only while recording. OnUnit reads it from link threads, and ApplyDeviceLimits and
    /// SyncParameterBoxes leave the boxes alone while it is set.
    /// </summary>
    private RecordingSession? _recording;
    /// <summary>
    /// Local start time, used only for the elapsed-time display.
    /// </summary>
    private DateTime _recordStart;
    /// <summary>
    /// FindLatestSession falls back to this when the output folder gives no answer.
    /// </summary>
    private string? _lastSessionDir;
    /// <summary>
    /// Set by the timer tick and cleared in PollAsync's finally block, so at most one polling round
    /// runs at a time.
    /// </summary>
    private volatile bool _polling;
    /// <summary>
    /// True while code is setting the exposure boxes itself, so the selection handlers return
    /// without treating the change as a user pick.
    /// </summary>
    private bool _showingExposure;

    // 每台最近一次发起连接的时间（TickCount64），用来判断刚连上还没出画面
    private readonly long[] _connectAt = new long[2];

    // 设备是「自动重连模式」吗：连上过就一直守着，断流自动连，直到用户点「停止」
    private readonly bool[] _autoReconnect = new bool[2];
    /// <summary>
    /// An Interlocked gate that stops overlapping ticks from starting a second reconnect for the
    /// same camera.
    /// </summary>
    private readonly int[] _reconnectBusy = new int[2];

    // 连接尝试的取消源：让「停止」真的停下来
    private readonly CancellationTokenSource?[] _connectCts = new CancellationTokenSource?[2];

    // 参数框只按一台设备回读的参数同步一次
    private readonly bool[] _parametersSynced = new bool[2];

    // 每次连接只提示一次机型限制
    private readonly bool[] _limitsShown = new bool[2];

    // 历史回放窗口打开中的录像目录集合。
    // 留存清理会跳过这些目录：正在看的录像突然没了，回放窗口就会出错。
    private readonly HashSet<string> _openReplayDirs = new(StringComparer.OrdinalIgnoreCase);

    // 留存清理上一次跑的时间（UTC）。清理涉及磁盘 I/O，限到每分钟一次。
    private DateTime _lastRetentionSweep = DateTime.MinValue;

    /// <summary>
    /// InitializeComponent has to run first, because every line after it touches named controls,
    /// and the settings load before anything reads them.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        Title = "Poomsae IVR " + AppInfo.Version;
        VersionText.Text = AppInfo.Label;
        UpdateLink.ToolTip = "点击检查在线更新 · " + Licensing.License.ExpiresLabel;

        _settings = AppSettings.Load();

        _cameras = [new CameraLink(0, "机位 1"), new CameraLink(1, "机位 2")];
        _previews = [Preview0, Preview1];
        _hints = [Hint0, Hint1];
        _dots = [Dot0, Dot1];
        _badges = [LiveBadge0, LiveBadge1];

        // 本机网卡所在的子网前缀，两台平板填同一个网段：普通用户没法自己看 IP
        var prefix = LocalSubnetPrefix();
        // Both boxes start with the local prefix, for example "192.168.1.", so only the last part
        // of the address needs typing.
        Ip0.Text = prefix;
        Ip1.Text = prefix;
        OutputDirText.Text = _settings.OutputDir;
        OutputDirText.ToolTip = _settings.OutputDir; // 路径常比控件宽，悬停看全

        // The exposure choice starts from the saved capture settings; ShowExposure later snaps it
        // to the listed shutters.
        _exposure = new ExposureChoice(_settings.Capture.ExposureNs, _settings.Capture.Iso, _settings.Capture.AutoIso, _settings.ShutterDenominator);

        // Assigning ItemsSource can raise SelectionChanged, so the flag makes the handlers ignore
        // it; ShowExposure then selects the real items.
        _showingExposure = true;
        ShutterBox.ItemsSource = Shutters;
        IsoBox.ItemsSource = _isoChoices;
        _showingExposure = false;
        ShowExposure();
        ShutterBox.ToolTip = IsoBox.ToolTip = ExposureTip;
        FpsBox.ItemsSource = FpsChoices;
        BitrateBox.ItemsSource = _bitrateChoices;
        ReplaySpanBox.ItemsSource = SpanChoices;
        ResolutionBox.ItemsSource = ResolutionChoices;
        // Any saved index other than 1 falls back to 1920×1080.
        ResolutionBox.SelectedIndex = _settings.ResolutionIndex == 1 ? 1 : 0;
        // A saved rate below 60 selects the 30 fps entry.
        FpsBox.SelectedIndex = _settings.Capture.Fps < 60 ? 1 : 0;
        // The bitrate is stored in bps; for example, 18,000,000 / 1e6 rounds to 18, and a value
        // missing from the list, such as 16, is inserted in order.
        SetBitrate((int)Math.Round(_settings.Capture.Bitrate / 1e6));
        // A saved span that matches none of the cases, such as 45, shows as 30 seconds.
        ReplaySpanBox.SelectedIndex = _settings.ReplaySpanSeconds switch
        {
            15 => 0,
            60 => 2,
            0 => 3,
            _ => 1,
        };

        // The copy of i gives each lambda its own index; capturing the loop variable itself would
        // leave both handlers seeing its final value.
        for (var i = 0; i < 2; i++)
        {
            var camera = i;
            // These events can fire on link threads; OnPreview and OnUnit handle that themselves,
            // and AppendStatus marshals to the UI thread.
            _cameras[i].Preview += frame => OnPreview(camera, frame);
            _cameras[i].UnitReceived += unit => OnUnit(camera, unit);
            _cameras[i].Log += AppendStatus;
        }

        // A DispatcherTimer ticks on the UI thread, so OnTimerTick can touch controls directly.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += OnTimerTick;
        _timer.Start();

        Closing += OnClosing;
        Loaded += OnLoaded;

        // Both retention handlers return while IsLoaded is false, so setting the controls here
        // does not save or log anything. The minutes are clamped to 1..1440 for display only.
        RetentionCheck.IsChecked = _settings.RetentionEnabled;
        RetentionMinutesBox.Text = Math.Clamp(_settings.RetentionMinutes, 1, 1440).ToString();
        RetentionCheck.ToolTip = RetentionMinutesBox.ToolTip =
            "停止写入超过这么多分钟的场次文件夹自动删除（每分钟检查一次）。\n正在录的、回放窗口开着的、回放时用 I/O 标过区间的场次不会删；\n" +
            $"磁盘剩余低于 {_settings.MinFreeGb} GB 时会从最旧的场次开始删。删除记录见 retention.log。";
    }

    // 本机网卡的子网前缀：优先有默认网关的网卡，其次优先非虚拟网卡（虚拟网卡的地址不是平板看得到的地址）。
    private static string LocalSubnetPrefix()
    {
        try
        {
            // Keeps interfaces that are up and are not loopback or tunnel, takes each one's first
            // IPv4 address outside 169.254.x.x, and ranks those with an IPv4 gateway first, then
            // non-virtual ones (false sorts before true). Virtual adapters are recognised only by
            // words in their description.
            var fromGateway = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                .Select(n =>
                {
                    var properties = n.GetIPProperties();
                    var hasGateway = properties.GatewayAddresses.Any(g =>
                        g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
                    var address = properties.UnicastAddresses.Select(u => u.Address)
                        .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork
                            && !a.ToString().StartsWith("169.254.", StringComparison.Ordinal));
                    var isVirtual = n.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase)
                        || n.Description.Contains("VPN", StringComparison.OrdinalIgnoreCase)
                        || n.Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase);
                    return (address, hasGateway, isVirtual);
                })
                .Where(c => c.address is not null)
                .OrderByDescending(c => c.hasGateway)
                .ThenBy(c => c.isVirtual)
                .Select(c => c.address)
                .FirstOrDefault();
            if (fromGateway is null) return string.Empty;
            var segments = fromGateway.ToString().Split('.');
            return segments.Length == 4 ? $"{segments[0]}.{segments[1]}.{segments[2]}." : string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        for (var i = 0; i < _cameras.Length; i++)
        {
            // Every camera starts with the same prompt.
            SetHint(i, "填好平板 IP 后点「连接」");
        }
        Ip0.Focus();
        // The caret goes after the prefilled prefix so typing continues the address.
        Ip0.CaretIndex = Ip0.Text.Length;
    }

    private void OnRetentionChanged(object sender, RoutedEventArgs e)
    {
        // Returns during construction, when setting IsChecked raises this event before the user
        // has changed anything.
        if (!IsLoaded) return;
        _settings.RetentionEnabled = RetentionCheck.IsChecked == true;
        _settings.Save();
        AppendStatus(_settings.RetentionEnabled
            ? $"已开启自动删除 {_settings.RetentionMinutes} 分钟前的录像"
            : "已关闭自动删除旧录像");
        // Resetting to MinValue makes the next tick sweep at once under the new setting instead of
        // waiting up to a minute.
        _lastRetentionSweep = DateTime.MinValue;
    }

    private void OnRetentionMinutesCommitted(object sender, RoutedEventArgs e)
    {
        // Text that is not a number or is below 1 reverts to the saved value; for example, "0"
        // reverts and "2000" becomes 1440.
        if (!int.TryParse(RetentionMinutesBox.Text.Trim(), out var minutes) || minutes < 1)
        {
            RetentionMinutesBox.Text = _settings.RetentionMinutes.ToString();
            return;
        }
        minutes = Math.Min(minutes, 1440);
        RetentionMinutesBox.Text = minutes.ToString();
        // Unchanged values are not saved or logged again.
        if (minutes == _settings.RetentionMinutes) return;

        _settings.RetentionMinutes = minutes;
        _settings.Save();
        AppendStatus($"自动删除改为 {minutes} 分钟前的录像" + (_settings.RetentionEnabled ? string.Empty : "（当前未开启）"));
        // Forces the next tick to sweep with the new age limit.
        _lastRetentionSweep = DateTime.MinValue;
    }

    private void OnRetentionMinutesKeyDown(object sender, KeyEventArgs e)
    {
        // Enter commits the value the same way as the commit handler.
        if (e.Key == Key.Enter) OnRetentionMinutesCommitted(sender, e);
    }

    // 连接多试几次，每次间隔 2 秒，已出码流就停
    private async Task ConnectWithRetryAsync(int index, int attempts)
    {
        // Checks IsStreaming before every toggle, so a retry never turns a working stream off. The
        // loop makes up to the given number of tries, 2 seconds apart.
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            if (_cameras[index].IsStreaming) return;
            await ToggleConnectionAsync(index);
            if (_cameras[index].IsStreaming) return;
            await Task.Delay(2000);
        }
    }

    private static int IndexOfShutter(long exposureNs)
    {
        // Any value of 0 or below maps to the auto entry.
        if (exposureNs <= 0) return 0; // 自动
        var best = Shutters.Length - 1;
        var bestDiff = long.MaxValue;
        // 索引 0 是「自动」，选项数字从 1 开始，别拿来和数字比
        for (var i = 1; i < Shutters.Length; i++)
        {
            // Picks the nearest listed exposure, and a tie keeps the earlier entry because the
            // comparison is strict. For example, 16,000,000 ns is 666,667 from 1/60 and 4,000,000
            // from 1/50, so 1/60 at index 11 wins.
            var diff = Math.Abs(Shutters[i].Ns - exposureNs);
            if (diff < bestDiff)
            {
                bestDiff = diff;
                best = i;
            }
        }
        return best;
    }

    private void OnPreview(int index, FrameData frame)
    {
        // Swaps 0→1. If a draw is already queued, the flag is 1 and this frame is released right
        // away and skipped.
        if (Interlocked.CompareExchange(ref _previewBusy[index], 1, 0) != 0)
        {
            frame.Release();
            return;
        }
        // Render priority keeps drawing ahead of lower-priority dispatcher work. The finally block
        // releases the frame and reopens the gate whether or not drawing threw.
        Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            try
            {
                ShowFrame(index, frame);
            }
            catch (Exception)
            {
                // 预览是旁路：窗口被快速开关时，异步刷新可能碰到正在拆掉的控件，不能把连接一起打断
            }
            finally
            {
                frame.Release();
                Volatile.Write(ref _previewBusy[index], 0);
            }
        });
    }

    private void ShowFrame(int index, FrameData frame)
    {
        // The link may have stopped streaming between queueing and drawing; the frame is then
        // dropped without touching the bitmap.
        if (!_cameras[index].IsStreaming) return;
        var bitmap = _bitmaps[index];
        // A new size, for example after switching from 1920 to 1440 wide, needs a new bitmap,
        // because WritePixels must match the bitmap's dimensions.
        if (bitmap is null || bitmap.PixelWidth != frame.Width || bitmap.PixelHeight != frame.Height)
        {
            bitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null);
            _bitmaps[index] = bitmap;
            _previews[index].Source = bitmap;
        }
        // The first drawn frame hides the hint.
        if (_hints[index].Visibility != Visibility.Collapsed)
        {
            _hints[index].Visibility = Visibility.Collapsed;
        }
        bitmap.WritePixels(new Int32Rect(0, 0, frame.Width, frame.Height), frame.Pixels, frame.Stride, 0);
    }

    private void OnUnit(int index, AccessUnit unit)
    {
        // The field is read once through ?. so a session that stops concurrently is not
        // dereferenced after being nulled; with no session the unit is dropped.
        _recording?.Append(index, unit);
    }

    private async void OnConnect0(object sender, RoutedEventArgs e) => await ToggleConnectionAsync(0);
    private async void OnConnect1(object sender, RoutedEventArgs e) => await ToggleConnectionAsync(1);

    /// <summary>
    /// User clicks and timer reconnects share this method. A user click on a streaming link
    /// disconnects; a click while connecting or in auto-reconnect stops; a reconnect call returns
    /// if the link is streaming or an attempt is already pending. A reconnect reuses link.Host,
    /// while a click reads the IP box.
    /// </summary>
    private async Task ToggleConnectionAsync(int index, bool fromReconnect = false)
    {
        var link = _cameras[index];
        var button = index == 0 ? Connect0 : Connect1;
        var ipBox = index == 0 ? Ip0 : Ip1;

        if (link.IsStreaming)
        {
            if (!fromReconnect) StopCamera(index, "已断开");
            return;
        }
        // 正在连接 / 自动重连中时，再点一下就是「停下来」
        if (!fromReconnect && (_connectCts[index] != null || _autoReconnect[index]))
        {
            StopCamera(index, "已停止连接");
            return;
        }
        if (_connectCts[index] != null) return; // 重连连接中

        var host = fromReconnect ? link.Host : ipBox.Text.Trim();
        if (host.Length == 0)
        {
            SetHint(index, "请输入平板 IP 地址");
            return;
        }

        // The token source is stored before the await so a Stop click in the meantime can find and
        // cancel it. _connectAt timestamps this attempt for the reconnect grace period and for the
        // no-picture hint.
        var cts = new CancellationTokenSource();
        _connectCts[index] = cts;
        link.Host = host;
        button.IsEnabled = true;
        button.Content = "停止";
        SetHint(index, fromReconnect ? "画面中断，正在重连…（点「停止」放弃）" : "正在建立码流…");
        _connectAt[index] = Environment.TickCount64;

        try
        {
            // Connect runs on the thread pool so it cannot block the UI.
            await Task.Run(() => link.Connect(host, cts.Token));
            // 被「停止」取消的尝试由 StopCamera 收尾
            if (_connectCts[index] != cts) return;

            // On success auto-reconnect is switched on, and both the parameter sync and the
            // one-time limit notice are reset, so this connection's first status read fills them
            // again.
            button.Content = "断开";
            _autoReconnect[index] = true;
            _parametersSynced[index] = false;
            // 上一次连接读到的参数是旧的，得等这次新连接回读
            link.Status = null;
            _limitsShown[index] = false;
            if (index == 0)
            {
                // Camera 0 saves to Camera1Ip and camera 1 to Camera2Ip.
                _settings.Camera1Ip = host;
            }
            else
            {
                _settings.Camera2Ip = host;
            }
            _settings.Save();
            AppendStatus($"{link.Label} 已连接 {host}");
        }
        catch (Exception ex)
        {
            // StopCamera replaces the stored source, so a mismatch here means the user stopped
            // this attempt and its UI is already reset.
            if (_connectCts[index] != cts) return; // 自己被「停止」取消的不算失败，StopCamera 已经收尾
            SetDot(index, false);
            // 自动重连模式下不停：按钮保持「停止」，重连还在转，用户随时能停
            if (_autoReconnect[index])
            {
                button.Content = "停止";
                SetHint(index, $"重连失败（{ex.Message}），稍后再试…（点「停止」放弃）");
            }
            else
            {
                button.Content = "连接";
                SetHint(index, "连接失败：" + ex.Message);
            }
            AppendStatus($"{link.Label} 连接失败：" + ex.Message);
        }
        finally
        {
            // The slot is cleared only if it still holds this attempt, so a newer attempt's source
            // is never wiped. Disposing after a Cancel from StopCamera is allowed.
            if (_connectCts[index] == cts) _connectCts[index] = null;
            cts.Dispose();
        }
    }

    // 断开并退出自动重连 —— 用户主动要停的，定时器不会再去连它
    private void StopCamera(int index, string hint)
    {
        var link = _cameras[index];
        var button = index == 0 ? Connect0 : Connect1;
        // Auto-reconnect is cleared first, so a timer tick during the rest of this method will not
        // start a new connection.
        _autoReconnect[index] = false;
        // 正在握手的连接也要一起取消，不然后台线程还会把刚停掉的设备又连起来
        var attempt = _connectCts[index];
        _connectCts[index] = null;
        attempt?.Cancel();
        link.Disconnect();
        // 断开之后不再轮询那台已经不该连的设备了
        link.Host = string.Empty;
        // 断开时摄像参数归「未读取」，不让界面留着旧值
        link.Status = null;
        UpdateCameraUi(index);
        button.Content = "连接";
        // 前一次失败/超时的提示换成这次的结果
        SetHint(index, hint);
        SetDot(index, false);
        button.IsEnabled = true;
        _badges[index].Visibility = Visibility.Collapsed;
        AppendStatus(link.Label + " " + hint);
    }

    private void SetHint(int index, string text)
    {
        // An empty text hides the hint instead of showing a blank overlay.
        if (string.IsNullOrEmpty(text))
        {
            _hints[index].Visibility = Visibility.Collapsed;
            return;
        }
        _hints[index].Text = text;
        _hints[index].Visibility = Visibility.Visible;
    }

    private void SetDot(int index, bool streaming)
    {
        // Brushes come from resources by key, and FindResource throws if a key is missing.
        _dots[index].Fill = (Brush)FindResource(streaming ? "AccentBrush" : "MutedBrush");
    }

    /// <summary>
    /// Each tick updates the recording clock, sweeps at most once a minute by UTC time, starts
    /// reconnect checks without awaiting them, and starts a polling round only when the previous
    /// one has finished.
    /// </summary>
    private void OnTimerTick(object? sender, EventArgs e)
    {
        UpdateRecordingUi();
        // 不录也要清：程序可能挂着好几天
        if (DateTime.UtcNow - _lastRetentionSweep >= TimeSpan.FromMinutes(1))
        {
            _lastRetentionSweep = DateTime.UtcNow;
            StartRetentionSweep();
        }
        for (var i = 0; i < _cameras.Length; i++)
        {
            _ = MaybeReconnectAsync(i);
        }
        if (_polling) return;
        _polling = true;
        _ = PollAsync();
    }

    // 自动重连模式下码流断了就重新连
    private async Task MaybeReconnectAsync(int index)
    {
        // Runs only in auto-reconnect mode for a link that has stopped streaming and still has a
        // host.
        if (!_autoReconnect[index]) return;
        var link = _cameras[index];
        if (link.IsStreaming || link.Host.Length == 0) return;
        // 连接 / 重连试连中就别再叠一次
        if (_connectCts[index] != null) return;
        // 刚发起连接，别马上判成丢失
        if (_connectAt[index] != 0 && Environment.TickCount64 - _connectAt[index] < 3000) return;
        // The gate stays closed until the awaited reconnect finishes, even across later ticks.
        if (Interlocked.CompareExchange(ref _reconnectBusy[index], 1, 0) != 0) return;

        try
        {
            var button = index == 0 ? Connect0 : Connect1;
            button.Content = "停止";
            AppendStatus(link.Label + " 画面中断，正在重连 " + link.Host + "（点「停止」可放弃）");
            await ToggleConnectionAsync(index, fromReconnect: true);
        }
        finally
        {
            Volatile.Write(ref _reconnectBusy[index], 0);
        }
    }

    private async Task PollAsync()
    {
        try
        {
            // Both cameras are polled at once; an exception from either ends the round quietly,
            // and the finally block lets the next tick start a new one.
            var polls = new Task[_cameras.Length];
            for (var i = 0; i < _cameras.Length; i++)
            {
                polls[i] = PollCameraAsync(i);
            }
            await Task.WhenAll(polls);
        }
        catch (Exception)
        {
            // 网络瞬时异常不影响下一轮轮询
        }
        finally
        {
            _polling = false;
        }
    }

    private async Task PollCameraAsync(int index)
    {
        var link = _cameras[index];
        var host = link.Host;
        if (host.Length == 0) return;
        var status = await link.Device.GetStatusAsync(host);
        // StopCamera empties Host, so a late reply for a stopped camera is discarded instead of
        // bringing its status back.
        if (link.Host != host) return; // 轮询期间换了地址，这份结果已经不对应这台设备
        link.Status = status;
        // Depending on how the awaited status call resumes, this can run off the UI thread, so it
        // checks before updating controls.
        if (Dispatcher.CheckAccess())
        {
            UpdateCameraUi(index);
        }
        else
        {
            await Dispatcher.InvokeAsync(() => UpdateCameraUi(index));
        }
    }

    private void UpdateCameraUi(int index)
    {
        var link = _cameras[index];
        var status = link.Status;
        var stats = index == 0 ? Stats0 : Stats1;
        var frames = index == 0 ? Frames0 : Frames1;
        var parameters = index == 0 ? Params0 : Params1;
        (index == 0 ? Battery0 : Battery1).Update(status);
        if (status is null || !status.Reachable)
        {
            SetDot(index, false);
            _badges[index].Visibility = Visibility.Collapsed;
            stats.Text = link.Host.Length == 0 ? "等待输入平板 IP" : $"{link.Host} 无响应";
            frames.Text = string.Empty;
            return;
        }

        SetDot(index, status.Streaming);
        _badges[index].Visibility = status.Streaming ? Visibility.Visible : Visibility.Collapsed;

        // 有实测帧率就显示实测值，否则显示设定值
        var measuredFps = status.MeasuredFps > 0 ? status.MeasuredFps : status.Fps;
        parameters.Text = $"{status.SizeText} @ {measuredFps:0.#} fps   {status.ShutterText}" +
            (status.IsoText.Length > 0 ? "   " + status.IsoText : string.Empty) +
            $"   {status.Bitrate / 1e6:0.#} Mbps" + "   " + status.Aperture +
            (status.Model.Length > 0 ? "   " + status.DisplayName : string.Empty);
        stats.Text = (status.SizeDowngraded ? $"请求 {status.Width}×{status.Height} 未获支持 · " : string.Empty) +
            $"实测 {status.MeasuredFps:0.00} fps · 曝光 {status.MeasuredExposureMs:0.00} ms" +
            $" · 机身 {status.BatteryC:0.0}℃ · RTT {status.RttMs:0} ms" +
            (link.IsStreaming ? " · 预览已连接" : " · 预览未连接");

        frames.Text = $"{status.Frames:N0} 帧";
        // 只按一台的回读同步参数框
        if (!_parametersSynced[index] && !_parametersSynced[1 - index])
        {
            _parametersSynced[index] = true;
            SyncParameterBoxes(status);
        }
        ApplyDeviceLimits(index);
        // The no-picture hint appears only after 4 seconds of streaming with zero frames since the
        // attempt began.
        if (link.IsStreaming && link.Frames == 0 &&
            _connectAt[index] != 0 && Environment.TickCount64 - _connectAt[index] > 4000)
        {
            // 设备在线但视频通道一直没有画面 —— 告诉用户真实原因
            var why = string.IsNullOrWhiteSpace(link.LastError)
                ? "已连上但收不到画面（平板可能未在直播）"
                : "已连上但收不到画面：" + link.LastError;
            SetHint(index, why);
        }
    }

    // 按已连接设备的能力收紧档位；正在录的时候不动
    private void ApplyDeviceLimits(int index)
    {
        // Leaves the choices alone while recording so the selected parameters stay fixed.
        if (_recording is not null) return;
        var status = _cameras[index].Status;
        if (status is null || !status.Reachable) return;

        // 机型不支持 60 帧：档位改成 30
        if (!status.Supports60 && FpsBox.SelectedIndex == 0)
        {
            FpsBox.SelectedIndex = 1;
        }
        // Shutter and ISO stay enabled while any reachable camera allows manual exposure, and the
        // tooltip names the cameras that do not.
        var autoOnlyCameras = _cameras.Where(c => c.Status is { Reachable: true, ManualSensor: false }).ToArray();
        var manualCamera = _cameras.Any(c => c.Status is { Reachable: true, ManualSensor: true });
        ShutterBox.IsEnabled = manualCamera;
        IsoBox.IsEnabled = manualCamera;
        var manualHint = autoOnlyCameras.Length > 0
            ? string.Join("、", autoOnlyCameras.Select(c => c.Label)) + " 不支持手动曝光（相机只给自动曝光）"
            : ExposureTip;
        ShutterBox.ToolTip = IsoBox.ToolTip = manualHint;
        // 码率：只往下压，不往上推
        var liveCap = BitrateCapMbps(status);
        if (liveCap > 0 && SelectedBitrate() > liveCap)
        {
            SetBitrate(liveCap);
        }
        // The flag is reset on each successful connect, so the limit notice is logged once per
        // connection.
        if (!_limitsShown[index] && status.LimitText.Length > 0)
        {
            _limitsShown[index] = true;
            AppendStatus($"{_cameras[index].Label} {status.DisplayName} 已按机型限权：{status.LimitText}" +
                (status.ApiLevel > 0 ? $"（Android {status.ApiLevel}）" : string.Empty));
        }
    }

    // 设备的最大码率（bps）转成界面档位（Mbps 四舍五入）；没有或读出无效值就 0。
    private static int BitrateCapMbps(DeviceStatus status) =>
        status.MaxBitrateBps <= 0 ? 0 : (int)Math.Round(status.MaxBitrateBps / 1e6, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The lowest positive cap among reachable cameras, at most 30; for example, caps of 20 and 13
    /// give 13. With no reachable cap the result is 30.
    /// </summary>
    private int ConnectedBitrateCapMbps()
    {
        var caps = _cameras.Select(c => c.Status)
            .Where(s => s is { Reachable: true })
            .Select(s => BitrateCapMbps(s!))
            .Where(mbps => mbps > 0)
            .ToArray();
        return caps.Length == 0 ? 30 : Math.Min(30, caps.Min());
    }

    /// <summary>
    /// All() on an empty sequence is true, so with no reachable camera 60 fps stays allowed.
    /// </summary>
    private bool AllConnectedSupport60() => _cameras.Select(c => c.Status)
        .Where(s => s is { Reachable: true })
        .All(s => s!.Supports60);

    // 按单台设备的能力调整要下发的参数
    private static CaptureParameters ForDevice(CaptureParameters wanted, DeviceStatus? status)
    {
        // A null status returns the requested object itself. For example, a wanted 18,000,000 bps
        // on a device whose maximum is 12,500,000 sends 12,500,000, and an unsupported size
        // becomes 1440×1080.
        if (status is null) return wanted;
        // 60 帧不行退到 30、码率压到上限、手动曝光不行退到自动、分辨率不行退到 1440×1080
        var fps = status.Supports60 ? wanted.Fps : 30;
        var bitrate = status.MaxBitrateBps > 0 ? Math.Min(wanted.Bitrate, status.MaxBitrateBps) : wanted.Bitrate;
        var exposure = status.ManualSensor ? wanted.ExposureNs : 0L;
        var (width, height) = status.SupportsSize(wanted.Width, wanted.Height)
            ? (wanted.Width, wanted.Height)
            : (1440, 1080);
        return new CaptureParameters
        {
            Width = width,
            Height = height,
            Fps = fps,
            ExposureNs = exposure,
            Iso = wanted.Iso,
            AutoIso = ExposureChoice.AutoIsoFor(wanted, status),
            Bitrate = bitrate,
        };
    }

    private void OnResolutionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        // The new size is only saved here; it reaches the devices on the next apply.
        _settings.ResolutionIndex = ResolutionBox.SelectedIndex == 1 ? 1 : 0;
        _settings.Save();
        ApplyHint.Text = "分辨率已改，点「应用到两台」生效";
    }

    // 按设备回读的参数刷新参数框
    private void SyncParameterBoxes(DeviceStatus status)
    {
        // 正在录的时候不回头改参数框
        if (_recording is not null) return;
        // Only 1920×1080 and 1440×1080 move the resolution box; any other read-back size leaves it
        // as it is.
        if (status.Height == 1080 && (status.Width == 1920 || status.Width == 1440))
        {
            ResolutionBox.SelectedIndex = status.Width == 1440 ? 1 : 0;
        }
        FpsBox.SelectedIndex = status.Fps < 60 ? 1 : 0;
        _exposure.SyncFrom(status);
        ShowExposure();
        // The bitrate comes back in bps and is rounded to whole Mbps, with a missing value
        // inserted into the list.
        SetBitrate((int)Math.Round(status.Bitrate / 1e6));
    }

    private void OnShutterChanged(object sender, SelectionChangedEventArgs e)
    {
        // The type pattern also rejects a null selection, which happens while the list is being
        // replaced.
        if (_showingExposure || ShutterBox.SelectedItem is not ShutterOption shutter) return;
        _exposure.PickShutter(shutter.Ns);
        OnExposurePicked();
    }

    private void OnIsoChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_showingExposure || IsoBox.SelectedItem is not string iso) return;
        _exposure.PickIso(iso);
        OnExposurePicked();
    }

    private void OnExposurePicked()
    {
        // ShowExposure runs before the IsLoaded check, so the boxes reflect the normalized choice
        // even during construction. The hint message checks auto shutter before auto ISO.
        ShowExposure();
        if (!IsLoaded) return;
        ApplyHint.Text = _exposure.AutoShutter ? "快门和 ISO 一起自动，点「应用到两台」生效"
            : _exposure.AutoIso ? "快门固定、ISO 自动，点「应用到两台」生效"
            : "曝光已改，点「应用到两台」生效";
    }

    // 下拉框显示当前的曝光选择；ISO 值不在列表里就按大小插进去
    private void ShowExposure()
    {
        _showingExposure = true;
        try
        {
            // Snaps the stored manual exposure to the nearest listed shutter, so ManualNs always
            // matches an entry. ExposureNs of 0 then selects the auto entry.
            _exposure.SnapManual(Shutters[IndexOfShutter(_exposure.ManualNs)].Ns);
            ShutterBox.SelectedIndex = IndexOfShutter(_exposure.ExposureNs);
            var isoText = _exposure.IsoText;
            // An ISO that is not listed is inserted in numeric order after the auto entry; for
            // example, 150 goes between 125 and 160, and 1000 goes after 800.
            if (!_isoChoices.Contains(isoText))
            {
                var inserted = 1; // 索引 0 是「自动」
                while (inserted < _isoChoices.Count
                       && int.Parse(_isoChoices[inserted]) < _exposure.Iso)
                {
                    inserted++;
                }
                _isoChoices.Insert(inserted, isoText);
            }
            IsoBox.SelectedItem = isoText;
        }
        finally
        {
            // Clearing the flag in finally keeps the handlers from staying disabled if selection
            // throws.
            _showingExposure = false;
        }
    }

    private void SetBitrate(int mbps)
    {
        var text = mbps.ToString();
        // An existing entry is selected directly. Otherwise the scan stops at the first entry that
        // is not smaller or does not parse; for example, 16 is inserted at index 5, before 18.
        var index = _bitrateChoices.IndexOf(text);
        if (index < 0)
        {
            index = 0;
            while (index < _bitrateChoices.Count
                   && int.TryParse(_bitrateChoices[index], out var value)
                   && value < mbps)
            {
                index++;
            }
            _bitrateChoices.Insert(index, text);
        }
        BitrateBox.SelectedIndex = index;
    }

    /// <summary>
    /// Falls back to 18 Mbps when nothing is selected or the text does not parse.
    /// </summary>
    private int SelectedBitrate() => int.TryParse(BitrateBox.SelectedItem as string, out var mbps) ? mbps : 18;

    // 从界面读当前想要的参数并记住
    private CaptureParameters ReadParameters()
    {
        // 60 fps is chosen only when the box says 60 and every reachable camera supports it.
        var parameters = new CaptureParameters
        {
            Width = ResolutionBox.SelectedIndex == 1 ? 1440 : 1920,
            Height = 1080,
            Fps = FpsBox.SelectedIndex == 0 && AllConnectedSupport60() ? 60 : 30,
            ExposureNs = _exposure.ExposureNs,
            Iso = _exposure.Iso,
            AutoIso = _exposure.AutoIso,
        };
        // The box value is limited by the connected cap and clamped to 4..30 Mbps, then converted
        // to bps; for example, 24 with a cap of 13 gives 13,000,000.
        parameters.Bitrate = Math.Clamp(Math.Min(SelectedBitrate(), ConnectedBitrateCapMbps()), 4, 30) * 1_000_000L;
        _settings.Capture = parameters;
        // 设置里存的是快门速度的分母（1/N 秒）
        _settings.ShutterDenominator = (int)Math.Round(1e9 / _exposure.ManualNs);
        _settings.Save();
        return parameters;
    }

    private async void OnApplyParams(object sender, RoutedEventArgs e)
    {
        var parameters = ReadParameters();
        if (parameters is null) return;
        // Targets are all cameras with a host, which includes ones still connecting, not only
        // those streaming.
        var targets = _cameras.Where(c => c.Host.Length > 0).ToArray();
        if (targets.Length == 0)
        {
            ApplyHint.Text = "尚未连接任何平板";
            return;
        }
        ApplyHint.Text = "下发中…（画面会短暂中断）";
        // Each camera gets parameters trimmed to its own status, and the sends run concurrently; a
        // result of true counts as success.
        var plan = targets.Select(c => (Camera: c, Wanted: ForDevice(parameters, c.Status))).ToArray();
        var results = await Task.WhenAll(plan.Select(t => t.Camera.Device.ApplyAsync(t.Camera.Host, t.Wanted)));
        var ok = results.Count(r => r);
        ApplyHint.Text = ok == targets.Length
            ? $"已应用：{parameters.Fps} fps · {ExposureChoice.Describe(parameters)} · {parameters.Bitrate / 1_000_000L} Mbps"
            : $"部分失败（{ok}/{targets.Length}）";
        // Each camera's log entry notes when its resolution was lowered or when it was asked for
        // auto ISO but will run without it.
        AppendStatus(string.Join("；", plan.Select(t =>
            $"{t.Camera.Label} → {t.Wanted.Width}×{t.Wanted.Height}" +
            (t.Wanted.Width != parameters.Width ? "（这台不支持 1080p，平板升级到 0.3 以上 APK 即可）" : string.Empty) +
            $" · {t.Wanted.Fps} fps · {ExposureChoice.Describe(t.Wanted)}" +
            (parameters.AutoIso && !(t.Wanted.AutoIso || t.Wanted.ExposureNs <= 0) ? "（这台还不会自动 ISO，平板升级到 0.5 以上 APK 即可）" : string.Empty) +
            $" · {t.Wanted.Bitrate / 1_000_000L} Mbps")));
        // 下发后不再让回读覆盖用户刚选的参数
        _parametersSynced[0] = _parametersSynced[1] = true;
        AppendStatus(ApplyHint.Text);
    }

    private void OnCheckUpdate(object sender, MouseButtonEventArgs e)
    {
        // Modal, so the main window waits until the update window closes.
        new UpdateWindow { Owner = this }.ShowDialog();
    }

    private void OnStartRecording(object sender, RoutedEventArgs e)
    {
        if (_recording is not null) return;
        // At least one streaming link is required, because units only reach the session from
        // streaming links.
        if (!_cameras.Any(c => c.IsStreaming))
        {
            MessageBox.Show(this, "请先连接至少一台平板的码流。", "无法开始录像", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            Directory.CreateDirectory(_settings.OutputDir);
            var labels = _cameras.Select(c => c.Label).ToArray();
            // The session is built before being stored in _recording, so OnUnit starts appending
            // only to a fully constructed session.
            var session = new RecordingSession(_settings.OutputDir, labels, DateTimeOffset.Now.ToUnixTimeMilliseconds());
            _recording = session;
            _recordStart = DateTime.Now;
            _lastSessionDir = session.Directory;
            RecDot.Fill = (Brush)FindResource("RecordBrush");
            RecLabel.Text = "录制中";
            RecLabel.Foreground = (Brush)FindResource("RecordBrush");
            StartRecButton.IsEnabled = false;
            StopRecButton.IsEnabled = true;
            // Enables replay, which opens the live session while recording.
            ReplayButton.IsEnabled = true;
            AppendStatus("开始录像 → " + session.Directory);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "无法开始录像", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnStopRecording(object sender, RoutedEventArgs e)
    {
        // The field is nulled before Flush and Dispose, so link threads stop appending through
        // OnUnit first. With no session only the display is reset, which lets OnClosing call this
        // unconditionally.
        var session = _recording;
        _recording = null;
        if (session is not null)
        {
            // The frame count is read before the session is flushed and disposed.
            var total = session.TotalFrames;
            session.Flush();
            session.Dispose();
            AppendStatus($"录像结束：{total:N0} 帧 → {session.Directory}");
        }
        RecDot.Fill = (Brush)FindResource("MutedBrush");
        RecLabel.Text = "待机";
        RecLabel.Foreground = (Brush)FindResource("TextBrush");
        RecTime.Text = "00:00:00";
        RecStats.Text = string.Empty;
        StartRecButton.IsEnabled = true;
        StopRecButton.IsEnabled = false;
    }

    private void UpdateRecordingUi()
    {
        var session = _recording;
        if (session is null) return;
        var span = DateTime.Now - _recordStart;
        RecTime.Text = span.ToString(@"hh\:mm\:ss");
        // Megabytes are bytes / 1024 / 1024, and the last part counts the links streaming now.
        RecStats.Text = $"· 已写 {session.TotalFrames:N0} 帧 · {session.TotalBytes / 1024d / 1024d:0.0} MB · {_cameras.Count(c => c.IsStreaming)} 路码流";
    }

    private void OnOpenReplay(object sender, RoutedEventArgs e)
    {
        // Uses the session being recorded, otherwise the newest finished one.
        var dir = _recording?.Directory ?? FindLatestSession();
        if (dir is null)
        {
            MessageBox.Show(this, "还没有可回放的录像，先录一段吧。", "即时回放", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var span = SelectedReplaySpan();
        var replay = new ReplayWindow(dir, [_cameras[0].Label, _cameras[1].Label],
            _recording is not null && span <= 0, span, -1, true, -1, -1)
        {
            Owner = this,
        };
        TrackReplay(replay, dir);
        replay.Show();
    }

    // 历史回放：挑一条存下来的回放记录（JSON），原样回放这一段的录像
    private void OnOpenHistoryReplay(object sender, RoutedEventArgs e)
    {
        // Review records are read from the Reviews folder under the output directory, and only
        // Review_*.json files count.
        var historyDir = Path.Combine(_settings.OutputDir, "Reviews");
        if (!Directory.Exists(historyDir) || Directory.GetFiles(historyDir, "Review_*.json").Length == 0)
        {
            MessageBox.Show(this, "还没有历史回放记录。\n\n每次点「即时回放」都会在这个目录写一条：\n" + historyDir,
                "历史回放", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择一条历史回放记录",
            InitialDirectory = historyDir,
            Filter = "回放记录 (Review_*.json)|Review_*.json|所有文件 (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != true) return;
        var record = ReviewRecord.Load(dialog.FileName);
        // A record that fails to load or points at a folder that no longer exists gets the same
        // warning.
        if (record is null || !Directory.Exists(record.Session))
        {
            MessageBox.Show(this, "这条记录指向的录像目录已经不存在（可能被移动或删除）。",
                "无法回放", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Records with fewer than two camera labels fall back to the current ones.
        var cameras = record.Cameras is { Length: >= 2 } ? record.Cameras : [_cameras[0].Label, _cameras[1].Label];
        // 原样回放这条记录当时的结束位置和标记区间
        var replay = new ReplayWindow(record.Session, cameras, false, record.SpanSeconds, record.EndTick, true, record.MarkIn, record.MarkOut)
        {
            Owner = this,
        };
        AppendStatus("历史回放：" + Path.GetFileName(dialog.FileName));
        TrackReplay(replay, record.Session);
        replay.Show();
    }

    /// <summary>
    /// Anything unmatched, including index 1 or no selection, maps to 30 seconds.
    /// </summary>
    private int SelectedReplaySpan() => ReplaySpanBox.SelectedIndex switch
    {
        0 => 15,
        2 => 60,
        3 => 0, // 全部
        _ => 30,
    };

    // 切换回放窗口长度即保存，下次打开就是这个长度
    private void OnReplaySpanChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips saving during construction, when the initial index is set.
        if (!IsLoaded) return;
        _settings.ReplaySpanSeconds = SelectedReplaySpan();
        _settings.Save();
    }

    private string? FindLatestSession()
    {
        try
        {
            if (!Directory.Exists(_settings.OutputDir)) return _lastSessionDir;
            // Candidates are subfolders containing cam1.h264, taken last by name when sorted. A
            // missing folder, no match or an error falls back to the last session started here.
            return new DirectoryInfo(_settings.OutputDir)
                .GetDirectories()
                .Where(d => File.Exists(Path.Combine(d.FullName, "cam1.h264")))
                .OrderByDescending(d => d.Name)
                .FirstOrDefault()?.FullName ?? _lastSessionDir;
        }
        catch (Exception)
        {
            return _lastSessionDir;
        }
    }

    private void OnChooseFolder(object sender, RoutedEventArgs e)
    {
        // Starts in the current folder if it exists, otherwise in the user's Videos folder.
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "选择录像保存目录",
            InitialDirectory = Directory.Exists(_settings.OutputDir) ? _settings.OutputDir : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
        };
        if (dialog.ShowDialog(this) != true) return;
        // Later recordings, replay lookups and retention sweeps all use the new folder through the
        // settings.
        _settings.OutputDir = dialog.FolderName;
        _settings.Save();
        OutputDirText.Text = dialog.FolderName;
        OutputDirText.ToolTip = dialog.FolderName;
    }

    private void TrackReplay(Window window, string directory)
    {
        // A full path with the case-insensitive set lets different spellings of the same folder
        // match.
        var path = Path.GetFullPath(directory);
        _openReplayDirs.Add(path);
        // On close, the folder stays protected while another owned ReplayWindow still shows the
        // same SessionDirectory; the closing window itself is excluded by reference.
        window.Closed += (_, _) =>
        {
            // 其他开着的回放窗口还在看同一目录：继续保护
            if (!OwnedWindows.OfType<ReplayWindow>().Any(w => !ReferenceEquals(w, window)
                    && string.Equals(w.SessionDirectory, path, StringComparison.OrdinalIgnoreCase)))
            {
                _openReplayDirs.Remove(path);
            }
        };
    }

    private void StartRetentionSweep()
    {
        // Runs only while retention is enabled.
        if (!_settings.RetentionEnabled) return;
        // The protected list is copied on the UI thread, so the background sweep never reads the
        // live HashSet; the directory being recorded is added to it.
        var protectedDirs = new List<string>(_openReplayDirs);
        if (_recording is not null) protectedDirs.Add(_recording.Directory);
        var settings = _settings;
        _ = Task.Run(() =>
        {
            try
            {
                // The sweep runs on the thread pool; a null result or no messages ends the run
                // without logging.
                var result = RetentionSweeper.Sweep(settings, protectedDirs, DateTime.UtcNow);
                if (result == null || result.Messages.Count == 0) return;
                try
                {
                    Directory.CreateDirectory(AppSettings.DataPath);
                    // Each line gets a local timestamp. A failed log write is ignored so the
                    // summary still appears.
                    File.AppendAllLines(Path.Combine(AppSettings.DataPath, "retention.log"),
                        result.Messages.Select(m => $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {m}"));
                }
                catch (Exception)
                {
                    // 日志丢了不影响清理本身
                }
                // GB here is bytes / 2^30; a negative free-space value leaves out the free-space
                // part.
                var free = result.FreeBytes >= 0 ? $"，磁盘剩余 {result.FreeBytes / 1073741824.0:0.0} GB" : string.Empty;
                var message = result.Deleted > 0
                    ? $"自动清理：删除 {result.Deleted} 段旧录像，释放 {result.FreedBytes / 1073741824.0:0.0} GB{free}"
                    : result.Messages[^1];
                AppendStatus(message);
            }
            catch (Exception ex)
            {
                AppendStatus("自动清理出错：" + ex.Message);
            }
        });
    }

    private void AppendStatus(string message)
    {
        // Callable from any thread; off the UI thread it re-queues itself. Each call replaces the
        // previous message, so only the latest one is shown.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => AppendStatus(message));
            return;
        }
        StatusText.Text = $"{DateTime.Now:HH:mm:ss}  {message}";
    }

    // 界面处理抛异常时在参数提示行留一句，并写进状态栏
    internal void NotifyFailure(string message)
    {
        // Replaces the apply hint and also puts the message in the status bar.
        ApplyHint.Text = "界面异常，详见 crash.log";
        AppendStatus(message);
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The timer stops first so no reconnect or poll starts during shutdown; pending connects
        // are then cancelled and recording is flushed before the links are disposed.
        _timer.Stop();
        foreach (var attempt in _connectCts)
        {
            attempt?.Cancel();
        }
        OnStopRecording(this, new RoutedEventArgs());
        foreach (var camera in _cameras)
        {
            camera.Dispose();
        }
        // The IP boxes are saved as typed at closing, even if those addresses never connected.
        _settings.Camera1Ip = Ip0.Text.Trim();
        _settings.Camera2Ip = Ip1.Text.Trim();
        _settings.Save();
    }

    /// <summary>
    /// ToString returns Text, so the combo box shows the label while code reads Ns.
    /// </summary>
    private sealed record ShutterOption(string Text, long Ns)
    {
        public override string ToString() => Text;
    }
}
