/*
 * Holds one /status poll, filled by DeviceClient and read by the UI. When Reachable is false, most
 * fields hold their defaults. On top of the raw fields it derives display text and capability
 * checks. SupportsSize, Supports60 and LimitText treat a zero MaxFps or bitrate as unknown rather
 * than as a limit. ShutterText and IsoText switch to auto wording, or go blank, when the sensor
 * has no manual control.
 */
using System;
using System.Linq;

namespace PoomsaeIVR.Device;

public sealed class DeviceStatus
{
    public bool Reachable { get; set; }
    public bool Streaming { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int Fps { get; set; }
    public long ExposureNs { get; set; }
    public int Iso { get; set; }
    public bool AutoIso { get; set; }
    public bool AutoIsoSupported { get; set; }

    /// <summary>off / searching / locked / max / min / unavailable</summary>
    public string AutoIsoState { get; set; } = "off";

    /// <summary>自动 ISO 当前算出来的值。</summary>
    public int IsoNow { get; set; }

    public string Aperture { get; set; } = "--";
    public long Bitrate { get; set; }
    public double BatteryC { get; set; }

    /// <summary>旧 APK 不会上报电量；0 在平板身上显示 0% 是假警报。</summary>
    public int? BatteryLevel { get; set; }

    /// <summary>插着充电线。</summary>
    public bool BatteryPlugged { get; set; }

    /// <summary>负数充电、正数放电(mA)；旧 APK 不报，是空。</summary>
    public int? BatteryCurrentMa { get; set; }

    public bool BatteryCurrentSure { get; set; }
    public double MeasuredFps { get; set; }
    public double MeasuredExposureMs { get; set; }
    public int BufferWidth { get; set; }
    public int BufferHeight { get; set; }
    public int Clients { get; set; }
    public long Frames { get; set; }

    /// <summary>读取状态的往返毫秒数。</summary>
    public double RttMs { get; set; }

    public string Ip { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;

    /// <summary>build 的 DEVICE 代号，比型号号更稳定。</summary>
    public string Device { get; set; } = string.Empty;

    public string FriendlyName { get; set; } = string.Empty;

    public int MaxFps { get; set; }

    /// <summary>
    /// Defaults to true, so a device that neither reports the field nor matches a profile is
    /// treated as manual-capable.
    /// </summary>
    public bool ManualSensor { get; set; } = true;

    /// <summary>设备自己报了 manual 字段；老 APK 不带这个字段。</summary>
    public bool ManualReported { get; set; }

    /// <summary>平板报出来的 AVC 码率上限。</summary>
    public long MaxBitrateBps { get; set; }

    /// <summary>Android 15 和 16 的相机栈差很多，vendor key 是必须知道的前提。</summary>
    public int ApiLevel { get; set; }

    /// <summary>协议 v2 起才有；老 APK 没有这个字段，按规格判断。</summary>
    public string[] Sizes { get; set; } = [];

    /// <summary>
    /// With a reported list, the size must match an entry exactly, such as "1920x1080". Without
    /// one, widths up to 1440 pass, and wider sizes pass only for devices missing from
    /// KnownDevices. Height is not checked in this fallback.
    /// </summary>
    public bool SupportsSize(int width, int height)
    {
        if (Sizes.Length > 0)
        {
            return Sizes.Contains($"{width}x{height}");
        }
        return width <= 1440 || KnownDevices.Lookup(Model, Device) is null;
    }

    /// <summary>
    /// Shows the IP when no model is known, and puts the friendly name in front of the model when
    /// there is one.
    /// </summary>
    public string DisplayName =>
        Model.Length == 0 ? Ip
        : FriendlyName.Length > 0 ? $"{FriendlyName} {Model}"
        : Model;

    /// <summary>
    /// A MaxFps of 0 or less means unknown and counts as supporting 60.
    /// </summary>
    public bool Supports60 => MaxFps <= 0 || MaxFps >= 60;
    /// <summary>
    /// The real buffer dimensions win over the requested ones when both are positive.
    /// </summary>
    public string SizeText => BufferWidth > 0 && BufferHeight > 0
        ? $"{BufferWidth}×{BufferHeight}"
        : $"{Width}×{Height}";

    /// <summary>实际出帧的尺寸和声明的尺寸对不上。</summary>
    public bool SizeDowngraded => BufferWidth > 0 && BufferHeight > 0
        && (BufferWidth != Width || BufferHeight != Height);

    /// <summary>
    /// The denominator is rounded. 4,000,000 ns gives 1e9/4e6 = 250, shown as "1/250", and
    /// 16,666,667 ns gives 60.
    /// </summary>
    public string ShutterText => ManualSensor && ExposureNs > 0
        ? $"1/{Math.Round(1_000_000_000d / ExposureNs):0}"
        : "自动曝光";

    /// <summary>自动 ISO 时读平板上报的 ISO，后面带出自动 ISO 的状态。</summary>
    public string IsoText
    {
        get
        {
            // In auto exposure there is no ISO text at all.
            if (!ManualSensor || ExposureNs <= 0) return string.Empty;
            // Auto ISO that is off, by setting or by state, shows the fixed Iso. "unavailable"
            // shows IsoNow if it is positive, otherwise Iso.
            if (!AutoIso || AutoIsoState == "off") return $"ISO {Iso}";
            if (AutoIsoState == "unavailable") return $"ISO {(IsoNow > 0 ? IsoNow : Iso)}（自动不可用）";
            var value = IsoNow > 0 ? $"ISO 自动 {IsoNow}" : "ISO 自动";
            return AutoIsoState switch
            {
                "max" => value + "（到顶，画面偏暗）",
                "min" => value + "（到底，画面偏亮）",
                _ => value
            };
        }
    }

    /// <summary>这台平板已知的能力上限，不是我们这边配错了。</summary>
    public string LimitText
    {
        get
        {
            var notes = new System.Collections.Generic.List<string>();
            if (!Supports60) notes.Add($"最高 {MaxFps} fps");
            if (!ManualSensor) notes.Add("仅自动曝光");
            // Only caps below 30 Mbps are noted. Integer division truncates, so 18,500,000 shows
            // as 18.
            if (MaxBitrateBps > 0 && MaxBitrateBps < 30_000_000) notes.Add($"码率≤{MaxBitrateBps / 1_000_000} Mbps");
            return notes.Count == 0 ? string.Empty : string.Join(" · ", notes);
        }
    }
}
