using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dralelor.RevitPlugin.UI;

/// <summary>
/// Shared shell for Dralelor's own themed dialogs: a frameless, transparent, non-resizable window that sizes its height to
/// its content, merges the shared theme resources and loads the brand logo once.
/// </summary>
public abstract class BrandedWindow : Window
{
    protected BrandedWindow()
    {
        WindowStyle = WindowStyle.None;
        // WPF only accepts AllowsTransparency with WindowStyle None, so WindowStyle must be set
        // first. Both must be set before the window is shown.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
        // Whole-pixel snap keeps buttons and centered text crisp.
        UseLayoutRounding = true;
        // Runs in the base constructor, before a derived constructor's InitializeComponent, so
        // theme resources resolve during XAML load.
        EnsureTheme();
        BrandLogo = TryLoadBrandLogo();
    }

    private void EnsureTheme()
    {
        // Shared themed resource set; the merged dictionary resolves here.
        try
        {
            Resources.MergedDictionaries.Add(new ResourceDictionary { Source = ThemeUri });
        }
        catch (Exception ex)
        {
            // On failure, dialogs keep the default WPF styles instead of failing to open.
            Trace.TraceWarning("[UI] Theme load failed, falling back to system styling: " + ex.Message);
        }
    }

    private static readonly Uri ThemeUri =
        new("pack://application:,,,/Dralelor.RevitPlugin;component/UI/Theme/DralelorTheme.xaml");

    /// <summary>
    /// The Revit main window, for parenting dialogs and pickers; IntPtr.Zero when it cannot be resolved, which every
    /// consumer treats as "no owner".
    /// </summary>
    public static nint RevitMainWindow
    {
        get
        {
            // MainWindowHandle is zero when the process has no visible main window, which gives
            // the same "no owner" result.
            try { return Process.GetCurrentProcess().MainWindowHandle; }
            catch { return IntPtr.Zero; }
        }
    }

    /// <summary>WPF logo image (the 32px sibling of the ribbon icon) for the shared header; null when the PNG
    /// cannot be resolved.</summary>
    public ImageSource? BrandLogo { get; }
    public Visibility BrandLogoVisibility => BrandLogo is not null ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Parents the window to the Revit main window and centers it over its owner. No-op on zero.</summary>
    public void SetRevitOwner(nint revitMainWindow)
    {
        if (revitMainWindow == IntPtr.Zero)
        {
            return;
        }

        try
        {
            new WindowInteropHelper(this).Owner = revitMainWindow;
            // Switched to CenterOwner only once an owner is set; with no owner the dialog stays
            // centred on the screen.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("[UI] Could not parent dialog to Revit: " + ex.Message);
        }
    }

    /// <summary>
    /// Header handler for derived windows. DragMove throws InvalidOperationException unless the
    /// left button is down, and that is ignored.
    /// </summary>
    protected void HeaderDrag(object sender, MouseButtonEventArgs e)
    {
        try
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>Brand logo for the header: the 32px PNG the build copies next to the assembly; null maps to a
    /// header without logo rather than a failed dialog.</summary>
    private static ImageSource? TryLoadBrandLogo()
    {
        try
        {
            string? dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrEmpty(dir))
            {
                return null;
            }

            string path = Path.Combine(dir, "Resources", "icon32.png");
            if (!File.Exists(path))
            {
                return null;
            }

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad releases the file after EndInit, and Freeze makes the image usable from any
            // thread.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("[UI] Brand logo load failed (dialog shows without it): " + ex.Message);
            return null;
        }
    }
}
