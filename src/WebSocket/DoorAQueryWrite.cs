using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Revit;

namespace Dralelor.RevitPlugin.WebSocket;

/// <summary>
/// Which modal to show for a door-A query write — the DECISION, lifted out as a
/// seam, so a human confirms a write before it runs.
///
/// <para>The post-write error frame is this module's second half. A declined write
/// is reported with an <c>error</c> that begins "not applied" and says WHY, shaped like the
/// action's own result frame so its field names keep their meaning.</para>
/// </summary>
internal static class DoorAQueryWrite
{
    /// <summary>
    /// Every action this gate intercepts, and every action whose declined frame it can shape.
    /// </summary>
    internal static readonly IReadOnlySet<string> Actions =
        new HashSet<string>(StringComparer.Ordinal) { "duplicate_type", "load_family", "set_parameters" };

    /// <param name="typeInstanceCount">
    /// A <c>set_parameters</c> on a TYPE id changes every instance of it; for the other two
    /// actions this argument is unused and the affected count stays at 1.
    /// </param>
    internal static Plan For(QueryCommand query, string callerLabel, int? typeInstanceCount = null) => query.Action switch
    {
        "duplicate_type" => new Plan(
            "Duplicate type",
            $"Duplicate type {query.SourceTypeId ?? 0} as “{Show(query.NewTypeName)}”"
                + (query.Parameters is { Count: > 0 } p ? $" and set {p.Count} parameter{(p.Count == 1 ? "" : "s")}" : "")
                + $" from {callerLabel}",
            "Dralelor: Duplicate Type",
            1, WriteKind.Benign),

        "load_family" => new Plan(
            "Load family",
            $"Load family “{Show(query.FamilyName)}” from {callerLabel}",
            "Dralelor: Load Family",
            1, WriteKind.Benign),

        // Only a TYPE id fans out to every instance of the type; that is the destructive case.
        "set_parameters" => typeInstanceCount is { } n
            ? new Plan(
                "Set parameters",
                $"Set {ParameterCount(query)} on type {query.TargetElementId ?? 0}" +
                    $" (changes {n} instance{(n == 1 ? "" : "s")}) from {callerLabel}",
                "Dralelor: Set Parameters",
                n, WriteKind.Destructive, TouchedIds: [query.TargetElementId ?? 0])
            : new Plan(
                "Set parameters",
                $"Set {ParameterCount(query)} on element {query.TargetElementId ?? 0}" +
                    $" from {callerLabel}",
                "Dralelor: Set Parameters",
                1, WriteKind.Benign, TouchedIds: [query.TargetElementId ?? 0]),

        _ => throw new ArgumentException(
            $"'{query.Action}' is not a door-A query write", nameof(query)),
    };

    /// <summary>
    /// The error frame for a declined write, shaped like the action's own result frame.
    /// <c>error</c> begins "not applied" so a reader cannot mistake it for an apply that failed.
    /// </summary>
    internal static object NotApplied(QueryCommand query, string why)
    {
        // The prefix is fixed, so every declined frame's error starts with "not applied: ". For
        // example, why "user declined" gives "not applied: user declined". In each result the
        // success flag is false and ids are null or 0, so no field suggests the write happened.
        var reason = "not applied: " + why;
        // This covers exactly the three names in Actions. Any other action throws
        // ArgumentException, as For does, so no frame is built for an unknown shape.
        return query.Action switch
        {
            "duplicate_type" => new DuplicateTypeResponse(query.RequestId, "duplicate_type_response",
                new DuplicateTypeResult(false, null, null, false, reason)),
            "load_family" => new LoadFamilyResponse(query.RequestId, "load_family_response",
                new LoadFamilyResult(false, null, null, false, reason, false, false, LoadFailureScope.None, null)),
            "set_parameters" => new SetParametersResponse(query.RequestId, "set_parameters_response",
                new SetParametersResult(false, 0, null, reason, 0)),
            _ => throw new ArgumentException(
                $"'{query.Action}' is not a door-A query write", nameof(query)),
        };
    }

    /// <summary>
    /// Names come from the request and end up in modal text, so they pass through WriteGate's
    /// display sanitiser. A null name shows as empty quotes.
    /// </summary>
    private static string Show(string? name) => WriteGate.SanitizeForDisplay(name ?? "");

    /// <summary>
    /// The number of parameter values the write carries, as "N parameter(s)".
    /// </summary>
    private static string ParameterCount(QueryCommand query)
    {
        // A null map counts as zero and gives "0 parameters". One value gives "1 parameter", and
        // three give "3 parameters".
        var count = query.ParameterValues?.Count ?? 0;
        return $"{count} parameter{(count == 1 ? "" : "s")}";
    }

    /// <summary>Plain value — tests compare verdicts, not instance IDs.</summary>
    internal readonly record struct Plan(
        string ModalTitle,
        string Summary,
        string UndoName,
        int AffectedCount,
        // Destructive only for the type-id fan-out, which changes more than one element.
        WriteKind Kind,
        // What this write commits to: the target id for set_parameters, null otherwise.
        IReadOnlyList<long>? TouchedIds = null);
}
