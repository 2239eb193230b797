namespace Dralelor.RevitPlugin.UI;

/// <summary>
/// Wording for why a diagnostics auto-send fell back to the Desktop. One named
/// reason per outcome gives support a triage signal; the support address and
/// the clipboard pin are contractual and pinned in every string, so a new
/// reason can't silently drop either.
/// </summary>
internal static class DiagnosticsFallbackCopy
{
    internal static string Body(string reason)
    {
        // Any unrecognised reason gets the generic wording. no_scoped_token and upload_failed
        // share the offline wording.
        var head = reason switch
        {
            "diagnostics_unavailable" =>
                "Automatic sending isn't available in Fabrikam Studio yet, so we saved your diagnostics to your Desktop.",
            "no_token" =>
                "You're not signed in, so we couldn't send your diagnostics automatically. We saved them to your Desktop.",
            "no_scoped_token" or "upload_failed" =>
                "We couldn't reach Fabrikam Studio to send your diagnostics (you may be offline), so we saved them to your Desktop.",
            _ =>
                "Something went wrong sending your diagnostics automatically, so we saved them to your Desktop."
        };
        // This tail follows every head. The method only states that the path is on the clipboard;
        // it does not copy it.
        return head + " Please email this file to support@fabrikam.example so we can help. The path is already on your clipboard.";
    }
}
