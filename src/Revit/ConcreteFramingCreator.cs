using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit
{
    /// <summary>
    /// Phase-6b creator, Slice F — concrete beams via the SHARED-family path.
    ///
    /// A concrete beam is a Revit FRAMING instance — family category
    /// <c>OST_StructuralFraming</c> with <c>StructuralType = Beam</c> and a
    /// CONCRETE structural asset on its type — and is added with
    /// <see cref="StructuralFramingUtils"/>-style framing creation (NOT the
    /// legacy walls/<c>Floor.Create</c> path), EXACTLY like the steel beam.
    /// Only the FRAMING SYMBOL differs: the bundled concrete rectangular
    /// beam family (<c>BundledFamilies.BeamRect</c>) — NOT a steel family,
    /// which mis-classifies as steel.
    ///
    /// Design:
    ///   1. Resolve the requested framing FAMILY discipline-agnostically
    ///      (<c>FamilySymbol</c>s with category <c>OST_StructuralFraming</c>
    ///      whose type structural material classifies as CONCRETE via
    ///      <see cref="FramingMaterialResolution"/>). If the requested name is
    ///      not a loaded framing family, substitute a loaded concrete
    ///      one (an exact-family miss is a warning + fallback, never a fail)
    ///      and, if NONE is loaded, load the bundled
    ///      <c>BeamRect</c> family via the idempotent
    ///      <see cref="FamilyEnsurer"/> path.
    ///      Wood/steel/other-material framing is NEVER substituted for a
    ///      concrete beam (a loaded non-concrete family throws instead).
    ///   2. Duplicate it to the engine-resolved type name (stable for export
    ///      round-trip, idempotent across re-exports) with overrides
    ///      <c>Width</c> (the exported <c>b</c>), <c>Depth</c> (the
    ///      exported <c>h</c>) on the TYPE through
    ///      <see cref="TypeDuplicator"/>. If the engine supplied no type name,
    ///      the name is synthesized from the supplied b/h.
    ///   3. Disallow joins at both beam ends so the beam's direction is never
    ///      reversed.
    ///
    /// Honest boundary: the bundled <c>BeamRect</c> template carries a
    /// CONCRETE structural asset — there is NO in-engine rebar/prestress
    /// modeling.
    /// </summary>
    public static class ConcreteFramingCreator
    {
        // Float tolerance (feet) when comparing a type's stored dimension
        // with the requested one.
        private const double DimToleranceFt = 1e-6;
        /// <summary>
        /// Exact feet-to-millimetre factor, used only to build synthesized type names. For example,
        /// 0.984252 ft × 304.8 = 300 mm.
        /// </summary>
        private const double MmPerFoot = 304.8;

        // Type-parameter candidates for the exported b (Width) / h (Depth).
        private static readonly string[] WidthParamCandidates =
            { "b", "Width", "Ancho", "Base", "bw", "B" };

        /// <summary>
        /// Order is priority order: the first candidate found settable on the type (or instance) is
        /// the one written, so "h" wins over "Depth" when both exist.
        /// </summary>
        private static readonly string[] DepthParamCandidates =
            { "h", "Depth", "Peralte", "Altura", "H", "d", "D" };

        /// <summary>
        /// create_framing: places a concrete beam from the command's start point to its end
        /// point on the named level, at the level's elevation plus zOffsetFt, on the framing type
        /// <see cref="ResolveFramingSymbol"/> resolves. The b/h its type does not carry are set
        /// on the instance, joins at both ends are disallowed, and the beam carries the concrete
        /// strength, the type mark and the identity stamp.
        /// </summary>
        public static FamilyInstance Create(Document doc, ElementCommand cmd)
        {
            if (cmd.StartPoint == null || cmd.EndPoint == null)
                throw new ArgumentException("create_framing command missing startPoint/endPoint");

            string levelName = cmd.LevelName ?? "";
            Level level = FamilyResolver.FindLevelExact(doc, levelName)
                ?? throw new InvalidOperationException($"Level '{levelName}' not found in the model");

            // Resolved before this transaction opens: a bundled load or a type duplicate commits
            // its own.
            var (symbol, typeDimsCovered, duplicated, wasCreated) = ResolveFramingSymbol(doc, cmd);

            double z = level.Elevation + (cmd.ZOffsetFt ?? 0.0);
            var start = new XYZ(cmd.StartPoint.X, cmd.StartPoint.Y, z);
            var end = new XYZ(cmd.EndPoint.X, cmd.EndPoint.Y, z);

            using var t = new Transaction(doc, "Dralelor: Create Concrete Beam");
            var options = t.GetFailureHandlingOptions();
            var batchFailures = new BatchFailureHandler();
            options.SetFailuresPreprocessor(batchFailures);
            options.SetClearAfterRollback(true);
            t.SetFailureHandlingOptions(options);
            t.Start();

            if (!symbol.IsActive) symbol.Activate();
            StampTypeMark(symbol, cmd.Label, wasCreated);

            var beam = doc.Create.NewFamilyInstance(
                Line.CreateBound(start, end), symbol, level, StructuralType.Beam);
            var instanceDims = ApplyInstanceDimensions(beam, cmd, typeDimsCovered);
            DisallowEndJoins(beam);
            StructuralConcreteMaterial.Apply(doc, beam, wasCreated ? symbol : null,
                cmd.FcMpa, cmd.Material ?? cmd.ConcreteKind);
            SharedParameterHelper.StampTypedInstanceIdentity(beam, cmd.TypeId, cmd.Label);
            SharedParameterHelper.WriteOriginAndSyncId(beam, cmd.BimElementId);

            var commitStatus = t.Commit();
            if (commitStatus != TransactionStatus.Committed)
            {
                var why = batchFailures.CapturedErrors.Count > 0
                    ? string.Join("; ", batchFailures.CapturedErrors)
                    : $"transaction status {commitStatus}";
                throw new TransactionRolledBackException(
                    $"Concrete beam placement rolled back by Revit for '{cmd.BimElementId ?? "beam"}': {why}",
                    commitStatus, cmd.BimElementId);
            }

            System.Diagnostics.Trace.TraceInformation(
                $"[ConcreteFramingCreator] Placed concrete beam: ElementId={beam.Id}, " +
                $"type='{symbol.FamilyName} : {symbol.Name}' ({(duplicated ? "duplicated" : "existing")}), " +
                $"level='{level.Name}', dims on type=[{string.Join(",", typeDimsCovered)}], " +
                $"on instance=[{string.Join(",", instanceDims)}]");
            return beam;
        }

        /// <summary>
        /// Resolves the framing type for a concrete beam command: an existing
        /// type of the resolved family with the requested name, else a
        /// duplicate of the family's first type sized to the requested b/h.
        /// Returns the symbol, the dimension keys its type already carries,
        /// whether it was duplicated, and whether the type was newly created.
        /// </summary>
        private static (FamilySymbol Symbol, HashSet<string> TypeDimsCovered, bool Duplicated, bool WasCreated)
            ResolveFramingSymbol(Document doc, ElementCommand cmd)
        {
            FamilyEnsurer.EnsureCurrent(doc, BundledFamilies.BeamRect);
            var symbols = CollectFramingSymbols(doc);
            // The bundled load is tried here only when no framing type of any material is loaded.
            // The list is re-collected only when the load reports a family name.
            if (symbols.Count == 0 && FamilyEnsurer.EnsureLoaded(doc, BundledFamilies.BeamRect, true) != null)
                symbols = CollectFramingSymbols(doc);
            if (symbols.Count == 0)
                throw new InvalidOperationException(
                    "No structural framing family is loaded in the model — load a concrete beam family " +
                    "(e.g. M_Concrete-Rectangular Beam) and re-export.");

            // The symbol list is replaced because the bundled-family fallback may have loaded a
            // family and re-collected.
            var (familyName, resolvedSymbols) = ResolveFamilyName(doc, symbols, cmd.FamilyName);
            symbols = resolvedSymbols;

            if (!string.IsNullOrWhiteSpace(cmd.TypeName))
            {
                // Reusing a same-named type in the resolved family skips duplication entirely. Its
                // stored b/h may differ from the request, and MatchedTypeDims reports only the
                // dimensions that agree, so the instance step can size the rest.
                var existing = symbols.FirstOrDefault(fs =>
                    fs.FamilyName == familyName && fs.Name == cmd.TypeName);
                if (existing != null)
                    return (existing, MatchedTypeDims(existing, cmd), false, false);
            }

            // This check comes after the reuse lookup, so a named existing type is still reused
            // without b/h. Only duplication needs at least one dimension.
            if (cmd.WidthFt == null && cmd.DepthFt == null)
                throw new InvalidOperationException(
                    "create_framing has no section dimensions (b/h) — cannot size the beam (re-run a full export).");

            // First cannot throw here, because every path of ResolveFamilyName returns a
            // FamilyName taken from a symbol in the returned list.
            var source = symbols.First(fs => fs.FamilyName == familyName);
            var typeName = cmd.TypeName;
            if (string.IsNullOrWhiteSpace(typeName))
                typeName = SynthesizeTypeName(cmd);

            // Only the override object is kept; coverage is recomputed below from the duplicated
            // symbol's actual values, since a reused type may not carry the overrides.
            var overrides = BuildTypeDimensionOverrides(source, cmd).Overrides;
            var result = TypeDuplicator.Duplicate(doc, source.Id.Value, typeName, overrides);
            if (!result.Success || result.NewTypeId == null)
                throw new InvalidOperationException(
                    $"Could not create framing type '{typeName}' in family '{familyName}': " +
                    $"{result.Error ?? "unknown error"}");

            if (doc.GetElement(new ElementId(result.NewTypeId.Value)) is not FamilySymbol symbol)
                throw new InvalidOperationException(
                    $"Duplicated framing type '{typeName}' could not be re-fetched (id {result.NewTypeId.Value})");

            // The duplicator can hand back a pre-existing element with this name from any
            // category, so the category is checked before it is used as a beam type.
            if (symbol.Category == null ||
                symbol.Category.Id.Value != (long)BuiltInCategory.OST_StructuralFraming)
                throw new InvalidOperationException(
                    "A type named '" + typeName + "' already exists in a different category — rename it or use " +
                    "a distinct concrete beam type name, then re-export.");

            // A same-named type that already exists in another framing family is rejected. One in
            // the same family is reused as-is, and MatchedTypeDims reports which of its dimensions
            // still differ from the request.
            if (result.AlreadyExisted && symbol.FamilyName != familyName)
                throw new InvalidOperationException(
                    $"A type named '{typeName}' already exists in family '{symbol.FamilyName}' " +
                    $"(expected '{familyName}') — rename it or use a distinct type name, then re-export.");

            // WasCreated is false for a reused type, which lets StampTypeMark leave a pre-existing
            // type's mark alone.
            return (symbol, MatchedTypeDims(symbol, cmd), true, !result.AlreadyExisted);
        }

        /// <summary>
        /// Resolves the framing FAMILY discipline-agnostically (see the class
        /// summary): the requested name if it is a loaded framing family
        /// (exact, then case-insensitive), else a loaded concrete one
        /// (exact-family miss → warning + fallback), else the bundled
        /// BeamRect load via FamilyEnsurer. Wood/steel/other-material framing
        /// is NEVER substituted for a concrete beam — without a concrete
        /// family it throws instead. Returns the RESOLVED family name and the
        /// (possibly just-refreshed) loaded symbol set so the substituted
        /// family's type can be located/duplicated by name.
        /// </summary>
        private static (string familyName, List<FamilySymbol> symbols) ResolveFamilyName(
            Document doc, List<FamilySymbol> symbols, string? requested)
        {
            if (!string.IsNullOrWhiteSpace(requested))
            {
                var exact = symbols.FirstOrDefault(fs => fs.FamilyName == requested);
                if (exact != null)
                    return (exact.FamilyName, symbols); // exact-family hit: no substitution

                // Returns the stored spelling rather than the requested one, so the ordinal
                // comparisons in ResolveFramingSymbol match it.
                var caseInsensitive = symbols.FirstOrDefault(fs =>
                    string.Equals(fs.FamilyName, requested, StringComparison.OrdinalIgnoreCase));
                if (caseInsensitive != null)
                    return (caseInsensitive.FamilyName, symbols); // family-name-tolerant hit

                // The exported concrete beam's family is not loaded:
                // substitute a loaded CONCRETE framing family (never
                // wood/steel/other-material — a loaded non-concrete family is
                // skipped by the concrete-material gate) and record the
                // fallback — a substitution is a warning, never a fail.
                var concreteFallback = FirstConcreteFamily(doc, symbols);
                // The fallback is the first concrete symbol in collector order, not a best match
                // by name or size.
                if (concreteFallback != null)
                {
                    System.Diagnostics.Trace.TraceWarning(
                        $"[ConcreteFramingCreator] Requested concrete beam family '{requested}' not " +
                        $"loaded; falling back to loaded concrete framing family '{concreteFallback}'.");
                    return (concreteFallback, symbols);
                }

                // Nothing concrete is loaded: attempt the just-in-time bundled
                // load (idempotent) + re-collect.
                var loaded = TryBundledBeamFamily(doc);
                if (loaded != null) return loaded.Value;

                // No concrete family available — never substitute a
                // wood/steel/other-material family for a concrete beam.
                throw new InvalidOperationException(
                    $"Requested concrete beam family '{requested}' is not loaded, and no other loaded " +
                    $"structural-framing family classifies as concrete to substitute — load a concrete " +
                    $"beam family (e.g. Concrete-Rectangular Beam) and re-export. Wood/steel framing is " +
                    $"never substituted for a concrete beam.");
            }

            // No family requested: prefer the first loaded concrete family
            // (never a wood/steel/other-material family), then a usable
            // just-in-time bundled load.
            var concrete = FirstConcreteFamily(doc, symbols);
            if (concrete != null)
                return (concrete, symbols);

            var bundled = TryBundledBeamFamily(doc);
            if (bundled != null) return bundled.Value;

            throw new InvalidOperationException(
                "No concrete structural-framing family is loaded to bake a concrete beam — load a concrete " +
                "beam family (e.g. Concrete-Rectangular Beam) and re-export. Wood/steel framing is never " +
                "substituted for a concrete beam.");
        }

        /// <summary>
        /// JIT-load the bundled beam family through the idempotent
        /// <see cref="FamilyEnsurer"/> path and re-collect the framing
        /// symbols; <c>null</c> when unavailable or the load failed.
        /// </summary>
        private static (string familyName, List<FamilySymbol> symbols)? TryBundledBeamFamily(Document doc)
        {
            var loaded = FamilyEnsurer.EnsureLoaded(doc, BundledFamilies.BeamRect, true);
            if (loaded == null) return null;
            var refreshed = CollectFramingSymbols(doc);
            // The loaded name must appear among the framing symbols. Otherwise null is returned so
            // the caller throws instead of duplicating from a family that cannot be found.
            return refreshed.Any(fs => fs.FamilyName == loaded) ? (loaded, refreshed) : null;
        }

        private static List<FamilySymbol> CollectFramingSymbols(Document doc) =>
            new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_StructuralFraming)
                .Cast<FamilySymbol>()
                .ToList();

        /// <summary>
        /// The first loaded framing family whose type structural material is
        /// CONCRETE (<see cref="IsConcreteFramingSymbol"/> is material-only, so
        /// the family can be any discipline-agnostic concrete family — a
        /// user-loaded concrete beam, the bundled BeamRect, etc.).
        /// </summary>
        private static string? FirstConcreteFamily(Document doc, List<FamilySymbol> symbols)
        {
            foreach (var fs in symbols)
            {
                if (IsConcreteFramingSymbol(doc, fs))
                    return fs.FamilyName;
            }
            return null;
        }

        /// <summary>
        /// True when the framing type's structural material is CONCRETE —
        /// reads its structural asset class, material class and material name
        /// via the shared material reader and classifies them with
        /// <see cref="FramingMaterialResolution.Classify"/>.
        /// </summary>
        private static bool IsConcreteFramingSymbol(Document doc, FamilySymbol fs)
        {
            // The family name is passed as a further signal, so a material-less type can still
            // classify by its family name.
            var props = ReadStructuralMaterial(doc, fs);
            return FramingMaterialResolution.Classify(
                       props.AssetClass, props.MaterialClass, props.MaterialName, fs.FamilyName) ==
                   FramingMaterialResolution.FramingMaterialKind.Concrete;
        }

        /// <summary>
        /// Reads a framing family type's structural material properties — its
        /// structural asset STRUCTURAL CLASS (the authoritative
        /// material/discipline category), the material CLASS string
        /// ("Steel"/"Concrete"/"Wood"/…), and the material's NAME. Returns
        /// all-<c>null</c> when no structural material is resolvable.
        /// </summary>
        internal static (string? AssetClass, string? MaterialClass, string? MaterialName)
            ReadStructuralMaterial(Document doc, FamilySymbol fs)
        {
            var materialId = ElementId.InvalidElementId;
            var materialParam =
                fs.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
            if (materialParam != null &&
                materialParam.StorageType == StorageType.ElementId)
            {
                var candidate = materialParam.AsElementId();
                // AsElementId is null-checked as well as compared with InvalidElementId before it
                // is trusted as a material id.
                if (candidate != null && candidate != ElementId.InvalidElementId)
                    materialId = candidate;
            }

            // With no resolvable material, all three values are null and only the family name
            // reaches the classifier.
            if (materialId == ElementId.InvalidElementId ||
                doc.GetElement(materialId) is not Autodesk.Revit.DB.Material material)
                return (null, null, null);

            // Read the structural ASSET (the real category), resolved
            // defensively: Material.StructuralAssetId → PropertySetElement →
            // PropertySetElement.GetStructuralAsset() → StructuralAsset.
            // StructuralAssetClass. A degraded asset lookup falls back to the
            // material's own name classification rather than aborting.
            string? assetClass = null;
            // Any failure in the asset lookup leaves assetClass null. The material class and name
            // are still returned, so classification continues.
            try
            {
                var assetId = material.StructuralAssetId;
                if (assetId != null && assetId != ElementId.InvalidElementId &&
                    doc.GetElement(assetId) is PropertySetElement pse)
                {
                    var asset = pse.GetStructuralAsset();
                    // The enum member name is passed as the asset class string.
                    assetClass = asset?.StructuralAssetClass.ToString();
                }
            }
            catch (Exception ex)
            {
                // Defensive but observable: an unreadable structural asset is
                // not fatal (the class/name signals still classify), but it is
                // traced rather than silently swallowed.
                System.Diagnostics.Trace.TraceWarning(
                    $"[ConcreteFramingCreator] Could not read structural asset for material " +
                    $"'{material.Name}' ({ex.Message}); classifying by material/family name.");
            }

            return (assetClass, material.MaterialClass, material.Name);
        }

        /// <summary>
        /// Type-level width/depth overrides for <see cref="TypeDuplicator"/>.
        /// Also returns which of width/depth the override covers so the
        /// instance fallback applies only the rest.
        /// </summary>
        private static (JsonObject Overrides, HashSet<string> Covered)
            BuildTypeDimensionOverrides(FamilySymbol source, ElementCommand cmd)
        {
            var overrides = new JsonObject();
            var covered = new HashSet<string>();

            void AddDim(string key, string[] candidates, double? value)
            {
                // A missing dimension adds no override and stays uncovered.
                if (value is not { } v) return;
                foreach (var p in candidates)
                {
                    var param = source.LookupParameter(p);
                    // Read-only and non-double parameters are skipped. The value is in feet,
                    // Revit's internal length unit, and is written unconverted.
                    if (param is { IsReadOnly: false, StorageType: StorageType.Double })
                    {
                        // The key is the parameter name actually found on the type (e.g. "b"),
                        // while covered records the logical key ("Width").
                        overrides[p] = v;
                        covered.Add(key);
                        return; // first matching settable candidate wins
                    }
                }
            }

            AddDim("Width", WidthParamCandidates, cmd.WidthFt);
            AddDim("Depth", DepthParamCandidates, cmd.DepthFt);
            return (overrides, covered);
        }

        /// <summary>
        /// The dimension keys whose type parameter already carries the
        /// requested value (tolerance-compared) on the given symbol.
        /// </summary>
        private static HashSet<string> MatchedTypeDims(FamilySymbol symbol, ElementCommand cmd)
        {
            var matched = new HashSet<string>();
            if (TypeDimMatches(symbol, WidthParamCandidates, cmd.WidthFt))
                matched.Add("Width");
            if (TypeDimMatches(symbol, DepthParamCandidates, cmd.DepthFt))
                matched.Add("Depth");
            return matched;
        }

        private static bool TypeDimMatches(FamilySymbol symbol, string[] candidates, double? value)
        {
            if (value is not { } v) return false;
            foreach (var p in candidates)
            {
                var param = symbol.LookupParameter(p);
                // Any candidate with a matching value counts, including a read-only one. The
                // tolerance of 1e-6 ft is about 0.0003 mm.
                if (param != null && param.StorageType == StorageType.Double &&
                    Math.Abs(param.AsDouble() - v) <= DimToleranceFt)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Applies width/depth to the placed INSTANCE that the type-level
        /// override did NOT cover: the first settable double parameter among
        /// the candidates is set, and the dimension key is reported as covered.
        /// </summary>
        private static HashSet<string> ApplyInstanceDimensions(
            Element instance, ElementCommand cmd, ISet<string> typeDimsCovered)
        {
            var covered = new HashSet<string>();
            void ApplyDim(string dimKey, string[] candidates, double? value)
            {
                // Dimensions already held by the type are not re-set on the instance, so the
                // instance does not override its type.
                if (value is not { } v || typeDimsCovered.Contains(dimKey)) return;
                foreach (var p in candidates)
                {
                    var param = instance.LookupParameter(p);
                    if (param is { IsReadOnly: false, StorageType: StorageType.Double })
                    {
                        param.Set(v);
                        covered.Add(dimKey);
                        return;
                    }
                }
            }
            ApplyDim("Width", WidthParamCandidates, cmd.WidthFt);
            ApplyDim("Depth", DepthParamCandidates, cmd.DepthFt);
            return covered;
        }

        private static string SynthesizeTypeName(ElementCommand cmd)
        {
            // A missing dimension renders as 0, and halves round away from zero. For example, b =
            // 0.984252 ft with no h gives "beam 300x0mm".
            static int Mm(double? ft) => ft is { } v
                ? (int)Math.Round(v * MmPerFoot, MidpointRounding.AwayFromZero)
                : 0;
            // Without a structural role the name starts with "beam". Two commands with the same
            // role and rounded sizes therefore resolve to the same type name.
            var role = cmd.StructuralRole ?? "beam";
            return $"{role} {Mm(cmd.WidthFt)}x{Mm(cmd.DepthFt)}mm";
        }

        private static void DisallowEndJoins(FamilyInstance beam)
        {
            // A failed join change is traced and the beam is kept, since it already exists with
            // its geometry and type.
            try
            {
                // End indices 0 and 1 are the beam's start and end. A failure on the start leaves
                // the end call unattempted.
                StructuralFramingUtils.DisallowJoinAtEnd(beam, 0);
                StructuralFramingUtils.DisallowJoinAtEnd(beam, 1);
            }
            catch (Exception ex)
            {
                // Defensive but OBSERVABLE: disabling auto-join is cosmetic —
                // the beam already exists with its exact geometry and
                // material. Never silently swallowed.
                System.Diagnostics.Trace.TraceWarning(
                    $"[ConcreteFramingCreator] Beam {beam.Id}: DisallowJoinAtEnd failed — {ex.Message}. " +
                    $"Auto-join warnings may appear at endpoints.");
            }
        }

        /// <summary>
        /// Best-effort native type-mark stamp on the framing FamilySymbol via
        /// <see cref="SharedParameterHelper.StampNativeTypeMark"/>, passing
        /// whether the type was just created so a pre-existing type can be
        /// left untouched.
        /// </summary>
        private static void StampTypeMark(FamilySymbol symbol, string label, bool wasCreated) =>
            SharedParameterHelper.StampNativeTypeMark(symbol, label, wasCreated);
    }
}
