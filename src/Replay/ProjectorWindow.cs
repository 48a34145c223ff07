using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace PoomsaeIVR.Replay;

/// <summary>
/// Projects the replay views onto the extended screen: a borderless, black, topmost window that shows the views live
/// through a <see cref="VisualBrush"/>, so zoom, pan and the view mode follow. It asks not to be activated when it opens
/// (<see cref="Window.ShowActivated"/>), and the replay window activates itself again right after, so the keyboard stays
/// there; a <see cref="TopmostGuard"/> keeps it above a screen-casting window that also grabs the topmost.
/// </summary>
public sealed class ProjectorWindow : Window
{
    private readonly DispatcherTimer _guardTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private TopmostGuard? _guard;

    /// <summary>What the guard did, for the user.</summary>
    public event Action<string>? Notice;

    private ProjectorWindow(Window owner, FrameworkElement content, Rect screen)
    {
        Owner = owner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Background = Brushes.Black;
        Topmost = true;
        ShowActivated = false;
        Focusable = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = screen.Left;
        Top = screen.Top;
        Width = screen.Width;
        Height = screen.Height;
        Content = new Rectangle { Fill = new VisualBrush(content) { Stretch = Stretch.Uniform } };

        _guardTimer.Tick += (_, _) => _guard?.Tick(DateTime.Now);
        SourceInitialized += (_, _) =>
        {
            // The window now stands on the extended screen; maximized, it takes exactly that monitor's bounds.
            WindowState = WindowState.Maximized;
            _guard = new TopmostGuard(new Win32Desktop(new WindowInteropHelper(this).Handle));
            _guard.Notice += message => Notice?.Invoke(message);
            _guardTimer.Start();
        };
        Closed += (_, _) =>
        {
            _guardTimer.Stop();
            _guard?.Restore();
        };
    }

    /// <summary>Opens the projector on the extended screen; null when the virtual screen is no larger than the primary
    /// one.</summary>
    public static ProjectorWindow? Open(Window owner, FrameworkElement content)
    {
        double left = SystemParameters.VirtualScreenLeft, top = SystemParameters.VirtualScreenTop;
        double width = SystemParameters.VirtualScreenWidth, height = SystemParameters.VirtualScreenHeight;
        double primaryWidth = SystemParameters.PrimaryScreenWidth, primaryHeight = SystemParameters.PrimaryScreenHeight;
        if (width <= primaryWidth && height <= primaryHeight) return null;

        // The primary screen starts at (0, 0); the extended screen is the part of the virtual screen beside it.
        Rect screen;
        if (width > primaryWidth)
            screen = left < 0
                ? new Rect(left, top, -left, height)
                : new Rect(primaryWidth, top, left + width - primaryWidth, height);
        else
            screen = top < 0
                ? new Rect(left, top, width, -top)
                : new Rect(left, primaryHeight, width, top + height - primaryHeight);

        var window = new ProjectorWindow(owner, content, screen);
        window.Show();
        return window;
    }
}
