using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Logic of the <c>get_element_overrides</c> verb: a batched, read-only query that returns the per-element graphic overrides on a view.
/// </summary>
/// <remarks>
/// <para>
/// The verb takes an array of element ids and caps it (a <c>too_many_targets</c> outcome when exceeded, distinct from a per-element <c>not_found</c>). Each element maps to one of two outcomes: a row (<c>elementId</c>, <c>isEmpty</c>, <c>otherOverridesSet</c>, plus a key per non-default line colour or foreground pattern field) or a skipped entry (<c>elementId</c> plus a <c>reason</c>: <c>not_found</c> or <c>not_overridable</c>). The classifier booleans are derived by comparing the persisted settings against the view's inherited defaults.
/// </para>
/// <para>
/// Payload <c>{type: "get_element_overrides", elementIds: long[]}</c>.
/// </para>
/// </remarks>
internal static class ElementOverridesPlan
{
    internal const string Verb = "get_element_overrides";

    internal const int Cap = 500;

    internal const string TooManyTargets = "too_many_targets";

    internal const string NotFound = "not_found";

    internal const string NotOverridable = "not_overridable";

    /// <summary>
    /// Reads <c>elementIds</c> off the payload's node; one malformed entry rejects the whole batch.
    /// </summary>
    internal static Request Parse(JsonNode node)
    {
        // A missing, null or non-array elementIds rejects the request, while an empty array is
        // accepted and yields empty rows and skipped lists.
        if (node["elementIds"] is not JsonArray array)
        {
            throw new ArgumentException(
                $"{Verb} requires 'elementIds', an array of element ids (at most {Cap}).");
        }

        // Parse does not enforce Cap, so an oversized batch is kept whole and Result can report
        // its count before rejecting it. Duplicate ids are kept, so each copy is read and reported
        // again.
        var ids = new List<long>(array.Count);
        foreach (var item in array)
        {
            // An id binds as a JSON integer; anything else (string, float, bool) is a transport shape error.
            if (item is not JsonValue value || !value.TryGetValue<long>(out var id))
            {
                throw new ArgumentException(
                    $"{Verb}: every 'elementIds' entry must be an integer element id.");
            }
            ids.Add(id);
        }

        return new Request(ids);
    }

    /// <summary>Empty: no override set at all &#x2014; field-equal to a view's inherited defaults.</summary>
    internal static bool IsEmpty(Snapshot settings, Snapshot defaults) => settings == defaults;

    /// <summary>
    /// Other graphic overrides set: some persisted value other than the line colours and foreground patterns differs from the view's inherited defaults.
    /// </summary>
    internal static bool OtherOverridesSet(Snapshot settings, Snapshot defaults) =>
        settings with
        {
            ProjectionLineColor = defaults.ProjectionLineColor,
            CutLineColor = defaults.CutLineColor,
            SurfaceForegroundPatternId = defaults.SurfaceForegroundPatternId,
            SurfaceForegroundPatternColor = defaults.SurfaceForegroundPatternColor,
            CutForegroundPatternId = defaults.CutForegroundPatternId,
            CutForegroundPatternColor = defaults.CutForegroundPatternColor,
        }
        /// <summary>
        /// The six fields copied from defaults can no longer cause a mismatch, so record equality
        /// only compares the remaining fields. For example, a changed ProjectionLineColor alone
        /// gives false, while a changed Halftone gives true. A field added to Snapshot counts as
        /// "other" unless it is also listed here and in RowJson.
        /// </summary>
        != defaults;

    /// <summary>
    /// One element's wire row &#x2014; both classifier booleans and a key for each line colour and foreground pattern field that differs from the default.
    /// </summary>
    internal static Dictionary<string, object?> RowJson(long elementId, Snapshot settings, Snapshot defaults)
    {
        // These three keys are always present, and the colour and pattern keys below appear only
        // when they differ. When isEmpty is true, no further key is added and otherOverridesSet is
        // false.
        var row = new Dictionary<string, object?>
        {
            ["elementId"] = elementId,
            ["isEmpty"] = IsEmpty(settings, defaults),
            ["otherOverridesSet"] = OtherOverridesSet(settings, defaults),
        };

        // Line colours.
        if (settings.ProjectionLineColor != defaults.ProjectionLineColor)
        {
            row["projectionLineColor"] = settings.ProjectionLineColor;
        }
        if (settings.CutLineColor != defaults.CutLineColor)
        {
            row["cutLineColor"] = settings.CutLineColor;
        }

        // Surface foreground pattern.
        if (settings.SurfaceForegroundPatternId != defaults.SurfaceForegroundPatternId)
        {
            row["surfaceForegroundPatternId"] = settings.SurfaceForegroundPatternId;
        }
        if (settings.SurfaceForegroundPatternColor != defaults.SurfaceForegroundPatternColor)
        {
            row["surfaceForegroundPatternColor"] = settings.SurfaceForegroundPatternColor;
        }

        // Cut foreground pattern.
        if (settings.CutForegroundPatternId != defaults.CutForegroundPatternId)
        {
            row["cutForegroundPatternId"] = settings.CutForegroundPatternId;
        }
        if (settings.CutForegroundPatternColor != defaults.CutForegroundPatternColor)
        {
            row["cutForegroundPatternColor"] = settings.CutForegroundPatternColor;
        }

        return row;
    }

    /// <summary>
    /// The reply payload &#x2014; <c>viewId</c>, <c>viewName</c>, <c>count</c>, then either <c>cap</c> + <c>rejected: too_many_targets</c> (nothing read, nothing skipped) or <c>rows</c> + <c>skipped</c>; <paramref name="read"/> reports per-element <see cref="Outcome"/>s.
    /// </summary>
    internal static Dictionary<string, object?> Result(
        long viewId,
        string viewName,
        Request request,
        Snapshot defaults,
        Func<long, Outcome> read)
    {
        var body = new Dictionary<string, object?>
        {
            ["viewId"] = viewId,
            ["viewName"] = viewName,
            ["count"] = request.ElementIds.Count,
        };

        // This check runs before read is ever called, so an over-cap batch touches no element.
        // Exactly 500 ids pass and 501 are rejected, while count still reports the real size.
        if (request.ElementIds.Count > Cap)
        {
            // The whole batch is rejected outright &#x2014; a mega-selection must not degrade into a stream of per-element not_found entries.
            body["cap"] = Cap;
            body["rejected"] = TooManyTargets;
            return body;
        }

        var rows = new List<Dictionary<string, object?>>();
        var skipped = new List<Dictionary<string, object?>>();
        // Each list keeps the request's order, but an element appears in exactly one of them.
        foreach (var elementId in request.ElementIds)
        {
            var outcome = read(elementId);
            if (outcome.SkipReason is { } reason)
            {
                skipped.Add(new Dictionary<string, object?> { ["elementId"] = elementId, ["reason"] = reason });
            }
            else
            {
                // Settings is non-null here because only Outcome.Read pairs a null SkipReason with
                // settings; Missing and Refused both carry null settings.
                rows.Add(RowJson(elementId, outcome.Settings!, defaults));
            }
        }

        body["rows"] = rows;
        body["skipped"] = skipped;
        return body;
    }

    /// <summary>A request's parsed <c>elementIds</c>.</summary>
    internal sealed record Request(IReadOnlyList<long> ElementIds);

    /// <summary>
    /// One element's outcome &#x2014; either a skip reason or the persisted graphic-override settings to compare against the defaults.
    /// </summary>
    internal sealed record Outcome(string? SkipReason, Snapshot? Settings)
    {
        internal static Outcome Missing() => new(NotFound, null);

        internal static Outcome Refused() => new(NotOverridable, null);

        internal static Outcome Read(Snapshot settings) => new(null, settings);
    }

    /// <summary>
    /// The graphic-override values of an element or of the view's inherited defaults, compared field by field.
    /// </summary>
    internal sealed record Snapshot(
        long ProjectionLinePatternId,
        int ProjectionLineWeight,
        string ProjectionLineColor,
        long SurfaceForegroundPatternId,
        string SurfaceForegroundPatternColor,
        bool SurfaceForegroundPatternVisible,
        long SurfaceBackgroundPatternId,
        string SurfaceBackgroundPatternColor,
        bool SurfaceBackgroundPatternVisible,
        long CutLinePatternId,
        int CutLineWeight,
        string CutLineColor,
        long CutForegroundPatternId,
        string CutForegroundPatternColor,
        bool CutForegroundPatternVisible,
        long CutBackgroundPatternId,
        string CutBackgroundPatternColor,
        bool CutBackgroundPatternVisible,
        int Transparency,
        bool Halftone,
        int DetailLevel);
}
