namespace PoomsaeIVR.Device;

/// <summary>
/// 已经确认过能力的机型。
/// </summary>
/// <remarks>
/// 这张表是「机型 → 采集参数」的脚手架，加新机型时只在这里加一行，
/// 采集逻辑本身不需要为个别机型留分支。
///
/// 两台平板的上限均为 30fps / 20Mbps，且都不使用手动曝光（ManualSensor = false）。
/// </remarks>
internal static class KnownDevices
{
    private static readonly Profile TabS8 = new("三星 Galaxy Tab S 8.4", 30, false, 20_000_000);
    private static readonly Profile TabS10 = new("三星 Galaxy Tab S 10.5", 30, false, 20_000_000);

    internal sealed record Profile(string Friendly, int MaxFps, bool ManualSensor, long MaxBitrateBps);

    /// <summary>
    /// 按 model / device 两个字段一起查表，匹配平板两台；未知机型返回 null。
    /// </summary>
    internal static Profile? Lookup(string model, string device)
    {
        // Both fields are upper-cased so matching ignores case; the model matches anywhere in the
        // string, the device only as a prefix.
        var m = model.ToUpperInvariant();
        var d = device.ToUpperInvariant();

        // 平板两台：Tab S 8.4 的 SM-T700/SM-T705（代号 KLIMT），Tab S 10.5 的
        // SM-T800/SM-T805（代号 CHAGALL）。
        if (m.Contains("SM-T700") || m.Contains("SM-T705") || d.StartsWith("KLIMT")) return TabS8;
        if (m.Contains("SM-T800") || m.Contains("SM-T805") || d.StartsWith("CHAGALL")) return TabS10;

        // Any other tablet gets null, so callers must cope with having no profile.
        return null;
    }
}
