/*
 * Turns the battery fields of a DeviceStatus into what the battery row shows: percent text, a 0–1
 * fill fraction, current text, brush key names and a multi-line tip. From works out the charging
 * and low state once and takes every brush from those two flags. Describe builds the tip
 * separately, straight from the raw status fields.
 */
namespace PoomsaeIVR.Device;

/// <summary>电池的界面表达，纯文字不画像素图。</summary>
public sealed record BatteryView(
    string PercentText,
    double Fraction,
    string CurrentText,
    string ShellBrush,
    string FillBrush,
    string CurrentBrush,
    string Tip)
{
    private const int LowPercent = 20; // 低电量警戒线

    /// <summary>老 APK 不报电量字段，电池行没有意义，让行自己收起来。</summary>
    public static BatteryView From(DeviceStatus status)
    {
        // With no reported level, this returns a placeholder with "--", zero fill and empty
        // current text, so none of the charging logic below runs.
        if (status.BatteryLevel is not int percent)
        {
            return new BatteryView("--", 0, string.Empty, "MutedBrush", "AccentDimBrush",
                "MutedBrush", "这台平板的 APK 版本太旧，不报电量；更新到 0.4 就能看到");
        }
        var current = status.BatteryCurrentMa;
        var sure = status.BatteryCurrentSure;
        // The sign of the current is trusted only when it is flagged sure, and negative means
        // charging. Otherwise the plug flag decides. For example, -500 with sure set means
        // charging, and 300 without sure but plugged in also means charging.
        var charging = current is int a && sure ? a < 0 : status.BatteryPlugged;
        // A low level gives no warning while charging, so 15% on the charger is not low.
        var low = percent <= LowPercent && !charging;
        // An unsure reading gets a trailing "?", e.g. "300 mA?". No reading gives empty text.
        var currentText = current is int m ? $"{m} mA" + (sure ? string.Empty : "?") : string.Empty;
        // The warn brush can only appear when plugged in, not charging and the current is
        // positive, which means a sure discharge while on the cable.
        var currentBrush = low ? "RecordBrush" : charging ? "AccentBrush"
            : status.BatteryPlugged && current is > 0 ? "WarnBrush" : "TextBrush";
        return new BatteryView(
            percent + "%",
            percent / 100d,
            currentText,
            low ? "RecordBrush" : charging ? "AccentBrush" : "MutedBrush",
            low ? "RecordBrush" : "AccentDimBrush",
            currentBrush,
            Describe(status, percent));
    }

    private static string Describe(DeviceStatus status, int level)
    {
        var lines = new System.Collections.Generic.List<string> { $"剩余电量 {level}%" };
        // Branches are checked in order: no reading, then a sure negative current (its magnitude
        // shown by negating it), then a sure positive current split by the plug flag, then zero
        // whether sure or not. A nonzero unsure current falls to the calibration hint.
        lines.Add(status.BatteryCurrentMa is not int current ? "这台平板读不到充放电电流"
            : current < 0 && status.BatteryCurrentSure ? $"正在充电 {-current} mA"
            : current > 0 && status.BatteryCurrentSure
                ? (status.BatteryPlugged
                    ? $"插着充电线，但供电不够，仍在掉电 {current} mA"
                    : $"正在放电 {current} mA")
            : current == 0 ? (status.BatteryPlugged ? "插着充电线，电池不进不出" : "电流为 0")
            : "充放电方向还没校准：拔掉充电线半分钟就会自动认出来");
        lines.Add($"充电线：{(status.BatteryPlugged ? "已插" : "未插")} · 机身 {status.BatteryC:0.0}℃");
        lines.Add("负数 = 充电，正数 = 放电");
        return string.Join('\n', lines);
    }
}
