/*
 * Talks to the tablet's HTTP service on port 8555: it polls /status into a DeviceStatus, sends
 * capture settings to /apply as query parameters, and reads /time for clock alignment. All calls
 * share one HttpClient with a 1.6 s timeout, and each catches every exception, reporting failure
 * as Reachable=false, false or null instead of throwing. Status JSON is read field by field
 * through lenient helpers that fall back to 0, false, null or a default string when a field is
 * missing or has the wrong kind. Any gaps are then filled from the KnownDevices table.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace PoomsaeIVR.Device;

/// <summary>
/// The settings ApplyAsync sends. An ExposureNs of 0 or less is read elsewhere as auto exposure.
/// </summary>
public sealed class CaptureParameters
{
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public int Fps { get; set; } = 60;
    public long ExposureNs { get; set; } = 4_000_000; // 1/250 s
    public int Iso { get; set; } = 800;
    public long Bitrate { get; set; } = 18_000_000;
    public bool AutoIso { get; set; }
}

public sealed class DeviceClient : IDisposable
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    /// <summary>
    /// Each request is bounded to 1600 ms. A timeout surfaces as an exception, which the catch
    /// blocks turn into a failure result.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromMilliseconds(1600)
    };

    public async Task<DeviceStatus> GetStatusAsync(string host, CancellationToken token = default)
    {
        var status = new DeviceStatus();
        // TickCount64 is a monotonic millisecond count, so the round trip covers the request and
        // the body download but not the JSON parsing.
        var started = Environment.TickCount64;
        try
        {
            var json = await _http.GetStringAsync($"http://{host}:8555/status", token).ConfigureAwait(false);
            status.RttMs = Environment.TickCount64 - started;
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Reachable is set only after the body parses. A malformed body throws into the catch
            // and leaves the status unreachable, even though RttMs was already recorded.
            status.Reachable = true;
            status.Streaming = Bool(root, "streaming");
            status.Width = Int(root, "width");
            status.Height = Int(root, "height");
            status.Fps = Int(root, "fps");
            status.ExposureNs = Long(root, "exposureNs");
            status.Iso = Int(root, "iso");
            status.Bitrate = Long(root, "bitrate");
            status.AutoIso = Bool(root, "autoIso");
            status.AutoIsoSupported = Bool(root, "autoIsoSupported");
            status.AutoIsoState = String(root, "autoIsoState", "off");
            status.IsoNow = Int(root, "isoNow");
            status.Aperture = String(root, "aperture", "--");
            status.BatteryC = Double(root, "batteryC");
            // 协议 v3 才报：旧 APK 的 0 不是读数。范围守着，混进来的载荷不当电量用。
            status.BatteryLevel = NullableInt(root, "batteryLevel") is int level && level is >= 0 and <= 100
                ? level : null;
            status.BatteryPlugged = Bool(root, "batteryPlugged");
            // Unlike the other numeric fields, which become 0, the current stays null when absent,
            // so BatteryView can tell "no reading" apart from 0 mA.
            status.BatteryCurrentMa = NullableInt(root, "batteryCurrentMa");
            status.BatteryCurrentSure = Bool(root, "batteryCurrentSure");
            status.MeasuredFps = Double(root, "measuredFps");
            status.MeasuredExposureMs = Double(root, "measuredExposureMs");
            status.BufferWidth = Int(root, "bufferWidth");
            status.BufferHeight = Int(root, "bufferHeight");
            status.Clients = Int(root, "clients");
            status.Frames = Long(root, "frames");
            // Without an ip field, Ip falls back to the host that was queried.
            status.Ip = String(root, "ip", host);
            status.Model = String(root, "model", string.Empty);
            status.Device = String(root, "device", string.Empty);
            status.MaxFps = Int(root, "maxFps");
            status.MaxBitrateBps = Long(root, "maxBitrate");
            status.ApiLevel = Int(root, "api");
            // Sizes are kept only when "sizes" is an array, with non-string and empty entries
            // dropped. Otherwise the default empty array stays, and SupportsSize reads that as
            // "not reported".
            if (root.TryGetProperty("sizes", out var sizes) && sizes.ValueKind == JsonValueKind.Array)
            {
                status.Sizes = sizes.EnumerateArray()
                    .Where(e => e.ValueKind == JsonValueKind.String)
                    .Select(e => e.GetString() ?? string.Empty)
                    .Where(s => s.Length > 0)
                    .ToArray();
            }
            // There are three outcomes. False means manual is off and was reported. True means
            // reported, with ManualSensor keeping its default true. Missing or any other kind
            // means not reported, so ApplyKnownProfile may supply it.
            if (root.TryGetProperty("manual", out var manual) && manual.ValueKind == JsonValueKind.False)
            {
                status.ManualSensor = false;
                status.ManualReported = true;
            }
            else if (manual.ValueKind == JsonValueKind.True)
            {
                status.ManualReported = true;
            }
            // The profile is applied last so it can see which fields came back as zero or
            // unreported.
            ApplyKnownProfile(status);
        }
        catch (Exception)
        {
            status.Reachable = false;
        }
        return status;
    }

    /// <summary>
    /// When a profile matches, FriendlyName is always overwritten. MaxFps and the bitrate cap are
    /// filled only if the tablet reported 0 or less, and ManualSensor only if the tablet did not
    /// report it. With no match, the status is left unchanged.
    /// </summary>
    private static void ApplyKnownProfile(DeviceStatus status)
    {
        var profile = KnownDevices.Lookup(status.Model, status.Device);
        if (profile is null) return;
        status.FriendlyName = profile.Friendly;
        if (status.MaxFps <= 0) status.MaxFps = profile.MaxFps;
        if (status.MaxBitrateBps <= 0) status.MaxBitrateBps = profile.MaxBitrateBps;
        if (!status.ManualReported) status.ManualSensor = profile.ManualSensor;
    }

    /// <summary>
    /// Every parameter goes into one GET query, with AutoIso sent as 1 or 0. Success is an ordinal
    /// substring search for "ok":true in the body, so the reply must contain exactly that spelling
    /// with no space after the colon.
    /// </summary>
    public async Task<bool> ApplyAsync(string host, CaptureParameters p, CancellationToken token = default)
    {
        try
        {
            var request = $"http://{host}:8555/apply?width={p.Width}&height={p.Height}&fps={p.Fps}" +
                $"&exposureNs={p.ExposureNs}&iso={p.Iso}&autoIso={(p.AutoIso ? 1 : 0)}&bitrate={p.Bitrate}";
            var body = await _http.GetStringAsync(request, token).ConfigureAwait(false);
            return body.Contains("\"ok\":true", StringComparison.Ordinal);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>读平板的挂钟和单调钟，顺手得到单程时间（往返的一半）。</summary>
    public async Task<(long WallClockMs, long NanoTime, double RttMs)?> GetTimeAsync(string host, CancellationToken token = default)
    {
        var started = Environment.TickCount64;
        try
        {
            var json = await _http.GetStringAsync($"http://{host}:8555/time", token).ConfigureAwait(false);
            // Half the round trip serves as the one-way estimate, e.g. 30 ms measured gives 15.0.
            var rtt = (Environment.TickCount64 - started) / 2.0;
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Missing fields come back as 0 through Long rather than making the call fail.
            return (Long(root, "epochMs"), Long(root, "nanoTime"), rtt);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Only a JSON true counts. The string "true", numbers and missing fields all give false.
    /// </summary>
    private static bool Bool(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Non-numbers, fractional numbers and numbers outside the int range all give 0.
    /// </summary>
    private static int Int(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number : 0;

    /// <summary>
    /// Same checks as Int, but returns null so a missing field can be told apart from 0.
    /// </summary>
    private static int? NullableInt(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number : null;

    /// <summary>
    /// An integer is tried first, then a double truncated toward zero, e.g. 4000000.7 gives
    /// 4000000.
    /// </summary>
    private static long Long(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number) return 0;
        if (value.TryGetInt64(out var number)) return number;
        return value.TryGetDouble(out var d) ? (long)d : 0;
    }

    private static double Double(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number)
            ? number : 0;

    /// <summary>
    /// Only JSON strings are read. A JSON null or any other kind gives the fallback.
    /// </summary>
    private static string String(JsonElement root, string name, string fallback) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? fallback : fallback;

    public void Dispose() => _http.Dispose();
}
