using System.Windows.Media;

namespace Dralelor.RevitPlugin.UI;

/// <summary>
/// Frozen brushes for every dynamic, status-aware color element across the plugin
/// UI (muted/secondary text, success/danger status, the filter pills' pink accent).
/// One palette, one source of truth.
/// </summary>
internal static class ThemeBrushes
{
    /// <summary>
    /// An unparsable hex string throws during static initialisation, which breaks every use of the
    /// class.
    /// </summary>
    private static Brush Freeze(string hex)
    {
        // Frozen brushes are immutable, and WPF lets them be shared across threads as these static
        // instances are.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    public static readonly Brush Muted = Freeze("#64748B");
    public static readonly Brush Progress = Freeze("#E8678F");
    public static readonly Brush Success = Freeze("#15803D");
    public static readonly Brush Danger = Freeze("#B91C1C");
    public static readonly Brush Ink = Freeze("#303030");
}
