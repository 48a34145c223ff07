/*
 * Holds the shutter and ISO picker state apart from what is sent. The last manual exposure and ISO
 * are remembered even while auto is on, so switching back restores them. ExposureNs reports 0 for
 * auto, SyncFrom realigns the state from a status poll, and AutoIsoFor decides whether auto ISO is
 * really requested.
 */
using System;

namespace PoomsaeIVR.Device;

/// <summary>
/// 快门和 ISO 两个选择框背后的状态。
/// 快门选自动时 ISO 也跟着自动；手动定下一个 ISO，快门也一并回到手动。
/// </summary>
public sealed class ExposureChoice
{
    public const string AutoText = "自动";
    public const int MinIso = 50;
    public const int MaxIso = 3200;

    public ExposureChoice(long exposureNs, int iso, bool autoIso, int fallbackDenominator)
    {
        // A fallback denominator outside 1..10000 is replaced by 250, e.g. 0 gives 1e9/250 =
        // 4,000,000 ns as the remembered manual exposure.
        var denominator = fallbackDenominator is > 0 and <= 10000 ? fallbackDenominator : 250;
        _manualNs = exposureNs > 0 ? exposureNs : 1_000_000_000L / denominator;
        _manualIso = ClampIso(iso);
        // A non-positive exposure starts in auto shutter, and auto shutter forces auto ISO on.
        AutoShutter = exposureNs <= 0;
        AutoIso = autoIso || AutoShutter;
    }

    /// <summary>快门是不是留给设备自己定。</summary>
    public bool AutoShutter { get; private set; }

    /// <summary>ISO 是不是留给设备自己定。</summary>
    public bool AutoIso { get; private set; }

    /// <summary>0 表示自动曝光，否则是这个挡位的纳秒数。</summary>
    public long ExposureNs => AutoShutter ? 0 : _manualNs;

    /// <summary>永远是可以落下去的那个 ISO，拖动过程中也一样。</summary>
    public int Iso => _manualIso;

    /// <summary>手动曝光时锁定的那一挡，提示文字用，不决定曝光。</summary>
    public long ManualNs => _manualNs;

    public string IsoText => AutoIso ? AutoText : _manualIso.ToString();

    public void PickShutter(long ns)
    {
        // Picking a manual shutter leaves AutoIso unchanged. Picking auto forces it on but keeps
        // the previous manual exposure.
        AutoShutter = ns <= 0;
        if (AutoShutter)
        {
            AutoIso = true;
            return;
        }
        _manualNs = ns;
    }

    /// <summary>拖动过程中只更新文字，不碰 <see cref="AutoShutter"/>。</summary>
    public void SnapManual(long ns)
    {
        if (ns > 0) _manualNs = ns;
    }

    public void PickIso(string text)
    {
        if (text == AutoText)
        {
            AutoIso = true;
            return;
        }
        // Text that is neither the auto label nor an integer is ignored and leaves the state
        // unchanged.
        if (!int.TryParse(text, out var value)) return;
        AutoIso = false;
        // 手动定了 ISO，快门也回到手动
        AutoShutter = false;
        _manualIso = ClampIso(value);
    }

    /// <summary>
    /// 拿平板上报的实际设置对齐选择器；只支持自动曝光的机型不动。
    /// </summary>
    public void SyncFrom(DeviceStatus status)
    {
        // The order matters. ISO comes first, then AutoIso from the status, then PickShutter,
        // which turns AutoIso back on when the tablet reports an exposure of 0.
        if (!status.ManualSensor) return;
        if (status.Iso > 0) _manualIso = ClampIso(status.Iso);
        AutoIso = status.AutoIso;
        PickShutter(status.ExposureNs);
    }

    public static string Describe(CaptureParameters p)
    {
        if (p.ExposureNs <= 0) return "自动曝光";
        var denominator = Math.Round(1_000_000_000d / p.ExposureNs);
        return $"1/{denominator:0} · ISO {(p.AutoIso ? AutoText : p.Iso.ToString())}";
    }

    /// <summary>要了自动 ISO，且快门也是自动或设备支持自动 ISO 时，才真发自动 ISO。</summary>
    public static bool AutoIsoFor(CaptureParameters wanted, DeviceStatus status) =>
        wanted.AutoIso && (wanted.ExposureNs <= 0 || status.AutoIsoSupported);

    /// <summary>
    /// An ISO of 0 or less becomes 800. Anything else is clamped to 50..3200, e.g. 6400 becomes
    /// 3200.
    /// </summary>
    private static int ClampIso(int iso) => iso <= 0 ? 800 : Math.Clamp(iso, MinIso, MaxIso);

    private long _manualNs;
    private int _manualIso;
}
