namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// The per-command outcome classifiers. Pure and hermetically testable.
/// ClassifyOutcome = commit × action class × replace fact; whether a prior element
/// was replaced by an upsert is supplied by the caller.
/// </summary>
public static class BatchActionClassifier
{
    /// <summary>Whitelisted update actions.</summary>
    public static bool IsUpdateAction(string action) =>
        action == "update_wall" || action == "update_door"
        || action == "update_window" || action == "update_column";

    /// <summary>Whitelisted upsert actions.</summary>
    public static bool IsUpsertAction(string action) =>
        action == "create_footing" || action == "create_pile";

    /// <summary>committed × action class × replace fact → outcome.</summary>
    public static string ClassifyOutcome(string action, bool replacedAPriorElement, bool committed) =>
        !committed ? "rolled_back"
        : IsDeleteAction(action) ? "deleted"
        : IsUpdateAction(action) ? "updated"
        : action == "divide_wall_layer" ? "updated"
        : action == "create_wall_parts" ? "updated"
        : action == "offset_part_face" ? "updated"
        : IsUpsertAction(action) && replacedAPriorElement ? "replaced"
        : "created";

    /// <summary>delete_element is a whitelisted action with its own write branch.</summary>
    public static bool IsDeleteAction(string action) => action == "delete_element";

    /// <summary>
    /// Rows the outcome classifier reads as updates of an element the batch did not make (a
    /// division, parts, a part-face offset): their row names the existing host, which keeps its
    /// own provenance, so no plan provenance is stamped through them.
    /// </summary>
    public static bool PreProvenanceClassifierRow(string action) =>
        action is "divide_wall_layer" or "create_wall_parts" or "offset_part_face";

    /// <summary>The row's model element; delete rows yield null without a document lookup.</summary>
    internal static Autodesk.Revit.DB.Element? RowElement(Autodesk.Revit.DB.Document doc, Models.CreatedElement ce) =>
        IsDeleteAction(ce.Action) ? null : doc.GetElement(new Autodesk.Revit.DB.ElementId(ce.RevitElementId));
}
