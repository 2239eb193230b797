/*
 * Handles geometry and MEP write requests for rooms, ceilings, areas, spaces, MEP curves,
 * fittings, fabrication parts, wires, room separators, openings, shafts, filled regions, copies
 * and mirrors. Request fields are parsed and checked before Marshal; document resolution, element
 * lookup and writing happen inside the callback passed to Marshal. In most handlers the callback
 * builds a readable planned message, converting feet to millimetres and square feet to square
 * metres, and hands an applyFn delegate to WriteGate.CommitWrite. Many wrap that call in a
 * SingleUndo scope and tag the reply through WithProvenance with a plan fingerprint and element
 * reference computed from the request. Listing fabrication services is a read that only returns
 * Ok, and wall splitting is handed to SplitWallScope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace Dralelor.RevitPlugin.LocalPipe
{
    internal static partial class PipeDispatcher
    {
        /// <summary>Millimetres in one foot, exactly.</summary>
        private const double MmPerFoot = 304.8;

        /// <summary>Square metres in one square foot, exactly (0.3048²).</summary>
        private const double M2PerFt2 = 0.09290304;

        // ── Geometry & MEP writes ──────────────────

        private static async Task<string> HandleCreateCeilingAsync(JsonNode node, string requestId)
        {
            // The units label is not used here. unitScale multiplies request lengths into feet, as
            // the offsetFt computation below shows.
            var (units, unitScale) = GeometryWritePlan.ParseUnits(node);
            var (profile, profileError) = GeometryWritePlan.ParseProfile(node, "create_ceiling");
            // Only a missing 'offset' key counts as defaulted. The flag changes the planned
            // message and is also passed to ApplyCreateCeiling.
            bool offsetDefaulted = node["offset"] == null;
            // The default is 2600 mm converted to feet: 2600 / 304.8 ≈ 8.530 ft. The message
            // converts it back with Math.Round(8.530 × 304.8) = 2600.
            double offsetFt = offsetDefaulted
                ? 2600 / MmPerFoot
                : GeometryWritePlan.RequireNumber(node, "offset", "create_ceiling") * unitScale;
            string ceilingTypeRef = GeometryWritePlan.RequireName(node, "ceilingType", "create_ceiling");
            string levelRef = GeometryWritePlan.RequireName(node, "level", "create_ceiling");
            // The fingerprint and element reference come from the raw request before Marshal.
            // WithProvenance attaches them to the reply after the commit.
            string planHash = PlanFingerprintOf(node);
            string elementRef = ElementRefOf(node);
            return await Marshal(app =>
            {
                // The target document is chosen from the request. Its background label goes to
                // CommitWrite as targetDocLabel.
                var doc = DocTargeting.ResolveDoc(app, node);
                var bgDocLabel = DocTargeting.BackgroundDocLabel(app, doc);
                var ceilingType = GeometryWriteService.ResolveCeilingType(doc, ceilingTypeRef, "ceiling");
                var level = PlacementService.ResolveLevel(doc, levelRef);
                // The net area is converted to m² and rounded to two decimals. For example, 100
                // ft² × 0.09290304 = 9.290304, which becomes 9.29.
                double areaM2 = Math.Round(profile.NetAreaFt2 * M2PerFt2, 2);
                string offsetPhrase = offsetDefaulted
                    ? $", offset {Math.Round(offsetFt * MmPerFoot)} mm (default)"
                    : $", offset {Math.Round(offsetFt * MmPerFoot)} mm";
                // The hole count appears only when the profile has at least one hole. The offset
                // phrase always closes the sentence.
                var plannedMessage =
                    $"Create a {areaM2} m² “{ceilingType.Name}” ceiling on level “{level.Name}”" +
                    (profile.Holes.Count > 0 ? $" with {profile.Holes.Count} hole(s)" : "") +
                    offsetPhrase + ".";
                const string geometryTxName = "Dralelor: Create ceiling";
                // The same name is given to the SingleUndo scope and to CommitWrite. The scope is
                // disposed when the lambda returns, after tx.Done has received the final reply.
                using var tx = SingleUndo.Begin(doc, geometryTxName);
                // applyFn is passed as a delegate, so the ceiling is created only if CommitWrite
                // invokes it.
                return tx.Done(WithProvenance(
                    WriteGate.CommitWrite(doc, requestId, "Create ceiling", plannedMessage, geometryTxName, affectedCount: 1, kind: WriteKind.Benign,
                        applyFn: () => GeometryWriteService.ApplyCreateCeiling(doc, ceilingType, level, profile, offsetFt,
                            offsetDefaulted),
                        targetDocLabel: bgDocLabel), doc, planHash, elementRef));
            });
        }

        /// <summary>
        /// Creates one room at a plan point on a level. Name and number are read with FlexString
        /// and forwarded unchanged to ApplyCreateRoom.
        /// </summary>
        private static async Task<string> HandleCreateRoomAsync(JsonNode node, string requestId)
        {
            var (units, unitScale) = GeometryWritePlan.ParseUnits(node);
            // The point is scaled into feet. The message converts it back, so at.X = 10 ft shows
            // as 3048 mm.
            var at = GeometryWritePlan.ParseXY(node, "at", unitScale);
            string levelRef = GeometryWritePlan.RequireName(node, "level", "create_room");
            string name = FlexString(node["name"]);
            string number = FlexString(node["number"]);
            string planHash = PlanFingerprintOf(node);
            string elementRef = ElementRefOf(node);
            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                var bgDocLabel = DocTargeting.BackgroundDocLabel(app, doc);
                var level = PlacementService.ResolveLevel(doc, levelRef);
                // A null or whitespace-only name leaves out the “named” phrase. It is still
                // forwarded to ApplyCreateRoom.
                string namePhrase = string.IsNullOrWhiteSpace(name) ? "" : $" named “{name}”";
                var plannedMessage =
                    $"Create a room on level “{level.Name}” at " +
                    $"({Math.Round(at.X * MmPerFoot)}, {Math.Round(at.Y * MmPerFoot)}) mm{namePhrase}.";
                const string geometryTxName = "Dralelor: Create room";
                using var tx = SingleUndo.Begin(doc, geometryTxName);
                return tx.Done(WithProvenance(
                    WriteGate.CommitWrite(doc, requestId, "Create room", plannedMessage, geometryTxName, affectedCount: 1, kind: WriteKind.Benign,
                        applyFn: () => GeometryWriteService.ApplyCreateRoom(doc, level, at, name, number),
                        targetDocLabel: bgDocLabel), doc, planHash, elementRef));
            });
        }

        /// <summary>
        /// All parsing is done by AreaSpacePlan.Parse. AreaSpaceService.Resolve then finds the
        /// level and other targets in the live document, and the same req and resolved pair goes to
        /// Apply.
        /// </summary>
        private static async Task<string> HandleCreateAreaOrSpaceAsync(JsonNode node, string requestId)
        {
            var req = AreaSpacePlan.Parse(node);
            string planHash = PlanFingerprintOf(node);
            string elementRef = ElementRefOf(node);
            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                var bgDocLabel = DocTargeting.BackgroundDocLabel(app, doc);
                var resolved = AreaSpaceService.Resolve(doc, req);
                // Only the exact Kind "space" reads as “a space”; any other kind reads as “an
                // area”.
                string verb = req.Kind == "space" ? "a space" : "an area";
                string at = $"({Math.Round(req.At.X * MmPerFoot)}, {Math.Round(req.At.Y * MmPerFoot)}) mm";
                string namedPhrase = string.IsNullOrWhiteSpace(req.Name) ? "" : $" named “{req.Name}”";
                // The boundary is optional. When present, its outer point count is reported as the
                // number of sides.
                string boundaryPhrase = req.Boundary != null ? $" with a {req.Boundary.Outer.Count}-sided boundary" : "";
                var plannedMessage =
                    $"Create {verb} on level “{resolved.Level.Name}” at {at}{namedPhrase}{boundaryPhrase}.";
                // One element is counted for the area or space plus one per outer boundary point.
                // A 4-sided boundary gives 5; no boundary gives 1.
                int width = 1 + (req.Boundary?.Outer.Count ?? 0);
                // req.Kind is used as it stands in the transaction name and the CommitWrite title.
                string geometryTxName = "Dralelor: Create " + req.Kind;
                using var tx = SingleUndo.Begin(doc, geometryTxName);
                return tx.Done(WithProvenance(
                    WriteGate.CommitWrite(doc, requestId, "Create " + req.Kind, plannedMessage, geometryTxName, affectedCount: width, kind: WriteKind.Benign,
                        applyFn: () => AreaSpaceService.Apply(doc, req, resolved),
                        targetDocLabel: bgDocLabel), doc, planHash, elementRef));
            });
        }

        /// <summary>
        /// Parsing is done by MepCurvePlan.Parse, and resolution by MepCurveService.Resolve against
        /// the live document. Exactly one element is reported as affected.
        /// </summary>
        private static async Task<string> HandleCreateMepCurveAsync(JsonNode node, string requestId)
        {
            var req = MepCurvePlan.Parse(node);
            string planHash = PlanFingerprintOf(node);
            string elementRef = ElementRefOf(node);
            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                var bgDocLabel = DocTargeting.BackgroundDocLabel(app, doc);
                var resolved = MepCurveService.Resolve(doc, req);
                // Underscores in the kind become spaces, so a two-part kind reads as two words in
                // the message, the title and the transaction name.
                string kindPhrase = req.Kind.Replace('_', ' ');
                // The system type name is shown in parentheses only when resolution produced one.
                // A LengthFt of 10 is shown as 3048 mm long.
                var plannedMessage =
                    $"Create a {kindPhrase} “{resolved.CurveType.Name}”" +
                    (resolved.SystemTypeName == null ? "" : $" ({resolved.SystemTypeName})") +
                    $" on level “{resolved.Level.Name}”, {Math.Round(req.LengthFt * MmPerFoot)} mm long.";
                var geometryTxName = "Dralelor: Create " + kindPhrase;
                using var tx = SingleUndo.Begin(doc, geometryTxName);
                return tx.Done(WithProvenance(
                    WriteGate.CommitWrite(doc, requestId, "Create " + kindPhrase, plannedMessage, geometryTxName,
                        affectedCount: 1, kind: WriteKind.Benign, applyFn: () => MepCurveService.Apply(doc, req, resolved),
                        targetDocLabel: bgDocLabel), doc, planHash, elementRef));
            });
        }

        /// <summary>
        /// Creates a single fitting. The message reports how many connectors the request names,
        /// while affectedCount stays 1 regardless of that count.
        /// </summary>
        private static async Task<string> HandleConnectMepFittingAsync(JsonNode node, string requestId)
        {
            var req = FittingPlan.Parse(node);
            string planHash = PlanFingerprintOf(node);
            string elementRef = ElementRefOf(node);
            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                var bgDocLabel = DocTargeting.BackgroundDocLabel(app, doc);
                var resolved = FittingService.Resolve(doc, req);
                var plannedMessage =
                    $"Create a {req.Fitting} fitting joining {req.Connectors.Count} connector(s).";
                var geometryTxName = "Dralelor: Connect " + req.Fitting;
                using var tx = SingleUndo.Begin(doc, geometryTxName);
                return tx.Done(WithProvenance(
                    WriteGate.CommitWrite(doc, requestId, "Connect " + req.Fitting, plannedMessage, geometryTxName,
                        affectedCount: 1, kind: WriteKind.Benign, applyFn: () => FittingService.Apply(doc, req, resolved),
                        targetDocLabel: bgDocLabel), doc, planHash, elementRef));
            });
        }

        /// <summary>
        /// Every name in the message comes from resolved objects: the fabrication button, its
        /// service and the level. A failed lookup therefore stops the request before CommitWrite.
        /// </summary>
        private static async Task<string> HandleCreateFabricationPartAsync(JsonNode node, string requestId)
        {
            var req = FabricationPlan.Parse(node);
            string planHash = PlanFingerprintOf(node);
            string elementRef = ElementRefOf(node);
            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                var bgDocLabel = DocTargeting.BackgroundDocLabel(app, doc);
                var resolved = FabricationPartService.Resolve(doc, req);
                var plannedMessage =
                    $"Create fabrication part “{resolved.Button.Name}” ({resolved.Service.Name}) " +
                    $"on level “{resolved.Level.Name}”.";
                const string geometryTxName = "Dralelor: Create fabrication part";
                using var tx = SingleUndo.Begin(doc, geometryTxName);
                return tx.Done(WithProvenance(
                    WriteGate.CommitWrite(doc, requestId, "Create fabrication part", plannedMessage, geometryTxName,
                        affectedCount: 1, kind: WriteKind.Benign, applyFn: () => FabricationPartService.Apply(doc, req, resolved),
                        targetDocLabel: bgDocLabel), doc, planHash, elementRef));
            });
        }

        /// <summary>
        /// A read-only request: no transaction, CommitWrite or provenance. The list is returned
        /// under the "fabricationServices" key, and the optional 'service' value is passed through
        /// as FlexString read it.
        /// </summary>
        private static async Task<string> HandleListFabricationServicesAsync(JsonNode node, string requestId)
        {
            string serviceRef = FlexString(node["service"]);
            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                return Ok(requestId, "fabricationServices", FabricationPartService.List(doc, serviceRef));
            });
        }

        /// <summary>
        /// Wires need a view. The view is resolved from the request before WireService.Resolve,
        /// which receives it.
        /// </summary>
        private static async Task<string> HandleCreateWireAsync(JsonNode node, string requestId)
        {
            var req = WirePlan.Parse(node);
            string planHash = PlanFingerprintOf(node);
            string elementRef = ElementRefOf(node);
            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                var bgDocLabel = DocTargeting.BackgroundDocLabel(app, doc);
                var view = ResolveTargetView(doc, node);
                // With no resolvable view, the handler returns ViewNotFoundReply before any wire
                // lookup or write.
                if (view == null) return ViewNotFoundReply(requestId, "create_wire", node);
                var resolved = WireService.Resolve(doc, req, view);
                // The “connected” suffix is added when either the start or the end connector was
                // resolved. With neither, the sentence simply ends.
                var plannedMessage =
                    $"Create a {req.WiringType} wire “{resolved.WireType.Name}” through {req.TotalPoints} point(s) " +
                    $"in view “{resolved.View.Name}”" +
                    (resolved.StartConnector == null && resolved.EndConnector == null ? "." : ", connected to existing element(s).");
                const string geometryTxName = "Dralelor: Create wire";
                using var tx = SingleUndo.Begin(doc, geometryTxName);
                return tx.Done(WithProvenance(
                    WriteGate.CommitWrite(doc, requestId, "Create wire", plannedMessage, geometryTxName, affectedCount: 1, kind: WriteKind.Benign,
                        applyFn: () => WireService.Apply(doc, req, resolved),
                        targetDocLabel: bgDocLabel), doc, planHash, elementRef));
            });
        }

        /// <summary>
        /// ParsePolylines returns the polylines, their total segment count and the units label
        /// quoted in the message.
        /// </summary>
        private static async Task<string> HandleCreateRoomSeparatorsAsync(JsonNode node, string requestId)
        {
            var (polylines, segmentCount, units) =
                GeometryWritePlan.ParsePolylines(node, "create_room_separators");
            string levelRef = GeometryWritePlan.RequireName(node, "level", "create_room_separators");
            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                var bgDocLabel = DocTargeting.BackgroundDocLabel(app, doc);
                var level = PlacementService.ResolveLevel(doc, levelRef);
                // An explicit view is looked up only when viewId or viewName is present. Otherwise
                // null is passed on, and ResolveRoomSeparatorView chooses a view using the level.
                Autodesk.Revit.DB.View? explicitView = null;
                if (node["viewId"] != null || node["viewName"] != null)
                {
                    explicitView = ResolveTargetView(doc, node);
                    // A given view reference that fails to resolve is an error; the handler does
                    // not fall back to a level-based view.
                    if (explicitView == null)
                        return Error(requestId, "create_room_separators: the given viewId/viewName did not resolve to a view.");
                }
                var view = GeometryWriteService.ResolveRoomSeparatorView(doc, explicitView, level);
                var plannedMessage =
                    $"Draw {segmentCount} room-separation segment(s) across {polylines.Count} polyline(s) on " +
                    $"level “{level.Name}” in “{view.Name}” ({units}).";
                // Unlike the ceiling path, this reply gets no SingleUndo scope or provenance.
                // affectedCount equals the number of segments drawn.
                return WriteGate.CommitWrite(doc, requestId, "Create room separators", plannedMessage,
                    "Dralelor: Create room separators", affectedCount: segmentCount, kind: WriteKind.Benign,
                    applyFn: () => GeometryWriteService.ApplyCreateRoomSeparators(doc, view, level, polylines, segmentCount),
                    targetDocLabel: bgDocLabel);
            });
        }

        /// <summary>
        /// Cuts a rectangular opening in a wall. A missing 'hostId' returns an Error reply before
        /// any corner parsing or document access.
        /// </summary>
        private static async Task<string> HandleCreateWallOpeningAsync(JsonNode node, string requestId)
        {
            var (units, unitScale) = GeometryWritePlan.ParseUnits(node);
            long? hostId = node["hostId"]?.GetValue<long>();
            if (hostId == null)
                return Error(requestId, "create_opening_wall requires 'hostId' (the wall to cut).");
            // The two corners and the height come back already scaled by unitScale. The third
            // tuple element is discarded.
            var (c1, c2, _, heightFt) = GeometryWritePlan.ParseWallOpeningCorners(node, unitScale);
            string planHash = PlanFingerprintOf(node);
            string elementRef = ElementRefOf(node);
            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                string bgDocLabel = DocTargeting.BackgroundDocLabel(app, doc);
                var wall = GeometryWriteService.ResolveWall(doc, hostId.Value);
                var xyz1 = new Autodesk.Revit.DB.XYZ(c1.X, c1.Y, c1.Z);
                var xyz2 = new Autodesk.Revit.DB.XYZ(c2.X, c2.Y, c2.Z);
                // The corners are checked against the wall. This yields the width measured along
                // the wall and whether the wall is curved, and both values feed the message and
                // ApplyCreateWallOpening, so they agree.
                var (alongWallWidthFt, wallIsCurved) = GeometryWriteService.RequireCornersOnWall(wall, xyz1, xyz2);
                // Widths and heights are rounded to whole millimetres. For example, 3.28084 ft ×
                // 304.8 ≈ 1000 mm.
                double alongWmm = Math.Round(alongWallWidthFt * MmPerFoot);
                double hMm = Math.Round(heightFt * MmPerFoot);
                string plannedMessage =
                    $"Cut a {alongWmm}×{hMm} mm opening " +
                    (wallIsCurved ? "along curved wall " : "in wall ") +
                    $"{wall.Id.Value}.";
                const string geometryTxName = "Dralelor: Create wall opening";
                using var tx = SingleUndo.Begin(doc, geometryTxName);
                return tx.Done(WithProvenance(
                    WriteGate.CommitWrite(doc, requestId, "Create wall opening", plannedMessage, geometryTxName,
                        affectedCount: 1, kind: WriteKind.Benign, applyFn: () => GeometryWriteService.ApplyCreateWallOpening(
                            doc, wall, xyz1, xyz2, alongWallWidthFt, heightFt, wallIsCurved),
                        targetDocLabel: bgDocLabel), doc, planHash, elementRef));
            });
        }

        /// <summary>
        /// Cuts an opening in a floor, ceiling or roof. 'hostId' and a hole-free profile are
        /// checked before Marshal, and the host itself is looked up inside it.
        /// </summary>
        private static async Task<string> HandleCreateHostOpeningAsync(JsonNode node, string requestId)
        {
            long? hostId = node["hostId"]?.GetValue<long>();
            if (hostId == null)
                return Error(requestId, "create_opening_host requires 'hostId' (the floor/ceiling/roof to cut).");
            var (profile, profileError) = GeometryWritePlan.ParseProfile(node, "create_opening_host");
            // An opening is a single loop, so any holes in the parsed profile are refused with an
            // error reply.
            if (profile.Holes.Count > 0)
                return Error(requestId,
                    "create_opening_host: an opening IS a single closed loop — pass only 'boundary', not 'holes'.");
            // An absent 'perpendicular' means false, which the message reports as a vertical cut.
            bool perpendicular = node["perpendicular"]?.GetValue<bool>() ?? false;
            // host LOOKUP stays inside Marshal, against the live document.
            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                string bgDocLabel = DocTargeting.BackgroundDocLabel(app, doc);
                var host = GeometryWriteService.ResolveOpeningHost(doc, hostId.Value);
                double areaM2 = Math.Round(profile.NetAreaFt2 * M2PerFt2, 2);
                // When the host has no category, the word “host” stands in for the category name.
                string plannedMessage =
                    $"Cut a {areaM2} m² opening in {(host.Category?.Name ?? "host")} {host.Id.Value}" +
                    (perpendicular ? " (perpendicular to the face)." : " (vertical cut).");
                return WriteGate.CommitWrite(doc, requestId, "Create host opening", plannedMessage,
                    "Dralelor: Create host opening", affectedCount: 1, kind: WriteKind.Benign,
                    applyFn: () => GeometryWriteService.ApplyCreateHostOpening(doc, host, profile, perpendicular),
                    targetDocLabel: bgDocLabel);
            });
        }

        /// <summary>
        /// Creates a shaft between two levels. The base-level field name is chosen by
        /// ShaftBaseLevelField from the request, and 'topLevel' is always required.
        /// </summary>
        private static async Task<string> HandleCreateShaftAsync(JsonNode node, string requestId)
        {
            var (profile, profileError) = GeometryWritePlan.ParseProfile(node, "create_shaft");
            if (profile.Holes.Count > 0)
                return Error(requestId, "create_shaft: a shaft IS a single closed loop — pass only 'boundary', not 'holes'.");
            string bottomRef = GeometryWritePlan.RequireName(
                node, GeometryWritePlan.ShaftBaseLevelField(node), "create_shaft");
            string topRef = GeometryWritePlan.RequireName(node, "topLevel", "create_shaft");
            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                string bgDocLabel = DocTargeting.BackgroundDocLabel(app, doc);
                var bottomLevel = PlacementService.ResolveLevel(doc, bottomRef);
                var topLevel = PlacementService.ResolveLevel(doc, topRef);
                // preview (pure) inside Marshal, then commit; the floor areas
                // before the cut ride along so the reply can be amended after
                // Commit.
                var (crossedNames, beforeAreas, stackCount, bottomElev, topElev, detailLine) =
                    GeometryWriteService.PreviewShaft(doc, profile, bottomLevel, topLevel);
                // The detail line from PreviewShaft is used verbatim as the planned message.
                string plannedMessage = detailLine;
                // One shaft plus each stacked floor the preview reports is counted. A stackCount
                // of 3 gives 4 affected.
                string reply = WriteGate.CommitWrite(doc, requestId, "Create shaft", plannedMessage,
                    "Dralelor: Create shaft", affectedCount: stackCount + 1, kind: WriteKind.Benign,
                    applyFn: () => GeometryWriteService.ApplyCreateShaft(
                        doc, bottomLevel, topLevel, profile, beforeAreas, crossedNames),
                    targetDocLabel: bgDocLabel);
                // AmendShaftReply runs after CommitWrite returns. It uses the same beforeAreas
                // captured by the preview, which were also passed into ApplyCreateShaft.
                return GeometryWriteService.AmendShaftReply(doc, reply, beforeAreas);
            });
        }

        /// <summary>
        /// Each of the three fields is required; a missing one throws ArgumentException instead of
        /// returning an Error reply. splitUFt is in feet from the wall's location-curve start, as
        /// its error text states.
        /// </summary>
        private static async Task<string> HandleSplitWallAsync(JsonNode node, string requestId)
        {
            // validate-before-Marshal, like every sibling; element resolution and
            // the geometry pre-ship run inside, where the live Document is.
            long wallId = (node["wallId"] ?? throw new ArgumentException("split_wall requires 'wallId'")).GetValue<long>();
            long throughId = (node["throughWallId"] ?? throw new ArgumentException("split_wall requires 'throughWallId'")).GetValue<long>();
            double splitU = (node["splitUFt"] ?? throw new ArgumentException("split_wall requires 'splitUFt' (feet from the wall's location-curve start)")).GetValue<double>();
            // A new SplitWallScope is built for each request and carries the parsed values into
            // the Marshal callback, where Run does the work.
            return await Marshal(app => new SplitWallScope
            {
                node = node, wallId = wallId, throughId = throughId, splitU = splitU, requestId = requestId,
            }.Run(app));
        }

        /// <summary>
        /// Builds a refusal body of type "error_response" with requestId, message and code, then
        /// serialises it through RefusalJson.
        /// </summary>
        private static string SplitWallRefusal(string requestId, string code, string message, IReadOnlyDictionary<string, object>? detail = null)
        {
            var body = new Dictionary<string, object?>
            {
                ["type"] = "error_response",
                ["requestId"] = requestId,
                ["message"] = message,
                ["code"] = code,
            };
            // Detail entries are copied in after the base keys. A detail key such as "message" or
            // "code" therefore overwrites the base value.
            if (detail != null) foreach (var (k, v) in detail) body[k] = v;
            return RefusalJson(body);
        }

        /// <summary>
        /// Creates a filled region in a view. The profile and the optional type name are read
        /// before Marshal, while the view, its suitability and the region type are resolved inside.
        /// </summary>
        private static async Task<string> HandleCreateFilledRegionAsync(JsonNode node, string requestId)
        {
            var (profile, profileError) = GeometryWritePlan.ParseProfile(node, "create_filled_region");
            string typeRef = FlexString(node["type"]);
            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                string bgDocLabel = DocTargeting.BackgroundDocLabel(app, doc);
                var view = ResolveTargetView(doc, node);
                // With no viewId or viewName and no active view, an error is returned before any
                // type lookup.
                if (view == null)
                    return Error(requestId, "create_filled_region: no viewId/viewName and no active view.");
                GeometryWriteService.RequireFilledRegionView(view);
                // ResolveFilledRegionType reports through typeDefaulted whether it had to pick a
                // type. That flag adds “default type” to the message and is passed to
                // ApplyCreateFilledRegion.
                var frType = GeometryWriteService.ResolveFilledRegionType(doc, typeRef, out bool typeDefaulted);
                double areaM2 = Math.Round(profile.NetAreaFt2 * M2PerFt2, 2);
                string plannedMessage =
                    $"Create a {areaM2} m² filled region (“{frType.Name}”{(typeDefaulted ? ", default type" : "")}) " +
                    $"in “{view.Name}”" +
                    (profile.Holes.Count > 0 ? $" with {profile.Holes.Count} hole(s)" : "") + ".";
                return WriteGate.CommitWrite(doc, requestId, "Create filled region", plannedMessage,
                    "Dralelor: Create filled region", affectedCount: 1, kind: WriteKind.Benign,
                    applyFn: () => GeometryWriteService.ApplyCreateFilledRegion(doc, view, frType, profile, typeDefaulted, "create_filled_region"),
                    targetDocLabel: bgDocLabel);
            });
        }

        /// <summary>
        /// Copies elements by an offset scaled into feet. The ids come from 'elementIds', and 500
        /// is passed to ParseElementIds along with the field name.
        /// </summary>
        private static async Task<string> HandleCopyElementsAsync(JsonNode node, string requestId)
        {
            var (units, unitScale) = GeometryWritePlan.ParseUnits(node);
            var ids = GeometryWritePlan.ParseElementIds(node, "elementIds", 500, "copy_elements");
            var offset = GeometryWritePlan.ParseXYZ(node, "offset", unitScale);
            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                var bgDocLabel = DocTargeting.BackgroundDocLabel(app, doc);
                // The preview keeps only the ids that resolve in the live document. If none do,
                // the request is declined with code "targets_not_found" before any undo scope
                // opens.
                var (liveIds, tsPreview) = TransformService.PreviewCopy(doc, ids, offset);
                if (liveIds.Count == 0) return Declined(requestId, tsPreview + " (no target element resolved)", "targets_not_found");
                const string geometryTxName = "Dralelor: Copy elements";
                using var tx = SingleUndo.Begin(doc, geometryTxName);

                // The copy ids are captured by the applyFn closure. They stay empty when applyFn
                // never runs, so WithCopyAuditEntry then receives an empty list.
                IReadOnlyList<long> copies = System.Array.Empty<long>();
                string reply = WriteGate.CommitWrite(doc, requestId, "Copy elements", tsPreview, geometryTxName,
                    affectedCount: liveIds.Count, kind: WriteKind.Benign,
                    applyFn: () => { var applied = TransformService.ApplyCopy(doc, liveIds, offset); copies = CopiedIds(applied); return applied; },
                    targetDocLabel: bgDocLabel);
                // The audit entry is built from the CommitWrite reply plus the new ids, and
                // tx.Done receives the result.
                return tx.Done(WithCopyAuditEntry(reply, doc, copies));
            });
        }

        /// <summary>
        /// Mirrors elements about a plan axis. 'axis' must be a JSON object; anything else returns
        /// an error reply before parsing. 'copy' defaults to true.
        /// </summary>
        private static async Task<string> HandleMirrorElementsAsync(JsonNode node, string requestId)
        {
            var (units, unitScale) = GeometryWritePlan.ParseUnits(node);
            var ids = GeometryWritePlan.ParseElementIds(node, "elementIds", 500, "mirror_elements");
            if (node["axis"] is not JsonObject)
                return Error(requestId, "mirror_elements requires an 'axis': {\"start\": {x, y}, \"end\": {x, y}} (in units).");
            // The axis start and end are scaled by unitScale. The third tuple element is
            // discarded.
            var (axStart, axEnd, _) = GeometryWritePlan.ParseSegment(node["axis"], unitScale, 0.03280839895013123116, "mirror_elements");
            bool copy = node["copy"]?.GetValue<bool>() ?? true;
            return await Marshal(app =>
            {
                var doc = DocTargeting.ResolveDoc(app, node);
                var bgDocLabel = DocTargeting.BackgroundDocLabel(app, doc);
                // As with copying, only live ids are kept, and an empty set is declined with
                // "targets_not_found".
                var (liveIds, tsPreview) = TransformService.PreviewMirror(doc, ids, axStart, axEnd, copy);
                if (liveIds.Count == 0) return Declined(requestId, tsPreview + " (no target element resolved)", "targets_not_found");
                const string geometryTxName = "Dralelor: Mirror elements";
                using var tx = SingleUndo.Begin(doc, geometryTxName);

                IReadOnlyList<long> copies = System.Array.Empty<long>();
                // When copy is false the originals are moved, so liveIds is passed as touchedIds.
                // When copying, touchedIds is null and the new ids are collected instead.
                string reply = WriteGate.CommitWrite(doc, requestId, "Mirror elements", tsPreview, geometryTxName,
                    affectedCount: liveIds.Count, kind: WriteKind.Benign,
                    applyFn: () => {
                        var applied = TransformService.ApplyMirror(doc, liveIds, axStart, axEnd, copy);
                        // Copy ids are taken only in copy mode. An in-place mirror leaves the list
                        // empty for the audit entry.
                        if (copy) copies = CopiedIds(applied);
                        return applied; },
                    targetDocLabel: bgDocLabel, touchedIds: copy ? null : liveIds);
                return tx.Done(WithCopyAuditEntry(reply, doc, copies));
            });
        }

        /// <summary>
        /// Returns the "changedIds" entry only when it is a List&lt;long&gt;. A missing key or any
        /// other value type yields a new empty list.
        /// </summary>
        private static IReadOnlyList<long> CopiedIds(Dictionary<string, object?> applied) =>
            applied.TryGetValue("changedIds", out var ch) && ch is List<long> ids ? ids : new List<long>();
    }
}
