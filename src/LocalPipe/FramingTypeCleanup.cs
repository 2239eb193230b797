namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Decides whether framing types may be deleted: a type with any member that is not ours
/// is refused.
/// </summary>
internal static class FramingTypeCleanup {
    internal const string Kind = "framing_type";
    internal const string Key = "framingTypes";

    /// <summary>One framing type member, with whether it is ours.</summary>
    internal readonly record struct Instance(long Id, bool Ours);

    /// <param name="ForeignIds">The type's members that are not ours, deduped.
    /// Deleting a type deletes every instance of it, so any foreign member refuses the
    /// whole type.</param>
    internal readonly record struct Decision(long TypeId, IReadOnlyList<long> ForeignIds, int Count) {
        /// <summary>
        /// A single foreign member refuses the whole type.
        /// </summary>
        internal bool Skip => ForeignIds.Count > 0;
    }

    internal static Decision Decide(long typeId, IReadOnlyCollection<Instance> instances) {
        // Dedup by id: a member is ours only if every report of it says so.
        List<Instance> distinct = instances.GroupBy(i => i.Id)
            .Select(g => new Instance(g.Key, g.All(i => i.Ours)))
            .ToList();
        // The ids are sorted ascending, so the output does not depend on report order.
        List<long> foreign = distinct.Where(i => !i.Ours).Select(i => i.Id).Order().ToList();
        // The count is the type plus its distinct members. For example, reports (5, ours), (5, not
        // ours) and (7, ours) give 2 members, foreign id 5, and a count of 3.
        return new Decision(typeId, foreign, 1 + distinct.Count);
    }

    /// <summary>The apply ceiling: the larger of the preview count and the type-and-member
    /// counts of the decisions.</summary>
    internal static int CeilingCount(int previewCount, IEnumerable<Decision> decisions) =>
        Math.Max(previewCount, decisions.Sum(d => d.Count));

    /// <summary>A whole-request refusal naming every skipped type, or <c>null</c> when none
    /// is skipped.</summary>
    internal static Dictionary<string, object?>? RefusalPayload(
        string? requestId, IEnumerable<Decision> decisions) {
        // The skipped types are ordered by type id so the listing is stable.
        List<Decision> skipped = decisions.Where(d => d.Skip).OrderBy(d => d.TypeId).ToList();
        if (skipped.Count == 0) return null;
        // A member is counted once per type that lists it.
        int foreign = skipped.Sum(d => d.ForeignIds.Count);
        return new Dictionary<string, object?> {
            ["type"] = "error_response", ["requestId"] = requestId,
            ["message"] = $"{skipped.Count} framing type(s) an Dralelor row created carry {foreign} member(s) that are not "
                        + "ours; deleting a type deletes every member on it. Nothing was deleted, and no confirm overrides this: "
                        + "a person clears or retypes those members in Revit.",
            ["code"] = "owned_foreign", [Key] = Rows(skipped)
        };
    }

    /// <summary>Attaches the skipped types to a preview reply.</summary>
    internal static Dictionary<string, object?> WithPreview(
        Dictionary<string, object?> reply, IEnumerable<Decision> decisions) {
        List<Decision> skipped = decisions.Where(d => d.Skip).OrderBy(d => d.TypeId).ToList();
        // The reply is changed in place. Its key is left untouched when nothing is skipped.
        if (skipped.Count > 0) reply[Key] = Rows(skipped);
        return reply;
    }

    private static List<Dictionary<string, object?>> Rows(IEnumerable<Decision> skipped) =>
        skipped.Select(d => new Dictionary<string, object?> {
            ["typeId"] = d.TypeId, ["foreignCount"] = d.ForeignIds.Count,
            ["foreignIds"] = d.ForeignIds
        }).ToList();
}
