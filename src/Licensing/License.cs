/*
 * Decides whether the application may run by comparing the current time with a fixed expiry moment
 * and with the last run date stored in a small state file under AppSettings.DataPath. Evaluate
 * reads that date and refuses to run if the clock is more than a day behind it. It then moves the
 * stored date forward, and only after that checks expiry.
 */
using System.Globalization;
using System.IO;

namespace PoomsaeIVR.Licensing;

/// <summary>
/// 授权检查：在本地比对有效期截止日，并记录上次运行日期，防止把系统时间调回去绕过期限。
/// </summary>
public static class License
{
    /// <summary>有效期截止日（含当天）。</summary>
    public const string ExpiresText = "2026-12-31";

    /// <summary>
    /// 内部判断时间。注意它是截止日当天的最后一刻，到了第二天就过期；
    /// 界面文案一律显示 ExpiresText，别拿这个字段直接拼到屏幕上。
    /// </summary>
    public static readonly DateTime ExpiresAt =
        DateTime.ParseExact(ExpiresText, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(1).AddTicks(-1);

    /// <summary>界面上展示的日期文案。</summary>
    public static string ExpiresLabel => "有效期至 " + ExpiresText;

    /// <summary>防止用户调慢系统时间绕过期限；阈值要宽松，否则校准误差和时区切换会误报。</summary>
    private const string StateFile = ".license";
    /// <summary>
    /// The state file holds this prefix followed by Base64 of the UTF-8 date text, with each byte
    /// XORed with 90 + index mod 7. A file without the prefix counts as having no record.
    /// </summary>
    private const string Magic = "PIVR1:";

    private static string StatePath => Path.Combine(AppSettings.DataPath, StateFile);

    public static Status Evaluate() => Evaluate(DateTime.Now);

    internal static Status Evaluate(DateTime now)
    {
        var lastSeen = ReadLastSeen();
        // Stored dates have no time part. With a last run on day D, the check fails only before
        // the midnight that starts day D - 1, so 10:00 on D - 1 still passes.
        if (lastSeen is not null && now < lastSeen.Value.AddDays(-1))
        // 给一天余量——合法地把电脑时间校准提前一点也不该误报。
        {
            return new Status(true, $"系统时间（{now:yyyy-MM-dd}）比上次运行时（{lastSeen:yyyy-MM-dd}）还早，无法校验有效期。");
        }
        // The date is written only when it moves forward, so the stored date never goes back. A
        // missing or unreadable file is replaced with today's date.
        if (lastSeen is null || now.Date > lastSeen.Value.Date)
        {
            WriteLastSeen(now);
        }

        // Both failure paths return Expired as true, with a reason text meant for display.
        if (now > ExpiresAt)
        {
            return new Status(true, $"本版本有效期至 {ExpiresText}，已经到期。");
        }
        return Status.Ok;
    }

    public sealed record Status(bool Expired, string Reason)
    {
        public static readonly Status Ok = new(false, string.Empty);
    }

    private static DateTime? ReadLastSeen()
    {
        try
        {
            // Any failure to read the file, find the prefix, decode the Base64 or parse the date
            // gives null, which Evaluate treats as a first run.
            if (!File.Exists(StatePath)) return null;
            var text = File.ReadAllText(StatePath).Trim();
            if (!text.StartsWith(Magic, StringComparison.Ordinal)) return null;
            var bytes = Convert.FromBase64String(text[Magic.Length..]);
            for (var i = 0; i < bytes.Length; i++) bytes[i] ^= (byte)(90 + i % 7);
            return DateTime.TryParseExact(System.Text.Encoding.UTF8.GetString(bytes), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : null;
        }
        catch (Exception) { return null; }
    }

    private static void WriteLastSeen(DateTime now)
    {
        try
        {
            // Write failures are ignored; Evaluate still returns its expiry result.
            Directory.CreateDirectory(AppSettings.DataPath);
            var bytes = System.Text.Encoding.UTF8.GetBytes(now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            for (var i = 0; i < bytes.Length; i++) bytes[i] ^= (byte)(90 + i % 7);
            File.WriteAllText(StatePath, Magic + Convert.ToBase64String(bytes));
        }
        catch (Exception) { }
    }
}
