/*
 * Implements the update pipeline on both sides of a restart. In the running app, CheckAsync
 * fetches a JSON manifest and IsNewer decides whether to offer it. DownloadAsync streams the
 * package to a .part file and verifies its size and SHA-256, and PrepareAndLaunch extracts it and
 * starts the new executable with the install directory and process id. In that new process,
 * InstallFiles waits for the old process, copies the package over the install directory,
 * relaunches it with --cleanup and writes update.log. The static HttpClient and UpdateFolder are
 * shared by every step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PoomsaeIVR.Update;

/// <summary>
/// 版本清单。"latest.json" 长这样：
/// { "Version": "0.4.1", "VersionCode": 1006, "Url": "https://updates.example/ivr/downloads/PoomsaeIVR-0.4.1-win-x64.zip",
///   "Sha256": "...", "Size": 123456789, "Notes": "更新内容，可以写成多行", "Expires": "2027-12-31" }
/// </summary>
public sealed record UpdateInfo(
    string Version,
    int VersionCode,
    string Url,
    string Sha256,
    long Size,
    string Notes,
    string Expires)
{
    /// <summary>"0.4.1" → "v0.4.1"</summary>
    public string VersionLabel =>
        string.IsNullOrWhiteSpace(Version) ? "新版本" : "v" + Version;

    /// <summary>安装包大小的人话写法</summary>
    public string SizeLabel => Size <= 0 ? "" : $"{Size / 1024.0 / 1024.0:0.#} MB";
}

/// <summary>
/// 在线更新。
///
/// 请求更新清单 → 发现新版本就把安装包下到 {DataPath}\update → 校验大小和 SHA-256 →
/// 解压到暂存文件夹 → 以 --installupdate 启动新版本的程序，等当前进程退出后把整份新版本
/// 盖到安装目录、重启。
/// </summary>
public static class Updater
{
    /// <summary>更新清单候选地址——优先返回带安装包的那一份。</summary>
    private static readonly string[] ManifestUrls =
    {
        "https://updates.example/ivr/windows/latest.json",
        "https://updates.example/ivr/latest.json"
    };

    public const string SiteUrl = "https://updates.example/ivr";

    /// <summary>
    /// One shared client with a 20 second overall timeout; CheckAsync tightens this to 8 seconds
    /// per manifest request.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(20),
        DefaultRequestHeaders = { { "User-Agent", "PoomsaeIVR/" + AppInfo.Version } }
    };

    /// <summary>
    /// Case-insensitive, so lower-case manifest keys still bind to the record's constructor
    /// parameters.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>最近一次检查失败的原因（界面写「详情」用）。</summary>
    public static string LastError { get; private set; } = "";

    public static string UpdateFolder => Path.Combine(AppSettings.DataPath, "update");

    /// <summary>拉清单：拉不到返回 null；拉到但没写安装包地址也返回 null（不误报）。</summary>
    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        LastError = "";
        // URLs are tried in order and the first manifest with a non-blank Url wins; LastError
        // keeps only the last failure.
        foreach (var url in ManifestUrls)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The linked source ends this request after 8 seconds or when the caller cancels,
                // whichever comes first.
                cts.CancelAfter(TimeSpan.FromSeconds(8));
                var json = await Http.GetStringAsync(url, cts.Token).ConfigureAwait(false);
                var info = JsonSerializer.Deserialize<UpdateInfo>(json, JsonOptions);
                if (info != null && !string.IsNullOrWhiteSpace(info.Url))
                    return info;
                LastError = url + " → 清单内容不完整";
            }
            catch (Exception e)
            {
                // Cancellation is caught here too, so with a cancelled token each URL fails in
                // turn and the method returns null rather than throwing.
                LastError = $"{url} → {e.GetType().Name}: {e.Message}";
            }
        }
        return null;
    }

    public static bool IsNewer(string remote, string local)
    {
        if (string.IsNullOrWhiteSpace(remote)) return false;
        // Parsed versions compare numerically, so 0.10.0 beats 0.9.0; if either side fails to
        // parse, an ordinal string comparison decides.
        if (Version.TryParse(Normalize(remote), out var r) && Version.TryParse(Normalize(local), out var l))
            return r > l;
        return string.CompareOrdinal(remote, local) > 0;
    }

    private static string Normalize(string v)
    {
        var core = v.Split('-', '+')[0];   // "0.4.1-beta" → "0.4.1"
        // Version.TryParse needs at least two parts, so "2-rc" becomes "2" and then "2.0".
        return core.Contains('.') ? core : core + ".0";
    }

    /// <summary>下载安装包；progress 回报 0~1。</summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<double> progress, CancellationToken ct = default)
    {
        Directory.CreateDirectory(UpdateFolder);
        // A null Version falls back to "new" in the file name.
        var target = Path.Combine(UpdateFolder, "PoomsaeIVR-" + (info.Version ?? "new") + "-win-x64.zip");
        var temp = target + ".part";

        using (var response = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            // The Content-Length header is preferred; the manifest Size is used only when the
            // server sends none.
            var total = response.Content.Headers.ContentLength ?? info.Size;
            await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var file = File.Create(temp);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                done += read;
                // With no known total nothing is reported; otherwise 40 MB of 100 MB reports 0.4,
                // clamped to the 0 to 1 range.
                if (total > 0) progress?.Report(Math.Clamp(done / (double)total, 0, 1));
            }
        }

        // Checked only when the manifest gives a size, after the stream and file are closed.
        if (info.Size > 0 && new FileInfo(temp).Length != info.Size)
            throw new IOException($"下载不完整：期望 {info.Size} 字节，实际 {new FileInfo(temp).Length} 字节。");

        if (!string.IsNullOrWhiteSpace(info.Sha256))
        {
            var actual = await Sha256Async(temp, ct).ConfigureAwait(false);
            // ToHexString yields uppercase hex, so the case-insensitive compare also accepts
            // lowercase manifest hashes.
            if (!string.Equals(actual, info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new IOException("安装包校验失败（SHA-256 不匹配），已放弃本次更新。");
        }

        // The final name appears only after both checks pass; a failed download leaves the .part
        // file, which File.Create overwrites on the next try.
        File.Move(temp, target, overwrite: true);
        return target;
    }

    private static async Task<string> Sha256Async(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash);
    }

    /// <summary>解压到更新目录下的临时暂存目录，并拉起覆盖进程。</summary>
    public static void PrepareAndLaunch(string zipPath)
    {
        // The timestamp has one-second resolution, so a folder left from the same second is
        // removed first.
        var staging = Path.Combine(UpdateFolder, "staging-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        Directory.CreateDirectory(staging);
        ZipFile.ExtractToDirectory(zipPath, staging, overwriteFiles: true);

        var packageRoot = FindPackageRoot(staging);
        var newExe = Path.Combine(packageRoot, "PoomsaeIVR.exe");
        if (!File.Exists(newExe))
            throw new IOException("安装包里没有找到 PoomsaeIVR.exe。");

        var target = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // Passed so the installer can wait for this process to exit before overwriting its files.
        var currentPid = Process.GetCurrentProcess().Id;
        // The argument order matches InstallFiles: package root, install directory, process id,
        // zip path.
        var psi = new ProcessStartInfo(newExe)
        {
            UseShellExecute = false,
            WorkingDirectory = packageRoot,
            ArgumentList = { "--installupdate", packageRoot, target, currentPid.ToString(), zipPath }
        };
        Process.Start(psi);
    }

    /// <summary>zip 解出来如果只有一层目录，就从里面拷。</summary>
    private static string FindPackageRoot(string staging)
    {
        var entries = Directory.GetFileSystemEntries(staging);
        // A zip holding only one top folder returns that folder inside staging; a zip with files
        // at its top level returns staging itself.
        return entries.Length == 1 && Directory.Exists(entries[0]) ? entries[0] : staging;
    }

    public static void CleanupInBackground(string dir)
    {
        new Thread(() =>
        {
            // Up to 10 attempts 500 ms apart, about five seconds, after which it gives up
            // silently; the background flag keeps the thread from holding the process open.
            for (var i = 0; i < 10; i++)
            {
                try
                {
                    if (!Directory.Exists(dir)) return;
                    Directory.Delete(dir, recursive: true);
                    return;
                }
                catch (Exception)
                {
                    Thread.Sleep(500);
                }
            }
        })
        { IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
    }

    // ---- 覆盖进程里跑的部分（以 --installupdate 启动时进来）----

    /// <summary>等旧进程结束 → 把暂存目录盖到安装目录 → 重启。</summary>
    public static int InstallFiles(string sourceRoot, string targetDir, int waitPid, string zipPath)
    {
        var log = new List<string> { $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} install: {sourceRoot} -> {targetDir}" };
        try
        {
            try
            {
                // GetProcessById throws ArgumentException when the process has already exited,
                // which skips the wait.
                var p = Process.GetProcessById(waitPid);
                // 30000 ms; the copy starts anyway and relies on CopyTree's retries for files that
                // are still locked.
                if (!p.WaitForExit(30000)) log.Add("旧进程 30 秒未退出，继续覆盖。");
            }
            catch (ArgumentException)
            {
            }

            CopyTree(sourceRoot, targetDir, log);

            var newExe = Path.Combine(targetDir, "PoomsaeIVR.exe");
            // A package root inside its staging folder (a zip with one top folder) is cleaned up
            // with that staging folder.
            var staging = Path.GetDirectoryName(sourceRoot);
            // A root such as update\staging-…\App yields update\staging-…; a root that is itself
            // the staging folder has a parent named update, so the root is cleaned.
            var cleanup = Path.GetFileName(staging)?.StartsWith("staging-", StringComparison.Ordinal) == true ? staging! : sourceRoot;
            try
            {
                var psi = new ProcessStartInfo(newExe)
                {
                    UseShellExecute = true,
                    WorkingDirectory = targetDir,
                    ArgumentList = { "--cleanup", cleanup }
                };
                // A failure to start is logged, but the method still returns 0 because the files
                // are already in place.
                Process.Start(psi);
            }
            catch (Exception e)
            {
                log.Add("启动新版失败：" + e.Message);
            }

            if (!string.IsNullOrWhiteSpace(zipPath))
            {
                // The downloaded zip is no longer needed once copied; a failed delete is ignored.
                try { File.Delete(zipPath); } catch (Exception) { }
            }

            log.Add("完成");
            WriteLog(log);
            return 0;
        }
        catch (Exception ex)
        {
            // Covers a CopyTree failure; files copied before it stay in the install directory.
            log.Add("失败：" + ex);
            WriteLog(log);
            return 1;
        }
    }

    private static void CopyTree(string source, string target, List<string> log)
    {
        Directory.CreateDirectory(target);
        var copied = 0;
        // Every file under the source is copied; target files absent from the package are left
        // untouched.
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(source, file);
            var dest = Path.Combine(target, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // IOException is retried while tries is below 4, so each file gets five attempts about
            // 250 ms apart; the fifth failure propagates to InstallFiles.
            for (var tries = 0; ; tries++)
            {
                try
                {
                    File.Copy(file, dest, overwrite: true);
                    copied++;
                    break;
                }
                catch (IOException) when (tries < 4)
                {
                    Thread.Sleep(250);
                }
            }
        }
        log.Add($"覆盖 {copied} 个文件");
    }

    private static void WriteLog(IEnumerable<string> lines)
    {
        try
        {
            Directory.CreateDirectory(AppSettings.DataPath);
            // Appends, so the log accumulates across updates; any write failure is swallowed so
            // logging never changes the install result.
            File.AppendAllLines(Path.Combine(AppSettings.DataPath, "update.log"), lines);
        }
        catch (Exception) { }
    }

    public static void OpenSite()
    {
        // Opens the update site with the shell's default handler; failures are ignored.
        try { Process.Start(new ProcessStartInfo(SiteUrl) { UseShellExecute = true }); }
        catch (Exception) { }
    }
}
