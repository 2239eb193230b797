using System.Collections.Generic;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The get_context wire shape's value rules, kept off Revit. The fields
/// are ambient context, never commands: an unreadable value is omitted or
/// normalized, not failed.
/// </summary>
internal static class ContextFieldsPlan
{
    /// <summary>
    /// These strings go on the wire as the scope value, so renaming them changes the reply.
    /// </summary>
    internal const string ScopeConnectedOrigin = "connected_origin";
    internal const string ScopeAllOrigins = "all_origins";

    /// <summary>A non-positive or missing scale is reported as null.</summary>
    internal static int? Scale(int? read) => read is > 0 ? read : null;

    /// <summary>Three named values; anything else is null.</summary>
    internal static string? DetailLevel(string? read) =>
        read is "Coarse" or "Medium" or "Fine" ? read : null;

    /// <summary>The level name for plan views; null for non-plan views or a
    /// blank name.</summary>
    internal static string? Level(bool isPlanView, string? genLevelName) =>
        isPlanView && !string.IsNullOrWhiteSpace(genLevelName) ? genLevelName : null;

    /// <summary>A known document origin is reported with the connected-origin
    /// scope; otherwise no origin and the all-origins scope.</summary>
    internal static (string? Origin, string Scope) SyncedOrigin(string? documentOrigin) =>
        documentOrigin is { } origin ? (origin, ScopeConnectedOrigin) : (null, ScopeAllOrigins);

    /// <summary>The four keys for the active view of one probe record.</summary>
    internal static void AddActiveViewKeys(Dictionary<string, object?> target, long? viewId,
        string? level, int? scaleRead, string? detailRead)
    {
        // All four keys are always written, so an unreadable value shows as an explicit null
        // rather than a missing key.
        target["activeViewId"] = viewId;
        // The level is stored as given; only scale and detail level are normalised here.
        target["activeViewLevel"] = level;
        target["activeViewScale"] = Scale(scaleRead);
        target["activeViewDetailLevel"] = DetailLevel(detailRead);
    }
}
