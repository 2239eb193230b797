using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.Commands;
using Dralelor.RevitPlugin.Update;
using Dralelor.RevitPlugin.WebSocket;

namespace Dralelor.RevitPlugin.UI;

/// <summary>
/// Lets anything off the Revit UI thread (such as the WebSocket receive loop
/// running in the background) update the ribbon button's text, tooltip and
/// images without each caller having to know about Dispatcher.
///
/// This class is the only place that holds the Connect PushButton reference
/// (captured in Attach, below) and the only place that knows how to marshal
/// back to the UI thread via Dispatcher.CurrentDispatcher (captured from the
/// same call, which must therefore run on the Revit UI thread).
/// </summary>
public static class RibbonStatus
{
    /// <summary>
    /// Both are set only by Attach. Until then SetState returns early, and StartPulse does nothing
    /// because it has no dispatcher.
    /// </summary>
    private static PushButton? _connectButton;
    private static Dispatcher? _uiDispatcher;

    // Last applied state, retained so a theme change or pulse tick can re-render
    // without needing the state, email and project again.
    private static RibbonState _lastState;
    /// <summary>
    /// Written only inside Apply, which runs on the UI thread. A theme change or pulse tick
    /// therefore redraws the state last actually shown, not one still queued.
    /// </summary>
    private static string? _lastEmail;
    private static string? _lastProject;
    // Why the socket is (or last was) disconnected — disambiguates a specific
    // "Connect" prompt (e.g. SignInRequired) from a plain one. Written from
    // whichever thread calls SetDisconnectCause, hence `volatile`.
    private static volatile DisconnectCause _disconnectCause = DisconnectCause.None;
    // UI-only hint from `connected`, not authority.
    // Stored as UTC ticks (0 = unknown), written and read via Interlocked so the
    // 64-bit value is never torn.
    private static long _tokenExpiresAtTicks;

    // Update-available badge and pulse animation state.
    // _updateAvailable: whether an update is offered.
    // _updateSeverity: Mandatory or Optional, which decides the tooltip wording.
    // _latestUpdateVersion: the newest release's version string.
    private static bool _updateAvailable = false;
    /// <summary>
    /// A null severity with available set still draws the badge, but Apply adds no tooltip line
    /// because it requires a severity.
    /// </summary>
    private static UpdateSeverity? _updateSeverity = null;
    private static string? _latestUpdateVersion = null;
    // DispatcherTimer for the update badge pulse. Starts when an update is reported
    // and stops when it no longer is. Ticks on the UI thread (DispatcherPriority.Background)
    // and re-renders the connect button's images.
    private static DispatcherTimer? _pulseTimer;
    // Current pulse phase in radians, advanced on each tick by 0.18.
    private static double _pulsePhase = 0.0;

    /// <summary>
    /// Must run on the Revit UI thread. Dispatcher.CurrentDispatcher returns the calling thread's
    /// dispatcher and creates one if there is none. On a background thread with no message loop,
    /// anything later queued with BeginInvoke would never run.
    /// </summary>
    public static void Attach(PushButton connect)
    {
        _connectButton = connect;
        _uiDispatcher = Dispatcher.CurrentDispatcher;
    }

    /// <summary>
    /// Application.ThemeChanged handler hook: re-renders with the last-known state.
    /// </summary>
    public static void RefreshIconsForTheme() => SetState(_lastState, _lastEmail, _lastProject);

    /// <summary>
    /// Updates the update-available badge and pulse timer. severity drives the
    /// tooltip wording.
    /// </summary>
    public static void SetUpdateAvailable(bool available, UpdateSeverity? severity, string? latestVersion)
    {
        // The fields are written before the pulse starts and before SetState runs, so the next
        // render already sees the new values.
        _updateAvailable = available;
        _updateSeverity = severity;
        _latestUpdateVersion = latestVersion;

        if (available)
            StartPulse();
        else
            StopPulse();

        // Re-renders with the stored state so the update line and badge appear or vanish now, not
        // at the next connection change.
        SetState(_lastState, _lastEmail, _lastProject);
    }

    /// <summary>
    /// Starts the update-badge pulse timer on the UI thread if not already running.
    /// The timer fires every 100ms and re-renders the badge, whose opacity follows a
    /// sine wave between 0.35 and 1.0 (see <see cref="WithDot"/>). A null guard
    /// prevents duplicate timers if SetUpdateAvailable(true) is called repeatedly.
    /// </summary>
    private static void StartPulse()
    {
        var dispatcher = _uiDispatcher;
        if (dispatcher is null) return;
        if (dispatcher.CheckAccess())
            StartPulseOnUiThread(dispatcher);
        else
            dispatcher.BeginInvoke(() => StartPulseOnUiThread(dispatcher));
    }

    private static void StartPulseOnUiThread(Dispatcher dispatcher)
    {
        // Only the UI thread touches _pulseTimer, so this check and the assignment below cannot
        // race. Repeated SetUpdateAvailable(true) calls keep a single timer.
        if (_pulseTimer is not null) return;
        // Background priority queues ticks behind input and layout work on the Revit UI thread.
        _pulseTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(100),
        };
        _pulseTimer.Tick += (_, _) =>
        {
            // At 0.18 radians every 100 ms, one full breath takes 2π / 0.18 ≈ 35 ticks, about 3.5
            // s.
            _pulsePhase += 0.18;
            RenderConnectImages();
        };
        _pulseTimer.Start();
    }

    /// <summary>
    /// Stops and clears the update-badge pulse timer (on the UI thread), so no
    /// orphaned timer keeps triggering renders.
    /// </summary>
    private static void StopPulse()
    {
        void End()
        {
            _pulseTimer?.Stop();
            _pulseTimer = null;
            // Resetting the phase makes the next pulse start at the mid opacity. Phase 0 gives
            // 0.35 + 0.65 × 0.5 = 0.675, which is alpha 172.
            _pulsePhase = 0.0;
        }
        var dispatcher = _uiDispatcher;
        // With no dispatcher, Attach never ran and no timer can exist, so clearing the fields
        // inline is enough.
        if (dispatcher is null || dispatcher.CheckAccess())
            End();
        else
            dispatcher.BeginInvoke(End);
    }

    /// <summary>
    /// Re-renders the connect button's images from the base icon and the last state,
    /// without re-deriving the state from SetState's parameters. A no-op before
    /// there's a base icon.
    /// </summary>
    private static void RenderConnectImages()
    {
        var btn = _connectButton;
        if (btn is null) return;

        // Each size is drawn only if its base icon exists. A missing 32 px base still lets the 16
        // px image update, and the reverse also holds.
        var base32 = IconLibrary.GetConnectBase(32);
        if (base32 is not null) btn.LargeImage = WithDot(base32, _lastState, 32);
        var base16 = IconLibrary.GetConnectBase(16);
        if (base16 is not null) btn.Image = WithDot(base16, _lastState, 16);
    }

    /// <summary>
    /// Records why the wire connection just dropped, then renders
    /// <see cref="RibbonState.Disconnected"/> with this cause, so the label and
    /// tooltip can explain it instead of showing a generic "connect" prompt.
    /// </summary>
    internal static void SetDisconnectCause(DisconnectCause cause)
    {
        // The cause is stored before SetState because Apply reads it when it runs. SetState clears
        // a cause only for states other than Disconnected. The email and project are dropped with
        // the connection.
        _disconnectCause = cause;
        SetState(RibbonState.Disconnected, userEmail: null, projectName: null);
    }

    /// <summary>
    /// Records the current token's declared expiry (from the server's `connected`
    /// event). Purely a UI-facing input for the expiry note in the tooltip.
    /// </summary>
    internal static void SetTokenExpiry(DateTime? expiresAt) =>
        Interlocked.Exchange(ref _tokenExpiresAtTicks,
            expiresAt is { } d
                ? DateTime.SpecifyKind(d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d, DateTimeKind.Utc).Ticks
                : 0L);

    private static DateTime? TokenExpiresAtUtc()
    {
        // Pairs with Interlocked.Exchange in SetTokenExpiry, so the 64-bit tick count is read
        // whole.
        long ticks = Interlocked.Read(ref _tokenExpiresAtTicks);
        // Zero ticks stands for "no expiry known", so DateTime.MinValue can never be reported as
        // an expiry.
        return ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc);
    }

    /// <summary>
    /// Updates the Connect ribbon button to reflect state. Safe to call from
    /// any thread — marshals to the UI thread if needed.
    /// </summary>
    public static void SetState(RibbonState state, string? userEmail = null, string? projectName = null)
    {
        // Any non-Disconnected state supersedes a recorded failure — clear it
        // here so a later plain reconnect doesn't inherit a stale cause.
        if (state is not RibbonState.Disconnected)
            _disconnectCause = DisconnectCause.None;

        // Calls made before Attach change nothing shown and store nothing in the _last* fields.
        // The cause clearing above still takes effect.
        var connect = _connectButton;
        if (connect is null) return;

        var dispatcher = _uiDispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            Apply();
        }
        else
        {
            // BeginInvoke does not wait, so the WebSocket loop never blocks on the UI thread.
            // Queued calls apply in the order they were made.
            dispatcher.BeginInvoke(Apply);
        }

        void Apply()
        {
            try
            {
                _lastState = state;
                _lastEmail = userEmail;
                _lastProject = projectName;

                // The cause is read when Apply runs, not when SetState was called. A queued Apply
                // uses whatever cause is current by then.
                var cause = _disconnectCause;
                connect.ItemText = RibbonStatusText.Label(state, cause);
                var tooltip = RibbonStatusText.ToolTip(state, userEmail, cause);
                if (state is not RibbonState.Disconnected
                    && TokenExpiryNotice.Line(TokenExpiresAtUtc(), DateTime.UtcNow) is { } expiryLine)
                {
                    // The unknown-state tooltip is string.Empty. In that case the expiry line
                    // stands alone instead of starting with a blank line.
                    tooltip = string.IsNullOrEmpty(tooltip) ? expiryLine : $"{tooltip}\n{expiryLine}";
                }
                // Update notification: one line appended to the tooltip; the badge
                // itself is drawn by RenderConnectImages below.
                if (_updateAvailable)
                {
                    var severity = _updateSeverity;
                    if (severity is { } sev)
                    {
                        var updateTooltip = RibbonStatusText.UpdateTooltip(sev, _latestUpdateVersion);
                        if (!string.IsNullOrEmpty(updateTooltip))
                            tooltip = string.IsNullOrEmpty(tooltip) ? updateTooltip : $"{tooltip}\n{updateTooltip}";
                    }
                }
                connect.ToolTip = tooltip;

                // Images are drawn last because RenderConnectImages reads _lastState, which was
                // set a few lines above.
                RenderConnectImages();
            }
            catch (Exception ex)
            {
                // Not load-bearing — the wire and reconnect logic don't depend on
                // what's drawn, so a failure is traced to plugin.log rather than thrown.
                Trace.TraceWarning($"[RibbonStatus] SetState failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Draws a coloured dot in the bottom-right corner of the base icon, chosen by
    /// state: red when disconnected, green when connected, grey otherwise. A white
    /// hairline ring keeps the dot legible over the icon. When an update is
    /// available, a pulsing blue dot is added in the top-right corner, so status
    /// and update show independently.
    /// </summary>
    private static System.Windows.Media.ImageSource WithDot(
        System.Windows.Media.ImageSource baseIcon, RibbonState state, int logicalSize)
    {
        // Any RibbonState other than these three falls back to grey.
        var dot = state switch
        {
            RibbonState.Disconnected => Colors.IndianRed,
            RibbonState.ConnectedUnpaired => Colors.MediumSeaGreen,
            RibbonState.ConnectedPaired => Colors.MediumSeaGreen,
            _ => Colors.Gray,
        };

        // Render at the base bitmap's own DPI so the result keeps its physical
        // resolution instead of being stretched on a high-DPI monitor.
        var baseSource = baseIcon as System.Windows.Media.Imaging.BitmapSource;
        // A 144 DPI base at logical size 32 gives scale 1.5, so a 48 px bitmap is rendered at 144
        // DPI. It still occupies 32 device-independent units on screen.
        var scale = baseSource is not null ? baseSource.DpiX / 96d : 1d;
        var physicalSize = (int)Math.Round(logicalSize * scale);

        // The status dot is 10 units on the 32 icon and 6 on the 16 icon.
        var dotSize = logicalSize >= 32 ? 10 : 6;
        var drawing = new System.Windows.Media.DrawingVisual();
        using (var dc = drawing.RenderOpen())
        {
            dc.DrawImage(baseIcon, new System.Windows.Rect(0, 0, logicalSize, logicalSize));
            var fill = new System.Windows.Media.SolidColorBrush(dot);
            // Frozen brushes and pens are immutable. The finished bitmap is frozen the same way
            // below.
            fill.Freeze();
            var ring = new System.Windows.Media.Pen(
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White), 1.2)
                { LineJoin = System.Windows.Media.PenLineJoin.Round };
            ring.Freeze();
            var r = dotSize / 2d;
            // The centre is inset r + 1 from the bottom-right corner. On the 32 icon, r = 5 puts
            // the centre at (26, 26) and the right edge at 31, plus 0.6 of the ring half-width, so
            // the dot stays within the icon.
            dc.DrawEllipse(fill, ring, new System.Windows.Point(logicalSize - r - 1, logicalSize - r - 1), r, r);

            // Update-available indicator: a second dot in the top-right corner whose
            // opacity breathes between 0.35 and 1.0 with the pulse phase.
            if (_updateAvailable)
            {
                // The opacity runs from 0.35 to 1.0 as sin goes from -1 to 1. Sin = 1 gives alpha
                // 255, and sin = -1 gives 0.35 × 255 = 89.
                var alpha = (byte)(255d * (0.35 + 0.65 * (0.5 + 0.5 * Math.Sin(_pulsePhase))));
                var updateDotFill = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(alpha, 70, 130, 180));
                updateDotFill.Freeze();
                var updateRing = new System.Windows.Media.Pen(
                    new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, 255, 255, 255)), 1.2)
                    { LineJoin = System.Windows.Media.PenLineJoin.Round };
                updateRing.Freeze();
                // Same radius and inset as the status dot, mirrored to the top edge at y = r + 1.
                dc.DrawEllipse(updateDotFill, updateRing, new System.Windows.Point(logicalSize - r - 1, r + 1), r, r);
            }
        }

        // Pbgra32 keeps the transparent corners of the icon. A DPI of 96 × scale maps the physical
        // bitmap back to logicalSize units.
        var target = new System.Windows.Media.Imaging.RenderTargetBitmap(
            physicalSize, physicalSize, 96 * scale, 96 * scale,
            System.Windows.Media.PixelFormats.Pbgra32);
        target.Render(drawing);
        target.Freeze();
        return target;
    }
}
