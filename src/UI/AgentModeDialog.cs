using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Dralelor.RevitPlugin.LocalPipe;

namespace Dralelor.RevitPlugin.UI;

/// <summary>
/// The agent-mode decision surface: an instruction, an optional body, one button per option and a cancel/close
/// button. The static Prompt API shows it modally and reports the chosen option id.
/// </summary>
public partial class AgentModeDialog : Window
{
    /// <summary>
    /// Null after Cancel, the ✕ button, Esc or timeout; otherwise the Id of the chosen option. It
    /// is assigned before Close so the caller reads it once ShowDialog returns.
    /// </summary>
    public string SelectedId { get; private set; }
    public string Instruction { get; }
    public string Body { get; }
    public IReadOnlyList<AgentModeOption> Options { get; }
    public string CancelButtonText { get; }
    public ImageSource? Logo { get; }

    public Visibility BodyVisibility => !string.IsNullOrWhiteSpace(Body) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility OptionsVisibility => Options.Count <= 0 ? Visibility.Collapsed : Visibility.Visible;
    public Visibility LogoVisibility => Logo is not null ? Visibility.Visible : Visibility.Collapsed;

    // With options the neutral cancel button shows; without options (informational) the primary Close button shows.
    public Visibility NeutralButtonVisibility => Options.Count <= 0 ? Visibility.Collapsed : Visibility.Visible;
    public Visibility PrimaryButtonVisibility => Options.Count <= 0 ? Visibility.Visible : Visibility.Collapsed;

    private AgentModeDialog(string instruction, string body, IReadOnlyList<AgentModeOption> options,
        string cancelButtonText, DialogPurpose purpose)
    {
        Instruction = instruction;
        Body = body;
        Options = options;
        CancelButtonText = cancelButtonText;
        Logo = TryLoadBrandLogo();
        // The properties have no change notification, so they must be assigned before DataContext
        // is set. The bindings read them only once.
        InitializeComponent();
        DataContext = this;
        // UI automation finds the dialog by this id, so the strings in DialogPurpose act as stable
        // lookup keys.
        AutomationProperties.SetAutomationId(this, purpose.AutomationId);
        Title = purpose.WindowTitle;
        Loaded += OnLoaded;
    }

    // Focus the first option button once the item containers exist.
    private void OnLoaded(object sender, RoutedEventArgs e) =>
        Dispatcher.BeginInvoke(new Action(() => FindDescendant<Button>(OptionsList)?.Focus()), DispatcherPriority.Input);

    /// <summary>The first <typeparamref name="T"/> below <paramref name="root"/> in the visual tree, depth first; null when none.</summary>
    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is T found)
            {
                return found;
            }

            if (FindDescendant<T>(child) is { } deeper)
            {
                return deeper;
            }
        }

        return null;
    }

    // Enter runs the focused option button; everything else keeps the default handling.
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Only buttons whose DataContext is an option qualify. The ✕ button is not focusable, and
        // in an informational dialog Enter falls through to the IsDefault Close button.
        if (e.Key == Key.Enter &&
            Keyboard.FocusedElement is FrameworkElement focused &&
            focused.DataContext is AgentModeOption option)
        {
            SelectedId = option.Id;
            // Handled in the preview phase so the key press goes no further once the option is
            // taken.
            e.Handled = true;
            Close();
            return;
        }

        base.OnPreviewKeyDown(e);
    }

    /// <summary>Prompt(..) that also reports how the dialog ended.</summary>
    /// <param name="purpose">When non-null, stamps the dialog's AutomationId and window title from
    /// <see cref="DialogPurpose"/>; <see langword="null"/> uses <see cref="DialogPurpose.ModePicker"/>.</param>
    internal static (string Selected, PromptEnding Ending) PromptWithEnding(nint owner, string instruction, string body,
        IReadOnlyList<AgentModeOption> options, string cancelButtonText, TimeSpan? autoCancelAfter = null,
        DialogPurpose? purpose = null)
    {
        var dlg = new AgentModeDialog(instruction, body, options, cancelButtonText, purpose ?? DialogPurpose.ModePicker);

        if (owner != IntPtr.Zero)
        {
            new WindowInteropHelper(dlg).Owner = owner;
        }

        var timedOut = false;
        DispatcherTimer? timer = null;
        // A null, zero or negative timeout starts no watchdog, and the dialog then waits for the
        // user indefinitely.
        if (autoCancelAfter is { } ttl && ttl > TimeSpan.Zero)
        {
            timer = new DispatcherTimer { Interval = ttl };
            timer.Tick += (_, _) =>
            {
                // Stopped first so the tick acts only once, even if Close lets the nested loop run
                // another tick.
                timer.Stop();
                Trace.TraceWarning($"[Dralelor.UI] '{instruction}' was not answered within " +
                    $"{ttl.TotalSeconds:F0}s — auto-cancelled so the Revit API thread is released.");
                // Read after ShowDialog returns; this flag alone separates a timeout from a user
                // cancel.
                timedOut = true;
                dlg.SelectedId = null;
                dlg.Close();
            };
            timer.Start();
        }

        try
        {
            // ShowDialog runs a nested dispatcher loop on this thread, and the watchdog's ticks
            // are processed inside it.
            dlg.ShowDialog();
        }
        finally
        {
            // Stops the watchdog however the dialog ended, including an exception, so no later
            // tick closes a window that is already closed.
            timer?.Stop();
        }

        return (dlg.SelectedId, EndingOf(timedOut, dlg.SelectedId));
    }

    /// <summary>How a <see cref="PromptWithEnding"/> ended: an option chosen, cancelled by the user, or closed by the
    /// auto-cancel watchdog.</summary>
    internal enum PromptEnding { Chosen, Cancelled, TimedOut }

    /// <summary>
    /// A timeout takes precedence: (true, "x") gives TimedOut, (false, null) gives Cancelled and
    /// (false, "x") gives Chosen.
    /// </summary>
    internal static PromptEnding EndingOf(bool timedOut, string selectedId) =>
        timedOut ? PromptEnding.TimedOut : selectedId is null ? PromptEnding.Cancelled : PromptEnding.Chosen;

    /// <summary>
    /// Shows the decision surface over the Revit main window and returns the chosen option id, or null when the user closes
    /// it without choosing (cancel). Must run on the Revit thread. When <paramref name="autoCancelAfter"/> is set, a
    /// dispatcher watchdog closes the window after that long unanswered and treats it as cancel, so a prompt that appears
    /// with nobody at the console releases its Revit API thread instead of holding it forever.
    /// </summary>
    internal static string Prompt(nint owner, string instruction, string body, IReadOnlyList<AgentModeOption> options,
        string cancelButtonText, TimeSpan? autoCancelAfter = null, DialogPurpose? purpose = null) =>
        PromptWithEnding(owner, instruction, body, options, cancelButtonText, autoCancelAfter, purpose).Selected;

    /// <summary>Informational modal (no choice). Closes on Close/Esc/Enter.</summary>
    internal static void ShowMessage(nint owner, string instruction, string body, string closeButtonText = "Close") =>
        Prompt(owner, instruction, body, Array.Empty<AgentModeOption>(), closeButtonText, null, null);

    private void Option_Click(object sender, RoutedEventArgs e)
    {
        // The item template gives each option button its AgentModeOption as DataContext.
        if (sender is FrameworkElement { DataContext: AgentModeOption option })
        {
            SelectedId = option.Id;
            Close();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Shared by ✕, the neutral cancel button and the primary Close button, and each of them
        // reports Cancelled.
        SelectedId = null;
        Close();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // With WindowStyle None there is no title bar, so the header drags the window.
                // DragMove throws InvalidOperationException if the button is already released, and
                // that is ignored.
                DragMove();
            }
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>Loads the 32px logo next to the assembly; null when it is missing, so the dialog shows without it.</summary>
    private static ImageSource? TryLoadBrandLogo()
    {
        try
        {
            string? dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Location is empty for an assembly loaded from bytes, which yields no directory.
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
            // OnLoad reads the whole file during EndInit, so the file is not held open. Freeze
            // then allows use from any thread.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("[AgentMode] Brand logo load failed (dialog shows without it): " + ex.Message);
            return null;
        }
    }

    /// <summary>Stable automation id and window title of a prompt.</summary>
    internal sealed record DialogPurpose(string AutomationId, string WindowTitle)
    {
        internal static readonly DialogPurpose ModePicker = new("Dralelor.AgentModePicker", "Axolotl BIM — Agent Mode");
        internal static readonly DialogPurpose ConfirmWrite = new("Dralelor.ConfirmWrite", "Axolotl BIM — Agent Mode: Confirm write");
    }
}

/// <summary>Shared presentation reads of the current write mode for the ribbon's Agent Mode button: the dot colour,
/// pulse-versus-steady behaviour, and the resting label and tool-tip sentence. Pure, Revit-free.</summary>
internal static class AgentModeIndicator
{
    /// <summary>
    /// Parsed by ColorConverter in WithDot; an unparsable value draws a grey dot.
    /// </summary>
    internal const string DotReadOnly = "#9A9A9A";
    internal const string DotConfirm = "#DAA520";
    internal const string DotAutonomous = "#3CB371";
    internal const string DotOff = "#B0413E";

    /// <summary>
    /// ReadOnly and any value not listed share the default arm, so a new WriteMode shows as
    /// read-only until it is added here.
    /// </summary>
    internal static string DotHex(WriteMode mode) => mode switch
    {
        WriteMode.Autonomous => DotAutonomous,
        WriteMode.Confirm    => DotConfirm,
        WriteMode.Off        => DotOff,
        _                    => DotReadOnly,
    };

    /// <summary>Continuous motion only where "on, continuously" must read at a glance.</summary>
    internal static bool Pulses(WriteMode mode) => mode == WriteMode.Autonomous;

    /// <summary>Resting label beside the ribbon's Agent icon.</summary>
    internal static string Word(WriteMode mode) => mode switch
    {
        WriteMode.Autonomous => "Autonomous",
        WriteMode.Confirm    => "Confirm",
        WriteMode.Off        => "Off",
        _                    => "Read-only",
    };

    /// <summary>Never a bare noun phrase: the resting control must self-evidently read as a mode dropdown.</summary>
    internal static string ToolTip(WriteMode mode) => mode switch
    {
        WriteMode.Autonomous => "Autonomous — agent writes apply automatically within safe limits (over-limit writes still ask). Click to change.",
        WriteMode.Confirm    => "Confirm — every agent write asks you to approve it first. Click to change.",
        WriteMode.Off        => "Off — agents can neither read nor change this model. Click to change.",
        _                    => "Read-only — the agent can read this model but cannot change it. Click to change.",
    };
}

/// <summary>Keeps the ribbon's Agent Mode button in sync with the persisted write mode: its icon carries a corner dot
/// coloured by the current mode (pulsing while autonomous), and its tool-tip describes the mode. Image and WPF work run
/// on the UI dispatcher.</summary>
public static class AgentModeStatus
{
    private const string CommandKey = "AgentMode";
    private static Autodesk.Revit.UI.PushButton? _button;
    private static Dispatcher? _uiDispatcher;
    private static DispatcherTimer? _pulseTimer;
    private static double _pulsePhase;
    private static WriteMode _lastMode = WriteMode.ReadOnly;
    /// <summary>
    /// -1 means nothing has been rendered yet. No byte equals it, so the first tick after a reset
    /// always renders.
    /// </summary>
    private static int _lastRenderedAlpha = -1;

    /// <summary>Binds the refresher to the button at start-up (after the ribbon item and its icons exist).</summary>
    public static void Attach(Autodesk.Revit.UI.PushButton agentMode)
    {
        _button = agentMode;
        // Captures the calling thread's dispatcher, so Attach must run on the UI thread that owns
        // the ribbon.
        _uiDispatcher = Dispatcher.CurrentDispatcher;
    }

    /// <summary>Re-renders the icons after a live Light/Dark switch.</summary>
    public static void RefreshIconsForTheme()
    {
        SetMode(_lastMode);
    }

    /// <summary>Reads the persisted write mode and re-renders the button's dot and tool-tip.</summary>
    public static void SetMode(WriteMode mode)
    {
        Autodesk.Revit.UI.PushButton? button = _button;
        if (button is null)
        {
            return;
        }

        void Apply()
        {
            try
            {
                WriteMode current = WriteGate.Current();
                // Stored before the pulse toggle and RenderImages, because both read _lastMode.
                _lastMode = current;
                if (AgentModeIndicator.Pulses(current))
                {
                    StartPulse();
                }
                else
                {
                    StopPulse();
                }

                button.ToolTip = AgentModeIndicator.ToolTip(current);
                // Runs after Start/StopPulse so that a stop's phase reset shows as a steady, fully
                // opaque dot.
                RenderImages();
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("[AgentModeStatus] SetMode failed: " + ex.Message);
            }
        }

        Dispatcher? dispatcher = _uiDispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            Apply();
            return;
        }

        dispatcher.BeginInvoke(new Action(Apply));
    }

    private static void RenderImages()
    {
        Autodesk.Revit.UI.PushButton? button = _button;
        if (button is null)
        {
            return;
        }

        string hex = AgentModeIndicator.DotHex(_lastMode);
        double alpha = PulseAlpha();
        // Recorded so that pulse ticks can skip a render when the alpha byte has not changed.
        _lastRenderedAlpha = AlphaByte(alpha);

        ImageSource? large = IconLibrary.Get(CommandKey, 32);
        // If an icon size cannot be resolved, that image keeps whatever it showed before.
        if (large is not null)
        {
            button.LargeImage = WithDot(large, hex, alpha, 32);
        }

        ImageSource? small = IconLibrary.Get(CommandKey, 16);
        if (small is not null)
        {
            button.Image = WithDot(small, hex, alpha, 16);
        }
    }

    private static double PulseAlpha()
    {
        if (!AgentModeIndicator.Pulses(_lastMode))
        {
            return 1d;
        }

        // The alpha stays within 0.5–1: a sine of −1, 0 and 1 gives 0.5, 0.75 and 1.0, that is
        // bytes 128, 191 and 255.
        return 0.5 + 0.5 * (0.5 + 0.5 * Math.Sin(_pulsePhase));
    }

    /// <summary>
    /// The clamp keeps the byte cast in range. Example: 0.75 gives 191.25, which rounds to 191.
    /// </summary>
    private static byte AlphaByte(double alpha) => (byte)Math.Round(255d * Math.Clamp(alpha, 0d, 1d));

    private static byte PulseAlphaByte() => AlphaByte(PulseAlpha());

    private static void StartPulse()
    {
        Dispatcher? dispatcher = _uiDispatcher;
        if (dispatcher is null)
        {
            return;
        }

        void Begin()
        {
            // Repeated SetMode calls while autonomous keep the one running timer instead of
            // stacking more.
            if (_pulseTimer is not null)
            {
                return;
            }

            // Background priority lets input and layout run ahead of pulse frames.
            _pulseTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(150),
            };
            _pulseTimer.Tick += (_, _) =>
            {
                // 0.27 rad every 150 ms gives one full cycle in about 23 ticks, roughly 3.5 s.
                _pulsePhase += 0.27;
                // Only re-render when the visible alpha actually changes.
                if (PulseAlphaByte() == _lastRenderedAlpha)
                {
                    return;
                }

                RenderImages();
            };
            _pulseTimer.Start();
        }

        if (dispatcher.CheckAccess())
        {
            Begin();
            return;
        }

        dispatcher.BeginInvoke(new Action(Begin));
    }

    private static void StopPulse()
    {
        void End()
        {
            _pulseTimer?.Stop();
            _pulseTimer = null;
            _pulsePhase = 0d;
            // Resets the state so that the next StartPulse begins at phase 0 and renders at once.
            _lastRenderedAlpha = -1;
        }

        Dispatcher? dispatcher = _uiDispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            End();
            return;
        }

        dispatcher.BeginInvoke(new Action(End));
    }

    /// <summary>Draws the base icon with a coloured dot in its bottom-right corner, at the icon's own DPI.</summary>
    private static ImageSource WithDot(ImageSource baseIcon, string hex, double alpha, int logicalSize)
    {
        Color color;
        try
        {
            color = (Color)ColorConverter.ConvertFromString(hex);
        }
        catch
        {
            color = Colors.Gray;
        }

        byte alphaByte = AlphaByte(alpha);
        // Sources that are not bitmaps are treated as 96 DPI. A 144-DPI icon gives a scale of 1.5,
        // so 32 becomes 48 px.
        double scale = baseIcon is BitmapSource bitmap ? bitmap.DpiX / 96d : 1d;
        int pixelSize = (int)Math.Round(logicalSize * scale);
        // The dot is 10 wide on the 32-px icon and 6 wide on the 16-px one.
        double dotSize = logicalSize >= 32 ? 10 : 6;

        var visual = new DrawingVisual();
        using (DrawingContext context = visual.RenderOpen())
        {
            // Drawing is done in logical units, and the target's DPI of 96 × scale maps them onto
            // the pixel grid.
            context.DrawImage(baseIcon, new Rect(0d, 0d, logicalSize, logicalSize));
            var fill = new SolidColorBrush(Color.FromArgb(alphaByte, color.R, color.G, color.B));
            fill.Freeze();
            // The white outline fades with the fill, so the dot reads as one shape at every pulse
            // step.
            var outline = new Pen(new SolidColorBrush(Color.FromArgb(alphaByte, 255, 255, 255)), 1.2)
            {
                LineJoin = PenLineJoin.Round,
            };
            outline.Freeze();
            double radius = dotSize / 2d;
            // Inset by 1 so the outline stays inside the icon. On 32 px the centre is at 26 with
            // radius 5, so the outer edge is at 31.6.
            context.DrawEllipse(fill, outline, new Point(logicalSize - radius - 1d, logicalSize - radius - 1d), radius, radius);
        }

        var target = new RenderTargetBitmap(pixelSize, pixelSize, 96d * scale, 96d * scale, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }
}
