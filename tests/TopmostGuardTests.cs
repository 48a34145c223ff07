/*
 * Runs TopmostGuard against a scripted IDesktop whose covering windows, refusing processes and
 * handle owners each test sets, then reads back the SetTopmost calls, the RaiseSelf count and the
 * notices. Time enters only through Tick, in one-second steps from a fixed start, so the
 * three-second sighting window and the repeat thresholds are exercised without waiting.
 */
using PoomsaeIVR.Replay;

namespace PoomsaeIVR.Tests;

/// <summary>The projector's TopmostGuard against a test desktop.</summary>
public class TopmostGuardTests
{
    private static readonly DateTime Start = new(2026, 12, 15, 10, 0, 0);

    /// <summary>A desktop whose covering windows, refusing processes and window owners the test sets.</summary>
    private sealed class TestDesktop : IDesktop
    {
        public List<CoveringWindow> Windows { get; } = [];
        public HashSet<int> Refusing { get; } = [];
        public Dictionary<nint, int> Owners { get; } = [];
        public List<(nint Window, bool Topmost)> Calls { get; } = [];
        public int Raised { get; private set; }

        /// <summary>
        /// Covering returns a copy, so changes to Windows after the call do not reach the guard.
        /// </summary>
        public IReadOnlyList<CoveringWindow> Covering() => Windows.ToList();
        public void RaiseSelf() => Raised++;
        public string NameOf(int processId) => "cast" + processId;
        /// <summary>
        /// A handle missing from Owners reads as 0, which matches none of the process ids the tests
        /// use.
        /// </summary>
        public bool StillOwnedBy(nint window, int processId) => Owners.GetValueOrDefault(window) == processId;

        public bool SetTopmost(nint window, bool topmost)
        {
            // A handle not in Windows gives owner 0. Refused calls return false and are not
            // recorded, so Calls lists only calls that took effect.
            var owner = Windows.FirstOrDefault(w => w.Handle == window).ProcessId;
            if (Refusing.Contains(owner)) return false;
            Calls.Add((window, topmost));
            return true;
        }
    }

    private static List<string> Watch(TopmostGuard guard)
    {
        var notices = new List<string>();
        // Notices are kept in the order they are raised.
        guard.Notice += notices.Add;
        return notices;
    }

    private static void TickSeconds(TopmostGuard guard, int from, int count)
    {
        for (var s = from; s < from + count; s++) guard.Tick(Start.AddSeconds(s));
    }

    [Fact]
    public void ACoveringTopmostWindowSeenThreeTimesIn3s_IsDemotedOnce_WithItsNotice()
    {
        var desktop = new TestDesktop();
        desktop.Windows.Add(new CoveringWindow(1, 100, "CastWindow", true));
        var guard = new TopmostGuard(desktop);
        var notices = Watch(guard);

        // Sightings at 0 and 1 s are not enough; the third, at 2 s, clears window 1's topmost.
        // Raised reaches 3 because each of the three ticks found a covering window.
        TickSeconds(guard, 0, 2);
        Assert.Empty(desktop.Calls);
        guard.Tick(Start.AddSeconds(2));
        Assert.Equal([(1, false)], desktop.Calls);
        Assert.Single(notices);
        Assert.Contains("cast100", notices[0]);
        Assert.Equal(3, desktop.Raised);
    }

    [Fact]
    public void SightingsSpreadOverMoreThan3s_DoNotDemote()
    {
        var desktop = new TestDesktop();
        desktop.Windows.Add(new CoveringWindow(1, 100, "CastWindow", true));
        var guard = new TopmostGuard(desktop);
        // Ticks 2 s apart never put three sightings inside one 3-second span.
        foreach (var s in new[] { 0, 2, 4, 6 }) guard.Tick(Start.AddSeconds(s));
        Assert.Empty(desktop.Calls);
    }

    [Fact]
    public void SystemClassesAndWindowsThatAreNotTopmost_AreNeverDemoted()
    {
        var desktop = new TestDesktop();
        // One window has a system class and the other is not topmost, and ten ticks leave both
        // alone.
        desktop.Windows.Add(new CoveringWindow(1, 100, "Shell_TrayWnd", true));
        desktop.Windows.Add(new CoveringWindow(2, 101, "CastWindow", false));
        var guard = new TopmostGuard(desktop);
        TickSeconds(guard, 0, 10);
        Assert.Empty(desktop.Calls);
    }

    [Fact]
    public void AProcessThatRefuses_IsNoticedOnce_AndSkippedAfter()
    {
        var desktop = new TestDesktop();
        desktop.Windows.Add(new CoveringWindow(1, 100, "CastWindow", true));
        desktop.Refusing.Add(100);
        var guard = new TopmostGuard(desktop);
        var notices = Watch(guard);
        // Twelve ticks give room for several attempts, yet the refusing process yields a single
        // notice.
        TickSeconds(guard, 0, 12);
        Assert.Single(notices);
        Assert.Contains("权限更高", notices[0]);
    }

    [Fact]
    public void TheFourthDemotionOfOneHandle_GivesTheSecondNotice()
    {
        var desktop = new TestDesktop();
        desktop.Windows.Add(new CoveringWindow(1, 100, "CastWindow", true));
        var guard = new TopmostGuard(desktop);
        var notices = Watch(guard);
        // Nine ticks give three demotions, with only the first noticed; ticks 9 to 11 bring the
        // fourth demotion and with it the second notice.
        TickSeconds(guard, 0, 9);
        Assert.Equal(3, desktop.Calls.Count);
        Assert.Single(notices);
        TickSeconds(guard, 9, 3);
        Assert.Equal(4, desktop.Calls.Count);
        Assert.Equal(2, notices.Count);
        Assert.Contains("还在抢最前", notices[1]);
    }

    [Fact]
    public void Restore_GivesTheTopmostBackOnlyToWindowsTheirProcessStillOwns()
    {
        var desktop = new TestDesktop();
        desktop.Windows.Add(new CoveringWindow(1, 100, "CastWindow", true));
        desktop.Windows.Add(new CoveringWindow(2, 200, "CastWindow", true));
        var guard = new TopmostGuard(desktop);
        // Three ticks demote both windows. Restore then gives topmost back only to window 1, which
        // process 100 still owns.
        TickSeconds(guard, 0, 3);
        desktop.Owners[1] = 100;
        desktop.Owners[2] = 999;   // The handle now belongs to another process
        desktop.Calls.Clear();

        guard.Restore();
        Assert.Equal([(1, true)], desktop.Calls);
    }

    [Fact]
    public void NothingCovering_MeansNoRaiseSelf()
    {
        var desktop = new TestDesktop();
        var guard = new TopmostGuard(desktop);
        TickSeconds(guard, 0, 5);
        // With no covering windows the guard never raises itself.
        Assert.Equal(0, desktop.Raised);
    }
}
