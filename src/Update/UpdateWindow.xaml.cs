/*
 * Drives the update dialog: on load it asks Updater for the manifest, compares that version with
 * the running one and then shows one of three results: an up-to-date message, a pointer to the
 * update site, or an offer to install. Clicking the action button downloads the package with live
 * progress, hands extraction and relaunch to Updater, then shuts the application down. One
 * cancellation source is shared by every network and extraction step and is cancelled when the
 * window closes. SetBusy locks the buttons while a step runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PoomsaeIVR.Licensing;

namespace PoomsaeIVR.Update;

/// <summary>
/// 在线更新窗口：检查新版本，下载并安装。
/// </summary>
public partial class UpdateWindow : Window
{
    /// <summary>
    /// Set by CheckAsync; OnAction does nothing while it is null, so installing only works after a
    /// successful check.
    /// </summary>
    private UpdateInfo? _info;
    /// <summary>
    /// Mirrors SetBusy so that a second click cannot start a parallel download.
    /// </summary>
    private bool _busy;
    private readonly CancellationTokenSource _cts = new CancellationTokenSource();

    public UpdateWindow()
    {
        InitializeComponent();
        VersionLine.Text = "当前版本 " + AppInfo.Label + " · " + License.ExpiresLabel;
        Loaded += async (_, _) => await CheckAsync();
        // Closing mid-check or mid-download cancels the token; both handlers catch the resulting
        // OperationCanceledException and ignore it.
        Closed += (_, _) => _cts.Cancel();
    }

    /// <summary>标题和状态文字合成一行，供测试读取。</summary>
    public string StatusForTest => Heading.Text + "｜" + StatusText.Text.Replace('\n', ' ');

    private async Task CheckAsync()
    {
        try
        {
            SetBusy(true, "正在连接更新服务器…");
            _info = await Updater.CheckAsync(_cts.Token);
            // Null means no manifest URL answered with a usable package address, so the user is
            // pointed to the site instead.
            if (_info == null)
            {
                ShowNoManifest();
                return;
            }

            if (!Updater.IsNewer(_info.Version, AppInfo.Version))
            {
                Bar.Visibility = Visibility.Collapsed;
                StatusText.Text = "已经是最新版本（" + AppInfo.Label + "）。";
                Heading.Text = "检查更新";
                return;
            }

            Bar.Visibility = Visibility.Collapsed;
            Heading.Text = "发现新版本";
            // SizeLabel is empty when Size is zero or negative, so the separator is added only
            // when there is a size.
            var size = string.IsNullOrEmpty(_info.SizeLabel) ? "" : "，" + _info.SizeLabel;
            StatusText.Text = $"服务器上有新版本 {_info.VersionLabel}（当前 {AppInfo.Label}）{size}。";
            if (!string.IsNullOrWhiteSpace(_info.Notes))
            {
                NotesText.Text = _info.Notes;
                NotesText.Visibility = Visibility.Visible;
            }

            ActionButton.Content = "下载并安装 " + _info.VersionLabel;
            ActionButton.Visibility = Visibility.Visible;
            SiteButton.Visibility = Visibility.Visible;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            ShowError("检查更新失败：" + e.Message);
        }
        finally
        {
            // Runs on every path; buttons hidden by ShowNoManifest or ShowError stay hidden, and
            // only their enabled state changes.
            SetBusy(false);
        }
    }

    private async void OnAction(object sender, RoutedEventArgs e)
    {
        if (_busy || _info == null) return;
        try
        {
            SetBusy(true, "正在下载…");
            Bar.Visibility = Visibility.Visible;
            // SetBusy just made the bar indeterminate; switch it back so byte progress shows.
            Bar.IsIndeterminate = false;
            Bar.Value = 0;
            // Created on the UI thread, so reports are handled there; a report of 0.4 shows as
            // 40%.
            var progress = new Progress<double>(p =>
            {
                Bar.Value = p;
                StatusText.Text = $"正在下载… {p:P0}";
            });

            var zip = await Updater.DownloadAsync(_info, progress, _cts.Token);

            StatusText.Text = "正在解压安装包…";
            Bar.IsIndeterminate = true;
            // Extraction runs off the UI thread; the token only stops it from starting, not once
            // it is running.
            await Task.Run(() => Updater.PrepareAndLaunch(zip), _cts.Token);

            StatusText.Text = "程序即将关闭，重启后就是新版本。";
            ActionButton.Visibility = Visibility.Collapsed;
            SiteButton.Visibility = Visibility.Collapsed;
            CloseButton.Content = "重启中…";
            CloseButton.IsEnabled = false;
            // Short pause so the restart message is seen; the installer process waits for this
            // process to exit before copying.
            await Task.Delay(900);
            System.Windows.Application.Current.Shutdown();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Bar.Visibility = Visibility.Collapsed;
            ShowError("更新失败：" + ex.Message + "\n可以点「打开更新页」手动下载。");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void ShowNoManifest()
    {
        Bar.Visibility = Visibility.Collapsed;
        Heading.Text = "在线更新";
        // 人话：网站还没提供自动更新清单，打开网站手动下载登录后的最新版。
        StatusText.Text = "更新服务器暂时没有提供自动更新清单（需要登录后下载）。\n" +
                          "点「打开更新页」登录后下载最新版本，覆盖到本程序目录即可。";
        SiteButton.Visibility = Visibility.Visible;
        ActionButton.Visibility = Visibility.Collapsed;
    }

    private void ShowError(string message)
    {
        Bar.Visibility = Visibility.Collapsed;
        Heading.Text = "在线更新";
        StatusText.Text = message;
        SiteButton.Visibility = Visibility.Visible;
        ActionButton.Visibility = Visibility.Collapsed;
    }

    private void SetBusy(bool busy, string? status = null)
    {
        _busy = busy;
        if (status != null) StatusText.Text = status;
        ActionButton.IsEnabled = !busy;
        SiteButton.IsEnabled = !busy;
        CloseButton.IsEnabled = !busy;
        if (busy && Bar.Visibility != Visibility.Visible)
            Bar.Visibility = Visibility.Visible;
        Bar.IsIndeterminate = busy;
    }

    private void OnOpenSite(object sender, RoutedEventArgs e)
    {
        Updater.OpenSite();
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
