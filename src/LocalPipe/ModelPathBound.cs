namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The model library's boundary, held as a pure function: which model paths
/// may be read.
/// <para>
/// <list type="bullet">
/// <item><description>device paths and object-manager namespaces
/// (<c>\\?\</c>, <c>\\.\</c>, <c>\??\</c>, <c>//?/</c>, <c>//./</c>) →
/// refused;</description></item>
/// <item><description>UNC naming this machine (case-insensitive, by
/// <see cref="Environment.MachineName"/>, <c>localhost</c>, and
/// <c>127.0.0.1</c>) → allowed; any other host → refused;</description></item>
/// <item><description>extensions outside <c>.rvt</c>/<c>.rte</c>/<c>.rfa</c>
/// → refused, matched case-insensitively;</description></item>
/// <item><description>a path whose leaf or any existing ancestor is a link,
/// or cannot be inspected → refused;</description></item>
/// <item><description>everything else → allowed.</description></item>
/// </list>
/// </para>
/// <para>
/// It touches the file system only through existence checks and the
/// link predicate, which defaults to whether the entry has a link target.
/// Tests inject their own.
/// </para>
/// </summary>
internal static class ModelPathBound
{
    /// <summary>The refusal codes this bound can return.</summary>
    internal const string ReasonDeviceOrNamespace = "device_or_namespace_path";
    internal const string ReasonUncOtherMachine = "unc_other_machine";
    internal const string ReasonReachedThroughLink = "reached_through_link";
    internal const string ReasonExtension = "extension_not_allowed";

    /// <summary>Exactly these extensions are served — matched case-insensitively.</summary>
    private static readonly string[] AllowedExtensions = { ".rvt", ".rte", ".rfa" };

    /// <summary>Device paths and object-manager namespaces. Checked before the
    /// extension.</summary>
    private static readonly string[] DevicePrefixes = { @"\\?\", @"\\.\", @"\??\", "//?/", "//./" };

    /// <summary>The reason a path is refused, or <c>null</c> when it is not.</summary>
    internal static string? Refusal(string path, Func<string, bool>? isLink = null, Func<string, bool>? isLocalHost = null)
    {
        // A blank path yields no refusal reason here.
        if (string.IsNullOrWhiteSpace(path)) return null;

        // Device prefixes are checked before the UNC test, since "\\?\" also begins with two
        // separators and would otherwise be read as host "?".
        foreach (string prefix in DevicePrefixes)
        {
            if (path.StartsWith(prefix, StringComparison.Ordinal)) return ReasonDeviceOrNamespace;
        }

        // A UNC path is allowed only when it names this machine.
        if (IsUnc(path))
        {
            var localHost = isLocalHost ?? IsLocalHost;
            // "\\server\share\a.rvt" yields host "server", refused unless it names this machine.
            if (!localHost(UncHost(path))) return ReasonUncOtherMachine;
        }

        // Upper-case ".RVT" passes; a path with no extension is refused.
        string ext = Path.GetExtension(path);
        if (!AllowedExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
            return ReasonExtension;

        // The link walk runs last because it is the only check that touches the file system.
        return ReachedThroughLink(path, isLink ?? IsLink) ? ReasonReachedThroughLink : null;
    }

    /// <summary>Two leading separators, either direction — the way a UNC path names a host.</summary>
    private static bool IsUnc(string path) =>
        path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal);

    /// <summary>The host under the separators — everything up to the next one.</summary>
    internal static string UncHost(string path)
    {
        // All leading separators are stripped, so "//host/share/x.rvt" gives "host".
        string authority = path.TrimStart('\\', '/');
        int sep = authority.IndexOfAny(new[] { '\\', '/' });
        // With no further separator the whole remainder is the host.
        return sep < 0 ? authority : authority[..sep];
    }

    /// <summary>Whether the host names this machine.</summary>
    private static bool IsLocalHost(string host) =>
        host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
        host == "127.0.0.1";

    /// <summary>
    /// Whether any existing entry from the leaf up to the root — the leaf
    /// included — is a link. <see cref="Path.GetFullPath"/> normalises
    /// separators and <c>.</c>/<c>..</c> before the walk.
    /// <para>
    /// A path that fails to normalise is refused, not passed through.
    /// </para>
    /// </summary>
    private static bool ReachedThroughLink(string path, Func<string, bool> isLink)
    {
        string full;
        // Returning true makes a path that cannot be normalised refused with the link reason.
        try { full = Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return true; }

        string? probe = full;
        while (!string.IsNullOrEmpty(probe))
        {
            // Entries that do not exist are skipped, so a not-yet-created file is still judged by
            // its existing ancestors.
            if (File.Exists(probe) || Directory.Exists(probe))
            {
                if (isLink(probe)) return true;
            }
            // Step up; GetDirectoryName yields null at the root.
            probe = Path.GetDirectoryName(probe);
        }
        return false;
    }

    /// <summary>Whether the entry has a link target. An entry that cannot be
    /// inspected counts as a link.</summary>
    private static bool IsLink(string path)
    {
        try
        {
            // A directory is inspected as a directory; anything else is inspected as a file.
            FileSystemInfo info = Directory.Exists(path)
                ? new DirectoryInfo(path)
                : new FileInfo(path);
            // Any non-null link target counts, whatever kind of link it is.
            return info.LinkTarget is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return true; }
    }
}
