using System;
using System.Collections.Generic;
using System.Linq;

namespace Dralelor.RevitPlugin.Revit
{
    /// <summary>
    /// The material-bearing fact of the "Dralelor Framing" read: every member the host
    /// edit could have changed, with just enough to re-anchor it — the OWNING
    /// element's own syncId, the bound, the member's world endpoints and its
    /// wall-local span. Layer pieces (Generic Model DirectShapes) and the walls
    /// joined to the host travel in the same payload.
    /// </summary>
    internal static class HostFramingRead
    {
        // The two row shapes, emitted explicitly on layer rows (a family member
        // and a direct shape must never be confused for one another).
        internal const string SourceFamily = "family";
        /// <summary>
        /// Only piece rows carry this value; layer family rows carry SourceFamily.
        /// </summary>
        internal const string SourceDirectShape = "direct_shape";

        // Every category a layer piece lives under.
        internal static readonly IReadOnlyList<string> LayerCategories =
            new[] { "OST_GenericModel" };
        // Every category a sync-carrying framing member can wear.
        internal static readonly IReadOnlyList<string> FramingCategories =
            new[] { "OST_StructuralFraming", "OST_StructuralColumns" };

        // Is the bound fully in hand for the framing categories?
        internal static bool BoundOnFraming(DralelorParameterState state, IReadOnlyCollection<string> unavailableCategories)
        {
            // Both framing categories must pass, so one missing or unavailable category fails the
            // whole framing bound.
            return BoundOn(state, unavailableCategories, FramingCategories);
        }
        // A per-category question, so no status line asks a fact of every
        // category when only one is in hand.
        internal static bool BoundOn(DralelorParameterState state, IReadOnlyCollection<string> unavailableCategories,
            IReadOnlyList<string> categories)
        {
            // True only when the state exists, is defined and instance-bound, and no asked
            // category is missing or unavailable; an empty category list leaves only the state
            // checks.
            return state != null && state.Defined && state.InstanceBound &&
                   categories.All(c => !state.MissingCategories.Contains(c) && !unavailableCategories.Contains(c));
        }

        // ---- assembly ------------------------------------------------------

        internal sealed record Bound(bool SyncId, bool Origin, bool PlanFingerprint, bool OwnerRef);

        // The host facts the read needs.
        internal sealed record Host(long HostId, string UniqueId, string SyncId, HostFramingEnvelope.Wall Wall);

        /// <summary>
        /// This is a value type, so a member's endpoints are copied with the record and have no
        /// shared identity.
        /// </summary>
        internal readonly record struct World(double X, double Y, double Z);

        /// <summary>
        /// OffsetFromLevelFt and LevelUniqueId are optional so that framing members can be built
        /// without level data.
        /// </summary>
        internal sealed record Member(
            long ElementId,
            string UniqueId,
            string Category,
            string FamilyName,
            string FamilyType,
            World Start,
            World End,
            HostFramingEnvelope.Local LocalStart,
            HostFramingEnvelope.Local LocalEnd,
            string SyncId,
            string Origin,
            string PlanFingerprint,
            string OwnerRef,
            double? OffsetFromLevelFt = null,
            string LevelUniqueId = null);

        // A Generic Model DirectShape layer piece: its footprint comes from its
        // bounding box, because a body has no instance width and no axis parameters.
        internal sealed record Piece(
            long ElementId,
            string UniqueId,
            string Category,
            string Kind,
            string Label,
            string MaterialName,
            World BoxMin,
            World BoxMax,
            HostFramingEnvelope.Local LocalCentre,
            string SyncId,
            string Origin,
            string PlanFingerprint,
            string OwnerRef,
            string FillId,
            string GenerationId);

        // Which piece stamps are bound and may be read.
        internal sealed record PieceBound(bool FillId, bool GenerationId);

        // One element carrying a syncId — the census input.
        internal sealed record Carrier(long Id, string SyncId);

        // One row of the host-documents pull: the syncId-carrying family members
        // and, on a layered host, the GenericModel DirectShapes.
        internal static Dictionary<string, object> Assemble(
            Host host,
            Bound bound,
            Bound layerBound,
            string expectedOrigin,
            IReadOnlyCollection<Carrier> carriers,
            IReadOnlyCollection<HostFramingEnvelope.JoinedWall> joined,
            IReadOnlyCollection<Member> candidates,
            IReadOnlyCollection<Member> layerCandidates,
            IReadOnlyCollection<Piece> pieces = null,
            PieceBound pieceBound = null,
            IReadOnlyList<Dictionary<string, object>> layerParts = null)
        {
            // --- census: syncId -> every carrier holding it ------------------
            // A host syncId in N+1 elements is shared with N others; the ids are
            // distinct and ascending.
            var census = carriers
                .Where(c => !string.IsNullOrEmpty(c.SyncId))
                .GroupBy(c => c.SyncId, StringComparer.Ordinal)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(c => c.Id).Distinct().Order().ToList(),
                    StringComparer.Ordinal);

            // An unbound syncId or an empty value leaves this null, and then no footprint match
            // can rest on the host syncId.
            var hostSyncId = bound.SyncId ? Value(host.SyncId) : null;
            // The census ids are distinct and ascending, so dropping the host keeps the list
            // ascending. Example: carriers 7, 3 and 12 share the host's syncId and the host is 7,
            // giving [3, 12] and a syncIdCount of 3.
            var hostSyncIdSharedWith = hostSyncId != null && census.TryGetValue(hostSyncId, out var census0)
                ? census0.Where(id => id != host.HostId).ToList()
                : new List<long>();

            // With no piece bound given, fillId and generationId are never read from pieces.
            var pieceBound2 = pieceBound ?? new PieceBound(false, false);

            // Members are kept only when their footprint matches the host; the
            // owner reference is read only while the governing bound allows it.
            List<Dictionary<string, object>> Rows(IEnumerable<Member> from, Bound governing, bool layer = false) =>
                from
                    .Select(m => (m, ownerRef: governing.OwnerRef ? Value(m.OwnerRef) : null))
                    .Select(x => (x.m, x.ownerRef, matchedBy: HostFramingEnvelope.MatchedBy(
                            host.Wall, x.m.LocalStart, x.m.LocalEnd, x.ownerRef, hostSyncId)
                        .Order(StringComparer.Ordinal).ToList()))
                    .Where(x => x.matchedBy.Count > 0)
                    .OrderBy(x => x.m.ElementId)
                    .Select(x => MemberRow(x.m, governing, census, x.ownerRef, x.matchedBy, layer))
                    .ToList();

            // A piece has no axis, so its local centre is passed as both ends and is matched as a
            // single point. Its owner reference is read under the layer bound. Piece rows are put
            // in order only after they are merged with the layer family rows.
            var pieceRows = (pieces ?? Array.Empty<Piece>())
                .Select(p => (p, ownerRef: layerBound.OwnerRef ? Value(p.OwnerRef) : null))
                .Select(x => (x.p, x.ownerRef, matchedBy: HostFramingEnvelope.MatchedBy(
                        host.Wall, x.p.LocalCentre, x.p.LocalCentre, x.ownerRef, hostSyncId)
                    .Order(StringComparer.Ordinal).ToList()))
                .Where(x => x.matchedBy.Count > 0)
                .Select(x => PieceRow(x.p, layerBound, pieceBound2, census, x.ownerRef, x.matchedBy))
                .ToList();

            // Framing members use the main bound and carry no source or level fields. Layer rows
            // from either source are merged and sorted on the boxed long elementId that both row
            // builders store.
            var members = Rows(candidates, bound);
            // Layer family rows and piece rows, in one element-id order.
            var layerElements = Rows(layerCandidates, layerBound, true)
                .Concat(pieceRows)
                .OrderBy(r => (long)r["elementId"])
                .ToList();

            // Joins of kind "x" are left out. For each joined element an end join is preferred,
            // then the lowest End, with a null End sorted last. The end is reported only on an end
            // join, and the joined syncId only while the main bound allows it.
            return new Dictionary<string, object>
            {
                ["host"] = new Dictionary<string, object>
                {
                    ["hostId"] = host.HostId,
                    ["uniqueId"] = host.UniqueId,
                    ["syncId"] = hostSyncId,
                    ["syncIdCount"] = hostSyncId == null ? 0 : hostSyncIdSharedWith.Count + 1, // the N+1
                    ["lengthFt"] = host.Wall.LengthFt,
                    ["heightFt"] = host.Wall.HeightFt,
                    ["wMinFt"] = host.Wall.WMinFt,
                    ["wMaxFt"] = host.Wall.WMaxFt,
                },
                // The bound the rows rest on — the reader validates it on every completion.
                ["dralelorBound"] = BoundKeys(bound),
                ["layerDralelorBound"] = BoundKeys(layerBound),
                ["layerPieceBound"] = new Dictionary<string, object>
                {
                    ["fillId"] = pieceBound2.FillId,
                    ["generationId"] = pieceBound2.GenerationId,
                },
                ["expectedOrigin"] = Value(expectedOrigin),
                ["envelopeToleranceFt"] = 0.0026041666666666665,
                ["crossingsRead"] = false,
                ["hostSyncIdSharedWith"] = hostSyncIdSharedWith, // ascending — the writer treats it as a set
                // The elements the host's own joins touch, one row per element:
                // an end join wins over any other kind, the lowest end first.
                ["joinedWalls"] = joined
                    .Where(j => j.Kind != "x")
                    .GroupBy(j => j.ElementId).Select(g => g
                        .OrderBy(j => j.Kind == "end" ? 0 : 1).ThenBy(j => j.End ?? int.MaxValue).First())
                    .OrderBy(j => j.ElementId)
                    .Select(j => new Dictionary<string, object>
                    {
                        ["elementId"] = j.ElementId,
                        ["syncId"] = bound.SyncId ? Value(j.SyncId) : null,
                        ["kind"] = j.Kind,
                        ["end"] = j.Kind == "end" ? j.End : null,
                    }).ToList(),
                ["members"] = members,
                ["layerElements"] = layerElements,
                ["layerParts"] = layerParts ?? Array.Empty<Dictionary<string, object>>(),
            };
        }

        private static Dictionary<string, object> BoundKeys(Bound b) => new()
        {
            ["syncId"] = b.SyncId,
            ["origin"] = b.Origin,
            ["planFingerprint"] = b.PlanFingerprint,
            ["ownerRef"] = b.OwnerRef,
        };

        // One member row. Which fields are read is decided by the bound — an
        // unbound field never rides along. Layer rows also carry their source
        // and level placement.
        private static Dictionary<string, object> MemberRow(
            Member m, Bound bound, IReadOnlyDictionary<string, List<long>> census, string ownerRef, List<string> matchedBy, bool layer = false)
        {
            // A field whose bound is off is written as null, never left out, so every row has the
            // same keys.
            var syncId = bound.SyncId ? Value(m.SyncId) : null;
            var row = new Dictionary<string, object>();
            // Only layer rows name their source, which keeps them apart from direct-shape rows in
            // the merged list.
            if (layer)
                row["source"] = SourceFamily;
            row["elementId"] = m.ElementId;
            row["uniqueId"] = m.UniqueId;
            row["category"] = m.Category;
            row["familyName"] = Value(m.FamilyName);
            row["familyType"] = Value(m.FamilyType);
            row["start"] = Point(m.Start);
            row["end"] = Point(m.End);
            row["local"] = new Dictionary<string, object>
            {
                ["start"] = Point(m.LocalStart),
                ["end"] = Point(m.LocalEnd),
            };
            if (layer)
            {
                // Both values default to null on the record and are emitted only for layer rows,
                // so a framing row never has these keys.
                row["offsetFromLevelFt"] = m.OffsetFromLevelFt;
                row["levelUniqueId"] = Value(m.LevelUniqueId);
            }
            row["syncId"] = syncId;
            // The census count, at least 1 whenever a syncId is read.
            row["syncIdCount"] = syncId == null ? 0 : Math.Max(1, census.TryGetValue(syncId, out var c) ? c.Count : 0);
            row["origin"] = bound.Origin ? Value(m.Origin) : null;
            row["planFingerprint"] = bound.PlanFingerprint ? Value(m.PlanFingerprint) : null;
            row["ownerRef"] = ownerRef;
            row["matchedBy"] = matchedBy;
            return row;
        }

        // A Generic Model DirectShape row, same per-decision binding; its
        // footprint is its bounding box.
        private static Dictionary<string, object> PieceRow(
            Piece p, Bound bound, PieceBound pieceBound, IReadOnlyDictionary<string, List<long>> census, string ownerRef, List<string> matchedBy)
        {
            // This uses the same rule as member rows: an unbound syncId is null with a count of 0,
            // and a read syncId counts at least 1.
            var syncId = bound.SyncId ? Value(p.SyncId) : null;
            return new Dictionary<string, object>
            {
                ["source"] = SourceDirectShape,
                ["elementId"] = p.ElementId,
                ["uniqueId"] = p.UniqueId,
                ["category"] = p.Category,
                ["kind"] = p.Kind,
                ["label"] = Value(p.Label),
                ["materialName"] = Value(p.MaterialName),
                ["boundingBox"] = new Dictionary<string, object>
                {
                    ["min"] = Point(p.BoxMin),
                    ["max"] = Point(p.BoxMax),
                },
                ["syncId"] = syncId,
                ["syncIdCount"] = syncId == null ? 0 : Math.Max(1, census.TryGetValue(syncId, out var piecesRead) ? piecesRead.Count : 0),
                ["origin"] = bound.Origin ? Value(p.Origin) : null,
                ["planFingerprint"] = bound.PlanFingerprint ? Value(p.PlanFingerprint) : null,
                ["ownerRef"] = ownerRef,
                ["fillId"] = pieceBound.FillId ? Value(p.FillId) : null,
                ["generationId"] = pieceBound.GenerationId ? Value(p.GenerationId) : null,
                ["matchedBy"] = matchedBy,
            };
        }

        private static Dictionary<string, object> Point(World p) => new()
        {
            ["x"] = p.X,
            ["y"] = p.Y,
            ["z"] = p.Z,
        };

        /// <summary>
        /// Local points use u, v and w keys, so a wall-local point can be told apart from a world
        /// point by its keys alone.
        /// </summary>
        private static Dictionary<string, object> Point(HostFramingEnvelope.Local p) => new()
        {
            ["u"] = p.U,
            ["v"] = p.V,
            ["w"] = p.W,
        };

        // A parameter with no value reads as null, not as an empty string.
        private static string Value(string s) => string.IsNullOrEmpty(s) ? null : s;
    }
}
