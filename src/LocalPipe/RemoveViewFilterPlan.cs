using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The pure plan for the <c>remove_view_filter</c> verb: it parses the request and words the
/// confirmations and the refusal, free of Revit. It mirrors <c>SetViewFilterPlan</c>: the two verbs are
/// the apply (<c>set_view_filter</c>) and the take-off (<c>remove_view_filter</c>) of a view filter.
/// 
/// <para><b>Shape.</b> <c>scope:"view"</c> (the default when omitted) takes one filter off one view;
/// <c>scope:"document"</c> deletes a filter the agent created from the document. Exactly one of
/// <c>filterId</c> / <c>filterName</c> names the filter, in either mode.</para>
/// </summary>
internal static class RemoveViewFilterPlan
{
    /// <summary>One filter being taken off, by exactly one of its id or its name, at one
    /// scope.</summary>
    public readonly record struct Request(long? FilterId, string? FilterName, Scope Scope);

    /// <summary><see cref="View"/> (the default when <c>scope</c> is omitted) takes the filter off one
    /// view. <see cref="Document"/> deletes the filter from the document; a filter the agent did not
    /// create is refused with an offer (<see cref="NotOursRefusal"/>).</summary>
    public enum Scope
    {
        View,
        Document,
    }

    public const string Verb = "remove_view_filter";

    public static Request Parse(JsonNode node)
    {
        long? filterId = null;
        var idNode = node["filterId"];
        if (idNode is not null)
        {
            // Anything that is not a JSON value readable as a long, or that is zero or negative,
            // is refused rather than ignored.
            if (idNode is not JsonValue idValue || !idValue.TryGetValue<long>(out var id) || id <= 0)
                throw new ArgumentException($"{Verb}: 'filterId' must be a positive element id.");
            filterId = id;
        }

        var name = PipeDispatcher.FlexString(node["filterName"]);
        // A blank or whitespace-only name counts as absent, so it cannot satisfy the exactly-one
        // rule below.
        if (string.IsNullOrWhiteSpace(name)) name = null;
        // Both sides are equal when both are given or neither is, so either case is refused.
        if (filterId.HasValue == (name is not null))
            throw new ArgumentException(
                $"{Verb} requires exactly one of 'filterId' or 'filterName' (list_view_filters names them).");

        var scopeRaw = PipeDispatcher.FlexString(node["scope"]);
        // A missing or blank scope means View. Matching ignores case and surrounding spaces, so "
        // Document " reads as Document; any other value throws and quotes the raw input.
        var scope = string.IsNullOrWhiteSpace(scopeRaw)
            ? Scope.View
            : scopeRaw.Trim().ToLowerInvariant() switch
            {
                "view" => Scope.View,
                "document" => Scope.Document,
                _ => throw new ArgumentException(
                    $"{Verb}: 'scope' must be \"view\" (take it off one view) or \"document\" " +
                    $"(delete a filter the agent created); got '{scopeRaw}'."),
            };
        // Only the name is trimmed here, after the check. Exactly one of filterId and the name is
        // non-null at this point.
        return new Request(filterId, name?.Trim(), scope);
    }

    /// <summary>How the filter was addressed, for the verdict's sense line ("'X'" vs
    /// "id 42").</summary>
    public static string Named(Request r) => r.FilterId is { } id ? $"id {id}" : $"'{r.FilterName}'";

    /// <summary>The refusal for a document-scope delete of a filter the agent did not create:
    /// nothing changes, it carries <c>confirmed:false</c> and offers <c>scope:"view"</c>
    /// instead.</summary>
    public static Dictionary<string, object?> NotOursRefusal(string filterName, long filterId, int appliedInViews) =>
        new()
        {
            ["confirmed"] = false,
            ["changed"] = 0,
            ["rejected"] = "filter_not_ours",
            ["summary"] =
                $"View filter '{filterName}' ({filterId}) was not created by the agent, so it is " +
                $"not deleted from the document (it is applied in {appliedInViews} view(s)). " +
                "Nothing changed. To take it off one view, send scope \"view\".",
            ["filterId"] = filterId,
            ["offer"] = new Dictionary<string, object?> { ["scope"] = "view" },
        };

    /// <summary>The confirmation sentence for a view-scope remove — one clause, naming both sides of
    /// the act ("...Remove view filter X from &lt;view&gt;. The filter stays in the
    /// document.").</summary>
    public static string ViewSummary(string filterName, string viewName) =>
        $"Remove view filter '{filterName}' from “{viewName}”. The filter stays in the document.";

    /// <summary>The confirmation sentence for a document-scope delete, naming every view the filter
    /// leaves.</summary>
    public static string DocumentSummary(string filterName, IReadOnlyList<string> viewNames) =>
        $"Delete the agent's view filter '{filterName}' from the document" +
        (viewNames.Count == 0
            ? " (it is applied in no view)."
            : $"; it leaves {viewNames.Count} view(s): {string.Join(", ", viewNames.Select(v => "“" + v + "”"))}.");
}
