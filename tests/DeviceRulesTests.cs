/*
 * Checks the camera panel's rules by building DeviceStatus, BatteryView and ExposureChoice values
 * with object initialisers, then comparing the texts, brush names and exposure fields they
 * produce. No device, file or shared state is involved, so the tests can run in any order. Several
 * asserts pack fields into tuples so that one comparison shows all of them when it fails.
 */
using PoomsaeIVR.Device;

namespace PoomsaeIVR.Tests;

/// <summary>The rules behind the camera panel: status texts, the battery badge and the exposure pickers.</summary>
public class DeviceRulesTests
{
    /// <summary>
    /// A manual-sensor status at 4 ms and ISO 800 with auto ISO on; only the auto-ISO state string
    /// and the ISO in use vary, and these pick which form IsoText takes.
    /// </summary>
    private static DeviceStatus Manual(string state, int isoNow = 0) => new()
    {
        ManualSensor = true, ExposureNs = 4_000_000, Iso = 800, AutoIso = true, AutoIsoState = state, IsoNow = isoNow,
    };

    [Fact]
    public void StatusTexts_FollowTheSensorAndAutoIsoState()
    {
        // The shutter text is the reciprocal of the exposure in seconds: 1e9 / 4_000_000 ns = 250,
        // so "1/250".
        Assert.Equal("1/250", Manual("off").ShutterText);
        // An exposure of 0 means automatic exposure, so the shutter text becomes the auto label
        // instead of a fraction.
        Assert.Equal("自动曝光", new DeviceStatus { ManualSensor = true, ExposureNs = 0 }.ShutterText);
        // With the state off, the set ISO (800) is shown and isoNow is not used.
        Assert.Equal("ISO 800", Manual("off").IsoText);
        Assert.Equal("ISO 640（自动不可用）", Manual("unavailable", 640).IsoText);
        // The max and min states show the ISO that auto ISO is using, 1600 or 100, each followed
        // by its own note.
        Assert.Equal("ISO 自动 1600（到顶，画面偏暗）", Manual("max", 1600).IsoText);
        Assert.Equal("ISO 自动 100（到底，画面偏亮）", Manual("min", 100).IsoText);
        // While searching, with isoNow at 0, only the auto label appears and no number follows it.
        Assert.Equal("ISO 自动", Manual("searching").IsoText);
        // Without a manual sensor the ISO text is empty, even though an exposure is set.
        Assert.Equal(string.Empty, new DeviceStatus { ManualSensor = false, ExposureNs = 4_000_000 }.IsoText);

        // All three limits are joined with middle dots, and 20_000_000 bps is written as 20 Mbps.
        var limited = new DeviceStatus { MaxFps = 30, ManualSensor = false, MaxBitrateBps = 20_000_000 };
        Assert.Equal("最高 30 fps · 仅自动曝光 · 码率≤20 Mbps", limited.LimitText);
        // The expected empty text means 60 fps and 40 Mbps count as no limit.
        Assert.Equal(string.Empty, new DeviceStatus { MaxFps = 60, MaxBitrateBps = 40_000_000 }.LimitText);
    }

    [Fact]
    public void SupportsSizeAndDisplayName_UseTheListOrTheKnownModel()
    {
        // When Sizes is set, the list alone decides: 1280x720 is in it and 640x480 is not.
        var listed = new DeviceStatus { Sizes = ["1280x720"] };
        Assert.True(listed.SupportsSize(1280, 720));
        Assert.False(listed.SupportsSize(640, 480));
        // Without a list, the known-model profile decides: this model refuses 1920x1080 but
        // accepts 1440x1080, while the other model name accepts 1920x1080.
        var known = new DeviceStatus { Model = "SM-T800", FriendlyName = "三星 Galaxy Tab S 10.5", Ip = "127.0.0.1" };
        Assert.False(known.SupportsSize(1920, 1080));
        Assert.True(known.SupportsSize(1440, 1080));
        Assert.True(new DeviceStatus { Model = "Pixel Tablet" }.SupportsSize(1920, 1080));

        // DisplayName is the friendly name and the model joined by a space, or the model alone, or
        // else the IP address.
        Assert.Equal("三星 Galaxy Tab S 10.5 SM-T800", known.DisplayName);
        Assert.Equal("Pixel Tablet", new DeviceStatus { Model = "Pixel Tablet" }.DisplayName);
        Assert.Equal("127.0.0.2", new DeviceStatus { Ip = "127.0.0.2" }.DisplayName);
    }

    [Fact]
    public void BatteryView_CoversUnknownLowChargingAndDraining()
    {
        var unknown = BatteryView.From(new DeviceStatus { BatteryLevel = null });
        Assert.Equal(("--", 0d, "MutedBrush"), (unknown.PercentText, unknown.Fraction, unknown.ShellBrush));

        // A positive current at 15 percent is drawn with the record brush on both the shell and
        // the current, and a sure reading prints as plain mA.
        var low = BatteryView.From(new DeviceStatus { BatteryLevel = 15, BatteryCurrentMa = 300, BatteryCurrentSure = true });
        Assert.Equal(("15%", "RecordBrush", "RecordBrush", "300 mA"), (low.PercentText, low.ShellBrush, low.CurrentBrush, low.CurrentText));

        // A negative current means charging, so the shell uses the accent brush and the tip shows
        // the size of the current, 900 mA.
        var charging = BatteryView.From(new DeviceStatus { BatteryLevel = 15, BatteryCurrentMa = -900, BatteryCurrentSure = true });
        Assert.Equal(("AccentBrush", "AccentDimBrush"), (charging.ShellBrush, charging.FillBrush));
        Assert.Contains("正在充电 900 mA", charging.Tip);

        var draining = BatteryView.From(new DeviceStatus { BatteryLevel = 60, BatteryPlugged = true, BatteryCurrentMa = 200, BatteryCurrentSure = true });
        Assert.Equal("WarnBrush", draining.CurrentBrush);
        Assert.Contains("仍在掉电 200 mA", draining.Tip);

        // When BatteryCurrentSure is left unset, the reading counts as uncertain and the text gets
        // a question mark.
        var unsure = BatteryView.From(new DeviceStatus { BatteryLevel = 60, BatteryCurrentMa = 200 });
        Assert.Equal("200 mA?", unsure.CurrentText);
    }

    [Fact]
    public void ExposureChoice_AutoShutterForcesAutoIso_AndAnIsoNumberMakesTheShutterManual()
    {
        // Exposure 0 means auto shutter, which forces auto ISO on even though false was passed;
        // the manual exposure comes from the fallback: 1e9 / 500 = 2_000_000 ns.
        var choice = new ExposureChoice(0, 800, autoIso: false, fallbackDenominator: 500);
        Assert.Equal((true, true, 0L, 2_000_000L), (choice.AutoShutter, choice.AutoIso, choice.ExposureNs, choice.ManualNs));
        Assert.Equal(ExposureChoice.AutoText, choice.IsoText);

        // Picking an ISO number turns auto ISO off and sets the shutter to the remembered 2 ms;
        // the 6400 that was asked for is expected to come back as 3200.
        choice.PickIso("6400");
        Assert.Equal((false, false, 2_000_000L, 3200), (choice.AutoShutter, choice.AutoIso, choice.ExposureNs, choice.Iso));
        // Text that is not a number leaves the ISO as it was.
        choice.PickIso("abc");
        Assert.Equal(3200, choice.Iso);

        choice.SyncFrom(new DeviceStatus { ManualSensor = true, Iso = 400, AutoIso = false, ExposureNs = 1_000_000 });
        Assert.Equal((false, false, 1_000_000L, 400), (choice.AutoShutter, choice.AutoIso, choice.ExposureNs, choice.Iso));
        // A status without a manual sensor does not switch the choice to auto shutter, even with
        // exposure 0.
        choice.SyncFrom(new DeviceStatus { ManualSensor = false, ExposureNs = 0 });
        Assert.False(choice.AutoShutter);
        // A manual status at exposure 0 turns auto ISO on despite AutoIso being false, the same
        // rule the constructor follows.
        choice.SyncFrom(new DeviceStatus { ManualSensor = true, AutoIso = false, ExposureNs = 0 });
        Assert.True(choice.AutoIso);

        var wanted = new CaptureParameters { AutoIso = true, ExposureNs = 4_000_000 };
        // With an exposure set, a wanted auto ISO depends on the device's reported support; with
        // exposure 0 it holds even for a default status.
        Assert.False(ExposureChoice.AutoIsoFor(wanted, new DeviceStatus { AutoIsoSupported = false }));
        Assert.True(ExposureChoice.AutoIsoFor(wanted, new DeviceStatus { AutoIsoSupported = true }));
        Assert.True(ExposureChoice.AutoIsoFor(new CaptureParameters { AutoIso = true, ExposureNs = 0 }, new DeviceStatus()));
    }
}
