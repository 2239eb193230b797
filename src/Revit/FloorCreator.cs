/*
 * Creates a Revit floor from an element command by checking its contours, resolving a level and a
 * floor type, building curve loops, and then creating the floor and writing its origin and sync id
 * inside one transaction. The floor type is resolved before that transaction starts. Type
 * resolution may open its own transaction to duplicate a seed type, and this order keeps the two
 * transactions from overlapping. When a base name and a positive thickness are given, the type is
 * looked up by a composed name such as "Slab - 200mm", and a missing type is created as a
 * single-layer structural deck. Any failure while creating a type falls back to a plain name
 * lookup, so the floor is still built.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit
{
    public static class FloorCreator
    {
        // Matching tolerance for an existing floor type's baked slab depth, in feet.
        private const double ThicknessToleranceFt = 0.0001;
        /// <summary>
        /// Exact millimetres per foot, used only to print lengths in trace messages through Mm.
        /// </summary>
        private const double MmPerFoot = 304.8;

        public static Floor Create(Document doc, ElementCommand cmd)
        {
            // A null or empty contour list is rejected before any transaction opens, so nothing is
            // written to the document.
            if (cmd.Contours == null || cmd.Contours.Count == 0)
            {
                throw new ArgumentException("Floor command missing contours");
            }

            // A command without a level name is placed on "Level 1". The exception is raised only
            // when FindLevel returns null.
            var level = FamilyResolver.FindLevel(doc, cmd.LevelName ?? "Level 1")
                ?? throw new InvalidOperationException("No levels found in document");
            var floorType = ResolveFloorType(doc, cmd);

            // The trace at the end of this method counts the first contour as the boundary and the
            // rest as holes.
            var curveLoops = CurveLoopBuilder.Build(cmd.Contours);

            using var t = new Transaction(doc, "Dralelor: Create Floor");
            var options = t.GetFailureHandlingOptions();
            // Resolvable errors are passed to the handler with resolveResolvableErrors set to
            // false, and failures are cleared if the transaction rolls back.
            options.SetFailuresPreprocessor(new BatchFailureHandler(resolveResolvableErrors: false));
            options.SetClearAfterRollback(true);
            t.SetFailureHandlingOptions(options);
            t.Start();

            var floor = Floor.Create(doc, curveLoops, floorType.Id, level.Id)
                ?? throw new InvalidOperationException($"Failed to create floor with type '{floorType.Name}' on level '{level.Name}'");

            // The offset is applied only when the command supplies one and the parameter exists
            // and is writable. Otherwise the floor keeps its default height above the level.
            if (cmd.OffsetFt.HasValue)
            {
                var offsetParam = floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
                if (offsetParam != null && !offsetParam.IsReadOnly)
                {
                    offsetParam.Set(cmd.OffsetFt.Value);
                }
            }

            // The id is written in the same transaction as the floor, so a rollback discards both
            // together.
            SharedParameterHelper.WriteOriginAndSyncId(floor, cmd.BimElementId);

            t.Commit();
            // Commit can end in a rolled-back state through failure handling. That state is turned
            // into an exception that carries the command's BimElementId.
            if (t.GetStatus() == TransactionStatus.RolledBack)
            {
                throw new TransactionRolledBackException(
                    "Floor creation was rolled back by Revit",
                    TransactionStatus.RolledBack,
                    cmd.BimElementId);
            }
            // A missing offset is logged as "0". The hole count is the contour count minus one.
            System.Diagnostics.Trace.TraceInformation(
                $"[FloorCreator] Created floor: ElementId={floor.Id}, " +
                $"type='{floorType.Name}', level='{level.Name}', " +
                $"offsetFt={cmd.OffsetFt?.ToString("F2") ?? "0"}, " +
                $"contours={cmd.Contours.Count} (1 boundary + {cmd.Contours.Count - 1} holes)");
            return floor;
        }

        private static FloorType ResolveFloorType(Document doc, ElementCommand cmd)
        {
            // A missing base name, a missing thickness, or a thickness of zero or less skips the
            // sized-type path and goes straight to the name lookup at the end.
            if (!string.IsNullOrWhiteSpace(cmd.FloorTypeBase) && cmd.ThicknessFt is { } thicknessFt && thicknessFt > 0)
            {
                var imperial = IsImperialLengthDocument(doc);
                // Given base "Slab" and 0.65617 ft, the name is "Slab - 200mm" in a metric
                // document. Given 0.6667 ft in an imperial document, it is "Slab - 8\"".
                var targetName = FloorTypeResolution.ComposeName(cmd.FloorTypeBase, thicknessFt, imperial);
                var floorTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(FloorType))
                    .Cast<FloorType>()
                    .ToList();
                // The match is exact and case-sensitive, and the first floor type with that name
                // wins.
                var existing = floorTypes.FirstOrDefault(ft => ft.Name == targetName);
                if (existing != null)
                {
                    // An existing type with the target name is reused as-is and never modified; a mismatch
                    // between its structure width and the requested thickness is only traced.
                    var structWidth = existing.GetCompoundStructure()?.GetWidth() ?? 0.0;
                    // A type with no compound structure reports width 0 and is never compared
                    // against the requested thickness.
                    if (structWidth > 0 && Math.Abs(structWidth - thicknessFt) > ThicknessToleranceFt)
                    {
                        System.Diagnostics.Trace.TraceInformation(
                            $"[FloorCreator] Reusing existing type '{targetName}' as-is; its structure is " +
                            $"{Mm(structWidth)}mm vs the requested {Mm(thicknessFt)}mm (name/structure drift — " +
                            "the user's type wins, never mutated).");
                    }
                    return existing;
                }

                try
                {
                    // Any exception from creating the type is caught below, so a rolled-back or
                    // failed duplicate still leads to the fallback lookup.
                    return CreateSizedFloorType(doc, floorTypes, targetName, thicknessFt, cmd);
                }
                catch (Exception ex)
                {
                    // Fall back to name lookup rather than failing the floor.
                    System.Diagnostics.Trace.TraceError(
                        $"[FloorCreator] Could not create floor type '{targetName}' ({ex.Message}) — " +
                        "falling back to name lookup; baked thickness will NOT match the slab.");
                }
            }

            // The command's FloorType name is used, or "Generic Floor" when none is given. The
            // type's baked thickness may then differ from the requested one.
            return FamilyResolver.FindFloorType(doc, cmd.FloorType ?? "Generic Floor")
                ?? throw new InvalidOperationException("No floor types found in document");
        }

        private static FloorType CreateSizedFloorType(
            Document doc,
            List<FloorType> floorTypes,
            string targetName,
            double thicknessFt,
            ElementCommand cmd)
        {
            var seed = PickSeedType(floorTypes);
            // The material of the seed's first layer is kept as a default. It becomes
            // InvalidElementId when the seed has no structure or no layers.
            var seedMaterialId = seed.GetCompoundStructure()?.GetLayers().FirstOrDefault()?.MaterialId
                                 ?? ElementId.InvalidElementId;

            using var t = new Transaction(doc, "Dralelor: Create Floor Type");
            var options = t.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new BatchFailureHandler(resolveResolvableErrors: false));
            options.SetClearAfterRollback(true);
            t.SetFailureHandlingOptions(options);
            t.Start();

            // If Duplicate does not yield a FloorType, the transaction is rolled back explicitly
            // before throwing.
            if (seed.Duplicate(targetName) is not FloorType newType)
            {
                t.RollBack();
                throw new InvalidOperationException($"Duplicate of '{seed.Name}' returned no FloorType");
            }

            // A structural concrete material for the requested f'c; without a usable f'c (or if none can be
            // found or created) the seed's own material is kept.
            ElementId? concreteMaterial = cmd.FcMpa is > 0
                ? StructuralConcreteMaterial.FindOrCreate(doc, cmd.FcMpa, cmd.Material ?? cmd.ConcreteKind)
                : null;
            // A found or created concrete material takes precedence, and only a null result falls
            // back to the seed material.
            var materialId = concreteMaterial ?? seedMaterialId;

            // Single-layer structural deck at the requested thickness.
            var newStructure = CompoundStructure.CreateSingleLayerCompoundStructure(
                MaterialFunctionAssignment.Structure,
                thicknessFt,
                materialId);
            newType.SetCompoundStructure(newStructure);

            t.Commit();
            // This exception is caught in ResolveFloorType, which then falls back to the name
            // lookup.
            if (t.GetStatus() == TransactionStatus.RolledBack)
            {
                throw new InvalidOperationException("Floor-type creation transaction was rolled back");
            }
            System.Diagnostics.Trace.TraceInformation(
                $"[FloorCreator] Created floor type '{targetName}' ({Mm(thicknessFt)}mm) from seed " +
                $"'{seed.Name}'" + (cmd.FcMpa is > 0 ? $" with f'c {cmd.FcMpa} MPa material" : "") + ".");
            return newType;
        }

        private static FloorType PickSeedType(List<FloorType> floorTypes)
        {
            // Prefer a concrete floor type with a compound structure, then a generic one, then any.
            var floors = floorTypes
                .Where(ft => ft.Category != null && ft.Category.Id.Value == (long)BuiltInCategory.OST_Floors)
                .ToList();
            if (floors.Count == 0)
            {
                floors = floorTypes;
            }

            // The three lookups are tried in order. Matching is by case-insensitive substring, so
            // "concret" also matches names such as "Concrete Slab". Only the first lookup requires
            // a compound structure.
            var seed = floors.FirstOrDefault(ft =>
                           System.Text.RegularExpressions.Regex.IsMatch(ft.Name, "concret|concreto|losa", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                           && ft.GetCompoundStructure() != null)
                       ?? floors.FirstOrDefault(ft => ft.Name.Contains("Generic", StringComparison.OrdinalIgnoreCase))
                       ?? floors.FirstOrDefault()
                       ?? throw new InvalidOperationException("No floor types found in document");

            System.Diagnostics.Trace.TraceInformation($"[FloorCreator] Seed floor type for duplication: '{seed.Name}'");
            return seed;
        }

        /// <summary>
        /// Whether the document's length display unit is imperial (ft / in family) — drives the type name's
        /// thickness part (`200mm` vs `8"`).
        /// </summary>
        private static bool IsImperialLengthDocument(Document doc)
        {
            try
            {
                // Only these five feet and inch unit ids count as imperial. Any exception while
                // reading units is treated as metric.
                var id = doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
                return id == UnitTypeId.Feet
                    || id == UnitTypeId.Inches
                    || id == UnitTypeId.FeetFractionalInches
                    || id == UnitTypeId.FractionalInches
                    || id == UnitTypeId.UsSurveyFeet;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Integer millimetres for a feet length.</summary>
        private static int Mm(double feet) => (int)Math.Round(feet * MmPerFoot, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Composes the concrete floor-type name from a base name and a thickness, without touching the Revit API.
    /// </summary>
    public static class FloorTypeResolution
    {
        private const double MmPerFoot = 304.8;
        private const double InchesPerFoot = 12.0;

        /// <summary>
        /// Compose the floor-type name from the base name and the thickness: whole millimetres, or inches
        /// rounded to the nearest half inch for imperial documents.
        /// </summary>
        public static string ComposeName(string baseName, double thicknessFt, bool imperial)
        {
            // The base name is trimmed, so stray spaces in the command do not produce separate
            // type names.
            var b = baseName.Trim();
            if (imperial)
            {
                // Doubling before rounding gives half-inch steps. For example, 0.7 ft is 8.4 in,
                // which doubles to 16.8, rounds to 17, and halves to 8.5, giving "8.5". A value of
                // 8.0 prints as "8" because of the "0.##" format.
                var inch = Math.Round(thicknessFt * InchesPerFoot * 2.0, MidpointRounding.AwayFromZero) / 2.0;
                var inchText = inch.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                return b + " - " + inchText + '"';
            }

            // For example, 0.5 ft is 152.4 mm, which rounds to 152 and gives "Base - 152mm".
            var mm = (int)Math.Round(thicknessFt * MmPerFoot, MidpointRounding.AwayFromZero);
            return $"{b} - {mm}mm";
        }
    }
}
