using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using Dralelor.RevitPlugin.WebSocket;
using Dralelor.RevitPlugin.Update;
using Trace = System.Diagnostics.Trace;

namespace Dralelor.RevitPlugin.UI
{
    /// <summary>
    /// The plugin's About window.
    ///
    /// Shows the running version and Git commit hash (see
    /// <c>PluginVersionInfo</c>) and, when an update is known, its version
    /// and links.
    /// </summary>
    public partial class AboutDialog : BrandedWindow
    {
        public AboutDialog()
        {
            InitializeComponent();

            var info = PluginVersionInfo.Current;
            VersionRun.Text = info.Version;
            CommitHashRun.Text = info.CommitHash;

            PopulateUpdateRow();
        }

        // When an update is known, show its version and an update link;
        // otherwise the whole row stays hidden.
        private void PopulateUpdateRow()
        {
            // All three update values come from the socket client's last known state. An empty
            // latest version hides the row, links included.
            var ws = Dralelor.RevitPlugin.WebSocket.PluginWebSocketClient.Instance;
            string latest = ws.LatestUpdateVersion;
            if (string.IsNullOrWhiteSpace(latest))
                return;

            LatestVersionRun.Text = "v" + latest;
            UpdateRow.Visibility = Visibility.Visible;

            // the update link — restricted to the vetted hosts
            string url = ws.UpdateUrl;
            // The host policy is checked before TryCreate, which then supplies the absolute Uri
            // the hyperlink needs. A rejected or unparsable URL keeps the row but swaps the link
            // text.
            if (Dralelor.RevitPlugin.Update.UpdateUrlPolicy.IsUpdateUrlAllowed(url)
                && Uri.TryCreate(url, UriKind.Absolute, out Uri updateUri))
            {
                UpdateLink.NavigateUri = updateUri;
            }
            else
            {
                // the row stays, but without a usable link the hyperlink is
                // disabled
                UpdateLink.IsEnabled = false;
                UpdateLinkText.Text = "Update available";
            }

            string notes = ws.ReleaseNotesUrl;
            // Unlike the update link, release notes get no placeholder: a rejected or unparsable
            // URL adds nothing.
            if (Dralelor.RevitPlugin.Update.UpdateUrlPolicy.IsUpdateUrlAllowed(notes)
                && Uri.TryCreate(notes, UriKind.Absolute, out Uri notesUri))
            {
                UpdateRow.Inlines.Add(new Run("   "));
                var link = new Hyperlink(new Run("What's new")) { NavigateUri = notesUri };
                // This uses the same handler as the XAML links, so the scheme check below covers
                // it too.
                link.RequestNavigate += OpenUrl_RequestNavigate;
                UpdateRow.Inlines.Add(link);
            }
        }

        private void OpenUrl_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Marked handled before any early return, so a refused or failed link is never
            // navigated by another handler.
            e.Handled = true;

            // https and mailto only — Process.Start must never see anything
            // else: file paths, UNC targets and custom protocol handlers
            // are all capable of executing something on the host machine.
            String scheme = e.Uri.Scheme;
            // Uri.Scheme is lowercase, so this exact comparison still matches "HTTPS:" links.
            // Plain http is refused.
            if (scheme != Uri.UriSchemeHttps && scheme != Uri.UriSchemeMailto)
            {
                System.Diagnostics.Trace.TraceWarning(
                    "[AboutDialog] Refusing to open unsupported scheme: " + e.Uri.AbsoluteUri);
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // A missing shell handler or start failure is logged, not thrown, so the dialog
                // stays open.
                System.Diagnostics.Trace.TraceWarning(
                    "[AboutDialog] Failed to open " + e.Uri.AbsoluteUri + ": " + ex.Message);
            }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            HeaderDrag(sender, e);
        }
    }
}
