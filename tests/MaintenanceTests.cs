/*
 * Covers three maintenance areas: RetentionSweeper deleting old session folders unless they are
 * protected or have a review record; AppSettings reading and writing settings.json under the data
 * folder; and Updater comparing versions, downloading and verifying a package, then installing a
 * staged tree. Each test builds its own folders under TestMedia.TempFolder. The download test
 * serves the package from a local HttpListener. The settings test and the install test both use
 * AppSettings.DataPath, so they share the files kept there.
 */
using System.Net;
using System.Security.Cryptography;
using PoomsaeIVR.Recording;
using PoomsaeIVR.Replay;
using PoomsaeIVR.Update;

namespace PoomsaeIVR.Tests;

/// <summary>Auto-delete of old recordings (RetentionSweeper) and the review records it honours.</summary>
public class RetentionTests
{
    /// <summary>
    /// Creates a folder with one 64-byte file whose last-write time is set to the given moment;
    /// with withData false that file is only an index, so the folder holds no video data.
    /// </summary>
    private static string Session(string root, string name, DateTime written, bool withData = true)
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        var file = Path.Combine(folder, withData ? "cam1.h264" : "cam1.idx");
        File.WriteAllBytes(file, new byte[64]);
        File.SetLastWriteTimeUtc(file, written);
        return folder;
    }

    [Fact]
    public void Sweep_DeletesSessionsPastRetention_AndKeepsProtectedMarkedEarlierAndForeignFolders()
    {
        var root = TestMedia.TempFolder();
        var now = DateTime.UtcNow;
        var old = now.AddHours(-3);
        // Only expired should be deleted: it is three hours old against 60 minutes of retention.
        // kept is passed as protected, marked has a review, before is older than
        // RetentionSinceUtc, recent is within retention, foreign has no session name and noData
        // has no video.
        var expired = Session(root, "20261201-100000", old);
        var kept = Session(root, "20261201-110000", old);
        var marked = Session(root, "20261201-120000", old);
        var before = Session(root, "20261101-100000", now.AddDays(-3));
        var recent = Session(root, "20261215-090000", now.AddMinutes(-5));
        var foreign = Session(root, "clips", old);
        var noData = Session(root, "20261201-130000", old, withData: false);
        // The review goes into the Reviews folder beside the session, which is what lets
        // KeepMarkedSessions keep that session.
        new ReviewRecord { Session = marked, MarkIn = 12 }.Save(Path.Combine(ReviewRecord.FolderFor(marked), "Review_1.json"));
        var settings = new AppSettings
        {
            OutputDir = root, RetentionMinutes = 60, MinFreeGb = 0, KeepMarkedSessions = true, RetentionSinceUtc = now.AddDays(-1),
        };

        // The list names sessions that must not be touched, and passing now fixes the moment every
        // age is measured from.
        var result = RetentionSweeper.Sweep(settings, [kept], now);

        Assert.NotNull(result);
        Assert.Equal(1, result.Deleted);
        // The freed bytes are exactly the one 64-byte file of the deleted folder.
        Assert.Equal(64, result.FreedBytes);
        Assert.Contains(result.Messages, message => message.Contains("20261201-100000"));
        Assert.False(Directory.Exists(expired));
        Assert.All(new[] { kept, marked, before, recent, foreign, noData }, folder => Assert.True(Directory.Exists(folder)));

        settings.RetentionEnabled = false;
        // With retention switched off, the sweep does nothing and returns null rather than an
        // empty result.
        Assert.Null(RetentionSweeper.Sweep(settings, [], now));
    }

    [Fact]
    public void ReviewRecord_RoundTrips_LivesBesideTheSession_AndABrokenFileGivesNull()
    {
        var root = TestMedia.TempFolder();
        var session = Path.Combine(root, "20261215-101010");
        // Reviews go in a Reviews folder beside the session folder, under the same root, not
        // inside the session.
        Assert.Equal(Path.Combine(root, "Reviews"), ReviewRecord.FolderFor(session));

        // NewPath names the file after the given time, written in the same digits-dash-digits form
        // that session folders use.
        var path = ReviewRecord.NewPath(session, new DateTime(2026, 12, 15, 10, 11, 12));
        Assert.Equal(Path.Combine(root, "Reviews", "Review_20261215-101112.json"), path);
        new ReviewRecord { Session = session, Cameras = ["机位 1", "机位 2"], MarkIn = 3, MarkOut = 90, SpanSeconds = 30, EndTick = 400 }.Save(path);
        var loaded = ReviewRecord.Load(path);
        Assert.NotNull(loaded);
        Assert.Equal((session, 3, 90, 30, 400), (loaded.Session, loaded.MarkIn, loaded.MarkOut, loaded.SpanSeconds, loaded.EndTick));
        Assert.Equal(["机位 1", "机位 2"], loaded.Cameras);

        // A file that fails to parse loads as null instead of throwing.
        File.WriteAllText(path, "{ not json");
        Assert.Null(ReviewRecord.Load(path));
    }
}

/// <summary>Settings (settings.json under the data folder, which the test run points at a fresh folder).</summary>
public class SettingsTests
{
    [Fact]
    public void Load_WritesDefaults_StartsRetentionOnce_AndGivesSavedValuesBack()
    {
        // Deleting the file first makes Load take the first-run path, which writes the defaults to
        // disk.
        var file = Path.Combine(AppSettings.DataPath, "settings.json");
        if (File.Exists(file)) File.Delete(file);
        var fresh = AppSettings.Load();
        Assert.True(File.Exists(file));
        Assert.NotNull(fresh.RetentionSinceUtc);
        Assert.Equal(("192.168.1.101", 30, 60), (fresh.Camera1Ip, fresh.ReplaySpanSeconds, fresh.RetentionMinutes));

        // An older file without the retention switch starts retention from now, and only once.
        File.WriteAllText(file, "{\"Camera1Ip\":\"127.0.0.1\"}");
        // Getting the same RetentionSinceUtc from a second load shows that the start moment was
        // written to the file, not worked out again.
        var upgraded = AppSettings.Load();
        Assert.Equal("127.0.0.1", upgraded.Camera1Ip);
        Assert.NotNull(upgraded.RetentionSinceUtc);
        Assert.Equal(upgraded.RetentionSinceUtc, AppSettings.Load().RetentionSinceUtc);

        // A top-level value and a value in the nested Capture object both survive a Save followed
        // by a Load.
        upgraded.Brightness = 1.35f;
        upgraded.ReplayCacheMb = 512;
        upgraded.Capture.Width = 1280;
        upgraded.Save();
        var again = AppSettings.Load();
        Assert.Equal((1.35f, 512, 1280), (again.Brightness, again.ReplayCacheMb, again.Capture.Width));

        // A file that does not parse gives the defaults and stays as it was.
        File.WriteAllText(file, "{\"Camera1Ip\":");
        Assert.Equal("192.168.1.101", AppSettings.Load().Camera1Ip);
        Assert.Equal("{\"Camera1Ip\":", File.ReadAllText(file));
    }
}

/// <summary>Online update (Updater): version order, download checks, the install step and the cleanup.</summary>
public class UpdaterTests
{
    /// <summary>
    /// Records every progress value in order, so the test can check the last value and that the
    /// values never go down.
    /// </summary>
    private sealed class Recorder : IProgress<double>
    {
        public List<double> Values { get; } = [];
        public void Report(double value) => Values.Add(value);
    }

    [Fact]
    public void IsNewer_ComparesVersions_IgnoringSuffixes()
    {
        // The versions compare part by part as numbers.
        Assert.True(Updater.IsNewer("0.4.1", "0.4.0"));
        // The suffix is dropped, so the beta equals the release and is not newer.
        Assert.False(Updater.IsNewer("0.4.1-beta", "0.4.1"));
        Assert.False(Updater.IsNewer("0.4.0", "0.4.1"));
        // A version that does not parse falls back to comparing the text.
        Assert.True(Updater.IsNewer("next", "0.4.1"));
        // An empty version is not newer than a real one.
        Assert.False(Updater.IsNewer("", "0.4.1"));
    }

    [Fact]
    public async Task DownloadAsync_SavesAVerifiedPackage_AndRefusesAWrongSizeOrHash()
    {
        // Random bytes with a known length and SHA-256 give the download a size and a hash to
        // check against.
        var package = new byte[300_000];
        Random.Shared.NextBytes(package);
        var hash = Convert.ToHexString(SHA256.HashData(package));
        using var listener = new HttpListener();
        var port = Random.Shared.Next(20000, 40000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serves the same package to every request; the exception GetContextAsync throws once the
        // listener stops ends the loop.
        var serving = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                context.Response.ContentLength64 = package.Length;
                await context.Response.OutputStream.WriteAsync(package);
                context.Response.Close();
            }
        });
        var url = $"http://127.0.0.1:{port}/PoomsaeIVR.zip";

        var progress = new Recorder();
        var saved = await Updater.DownloadAsync(new UpdateInfo("9.9.9", 1, url, hash, package.Length, "", ""), progress);
        Assert.Equal(package, File.ReadAllBytes(saved));
        // The saved package lands under UpdateFolder, and progress ends at exactly 1.0 without
        // ever going down.
        Assert.StartsWith(Updater.UpdateFolder, saved);
        Assert.Equal(1.0, progress.Values[^1]);
        Assert.Equal(progress.Values.Order(), progress.Values);

        // The hash is correct but the declared size is one byte more than what arrives, so the
        // download is refused as incomplete.
        var size = await Assert.ThrowsAsync<IOException>(() =>
            Updater.DownloadAsync(new UpdateInfo("9.9.8", 1, url, hash, package.Length + 1, "", ""), new Recorder()));
        Assert.StartsWith("下载不完整", size.Message);
        // With the right size but a hash that does not match the bytes, the download is refused
        // with the mismatch message.
        var sha = await Assert.ThrowsAsync<IOException>(() =>
            Updater.DownloadAsync(new UpdateInfo("9.9.7", 1, url, new string('0', 64), package.Length, "", ""), new Recorder()));
        Assert.Equal("安装包校验失败（SHA-256 不匹配），已放弃本次更新。", sha.Message);
        // Stopping the listener ends the serving loop, and awaiting it lets that task finish
        // before the listener is disposed.
        listener.Stop();
        await serving;
    }

    [Fact]
    public void InstallFiles_CopiesTheStagedTreeAndLogs_AndCleanupRemovesAFolder()
    {
        var staged = TestMedia.TempFolder();
        Directory.CreateDirectory(Path.Combine(staged, "native"));
        File.WriteAllText(Path.Combine(staged, "PoomsaeIVR.dll"), "new");
        File.WriteAllText(Path.Combine(staged, "native", "avcodec-61.dll"), "codec");
        var target = TestMedia.TempFolder();
        File.WriteAllText(Path.Combine(target, "PoomsaeIVR.dll"), "old");
        var zip = Path.Combine(TestMedia.TempFolder(), "package.zip");
        File.WriteAllText(zip, "zip");

        // Copies the staged tree over the target, including the native subfolder, replaces the old
        // dll and deletes the zip; the call is expected to return 0.
        Assert.Equal(0, Updater.InstallFiles(staged, target, int.MaxValue, zip));
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "PoomsaeIVR.dll")));
        Assert.Equal("codec", File.ReadAllText(Path.Combine(target, "native", "avcodec-61.dll")));
        Assert.False(File.Exists(zip));
        // The log must name the source and the target, report two files written and record a
        // failed launch of the new build, even though the call returned 0.
        var log = File.ReadAllText(Path.Combine(AppSettings.DataPath, "update.log"));
        Assert.Contains($"install: {staged} -> {target}", log);
        Assert.Contains("覆盖 2 个文件", log);
        Assert.Contains("启动新版失败", log);

        // Cleanup runs in the background, so the test polls for up to five seconds for the staged
        // folder to disappear.
        Updater.CleanupInBackground(staged);
        Assert.True(SpinWait.SpinUntil(() => !Directory.Exists(staged), TimeSpan.FromSeconds(5)));
    }
}
