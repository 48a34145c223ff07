// Stand-in for the tablet's camera app (a device that cannot be had here): started by hand or hosted by the tests.
using TabletStandIn;

string Option(string name, string fallback)
{
    var at = Array.IndexOf(args, name);
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
}

using var tablet = new Tablet(Option("--host", "127.0.0.1"), Option("--model", "SM-X200"), Option("--device", "gta8wifi"),
    int.Parse(Option("--battery", "80")));
tablet.Start();
Console.WriteLine($"平板替身 {tablet.Host}：rtsp://{tablet.Host}:8554/live，http://{tablet.Host}:8555/status（Ctrl+C 结束）");

using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
stop.Wait();
