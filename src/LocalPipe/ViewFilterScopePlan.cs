namespace Dralelor.RevitPlugin.LocalPipe;

using System.Text.Json.Nodes;

/// <summary>
/// The pure seam for <c>list_view_filters</c>’s with-values <c>scope</c> argument: whether the
/// listing draws from the targeted view (the default) or from the document — an honest named
/// rejection of either spine conflict <em>before</em> the handler resolves any view.
/// </summary>
internal static class ViewFilterScopePlan
{
    /// <summary>The default scope: the targeted (active or resolved) view, exactly as before.</summary>
    internal const string View = "view";

    /// <summary>
    /// The document scope, entitled only while no view is targeted (a document scope names no
    /// view).
    /// </summary>
    internal const string Document = "document";

    /// <summary>
    /// Parse the <c>scope</c> argument. Absent means <see cref="View"/>; <c>"document"</c> refuses
    /// any view argument on the spot; anything else is an invalid value, named.
    /// </summary>
    /// <param name="node">The request payload root.</param>
    internal static Parsed Parse(JsonNode node)
    {
        // A JSON null for scope reads the same as an absent one, so it falls back to the view
        // scope rather than being rejected.
        JsonNode? scopeNode = node["scope"];
        if (scopeNode is null)
            return new Parsed(Document: false, Failure: null);

        // Numbers, booleans, arrays and objects all fail here as not_a_string, even an array
        // holding "document".
        if (scopeNode is not JsonValue value || !value.TryGetValue(out string? receivedValue))
            return new Parsed(Document: false, Failure: new FamilyEditPlan.FlexArgFailure(
                "scope", "not_a_string",
                @"list_view_filters: 'scope' must be ""view"" or ""document"".", null, null, null, null));

        // The match is ordinal and case-sensitive: "View" or "DOCUMENT" is reported as
        // unknown_scope.
        if (receivedValue == View)
            return new Parsed(Document: false, Failure: null);

        if (receivedValue != Document)
            // Named: the cited shape and the value received, so a stale caller or a misspelled
            // scope is told exactly what misfire happened.
            return new Parsed(Document: false, Failure: new FamilyEditPlan.FlexArgFailure(
                "scope", "unknown_scope",
                $@"list_view_filters: 'scope' must be ""view"" or ""document"", not '{receivedValue}'.", null, null, null, null));

        // A document scope targets the document, not a view: a viewId or viewName spelled
        // alongside it is a spine conflict — an honest named rejection rather than a silent ignore.
        foreach (string viewArg in new[] { "viewId", "viewName" })
        {
            // A viewId or viewName sent as JSON null counts as absent and does not conflict. When
            // both are present, only viewId is named, since it is checked first.
            if (node[viewArg] is not null)
                return new Parsed(Document: false, Failure: new FamilyEditPlan.FlexArgFailure(
                    viewArg, "not_with_scope",
                    $@"list_view_filters: '{viewArg}' cannot be sent with scope ""document""; a document scope names no view.", null, null, null, null));
        }

        // This is the only path that sets Document; every failure also reports false, so callers
        // must check Failure first.
        return new Parsed(Document: true, Failure: null);
    }

    /// <summary>The parsed <c>scope</c> decision.</summary>
    /// <param name="Document">Listed from the document rather than a view.</param>
    /// <param name="Failure">An honest named rejection; null when the scope is accepted.</param>
    internal sealed record Parsed(bool Document, FamilyEditPlan.FlexArgFailure? Failure);
}
