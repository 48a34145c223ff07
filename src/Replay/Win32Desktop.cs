/*
 * Finds the other processes' windows that sit above the player in z-order, are actually on screen
 * and overlap the player's rectangle, and flips the topmost state of windows through SetWindowPos.
 * Covering starts from the player's own handle and walks upward one window at a time, so only
 * windows in front of the player are ever reported. TopmostGuard is the caller: it reads Covering
 * each tick, demotes fighters with SetTopmost, checks StillOwnedBy before restoring, and calls
 * RaiseSelf last.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace PoomsaeIVR.Replay;

/// <summary>
/// The Win32 z-order walk behind the topmost guard - GetWindow(GW_HWNDPREV), visibility, screen overlap, and
/// the SetWindowPos that takes / gives the topmost back.
/// </summary>
internal sealed class Win32Desktop(nint self) : IDesktop
{
    private readonly nint _self = self;

    public IReadOnlyList<CoveringWindow> Covering()
    {
        var found = new List<CoveringWindow>();
        // If the player's own rectangle cannot be read, an empty list comes back, so Tick does
        // nothing that round.
        if (!GetWindowRect(_self, out var ours)) return found;

        nint window = GetWindow(_self, GW_HWNDPREV);
        // GW_HWNDPREV yields the window above in z-order; the 2000-step cap bounds the walk should
        // the chain keep returning handles.
        for (int guard = 0; window != nint.Zero && guard < 2000; guard++, window = GetWindow(window, GW_HWNDPREV))
        {
            if (!IsWindowVisible(window) || IsIconic(window) || IsCloaked(window)) continue;
            GetWindowThreadProcessId(window, out int pid);
            // The player's own windows, such as dialogs, never count as covering it.
            if (pid == Environment.ProcessId) continue;
            if (!GetWindowRect(window, out var rect) || !Overlaps(rect, ours)) continue;
            // The topmost flag is read from the extended style bit, which is what decides whether
            // the window can be part of a fight.
            found.Add(new CoveringWindow(window, pid, ClassOf(window), (GetWindowLongPtr(window, GWL_EXSTYLE).ToInt64() & WS_EX_TOPMOST) != 0));
        }
        return found;
    }

    /// <summary>
    /// Only the z-order changes: the player is not moved, resized or activated, so the user's focus
    /// stays where it is.
    /// </summary>
    public void RaiseSelf() => SetWindowPos(_self, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_NOOWNERZORDER);

    /// <summary>
    /// SWP_ASYNCWINDOWPOS keeps a hung window in another process from blocking this call; the
    /// returned bool is what Demote uses to mark a process as refused.
    /// </summary>
    public bool SetTopmost(nint window, bool topmost) => SetWindowPos(
        window, topmost ? HWND_TOPMOST : HWND_NOTOPMOST, 0, 0, 0, 0,
        SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_NOOWNERZORDER | SWP_ASYNCWINDOWPOS);

    public bool StillOwnedBy(nint window, int processId)
    {
        // A handle can be destroyed and its value reused, so the process id is compared only after
        // the handle is confirmed to still exist.
        if (!IsWindow(window)) return false;
        GetWindowThreadProcessId(window, out int pid);
        return pid == processId;
    }

    public string NameOf(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            // An exited or inaccessible process still gets a readable label for the notice text.
            return $"进程 {processId}";
        }
    }

    // Whether the two rectangles overlap at all
    private static bool Overlaps(RECT a, RECT b) =>
        Math.Min(a.Right, b.Right) > Math.Max(a.Left, b.Left) && Math.Min(a.Bottom, b.Bottom) > Math.Max(a.Top, b.Top);

    /// <summary>
    /// A failed query counts as not cloaked, so the window is still considered.
    /// </summary>
    private static bool IsCloaked(nint window) =>
        DwmGetWindowAttribute(window, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0;

    private static string ClassOf(nint window)
    {
        var text = new StringBuilder(256);
        // An empty class name matches none of the guard's system classes.
        return GetClassName(window, text, text.Capacity) > 0 ? text.ToString() : string.Empty;
    }

    private static readonly nint HWND_TOPMOST = -1;
    private static readonly nint HWND_NOTOPMOST = -2;
    private const uint GW_HWNDPREV = 3;
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_TOPMOST = 0x00000008;
    private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010, SWP_NOOWNERZORDER = 0x0200, SWP_ASYNCWINDOWPOS = 0x4000;
    private const int DWMWA_CLOAKED = 14;   // A cloaked window counts as visible to Win32 but is not on screen

    [DllImport("user32.dll")] private static extern nint GetWindow(nint window, uint command);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint window);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint window, out RECT rect);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out int processId);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint window, int index);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint window, StringBuilder text, int count);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowPos(nint window, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }
}
