namespace Dralelor.RevitPlugin.Update
{
    /// <summary>An announced update: its version, download and release-notes
    /// links, and severity.</summary>
    public sealed record UpdateInfo(
        string LatestVersion,
        string UpdateUrl,
        string ReleaseNotesUrl,
        UpdateSeverity Severity);
}
