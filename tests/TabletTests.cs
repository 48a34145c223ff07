/*
 * Drives CameraLink, RtspClient, DeviceClient and RecordTest against two tablets that the fixture
 * starts on loopback addresses and keeps running for the whole collection. Live tests attach event
 * handlers, connect, and poll with SpinWait for up to the 15-second patience, locking the lists
 * the handlers fill while the test thread reads them. The status test also serves one hand-written
 * reply from its own HttpListener. The apply test restores the first tablet's 640 by 360 settings
 * in a finally block, because every test in the collection shares that tablet.
 */
using System.Net;
using PoomsaeIVR.Capture;
using PoomsaeIVR.Device;
using PoomsaeIVR.Diagnostics;
using PoomsaeIVR.Media;
using PoomsaeIVR.Recording;
using TabletStandIn;

namespace PoomsaeIVR.Tests;

/// <summary>Two stand-in tablets, on 127.0.0.21 and 127.0.0.22 with the fixed ports the program uses, so stand-ins
/// started by hand on 127.0.0.1 and 127.0.0.2 can run beside them.</summary>
public sealed class TabletsFixture : IDisposable
{
    /// <summary>
    /// No tablet is started on Nobody, so connections to it fail.
    /// </summary>
    public const string First = "127.0.0.21", Second = "127.0.0.22", Nobody = "127.0.0.9";

    public TabletsFixture()
    {
        // The last argument is read back as BatteryLevel 55 for the second tablet in the status
        // test.
        Tablets = [new Tablet(First, "SM-X200", "gta8wifi", 80), new Tablet(Second, "SM-T700", "klimtwifi", 55)];
        // Both tablets are started in the constructor, so every test in the collection finds them
        // already serving.
        foreach (var tablet in Tablets) tablet.Start();
    }

    public Tablet[] Tablets { get; }

    public void Dispose()
    {
        foreach (var tablet in Tablets) tablet.Dispose();
    }
}

/// <summary>
/// Binds the collection name to the fixture, so one pair of tablets is created for all tests marked
/// with it and disposed after them.
/// </summary>
[CollectionDefinition("tablets")]
public sealed class TabletsCollection : ICollectionFixture<TabletsFixture>;

/// <summary>The capture and recording jobs against the stand-in tablets, through the program's own classes.</summary>
[Collection("tablets")]
public class TabletTests(TabletsFixture tablets)
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);

    [Fact]
    public void Connect_ShowsTheLiveStreamFromAKeyFrame_AndDisconnectStopsIt()
    {
        using var camera = new CameraLink(0, "机位 1");
        var units = new List<bool>();
        var sizes = new List<(int, int)>();
        // Handlers are attached before Connect so the first unit is caught; each preview frame is
        // released once its size is noted.
        camera.UnitReceived += unit => { lock (units) units.Add(unit.KeyFrame); };
        camera.Preview += frame => { lock (sizes) sizes.Add((frame.Width, frame.Height)); frame.Release(); };

        camera.Connect(TabletsFixture.First);
        Assert.True(SpinWait.SpinUntil(() => { lock (sizes) return sizes.Count >= 3; }, Patience));
        // The first unit received must be a key frame, and every preview frame must be 640 by 360.
        lock (units) Assert.True(units[0]);
        lock (sizes) Assert.All(sizes, size => Assert.Equal((640, 360), size));

        camera.Disconnect();
        Assert.False(camera.IsStreaming);
        // Frames is read after Disconnect and again 300 ms later, and an unchanged count shows
        // that no more frames arrive.
        var frames = camera.Frames;
        Thread.Sleep(300);
        Assert.Equal(frames, camera.Frames);
    }

    [Fact]
    public void Start_TakesTheParameterSetsFromAnSdpWhoseFmtpLineGoesOnAfterThem()
    {
        using var client = new RtspClient(TabletsFixture.Second);
        client.Start();
        // The low five bits of an H.264 NAL header give its type, so 7 and 8 show the sequence and
        // picture parameter sets were taken from the SDP; an empty set yields 0 and fails.
        Assert.Equal((7, 8), (client.Sps.FirstOrDefault() & 0x1F, client.Pps.FirstOrDefault() & 0x1F));
    }

    [Fact]
    public void Connect_ToAnAddressWithoutATablet_ThrowsAndSetsLastError()
    {
        using var camera = new CameraLink(1, "机位 2");
        Assert.ThrowsAny<Exception>(() => camera.Connect(TabletsFixture.Nobody));
        // The failed connect must also leave a non-empty LastError.
        Assert.False(string.IsNullOrEmpty(camera.LastError));
    }

    [Fact]
    public async Task StatusAndApply_ReportTheStreamAndChangeItsSize()
    {
        using var camera = new CameraLink(0, "机位 1");
        var size = (0, 0);
        camera.Preview += frame => { size = (frame.Width, frame.Height); frame.Release(); };
        camera.Connect(TabletsFixture.First);
        try
        {
            var status = await camera.Device.GetStatusAsync(TabletsFixture.First);
            Assert.True(status.Reachable);
            Assert.True(status.Streaming);
            Assert.Equal((640, 360), (status.Width, status.Height));

            // After 320 by 240 is applied, both the stream size and the buffer size must report
            // it, and preview frames must reach that size within the patience.
            var smaller = new CaptureParameters { Width = 320, Height = 240, Fps = 30, Bitrate = 1_000_000 };
            Assert.True(await camera.Device.ApplyAsync(TabletsFixture.First, smaller));
            status = await camera.Device.GetStatusAsync(TabletsFixture.First);
            Assert.Equal((320, 240, 320, 240), (status.Width, status.Height, status.BufferWidth, status.BufferHeight));
            Assert.True(SpinWait.SpinUntil(() => size == (320, 240), Patience));
        }
        finally
        {
            // Puts the original size and bitrate back even when an assertion fails, so later tests
            // on the shared tablet see 640 by 360.
            await camera.Device.ApplyAsync(TabletsFixture.First, new CaptureParameters { Width = 640, Height = 360, Fps = 30, Bitrate = 2_000_000 });
        }
    }

    [Fact]
    public async Task Status_FillsAKnownModelsProfile_AndTimeAndUnreachableAnswer()
    {
        using var device = new DeviceClient();
        var known = await device.GetStatusAsync(TabletsFixture.Second);
        Assert.True(known.Reachable);
        Assert.Equal("三星 Galaxy Tab S 8.4", known.FriendlyName);
        Assert.Equal(30, known.MaxFps);
        Assert.False(known.ManualSensor);
        Assert.Equal(55, known.BatteryLevel);

        // An address without a tablet gives an unreachable status instead of an exception.
        Assert.False((await device.GetStatusAsync(TabletsFixture.Nobody)).Reachable);

        // A device that sends null or text where a number belongs: those fields read 0, the rest as sent.
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.23:8555/");
        listener.Start();
        var serving = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            await context.Response.OutputStream.WriteAsync("{\"streaming\":true,\"width\":null,\"iso\":\"auto\",\"batteryC\":null,\"fps\":30}"u8.ToArray());
            context.Response.Close();
        });
        var odd = await device.GetStatusAsync("127.0.0.23");
        await serving;
        // Null width, text iso and null batteryC all read as zero, while streaming and fps keep
        // the values sent.
        Assert.Equal((true, true, 0, 0, 0d, 30), (odd.Reachable, odd.Streaming, odd.Width, odd.Iso, odd.BatteryC, odd.Fps));

        var time = await device.GetTimeAsync(TabletsFixture.Second);
        Assert.NotNull(time);
        // The tablet's wall clock must lie within two seconds of this machine's UTC time.
        Assert.InRange(time.Value.WallClockMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), -2000, 2000);
    }

    [Fact]
    public void Record_BothTablets_WritesFramesFromAKeyFrame()
    {
        var root = TestMedia.TempFolder();
        // Run must return 0 and leave exactly one session directory; each camera's index must hold
        // more than 10 entries starting with a key frame, and its data file must not be empty.
        Assert.Equal(0, RecordTest.Run(root, 3, [TabletsFixture.First, TabletsFixture.Second]));
        var session = Directory.GetDirectories(root).Single();
        for (var camera = 1; camera <= 2; camera++)
        {
            var index = new RecordingIndex(Path.Combine(session, $"cam{camera}.idx"));
            Assert.True(index.Refresh() > 10);
            Assert.True(index.Entries[0].KeyFrame);
            Assert.True(new FileInfo(Path.Combine(session, $"cam{camera}.h264")).Length > 0);
        }
    }
}
