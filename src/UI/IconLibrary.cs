using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Dralelor.RevitPlugin.UI
{
    /// <summary>
    /// Per-command, per-theme icon store for the ribbon. Loads explicit 16/32-DPI
    /// bitmaps per theme (no shared resource-dictionary swap):
    /// on Windows under Revit 2024 a shared icons.xaml swap
    /// left ribbon buttons showing the previous theme's icons, since ribbon rows
    /// don't reliably refresh bindings. Per-button re-assignment is the documented
    /// Revit-button pattern.
    /// </summary>
    public static class IconLibrary
    {
        private static string _resourceDir = "";
        private static IconTheme _theme = IconTheme.Light;
        /// <summary>
        /// Only successful loads are stored. A missing file is probed, and warned about, again on
        /// every request.
        /// </summary>
        private static readonly Dictionary<(string Key, int Size, IconTheme Theme), ImageSource> _cache = new();
        /// <summary>
        /// Entries are never removed. Registering the same button twice adds a second entry, and
        /// both are reassigned.
        /// </summary>
        private static readonly List<(PushButton Button, string Key)> _registry = new();
        private static System.Windows.Threading.Dispatcher? _uiDispatcher;

        /// <summary>Fires on the UI thread right after a theme-driven icon
        /// refresh. For UI that snapshots colors at construction (the consent
        /// window's brand gradient) to repaint themselves live.</summary>
        public static event Action? ThemeChanged;

        internal static IconTheme CurrentTheme => _theme;

        /// <summary>Call AFTER runtime/setup.ps1 has populated Resources/ (Bootstrap init runs after).</summary>
        public static void Initialize()
        {
            // If the assembly directory can't be resolved, this becomes a relative "Resources"
            // path.
            _resourceDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", "Resources");
            // CurrentDispatcher binds to the calling thread, so Initialize must run on the UI
            // thread for theme refreshes to be marshalled there.
            _uiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            _theme = ReadRevitTheme();
            System.Diagnostics.Trace.TraceInformation($"[IconLibrary] Initialized — theme: {_theme}, resources: {_resourceDir}");
        }

        /// <summary>
        /// Best `{command}_{size}_{theme}.png` from runtime/generate_icons.ps1
        /// (nearest rendered size, scaled by WPF), else TempDemo's legacy
        /// placeholder, else null (Revit renders its “No Image” glyph).
        /// </summary>
        public static ImageSource? Get(string commandKey, int size)
        {
            return Get(commandKey, size, _theme);
        }

        /// <summary>Tray/chip branding glyph — the "connect to agent" icon.</summary>
        public static ImageSource? GetConnectBase(int size)
        {
            return Get("ConnectToAgent", size, _theme);
        }

        /// <summary>
        /// Register a button so its icon re-resolves when the Revit theme flips (call right after UI setup).
        /// </summary>
        public static void Register(PushButton button, string commandKey)
        {
            _registry.Add((button, commandKey));
        }

        public static void SubscribeThemeChanged(UIControlledApplication application)
        {
            application.ThemeChanged += OnRevitThemeChanged;
        }

        public static void UnsubscribeThemeChanged(UIControlledApplication application)
        {
            application.ThemeChanged -= OnRevitThemeChanged;
        }

        private static ImageSource? Get(string commandKey, int size, IconTheme theme)
        {
            var cacheKey = (commandKey, size, theme);
            if (_cache.TryGetValue(cacheKey, out var iconCached))
            {
                return iconCached;
            }

            // The themed file is tried first, then the shared icon{size}.png. That fallback has no
            // theme variant, so both themes show the same image.
            BitmapSource? iconLoaded =
                LoadIconWithDpi(Path.Combine(_resourceDir, IconNaming.ResolveFileName(commandKey, size, theme)), size)
                ?? LoadIconWithDpi(Path.Combine(_resourceDir, $"icon{size}.png"), size);
            if (iconLoaded != null)
            {
                _cache[cacheKey] = iconLoaded;
            }

            return iconLoaded;
        }

        private static IconTheme ReadRevitTheme()
        {
            try
            {
                // Any failure reading the theme falls back to Light.
                return UIThemeManager.CurrentTheme == UITheme.Dark ? IconTheme.Dark : IconTheme.Light;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning($"[IconLibrary] Theme read failed, defaulting to Light: {ex.Message}");
                return IconTheme.Light;
            }
        }

        private static void OnRevitThemeChanged(object? sender, ThemeChangedEventArgs e)
        {
            void Apply()
            {
                foreach (var (button, key) in _registry)
                {
                    try
                    {
                        button.Image = Get(key, 16, _theme);
                        // Only buttons that already had a large image get a new one, so small-only
                        // buttons stay small-only.
                        if (button.LargeImage != null)
                        {
                            button.LargeImage = Get(key, 32, _theme);
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.TraceWarning($"[IconLibrary] Theme reassign failed for {key}: {ex.Message}");
                    }
                }

                // Raised after every button has been reassigned. When a dispatcher was captured,
                // it is raised on that thread.
                ThemeChanged?.Invoke();
                System.Diagnostics.Trace.TraceInformation($"[IconLibrary] Theme switched to {_theme}, {_registry.Count} buttons reassigned");
            }

            try
            {
                var newTheme = ReadRevitTheme();
                // If the theme is unchanged, nothing is cleared or reassigned and ThemeChanged
                // does not fire.
                if (newTheme == _theme)
                {
                    return;
                }

                // Stored before Apply runs, because Apply may be queued and reads _theme when it
                // executes.
                _theme = newTheme;
                // Old-theme bitmaps are dropped, so the next Get reloads them from disk.
                _cache.Clear();
                var dispatcher = _uiDispatcher;
                // A null dispatcher means Initialize never ran, and Apply then runs on whichever
                // thread raised the event.
                if (dispatcher == null || dispatcher.CheckAccess())
                {
                    Apply();
                }
                else
                {
                    dispatcher.BeginInvoke(new Action(Apply));
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning($"[IconLibrary] OnRevitThemeChanged failed: {ex.Message}");
            }
        }

        private static BitmapSource? LoadIconWithDpi(string path, int logicalPx)
        {
            if (!File.Exists(path))
            {
                System.Diagnostics.Trace.TraceWarning($"[IconLibrary] Ribbon icon missing: {path}");
                return null;
            }

            try
            {
                BitmapFrame frame;
                using (var fileStream = File.OpenRead(path))
                {
                    // OnLoad decodes fully before the using block disposes the stream.
                    frame = BitmapDecoder.Create(fileStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                }

                int physicalPx = frame.PixelWidth;
                // Example: a 64-pixel-wide file requested at 32 logical px gets 192 dpi, so WPF
                // lays it out at 32 device-independent pixels. The width alone sets the DPI for
                // both axes.
                double dpi = 96.0 * physicalPx / logicalPx;

                var format = frame.Format;
                // Row bytes are rounded up to whole bytes, e.g. 32 px at 32 bpp gives 128.
                int stride = (physicalPx * format.BitsPerPixel + 7) / 8;
                byte[] pixels = new byte[stride * frame.PixelHeight];
                frame.CopyPixels(pixels, stride, 0);
                var dpiAware = BitmapSource.Create(
                    physicalPx, frame.PixelHeight,
                    dpi, dpi,
                    format, frame.Palette, pixels, stride);
                // Frozen bitmaps are immutable and usable from threads other than the creating
                // one.
                dpiAware.Freeze();
                return dpiAware;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning($"[IconLibrary] Failed to load ribbon icon {path}: {ex.Message}");
                return null;
            }
        }
    }
}
