/*
 * Deletes old recording sessions under the output directory in two passes: first those whose
 * newest file is older than the retention time, then, oldest name first, until free disk space
 * reaches the configured minimum. Protected directories and, when enabled, sessions with review
 * marks are never candidates. A static flag lets only one sweep run at a time; an overlapping call
 * returns null. The result reports counts, bytes freed, the last free-space reading and a message
 * per deletion or failure.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using PoomsaeIVR.Replay;

namespace PoomsaeIVR.Recording;

/// <summary>
/// 录像保留清理：超过保留时长的会话删掉，磁盘剩余空间不够时再从最老的开始删。
/// 调用方指定保护的、编辑器标过区间的会话不删。
/// </summary>
public static class RetentionSweeper
{
    /// <summary>
    /// FreeBytes is -1 when free space could not be measured.
    /// </summary>
    public sealed record Result(int Deleted, long FreedBytes, long FreeBytes, IReadOnlyList<string> Messages);

    /// <summary>
    /// Matches the yyyyMMdd-HHmmss directory names RecordingSession creates.
    /// </summary>
    private static readonly Regex SessionName = new(@"^\d{8}-\d{6}$", RegexOptions.Compiled);
    private static int _running;

    /// <param name="protectedDirs">绝对不能删的会话目录（录像进程正在写的那次必须留着）。</param>
    public static Result? Sweep(AppSettings settings, IEnumerable<string> protectedDirs, DateTime nowUtc)
    {
        if (!settings.RetentionEnabled) return null;
        // Exchange sets the flag and returns its old value, so a second caller sees 1 and leaves
        // without sweeping.
        if (Interlocked.Exchange(ref _running, 1) == 1) return null; // 同时只跑一轮
        try
        {
            return SweepCore(settings, protectedDirs, nowUtc);
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }

    private static Result SweepCore(AppSettings settings, IEnumerable<string> protectedDirs, DateTime nowUtc)
    {
        var messages = new List<string>();
        string root = settings.OutputDir;
        // No sessions to delete when the root is missing; free space is still reported.
        if (!Directory.Exists(root))
            return new Result(0, 0, FreeBytes(root), messages);

        // 保护名单：调用方给的 + 编辑器标过区间的。
        var protectedSet = new HashSet<string>(protectedDirs.Where(d => !string.IsNullOrEmpty(d)).Select(Normalize),
            StringComparer.OrdinalIgnoreCase);
        if (settings.KeepMarkedSessions)
            foreach (var marked in MarkedSessions(root))
                protectedSet.Add(marked);

        // Only directories with a session-style name and a cam1.h264 are candidates; ordinal name
        // order is chronological because of the timestamp format.
        var candidates = new DirectoryInfo(root).GetDirectories()
            .Where(d => SessionName.IsMatch(d.Name) && File.Exists(Path.Combine(d.FullName, "cam1.h264")))
            .Where(d => !protectedSet.Contains(Normalize(d.FullName)))
            .Select(d => (Dir: d, LastWrite: LastWriteUtc(d)))
            // 只清理这个时刻之后写过的会话
            .Where(c => settings.RetentionSinceUtc is not { } since || c.LastWrite >= since)
            .OrderBy(c => c.Dir.Name, StringComparer.Ordinal)
            .ToList();

        int deleted = 0;
        long freed = 0;

        // 1) 超过保留时长的删掉
        var retention = TimeSpan.FromMinutes(Math.Max(1, settings.RetentionMinutes));
        // Iterates over a copy because successful deletions are removed from candidates.
        foreach (var candidate in candidates.ToList())
        {
            if (nowUtc - candidate.LastWrite < retention) continue;
            if (TryDelete(candidate.Dir, messages, "超过保留时长", ref freed))
            {
                deleted++;
                candidates.Remove(candidate);
            }
        }

        // 2) 低于最小剩余空间就继续从最老的删，直到够了（或没得删了）
        long minFree = (long)Math.Max(0, settings.MinFreeGb) * 1024 * 1024 * 1024;
        long free = FreeBytes(root);
        // Free space of -1 means unknown, so this pass is skipped rather than deleting blindly.
        if (minFree > 0 && free >= 0 && free < minFree)
        {
            foreach (var candidate in candidates.ToList())
            {
                if (TryDelete(candidate.Dir, messages, "磁盘空间不足", ref freed))
                {
                    deleted++;
                    candidates.Remove(candidate);
                }
                // Free space is re-measured after every attempt, even a failed one, so deletion
                // stops as soon as the minimum is met.
                free = FreeBytes(root);
                if (free >= minFree) break;
            }
            if (free >= 0 && free < minFree)
                messages.Add($"磁盘剩余 {free / 1.073741824e9:0.0} GB，低于 {settings.MinFreeGb} GB，" +
                             "但剩下的都是正在录/正在回放/标过区间的会话，没有再删。");
        }

        return new Result(deleted, freed, free, messages);
    }

    /// <summary>带区间标记（进出点）的会话目录。</summary>
    private static IEnumerable<string> MarkedSessions(string root)
    {
        string reviews = Path.Combine(root, "Reviews");
        if (!Directory.Exists(reviews)) yield break;
        foreach (string file in Directory.EnumerateFiles(reviews, "Review_*.json"))
        {
            var record = ReviewRecord.Load(file);
            // A review counts only if it names a session and has a mark-in or mark-out of zero or
            // more.
            if (record is { Session.Length: > 0 } && (record.MarkIn >= 0 || record.MarkOut >= 0))
                yield return Normalize(record.Session);
        }
    }

    private static bool TryDelete(DirectoryInfo dir, List<string> messages, string reason, ref long freed)
    {
        long size = 0;
        try
        {
            // Size is summed before deleting, and freed grows only when the delete succeeds.
            size = dir.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            dir.Delete(true);
            freed += size;
            messages.Add($"已删除录像 {dir.Name}（{size / 1.073741824e9:0.00} GB，{reason}）");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 删不掉就下一轮再试，不在这一轮纠缠。
            messages.Add($"录像 {dir.Name} 暂时删不掉（{ex.Message}），下一轮再试");
            return false;
        }
    }

    private static DateTime LastWriteUtc(DirectoryInfo dir)
    {
        try
        {
            var files = dir.GetFiles();
            // Uses the newest file's time and falls back to the directory's own time when it has
            // no files.
            return files.Length == 0 ? dir.LastWriteTimeUtc : files.Max(f => f.LastWriteTimeUtc);
        }
        catch (Exception)
        {
            // A current time makes the session look new, so the retention pass keeps it, though
            // the low-space pass may still delete it.
            return DateTime.UtcNow; // 统计不了就当今天的，宁可少删
        }
    }

    private static long FreeBytes(string root)
    {
        try
        {
            string? drive = Path.GetPathRoot(Path.GetFullPath(root));
            return string.IsNullOrEmpty(drive) ? -1 : new DriveInfo(drive).AvailableFreeSpace;
        }
        catch (Exception)
        {
            return -1;
        }
    }

    private static string Normalize(string path)
    {
        // Trailing separators are trimmed so that a path with and without a final slash compares
        // equal in the case-insensitive set.
        try { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        catch (Exception) { return path; }
    }
}
