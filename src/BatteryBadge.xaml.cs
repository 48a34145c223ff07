using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PoomsaeIVR.Device;

namespace PoomsaeIVR;

/// <summary>相机电池小图标：电量条、百分比与电流。设备不可达时隐藏。</summary>
public partial class BatteryBadge : UserControl
{
    private const double FullWidth = 38.8;

    public BatteryBadge()
    {
        InitializeComponent();
        Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Hides the badge for a null or unreachable status. Otherwise it maps the status through
    /// BatteryView and applies the texts, widths and brush keys it returns.
    /// </summary>
    public void Update(DeviceStatus status)
    {
        if (status == null || !status.Reachable)
        {
            Visibility = Visibility.Collapsed;
            return;
        }

        Visibility = Visibility.Visible;
        var view = BatteryView.From(status);

        Percent.Text = view.PercentText;
        // The fill scales with the charge fraction, so 0.5 gives a width of 19.4 units.
        Fill.Width = FullWidth * view.Fraction;
        // At zero charge the fill is collapsed instead of drawn at zero width.
        Fill.Visibility = view.Fraction > 0 ? Visibility.Visible : Visibility.Collapsed;

        var shell = Brush(view.ShellBrush);
        Shell.BorderBrush = shell;
        Tip.Background = shell;
        Fill.Background = Brush(view.FillBrush);

        Current.Text = view.CurrentText;
        Current.Foreground = Brush(view.CurrentBrush);
        // The current readout is hidden when BatteryView gives no text for it.
        Current.Visibility = view.CurrentText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        ToolTip = view.Tip;
    }

    /// <summary>
    /// FindResource throws when the key resolves to no resource, so every brush key BatteryView
    /// returns must exist.
    /// </summary>
    private Brush Brush(string key) => (Brush)FindResource(key);
}
