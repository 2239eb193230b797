using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.Revit
{
    /// <summary>
    /// Creates and updates Revit walls from coordinate commands.
    /// </summary>
    public static class WallCreator
    {
        // Bake tolerance (1e-4 ft) used when verifying the thickness axis.
        private const double ThicknessToleranceFt = 0.0001;
        // Feet to millimetres.
        private const double MmPerFoot = 304.8;

        /// <summary>
        /// Create a wall with the specified coordinates and properties.
        ///
        /// When the command carries an exact thickness the wall type is resolved
        /// (or baked) to that thickness; otherwise the named type or the default
        /// wall type is used.
        /// </summary>
        public static Wall Create(Document doc, ElementCommand cmd)
        {
            if (cmd.P1 == null || cmd.P2 == null)
            {
                throw new ArgumentException("Wall command missing P1 or P2 coordinates");
            }

            var mark = Profile.Mark();

            // Create geometry
            var p1 = new XYZ(cmd.P1.X, cmd.P1.Y, cmd.P1.Z);
            var p2 = new XYZ(cmd.P2.X, cmd.P2.Y, cmd.P2.Z);

            // Sanity-check: wall must have positive length
            if (p1.DistanceTo(p2) < 0.01)
            {
                // 0.01 ft is about 3 mm. Shorter or coincident points are rejected before
                // Line.CreateBound sees them.
                throw new ArgumentException($"Wall too short: distance={p1.DistanceTo(p2):F4} ft");
            }

            var line = Line.CreateBound(p1, p2);

            // Resolve level
            var level = FamilyResolver.FindLevel(doc, cmd.LevelName ?? "Level 1")
                ?? throw new InvalidOperationException("No levels found in document");

            // Resolve the wall type.
            //
            // When an exact thickness is known, bake it onto an actual wall type
            // (a model type when one matches, else a duplicate sized to the
            // target) and assign THAT type. Nothing downstream re-sizes it.
            var exactThicknessFt = WallResolution.ExactThicknessFt(cmd.WallType, cmd.Structural);
            // Exact thickness wins over the type name. The named type is used only when no exact
            // thickness applies, and the default wall type only when no name was given either.
            var wallType = exactThicknessFt.HasValue
                ? ResolveWallTypeToThickness(doc, cmd.WallType, exactThicknessFt.Value)
                : cmd.WallType == null
                    ? FamilyResolver.RequireDefaultWallType(doc)
                    : FamilyResolver.RequireAnyWallType(doc, cmd.WallType);
            var wallTypeId = wallType.Id;

            // Location-line code, if the command carries one.
            var locationLine = WallLocationLineInput.Parse(cmd.LocationLine);
            Profile.Since("wall.resolve", mark);

            mark = Profile.Mark();
            using var tx = new Transaction(doc, "Dralelor: Create Wall");
            var failureOptions = tx.GetFailureHandlingOptions();
            var failureHandler = new BatchFailureHandler(null, false);
            failureOptions.SetFailuresPreprocessor(failureHandler);
            // Failures are cleared when the transaction rolls back. What the handler captured is
            // still reported in the rollback exception below.
            failureOptions.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(failureOptions);
            tx.Start();
            Profile.Since("wall.tx_start", mark);

            mark = Profile.Mark();
            // Base offset is 0 and flip is false here. The height defaults to 10 ft and is
            // unconnected; the steps below adjust offset and top constraint on the created wall.
            var wall = Wall.Create(doc, line, wallTypeId, level.Id, cmd.HeightFt ?? 10.0, 0, false, cmd.Structural);
            Profile.Since("wall.create", mark);

            mark = Profile.Mark();
            // Authored location line — its own step so a failure names the
            // right parameter.
            if (locationLine.HasValue)
            {
                // This throws while the transaction is open. Disposing the started transaction
                // rolls it back, so no wall is kept.
                ApplyLocationLine(wall, locationLine.Value);
            }

            // Apply optional parameters
            if (cmd.BaseOffsetFt.HasValue)
            {
                var baseOffsetParam = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
                // A missing or read-only parameter is skipped without error. Only the location
                // line throws.
                if (baseOffsetParam != null && !baseOffsetParam.IsReadOnly)
                {
                    baseOffsetParam.Set(cmd.BaseOffsetFt.Value);
                }
            }

            // Top-constraint designation: set the constrained level + the offset.
            var explicitTopConstraint = ResolveExplicitTopConstraintLevel(doc, cmd);
            if (explicitTopConstraint != null)
            {
                ApplyTopConstraint(wall, explicitTopConstraint, cmd);
            }
            Profile.Since("wall.params", mark);

            mark = Profile.Mark();
            // Stamp the typed identity + the sync id on the INSTANCE.
            SharedParameterHelper.StampTypedInstanceIdentity(wall, cmd.TypeId, cmd.Label);
            SharedParameterHelper.WriteOriginAndSyncId(wall, cmd.BimElementId);
            Profile.Since("wall.stamp", mark);

            var failuresMs = Profile.TicksOf("failures.preprocess");
            var commitStart = Profile.Mark();
            var commitResult = tx.Commit();
            if (commitStart != 0) Profile.Commit($"wall", commitStart, BatchTiming.Now(), failuresMs);
            // On rollback the wall created above no longer exists, so the returned reference would
            // be invalid. Throw instead, with the captured Revit errors or the bare status.
            if (commitResult != TransactionStatus.Committed)
            {
                // The transaction was rolled back, so no wall exists.
                var reason = failureHandler.CapturedErrors.Count > 0
                    ? string.Join("; ", failureHandler.CapturedErrors)
                    : $"transaction status {commitResult}";
                throw new TransactionRolledBackException(
                    $"Wall creation rolled back by Revit for '{cmd.BimElementId ?? "wall"}': {reason}",
                    commitResult, cmd.BimElementId);
            }

            System.Diagnostics.Trace.TraceInformation(
                $"[WallCreator] Created wall: ElementId={wall.Id}, type='{wallType.Name}' "
                + (wallType.Kind != WallKind.Basic ? $"(kind={wallType.Kind}), " : $"(width={wallType.Width * MmPerFoot:F0}mm), ")
                + $"length={p1.DistanceTo(p2):F2}ft, height={cmd.HeightFt ?? 10}ft"
                + (cmd.BaseOffsetFt.HasValue ? $", baseOffset={cmd.BaseOffsetFt.Value:F2}ft" : "")
                + (explicitTopConstraint != null ? $", topConstraint='{explicitTopConstraint.Name}'" : ", topConstraint=Unconnected"));

            return wall;
        }

        /// <summary>
        /// Resolves the explicit top-constraint Level for a command, or
        /// null when none is requested OR the named level doesn't exist.
        ///
        /// A miss here is deliberately NON-fatal: logged loudly, and the wall
        /// keeps the unconnected height (bottom level + height) instead of
        /// aborting the whole batch.
        /// </summary>
        private static Level ResolveExplicitTopConstraintLevel(Document doc, ElementCommand cmd)
        {
            // Null or empty means no top constraint, so the wall keeps its unconnected height.
            if (string.IsNullOrEmpty(cmd.TopConstraintLevel))
            {
                return null;
            }

            var level = FamilyResolver.FindLevelExact(doc, cmd.TopConstraintLevel);
            if (level != null)
            {
                return level;
            }

            System.Diagnostics.Trace.TraceWarning(
                $"[WallCreator] Top-constraint level '{cmd.TopConstraintLevel}' not found in the model "
                + $"— using unconnected height for wall '{cmd.BimElementId}'.");
            return null;
        }

        /// <summary>
        /// Writes the authored location line (WALL_KEY_REF_PARAM, code from
        /// WallLocationLineInput.Parse). Throws when the parameter is not writable.
        /// </summary>
        private static void ApplyLocationLine(Wall wall, int code)
        {
            var param = wall.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM);
            if (param == null || param.IsReadOnly)
            {
                throw new InvalidOperationException(
                    $"locationLine {code} was asked for, but this wall's Location Line is not writable");
            }

            param.Set(code);
        }

        /// <summary>
        /// Writes the explicit top constraint: WALL_HEIGHT_TYPE = the target
        /// level + the top offset.
        /// </summary>
        private static void ApplyTopConstraint(Wall wall, Level topLevel, ElementCommand cmd)
        {
            var topParam = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
            if (topParam != null && !topParam.IsReadOnly)
            {
                // The level is set before the offset. The offset is still written even if the
                // level parameter is read-only.
                topParam.Set(topLevel.Id);
            }

            var topOffsetParam = wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET);
            if (topOffsetParam != null && !topOffsetParam.IsReadOnly)
            {
                // A missing offset means 0, so the top sits flush with the level.
                topOffsetParam.Set(cmd.TopOffsetFt ?? 0);
            }
        }

        /// <summary>
        /// Give back a basic WallType whose Width equals targetFt.
        ///
        /// The base type (see SelectConcreteBase) wins as-is when its width already
        /// matches. Otherwise an existing type under the sized name at the target
        /// width is reused; failing that, the base type is duplicated under the
        /// sized name and given a single-layer compound structure of the EXACT
        /// thickness.
        /// </summary>
        private static WallType ResolveWallTypeToThickness(Document doc, string requestedName, double targetFt)
        {
            // The rounded millimetre value is used only for names and messages; the bake itself
            // uses targetFt unrounded. For example, 0.656 ft × 304.8 = 199.95 mm, which becomes
            // 200.
            int mm = (int)Math.Round(targetFt * MmPerFoot, MidpointRounding.AwayFromZero);

            // Basic wall types only — curtain and stacked walls have no
            // single-layer thickness to bake.
            var basics = new FilteredElementCollector(doc)
                .OfClass(typeof(WallType))
                .Cast<WallType>()
                .Where(wt => wt.Kind == WallKind.Basic)
                .ToList();
            if (basics.Count == 0)
            {
                throw new InvalidOperationException(
                    "No basic wall types in the model to size to the requested thickness — " +
                    "load or create a basic wall type and re-export.");
            }

            var basic = SelectConcreteBase(basics, requestedName);
            // When the base type already has the right width it is returned untouched, and no copy
            // is made.
            if (Math.Abs(basic.Width - targetFt) <= ThicknessToleranceFt)
            {
                return basic;
            }

            string desiredName = WallResolution.SizedWallTypeName(requestedName, basic.Name, mm);

            // Resolution is BY NAME, verified against the target width.
            var byName = basics.FirstOrDefault(wt => wt.Name == desiredName &&
                Math.Abs(wt.Width - targetFt) <= ThicknessToleranceFt);
            if (byName != null)
            {
                return byName;
            }

            // The name is taken by a type of a different width. Never rename an
            // existing type: use a "[NNNmm]"-suffixed name instead.
            string finalName = basics.Any(wt => wt.Name == desiredName)
                ? $"{desiredName} [{mm}mm]"
                : desiredName;
            // A suffixed name may already exist from an earlier bake at this width, so look it up
            // before duplicating again.
            var byFinalName = basics.FirstOrDefault(wt => wt.Name == finalName &&
                Math.Abs(wt.Width - targetFt) <= ThicknessToleranceFt);
            if (byFinalName != null)
            {
                return byFinalName;
            }

            // This sizing transaction runs before Create opens its own, and it commits on its own.
            // A type baked here stays in the model even if the wall transaction later rolls back,
            // and the next call reuses it by name.
            try
            {
                using var bakeTx = new Transaction(doc, "Dralelor: Size Wall Type");
                var failureOptions = bakeTx.GetFailureHandlingOptions();
                failureOptions.SetFailuresPreprocessor(new BatchFailureHandler(null, false));
                failureOptions.SetClearAfterRollback(true);
                bakeTx.SetFailureHandlingOptions(failureOptions);
                bakeTx.Start();

                WallType sized = basic.Duplicate(finalName) as WallType;
                if (sized == null)
                {
                    // Roll back explicitly so no half-done sizing transaction is left open when we
                    // throw.
                    bakeTx.RollBack();
                    throw new InvalidOperationException(
                        $"Could not duplicate wall type '{basic.Name}' to bake a {mm}mm wall.");
                }

                // Material comes from the base type's structural layer, else its
                // first layer. Thickness is the ONLY axis that changes.
                var baseStructure = basic.GetCompoundStructure();
                var sourceLayer = baseStructure?.GetLayers()
                    .FirstOrDefault(l => l.Function == MaterialFunctionAssignment.Structure);
                // Fallback order: the structure layer's material, then the first layer's, then
                // InvalidElementId (no explicit material) when the base has no compound structure
                // or no layers.
                var materialId = sourceLayer?.MaterialId
                                 ?? baseStructure?.GetLayers().FirstOrDefault()?.MaterialId
                                 ?? ElementId.InvalidElementId;

                // This replaces the whole layer stack with one structure layer of exactly
                // targetFt. Any finish or core layers of the base type are not carried over.
                CompoundStructure sizedStructure = CompoundStructure.CreateSingleLayerCompoundStructure(
                    MaterialFunctionAssignment.Structure, targetFt, materialId);
                sized.SetCompoundStructure(sizedStructure);

                bakeTx.Commit();
                if (bakeTx.GetStatus() == TransactionStatus.RolledBack)
                {
                    throw new InvalidOperationException(
                        $"Sizing a wall type to {mm}mm was rolled back by Revit.");
                }

                // Read the width back after commit; the bake only counts when the type really
                // reports the target width within 1e-4 ft (about 0.03 mm).
                if (Math.Abs(sized.Width - targetFt) > ThicknessToleranceFt)
                {
                    throw new InvalidOperationException(
                        $"Wall type '{finalName}' read back at {sized.Width * MmPerFoot:F0}mm, expected {mm}mm — " +
                        $"the base type did not accept the thickness. Load a single-layer concrete " +
                        $"wall type and re-export.");
                }

                System.Diagnostics.Trace.TraceInformation(
                    $"[WallCreator] Sized wall type '{finalName}' to {mm}mm " +
                    $"(from base '{basic.Name}').");
                return sized;
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(
                    $"Could not size a {mm}mm wall type ({e.Message}). Load a concrete wall type at the " +
                    $"target thickness and re-export.");
            }
        }

        /// <summary>
        /// Pick the basic base type the bake duplicates: the requested name exactly,
        /// then a name containing or contained in it, then any "concrete"-containing
        /// type, then the first basic type.
        /// </summary>
        private static WallType SelectConcreteBase(List<WallType> basics, string requestedName)
        {
            // A null, empty or whitespace name skips straight to the "concrete" fallback.
            if (!string.IsNullOrWhiteSpace(requestedName))
            {
                // 1. Exact name match.
                var exact = basics.FirstOrDefault(wt => wt.Name == requestedName);
                if (exact != null)
                {
                    return exact;
                }

                // 2. Containment match — the requested name might include the fire-rating
                //    suffix ("concrete - 12 [2 Hr]") while the model type is
                //    "concrete - 12". Match the root.
                var rooted = basics.FirstOrDefault(wt =>
                    wt.Name.Contains(requestedName, StringComparison.OrdinalIgnoreCase) ||
                    requestedName.Contains(wt.Name, StringComparison.OrdinalIgnoreCase));
                if (rooted != null)
                {
                    return rooted;
                }
            }

            var concrete = basics.FirstOrDefault(wt =>
                wt.Name.Contains("concrete", StringComparison.OrdinalIgnoreCase));
            // basics is never empty here, because the caller throws on an empty list, so First()
            // cannot fail.
            return concrete ?? basics.First();
        }

        /// <summary>
        /// Update an existing wall with new properties.
        /// </summary>
        public static void Update(Document doc, Wall wall, ElementCommand cmd)
        {
            // Resolve the new type by name, if one was requested.
            WallType newWallType = null;
            if (cmd.WallType != null)
            {
                // Resolved before the transaction opens, so a missing type fails with nothing
                // started. Update resolves by name only and never bakes a thickness.
                newWallType = FamilyResolver.RequireWallType(doc, cmd.WallType);
            }

            using var tx = new Transaction(doc, "Dralelor: Update Wall");
            var failureOptions = tx.GetFailureHandlingOptions();
            var failureHandler = new BatchFailureHandler(null, false);
            failureOptions.SetFailuresPreprocessor(failureHandler);
            failureOptions.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(failureOptions);
            tx.Start();

            // Apply type change (only if different)
            if (newWallType != null && newWallType.Id != wall.WallType.Id)
            {
                // Assigned only when the id differs, so repeated updates with the same type make
                // no change.
                wall.WallType = newWallType;
                System.Diagnostics.Trace.TraceInformation($"[WallCreator] Updated wall type: {wall.Id} → '{newWallType.Name}'");
            }

            // Update geometry if provided
            if (cmd.P1 != null && cmd.P2 != null)
            {
                var p1 = new XYZ(cmd.P1.X, cmd.P1.Y, cmd.P1.Z);
                var p2 = new XYZ(cmd.P2.X, cmd.P2.Y, cmd.P2.Z);
                // Unlike Create, too-short points are ignored here and the wall keeps its old
                // geometry.
                if (p1.DistanceTo(p2) >= 0.01)
                {
                    // A wall whose location is not a LocationCurve keeps its geometry.
                    var locationCurve = wall.Location as LocationCurve;
                    if (locationCurve != null)
                    {
                        locationCurve.Curve = Line.CreateBound(p1, p2);
                        System.Diagnostics.Trace.TraceInformation($"[WallCreator] Updated wall geometry: {wall.Id}, " +
                            $"length={p1.DistanceTo(p2):F2}ft");
                    }
                }
            }

            // Apply height
            if (cmd.HeightFt.HasValue)
            {
                // The height is written before the top constraint below. A read-only height
                // parameter is skipped without error.
                var heightParam = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                if (heightParam != null && !heightParam.IsReadOnly)
                {
                    heightParam.Set(cmd.HeightFt.Value);
                }
            }

            // Apply base offset
            if (cmd.BaseOffsetFt.HasValue)
            {
                var baseOffsetParam = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
                if (baseOffsetParam != null && !baseOffsetParam.IsReadOnly)
                {
                    baseOffsetParam.Set(cmd.BaseOffsetFt.Value);
                }
            }

            // Explicit top constraint — a wall with an unconnected height is
            // corrected in place, no delete-and-recreate. A miss is non-fatal —
            // see ResolveExplicitTopConstraintLevel.
            var updateTopConstraint = ResolveExplicitTopConstraintLevel(doc, cmd);
            if (updateTopConstraint != null)
            {
                ApplyTopConstraint(wall, updateTopConstraint, cmd);
            }

            // Write the provenance pair on every update.
            SharedParameterHelper.WriteOriginAndSyncId(wall, cmd.BimElementId);

            var commitResult = tx.Commit();
            // On rollback none of the type, geometry, parameter or stamp changes remain.
            if (commitResult != TransactionStatus.Committed)
            {
                // No host effects survived the rollback.
                var reason = failureHandler.CapturedErrors.Count > 0
                    ? string.Join("; ", failureHandler.CapturedErrors)
                    : $"transaction status {commitResult}";
                throw new TransactionRolledBackException(
                    $"Wall update rolled back by Revit for '{cmd.BimElementId ?? "wall"}': {reason}",
                    commitResult, cmd.BimElementId);
            }
        }
    }
}
