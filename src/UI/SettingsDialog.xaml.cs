using System;
using System.Windows;

namespace Dralelor.RevitPlugin.UI;

public partial class SettingsDialog : BrandedWindow
{
    // The supervision choices, in plain words: the approval and budget
    // decisions are human, and this is where a human makes them.
    // Captions, not hover text: the choice has to be readable where it is
    // made, and a tooltip over a background window is not reliably visible.
    internal const string BudgetsCaption = "How much an armed agent may do without asking, on this computer.";
    internal const string WallHoldsCaption = "How strongly each kind of wall side holds its face, saved in this project.";
    internal const string RoleCaption = "What an agent may change for you on this project, saved in this project.";
    internal const string DatumCaption =
        "Off: an agent that edits a grid or level always asks you first. On: a session you have set to "
        + "Autonomous may change them without asking, and each such change is marked in the audit record. "
        + "Moving a datum moves everything built on it.";

    private readonly Action _openBudgets;
    private readonly Action? _openWallHolds;
    private readonly Action? _openRole;

    /// <summary>
    /// A null action marks that feature as unavailable: its button is disabled and the paired
    /// reason is shown in place of the caption.
    /// </summary>
    internal SettingsDialog(Action openBudgets, Action? openWallHolds, string? wallHoldsUnavailable,
        Action? openRole, string? roleUnavailable)
    {
        InitializeComponent();
        _openBudgets = openBudgets;
        _openWallHolds = openWallHolds;
        _openRole = openRole;
        BudgetsText.Text = BudgetsCaption;
        WallHoldsText.Text = openWallHolds is not null
            ? WallHoldsCaption
            : (wallHoldsUnavailable ?? "");
        WallHoldsButton.IsEnabled = openWallHolds is not null;
        RoleText.Text = openRole is not null ? RoleCaption : (roleUnavailable ?? "");
        RoleButton.IsEnabled = openRole is not null;

        DatumText.Text = DatumCaption;
        // The saved choice.
        DatumCheck.IsChecked = LocalPipe.DatumAutonomy.Enabled;
    }

    // A refused save re-reads and corrects the box.
    private void DatumCheck_Click(object sender, RoutedEventArgs e)
    {
        // Persist returning false means the save was refused, so the box is reset to the stored
        // value to keep it matching what is saved.
        if (!LocalPipe.DatumAutonomy.Persist(DatumCheck.IsChecked == true))
            DatumCheck.IsChecked = LocalPipe.DatumAutonomy.Enabled;
    }

    /// <summary>
    /// Budgets always has an action, so this button is never disabled.
    /// </summary>
    private void BudgetsButton_Click(object sender, RoutedEventArgs e) => _openBudgets();

    private void WallHoldsButton_Click(object sender, RoutedEventArgs e) => _openWallHolds?.Invoke();

    private void RoleButton_Click(object sender, RoutedEventArgs e) => _openRole?.Invoke();

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    // Drag only from the header grip.
    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => HeaderDrag(sender, e);
}
