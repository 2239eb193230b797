/*
 * Lets the user choose one project from a list, with the first entry preselected and OK disabled
 * when the list is empty. OK stores the selection in SelectedProject and returns true only if an
 * item is selected. Cancel clears SelectedProject and returns false.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Dralelor.RevitPlugin.WebSocket;

namespace Dralelor.RevitPlugin.UI;

public partial class ProjectPickerDialog : BrandedWindow
{
    public ProjectListItem? SelectedProject { get; private set; }

    public ProjectPickerDialog(List<ProjectListItem> projects)
    {
        InitializeComponent();
        ProjectCombo.ItemsSource = projects;
        if (projects.Count > 0)
            ProjectCombo.SelectedIndex = 0;
        OkBtn.IsEnabled = projects.Count > 0;
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
        SelectedProject = ProjectCombo.SelectedItem as ProjectListItem;
        DialogResult = SelectedProject != null;
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
        SelectedProject = null;
        DialogResult = false;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => HeaderDrag(sender, e);
}
