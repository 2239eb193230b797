using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Revit implementation of <see cref="IFootprintProvenanceReader"/> — the verb-agnostic provenance
/// reader shared by the delete and the layer remove.
/// A target read at harvest time answers from that reading; anything else is classified live. An
/// element that no longer exists is unreadable.
/// </summary>
internal sealed class RevitFootprintReader : IFootprintProvenanceReader
{
    private readonly Document _doc;
    // The wall component slots taken at plan time — the same positions the plan indexed.
    private readonly IReadOnlyList<Wall> _wallSlots;
    private readonly IReadOnlySet<long> _createdIds;
    // The harvest's classifications, keyed by target, so the footprint and the harvest decide
    // from one reading.
    private readonly IReadOnlyDictionary<RowTargetRef, RowReading> _preRead;
    // First-hit-wins readings keyed by the element they hold: a later read of the same element
    // never contradicts the harvest.
    private readonly Dictionary<long, RowReading> _preReadByElement;

    internal RevitFootprintReader(
        Document doc,
        IReadOnlyList<Wall> wallSlots,
        IReadOnlySet<long> createdIds,
        IReadOnlyDictionary<RowTargetRef, RowReading> preRead)
    {
        _doc = doc;
        _wallSlots = wallSlots;
        _createdIds = createdIds;
        _preRead = preRead;
        // Several targets can resolve to one element, e.g. once by id and once by syncId. Only the
        // first reading in the harvest's enumeration order is kept for that element.
        _preReadByElement = preRead.Values
            .Where(r => r.ElementId.HasValue)
            .GroupBy(r => r.ElementId!.Value)
            .ToDictionary(g => g.Key, g => g.First());
    }

    /// <summary>The harvest's classifications, keyed by target: every element, syncId and layer
    /// target of the batch is resolved — before any remove runs — and classified by the same
    /// provenance logic <see cref="Read"/> uses. An unresolvable target gets no reading.
    /// </summary>
    internal static Dictionary<RowTargetRef, RowReading> PreRead(
        Document doc, IReadOnlyList<Models.ElementCommand> batch)
    {
        var readings = new Dictionary<RowTargetRef, RowReading>();
        foreach (var c in batch)
        {
            var target = FootprintRowTargets.Of(c);
            if (target.Kind is not (RowTargetKind.Id or RowTargetKind.SyncId
                    or RowTargetKind.LayerParts))
                continue;
            // A target repeated in the batch is read only once.
            if (readings.ContainsKey(target)) continue;
            if (target.Kind == RowTargetKind.LayerParts)
            {
                // Harvest time means before any remove runs, so each part classifies by its
                // own provenance.
                var leaves = LayerLeaves(doc, target);
                // If no leaf resolves, the layer gets no reading, so Read classifies it live
                // later.
                if (leaves.Count > 0)
                    readings[target] = FootprintRowTargets.Worst(
                        leaves.Select(ReadElement).ToList());
            }
            else
            {
                var element = Resolve(doc, target);
                if (element is not null) readings[target] = ReadElement(element);
                // Unresolvable: no reading is pre-read — Read() reports Unreadable at batch time.
            }
        }

        return readings;
    }

    public RowReading Read(RowTargetRef target)
    {
        if (_preRead.TryGetValue(target, out var harvested)) return harvested;
        // A target absent from the harvest is classified fresh.
        if (target.Kind == RowTargetKind.LayerParts)
        {
            var leaves = LayerLeaves(_doc, target);
            // For a live read, a part whose id is in _createdIds counts as Agent without reading
            // its stored provenance.
            return FootprintRowTargets.Worst(leaves.Select(p =>
                _createdIds.Contains(p.Id.Value)
                    ? new RowReading(p.Id.Value, RowProvenance.Agent)
                    : ReadElement(p)).ToList());
        }

        // A slot outside the plan-time list gives no element, so it reads as Unreadable instead of
        // throwing.
        Element? element = target.Kind is RowTargetKind.Id or RowTargetKind.SyncId
            ? Resolve(_doc, target)
            : target.Kind == RowTargetKind.WallSlot
              && target.Slot is { } slot && slot >= 0 && slot < _wallSlots.Count
                ? _wallSlots[slot]
                : null;
        if (element is null) return new RowReading(null, RowProvenance.Unreadable);
        // The first reading of an element decides it, so every row it spans agrees.
        if (_preReadByElement.TryGetValue(element.Id.Value, out var sameElement)) return sameElement;
        if (_createdIds.Contains(element.Id.Value))
            return new RowReading(element.Id.Value, RowProvenance.Agent);
        return ReadElement(element);
    }

    /// <summary>
    /// The leaf part-walls of one identified layer row, live. Empty when the identity or the wall
    /// no longer resolves.
    /// </summary>
    private static List<Element> LayerLeaves(Document doc, RowTargetRef target)
    {
        if (string.IsNullOrWhiteSpace(target.SyncId) || target.Layer is not { } layerNum) return new();
        if (Resolve(doc, target) is not Wall wall) return new();
        return Revit.DivideWallLayerService.LeafPartsOfLayer(doc, wall, layerNum);
    }

    /// <summary>
    /// Resolve one target: the live element at its element id when there is one, else the single
    /// element whose syncId is the targeted one (none when it is missing or not unique).
    /// </summary>
    private static Element? Resolve(Document doc, RowTargetRef target)
    {
        // An id that no longer resolves falls back to the syncId lookup.
        if (target.ElementId is { } id)
        {
            var byId = doc.GetElement(new ElementId(id));
            if (byId is not null) return byId;
        }

        if (string.IsNullOrWhiteSpace(target.SyncId)) return null;
        // Two matches are enough to tell a unique syncId from a duplicated one. Each match is
        // rechecked with an exact ordinal comparison.
        var matches = Revit.SharedParameterHelper.WithSyncId(doc, target.SyncId!)
            .Where(e => string.Equals(
                Revit.SharedParameterHelper.ReadSyncId(e), target.SyncId, StringComparison.Ordinal))
            .Take(2).ToList();
        return matches.Count == 1 ? matches[0] : null;
    }

    private static RowReading ReadElement(Element element)
    {
        var provenance = AgentProvenance.ReadNow(element);
        var row = provenance.IsAgent
            ? RowProvenance.Agent
            // Only an unreadable record is Unreadable; any other non-agent answer is User.
            : provenance.Why == AgentProvenance.Why.Unreadable
                ? RowProvenance.Unreadable
                : RowProvenance.User;
        return new RowReading(element.Id.Value, row);
    }
}
