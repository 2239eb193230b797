/*
 * Shows a modal list of options and returns the Id of the one the user clicks. Prompt fills the
 * labels and the list, then blocks in ShowDialog. The click handlers store the choice in
 * _selectedId and close the window, so Prompt reads it only after the dialog ends. Cancel, closing
 * the window another way, or any exception during setup yields null.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace Dralelor.RevitPlugin.UI
{
    public partial class ChoiceDialog : BrandedWindow
    {
        private string? _selectedId;

        private ChoiceDialog() { InitializeComponent(); }

        public static string? Prompt(IntPtr owner, string header, string instruction, string? body, IReadOnlyList<ChoiceOption> options, string closeText = "Close")
        {
            try
            {
                var dlg = new ChoiceDialog();
                dlg.HeaderLabel.Text = header;
                dlg.InstructionLabel.Text = instruction;
                // The body label is shown only for non-blank text; otherwise its visibility stays
                // as the markup sets it.
                if (!string.IsNullOrWhiteSpace(body)) { dlg.BodyLabel.Text = body; dlg.BodyLabel.Visibility = Visibility.Visible; }
                dlg.OptionsList.ItemsSource = options;
                dlg.CloseBtn.Content = closeText;
                dlg.SetRevitOwner(owner);
                dlg.ShowDialog();
                return dlg._selectedId;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("[UI] ChoiceDialog failed (" + instruction + "): " + ex.Message);
                return null;
            }
        }

        private void Option_Click(object sender, RoutedEventArgs e)
        {
            // Each option element's DataContext is its ChoiceOption from OptionsList, so the
            // clicked item identifies the choice; a sender without one leaves the dialog open.
            if (sender is FrameworkElement fe && fe.DataContext is ChoiceOption opt) { _selectedId = opt.Id; Close(); }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { _selectedId = null; Close(); }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => HeaderDrag(sender, e);
    }
}
