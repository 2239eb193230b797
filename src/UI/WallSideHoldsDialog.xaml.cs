/*
 * Builds a dialog of wall side hold rows at run time from a WallSideHoldsForm and keeps that form
 * updated as the user changes them. The constructor creates a combo box for each overridable row
 * and plain text for each fixed row, and fills the dimension-convention list. It then calls Fill
 * to select the form's current values. Selection changes write back into the form through Set, and
 * Reset restores the form's defaults and refills. Save passes the form's settings to the supplied
 * save function and closes only if no rejection comes back. The _filling flag stops selections
 * made by code from being written back as user choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dralelor.RevitPlugin.Settings;

namespace Dralelor.RevitPlugin.UI;

/// <summary>
/// Where each kind of wall side holds, and the dimension convention those
/// values were decided under.
/// </summary>
/// <remarks>
/// Which values exist, the shipped defaults and what gets kept come from
/// <see cref="WallSideHoldsForm"/>.
/// </remarks>
public partial class WallSideHoldsDialog : BrandedWindow
{
    private readonly WallSideHoldsForm _form;
    /// <summary>
    /// Returns null when the settings were saved, or text saying why they were refused.
    /// </summary>
    private readonly Func<SideHoldSettings, string?> _save;
    /// <summary>
    /// Both dictionaries are keyed by row role and hold only overridable rows; fixed rows get no
    /// entry, so Fill, OnChoice and UpdateCaption never touch them.
    /// </summary>
    private readonly Dictionary<string, ComboBox> _choices =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, TextBlock> _captions =
        new(StringComparer.Ordinal);
    /// <summary>
    /// True only while Fill is setting selections, so the SelectionChanged handlers ignore changes
    /// the code made itself.
    /// </summary>
    private bool _filling;

    internal WallSideHoldsDialog(WallSideHoldsForm form, Func<SideHoldSettings, string?> save)
    {
        InitializeComponent();

        _form = form;
        _save = save;

        IntroText.Text =
            "How strongly each kind of wall side holds its face when the " +
            "engine resolves a wall. These are saved in this project file, so " +
            "everyone who opens it gets them. Rows you leave at the shipped " +
            "default follow the default if it changes in a later version.";

        // Both notices can apply at once; they are joined into one paragraph, and the notice area
        // stays hidden when neither applies.
        var notices = new List<string>();
        if (!form.StoredWasRead)
            notices.Add(
                "This project's saved wall side holds could not be read, so " +
                "the shipped defaults are shown. Saving replaces what was " +
                "stored.");
        if (form.DroppedRows.Count > 0)
            notices.Add(
                "Saved values the engine would refuse were ignored (" +
                string.Join(", ", form.DroppedRows.Select(WallSideHoldsForm.LabelFor)) +
                "); saving removes them.");
        if (notices.Count > 0)
        {
            NoticeText.Text = string.Join(" ", notices);
            NoticeText.Visibility = Visibility.Visible;
        }

        foreach (var row in form.Rows)
        {
            var label = new TextBlock { Text = row.Label, Margin = new Thickness(0, 10, 0, 0) };
            label.SetResourceReference(StyleProperty, "FieldLabel");
            RowsPanel.Children.Add(label);

            var caption = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            caption.SetResourceReference(StyleProperty, "CaptionText");

            // A fixed row shows its shipped hold as text with the row's reason beneath, and skips
            // the combo box and both dictionaries.
            if (!row.Overridable)
            {
                // Said in plain words, never as a disabled control that reads
                // as a bug.
                var fixedText = new TextBlock
                {
                    Text = WallSideHoldsForm.StrengthLabel(row.ShippedHold),
                    Margin = new Thickness(0, 3, 0, 0),
                };
                fixedText.SetResourceReference(StyleProperty, "BodyText");
                RowsPanel.Children.Add(fixedText);

                caption.Text = row.ReadOnlyReason;
                RowsPanel.Children.Add(caption);
                continue;
            }

            var combo = new ComboBox { Margin = new Thickness(0, 3, 0, 0) };
            combo.SetResourceReference(StyleProperty, "BrandComboBox");
            // Each item's Tag holds the raw hold value that Fill compares and OnChoice passes to
            // the form; Content is only the label shown.
            foreach (var hold in WallSideHoldsForm.Choices)
                combo.Items.Add(new ComboBoxItem { Content = WallSideHoldsForm.StrengthLabel(hold), Tag = hold });
            var role = row.Role;
            combo.SelectionChanged += (_, _) => OnChoice(role);

            RowsPanel.Children.Add(combo);
            RowsPanel.Children.Add(caption);
            _choices[row.Role] = combo;
            _captions[row.Role] = caption;
        }

        // The null Tag stands for no convention, so a form whose DimensionConvention is null
        // selects "Not set" in Fill.
        ConventionBox.Items.Add(new ComboBoxItem { Content = "Not set", Tag = (string?)null });
        foreach (var convention in WallSideHoldsForm.Conventions)
            ConventionBox.Items.Add(
                new ComboBoxItem { Content = WallSideHoldsForm.ConventionLabel(convention), Tag = convention });
        ConventionBox.SelectionChanged += (_, _) =>
        {
            if (!_filling)
                _form.DimensionConvention = ((ConventionBox.SelectedItem as ComboBoxItem)?.Tag) as string;
        };

        Fill();
    }

    private void Fill()
    {
        _filling = true;
        try
        {
            foreach (var (role, combo) in _choices)
            {
                // First throws if the form's value for a role matches no item's Tag, so every
                // value ValueFor returns must be one of WallSideHoldsForm.Choices.
                combo.SelectedItem = combo.Items.Cast<ComboBoxItem>()
                    .First(i => string.Equals((string?)i.Tag, _form.ValueFor(role), StringComparison.Ordinal));
                UpdateCaption(role);
            }

            ConventionBox.SelectedItem = ConventionBox.Items.Cast<ComboBoxItem>()
                .First(i => string.Equals(i.Tag as string, _form.DimensionConvention, StringComparison.Ordinal));
        }
        finally
        {
            _filling = false;
        }
    }

    private void OnChoice(string role)
    {
        // Skips changes made by Fill, and any selection with no string Tag, such as a cleared
        // selection.
        if (_filling ||
            (_choices[role].SelectedItem as ComboBoxItem)?.Tag is not string hold)
            return;

        // Set returns why a value was refused, or null when it was taken.
        StatusText.Text = _form.Set(role, hold) is { } rejection ? rejection : "";
        // The caption is refreshed whether or not Set accepted the value, so it shows IsOverridden
        // for the role after the attempt.
        UpdateCaption(role);
    }

    private void UpdateCaption(string role)
    {
        var row = _form.Rows.First(r => string.Equals(r.Role, role, StringComparison.Ordinal));
        _captions[role].Text = _form.IsOverridden(role)
            ? "Changed for this project. Shipped default: " +
              WallSideHoldsForm.StrengthLabel(row.ShippedHold) + "."
            : "Shipped default.";
    }

    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        // Only the form is reset, and nothing is saved until Save. Fill then brings every combo
        // box and the convention list back in line with the form.
        _form.Reset();
        Fill();
        StatusText.Text = "Shipped defaults filled in. Save to apply them to this project.";
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // The form's current values, including the convention, go to the save function as one
        // SideHoldSettings.
        var rejection = _save(_form.ToSettings());
        if (rejection != null)
        {
            // The save was refused. Say why and keep the form open so nothing
            // chosen is lost.
            StatusText.Text = rejection;
            return;
        }
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // The form may already have been changed in place, but nothing is passed to the save
        // function, so the edits are not saved.
        DialogResult = false;
        Close();
    }

    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => HeaderDrag(sender, e);
}
