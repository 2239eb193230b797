using System;
using System.IO;

namespace Dralelor.RevitPlugin.Support;

/// <summary>Pure document-provenance derivation. No Revit API.</summary>
internal static class DocumentProvenance
{
    /// <summary>Redaction rule: a local profile path prefix becomes <c>%USERPROFILE%\</c>.</summary>
    internal static string RedactUserProfile(string path)
        => UserProfilePrefix.Replace(path, @"%USERPROFILE%\");

    /// <summary>The modal body — carriage-return line breaks.</summary>
    internal static string Lines(bool hasDocument, string? pathName, bool inCloud, WorkshareKind workshare)
    {
        // Without a document both lines read (none) and the other arguments are ignored.
        if (!hasDocument) return "Path:           (none)\r\nStorage:        (none)";
        var hasPath = !string.IsNullOrEmpty(pathName);
        var path = hasPath ? RedactUserProfile(pathName!) : "(not saved)";
        // Cloud is checked before every path test, so a cloud model never reads as Not saved or
        // Network file.
        var storage = inCloud ? "Cloud model"
                    : !hasPath ? "Not saved"
                    : IsNetworkPath(pathName!) ? "Network file"
                    : "Local file";
        // The workshare suffix needs a path, so an unsaved workshared document gets no suffix.
        if (hasPath) storage += workshare switch { WorkshareKind.Central => ", workshared (central)", WorkshareKind.LocalCopy => ", workshared (local copy)", _ => "" };
        return $"Path:           {path}\r\nStorage:        {storage}";
    }

    /// <summary>UNC in its three OS spellings — \\server, \\?\UNC\server, and the slash form.</summary>
    internal static bool IsNetworkPath(string path)
        => path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)
           || (path.StartsWith(@"\\", StringComparison.Ordinal) && !path.StartsWith(@"\\?\", StringComparison.Ordinal))
           || path.StartsWith("//", StringComparison.Ordinal);

    /// <summary>Local copy only when a central path is actually present and differs from the saved path.</summary>
    internal static WorkshareKind Workshare(bool isWorkshared, string? pathName, string? centralPath)
        => isWorkshared && (string.IsNullOrEmpty(centralPath) || string.Equals(centralPath, pathName, StringComparison.OrdinalIgnoreCase))
            ? WorkshareKind.Central
            : isWorkshared ? WorkshareKind.LocalCopy : WorkshareKind.None;

    /// <summary>
    /// This matches a drive, Users and one folder name with any mix of slashes, ignoring case.
    /// Replace rewrites every occurrence, so c:/users/x/a.rvt becomes %USERPROFILE%\a.rvt.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex UserProfilePrefix = new(
        @"[A-Za-z]:[\\/]+Users[\\/]+[^\\/""\r\n]+[\\/]+",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
}
