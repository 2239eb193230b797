using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace Dralelor.RevitPlugin.UI;

/// <summary>
/// Owner-parented replacement for TaskDialog: a modal WPF window with an
/// explicit Revit owner (SetRevitOwner).
/// </summary>
public partial class MessageDialog : BrandedWindow
{
    /// <summary>
    /// Only Confirm_Click sets this. The header close button and Esc (IsCancel) leave it false.
    /// </summary>
    private bool _confirmed;

    private MessageDialog() => InitializeComponent();

    /// <summary>Info with a single action. Never throws.</summary>
    public static void Info(nint owner, string instruction, string? body = null,
        string? detail = null, string closeText = "Close", string header = "Axolotl BIM")
    {
        // A null cancelText keeps the cancel button collapsed, so the close button is the only
        // action.
        Show(owner, header, instruction, body, detail, closeText, cancelText: null);
    }

    /// <summary>
    /// Confirmation. Returns true only on an explicit confirm; cancel,
    /// close, or any failure returns false.
    /// </summary>
    public static bool Confirm(nint owner, string instruction, string? body = null,
        string confirmText = "Continue", string cancelText = "Cancel", string header = "Axolotl BIM")
    {
        return Show(owner, header, instruction, body, null, confirmText, cancelText);
    }

    /// <summary>
    /// Destructive-action confirmation (delete, done, overwrite). Returns
    /// true only on an explicit confirm; cancel, close, or any failure
    /// returns false.
    /// </summary>
    public static bool ConfirmDestructive(nint owner, string instruction, string? body = null,
        string confirmText = "Yes", string cancelText = "Cancel", string header = "Axolotl BIM")
    {
        // Differs from Confirm only in the default button texts.
        return Show(owner, header, instruction, body, null, confirmText, cancelText);
    }

    private static bool Show(nint owner, string header, string instruction, string? body, string? detail,
        string confirmText, string? cancelText)
    {
        try
        {
            var dialog = new MessageDialog();
            dialog.HeaderLabel.Text = header;
            dialog.InstructionLabel.Text = instruction;

            // A body or detail that is empty or whitespace keeps its control collapsed.
            if (!string.IsNullOrWhiteSpace(body))
            {
                dialog.BodyLabel.Text = body;
                dialog.BodyLabel.Visibility = Visibility.Visible;
            }

            if (!string.IsNullOrWhiteSpace(detail))
            {
                dialog.DetailBox.Text = detail;
                dialog.DetailBox.Visibility = Visibility.Visible;
            }

            dialog.ConfirmBtn.Content = confirmText;
            if (cancelText != null)
            {
                dialog.CancelBtn.Content = cancelText;
                dialog.CancelBtn.Visibility = Visibility.Visible;
            }

            // The owner is set before ShowDialog so the dialog is modal to the Revit window and
            // CenterOwner centres it there.
            dialog.SetRevitOwner(owner);
            dialog.ShowDialog();
            return dialog._confirmed;
        }
        catch (Exception ex)
        {
            // Any failure, including a bad owner handle, returns false, so a caller treats it as a
            // cancel.
            Trace.TraceError($"[UI] MessageDialog failed ({instruction}): {ex.Message}");
            return false;
        }
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        _confirmed = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _confirmed = false;
        Close();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => HeaderDrag(sender, e);
}
