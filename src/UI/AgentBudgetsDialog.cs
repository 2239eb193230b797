/*
 * Builds a dialog that edits the Autonomous-mode budgets, with one row per entry in
 * AgentBudgetsForm.Rows. The dialog fills the rows from the current values and revalidates every
 * row on each keystroke or switch toggle. It enables Save only while all numbers parse, and saves
 * through AutonomousBudgetStore only after a final validation. AgentBudgetsForm holds the row
 * list, captions and parsing rules as static data that needs no window. AgentModeOption is a
 * separate list item that turns its title, subtitle and flags into the visibility and automation
 * values a template binds to.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dralelor.RevitPlugin.LocalPipe;

namespace Dralelor.RevitPlugin.UI
{
    /// <summary>
    /// Budget settings for Autonomous mode. There is one number for each budget, filled with
    /// the current values, and a plain sentence under each. Budgets that can be switched off
    /// also get an "On" switch. Save writes only once every number validates. Cancel and a
    /// failed save change nothing. Changes apply from the next write.
    /// </summary>
    public partial class AgentBudgetsDialog : BrandedWindow
    {
        /// <summary>
        /// Each row adds one box here under its spec name, and Fill and Validate index this
        /// directly, so every name in Rows must be present.
        /// </summary>
        private readonly Dictionary<string, TextBox> _fields =
            new Dictionary<string, TextBox>(StringComparer.Ordinal);
        private readonly Dictionary<string, TextBlock> _captions =
            new Dictionary<string, TextBlock>(StringComparer.Ordinal);
        /// <summary>
        /// Only rows whose spec is switchable appear here, which is why Fill uses TryGetValue and
        /// why Save sends switch states for these names alone.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _switches =
            new Dictionary<string, CheckBox>(StringComparer.Ordinal);

        public AgentBudgetsDialog()
        {
            InitializeComponent();
            IntroText.Text = AgentBudgetsForm.Intro;
            foreach (AgentBudgetsForm.Row row in AgentBudgetsForm.Rows)
            {
                var label = new TextBlock { Text = row.Label, Margin = new Thickness(0, 10, 0, 0) };
                label.SetResourceReference(FrameworkElement.StyleProperty, "FieldLabel");
                CheckBox? onSwitch = null;
                if (AgentBudgetsForm.HasSwitch(row.Name))
                {
                    onSwitch = new CheckBox { Content = "On", Margin = new Thickness(0, 3, 0, 0) };
                    // Toggling reruns Validate, which reads only the text boxes, so whether Save
                    // is enabled depends on the numbers alone.
                    onSwitch.Checked += delegate { Validate(); };
                    onSwitch.Unchecked += delegate { Validate(); };
                }
                var field = new TextBox { Margin = new Thickness(0, 3, 0, 0) };
                field.SetResourceReference(FrameworkElement.StyleProperty, "CompactTextBox");
                field.TextChanged += delegate { Validate(); };
                var caption = new TextBlock
                {
                    Text = row.Caption,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0),
                };
                caption.SetResourceReference(FrameworkElement.StyleProperty, "CaptionText");
                // Panel order per row is label, optional switch, number box, caption.
                RowsPanel.Children.Add(label);
                if (onSwitch != null)
                {
                    RowsPanel.Children.Add(onSwitch);
                    _switches[row.Name] = onSwitch;
                }
                RowsPanel.Children.Add(field);
                RowsPanel.Children.Add(caption);
                _fields[row.Name] = field;
                _captions[row.Name] = caption;
            }
            // Fill runs only after every row exists, because the TextChanged handlers it triggers
            // call Validate, which indexes every field and caption.
            Fill(AutonomousBudgets.Current);
        }

        private void Fill(AutonomousBudgets.Effective budgets)
        {
            foreach (AgentBudgetsForm.Row row in AgentBudgetsForm.Rows)
            {
                // Shown with invariant grouping, so 1500 appears as "1,500", a form Parse accepts
                // through AllowThousands. Each assignment fires Validate while later boxes still
                // hold old text, so captions may flash errors until the final Validate below.
                _fields[row.Name].Text = AgentBudgetsForm.Display(budgets, row.Name);
                if (_switches.TryGetValue(row.Name, out CheckBox? onSwitch))
                    onSwitch.IsChecked = AgentBudgetsForm.DisplayEnabled(budgets, row.Name);
            }
            Validate();
        }

        // "budget form": nothing is written until every number validates.
        private Dictionary<string, long> Validate()
        {
            var parsed = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (AgentBudgetsForm.Row row in AgentBudgetsForm.Rows)
            {
                // Every row is checked on every call, so a fix in one box also refreshes the
                // captions of all the others.
                var (value, error) = AgentBudgetsForm.Parse(row.Name, _fields[row.Name].Text);
                TextBlock caption = _captions[row.Name];
                // An error replaces the explanatory sentence, and the sentence comes back once the
                // text parses.
                caption.Text = error ?? row.Caption;
                if (error == null)
                {
                    caption.SetResourceReference(TextBlock.ForegroundProperty, "GrayText");
                    parsed[row.Name] = value!.Value;
                }
                else
                {
                    caption.SetResourceReference(TextBlock.ForegroundProperty, "DangerInk");
                }
            }
            // Save is enabled only when all six rows parsed; a single bad row disables it and
            // gives the caller null.
            bool ok = parsed.Count == AgentBudgetsForm.Rows.Count;
            SaveButton.IsEnabled = ok;
            return ok ? parsed : null;
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the boxes and switches change here; nothing is stored until Save succeeds.
            Fill(AutonomousBudgets.Defaults);
            StatusText.Text = "Defaults filled in. Save to apply them.";
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Validation runs again at click time, so text changed after the last event cannot
            // slip through.
            Dictionary<string, long> values = Validate();
            if (values == null) return;
            try
            {
                // A switch whose IsChecked is null is saved as off.
                AutonomousBudgetStore.Save(values,
                    _switches.ToDictionary(kv => kv.Key, kv => kv.Value.IsChecked == true, StringComparer.Ordinal));
                // DialogResult is set to true only after the store returned without throwing.
                DialogResult = true;
                Close();
            }
            catch (IOException ioError)
            {
                // On an I/O or access failure the dialog stays open with its edits, so the user
                // can retry or cancel.
                Trace.TraceError("[AutonomousBudgets] save failed: " + ioError.Message);
                StatusText.Text = "Could not save: " + ioError.Message + ". Nothing changed.";
            }
            catch (UnauthorizedAccessException accessError)
            {
                Trace.TraceError("[AutonomousBudgets] save failed: " + accessError.Message);
                StatusText.Text = "Could not save: " + accessError.Message + ". Nothing changed.";
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel closes without calling the store, leaving the saved budgets as they were.
            DialogResult = false;
            Close();
        }

        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Dragging the header moves the window through the base window's helper.
            HeaderDrag(sender, e);
        }
    }

    /// <summary>
    /// The form's own rules, kept apart from the WPF host: the row list, the sentence under
    /// each row, which rows carry an on-switch, and how a typed number is checked.
    /// </summary>
    internal static class AgentBudgetsForm
    {
        internal const string Intro =
            "Limits for Autonomous mode on this computer. A write within every limit that is on "
            + "applies without asking. A write past a limit is refused with the reason: limit "
            + "reached; raise it here in Budget settings or switch off Autonomous. 0 refuses "
            + "every write of that kind. Changes apply from the next write.";

        /// <summary>
        /// Like every lookup here, this throws ArgumentException for a name that no spec carries.
        /// </summary>
        internal static bool HasSwitch(string name) => Spec(name).Switchable;

        /// <summary>
        /// Reads the switch state from the given budgets, so it works for both Current and
        /// Defaults.
        /// </summary>
        internal static bool DisplayEnabled(AutonomousBudgets.Effective budgets, string name)
            => budgets.ByName[name].Enabled;

        // A budget that ships off shows its suggested value instead of a default.
        private static string Shipped(string name)
            => !Spec(name).DefaultEnabled
                ? "Off by default; suggested " + N(Default(name))
                : "Default " + N(Default(name)) + ", on";

        internal static string Display(AutonomousBudgets.Effective budgets, string name)
            => budgets.ByName[name].Value.ToString("N0", CultureInfo.InvariantCulture);

        // Whole numbers only, and at least the budget's floor.
        internal static (long? value, string? error) Parse(string name, string? text)
        {
            // Null text is handled like an empty box.
            string trimmed = (text ?? "").Trim();
            if (trimmed.Length == 0)
                return (null, "Enter a whole number.");
            // Signs and commas are allowed but decimals are not: " 1,500 " gives 1500, "-3" gives
            // -3 and then meets the floor check, and "2.5" fails.
            if (!long.TryParse(trimmed,
                NumberStyles.AllowThousands | NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out long value))
                return (null, "Enter a whole number.");
            // With a floor of 10, typing 5 returns (null, "At least 10.") and typing 10 passes.
            int floor = Floor(name);
            return value >= floor ? (value, null) : (null, "At least " + N(floor) + ".");
        }

        private static string N(int value) => value.ToString("N0", CultureInfo.InvariantCulture);
        private static int Default(string name) => Spec(name).Default;
        private static int Floor(string name) => Spec(name).Floor;

        /// <summary>
        /// A linear search over AutonomousBudgets.All; the first spec with a matching name wins.
        /// </summary>
        private static AutonomousBudgets.Spec Spec(string name)
        {
            foreach (AutonomousBudgets.Spec spec in AutonomousBudgets.All)
                if (spec.Name == name) return spec;
            throw new ArgumentException($"no budget named '{name}'", nameof(name));
        }

        /// <summary>
        /// This list is built during static initialization, and the calls to Shipped, Default and
        /// Floor resolve through Spec, so a misspelled name here throws when the type is first
        /// used. Its order sets both the display order and the order in which Validate checks the
        /// rows.
        /// </summary>
        internal static readonly IReadOnlyList<Row> Rows = new[]
        {
            new Row("perWriteCeiling", "Elements per write",
                Shipped("perWriteCeiling") + ". Engine applies are never limited. A larger write is refused."),
            new Row("deletePerWriteCeiling", "Elements per delete",
                Shipped("deletePerWriteCeiling") + ", counting what the delete removes with it. "
                + "Engine applies are never limited. A larger delete is refused."),
            new Row("rateMaxWrites", "Writes per window",
                Shipped("rateMaxWrites") + ". Engine applies are never limited and do not count. "
                + "More writes than this within the window are refused."),
            new Row("rateWindowSeconds", "Window, in seconds",
                "Default " + N(Default("rateWindowSeconds")) + ", and at least "
                + N(Floor("rateWindowSeconds")) + "."),
            new Row("sessionWriteBudget", "Writes per session",
                Shipped("sessionWriteBudget") + ". Engine applies add none. "
                + "Arming Autonomous again starts a new session."),
            new Row("sessionElementBudget", "Elements per session",
                Shipped("sessionElementBudget") + ". Engine applies add none."),
        };

        /// <summary>
        /// Name keys the dialog's dictionaries and must match a spec name; Label titles the row and
        /// Caption is the sentence restored when the value is valid.
        /// </summary>
        internal sealed record Row(string Name, string Label, string Caption);
    }

    /// <summary>
    /// One entry in the agent mode list. It holds the title, an optional subtitle and a
    /// recommended marker together in one object.
    /// </summary>
    public sealed class AgentModeOption
    {
        public string Id { get; init; } = "";
        public string Title { get; init; } = "";
        public string? Subtitle { get; init; }
        public bool Recommended { get; init; }
        public bool SuppressAutomationName { get; init; }

        /// <summary>
        /// A null or empty subtitle collapses its line, so it takes no space.
        /// </summary>
        public Visibility SubtitleVisibility =>
            string.IsNullOrEmpty(Subtitle) ? Visibility.Collapsed : Visibility.Visible;

        public Visibility RecommendedVisibility =>
            Recommended ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// With Title "Manual" and Subtitle "Every write asks" the name is "Manual. Every write
        /// asks". With no subtitle it is just the title, and it is empty when suppressed.
        /// </summary>
        public string AutomationName =>
            SuppressAutomationName ? "" : string.IsNullOrEmpty(Subtitle) ? Title : $"{Title}. {Subtitle}";

        /// <summary>
        /// Suppression clears the automation id as well as the name.
        /// </summary>
        public string AutomationIdValue => SuppressAutomationName ? "" : Id;
    }
}
