using System.Windows.Interop;

namespace PoomsaeIVR.Replay;

/// <summary>
/// <para>
/// Keeps the player on top of a screen-casting window that also holds the topmost. Such a window kept covering the player,
/// and the two fought over the topmost, which showed as flashing.
/// </para>
/// <para>
/// A window that keeps covering the player while topmost has its topmost taken away, and it is given back on
/// <see cref="Restore"/>. Processes that refuse (a higher integrity level, usually) are left alone.
/// </para>
/// </summary>
public sealed class TopmostGuard
{
    /// <summary>
    /// <see cref="FightCount"/> sightings of a covering topmost window within this span are the mutual fight - a single
    /// sighting is not.
    /// </summary>
    private static readonly TimeSpan FightWindow = TimeSpan.FromSeconds(3);
    /// <summary>
    /// For example, with a tick every second, a topmost window seen covering at 0, 1 and 2 s is
    /// demoted on the third tick.
    /// </summary>
    private const int FightCount = 3;
    /// <summary>
    /// The second notice comes on exactly the fourth successful demotion of one handle, so it is
    /// shown once.
    /// </summary>
    private const int StubbornAttempts = 4;

    private readonly IDesktop _desktop;

    /// <summary>handle → processId for the ones the guard took the topmost from, so restoring them does not
    /// put one back on a window another process owns in the meantime</summary>
    private readonly Dictionary<nint, int> _demoted = [];

    /// <summary>when each window (by handle) was seen covering the player</summary>
    private readonly Dictionary<nint, List<DateTime>> _seen = [];

    /// <summary>how many times each handle was demoted</summary>
    private readonly Dictionary<nint, int> _attempts = [];

    /// <summary>Processes whose topmost could not be taken away - stop retrying them</summary>
    private readonly HashSet<int> _refused = [];

    /// <summary>
    /// The system's own top-level windows - never a screen cast.
    /// </summary>
    private static readonly HashSet<string> SystemClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "Progman", "WorkerW",
        "NotifyIconOverflowWindow", "TopLevelWindowForOverflowXamlIsland", "Windows.UI.Core.CoreWindow",
        "XamlExplorerHostIslandWindow", "MultitaskingViewFrame", "ForegroundStaging",
        "TaskSwitcherWnd", "TaskListThumbnailWnd", "Shell_InputSwitchTopLevelWindow",
        "tooltips_class32", "#32768", "IME", "MSCTFIME UI",
    };

    public TopmostGuard(IDesktop desktop) => _desktop = desktop;

    /// <summary>What happened to a window, for the user</summary>
    public event Action<string>? Notice;

    /// <summary>
    /// Note every window covering the player; one that is topmost and was seen <see cref="FightCount"/> times within
    /// <see cref="FightWindow"/> loses its topmost. Then the player takes the topmost again.
    /// </summary>
    public void Tick(DateTime now)
    {
        var covering = _desktop.Covering();
        // RaiseSelf is also skipped here, so the player only reasserts the topmost while something
        // covers it.
        if (covering.Count == 0) return;   // nothing covers the player

        foreach (var window in covering)
        {
            if (!_seen.TryGetValue(window.Handle, out var times)) _seen[window.Handle] = times = [];
            // Sightings older than FightWindow are dropped before counting, so only recent ones
            // add up.
            times.RemoveAll(t => now - t > FightWindow);
            times.Add(now);
            if (window.Topmost && times.Count >= FightCount && !SystemClasses.Contains(window.ClassName))
            {
                // Cleared so the next demotion again needs FightCount fresh sightings.
                times.Clear();
                Demote(window);
            }
        }
        _desktop.RaiseSelf();
    }

    private void Demote(CoveringWindow window)
    {
        // Once a process refuses, all of its windows are skipped until Restore.
        if (_refused.Contains(window.ProcessId)) return;

        string name = _desktop.NameOf(window.ProcessId);
        if (_desktop.SetTopmost(window.Handle, false))
        {
            // TryAdd keeps the first process id seen for a handle and notifies only on that
            // handle's first demotion.
            if (_demoted.TryAdd(window.Handle, window.ProcessId)) Notice?.Invoke($"投屏：{name} 一直抢最前，已暂时取消它的置顶，关闭投屏后恢复");
            _attempts[window.Handle] = _attempts.GetValueOrDefault(window.Handle) + 1;
            if (_attempts[window.Handle] == StubbornAttempts) Notice?.Invoke($"投屏：{name} 还在抢最前，画面可能会闪；建议关掉它");
        }
        else
        {
            // A single failed call marks the whole process as refused.
            _refused.Add(window.ProcessId);
            Notice?.Invoke($"投屏：{name} 权限更高，压不住；请关掉它，或用管理员身份运行本软件");
        }
    }

    /// <summary>Give the taken-away topmost back. A window that went away in the meantime, or that now belongs to another
    /// process, is left alone.</summary>
    public void Restore()
    {
        foreach (var (window, process) in _demoted)
        {
            if (_desktop.StillOwnedBy(window, process)) _desktop.SetTopmost(window, true);
        }
        // Everything is cleared, including refused processes, so the next Tick starts fresh.
        _demoted.Clear();
        _seen.Clear();
        _attempts.Clear();
        _refused.Clear();
    }
}
