using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System.Text.Json.Nodes;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

public static partial class ColumnPlacer
{
    public static FamilyInstance Place(Document doc, ElementCommand cmd)
    {
        // Position is validated before any lookup or transaction, so a bad command changes
        // nothing.
        if (cmd.Position == null)
            throw new ArgumentException("place_column command missing position");

        // ── Resolve level ─────────────────────────────────────────────────────
        string levelName = cmd.LevelName ?? "";
        // Level names are matched exactly and case-sensitively, and the first match wins.
        Level level = new FilteredElementCollector(doc)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .FirstOrDefault(l => l.Name == levelName)
            ?? throw new InvalidOperationException($"Level '{levelName}' not found in the model");

        // ── Resolve the column symbol (may be a duplicated variant).
        var columnSymbol = ResolveColumnSymbol(doc, cmd, out bool wasDuplicated);

        // Height is required even when a top level is named, because a missing top level falls
        // back to the height offset. It is checked before the transaction starts, so nothing needs
        // rolling back.
        double heightFt = cmd.HeightFt
            ?? throw new ArgumentException("place_column command missing heightFt");

        // Disposing a started but uncommitted transaction rolls it back. An exception thrown after
        // Start leaves the model unchanged.
        using var t = new Transaction(doc, "Dralelor: Place Column");

        // Batch-wide failure policy: errors are captured by the handler and
        // reported through TransactionRolledBackException.
        var options = t.GetFailureHandlingOptions();
        var batchFailures = new BatchFailureHandler();
        options.SetFailuresPreprocessor(batchFailures);
        // Failures are cleared after rollback, so CapturedErrors is the only record used to
        // explain the rollback.
        options.SetClearAfterRollback(true);
        t.SetFailureHandlingOptions(options);

        t.Start();

        // ── Z placement ───────────────────────────────────────────────────────
        double baseOffsetFt = cmd.BaseOffsetFt ?? 0.0;
        var insertPoint = new XYZ(cmd.Position.X, cmd.Position.Y,
            level.Elevation + baseOffsetFt);

        // An inactive symbol must be activated before NewFamilyInstance can use it.
        if (!columnSymbol.IsActive) columnSymbol.Activate();

        // Stamp TypeMark onto the resolved (possibly duplicated) symbol before
        // NewFamilyInstance, so the first instance shows the correct name.
        StampTypeMark(columnSymbol, cmd.Label, wasDuplicated);

        var instance = doc.Create.NewFamilyInstance(
            insertPoint, columnSymbol, level, StructuralType.Column);

        // This equals baseOffsetFt, written explicitly so the base offset parameter matches the
        // insert Z. Example: level at 10 ft with offset 2 ft gives Z = 12 ft and a parameter of 2
        // ft.
        double offsetParamFt = insertPoint.Z - level.Elevation;
        instance.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.Set(offsetParamFt);

        // ── Intended top: level constraint vs. height offset ──────────────────
        // Attach to the named top level when it exists; otherwise fall back to
        // an offset from the base level.

        Level? topConstraint = !string.IsNullOrEmpty(cmd.TopConstraintLevel)
            ? FamilyResolver.FindLevelExact(doc, cmd.TopConstraintLevel!)
            : null;

        // The warning fires only when a name was given but not found. With no name, the height
        // fallback is silent.
        if (!string.IsNullOrEmpty(cmd.TopConstraintLevel) && topConstraint == null)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"[ColumnPlacer] Top-constraint level '{cmd.TopConstraintLevel}' not found in the " +
                $"model — falling back to height offset for column '{cmd.BimElementId}'.");
        }

        if (topConstraint != null)
        {
            instance.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)
                ?.Set(topConstraint.Id);
            // A missing TopOffsetFt puts the top exactly on the top level.
            instance.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)
                ?.Set(cmd.TopOffsetFt ?? 0.0);
        }
        else
        {
            instance.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)
                ?.Set(level.Id);
            // With no top level, the top is pinned to the base level, so its offset must include
            // the base offset. Example: base offset 2 ft plus height 10 ft gives a top offset of
            // 12 ft.
            instance.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)
                ?.Set(offsetParamFt + heightFt);
        }

        // ── Optional rotation ─────────────────────────────────────────────────
        // Only a rect cross-section has anything to rotate.
        if (cmd.RotationDeg is double rotDeg && rotDeg != 0
            && string.Equals(cmd.Shape, "rect", StringComparison.OrdinalIgnoreCase))
        {
            // Safety: never rotate a round section.
            if (ColumnSymbolResolution.IsConfirmedCircularSection(
                    SymbolHasRectPair(columnSymbol), SymbolHasDiameterParam(columnSymbol)))
            {
                System.Diagnostics.Trace.TraceWarning(
                    $"[ColumnPlacer] Skipping {rotDeg}° rotation for column " +
                    $"'{columnSymbol.FamilyName} : {columnSymbol.Name}' — resolved symbol is a confirmed " +
                    "circular section (circular family fallback?); refusing to rotate a round section.");
            }
            else
            {
                // The vertical axis runs through the insert point, so the column turns about its
                // own centreline.
                var axis = Line.CreateBound(insertPoint, insertPoint + XYZ.BasisZ);
                // Example: 90° becomes π/2, about 1.5708 rad.
                double angleRad = rotDeg * Math.PI / 180.0;
                ElementTransformUtils.RotateElement(doc, instance.Id, axis, angleRad);
            }
        }

        // ── Shared-param identity stamp ───────────────────────────────────────
        SharedParameterHelper.StampTypedInstanceIdentity(instance, cmd.TypeId, cmd.Label);
        SharedParameterHelper.WriteOriginAndSyncId(instance, cmd.BimElementId);

        // Commit can return a status other than Committed without throwing. That case is turned
        // into an exception here.
        var commitStatus = t.Commit();
        if (commitStatus != TransactionStatus.Committed)
        {
            // Revit rolled the transaction back instead of committing.
            var why = batchFailures.CapturedErrors.Count > 0
                ? string.Join("; ", batchFailures.CapturedErrors)
                : $"transaction status {commitStatus}";
            throw new TransactionRolledBackException(
                $"Column placement rolled back by Revit for '{cmd.BimElementId ?? "column"}': {why}",
                commitStatus, cmd.BimElementId);
        }

        // Logged only after a successful commit, so failed placements never appear as placed.
        System.Diagnostics.Trace.TraceInformation(
            $"[ColumnPlacer] Placed column: ElementId={instance.Id}, " +
            $"type='{columnSymbol.FamilyName} : {columnSymbol.Name}', " +
            $"shape={cmd.Shape ?? "(none)"}, level='{level.Name}', heightFt={heightFt:F2}");

        return instance;
    }

    // ── Update (command-keyed, no config-hash) ────────────────────────────────

    /// <summary>
    /// Updates an existing column to match a new command description.
    /// Resolves the target symbol, changes the instance's type if needed,
    /// and updates the base offset and top. No hash check — the
    /// command itself is the desired state.
    /// </summary>
    public static void Update(Document doc, FamilyInstance instance, ElementCommand cmd)
    {
        var columnSymbol = ResolveColumnSymbol(doc, cmd, out bool wasDuplicated);

        using var t = new Transaction(doc, "Dralelor: Update Column");

        var options = t.GetFailureHandlingOptions();
        var batchFailures = new BatchFailureHandler();
        options.SetFailuresPreprocessor(batchFailures);
        options.SetClearAfterRollback(true);
        t.SetFailureHandlingOptions(options);

        t.Start();

        // Swap type if the target family/type changed.
        if (columnSymbol.Id != instance.GetTypeId())
        {
            if (!columnSymbol.IsActive) columnSymbol.Activate();
            instance.ChangeTypeId(columnSymbol.Id);
            System.Diagnostics.Trace.TraceInformation(
                $"[ColumnPlacer] Updated column type: {instance.Id} → " +
                $"'{columnSymbol.FamilyName} : {columnSymbol.Name}'");
        }
        // The type mark is stamped after any type swap, on the symbol the instance now uses.
        StampTypeMark(columnSymbol, cmd.Label, wasDuplicated);

        // Update bottom base offset whenever the command carries one.
        if (cmd.BaseOffsetFt != null)
            instance.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)
                ?.Set(cmd.BaseOffsetFt.Value);

        // ── Intended top: level constraint vs. height offset ──────────────────
        Level? targetTopConstraint = !string.IsNullOrEmpty(cmd.TopConstraintLevel)
            ? FamilyResolver.FindLevelExact(doc, cmd.TopConstraintLevel!)
            : null;

        // A top level that is named but not found is treated like no top level, with no warning
        // here.
        if (targetTopConstraint != null)
        {
            instance.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)
                ?.Set(targetTopConstraint.Id);
            instance.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)
                ?.Set(cmd.TopOffsetFt ?? 0.0);
        }
        else if (cmd.HeightFt != null)
        {
            // This read follows the base-offset write above in the same transaction, so a new
            // BaseOffsetFt is included. Example: base offset 2 ft and height 10 ft give a top
            // offset of 12 ft.
            double currentBaseOffsetFt = instance.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)
                ?.AsDouble() ?? 0.0;
            instance.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)
                ?.Set(currentBaseOffsetFt + cmd.HeightFt.Value);
        }

        // Update shared-param identity if provided.
        SharedParameterHelper.StampTypedInstanceIdentity(instance, cmd.TypeId, cmd.Label);
        SharedParameterHelper.WriteOriginAndSyncId(instance, cmd.BimElementId);

        var commitStatus = t.Commit();
        if (commitStatus != TransactionStatus.Committed)
        {
            var why = batchFailures.CapturedErrors.Count > 0
                ? string.Join("; ", batchFailures.CapturedErrors)
                : $"transaction status {commitStatus}";
            throw new TransactionRolledBackException(
                $"Column update rolled back by Revit for '{cmd.BimElementId ?? "column"}': {why}",
                commitStatus, cmd.BimElementId);
        }
    }

    /// <summary>
    /// Resolves the column type for a command through <see cref="ColumnSymbolResolution.Resolve"/>.
    /// Nothing loaded, or a fallback family that is not concrete or cannot take the shape,
    /// reroutes to the bundled family for the shape. A picked type whose dims differ from the
    /// request, or a type that is not loaded, becomes a duplicate of the family's type sized to
    /// the request; <paramref name="wasDuplicated"/> is true when that duplicate is new.
    /// </summary>
    private static FamilySymbol ResolveColumnSymbol(Document doc, ElementCommand cmd, out bool wasDuplicated)
    {
        wasDuplicated = false;
        string shape = cmd.Shape ?? "";
        var symbols = CollectColumnSymbols(doc);
        var decision = ColumnSymbolResolution.Resolve(cmd.FamilyName, cmd.TypeName, Flatten(symbols));

        if (decision.Error != null
            || decision.FamilyFallback
               && (!IsConcreteColumnSymbol(doc, symbols, decision.FamilyPick)
                   || FallbackShapeIncompatible(symbols, decision.FamilyPick, shape)))
        {
            if (TryResolveWithBundledDefault(doc, cmd, out var bundled, out var bundledSymbols))
            {
                decision = bundled;
                symbols = bundledSymbols;
            }
            else if (decision.Error != null)
            {
                throw new InvalidOperationException(decision.Error);
            }
            else
            {
                System.Diagnostics.Trace.TraceWarning(
                    $"[ColumnPlacer] Column family '{cmd.FamilyName}' is not loaded and no bundled family " +
                    $"serves shape '{shape}'; falling back to '{decision.FamilyPick}'.");
            }
        }

        var family = symbols.Where(fs => fs.FamilyName == decision.FamilyPick).ToList();
        string? sizedName = ColumnSymbolResolution.SynthesizeTypeName(
            cmd.Label, shape, cmd.WidthFt, cmd.DepthFt, cmd.DiameterFt);
        string typeName = decision.TypePick;
        FamilySymbol source = family[0];
        if (!decision.NeedsDuplicate)
        {
            var picked = family.First(fs => fs.Name == decision.TypePick);
            var wanted = BuildDimensionOverrides(cmd, picked);
            if (CountAppliedDimensionParams(picked, wanted) == wanted.Count)
                return picked;
            if (sizedName == null || sizedName == picked.Name)
            {
                System.Diagnostics.Trace.TraceWarning(
                    $"[ColumnPlacer] Type '{picked.FamilyName} : {picked.Name}' does not carry the " +
                    $"{DescribeRequestedDims(cmd)} and no sized name can be made; using it as it is.");
                return picked;
            }
            source = picked;
            typeName = sizedName;
        }
        else if (string.IsNullOrEmpty(cmd.TypeName) && sizedName != null)
        {
            // No type was asked for: the duplicate is named after its size, not after the
            // family's first type (which would return that type unsized).
            typeName = sizedName;
        }

        var overrides = BuildDimensionOverrides(cmd, source);
        if (overrides.Count > 0 && CountPresentDimensionParams(source, overrides) == 0)
            System.Diagnostics.Trace.TraceWarning(
                $"[ColumnPlacer] Family '{source.FamilyName}' has none of the parameters tried " +
                $"({ColumnSymbolResolution.DescribeTriedParams(shape)}); the duplicate keeps its size.");

        var result = TypeDuplicator.Duplicate(doc, source.Id.Value, typeName, overrides);
        if (!result.Success || result.NewTypeId == null
            || doc.GetElement(new ElementId(result.NewTypeId.Value)) is not FamilySymbol duplicate)
            throw new InvalidOperationException(
                $"Could not create column type '{typeName}' in family '{source.FamilyName}' " +
                $"({DescribeRequestedDims(cmd)}): {result.Error ?? "the duplicate could not be read back"}");

        wasDuplicated = !result.AlreadyExisted;
        if (CountAppliedDimensionParams(duplicate, overrides) < overrides.Count)
            System.Diagnostics.Trace.TraceWarning(
                $"[ColumnPlacer] Type '{duplicate.FamilyName} : {duplicate.Name}' does not carry the " +
                $"{DescribeRequestedDims(cmd)}{(result.AlreadyExisted ? " (it already existed and was reused)" : "")}.");
        return duplicate;
    }

    /// <summary>
    /// Human-readable label for the requested dims, in mm (Revit's internal unit
    /// is feet, so ×304.8).
    /// </summary>
    private static string DescribeRequestedDims(ElementCommand cmd)
    {
        // 304.8 mm per foot. Example: 1.5 ft gives 457.2, which rounds to 457. Exact halves round
        // away from zero.
        int Mm(double ft) => (int)Math.Round(ft * 304.8, MidpointRounding.AwayFromZero);

        if (string.Equals(cmd.Shape, "circle", StringComparison.OrdinalIgnoreCase)
            && cmd.DiameterFt is double cd && cd > 0)
        {
            return $"requested Ø{Mm(cd)}mm";
        }
        if (string.Equals(cmd.Shape, "rect", StringComparison.OrdinalIgnoreCase)
            && cmd.WidthFt is double cw && cw > 0
            && cmd.DepthFt is double cl && cl > 0)
        {
            return $"requested {Mm(cw)}x{Mm(cl)}mm";
        }
        return "requested unspecified dims";
    }

    /// <summary>
    /// Stamps the symbol's "Type Mark" with the given label when
    /// ColumnSymbolResolution.ShouldStampTypeMark allows it.
    /// A missing or read-only parameter logs a warning and lets the placement succeed.
    /// </summary>
    private static void StampTypeMark(FamilySymbol symbol, string? label, bool wasDuplicated)
    {
        var typeMarkParam = symbol.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
        var existing = typeMarkParam?.AsString();
        if (!ColumnSymbolResolution.ShouldStampTypeMark(label, wasDuplicated, existing))
            return;

        // The warning is reached only when ShouldStampTypeMark wanted a stamp, so an intentional
        // skip stays quiet.
        if (typeMarkParam == null || typeMarkParam.IsReadOnly)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"[ColumnPlacer] Could not stamp Type Mark '{label}' on " +
                $"'{symbol.FamilyName} : {symbol.Name}' — parameter missing or read-only; " +
                "column placed fine, continuing.");
            return;
        }

        typeMarkParam.Set(label);
        System.Diagnostics.Trace.TraceInformation(
            $"[ColumnPlacer] Stamped Type Mark '{label}' on " +
            $"'{symbol.FamilyName} : {symbol.Name}' (wasDuplicated={wasDuplicated}).");
    }

    /// <summary>
    /// Builds the dimension-override JSON from the command's numeric
    /// dimension fields. For a rect, picks the first writable width and depth
    /// candidate the source symbol carries. For a circle, every diameter
    /// candidate gets the requested value.
    /// </summary>
    private static JsonObject BuildDimensionOverrides(ElementCommand cmd, FamilySymbol source)
    {
        var overrides = new JsonObject();

        if (string.Equals(cmd.Shape, "rect", StringComparison.OrdinalIgnoreCase))
        {
            AddFirstMatchingParam(overrides, source, ColumnSymbolResolution.RectWidthParamCandidates,
                cmd.WidthFt);
            AddFirstMatchingParam(overrides, source, ColumnSymbolResolution.RectDepthParamCandidates,
                cmd.DepthFt);
        }
        else if (string.Equals(cmd.Shape, "circle", StringComparison.OrdinalIgnoreCase)
                 && cmd.DiameterFt is double cd)
        {
            // Every circle candidate is written, whether or not the source symbol has it.
            foreach (var candidate in ColumnSymbolResolution.DimensionParamCandidates(cmd.Shape))
                overrides[candidate] = cd;
        }

        return overrides;
    }

    private static void AddFirstMatchingParam(
        JsonObject overrides, FamilySymbol source,
        IReadOnlyList<string> candidates, double? value)
    {
        // A null value adds no key, so the override is absent rather than zero.
        if (value is not double v) return;

        foreach (var candidate in candidates)
        {
            var param = source.LookupParameter(candidate);
            // The first writable Double candidate wins, and later candidates are never written.
            if (param != null && !param.IsReadOnly && param.StorageType == StorageType.Double)
            {
                overrides[candidate] = v;
                return;
            }
        }
    }

    /// <summary>
    /// Counts how many of the dimension-override keys exist on the symbol as
    /// Double-storage params whose value matches the requested one.
    /// </summary>
    private static int CountAppliedDimensionParams(FamilySymbol symbol, JsonObject overrides)
    {
        int count = 0;
        foreach (var kv in overrides)
        {
            var param = symbol.LookupParameter(kv.Key);
            if (param == null || param.StorageType != StorageType.Double)
                continue;

            // Values come from BuildDimensionOverrides, which stores doubles only. The tolerance
            // is 1e-6 ft.
            double expected = kv.Value!.GetValue<double>();
            if (Math.Abs(param.AsDouble() - expected) <= 1e-6)
                count++;
        }
        return count;
    }

    /// <summary>
    /// Counts how many of the dimension-override keys the symbol defines
    /// as a Double-storage param at all, ignoring read-only status.
    /// </summary>
    private static int CountPresentDimensionParams(FamilySymbol symbol, JsonObject overrides)
    {
        int count = 0;
        foreach (var kv in overrides)
        {
            var param = symbol.LookupParameter(kv.Key);
            // Presence only: value and read-only status are ignored, unlike
            // CountAppliedDimensionParams.
            if (param == null || param.StorageType != StorageType.Double) continue;
            count++;
        }
        return count;
    }

    /// <summary>
    /// True when the symbol has both rect section params (`b` and `h`).
    /// </summary>
    private static bool SymbolHasRectPair(FamilySymbol symbol) =>
        symbol.LookupParameter("b") != null && symbol.LookupParameter("h") != null;

    /// <summary>
    /// Either parameter name is enough to count as having a diameter.
    /// </summary>
    private static bool SymbolHasDiameterParam(FamilySymbol symbol) =>
        symbol.LookupParameter("Diameter") != null || symbol.LookupParameter("d") != null;

    /// <summary>
    /// Collects every structural column type across all families, active or not.
    /// </summary>
    private static List<FamilySymbol> CollectColumnSymbols(Document doc) =>
        new FilteredElementCollector(doc)
            .OfClass(typeof(FamilySymbol))
            .OfCategory(BuiltInCategory.OST_StructuralColumns)
            .Cast<FamilySymbol>()
            .ToList();

    /// <summary>Flattens FamilySymbols to the family/type pairs ColumnSymbolResolution consumes.</summary>
    private static List<ColumnSymbolResolution.AvailableSymbol> Flatten(List<FamilySymbol> symbols) =>
        symbols.Select(fs => new ColumnSymbolResolution.AvailableSymbol(fs.FamilyName, fs.Name)).ToList();

    /// <summary>
    /// True when the picked family's structural material classifies as concrete.
    /// Also true when nothing was picked or the pick is not among the symbols.
    /// </summary>
    private static bool IsConcreteColumnSymbol(
        Document doc, List<FamilySymbol> symbols, string? familyPick)
    {
        // If nothing can be checked, the result is true, so the caller does not block the pick.
        if (familyPick is null) return true; // nothing selected to check
        var symbol = symbols.FirstOrDefault(s => s.FamilyName == familyPick);
        if (symbol is null) return true; // can't verify — don't second-guess
        var (matName, matReal, matRaw) = ConcreteFramingCreator.ReadStructuralMaterial(doc, symbol);
        return FramingMaterialResolution.Classify(matName, matReal, matRaw, symbol.FamilyName)
            == FramingMaterialResolution.FramingMaterialKind.Concrete;
    }

    private static bool FallbackShapeIncompatible(
        List<FamilySymbol> symbols, string? familyPick, string shape)
    {
        // Without a resolvable pick, nothing counts as incompatible.
        if (familyPick is null) return false;
        var symbol = symbols.FirstOrDefault(fs => fs.FamilyName == familyPick);
        if (symbol is null) return false;

        return shape switch
        {
            "circle" => ColumnSymbolResolution.IsCrossShapeCircleIntoRect(
                shape, SymbolHasRectPair(symbol), SymbolHasDiameterParam(symbol)),
            "rect" => !SymbolHasRectPair(symbol),
            _ => false,
        };
    }

    /// <summary>Last-resort path: reroute to a bundled family for the shape.
    /// Returns false when no bundled mapping exists for the shape, the load
    /// fails, or the bundle does not resolve cleanly.</summary>
    private static bool TryResolveWithBundledDefault(
        Document doc, ElementCommand cmd,
        out ColumnSymbolResolution.Decision decision,
        out List<FamilySymbol> symbols)
    {
        // Out parameters must be assigned on every path. Callers must ignore decision and symbols
        // when this returns false.
        decision = default!;
        symbols = null!;

        var info = BundledFamilies.ForColumnShape(cmd.Shape);
        // A shape with no bundled mapping cannot be rerouted.
        if (info is not { } bundled) return false; // unknown shape: no bundle

        string? familyName = FamilyEnsurer.EnsureLoaded(doc, bundled, true);
        if (familyName is null) return false; // load failed

        var collected = CollectColumnSymbols(doc);
        var reroute = ColumnSymbolResolution.Resolve(familyName, cmd.TypeName, Flatten(collected));
        // A bundle that still needs a family fallback or reports an error is rejected, so the
        // caller keeps its own result.
        if (reroute.Error != null || reroute.FamilyFallback) return false; // bundle unusable — defensive

        decision = reroute;
        symbols = collected;
        return true;
    }
}
