using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Resolves a request's document and the element set its TargetSet arguments name
/// (<c>setHandle</c>, <c>useCurrentSelection</c>, <c>elementIds</c>, <c>category</c>, then the
/// <c>filterParam</c>/<c>filterEquals</c>/<c>filterEmpty</c> filter).
/// </summary>
internal static class WriteTargets
{
    /// <summary>
    /// The resolved targets: the document, the live ids in first-seen order, a phrase saying where
    /// they came from (written to replies as "scope"), and whether the request named targets at all.
    /// </summary>
    internal sealed record Targets(Document Doc, List<ElementId> Ids, string Scope, bool Named)
    {
        /// <summary>The scope phrase.</summary>
        internal string Label => Scope;

        /// <summary>Whether targets were named, for <see cref="WriteRejection.ForTargets"/>.</summary>
        internal bool EmptyPickReason => Named;
    }

    /// <summary>
    /// The targets, by precedence: a stored set's handle, else the current selection, else
    /// <c>elementIds</c>, else every element of <c>category</c>. The parameter filter then narrows
    /// them. Duplicates and ids that no longer resolve are dropped.
    /// </summary>
    internal static Targets Resolve(UIApplication app, JsonNode node)
    {
        var doc = DocTargeting.ResolveDoc(app, node);
        var handle = node["setHandle"]?.GetValue<string>();
        var useSelection = node["useCurrentSelection"]?.GetValue<bool>() ?? false;
        var listed = node["elementIds"] as JsonArray;
        var category = node["category"]?.GetValue<string>();
        var filterParam = node["filterParam"]?.GetValue<string>();
        var filterEquals = PipeDispatcher.FlexString(node["filterEquals"]);
        var filterEmpty = node["filterEmpty"]?.GetValue<bool>() ?? false;

        IEnumerable<long> source;
        string scope;
        bool filtered = false;
        if (!string.IsNullOrEmpty(handle))
        {
            source = ElementSetStore.Get(doc, handle);
            scope = $"element(s) of set '{handle}'";
        }
        else if (useSelection)
        {
            // The selection belongs to the active document; a background target has none.
            var uidoc = app.ActiveUIDocument;
            source = uidoc != null && uidoc.Document.Equals(doc)
                ? uidoc.Selection.GetElementIds().Select(i => i.Value)
                : Array.Empty<long>();
            scope = "selected element(s)";
        }
        else if (listed != null && listed.Count > 0)
        {
            source = listed.Select(AsLong);
            scope = "listed element(s)";
        }
        else if (!string.IsNullOrWhiteSpace(category))
        {
            source = BenchQueryService.CollectIds(doc, category, filterParam, filterEquals, filterEmpty);
            scope = $"{category} element(s)";
            filtered = true;
        }
        else
        {
            return new Targets(doc, new List<ElementId>(), "element(s) (none named)", false);
        }

        if (filterParam != null && !filtered)
            source = BenchQueryService.FilterIds(doc, source.ToList(), filterParam, filterEquals, filterEmpty);
        if (filterParam != null)
            scope += filterEmpty ? $" where {filterParam} is empty"
                : filterEquals != null ? $" where {filterParam} = '{filterEquals}'" : "";

        var ids = new List<ElementId>();
        var seen = new HashSet<long>();
        foreach (var raw in source)
        {
            if (!seen.Add(raw)) continue;
            if (doc.GetElement(new ElementId(raw)) != null) ids.Add(new ElementId(raw));
        }
        return new Targets(doc, ids, scope, true);
    }

    /// <summary>A JSON number or numeric string as a long.</summary>
    /// <exception cref="ArgumentException">Null, or neither an integer nor an integer string.</exception>
    internal static long AsLong(JsonNode? n)
    {
        if (n is JsonValue v)
        {
            if (v.GetValueKind() == JsonValueKind.Number && v.TryGetValue<long>(out var l)) return l;
            if (v.TryGetValue<double>(out var d) && d == Math.Floor(d) && Math.Abs(d) < long.MaxValue) return (long)d;
            if (v.TryGetValue<string>(out var s)
                && long.TryParse(s.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                return parsed;
        }
        throw new ArgumentException($"Expected an element id (an integer), got {n?.ToJsonString() ?? "null"}.");
    }
}
