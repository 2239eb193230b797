/*
 * Edits a project's role through a ProjectRoleForm. The combo box lists ProjectRoleForm.Choices
 * with their labels and starts on form.Value. Each new selection is passed to form.Set, and the
 * text it returns, or an empty string for null, is shown as status. Save passes the form's current
 * value to the save callback: a non-null return is shown and keeps the dialog open, while null
 * closes it with DialogResult true.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dralelor.RevitPlugin.UI;

/// <summary>
/// Where the project's own BIM role is set. The choice is written onto the
/// open Revit project, so it travels with the file.
/// </summary>
public partial class ProjectRoleDialog : BrandedWindow
{
    private readonly ProjectRoleForm _form;
    private readonly Func<string, string?> _save;

    internal ProjectRoleDialog(ProjectRoleForm form, Func<string, string?> save)
    {
        InitializeComponent();
        _form = form;
        _save = save;

        IntroText.Text = "Your role on this project decides what an agent may change " +
                         "for you when it works on this project's walls. It is saved " +
                         "in this project file, so everyone who opens it gets it. Not " +
                         "set means design owner, the shipped default. A single " +
                         "request can still state its own role.";

        if (!form.StoredWasRead)
        {
            NoticeText.Text = "This project's saved role could not be read, so Not " +
                              "set is shown. Until it is saved again, an agent asks " +
                              "before assuming design owner. Saving replaces what was " +
                              "stored.";
            NoticeText.Visibility = Visibility.Visible;
        }

        foreach (var choice in ProjectRoleForm.Choices)
            RoleBox.Items.Add(new ComboBoxItem
            {
                Content = ProjectRoleForm.LabelFor(choice),
                Tag = choice
            });
        // First throws when no tag matches form.Value ordinally, so the form's value must be one
        // of the choices.
        RoleBox.SelectedItem = RoleBox.Items.Cast<ComboBoxItem>()
            .First(i => string.Equals(i.Tag as string, form.Value, StringComparison.Ordinal));
        // A selection without a ComboBoxItem passes null to Set.
        RoleBox.SelectionChanged += (_, _) => StatusText.Text = _form.Set(
            (RoleBox.SelectedItem as ComboBoxItem)?.Tag as string) ?? "";
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // The callback returns either a message explaining why saving was refused or null on
        // success.
        var blocked = _save(_form.Value);
        if (blocked != null)
        {
            StatusText.Text = blocked;
            return;
        }
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => HeaderDrag(sender, e);
}
