using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Reconciles one wall layer's vertical division in the document: resolves the host wall,
/// reads the layer and its current division, and keeps a map from sketch curves to joint
/// refs as an Extensible Storage entity on the division's <b>PartMaker</b>.
/// </summary>
internal static partial class DivideWallLayerService
{
    // Schema / field for the persistent map.
    internal const string JointMapSchemaName = "Dralelor_DivisionJoints";

    private static Guid DralelorGuid(string name)
        => DralelorParameterIds.TryGetGuid(name, out var g) ? g : throw new InvalidOperationException($"no GUID for {name}");

    private const string FieldEntries = "Entries";
    private const char EntrySeparator = '\u001F'; // ASCII unit separator: cannot occur in a number or a word.
    internal const string FallbackLeaveAlone = "leave_alone";
    internal const string FallbackRefused = "refused";
    internal const string FallbackNoJoints = "no_joints";
    internal const string FallbackNoParts = "no_parts";
    internal const string FallbackMakers = "makers";
    internal const string FallbackNoLeaf = "no_leaf";
    internal const string FallbackMultiLeaf = "multi_leaf";
    internal const string FallbackSharedLayer = "shared_layer";
    internal const string FallbackAlone = "alone";
    internal const string FallbackTried = "tried";

    [ThreadStatic] private static string _step;
    [ThreadStatic] private static long _stepMark;

    internal const int UnmatchedLogCap = 12;

    /// <summary>
    /// The wall this row divides: the single wall carrying <paramref name="ownerRef"/> as its
    /// sync id, resolved to its framing host. Throws BatchElementException when no wall or
    /// more than one wall carries it.
    /// </summary>
    internal static Wall ResolveHost(Document doc, string ownerRef)
    {
        // Both lookups are filtered again by an exact ordinal compare, so only walls whose sync id
        // equals ownerRef match.
        var matches = (SpeedSwitches.On("divide_host_walls_only")
            ? SharedParameterHelper.WallsWithSyncId(doc, ownerRef)
            : SharedParameterHelper.WithSyncId(doc, ownerRef).OfType<Wall>())
            .Where(w => string.Equals(SharedParameterHelper.ReadSyncId(w), ownerRef, StringComparison.Ordinal))
            .ToList();
        if (matches.Count == 0)
        {
            throw new BatchElementException("host_not_found",
                $"divide_wall_layer: no wall carries DRALELOR - Sync ID '{ownerRef}' in this document.");
        }
        if (matches.Count > 1)
        {
            throw new BatchElementException("host_not_usable",
                $"divide_wall_layer: {matches.Count} walls carry DRALELOR - Sync ID '{ownerRef}'; the host is ambiguous.");
        }
        // The wall returned is the framing host, which may differ from the wall carrying the sync
        // id.
        return FramingHostResolver.Resolve(doc, matches[0].Id.Value);
    }

    /// <summary>Snapshot the layer the caller wants divided.</summary>
    internal static DivideWallLayerPlan.LayerFacts ReadLayer(Document doc, Wall wall, int layerIndex)
    {
        var layers = wall.WallType.GetCompoundStructure()?.GetLayers();
        // A missing compound structure counts as zero layers, so any index is a mismatch.
        if (layers is null || layerIndex < 0 || layerIndex >= layers.Count)
        {
            // The row names a layer this wall does not have.
            var detail = DivideWallLayerRow.LayerIndexMismatchDetail(layerIndex, layers?.Count ?? 0);
            throw new BatchElementException("layer_mismatch",
                $"layerIndex {layerIndex} names no layer: the wall has {layers?.Count ?? 0}",
                detail);
        }
        var l = layers[layerIndex];
        // No material, or a material element that cannot be found, gives a null name.
        var material = l.MaterialId == ElementId.InvalidElementId ? null : doc.GetElement(l.MaterialId)?.Name;
        return new DivideWallLayerPlan.LayerFacts(l.Function.ToString(), l.Width, material);
    }

    /// <summary>Refuse when the layer is not the one the plan was made against.</summary>
    internal static void CheckLayer(DivideWallLayerRow row, DivideWallLayerPlan.LayerFacts actual)
    {
        var mismatches = DivideWallLayerPlan.LayerMismatches(row.Check, actual);
        if (mismatches.Count == 0)
        {
            return;
        }
        throw new BatchElementException("layer_mismatch",
            $"divide_wall_layer: layer {row.LayerIndex} is not the layer the plan was made against ({string.Join(", ", mismatches)}).",
            DivideWallLayerRow.LayerMismatchDetail(row.LayerIndex, mismatches, actual));
    }

    /// <summary>
    /// Read the layer's current division: its leaves, their division makers, and the joints
    /// our map names, projected onto the row's frame. Sketch curves the map does not name
    /// are counted as foreign.
    /// </summary>
    internal static Found Read(
        Document doc, DivideWallLayerRow row, Wall wall, DivideWallLayerPlan.LayerFacts actual)
    {
        var parts = new List<Part>();
        // Assumes a compound structure; every caller here has already passed ReadLayer on this
        // wall, which throws when it is null.
        var layerWidths = wall.WallType.GetCompoundStructure().GetLayers()
            .Select(l => l.Width).ToList();              // index == stored layerIndex
        var resolved = ResolveParts(doc, wall, layerWidths).Item1;
        var ourLeafIds = resolved.Where(t => t.Item2.Layer == row.LayerIndex).Select(t => t.Item1.ElementId).ToHashSet();

        // With includePartsWithAssociatedParts false and includeAllChildren true, only leaf parts
        // come back, from every generation of division; parents that were themselves divided are
        // left out.
        foreach (var id in PartUtils.GetAssociatedParts(doc, wall.Id, false, true))
        {
            if (ourLeafIds.Contains(id.Value) && doc.GetElement(id) is Part part)
            {
                parts.Add(part);
            }
        }

        // The division makers of those leaves, deduped by element id.
        var makers = DivisionMakersOf(parts);

        // And from those makers, the curves and the map.
        var ours = new List<DivideWallLayerPlan.Joint>();
        var curveElement = new Dictionary<string, ElementId>(StringComparer.Ordinal);
        var foreign = 0;
        foreach (var maker in makers)
        {
            var map = ReadJointMap(maker);
            foreach (var id in SketchCurveIds(doc, maker))
            {
                // Non-model curves and curves without geometry are counted neither as ours nor as
                // foreign.
                if (doc.GetElement(id) is not ModelCurve mc || mc.GeometryCurve is not { } c)
                {
                    continue;
                }
                // Any curve the map does not name counts as foreign and can make PlanCounts refuse
                // the row.
                if (!map.TryGetValue(id.Value, out var jointRef))
                {
                    foreign++;
                    continue;
                }
                // The first maker in parts order keeps the joint; later makers' curves for the
                // same ref are skipped.
                if (curveElement.ContainsKey(jointRef))
                {
                    continue; // the same joint curve swept by a second maker — count it once
                }
                // Start and end follow the curve's own end points 0 and 1, so its direction is
                // kept.
                var curveStart = row.Frame.Project(ToV3(c.GetEndPoint(0)));
                var curveEnd = row.Frame.Project(ToV3(c.GetEndPoint(1)));
                ours.Add(new(jointRef, curveStart, curveEnd));
                curveElement[jointRef] = id;
            }
        }

        return new Found(wall, parts, makers, ours, curveElement, foreign, actual);
    }

    private static List<PartMaker> DivisionMakersOf(IEnumerable<Part> parts)
    {
        var makers = new List<PartMaker>();
        foreach (var part in parts)
        {
            var m = part.PartMaker;
            // Parts with no maker or a non-division maker are skipped; each maker is kept once, in
            // first-seen order.
            if (m is not null && IsDivision(m) && makers.All(x => x.Id.Value != m.Id.Value))
            {
                makers.Add(m);
            }
        }
        return makers;
    }

    /// <summary>
    /// Whether a PartMaker divides a volume (a division), judged by whether it yields a
    /// divide-volume method.
    /// </summary>
    private static bool IsDivision(PartMaker maker)
    {
        try
        {
            // Revit raises ArgumentException for a maker that is not a division. Other exceptions
            // propagate.
            return PartUtils.GetPartMakerMethodToDivideVolumeFW(maker) is not null;
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            return false; // not a division maker
        }
    }

    /// <summary>
    /// The ids of every division PartMaker behind this wall's parts.
    /// </summary>
    internal static HashSet<long> DivisionMakerIds(Document doc, Wall wall)
    {
        // Keyed by the id's value.
        var ids = new HashSet<long>();
        foreach (var id in PartUtils.GetAssociatedParts(doc, wall.Id, false, true))
        {
            if (doc.GetElement(id) is Part p && p.PartMaker is { } m && IsDivision(m))
            {
                ids.Add(m.Id.Value);
            }
        }
        return ids;
    }

    /// <summary>
    /// Find the division's PartMaker after DivideParts: the returned id while it is still a
    /// valid division maker, else the only new division maker, else the one new maker
    /// whose sources include <paramref name="leafId"/>. Throws when none of these holds.
    /// </summary>
    private static PartMaker? ReacquireMaker(Document doc, Wall wall, ElementId? makerId, HashSet<long> makersBefore, long? leafId = null)
    {
        // IsValidObject is checked before IsDivision because DivideParts can leave the returned id
        // pointing at a deleted element.
        if (makerId is { } && doc.GetElement(makerId) is PartMaker m && m.IsValidObject && IsDivision(m))
        {
            return m;
        }

        // makersBefore must be taken before DivideParts, or the new maker is not recognised as
        // new.
        var maker = DivisionMakerIds(doc, wall).Where(id => !makersBefore.Contains(id)).ToList();
        if (maker.Count == 1 && doc.GetElement(new ElementId(maker[0])) is PartMaker onlyMaker)
        {
            return onlyMaker;
        }
        // The leaf narrows the choice only when there are several new makers; with none, this
        // falls through to the throw.
        if (leafId is { } leaf && maker.Count > 1)
        {
            var ours = maker
                .Select(id => doc.GetElement(new ElementId(id)) as PartMaker)
                .Where(m => m is not null && m.GetSourceElementIds().Any(s => s.HostElementId.Value == leaf))
                .ToList();
            if (ours.Count == 1)
            {
                return ours[0];
            }
        }

        throw new InvalidOperationException(
            $"divide_wall_layer: after DivideParts on wall {wall.Id.Value} the division's PartMaker could not be found again " +
            $"(returned id {makerId?.Value.ToString() ?? "none"}, {maker.Count} new division maker(s)). Nothing was changed.");
    }

    /// <summary>
    /// Every ModelCurve in every sketch the maker depends on; the map keys onto exactly
    /// this set.
    /// </summary>
    internal static IEnumerable<ElementId> SketchCurveIds(Document doc, PartMaker maker)
    {
        foreach (var sid in maker.GetDependentElements(new ElementClassFilter(typeof(Sketch))))
        {
            if (doc.GetElement(sid) is not Sketch sketch)
            {
                continue;
            }
            foreach (var id in sketch.GetAllElements())
            {
                // Only model curves are yielded; other sketch elements are ignored, so the map
                // never keys onto them.
                if (doc.GetElement(id) is ModelCurve)
                {
                    yield return id;
                }
            }
        }
    }

    private static DivideWallLayerPlan.V3 ToV3(XYZ p) => new(p.X, p.Y, p.Z);

    // ---- the persistent joint map ---------------------------------------------------

    private static Schema JointMapSchema()
    {
        // Reuse the registered schema, so every maker's entity shares one schema; a new one is
        // built only when none is registered.
        var existing = Schema.Lookup(JointMapSchemaGuid);
        if (existing is not null)
        {
            return existing;
        }
        var builder = new SchemaBuilder(JointMapSchemaGuid);
        builder.SetSchemaName(JointMapSchemaName);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddArrayField(FieldEntries, typeof(string));
        return builder.Finish();
    }

    /// <summary>The stored {sketch-curve id → joint ref}. Empty when unmapped.</summary>
    internal static Dictionary<long, string> ReadJointMap(PartMaker maker)
    {
        var map = new Dictionary<long, string>();
        // Lookup — never JointMapSchema() (which CREATES the schema). A reader must not
        // mutate the project.
        var schema = Schema.Lookup(JointMapSchemaGuid);
        // No registered schema or no entity on the maker both mean an empty map.
        if (schema is null)
        {
            return map;
        }
        var entity = maker.GetEntity(schema);
        if (!entity.IsValid())
        {
            return map;
        }
        foreach (var entry in entity.Get<IList<string>>(FieldEntries))
        {
            // The id must be a non-empty number before the first separator; anything else is
            // skipped. Everything after that separator is the joint ref. On a duplicate id the
            // later entry wins.
            var sep = entry.IndexOf(EntrySeparator);
            if (sep > 0 && long.TryParse(entry.AsSpan(0, sep), out var sketchCurveId))
            {
                map[sketchCurveId] = entry[(sep + 1)..];
            }
        }
        return map;
    }

    /// <summary>Replace the maker's map with <paramref name="map"/>, keyed by sketch-curve ElementId.</summary>
    internal static void WriteJointMap(PartMaker maker, IReadOnlyDictionary<long, string> map)
    {
        // A fresh entity replaces the whole stored map rather than merging into it. SetEntity
        // changes the document and needs an open transaction.
        var entity = new Entity(JointMapSchema());
        // Sorted by key so the same map always writes the same list, e.g. id 4711 with ref "J2" is
        // stored as "4711", the separator, then "J2".
        entity.Set<IList<string>>(FieldEntries, map.OrderBy(kv => kv.Key)
            .Select(kv => kv.Key.ToString() + EntrySeparator + kv.Value).ToList());
        maker.SetEntity(entity);
    }

    /// <summary>
    /// The counts a row would produce, read-only: nothing is written.
    /// </summary>
    internal static DivideWallLayerPlan.Counts Preview(Document doc, ElementCommand cmd)
    {
        var row = DivideWallLayerRow.Parse(cmd);
        var host = ResolveHost(doc, row.OwnerRef);
        var actual = ReadLayer(doc, host, row.LayerIndex);
        CheckLayer(row, actual);                       // raised from the SNAPSHOT, before Read
        // Without parts there is nothing to read: counts with no diff, no stored or foreign joints
        // and no redivide.
        if (!PartUtils.HasAssociatedParts(doc, host.Id))
        {
            return DivideWallLayerPlan.CountsFor(null, row.Joints, 0, 0, row.ReplaceForeign, false, row.Pieces.Count);
        }
        var found = Read(doc, row, host, actual);
        if (found.Makers.Count == 0)
        {
            return DivideWallLayerPlan.CountsFor(null, row.Joints, 0, 0, row.ReplaceForeign, false, row.Pieces.Count);
        }
        return PlanCounts(row, found).Counts;
    }

    /// <summary>
    /// The row's current division state, read-only. <see cref="DivideRowClass.DivisionState.Unreadable"/>
    /// when the read throws.
    /// </summary>
    internal static DivideRowClass.DivisionState ReadDivisionState(Document doc, ElementCommand cmd)
    {
        // Any exception, host and layer errors included, yields Unreadable. CheckLayer is not run
        // here, so a layer that differs from the plan still yields a state.
        try
        {
            var row = DivideWallLayerRow.Parse(cmd);
            var host = ResolveHost(doc, row.OwnerRef);
            var actual = ReadLayer(doc, host, row.LayerIndex);
            // E.g. wall 1234, layer 2 gives "1234:2".
            var stamp = $"{host.Id.Value}:{row.LayerIndex}"; // the join key across reads
            if (!PartUtils.HasAssociatedParts(doc, host.Id))
            {
                // No parts still reads as a known state, with zero makers and zero pieces.
                return new(true, stamp, 0, 0);
            }
            var found = Read(doc, row, host, actual);
            if (found.Makers.Count == 0)
            {
                return new(true, stamp, 0, 0);
            }
            return new(true, stamp, found.Makers.Count, RedividePieces(doc, host, found));
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"[DivideWallLayer] evt=division_state_unreadable {cmd.BimElementId}: {ex.GetType().Name}: {ex.Message}");
            return DivideRowClass.DivisionState.Unreadable;
        }
    }

    /// <summary>
    /// The leaf count after a division: the largest of the leaves read, the parts owned by
    /// the makers, and the cascade size less the makers.
    /// </summary>
    private static int RedividePieces(Document doc, Wall wall, Found found)
        => Math.Max(Math.Max(found.Leaves.Count, OwnedByMakers(doc, wall, found)), CascadeSizeOf(found) - found.Makers.Count);

    /// <summary>
    /// The counts and the state from ONE read. No writes. State is
    /// <see cref="DivideRowClass.DivisionState.Unreadable"/> when reading it throws.
    /// </summary>
    internal static (DivideWallLayerPlan.Counts Counts, DivideRowClass.DivisionState State) PreviewAndState(Document doc, ElementCommand cmd)
    {
        var row = DivideWallLayerRow.Parse(cmd);
        var host = ResolveHost(doc, row.OwnerRef);
        var actual = ReadLayer(doc, host, row.LayerIndex);
        CheckLayer(row, actual);
        var stamp = $"{host.Id.Value}:{row.LayerIndex}";
        if (!PartUtils.HasAssociatedParts(doc, host.Id))
        {
            return (DivideWallLayerPlan.CountsFor(null, row.Joints, 0, 0, row.ReplaceForeign, false, row.Pieces.Count),
                    new(true, stamp, 0, 0));
        }
        var found = Read(doc, row, host, actual);
        if (found.Makers.Count == 0)
        {
            return (DivideWallLayerPlan.CountsFor(null, row.Joints, 0, 0, row.ReplaceForeign, false, row.Pieces.Count),
                    new(true, stamp, 0, 0));
        }
        // PlanCounts stays outside the try, so a foreign-joint refusal reaches the caller; only a
        // failure while computing the state degrades to Unreadable.
        var counts = PlanCounts(row, found).Counts;
        DivideRowClass.DivisionState state;
        try
        {
            state = new(true, stamp, found.Makers.Count, RedividePieces(doc, host, found));
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"[DivideWallLayer] evt=division_state_unreadable {cmd.BimElementId}: {ex.GetType().Name}: {ex.Message}");
            state = DivideRowClass.DivisionState.Unreadable;
        }
        return (counts, state);
    }

    /// <summary>
    /// How many of the wall's parts come from one of the found makers.
    /// </summary>
    private static int OwnedByMakers(Document doc, Wall wall, Found found)
    {
        var makerIds = found.Makers.Select(m => m.Id.Value).ToHashSet();
        // Counts leaf parts only, and only those whose direct maker is one of the found makers.
        return PartUtils.GetAssociatedParts(doc, wall.Id, false, true)
            .Count(id => doc.GetElement(id) is Part p && p.PartMaker is { } m
                && makerIds.Contains(m.Id.Value));
    }

    /// <summary>
    /// The cascade size over the makers and every element that depends on them.
    /// </summary>
    private static int CascadeSizeOf(Found found)
        => DivideRowClass.CascadeSize(
            found.Makers.Select(m => m.Id.Value),
            found.Makers.SelectMany(m => m.GetDependentElements(null)).Select(id => id.Value));

    /// <summary>Classify every joint against the map, and enforce the foreign-joint refusal.</summary>
    private static ReconcilePlan PlanCounts(DivideWallLayerRow row, Found found)
    {
        // The refusal is checked before diffing, so a refused row produces no counts.
        if (DivideWallLayerPlan.RefusesForeign(found.ForeignJoints, row.ReplaceForeign))
        {
            throw new BatchElementException("division_edited_by_user",
                $"divide_wall_layer: layer {row.LayerIndex}'s division carries {found.ForeignJoints} joint(s) a person drew.",
                DivideWallLayerRow.ForeignJointsDetail(row.LayerIndex, found.ForeignJoints));
        }
        var diff = DivideWallLayerPlan.Diff(found.StoredOurs, row.Joints);
        // Unchanged only when all four diff lists are empty.
        var unchanged = diff.Rekeys.Count == 0 && diff.Moved.Count == 0 && diff.Removed.Count == 0 && diff.Added.Count == 0;
        // Redivide when a joint is added, when foreign joints exist and the row asks to replace
        // them, or when several makers share the division and anything changed. Moves, removals or
        // rekeys on a single maker alone do not redivide.
        var redivide = diff.Added.Count > 0
            || (found.ForeignJoints > 0 && row.ReplaceForeign)
            || (found.Makers.Count > 1 && !unchanged);
        return new ReconcilePlan(diff, redivide,
            DivideWallLayerPlan.CountsFor(diff, row.Joints, found.StoredOurs.Count, found.ForeignJoints, row.ReplaceForeign, redivide, row.Pieces.Count));
    }
}
