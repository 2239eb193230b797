using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Support;
using DbStructure = Autodesk.Revit.DB.Structure;
using static Dralelor.RevitPlugin.Revit.FoundationRoleResolution;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Places foundation elements (foundation slabs, pad footings, strip footings, piles)
/// in the Revit host. Foundation slabs build their own sized floor type; footings
/// resolve a structural foundation family by role; piles size a circular family.
/// </summary>
public static partial class FoundationCreator
{
    /// <summary>
    /// Roughly 0.0003 mm. Used wherever two lengths count as equal.
    /// </summary>
    private const double DimToleranceFt = 1e-6;
    private const double ThicknessToleranceFt = 1e-4;        // ≈0.03mm — Floor.Create round-trip jitter
    private const double MmPerFoot = 304.8;
    private const double SlabDatumToleranceFt = 1e-3;        // ≈0.3mm — recompute/bbox noise on the soffit

    // Recognized piece-as-PARAMETER names: `Diameter` is canonical,
    // `Pile Diameter` covers common Autodesk piling families.
    private static readonly string[] PileDiameterCandidates = ["Diameter", "Pile Diameter"];
    /// <summary>
    /// Order matters: the first matching name is the one written, so a family exposing both Depth
    /// and Length is sized through Depth.
    /// </summary>
    private static readonly string[] PileDepthCandidates =
        ["Depth", "Length", "Pile Length", "h", "H", "Thickness", "Foundation Thickness"];

    /// <summary>Requested pile family paths whose exact-path load already failed in this Revit process.</summary>
    private static readonly HashSet<string> StockPileLoadFailedPaths =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Documents already warned about the exact stock-probe miss in this process.</summary>
    private static readonly HashSet<string> StockProbeMissWarnedDocs = [];

    /// <summary>Documents already warned about a pile baking into a STEEL family.</summary>
    private static readonly HashSet<string> SteelPileWarnedDocs = [];

    /// <summary>
    /// Guards BatchTypeDims, which is static and shared by every caller in the process.
    /// </summary>
    private static readonly object BatchTypeDimsGate = new();

    /// <summary>Type-level dims already written in the current batch, keyed by family|type|param.</summary>
    private static readonly Dictionary<string, double> BatchTypeDims = new();

    private static readonly BuiltInCategory[] UpsertScanCategories = BuildUpsertScanCategories();

    /// <summary>
    /// create_footing: routes the element by its structural role (custom outlines with a type
    /// pick become foundation slabs) to an isolated footing, a foundation slab or a strip
    /// footing, updating a prior bake of the same element in place, then sweeps the owned
    /// bodies of its bake identity that it no longer claims.
    /// </summary>
    public static Element Create(Document doc, ElementCommand cmd)
    {
        FoundationDecision decision = Resolve(
            cmd.StructuralRole ?? "",
            HasUsableFootprintRing(cmd.Contours!),
            cmd.WidthFt.HasValue,
            cmd.LengthFt.HasValue,
            !string.IsNullOrEmpty(cmd.TypeId));
        if (decision.Error != null)
            Trace.TraceWarning($"[FoundationCreator] {decision.Error}; placing '{cmd.BimElementId}' as an isolated footing.");

        string role = decision.NormalizedRole;
        ExistingFoundation? existing = FindExistingOwnedFoundation(doc, cmd.BimElementId);
        Element placed = decision.Kind switch
        {
            FoundationKind.FoundationSlab => PlaceFoundationSlab(doc, cmd, cmd.Contours!, role, existing),
            FoundationKind.StripFooting => PlaceStripFooting(doc, cmd, role, existing),
            _ => PlaceIsolatedFoundation(doc, cmd, role, existing),
        };
        SweepUnclaimedOwnedBodies(doc, cmd, placed);
        return placed;
    }

    /// <summary>
    /// The categories a re-export scans for this plugin's prior bakes: footings and foundation
    /// slabs, and floors for the slab that degraded to a generic floor type.
    /// </summary>
    private static BuiltInCategory[] BuildUpsertScanCategories() =>
        [BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Floors];

    /// <summary>
    /// Places (or updates in place) a circular pile. Candidates come from
    /// <see cref="ResolvePileSymbolCandidates"/> and are tried in order until
    /// one sizes to the requested diameter; a pile is never baked into a
    /// rectangular footprint, so if no candidate sizes the call fails loud.
    /// </summary>
    /// <remarks>
    /// Re-export replaces prior bakes of THIS element:
    /// <see cref="FindExistingOwnedFoundation"/> resolves the newest owned
    /// <c>Dralelor.SyncId</c> match, which is updated in place; older duplicates
    /// are deleted after a successful update. If the in-place update fails, the
    /// pile is re-baked and the superseded elements are deleted.
    /// </remarks>
    public static FamilyInstance CreatePile(Document doc, ElementCommand cmd)
    {
        if (cmd.Position == null)
            throw new InvalidOperationException("create_pile command missing position");
        double diameterFt = cmd.DiameterFt
            ?? throw new InvalidOperationException(
                "create_pile command missing diameterFt (pile diameter)");
        if (diameterFt <= 0)
            throw new InvalidOperationException(
                $"create_pile diameter must be positive (got {diameterFt:F4} ft)");

        double? depthFt = BlockDepthFt(cmd);
        Level level = ResolveLevelExact(doc, cmd.LevelName);
        List<FamilySymbol> candidates = ResolvePileSymbolCandidates(doc, cmd);
        var failures = new List<string>();

        // Upsert contract: update the existing instance in place on re-export
        // instead of creating a duplicate per run.
        ExistingFoundation? existing = FindExistingOwnedFoundation(doc, cmd.BimElementId);
        // Only a FamilyInstance prior is updated in place. A prior of any other class, such as a
        // slab from the footing fallback, goes straight to a fresh bake and is then deleted as
        // superseded.
        if (existing?.Newest is FamilyInstance existingPile)
        {
            // The failures list is shared by the in-place and fresh attempts, so the final
            // exception reports both.
            FamilyInstance? updated = TryBakeCandidates(existingPile.Id);
            if (updated != null)
            {
                // Stale duplicates are deleted only after the update has committed, in a separate
                // transaction. If that delete fails, the updated pile stays and the duplicates are
                // picked up again on the next export.
                DeleteSupersededFoundations(doc, existing.StaleDuplicateIds, cmd.BimElementId);
                return updated;
            }

            Trace.TraceWarning(
                $"[FoundationCreator] Could not update pile '{cmd.BimElementId ?? "pile"}' in place " +
                $"(existing ElementId={existingPile.Id}); re-baking fresh and replacing it: " +
                string.Join(" | ", failures));
        }

        FamilyInstance? baked = TryBakeCandidates(null);
        if (baked != null)
        {
            // The fresh bake replaces the prior: the element that failed to update and all stale
            // duplicates are deleted, but only once the new pile exists.
            if (existing != null)
                DeleteSupersededFoundations(
                    doc,
                    existing.StaleDuplicateIds.Append(existing.Newest.Id).ToList(),
                    cmd.BimElementId);
            return baked;
        }

        // Example: 1.9685 ft × 304.8 ≈ 600 mm.
        int mm = (int)Math.Round(diameterFt * MmPerFoot, MidpointRounding.AwayFromZero);
        throw new InvalidOperationException(
            $"Could not size pile '{cmd.BimElementId ?? "pile"}' to Ø{mm}mm on any loaded circular " +
            $"foundation family: {string.Join(" | ", failures)} — load a parametric circular pile/foundation " +
            "family and re-export.");

        FamilyInstance? TryBakeCandidates(ElementId? updateTargetId)
        {
            // Candidates are tried in order, and the first that sizes wins.
            for (int i = 0; i < candidates.Count; i++)
            {
                FamilyInstance? target = null;
                if (updateTargetId != null)
                {
                    // The target is looked up again on every candidate because a rolled-back
                    // attempt on an earlier candidate can leave the previous reference invalid.
                    target = doc.GetElement(updateTargetId) as FamilyInstance;
                    if (target == null || !target.IsValidObject)
                    {
                        failures.Add("(in-place) existing instance no longer resolvable after a rolled-back attempt");
                        return null;
                    }
                }

                FamilyInstance? instance = TryBakePile(doc, cmd, level, candidates[i], diameterFt,
                    depthFt, failures, target);
                if (instance == null) continue;

                // When i > 0, the failures list already holds the reasons for every skipped
                // candidate.
                if (i > 0)
                {
                    Trace.TraceWarning(
                        $"[FoundationCreator] Pile '{cmd.BimElementId ?? "pile"}' fell over to family " +
                        $"'{candidates[i].FamilyName}' after {i} unsizeable candidate(s): " +
                        string.Join(" | ", failures));
                }
                // HashSet.Add returns false once the title is recorded, so this warns at most once
                // per document title in this process. Two open documents with the same title share
                // the one warning.
                if (PileMaterialKind(candidates[i]) == PileFamilyMaterial.Steel && SteelPileWarnedDocs.Add(doc.Title))
                {
                    Trace.TraceWarning(
                        "[FoundationCreator] Piles are baking into the STEEL family '" + candidates[i].FamilyName +
                        "' — steel Assembly Code / OmniClass identity leaks onto concrete piles. Load a parametric " +
                        "concrete circular pile family (e.g. M_Pile-Bored) and re-export. (one-time warning per " +
                        "document, CAI-1756)");
                }
                return instance;
            }
            return null;
        }
    }

    /// <summary>
    /// Attempts to place or resize a pile instance on one candidate family,
    /// retyping to a dedicated per-Ø type when available. Returns null (and
    /// records the reason in <paramref name="failures"/>) when the candidate
    /// cannot be sized, so the caller can fall over to the next candidate.
    /// </summary>
    /// <param name="depthFt">
    /// Requested embedment (ft); null when the command carries no depth.
    /// When <paramref name="updateTarget"/> is supplied (re-export of an existing
    /// pile), the instance is retargeted and resized in place rather than created.
    /// </param>
    private static FamilyInstance? TryBakePile(
        Document doc,
        ElementCommand cmd,
        Level level,
        FamilySymbol resolved,
        double diameterFt,
        double? depthFt,
        List<string> failures,
        FamilyInstance? updateTarget = null)
    {
        // The type is resolved before the placement transaction opens because the type helpers
        // below run their own transactions, and Revit allows only one open transaction at a time.
        // Type edits made here therefore stay committed even if the placement below is rolled
        // back.
        string[] piecesDia = PileDiameterCandidatesFor(resolved);
        (FamilySymbol symbol, bool ownsType, bool dedicatedType) = ResolveOrDuplicatePileType(
            doc, resolved, cmd.TypeName, diameterFt, depthFt, piecesDia, out string typeResolution);

        // Every non-committing path rolls back explicitly before returning.
        using var t = new Transaction(
            doc,
            updateTarget == null ? "Dralelor: Place Pile" : "Dralelor: Update Pile");
        FailureHandlingOptions failOpts = t.GetFailureHandlingOptions();
        failOpts.SetFailuresPreprocessor(new BatchFailureHandler(sacrificialElementIds: null));
        // Failures are cleared after a rollback, so a rejected attempt does not leave failures
        // behind for the next candidate.
        failOpts.SetClearAfterRollback(true);
        t.SetFailureHandlingOptions(failOpts);
        t.Start();

        double zOffset = cmd.ZOffsetFt ?? 0.0;
        // Revit requires a family type to be activated before an instance of it is placed.
        if (!symbol.IsActive)
            symbol.Activate();

        if (dedicatedType)
            SharedParameterHelper.StampNativeTypeMark(symbol, cmd.Label, ownsType);

        DbStructure.StructuralType structuralType = DbStructure.StructuralType.Footing;

        FamilyInstance instance;
        if (updateTarget == null)
        {
            var location = new XYZ(cmd.Position.X, cmd.Position.Y, zOffset);
            // The Z given here is not relied on; PinHeightOffsetFromLevel sets the offset
            // explicitly afterwards.
            instance = doc.Create.NewFamilyInstance(location, symbol, level, structuralType);
        }
        else
        {
            FamilyInstance? retargeted = TryRetargetInstance(
                doc, updateTarget, symbol, level, cmd.Position, failures);
            // TryRetargetInstance never rolls back itself. This transaction is the one that undoes
            // a partial retype, re-host or move.
            if (retargeted == null) { t.RollBack(); return null; }   // typed rollback — reasons recorded
            instance = retargeted;
        }

        PinHeightOffsetFromLevel(instance, zOffset);
        int dimsChanged = SizeDim(instance, symbol, piecesDia, diameterFt);

        // Depth: a family parameter first; otherwise re-anchor the base/top
        // constraints and verify the embedment geometrically.
        int dilDepthChanged = SizeDim(instance, symbol, PileDepthCandidates, depthFt);
        // Constraints are re-anchored only when no depth parameter took a positive requested
        // depth.
        if (dilDepthChanged == 0 && depthFt is > 0)
        {
            dilDepthChanged = TrySetTwoLevelDepth(doc, instance, level, zOffset, depthFt.Value);
        }
        // Diameter is mandatory: without it the candidate is rejected even if the depth was
        // applied, because a pile is never baked at a wrong Ø.
        if (dimsChanged == 0)
        {
            string detail =
                $"family '{symbol.FamilyName} : {symbol.Name}' could not be sized to the requested Ø " +
                $"(tried {string.Join("/", piecesDia)}; settable params — type: " +
                $"[{DescribeDoubleParams(symbol)}], instance: [{DescribeDoubleParams(instance)}]). " +
                $"Type resolution: {typeResolution}";
            t.RollBack();
            failures.Add(detail);
            return null;
        }

        // The fresh-placement path accepts the family's default depth and logs it as NOT APPLIED.
        // Only the update path refuses it, so the caller re-bakes a new instance that may accept
        // the depth.
        if (updateTarget != null && dilDepthChanged == 0 && depthFt is > 0)
        {
            // Update path only: an existing instance that did not take the requested
            // embedment is rolled back so the caller re-bakes it fresh.
            failures.Add(
                $"family '{symbol.FamilyName} : {symbol.Name}' did not apply the requested " +
                $"{(int)Math.Round(depthFt.Value * MmPerFoot, MidpointRounding.AwayFromZero)}mm embedment to " +
                $"existing instance {instance.Id} (geometry frozen on constraint edit)");
            t.RollBack();
            return null;
        }

        // The type is handed over only when this run created it; for a reused or shared type, null
        // is passed so the material goes on the instance only.
        StructuralConcreteMaterial.Apply(doc, instance, ownsType ? symbol : null,
            cmd.FcMpa, cmd.Material ?? cmd.ConcreteKind);

        // Cover runs after every symbol assignment so the instance overrides stick.
        ApplyPileCover(doc, instance, cmd.PileCoverMm);

        SharedParameterHelper.StampTypedInstanceIdentity(instance, cmd.TypeId, cmd.Label);
        SharedParameterHelper.WriteOriginAndSyncId(instance, cmd.BimElementId);
        t.Commit();

        // Never log success or return the instance after a rollback.
        if (t.GetStatus() == TransactionStatus.RolledBack)
            throw new TransactionRolledBackException(
                $"Pile placement rolled back by Revit for '{cmd.BimElementId ?? "pile"}'",
                TransactionStatus.RolledBack, cmd.BimElementId);

        int mm = (int)Math.Round(diameterFt * MmPerFoot, MidpointRounding.AwayFromZero);
        string depthSized = depthFt is double dd
            ? (dilDepthChanged > 0 ? $"{(int)Math.Round(dd * MmPerFoot, MidpointRounding.AwayFromZero)}mm"
                : $"NOT APPLIED (family default; requested {(int)Math.Round(dd * MmPerFoot, MidpointRounding.AwayFromZero)}mm)")
            : "(not sent)";
        Trace.TraceInformation(
            $"[FoundationCreator] {(updateTarget == null ? "Placed" : "Updated in place")} pile: " +
            $"ElementId={instance.Id}, type='{symbol.FamilyName} : {symbol.Name}', level='{level.Name}', " +
            $"Ø={mm}mm, depthSized={depthSized}, offsetFt={zOffset:F4}");
        return instance;
    }

    /// <summary>
    /// Retypes an existing instance, re-hosts it onto the export's level and
    /// moves it by the missing horizontal delta. Returns the (possibly swapped)
    /// instance, or null on failure; the caller owns the rollback.
    /// </summary>
    private static FamilyInstance? TryRetargetInstance(
        Document doc,
        FamilyInstance instance,
        FamilySymbol symbol,
        Level level,
        Point3D target,
        List<string>? failures = null)
    {
        void Fail(string reason)
        {
            Trace.TraceWarning($"[FoundationCreator] {reason}");
            failures?.Add($"(in-place) {reason}");
        }

        FamilyInstance resultInstance = instance;
        if (resultInstance.GetTypeId() != symbol.Id)
        {
            try
            {
                // ChangeTypeId returns the element id after the change. The returned element is
                // adopted only when it resolves to a FamilyInstance; otherwise the original
                // reference is kept and checked below.
                ElementId newId = resultInstance.ChangeTypeId(symbol.Id);
                if (newId != ElementId.InvalidElementId &&
                    doc.GetElement(newId) is FamilyInstance swapped)
                {
                    resultInstance = swapped;
                }
            }
            catch (Exception ex)
            {
                Fail($"could not retype existing instance {instance.Id} to " +
                     $"'{symbol.FamilyName} : {symbol.Name}' ({ex.Message})");
                return null;
            }

            // Retyping can invalidate the reference or be silently refused, so the result is
            // checked for both a live object and the requested type.
            if (!resultInstance.IsValidObject || resultInstance.GetTypeId() != symbol.Id)
            {
                Fail($"could not retype existing instance {instance.Id} to " +
                     $"'{symbol.FamilyName} : {symbol.Name}'");
                return null;
            }
        }

        if (resultInstance.LevelId != level.Id)
        {
            try
            {
                // Footings expose their level through either of these two built-in parameters
                // depending on the family. The first one present is used, and a read-only
                // parameter or a refused Set aborts the update.
                Parameter? levelParam =
                    resultInstance.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM) ??
                    resultInstance.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM);
                if (levelParam == null || levelParam.IsReadOnly || !levelParam.Set(level.Id))
                {
                    Fail($"could not re-host existing instance {resultInstance.Id} " +
                         $"onto level '{level.Name}'");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Fail($"could not re-host existing instance {resultInstance.Id} onto level " +
                     $"'{level.Name}' ({ex.Message})");
                return null;
            }
        }

        if (resultInstance.Location is LocationPoint lp)
        {
            // Only the horizontal delta is applied. Elevation is set separately through the height
            // offset after retargeting, so moving in Z here would double-apply it.
            var delta = new XYZ(
                target.X - lp.Point.X,
                target.Y - lp.Point.Y,
                0);
            // Moves under about 0.0003 mm are skipped, so an unchanged position never calls
            // MoveElement.
            if (delta.GetLength() > DimToleranceFt)
            {
                try { ElementTransformUtils.MoveElement(doc, resultInstance.Id, delta); }
                catch (Exception ex)
                {
                    Fail($"could not move existing instance {resultInstance.Id} to the " +
                         $"exported position ({ex.Message} — pinned?)");
                    return null;
                }
            }
        }

        return resultInstance;
    }

    /// <summary>
    /// Diameter candidates FOR this family: the ambiguous size members join the
    /// list ONLY when the family allows them and does not also expose a
    /// rectangular pair.
    /// </summary>
    private static string[] PileDiameterCandidatesFor(FamilySymbol fs) =>
        AllowsAmbiguousPileDiameter(fs.FamilyName) && !SymbolHasRectPair(fs)
            ? [.. PileDiameterCandidates, .. AmbiguousPileDiameterCandidates]
            : PileDiameterCandidates;

    /// <summary>
    /// True when the type exposes a settable diameter parameter for THIS family
    /// (<see cref="PileDiameterCandidatesFor"/>).
    /// </summary>
    private static bool HasSizeableDiameterTypeParam(FamilySymbol fs)
    {
        return PileDiameterCandidatesFor(fs).Any(n =>
        {
            Parameter? p = fs.LookupParameter(n);
            return p is { StorageType: StorageType.Double, IsReadOnly: false };
        });
    }

    /// <summary>
    /// Depth resolution for piles without a depth parameter: sets the instance's
    /// base/top level constraints to (zOffset − depth) / zOffset on the target
    /// level, then VERIFIES the embedment by the measured vertical span and
    /// restores the previous constraints when the geometry did not follow.
    /// </summary>
    /// <returns>1 when the embedment is verified at the requested depth; 0 otherwise.</returns>
    private static int TrySetTwoLevelDepth(
        Document doc, FamilyInstance instance, Level level, double zOffsetFt, double depthFt)
    {
        Parameter? baseOffset = instance.get_Parameter(BuiltInParameter.SCHEDULE_BASE_LEVEL_OFFSET_PARAM);
        Parameter? topOffset = instance.get_Parameter(BuiltInParameter.SCHEDULE_TOP_LEVEL_OFFSET_PARAM);
        if (baseOffset == null || topOffset == null ||
            baseOffset.IsReadOnly || topOffset.IsReadOnly)
        {
            return 0;
        }

        Parameter? baseLevel = instance.get_Parameter(BuiltInParameter.SCHEDULE_BASE_LEVEL_PARAM);
        Parameter? topLevel = instance.get_Parameter(BuiltInParameter.SCHEDULE_TOP_LEVEL_PARAM);
        // When both constraints already sit on the target level at the requested offsets, the
        // depth counts as applied without regenerating or measuring again.
        if (baseLevel?.AsElementId() == level.Id && topLevel?.AsElementId() == level.Id &&
            Math.Abs(topOffset.AsDouble() - zOffsetFt) <= ThicknessToleranceFt &&
            Math.Abs(baseOffset.AsDouble() - (zOffsetFt - depthFt)) <= ThicknessToleranceFt)
        {
            return 1;
        }

        try
        {
            ElementId? prevBase = baseLevel?.AsElementId();
            ElementId? prevTop = topLevel?.AsElementId();
            double prevTopOff = topOffset.AsDouble();
            double prevBaseOff = baseOffset.AsDouble();
            // The span is measured after a regeneration so that "before" reflects the current
            // geometry and not a stale cache. It is compared with the span after the constraint
            // edit.
            using (Regen.Time("FoundationCreator"))
                doc.Regenerate();
            double? spanBefore = MeasureVerticalSpan(instance);

            // Re-anchor: both constraints on the requested level, top at zOffset,
            // base at zOffset − depth.
            baseLevel?.Set(level.Id);
            topLevel?.Set(level.Id);
            topOffset.Set(zOffsetFt);
            baseOffset.Set(zOffsetFt - depthFt);
            using (Regen.Time("FoundationCreator"))
                doc.Regenerate();
            double? spanAfter = MeasureVerticalSpan(instance);

            // Verify on the measured span — guards a pile that exposes the
            // constraint params but keeps its geometry.
            if (!TwoLevelDepthVerified(spanBefore, spanAfter, depthFt))
            {
                // Previous levels are restored only when they were real ids. The offsets are
                // always restored, so a failed verification leaves the constraints as they were.
                if (prevBase != null && prevBase != ElementId.InvalidElementId) baseLevel!.Set(prevBase);
                if (prevTop != null && prevTop != ElementId.InvalidElementId) topLevel!.Set(prevTop);
                topOffset.Set(prevTopOff);
                baseOffset.Set(prevBaseOff);
                Trace.TraceWarning(
                    $"[FoundationCreator] Base/top constraints were set but the geometry did not follow " +
                    $"(span {spanBefore?.ToString("F2") ?? "?"}ft → {spanAfter?.ToString("F2") ?? "?"}ft, " +
                    $"requested {depthFt:F2}ft embedment) — constraints restored, depth NOT applied on " +
                    $"instance {instance.Id}.");
                return 0;
            }

            Trace.TraceInformation(
                $"[FoundationCreator] Sized pile embedment via base/top constraints: " +
                $"top={zOffsetFt:F4}ft, base={(zOffsetFt - depthFt):F4}ft on level '{level.Name}' " +
                $"(geometry verified).");
            return 1;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning(
                $"[FoundationCreator] Two-level depth verification failed on instance {instance.Id} " +
                $"({ex.Message}) — depth NOT applied.");
            // Any Revit exception during re-anchoring counts as depth not applied. Constraints
            // that were already written are not restored on this path; the placement transaction
            // is what discards them if the caller rolls back.
            return 0;
        }
    }

    /// <summary>
    /// Instance vertical span — the top/bottom elevation parameters first, the
    /// model bounding box only when those are absent.
    /// </summary>
    private static double? MeasureVerticalSpan(FamilyInstance instance)
    {
        // These are the structural top and bottom elevation parameters, despite the local names.
        // The bounding box is used only when either of them is missing or has no value.
        Parameter? bbMax = instance.get_Parameter(BuiltInParameter.STRUCTURAL_ELEVATION_AT_TOP);
        Parameter? bbMin = instance.get_Parameter(BuiltInParameter.STRUCTURAL_ELEVATION_AT_BOTTOM);
        if (bbMax != null && bbMax.HasValue && bbMin != null && bbMin.HasValue)
            return bbMax.AsDouble() - bbMin.AsDouble();

        BoundingBoxXYZ? bbox = instance.get_BoundingBox(null);
        return bbox == null ? null : bbox.Max.Z - bbox.Min.Z;
    }

    /// <summary>
    /// Names the element's settable double parameters (at most 20) for the
    /// fail-loud report.
    /// </summary>
    private static string DescribeDoubleParams(Element element)
    {
        var names = element.Parameters.Cast<Parameter>()
            .Where(p => p is { StorageType: StorageType.Double, IsReadOnly: false })
            .Select(p => p.Definition?.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct()
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .Take(20)
            .ToList();
        return string.Join(", ", names!);
    }

    /// <summary>
    /// Resolves the ordered pile host candidates: a requested <c>familyName</c>
    /// first (never a clearly rectangular family), then one symbol per loaded
    /// circular family, concrete before steel and sizeable before bare. When no
    /// concrete candidate exists, a stock concrete pile family is probed; a
    /// reinforced pile drops steel hosts. When nothing fits, the bundled pile
    /// family is loaded as the last circular resort.
    /// </summary>
    private static List<FamilySymbol> ResolvePileSymbolCandidates(Document doc, ElementCommand cmd)
    {
        static bool IsNonSteel(FamilySymbol fs) => PileMaterialKind(fs) != PileFamilyMaterial.Steel;

        // The bundled pile family is brought up to date on every call, before the candidate scan
        // reads the loaded symbols.
        FamilyEnsurer.EnsureCurrent(doc, BundledFamilies.PileRound);

        List<FamilySymbol> symbols = CollectFoundationSymbols(doc);
        // An empty Structural Foundations category triggers a load of the bundled pile family
        // instead of an immediate failure.
        if (symbols.Count == 0)
        {
            // Nothing suitable is loaded — load the bundled default instead of failing.
            FamilyEnsurer.EnsureLoaded(doc, BundledFamilies.PileRound);
            symbols = CollectFoundationSymbols(doc);
        }

        var result = new List<FamilySymbol>();
        // Exact name, then a case-insensitive match, then a load from the library.
        string? requestedFamily = null;   // normalized to the loaded family's actual title
        // The requested family is matched exactly, then case-insensitively, then loaded from the
        // bundle or the library. The first match is placed ahead of every other candidate.
        if (!string.IsNullOrWhiteSpace(cmd.FamilyName))
        {
            FamilySymbol? requested =
                symbols.FirstOrDefault(fs => fs.FamilyName == cmd.FamilyName) ??
                symbols.FirstOrDefault(fs => string.Equals(fs.FamilyName, cmd.FamilyName,
                    StringComparison.OrdinalIgnoreCase)) ??
                TryLoadPileFamilyByName(doc, cmd.FamilyName);
            if (requested != null)
            {
                // A requested family that is clearly rectangular is refused outright instead of
                // being skipped, so the command's explicit choice never silently falls over to a
                // different family.
                if (IsClearlyRectangular(requested))
                {
                    throw new InvalidOperationException(
                        $"Requested pile family '{requested.FamilyName}' is a rectangular footing family — a pile " +
                        "must bake as a circular foundation member. Load a circular pile family (e.g. M_Pile-Bored) " +
                        "and re-export.");
                }
                // If the family has multiple types, use the one named by
                // ElementCommand.TypeName when present.
                if (!string.IsNullOrWhiteSpace(cmd.TypeName))
                {
                    FamilySymbol? named = symbols.FirstOrDefault(fs =>
                        fs.FamilyName == requested.FamilyName && fs.Name == cmd.TypeName);
                    if (named != null) requested = named;
                }
                // The loaded family's actual title is stored, so the case-insensitive match still
                // excludes the requested family from the "rest" list below.
                requestedFamily = requested.FamilyName;
                result.Add(requested);
            }
        }

        // Ordering relies on the PileFamilyMaterial values (Concrete 0, Neutral 1, Steel 2):
        // concrete, then neutral, then steel. Within each group, families with a writable diameter
        // type parameter come first. OrderBy is stable, so ties keep the collector's order.
        List<FamilySymbol> rest = symbols
            .Where(IsCircularPileCandidate)
            .Where(fs => fs.FamilyName != requestedFamily)         // requested path handled above
            .GroupBy(fs => fs.FamilyName)
            .Select(g => g.First())                                // one symbol per family is enough
            .OrderBy(PileMaterialKind)                             // concrete before steel
            .ThenBy(fs => HasSizeableDiameterTypeParam(fs) ? 0 : 1) // sizeable before bare
            .ToList();

        // The stock concrete family is probed only when no concrete candidate exists. It goes
        // ahead of the other fallbacks but stays behind a requested family.
        if (!result.Concat(rest).Any(fs => PileMaterialKind(fs) == PileFamilyMaterial.Concrete))
        {
            FamilySymbol? stock = TryLoadStockConcretePileFamily(doc);
            if (stock != null) rest.Insert(0, stock);
        }

        // A reinforced pile needs a host Revit accepts rebar in: never steel.
        if (cmd.PileRebar is { Count: > 0 })
        {
            if (!result.Concat(rest).Any(IsNonSteel))
            {
                string? concretePile = FamilyEnsurer.EnsureLoaded(doc, BundledFamilies.PileRound);
                if (concretePile != null)
                {
                    FamilySymbol? loadedConcrete = CollectFoundationSymbols(doc)
                        .FirstOrDefault(fs => fs.FamilyName == concretePile);
                    if (loadedConcrete != null)
                    {
                        rest.Insert(0, loadedConcrete);
                        Trace.TraceInformation(
                            $"[FoundationCreator] Loaded the bundled concrete pile family '{concretePile}' " +
                            "so a reinforced pile has a host Revit will accept rebar in.");
                    }
                }
            }

            // Steel hosts are dropped only when a non-steel candidate remains. If every candidate
            // is steel, they are kept and the pile bakes without rebar instead of failing.
            if (result.Concat(rest).Any(IsNonSteel))
            {
                List<string> droppedSteel = result.Concat(rest)
                    .Where(fs => !IsNonSteel(fs))
                    .Select(fs => fs.FamilyName)
                    .Distinct()
                    .ToList();
                result.RemoveAll(fs => !IsNonSteel(fs));
                rest.RemoveAll(fs => !IsNonSteel(fs));
                if (droppedSteel.Count > 0)
                {
                    Trace.TraceWarning(
                        $"[FoundationCreator] Pile '{cmd.BimElementId ?? "pile"}' carries reinforcement, so " +
                        $"the STEEL family/families [{string.Join(", ", droppedSteel)}] were dropped from the " +
                        "candidate ladder — Revit hosts rebar only in concrete.");
                }
            }
            else
            {
                Trace.TraceError(
                    $"[FoundationCreator] Pile '{cmd.BimElementId ?? "pile"}' carries reinforcement but the only " +
                    "circular foundation families available are STEEL, and the bundled concrete pile could not " +
                    "be loaded. The pile will bake BARE — Revit cannot host rebar in steel. Load a concrete " +
                    "circular pile family (e.g. M_Pile-Bored) and re-export.");
            }
        }

        result.AddRange(rest);

        // When filtering leaves nothing, the bundled pile family is loaded even though other
        // foundation families exist, because a pile is never baked into a rectangular family.
        if (result.Count == 0)
        {
            // Nothing circular loaded — last resort load the bundled pile family.
            string? bundledPile = FamilyEnsurer.EnsureLoaded(doc, BundledFamilies.PileRound);
            if (bundledPile != null)
            {
                FamilySymbol? loaded = CollectFoundationSymbols(doc)
                    .FirstOrDefault(fs => fs.FamilyName == bundledPile);
                if (loaded != null) result.Add(loaded);
            }
        }

        if (result.Count == 0)
        {
            throw new InvalidOperationException(
                "No circular pile/foundation family is loaded to bake a pile — load one (e.g. M_Pile-Bored) and " +
                "re-export. A pile is never baked into a rectangular footing family.");
        }

        // This warning also covers a requested family that was found but failed to load as a
        // circular candidate, since requestedFamily stays null in that case too.
        if (requestedFamily == null && !string.IsNullOrWhiteSpace(cmd.FamilyName))
        {
            Trace.TraceWarning(
                $"[FoundationCreator] Requested pile family '{cmd.FamilyName}' not loaded (and not found " +
                $"in the content library); falling back to circular foundation family '{result[0].FamilyName}'.");
        }

        return result;
    }

    /// <summary>
    /// Loads a requested pile family absent from the document: the bundled copy
    /// with that name first, else &lt;name&gt;.rfa from the Revit library dirs via
    /// <see cref="FamilyLoader"/> (exact-path load). Returns its first circular
    /// structural-foundation symbol, or null.
    /// </summary>
    private static FamilySymbol? TryLoadPileFamilyByName(Document doc, string familyName)
    {
        try
        {
            BundledFamilies.Info bundled = BundledFamilies.All
                .FirstOrDefault(b => string.Equals(b.FamilyName, familyName,
                    StringComparison.OrdinalIgnoreCase));
            // When the bundled load yields nothing, or yields a family that is not a circular
            // candidate, the search falls through to the library directories.
            string? loadedName = FamilyEnsurer.EnsureLoaded(doc, bundled);
            if (loadedName != null)
            {
                FamilySymbol? bundledSymbol = CollectFoundationSymbols(doc)
                    .FirstOrDefault(fs => fs.FamilyName == loadedName);
                if (bundledSymbol != null && IsCircularPileCandidate(bundledSymbol))
                {
                    Trace.TraceInformation(
                        $"[FoundationCreator] Requested pile family '{familyName}' resolved from the " +
                        "Axolotl BIM bundle.");
                    return bundledSymbol;
                }
            }

            string? path = FoundationLibraryDirs(doc)
                .Select(d => Path.Combine(d, familyName + ".rfa"))
                .FirstOrDefault(File.Exists);
            // A path whose load or shape check already failed is not retried in this process. The
            // set ignores case, matching Windows paths.
            if (path == null || StockPileLoadFailedPaths.Contains(path)) return null;

            LoadFamilyResult loadResult = FamilyLoader.Load(doc, familyName, path);
            if (!loadResult.Success || !loadResult.FamilyId.HasValue)
            {
                StockPileLoadFailedPaths.Add(path);
                Trace.TraceWarning(
                    $"[FoundationCreator] Could not load requested pile family '{path}' " +
                    $"({loadResult.Error ?? "unknown"}).");
                return null;
            }
            if (doc.GetElement(new ElementId(loadResult.FamilyId.Value)) is not Family family) return null;

            FamilySymbol? symbol = family.GetFamilySymbolIds()
                .Select(id => doc.GetElement(id))
                .OfType<FamilySymbol>()
                .FirstOrDefault(fs =>
                    fs.Category != null &&
                    fs.Category.Id.Value == unchecked((long)BuiltInCategory.OST_StructuralFoundation));
            if (symbol == null || !IsCircularPileCandidate(symbol))
            {
                StockPileLoadFailedPaths.Add(path);
                Trace.TraceWarning(
                    $"[FoundationCreator] Loaded '{Path.GetFileName(path)}' but it is not a circular " +
                    "structural-foundation family — ignoring it for pile baking.");
                return null;
            }

            Trace.TraceInformation(
                $"[FoundationCreator] Loaded requested pile family '{family.Name}' from '{path}'.");
            return symbol;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning(
                $"[FoundationCreator] Requested pile family load failed ({ex.Message}); " +
                "continuing with the loaded families.");
            return null;
        }
    }

    /// <summary>
    /// The numeric order is relied on by OrderBy(PileMaterialKind): lower values are tried first.
    /// </summary>
    private enum PileFamilyMaterial { Concrete = 0, Neutral = 1, Steel = 2 }

    /// <summary>
    /// Material character of a pile candidate family: the family's structural
    /// material type first, then the name hints.
    /// </summary>
    private static PileFamilyMaterial PileMaterialKind(FamilySymbol fs)
    {
        // Material types other than concrete, precast and steel fall through to the name hints,
        // and unmatched names stay Neutral.
        switch (fs.Family.StructuralMaterialType)
        {
            case DbStructure.StructuralMaterialType.Concrete:
            case DbStructure.StructuralMaterialType.PrecastConcrete:
                return PileFamilyMaterial.Concrete;
            case DbStructure.StructuralMaterialType.Steel:
                return PileFamilyMaterial.Steel;
        }
        if (NameSuggestsSteel(fs.FamilyName)) return PileFamilyMaterial.Steel;
        if (NameSuggestsConcretePile(fs.FamilyName)) return PileFamilyMaterial.Concrete;
        return PileFamilyMaterial.Neutral;
    }

    /// <summary>
    /// Fallback to a stock concrete circular pile from the Revit content
    /// libraries (see <see cref="FindStockConcretePileRfa"/>). Each path is
    /// attempted once per process (a reject is remembered).
    /// </summary>
    private static FamilySymbol? TryLoadStockConcretePileFamily(Document doc)
    {
        try
        {
            string? stockPath = FindStockConcretePileRfa(doc);
            if (stockPath == null)
            {
                // The miss warning is given once per document title per process, so a batch of
                // piles logs it only once.
                if (StockProbeMissWarnedDocs.Add(doc.Title))
                {
                    Trace.TraceWarning(
                        "[FoundationCreator] No stock concrete pile family found in the configured Revit " +
                        "content libraries (looked for M_Pile-Bored/Pile-Bored and localized equivalents).");
                }
                return null;
            }
            if (StockPileLoadFailedPaths.Contains(stockPath)) return null;

            LoadFamilyResult loaded = FamilyLoader.Load(
                doc, Path.GetFileNameWithoutExtension(stockPath), stockPath);
            if (!loaded.Success || loaded.FamilyId is not long stockFamilyId)
            {
                StockPileLoadFailedPaths.Add(stockPath);
                Trace.TraceWarning(
                    $"[FoundationCreator] Could not load pile family '{stockPath}' " +
                    $"({loaded.Error ?? "unknown"}).");
                return null;
            }
            if (doc.GetElement(new ElementId(stockFamilyId)) is not Family family) return null;

            // Unlike the requested-family load, any first symbol is taken here. The
            // circular-candidate check below is the only gate.
            FamilySymbol? symbol = family.GetFamilySymbolIds()
                .Select(id => doc.GetElement(id))
                .OfType<FamilySymbol>()
                .FirstOrDefault();
            if (symbol == null || !IsCircularPileCandidate(symbol))
            {
                StockPileLoadFailedPaths.Add(stockPath);
                Trace.TraceWarning(
                    $"[FoundationCreator] Loaded '{Path.GetFileName(stockPath)}' but it exposes no " +
                    "circular pile type — ignoring it for pile baking.");
                return null;
            }

            Trace.TraceInformation(
                $"[FoundationCreator] Loaded stock concrete pile family '{family.Name}' from '{stockPath}'.");
            return symbol;
        }
        catch (Exception ex)
        {
            // Optional lookup: a failure here must not sink the pile.
            Trace.TraceWarning(
                $"[FoundationCreator] Stock concrete pile family load failed ({ex.Message}); " +
                "continuing with the loaded families.");
            return null;
        }
    }

    /// <summary>
    /// Every existing Revit library path, plus its foundation-named subdirs and
    /// the foundation-named subdirs one level below its other subdirs.
    /// </summary>
    private static List<string> FoundationLibraryDirs(Document doc)
    {
        ICollection<string> libs = doc.Application.GetLibraryPaths().Values;
        // Library paths that do not exist are dropped, and duplicates that differ only in case are
        // merged.
        var roots = libs.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var all = new List<string>(roots);
        foreach (string root in roots)
        {
            List<string> children = SafeEnumerateDirectories(root);
            all.AddRange(children
                .Where(d => NameSuggestsFoundationFolder(Path.GetFileName(d))));
            // Only two levels below each root are searched: foundation-named children, plus
            // foundation-named grandchildren under the other children. A foundation-named child's
            // own subfolders are not searched.
            all.AddRange(children
                .Where(d => !NameSuggestsFoundationFolder(Path.GetFileName(d)))
                .SelectMany(SafeEnumerateDirectories)
                .Where(d => NameSuggestsFoundationFolder(Path.GetFileName(d))));
        }

        return all;
    }

    /// <summary>First exact roster filename present under any library dir;
    /// else the first concrete-pile-named <c>.rfa</c> in a dir, concrete
    /// markers ranked first.</summary>
    private static string? FindStockConcretePileRfa(Document doc)
    {
        List<string> dirs = FoundationLibraryDirs(doc);

        string[] roster = ["M_Pile-Bored.rfa", "Pile-Bored.rfa"];
        // Each roster name is checked across every directory before the next name is tried, so the
        // first roster name wins even if it sits in a later directory.
        foreach (string known in roster)
        {
            string? exact = dirs.Select(d => Path.Combine(d, known)).FirstOrDefault(File.Exists);
            if (exact != null) return exact;
        }

        foreach (string d in dirs)
        {
            string[] files;
            // An unreadable directory is skipped rather than ending the probe.
            try { files = Directory.GetFiles(d, "*.rfa"); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { continue; }

            // OrderByDescending on a bool puts names with concrete markers first. The first
            // directory with any match wins, whether or not another directory holds a
            // better-ranked file.
            string? pick = files
                .Where(f => IsConcretePileFamilyFileName(Path.GetFileNameWithoutExtension(f)))
                .OrderByDescending(f => NameSuggestsConcretePile(Path.GetFileNameWithoutExtension(f)))
                .FirstOrDefault();
            if (pick != null) return pick;
        }
        return null;
    }

    private static List<string> SafeEnumerateDirectories(string root)
    {
        try
        {
            return Directory.EnumerateDirectories(root).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static List<FamilySymbol> CollectFoundationSymbols(Document doc)
    {
        return new FilteredElementCollector(doc)
            .OfClass(typeof(FamilySymbol))
            .OfCategory(BuiltInCategory.OST_StructuralFoundation)
            .Cast<FamilySymbol>()
            .ToList();
    }

    /// <summary>
    /// Resolves the pile type for the requested diameter (and depth, when the
    /// family exposes a settable depth parameter): a named type is re-sized and
    /// reused only when it carries the requested Ø; without a typeName a
    /// matching shared or sibling type is reused; otherwise a dedicated type is
    /// duplicated. Families without a diameter TYPE param get an identity-only type.
    /// </summary>
    private static (FamilySymbol Type, bool OwnsType, bool DedicatedType) ResolveOrDuplicatePileType(
        Document doc, FamilySymbol symbol, string? typeName, double diameterFt, double? depthFt,
        string[] diaCandidates, out string typeResolution)
    {
        typeResolution = "unset";
        // The diameter type parameter only needs Double storage here, because the duplicate writes
        // it through overrides. Writability is checked where a value is set directly.
        string? diaName = diaCandidates.FirstOrDefault(n =>
            symbol.LookupParameter(n) is { StorageType: StorageType.Double });
        if (diaName == null)
        {
            typeResolution =
                $"'{symbol.FamilyName}' exposes no diameter TYPE param (tried {string.Join("/", diaCandidates)}) " +
                "- instance-parametric family, so the type carries identity only";
            return ResolveIdentityOnlyPileType(doc, symbol, typeName);
        }

        // The depth anchor is used only when a depth was sent and the type has a writable depth
        // parameter. The first name in PileDepthCandidates wins.
        string? anchorParam = depthFt.HasValue
            ? PileDepthCandidates.FirstOrDefault(n =>
                symbol.LookupParameter(n) is { StorageType: StorageType.Double, IsReadOnly: false })
            : null;

        if (!string.IsNullOrWhiteSpace(typeName))
        {
            FamilySymbol? named = symbol.Family.GetFamilySymbolIds()
                .Select(id => doc.GetElement(id))
                .OfType<FamilySymbol>()
                .FirstOrDefault(fs => fs.Name == typeName);
            if (named != null)
            {
                // A dedicated type's dims follow the command: re-size, then reuse
                // ONLY when the requested Ø is carried (never bake a wrong-Ø pile).
                RefreshDedicatedTypeDim(doc, named, diaName, diameterFt);
                if (anchorParam != null && depthFt is double namedDepth)
                    RefreshDedicatedTypeDim(doc, named, anchorParam, namedDepth);
                // The named type is reused only if the re-size landed. A read-only parameter, a
                // rolled-back edit or a same-batch conflict leaves the old Ø, and the pile then
                // falls back to the base type.
                if (TypeCarriesRequestedDims(named))
                {
                    typeResolution = $"reused the existing dedicated type '{named.Name}'";
                    return (named, OwnsType: false, DedicatedType: true);
                }
                Trace.TraceWarning(
                    $"[FoundationCreator] Pile type '{symbol.FamilyName} : {typeName}' exists but carries " +
                    $"a different Ø than the requested {(int)Math.Round(diameterFt * MmPerFoot, MidpointRounding.AwayFromZero)}mm " +
                    "and could not be re-sized — not baking a wrong-Ø pile into it.");
                typeResolution =
                    $"the existing type '{typeName}' carries a different Ø and refused to be re-sized " +
                    "(read-only param, a rolled-back edit, or a same-batch size conflict)";
                // The base type is returned undedicated, so TryBakePile sizes the instance.
                // SizeDim counts the type only when it already holds the requested Ø.
                return (symbol, OwnsType: false, DedicatedType: false);
            }
        }
        else
        {
            // No typeName: reuse a size-matching shared or sibling type rather
            // than minting a per-Ø type nobody asked for.
            if (TypeCarriesRequestedDims(symbol))
            {
                typeResolution = $"no typeName was sent, so the shared type '{symbol.Name}' was reused by Ø match " +
                    "(a shared type carries no Type Mark - give this pile an Element Type with a code)";
                return (symbol, OwnsType: false, DedicatedType: false);
            }
            foreach (ElementId id in symbol.Family.GetFamilySymbolIds())
            {
                if (doc.GetElement(id) is FamilySymbol sib && TypeCarriesRequestedDims(sib))
                {
                    typeResolution =
                        $"no typeName was sent, so the sibling type '{sib.Name}' was reused by Ø match " +
                        "(a shared type carries no Type Mark - give this pile an Element Type with a code)";
                    return (sib, OwnsType: false, DedicatedType: false);
                }
            }
        }

        int mm = (int)Math.Round(diameterFt * MmPerFoot, MidpointRounding.AwayFromZero);
        // Auto-name example: a base type "X" with diameterFt 1.9685 becomes "X Ø600mm", since
        // 1.9685 × 304.8 ≈ 600.
        string newName = string.IsNullOrWhiteSpace(typeName)
            ? $"{symbol.Name} Ø{mm}mm"
            : typeName;
        JsonObject overrides = new() { [diaName] = diameterFt };
        if (anchorParam != null) overrides[anchorParam] = depthFt!.Value;
        DuplicateTypeResult dup = TypeDuplicator.Duplicate(doc, symbol.Id.Value, newName, overrides);
        if (!dup.Success || dup.NewTypeId == null)
        {
            Trace.TraceWarning(
                $"[FoundationCreator] Could not duplicate pile type '{newName}' " +
                $"({dup.Error ?? "unknown"}); falling back to instance sizing.");
            typeResolution = $"could not duplicate a type named '{newName}' ({dup.Error ?? "unknown"})";
            return (symbol, OwnsType: false, DedicatedType: false);
        }

        if (doc.GetElement(new ElementId(dup.NewTypeId.Value)) is not FamilySymbol newType)
        {
            typeResolution = $"the type created as '{newName}' did not read back as a FamilySymbol";
            return (symbol, OwnsType: false, DedicatedType: false);
        }

        // A reused type under this name from another family (or outside the
        // Structural Foundations category) is not ours to re-point.
        if (newType.Category == null
            || newType.Category.Id.Value != unchecked((long)BuiltInCategory.OST_StructuralFoundation)
            || (dup.AlreadyExisted && newType.FamilyName != symbol.FamilyName))
        {
            Trace.TraceWarning(
                $"[FoundationCreator] Pile type name '{newName}' collides with an existing type " +
                $"outside family '{symbol.FamilyName}' ('{newType.FamilyName} : {newType.Name}') — " +
                "cannot create the pile type under that name; falling back to instance sizing. " +
                "Rename the colliding type or send a distinct typeName.");
            typeResolution =
                $"the type name '{newName}' collides with '{newType.FamilyName} : {newType.Name}' " +
                "outside this family";
            return (symbol, OwnsType: false, DedicatedType: false);
        }

        // The type is adopted only when it reads back at the requested Ø. The batch registration
        // then reserves that size for the rest of the batch.
        if (TypeCarriesRequestedDims(newType))
        {
            RegisterBatchTypeDim(newType, diaName, diameterFt);   // conflict-checks the new type TOO
            if (anchorParam != null && depthFt is double newDepth)
                RegisterBatchTypeDim(newType, anchorParam, newDepth);
            Trace.TraceInformation(
                $"[FoundationCreator] Sized pile type '{newType.FamilyName} : {newType.Name}' to Ø{mm}mm" +
                (anchorParam != null ? $" + {anchorParam}={(int)Math.Round(depthFt!.Value * MmPerFoot, MidpointRounding.AwayFromZero)}mm" : "") +
                $" ({(dup.AlreadyExisted ? "reused" : "duplicated")}).");
            typeResolution = $"{(dup.AlreadyExisted ? "reused" : "created")} the dedicated type '{newType.Name}' at Ø{mm}mm";
            // OwnsType is true only when this call created the type. DedicatedType is true only
            // when the command named the type; an auto-named per-Ø type is shared by every pile of
            // that Ø, so it is not stamped with this element's Type Mark.
            return (newType, OwnsType: !dup.AlreadyExisted, DedicatedType: !string.IsNullOrWhiteSpace(typeName));
        }

        Parameter? dimCheck = newType.LookupParameter(diaName);
        string currentMm = dimCheck == null
            ? "nothing"
            : $"{(int)Math.Round(dimCheck.AsDouble() * MmPerFoot, MidpointRounding.AwayFromZero)}mm";
        typeResolution =
            $"the type '{newType.Name}' was {(dup.AlreadyExisted ? "reused" : "created")} but did not " +
            $"accept Ø{mm}mm (it reads {currentMm})";
        // The duplicate exists but kept a different Ø, so the base type is returned and the
        // instance is sized instead.
        return (symbol, OwnsType: false, DedicatedType: false);

        // This local function captures diaName, which is non-null by this point, and compares
        // within 1e-6 ft.
        bool TypeCarriesRequestedDims(FamilySymbol fs)
        {
            Parameter? p = fs.LookupParameter(diaName);
            return p is { StorageType: StorageType.Double } &&
                   Math.Abs(p.AsDouble() - diameterFt) <= DimToleranceFt;
        }
    }

    /// <summary>
    /// Applies the command's pile rebar-cover request to the placed instance through
    /// <see cref="RebarCoverService"/>: the top and "other" faces only. No request leaves the
    /// family's default cover untouched.
    /// </summary>
    private static void ApplyPileCover(Document doc, FamilyInstance instance, double? coverMm)
    {
        if (coverMm is null) return;
        var cover = RebarCoverService.Apply(doc, instance, coverMm,
            BuiltInParameter.CLEAR_COVER_TOP, BuiltInParameter.CLEAR_COVER_OTHER);
        Trace.TraceInformation($"[FoundationCreator] Pile {instance.Id.Value} cover: {cover.Detail}");
    }

    /// <summary>
    /// Applies the command's footing rebar-cover request to the placed footing or foundation
    /// slab through <see cref="RebarCoverService"/>, on every face. No request leaves the
    /// family's default cover untouched.
    /// </summary>
    private static void ApplyFootingCover(Document doc, Element host, double? coverMm)
    {
        if (coverMm is null) return;
        var cover = RebarCoverService.Apply(doc, host, coverMm);
        Trace.TraceInformation($"[FoundationCreator] Footing {host.Id.Value} cover: {cover.Detail}");
    }

    private static (FamilySymbol Type, bool OwnsType, bool DedicatedType) ResolveIdentityOnlyPileType(
        Document doc, FamilySymbol symbol, string? typeName)
    {
        // Without a typeName, the shared type is used and no Type Mark is stamped.
        if (string.IsNullOrWhiteSpace(typeName))
            return (symbol, OwnsType: false, DedicatedType: false);

        // Family-scoped reuse first.
        FamilySymbol? sameFamilyType = symbol.Family.GetFamilySymbolIds()
            .Select(id => doc.GetElement(id))
            .OfType<FamilySymbol>()
            .FirstOrDefault(fs => fs.Name == typeName);
        if (sameFamilyType != null)
            return (sameFamilyType, OwnsType: false, DedicatedType: true);

        // No dimension overrides are sent: in this family the type carries identity only, and the
        // Ø is set on the instance.
        DuplicateTypeResult dup = TypeDuplicator.Duplicate(doc, symbol.Id.Value, typeName);
        if (dup.Success && dup.NewTypeId is { } newId &&
            doc.GetElement(new ElementId(newId)) is FamilySymbol newType)
        {
            if (newType.Category == null
                || newType.Category.Id.Value != unchecked((long)BuiltInCategory.OST_StructuralFoundation)
                || (dup.AlreadyExisted && newType.FamilyName != symbol.FamilyName))
            {
                Trace.TraceWarning(
                    $"[FoundationCreator] Pile type name '{typeName}' collides with an existing type " +
                    $"outside family '{symbol.FamilyName}' ('{newType.FamilyName} : {newType.Name}') — " +
                    "baking on the shared type instead. Rename the colliding type or send a distinct typeName.");
                return (symbol, OwnsType: false, DedicatedType: false);
            }
            Trace.TraceInformation(
                $"[FoundationCreator] Pile type '{newType.FamilyName} : {newType.Name}' " +
                $"({(dup.AlreadyExisted ? "reused" : "created")}) — identity only; the family sizes on the instance.");
            return (newType, OwnsType: !dup.AlreadyExisted, DedicatedType: true);
        }

        Trace.TraceWarning(
            $"[FoundationCreator] Could not create pile type '{typeName}' in family " +
            $"'{symbol.FamilyName}' ({dup.Error ?? "unknown"}); baking on the shared type — " +
            "the pile is correct but carries no Type Mark.");
        return (symbol, OwnsType: false, DedicatedType: false);
    }

    /// <summary>
    /// Re-sizes a dedicated family TYPE's dim to the command's value in its own
    /// transaction, so every instance of the type follows. Skipped when the
    /// param is missing/read-only, conflicts with this batch, or already matches.
    /// </summary>
    private static void RefreshDedicatedTypeDim(Document doc, FamilySymbol named, string paramName, double valueFt)
    {
        Parameter? p = named.LookupParameter(paramName);
        if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) return;

        // The batch claim is registered before the equality check, so a type that already holds
        // the value still claims it for this batch. A later element asking for a different size is
        // then refused instead of silently re-sizing every instance of the type.
        if (!RegisterBatchTypeDim(named, paramName, valueFt)) return;   // same-batch size conflict

        // Tolerance is 1e-6 ft; a value already equal is counted as applied without writing.
        if (Math.Abs(p.AsDouble() - valueFt) <= DimToleranceFt) return;
        int from = (int)Math.Round(p.AsDouble() * MmPerFoot, MidpointRounding.AwayFromZero);
        try
        {
            // This runs in its own transaction, outside the placement, so the new size applies to
            // every instance of the type and survives a later placement rollback.
            using var t = new Transaction(doc, "Dralelor: Update Pile Type");
            FailureHandlingOptions failOpts = t.GetFailureHandlingOptions();
            failOpts.SetFailuresPreprocessor(new BatchFailureHandler(sacrificialElementIds: null));
            failOpts.SetClearAfterRollback(true);
            t.SetFailureHandlingOptions(failOpts);
            t.Start();
            p.Set(valueFt);
            t.Commit();

            if (t.GetStatus() != TransactionStatus.RolledBack)
            {
                Trace.TraceInformation(
                    $"[FoundationCreator] Re-sized dedicated type '{named.FamilyName} : {named.Name}': " +
                    $"{paramName} {from}mm → {(int)Math.Round(valueFt * MmPerFoot, MidpointRounding.AwayFromZero)}mm " +
                    "(app type edit re-exported; every instance of the type follows, CAI-1790).");
            }
        }
        catch (Exception ex)
        {
            Trace.TraceWarning(
                $"[FoundationCreator] Could not re-size '{named.FamilyName} : {named.Name}'.{paramName} " +
                $"({ex.Message}); the type keeps {from}mm.");
        }
    }

    /// <summary>
    /// A family is a CIRCULAR pile candidate when its name does not suggest a
    /// rectangular shape and it exposes a diameter parameter or its name
    /// suggests a circular shape.
    /// </summary>
    private static bool IsCircularPileCandidate(FamilySymbol fs)
    {
        // A rectangular name vetoes the family even when it exposes a diameter parameter.
        if (NameSuggestsRectangular(fs.FamilyName)) return false;
        return SymbolHasDiameterParam(fs) || NameSuggestsCircular(fs.FamilyName);
    }

    /// <summary>
    /// True when the type exposes a circular diameter parameter
    /// (Diameter / Pile Diameter).
    /// </summary>
    private static bool SymbolHasDiameterParam(FamilySymbol fs)
    {
        return fs.LookupParameter("Diameter") is not null ||
               fs.LookupParameter("Pile Diameter") is not null;
    }

    /// <summary>
    /// True when the family exposes rectangular footing sizing params
    /// (Width/b plus Length/h/l), i.e. it is a footing host, not a circular pile host.
    /// </summary>
    private static bool SymbolHasRectPair(FamilySymbol fs)
    {
        // "h" here overlaps the pile depth names, so a family with Width plus an h depth also
        // counts as a rectangular pair.
        bool hasWidth = fs.LookupParameter("Width") is not null ||
                        fs.LookupParameter("b") is not null;
        bool hasLength = fs.LookupParameter("Length") is not null ||
                         fs.LookupParameter("h") is not null ||
                         fs.LookupParameter("l") is not null;
        return hasWidth && hasLength;
    }

    /// <summary>
    /// True only for a family that is not circular and exposes rectangular
    /// sizing params or a rectangular name. Such a family can never be baked as a pile.
    /// </summary>
    private static bool IsClearlyRectangular(FamilySymbol fs)
    {
        // A circular candidate is never reported as clearly rectangular, even when it also exposes
        // a width and length pair.
        if (IsCircularPileCandidate(fs)) return false;
        return SymbolHasRectPair(fs) || NameSuggestsRectangular(fs.FamilyName);
    }

    /// <summary>
    /// Places a single isolated footing as a structural footing of the resolved
    /// foundation symbol (see <see cref="ResolveFoundationSymbol"/>), sized to the
    /// exported B/L/h. A prior bake of the element is updated in place, or
    /// replaced when the update fails. An unsizeable family is retried once with
    /// the bundled parametric footing, and finally baked as a foundation slab
    /// from its footprint.
    /// </summary>
    private static Element PlaceIsolatedFoundation(
        Document doc,
        ElementCommand cmd,
        string role,
        ExistingFoundation? existing,
        string? overrideFamilyName = null,
        bool allowBundledRetry = true)
    {
        Level level = ResolveLevelExact(doc, cmd.LevelName);
        Point3D point = ResolvePlacementPoint(cmd, role);
        (double? width, double? length, double? thickness) = ResolveIsolatedDims(cmd);
        // The count is taken from dims that were sent, before any type or instance sizing is
        // attempted.
        int requestedDims = DimensionCount(width, length, thickness);

        FoundationTypeResolution res = ResolveFoundationSymbol(doc, cmd, role, width, length, thickness,
            overrideFamilyName);
        FamilySymbol symbol = res.Symbol;

        Element? prior = existing?.Newest;
        // The prior is looked up again by id, and only a FamilyInstance is retargeted. A prior
        // slab from an earlier fallback goes to the fresh-placement path.
        if (prior != null && doc.GetElement(prior.Id) is FamilyInstance existingInstance)
        {
            Element? updated = TryPlaceOrUpdateIsolated(
                doc, cmd, role, level, point, res, width, length, thickness, requestedDims,
                updateTarget: existingInstance);
            if (updated != null)
            {
                DeleteSupersededFoundations(doc, existing!.StaleDuplicateIds, cmd.BimElementId);
                return updated;
            }

            Trace.TraceWarning(
                $"[FoundationCreator] Could not update {role} '{cmd.BimElementId ?? role}' in place " +
                $"(existing ElementId={existingInstance.Id}); re-baking and replacing it.");
        }

        Element? created = TryPlaceOrUpdateIsolated(
            doc, cmd, role, level, point, res, width, length, thickness, requestedDims,
            updateTarget: null);
        if (created != null)
        {
            if (existing != null)
                DeleteSupersededFoundations(
                    doc,
                    existing.StaleDuplicateIds.Append(existing.Newest.Id).ToList(),
                    cmd.BimElementId);
            return created;
        }

        // Ladder end: a non-parametric family cannot be sized at all — retry once
        // with the bundled parametric footing, then bake a foundation slab.
        if (allowBundledRetry)
        {
            BundledFamilies.Info? footingInfo = BundledFamilies.ForFootingRole(role);
            // The retry happens only when the bundled family differs from the one that just
            // failed. Passing allowBundledRetry false stops a second retry, and the same existing
            // set is forwarded so the retry still replaces the prior bake.
            if (footingInfo.HasValue && footingInfo.Value.FamilyName != symbol.FamilyName)
            {
                string? bundled = FamilyEnsurer.EnsureLoaded(doc, footingInfo.Value);
                if (bundled != null)
                {
                    Trace.TraceWarning(
                        $"[FoundationCreator] Family '{symbol.FamilyName} : {symbol.Name}' could not be sized; " +
                        $"retrying {role} with bundled parametric footing '{bundled}'.");
                    return PlaceIsolatedFoundation(
                        doc, cmd, role, existing, bundled, false);
                }
            }
        }

        // The slab fallback still receives the existing set, so a prior footing instance is
        // deleted when the slab is placed.
        List<List<Point3D>>? footprint = FootprintForSlabFallback(cmd, point, width, length);
        if (footprint == null)
        {
            throw new InvalidOperationException(
                $"Could not size foundation '{cmd.BimElementId ?? role}' — family " +
                $"'{symbol.FamilyName} : {symbol.Name}' exposes no recognized dimension parameters, " +
                "and no footprint (contours or B×L) is available to bake it as a foundation slab. " +
                "Load a parametric pad-footing family (e.g. M_Footing-Rectangular) and re-export.");
        }

        Trace.TraceWarning(
            $"[FoundationCreator] Family '{symbol.FamilyName} : {symbol.Name}' is non-parametric " +
            $"(cannot size B×L on the type or the instance); baking {role} as a foundation slab from its " +
            "footprint. Load a parametric pad-footing family for a true footing.");
        return PlaceFoundationSlab(doc, cmd, footprint, role, existing);
    }

    /// <summary>
    /// One placement-or-update attempt for an isolated footing.
    /// <paramref name="updateTarget"/> selects the path: null places fresh via
    /// NewFamilyInstance; non-null re-points and resizes the existing instance
    /// in place. Returns null after a rollback.
    /// </summary>
    private static Element? TryPlaceOrUpdateIsolated(
        Document doc,
        ElementCommand cmd,
        string role,
        Level level,
        Point3D point,
        FoundationTypeResolution res,
        double? widthFt,
        double? lengthFt,
        double? thicknessFt,
        int requestedDims,
        FamilyInstance? updateTarget)
    {
        FamilySymbol symbol = res.Symbol;
        using var t = new Transaction(
            doc,
            updateTarget == null ? "Dralelor: Place Foundation" : "Dralelor: Update Foundation");
        FailureHandlingOptions failOpts = t.GetFailureHandlingOptions();
        failOpts.SetFailuresPreprocessor(new BatchFailureHandler(sacrificialElementIds: null));
        failOpts.SetClearAfterRollback(true);
        t.SetFailureHandlingOptions(failOpts);
        t.Start();

        double zOffset = cmd.ZOffsetFt ?? 0.0;
        if (!symbol.IsActive)
            symbol.Activate();

        // Dedicated (sized) types carry the identity stamp.
        if (res.DedicatedType)
            SharedParameterHelper.StampNativeTypeMark(symbol, cmd.Label, res.OwnsType);

        DbStructure.StructuralType structuralType = DbStructure.StructuralType.Footing;
        FamilyInstance instance;
        if (updateTarget == null)
        {
            var location = new XYZ(point.X, point.Y, zOffset);
            instance = doc.Create.NewFamilyInstance(
                location, symbol, level, structuralType);
        }
        else
        {
            FamilyInstance? retargeted = TryRetargetInstance(
                doc, updateTarget, symbol, level, point);
            if (retargeted == null) { t.RollBack(); return null; }   // typed rollback — reasons recorded
            instance = retargeted;
        }
        PinHeightOffsetFromLevel(instance, zOffset);

        int dimsChanged = SizeInstanceDims(instance, symbol, widthFt, lengthFt, thicknessFt,
            res.TypeDimsCovered);
        // Example: if 3 dims are requested and the type carries Width and Length while the
        // instance takes Thickness, the count is 2 + 1 = 3 of 3.
        int dimsSized = res.TypeDimsCovered.Count + dimsChanged;
        // VerifyDims is false for a named type baked verbatim, so such a type is never refused
        // here even when it carries none of the requested dims.
        if (res.VerifyDims && requestedDims > 0 && dimsSized == 0)
        {
            // The family accepted NONE of the requested dims — refuse rather than
            // bake the family's own, wrong dimensions. Partial sizing is accepted.
            t.RollBack();
            return null;
        }

        StructuralConcreteMaterial.Apply(doc, instance, res.OwnsType ? symbol : null,
            cmd.FcMpa, cmd.Material ?? cmd.ConcreteKind);

        // Cover runs after every symbol assignment so the instance overrides stick.
        ApplyFootingCover(doc, instance, cmd.FootingCoverMm);

        SharedParameterHelper.StampTypedInstanceIdentity(instance, cmd.TypeId, cmd.Label);
        SharedParameterHelper.WriteOriginAndSyncId(instance, cmd.BimElementId);
        t.Commit();

        // Never log success or return a placed element after a rollback.
        if (t.GetStatus() == TransactionStatus.RolledBack)
            throw new TransactionRolledBackException(
                $"Foundation placement rolled back by Revit for '{cmd.BimElementId ?? role}'",
                TransactionStatus.RolledBack, cmd.BimElementId);

        Trace.TraceInformation(
            $"[FoundationCreator] {(updateTarget == null ? "Placed" : "Updated in place")} {role}: " +
            $"ElementId={instance.Id}, type='{symbol.FamilyName} : {symbol.Name}', level='{level.Name}', " +
            $"dims=[{DescribeDims(widthFt, lengthFt, thicknessFt)}], sized={dimsSized}/{requestedDims}");
        return instance;
    }

    /// <summary>
    /// The isolated footing's footprint for the slab fallback: the exported
    /// contours when present, else a <see cref="BuildCenteredRectangle"/>
    /// sketch from the exported B×L.
    /// </summary>
    private static List<List<Point3D>>? FootprintForSlabFallback(
        ElementCommand cmd, Point3D point, double? widthFt, double? lengthFt)
    {
        // Exported contours take precedence over a rectangle built from B×L. The rectangle's Z
        // does not matter, because the slab path flattens every ring to the target elevation.
        if (HasUsableFootprintRing(cmd.Contours))
            return cmd.Contours;
        if (widthFt is > 0 && lengthFt is > 0)
            return [BuildCenteredRectangle(point.X, point.Y, point.Z, widthFt.Value, lengthFt.Value)];
        return null;
    }

    /// <summary>
    /// The isolated footing's B/L/h: the command's width/length (missing ones
    /// derived from the first contour's bounding box) and its block depth.
    /// </summary>
    private static (double? width, double? length, double? thickness) ResolveIsolatedDims(ElementCommand cmd)
    {
        double? width = cmd.WidthFt;
        double? length = cmd.LengthFt;
        double? thickness = BlockDepthFt(cmd);

        // Only a missing width or length is taken from the first contour's bounding box. An
        // explicit value is never overridden, and a zero extent leaves the dim null.
        if (width == null || length == null)
        {
            if (HasUsableFootprintRing(cmd.Contours))
            {
                PlanBBox bbox = BoundingBox(cmd.Contours[0]);
                if (width == null && bbox.WidthFt > 0) width = bbox.WidthFt;
                if (length == null && bbox.LengthFt > 0) length = bbox.LengthFt;
                Trace.TraceInformation(
                    $"[FoundationCreator] Derived pad B×L from contour bbox: " +
                    $"B={bbox.WidthFt:F3}ft L={bbox.LengthFt:F3}ft " +
                    $"(no explicit widthFt/lengthFt on the command).");
            }
        }
        return (width, length, thickness);
    }

    // -------------------------------------------------------------
    // Slab path
    // -------------------------------------------------------------

    private static Floor PlaceFoundationSlab(
        Document doc,
        ElementCommand cmd,
        List<List<Point3D>> contours,
        string role,
        ExistingFoundation? existing = null)
    {
        if (contours == null || contours.Count == 0)
            throw new InvalidOperationException(
                $"create_footing ({role}) missing footprint contours");

        string elementRef = cmd.BimElementId ?? role;

        Level level = ResolveLevelExact(doc, cmd.LevelName);

        // The slab type is resolved before this transaction opens because its resize and duplicate
        // paths commit their own transactions.
        var typeRes = ResolveFoundationSlabType(
            doc, elementRef, cmd.TypeName, cmd.Label, BlockDepthFt(cmd), cmd.FcMpa,
            cmd.Material ?? cmd.ConcreteKind);
        FloorType floorType = typeRes.Type;
        double levelElev = level.Elevation;

        // The export's top elevation is absolute model Z (levelElev + offset);
        // the slab sketch is flat at that Z.
        double targetZ = levelElev + (cmd.ZOffsetFt ?? 0.0);
        IList<CurveLoop> loops = CurveLoopBuilder.Build(
            contours.Select(ring => FlattenToZ(ring, targetZ)).ToList());

        using var t = new Transaction(doc, "Dralelor: Place Foundation Slab");
        FailureHandlingOptions failOpts = t.GetFailureHandlingOptions();
        failOpts.SetFailuresPreprocessor(new BatchFailureHandler(sacrificialElementIds: null));
        failOpts.SetClearAfterRollback(true);
        t.SetFailureHandlingOptions(failOpts);
        t.Start();

        Floor floor;
        try
        {
            // The fifth argument asks Revit for a structural floor, and there is no slope arrow or
            // slope.
            floor = Floor.Create(doc, loops, floorType.Id, level.Id, true, null, 0.0);
            if (floor == null)
                throw new InvalidOperationException(
                    $"Failed to create foundation slab with type '{floorType.Name}' on level '{level.Name}'");
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException ex)
        {
            throw new InvalidOperationException(
                $"Revit rejected the {role} footprint sketch of '{elementRef}' " +
                $"({DescribeFootprint(contours)}) — likely a " +
                $"self-intersecting outline: {ex.Message}", ex);
        }

        // Rebar hosting gate: a slab left non-structural can never host steel.
        EnsureSlabIsStructural(floor, elementRef);

        string pinDatum = PinFoundationSlabDatum(doc, floor, level, cmd, role);
        ApplyFootingCover(doc, floor, cmd.FootingCoverMm);

        // Dedicated (sized) types carry the identity stamp.
        (bool sizedDedicatedType, bool ownsOnOverwrite) = FoundationRoleResolution.SlabTypeMarkEligibility(
            typeRes.DedicatedType, typeRes.OwnsType, cmd.Label);
        if (sizedDedicatedType)
            SharedParameterHelper.StampNativeTypeMark(floorType, cmd.Label, ownsOnOverwrite);
        SharedParameterHelper.StampTypedInstanceIdentity(floor, cmd.TypeId, cmd.Label);
        SharedParameterHelper.WriteOriginAndSyncId(floor, cmd.BimElementId);

        // Upsert replacement: delete any prior bake of this element now that the
        // new slab exists.
        if (existing != null)
        {
            // The prior bake is deleted in the same transaction as the new slab, so the new slab
            // and the deletion either commit or roll back together.
            foreach (ElementId dupId in existing.StaleDuplicateIds.Append(existing.Newest.Id))
            {
                // The new slab is never deleted, even if its id were somehow among the prior ids.
                if (dupId == floor.Id) continue;
                if (doc.GetElement(dupId) == null) continue;
                doc.Delete(dupId);
            }
            Trace.TraceInformation(
                $"[FoundationCreator] Replaced prior bake of '{elementRef}' " +
                $"(ElementId={existing.Newest.Id}" +
                (existing.StaleDuplicateIds.Count > 0
                    ? $" + {existing.StaleDuplicateIds.Count} stale duplicate(s)" : "") +
                $") with slab ElementId={floor.Id}.");
        }

        t.Commit();

        // Never log success after a rollback.
        if (t.GetStatus() == TransactionStatus.RolledBack)
            throw new TransactionRolledBackException(
                $"Foundation slab creation rolled back by Revit for '{elementRef}'",
                TransactionStatus.RolledBack, cmd.BimElementId);
        Trace.TraceInformation(
            $"[FoundationCreator] Placed {role} slab: ElementId={floor.Id}, " +
            $"type='{floorType.Name}', level='{level.Name}' ({level.Elevation:F4} ft), " +
            $"zOffsetFt={(cmd.ZOffsetFt is double z ? $"{z:F4}" : "0 [absent]")} (top), {pinDatum}, contours={contours.Count}, " +
            $"thickness={DescribeSlabThickness(RequestedThicknessMm(cmd), PlacedThicknessMm(doc, floor))}");
        return floor;
    }

    /// <summary>
    /// Strip footings are baked as foundation slabs over a rectangle
    /// synthesized from the p1→p2 centerline and the exported width.
    /// </summary>
    private static Floor PlaceStripFooting(
        Document doc,
        ElementCommand cmd,
        string role,
        ExistingFoundation? existing)
    {
        if (cmd.P1 == null || cmd.P2 == null)
            throw new InvalidOperationException(
                $"create_footing ({role}) missing p1/p2 centerline");
        if (cmd.WidthFt is not double widthFt)
            throw new InvalidOperationException(
                $"create_footing ({role}) missing widthFt (strip footing width)");

        Trace.TraceInformation(
            $"[FoundationCreator] Strip footing '{cmd.BimElementId ?? role}': footprint rectangle " +
            $"synthesized from the p1→p2 centerline ± half width ({widthFt:F3} ft), routed to the " +
            "foundation-slab path.");
        List<Point3D> rectangle = BuildStripRectangle(cmd.P1, cmd.P2, widthFt);
        return PlaceFoundationSlab(doc, cmd, [rectangle], role, existing);
    }

    /// <summary>
    /// Resolves the target structural foundation symbol BY ROLE: the bundled
    /// counterpart is kept current and loaded when nothing is loaded; the family
    /// comes from <see cref="ResolveFamilyName"/>. A command type name that
    /// exists is used verbatim; otherwise, when the family exposes settable
    /// dims, a dedicated size type is duplicated; failing that the family's
    /// first type is sized on the instance.
    /// </summary>
    private static FoundationTypeResolution ResolveFoundationSymbol(
        Document doc,
        ElementCommand cmd,
        string role,
        double? widthFt,
        double? lengthFt,
        double? thicknessFt,
        string? overrideFamilyName = null)
    {
        // The bundled footing for the role is kept current on every call, before any type lookup.
        if (BundledFamilies.ForFootingRole(role) is { } bundledRole)
            FamilyEnsurer.EnsureCurrent(doc, bundledRole);

        List<FamilySymbol> symbols = CollectFoundationSymbols(doc);
        if (symbols.Count == 0)
        {
            // Nothing suitable is loaded — load the bundled counterpart instead of failing.
            if (BundledFamilies.ForFootingRole(role) is { } bundled)
            {
                FamilyEnsurer.EnsureLoaded(doc, bundled);
                symbols = CollectFoundationSymbols(doc);
            }
        }

        if (symbols.Count == 0)
        {
            throw new InvalidOperationException(
                "No structural foundation family is loaded in the model — the Structural Foundations " +
                "category holds no placeable type, and the bundled default could not be loaded into " +
                "this document (see the log for what Revit said). Load a foundation family " +
                "(e.g. M_Footing-Rectangular) and re-export.");
        }

        (string familyName, symbols) = ResolveFamilyName(
            doc, symbols, overrideFamilyName ?? cmd.FamilyName, role);

        bool dimsRequested = widthFt != null || lengthFt != null || thicknessFt != null;

        if (!string.IsNullOrWhiteSpace(cmd.TypeName))
        {
            FamilySymbol? named = symbols.FirstOrDefault(fs =>
                fs.FamilyName == familyName && fs.Name == cmd.TypeName);
            if (named != null)
            {
                // A dedicated type follows the command's exported dims on re-export.
                RefreshDedicatedFoundationTypeDims(doc, named, widthFt, lengthFt, thicknessFt);
                var namedMatched = MatchedTypeDims(named, widthFt, lengthFt, thicknessFt);
                if (dimsRequested && namedMatched.Count == 0)
                {
                    Trace.TraceWarning(
                        $"[FoundationCreator] Foundation type '{familyName} : {cmd.TypeName}' exists but " +
                        $"carries none of the requested dims [{DescribeDims(widthFt, lengthFt, thicknessFt)}] " +
                        "— baking it verbatim (B4). If its size is stale, send a size-encoded typeName.");
                }
                return new FoundationTypeResolution(named, namedMatched,
                    VerifyDims: false, OwnsType: false, DedicatedType: true);
            }
        }

        // First cannot fail: ResolveFamilyName returns a family name that is present in the list
        // it returns.
        FamilySymbol chosen = symbols.First(fs => fs.FamilyName == familyName);

        // One dedicated type per distinct size, named from the dims when no
        // typeName was sent.
        JsonObject overrides = BuildTypeDimensionOverrides(chosen, widthFt, lengthFt, thicknessFt).Overrides;
        // Empty overrides mean nothing was requested or the type has no writable B/L/h parameter,
        // so the family's first type is sized on the instance.
        if (overrides.Count > 0)
        {
            // Auto-name example: B 1.2 m, L 1.2 m, h 0.3 m gives "<role> 1200x1200x300mm". A
            // missing dim is written as 0.
            string newName = string.IsNullOrWhiteSpace(cmd.TypeName)
                ? SynthesizeFoundationTypeName(role, widthFt, lengthFt, thicknessFt)
                : cmd.TypeName!;
            DuplicateTypeResult dup = TypeDuplicator.Duplicate(
                doc, chosen.Id.Value, newName, overrides);
            if (dup.Success && dup.NewTypeId is { } newId &&
                doc.GetElement(new ElementId(newId)) is FamilySymbol newType)
            {
                // Adopt only a foundation-category type of THIS family that
                // actually carries the requested dims.
                bool isFoundationType = newType.Category != null &&
                    newType.Category.Id.Value == unchecked((long)BuiltInCategory.OST_StructuralFoundation);
                // A newly created type is always this family's. A pre-existing type of that name
                // must match the family before it is adopted.
                bool sameFamily = !dup.AlreadyExisted || newType.FamilyName == chosen.FamilyName;
                var typeMatched = MatchedTypeDims(newType, widthFt, lengthFt, thicknessFt);
                // When dims were requested, at least one must read back on the type; otherwise the
                // type is not adopted and the instance is sized instead.
                if (isFoundationType && sameFamily && (!dimsRequested || typeMatched.Count > 0))
                {
                    foreach (KeyValuePair<string, JsonNode?> o in overrides)
                    {
                        // Each adopted type dim is recorded for the batch, so a later element
                        // sending the same type name with a different size is refused.
                        if (o.Value != null) RegisterBatchTypeDim(newType, o.Key, o.Value.GetValue<double>());
                    }
                    Trace.TraceInformation(
                        $"[FoundationCreator] Sized {role} type '{newType.FamilyName} : {newType.Name}' " +
                        $"to [{DescribeDims(widthFt, lengthFt, thicknessFt)}] " +
                        $"({(dup.AlreadyExisted ? "reused" : "duplicated")}).");
                    return new FoundationTypeResolution(newType, typeMatched,
                        VerifyDims: true,
                        OwnsType: !dup.AlreadyExisted,
                        DedicatedType: true);
                }
            }

            Trace.TraceWarning(
                $"[FoundationCreator] Could not size foundation type '{newName}' in family " +
                $"'{familyName}' ({dup.Error ?? "collision guard / override did not land"}); " +
                "sizing on the instance instead.");
        }

        return new FoundationTypeResolution(
            chosen,
            new HashSet<string>(),
            VerifyDims: true,
            OwnsType: false,
            DedicatedType: false);
    }

    /// <summary>
    /// Chooses the structural foundation family for a role. A requested
    /// family name wins when loaded (exact, then case-insensitive); otherwise
    /// <see cref="ScoreFoundationFamily"/> picks the best loaded family. When
    /// no loaded family suits the role (score ≤ 0), the bundled counterpart is
    /// loaded and used.
    /// </summary>
    private static (string FamilyName, List<FamilySymbol> Symbols) ResolveFamilyName(
        Document doc,
        List<FamilySymbol> symbols,
        string? requested,
        string role)
    {
        if (!string.IsNullOrWhiteSpace(requested))
        {
            FamilySymbol? exact = symbols.FirstOrDefault(fs => fs.FamilyName == requested);
            if (exact != null)
                return (exact.FamilyName, symbols);

            FamilySymbol? ci = symbols.FirstOrDefault(fs =>
                string.Equals(fs.FamilyName, requested, StringComparison.OrdinalIgnoreCase));
            if (ci != null)
                return (ci.FamilyName, symbols);
        }

        // The highest score wins. OrderByDescending is stable, so ties keep collector order. The
        // caller guarantees the list is not empty.
        string resolved = symbols.Select(fs => fs.FamilyName).Distinct()
            .OrderByDescending(fn => ScoreFoundationFamily(fn, role))
            .First();

        // No loaded family suits THIS role — load a suitable bundled counterpart.
        if (ScoreFoundationFamily(resolved, role) <= 0 &&
            BundledFamilies.ForFootingRole(role) is { } bundled)
        {
            string? bundledName = FamilyEnsurer.EnsureLoaded(doc, bundled);
            if (bundledName != null)
            {
                List<FamilySymbol> fresh = CollectFoundationSymbols(doc);
                if (fresh.Any(fs => fs.FamilyName == bundledName))
                {
                    Trace.TraceWarning(
                        $"[FoundationCreator] Requested foundation family '{requested ?? "(none)"}' not " +
                        $"loaded and no loaded family suits role '{role}'; using bundled default '{bundledName}'.");
                    return (bundledName, fresh);
                }
            }
        }

        Trace.TraceWarning(
            $"[FoundationCreator] Requested foundation family '{requested ?? "(none)"}' not loaded; " +
            $"falling back to '{resolved}' (best structural-foundation family for role '{role}').");
        return (resolved, symbols);
    }

    /// <summary>
    /// Sizes the placed instance's B/L/h on the instance itself. Each key in
    /// <paramref name="typeDimsCovered"/> is already carried by the type and is
    /// skipped here.
    /// </summary>
    /// <returns>Number of instance dims written.</returns>
    private static int SizeInstanceDims(
        FamilyInstance instance,
        FamilySymbol symbol,
        double? widthFt,
        double? lengthFt,
        double? thicknessFt,
        ISet<string> typeDimsCovered)
    {
        return SetInstanceDim(instance, "Width", WidthParamCandidates, widthFt, typeDimsCovered)
             + SetInstanceDim(instance, "Length", LengthParamCandidates, lengthFt, typeDimsCovered)
             + SetInstanceDim(instance, "Thickness", ThicknessParamCandidates, thicknessFt, typeDimsCovered);
    }

    /// <summary>One dim of <see cref="SizeInstanceDims"/>: skip when the TYPE
    /// already carries it, else write the first settable instance param.</summary>
    private static int SetInstanceDim(
        FamilyInstance instance,
        string key,
        string[] candidates,
        double? value,
        ISet<string> typeDimsCovered)
    {
        // A dim the type already carries is skipped, so the instance never overrides a type-level
        // value. The keys must match those used in BuildTypeDimensionOverrides and
        // MatchedTypeDims.
        if (value is not double v || typeDimsCovered.Contains(key)) return 0;

        // Only the first writable instance candidate is written; later names are never tried once
        // one takes the value.
        foreach (string name in candidates)
        {
            Parameter? p = instance.LookupParameter(name);
            if (p is not { IsReadOnly: false, StorageType: StorageType.Double }) continue;

            p.Set(v);
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Maps the command's exported B/L/h onto the first settable type parameter
    /// of each candidate list. Returns (overrides, covered keys); empty
    /// overrides = nothing to size.
    /// </summary>
    private static (JsonObject Overrides, HashSet<string> Covered) BuildTypeDimensionOverrides(
        FamilySymbol source,
        double? widthFt,
        double? lengthFt,
        double? thicknessFt)
    {
        var overrides = new JsonObject();
        var covered = new HashSet<string>();

        void AddDim(string key, string[] candidates, double? value)
        {
            if (value is not double v) return;
            foreach (string name in candidates)
            {
                Parameter? p = source.LookupParameter(name);
                if (p is { IsReadOnly: false, StorageType: StorageType.Double })
                {
                    overrides[name] = v;
                    covered.Add(key);
                    return;
                }
            }
        }

        AddDim("Width", WidthParamCandidates, widthFt);
        AddDim("Length", LengthParamCandidates, lengthFt);
        AddDim("Thickness", ThicknessParamCandidates, thicknessFt);

        return (overrides, covered);
    }

    /// <summary>
    /// Requested size dims the type actually carries. The VALUE must match,
    /// not just the param being present.
    /// </summary>
    private static HashSet<string> MatchedTypeDims(
        FamilySymbol symbol,
        double? widthFt,
        double? lengthFt,
        double? thicknessFt)
    {
        var matched = new HashSet<string>();
        if (TypeDimMatches(symbol, WidthParamCandidates, widthFt)) matched.Add("Width");
        if (TypeDimMatches(symbol, LengthParamCandidates, lengthFt)) matched.Add("Length");
        if (TypeDimMatches(symbol, ThicknessParamCandidates, thicknessFt)) matched.Add("Thickness");
        return matched;
    }

    private static bool TypeDimMatches(FamilySymbol symbol, string[] candidates, double? value)
    {
        if (value is not double v) return false;
        foreach (string name in candidates)
        {
            // Any candidate holding the value counts, not only the one that would be written.
            Parameter? p = symbol.LookupParameter(name);
            if (p is { StorageType: StorageType.Double } && Math.Abs(p.AsDouble() - v) <= DimToleranceFt)
                return true;
        }
        return false;
    }

    /// <summary>
    /// A size-encoded auto-name per distinct B/L/h — e.g.
    /// <c>footing-pad 1200x1200x300mm</c> — so N sizes of the same role are N
    /// dedicated types.
    /// </summary>
    private static string SynthesizeFoundationTypeName(
        string role,
        double? widthFt,
        double? lengthFt,
        double? thicknessFt)
    {
        static int Mm(double? ft) => ft is double v
            ? (int)Math.Round(v * MmPerFoot, MidpointRounding.AwayFromZero)
            : 0;
        return $"{role} {Mm(widthFt)}x{Mm(lengthFt)}x{Mm(thicknessFt)}mm";
    }

    /// <summary>
    /// Sizes a single instance dim to <paramref name="value"/>: instance param
    /// first, else counts the type param only when it already carries the
    /// value. Returns 1 if the dim is applied.
    /// </summary>
    private static int SizeDim(FamilyInstance instance, FamilySymbol symbol, string[] candidates, double? value)
    {
        if (value is not double v) return 0;

        foreach (string name in candidates)
        {
            Parameter? p = instance.LookupParameter(name);
            // An instance write counts as applied without reading back. A type parameter counts
            // only when it already holds the value, so a shared type is never re-sized here.
            if (p is not { IsReadOnly: false, StorageType: StorageType.Double }) continue;

            p.Set(v);
            return 1;
        }

        foreach (string name in candidates)
        {
            Parameter? p = symbol.LookupParameter(name);
            if (p is not { StorageType: StorageType.Double }) continue;
            if (Math.Abs(p.AsDouble() - v) > DimToleranceFt) continue; // don't silently resize a shared type

            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Resolves the foundation slab's FloorType: the base type from
    /// <see cref="ResolveBaseFoundationSlabType"/>, re-sized in place when it is
    /// the requested (dedicated) type, else a sized copy named per
    /// <see cref="ChooseSizedSlabTypeName"/>, when the requested thickness or
    /// concrete differs from the base type.
    /// </summary>
    private static FoundationSlabTypeResolution ResolveFoundationSlabType(
        Document doc, string elementRef, string? typeName, string? label, double? thicknessFt,
        double? fcMpa, string? concreteKind)
    {
        var requested = string.IsNullOrWhiteSpace(typeName) ? null : typeName.Trim();
        FloorType baseType = ResolveBaseFoundationSlabType(doc, elementRef, requested, label);

        // The type is dedicated only when the base lookup actually found the requested name
        // (ignoring case), not when it fell back to another type.
        bool dedicatedType = requested != null
            && string.Equals(baseType.Name, requested, StringComparison.OrdinalIgnoreCase);

        CompoundStructure? cs = baseType.GetCompoundStructure();
        // A type without a compound structure reads as 0 thickness.
        double baseFt = cs?.GetWidth() ?? 0.0;
        ElementId baseLayerMat = StructuralLayerMaterial(cs);
        // Without a positive requested thickness, the base type's own thickness is the target, so
        // only a material change can trigger a new type.
        double targetFt = thicknessFt is > 0 ? (double)thicknessFt : baseFt;
        // A thickness change needs a positive target and a gap above 1e-4 ft, about 0.03 mm.
        bool thickDiffers = targetFt > 0 && Math.Abs(baseFt - targetFt) > ThicknessToleranceFt;

        // A requested concrete is part of the type's identity too.
        double? fcVal = fcMpa is > 0 ? fcMpa : null;
        string? fcMatName = fcVal != null
            ? StructuralConcreteResolution.MaterialName(fcVal.Value, StructuralConcreteResolution.ParseKind(concreteKind))
            : null;
        // FindExisting only looks the material up, so comparing does not create one. LayerMat
        // creates the material lazily, only when a type is actually built.
        ElementId? requestedMat = fcVal != null
            ? StructuralConcreteMaterial.FindExisting(doc, fcMpa, concreteKind)
            : null;
        ElementId LayerMat() =>
            (fcVal != null ? StructuralConcreteMaterial.FindOrCreate(doc, fcMpa, concreteKind) : null)
            ?? baseLayerMat;
        // A requested concrete that does not exist yet compares as different, which forces a sized
        // type.
        bool matDiffers = fcVal != null && requestedMat != baseLayerMat;
        if (!thickDiffers && !matDiffers)
            return new FoundationSlabTypeResolution(baseType, OwnsType: false, DedicatedType: dedicatedType);

        // This is reached only for a material change on a base type of zero width when no
        // thickness was sent; no layer can be built at 0 ft.
        if (targetFt <= 0)
        {
            Trace.TraceWarning(
                $"[FoundationCreator] '{elementRef}': foundation-slab type '{baseType.Name}' has no " +
                "positive thickness and no thicknessFt was sent — cannot rebuild its structural layer; using it as-is.");
            return new FoundationSlabTypeResolution(baseType, OwnsType: false, DedicatedType: dedicatedType);
        }

        // Example: targetFt 1.0 gives 304.8, which rounds to 305 mm.
        int mm = (int)Math.Round(targetFt * MmPerFoot, MidpointRounding.AwayFromZero);

        if (dedicatedType)
            return ResizeDedicatedSlabTypeInPlace(doc, elementRef, baseType, targetFt, mm, LayerMat, fcMatName);

        // Every FloorType in any category is collected, so name lookups also find a collision with
        // a non-foundation floor type.
        List<FloorType> owned = new FilteredElementCollector(doc)
            .OfClass(typeof(FloorType))
            .Cast<FloorType>()
            .ToList();

        bool requestExists = requested != null && owned.Any(ft =>
            string.Equals(ft.Name, requested, StringComparison.OrdinalIgnoreCase));
        SlabTypeNameDecision naming = FoundationRoleResolution.ChooseSizedSlabTypeName(
            requested,
            baseType.Name,
            mm,
            fcMatName,
            requestExists);
        if (naming.FallbackReason != null)
        {
            Trace.TraceWarning(
                $"[FoundationCreator] '{elementRef}': naming the sized foundation-slab type " +
                $"'{naming.Name}' rather than the requested '{requested}' — {naming.FallbackReason}. The " +
                "type carries no Type Mark: a size-derived name is shared by every element of this " +
                "thickness.");
        }

        // A type already named for this size is reused without re-sizing and is never marked as
        // owned.
        FloorType? existing = owned.FirstOrDefault(ft =>
            string.Equals(ft.Name, naming.Name, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
            return new FoundationSlabTypeResolution(existing, OwnsType: false, DedicatedType: naming.Dedicated);

        FloorType? created = TryDuplicateSizedSlabType(
            doc, elementRef, baseType, naming.Name, targetFt, mm, LayerMat, fcMatName);
        if (created != null)
            return new FoundationSlabTypeResolution(created, OwnsType: true, DedicatedType: naming.Dedicated);

        // Only a requested name can be refused and retried. An auto-derived name that fails goes
        // straight to baking on the base type.
        if (naming.Dedicated)
        {
            // The requested name was refused — fall back to the auto-derived name.
            string fallbackName = FoundationRoleResolution.ChooseSizedSlabTypeName(
                null,
                baseType.Name,
                mm,
                fcMatName,
                false).Name;
            FloorType? existingFallback = owned.FirstOrDefault(ft =>
                string.Equals(ft.Name, fallbackName, StringComparison.OrdinalIgnoreCase));
            if (existingFallback != null)
                return new FoundationSlabTypeResolution(existingFallback, OwnsType: false, DedicatedType: false);

            FloorType? createdFallback = TryDuplicateSizedSlabType(
                doc, elementRef, baseType, fallbackName, targetFt, mm, LayerMat, fcMatName);
            if (createdFallback != null)
            {
                Trace.TraceWarning(
                    $"[FoundationCreator] '{elementRef}': Revit would not accept a foundation-slab " +
                    $"type named '{naming.Name}' (see the failure above), so it was created as " +
                    $"'{fallbackName}' instead. The requested block depth of {mm}mm IS applied; what " +
                    "is lost is the type's name and its Type Mark.");
                return new FoundationSlabTypeResolution(createdFallback, OwnsType: true, DedicatedType: false);
            }
        }

        Trace.TraceWarning(
            $"[FoundationCreator] '{elementRef}': could not size a foundation-slab type to {mm}mm; " +
            $"baking with '{baseType.Name}' at its OWN thickness (the requested block depth is not " +
            "applied).");
        return new FoundationSlabTypeResolution(baseType, OwnsType: false, DedicatedType: dedicatedType);
    }

    private static FloorType? TryDuplicateSizedSlabType(
        Document doc, string elementRef, FloorType baseType, string newName,
        double targetWidth, int mm, Func<ElementId> layerMaterial, string? fcMatName)
    {
        try
        {
            using var t = new Transaction(doc, "Dralelor: Size Foundation Slab Type");
            FailureHandlingOptions failOpts = t.GetFailureHandlingOptions();
            failOpts.SetFailuresPreprocessor(new BatchFailureHandler(sacrificialElementIds: null));
            failOpts.SetClearAfterRollback(true);
            t.SetFailureHandlingOptions(failOpts);
            t.Start();

            // Duplicate runs inside the transaction because it creates a new element.
            if (baseType.Duplicate(newName) is not FloorType st)
            {
                t.RollBack();
                Trace.TraceWarning(
                    $"[FoundationCreator] '{elementRef}': duplicating foundation-slab type " +
                    $"'{baseType.Name}' as '{newName}' produced no FloorType — rolled back.");
                return null;
            }

            // The material function runs inside the transaction because FindOrCreate may create a
            // material element.
            st.SetCompoundStructure(BuildSizedSlabStructure(st, targetWidth, layerMaterial()));
            t.Commit();
            if (t.GetStatus() == TransactionStatus.RolledBack)
            {
                Trace.TraceWarning(
                    $"[FoundationCreator] '{elementRef}': Revit rolled back the sizing transaction " +
                    $"for foundation-slab type '{newName}'.");
                return null;
            }
            Trace.TraceInformation(
                $"[FoundationCreator] Sized foundation-slab type '{newName}' to {mm}mm" +
                (fcMatName != null ? $" with f′c material '{fcMatName}'" : "") + ".");
            return st;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning(
                $"[FoundationCreator] '{elementRef}': could not create foundation-slab type " +
                $"'{newName}' at {mm}mm ({ex.Message}).");
            return null;
        }
    }

    /// <summary>
    /// Re-sizes a dedicated foundation-slab type IN PLACE to the requested
    /// thickness (and concrete), so every slab of the type follows. Skipped on
    /// a same-batch size conflict. Always returns the type as a dedicated,
    /// not-owned resolution.
    /// </summary>
    private static FoundationSlabTypeResolution ResizeDedicatedSlabTypeInPlace(
        Document doc, string elementRef, FloorType type, double targetWidth, int mm,
        Func<ElementId> layerMaterial, string? fcMatName)
    {
        // Every path returns this same resolution: dedicated, not owned. The type is stamped but
        // its material is never replaced through the type.
        var unchanged = new FoundationSlabTypeResolution(type, OwnsType: false, DedicatedType: true);

        // A thickness already claimed differently in this batch leaves the type unchanged, so the
        // first size wins.
        if (!RegisterBatchTypeDim(type, "Thickness", targetWidth)) return unchanged;

        try
        {
            using var t = new Transaction(doc, "Dralelor: Update Foundation Slab Type");
            FailureHandlingOptions failOpts = t.GetFailureHandlingOptions();
            failOpts.SetFailuresPreprocessor(new BatchFailureHandler(sacrificialElementIds: null));
            failOpts.SetClearAfterRollback(true);
            t.SetFailureHandlingOptions(failOpts);
            t.Start();
            type.SetCompoundStructure(BuildSizedSlabStructure(type, targetWidth, layerMaterial()));
            t.Commit();
            if (t.GetStatus() == TransactionStatus.RolledBack)
            {
                Trace.TraceWarning(
                    $"[FoundationCreator] '{elementRef}': Revit rolled back the re-size of dedicated " +
                    $"foundation-slab type '{type.Name}' — baking at its CURRENT thickness (the " +
                    "requested block depth is not applied).");
                return unchanged;
            }
            Trace.TraceInformation(
                $"[FoundationCreator] Re-sized dedicated foundation-slab type '{type.Name}' to {mm}mm" +
                (fcMatName != null ? $" with f′c material '{fcMatName}'" : "") + " " +
                "(app type edit re-exported; every slab of the type follows, CAI-1790).");
            return unchanged;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning(
                $"[FoundationCreator] '{elementRef}': could not re-size dedicated foundation-slab " +
                $"type '{type.Name}' to {mm}mm ({ex.Message}); baking at its current thickness.");
            return unchanged;
        }
    }

    /// <summary>
    /// The material of the structural layer: the structural-material layer when
    /// flagged, else the first STRUCTURE layer's, else the invalid id.
    /// </summary>
    private static ElementId StructuralLayerMaterial(CompoundStructure? cs)
    {
        if (cs == null) return ElementId.InvalidElementId;
        IList<CompoundStructureLayer> layers = cs.GetLayers();
        // StructuralMaterialIndex is −1 when no layer is flagged; the first Structure layer is
        // used instead.
        int idx = cs.StructuralMaterialIndex;
        if (idx >= 0 && idx < layers.Count) return layers[idx].MaterialId;
        return layers.FirstOrDefault(l =>
            l.Function == MaterialFunctionAssignment.Structure)?.MaterialId
            ?? ElementId.InvalidElementId;
    }

    private static CompoundStructure BuildSizedSlabStructure(
        FloorType type, double targetWidth, ElementId layerMat)
    {
        CompoundStructure? original = type.GetCompoundStructure();
        if (original != null
            && FoundationRoleResolution.CanResizeSlabLayerInPlace(original.LayerCount, original.IsVerticallyCompound))
        {
            // Layer 0 becomes the structural layer at the target width; the other layers are left
            // as they are.
            original.SetLayerFunction(0, MaterialFunctionAssignment.Structure);
            original.SetLayerWidth(0, targetWidth);
            if (layerMat != ElementId.InvalidElementId)
                original.SetMaterialId(0, layerMat);
            // Layer 0 is flagged as the structural material so StructuralLayerMaterial reads this
            // layer on the next pass.
            original.StructuralMaterialIndex = 0;
            original.EndCap = EndCapCondition.NoEndCap;
            return original;
        }

        // When the layers cannot be resized in place, the type becomes a single structural layer
        // at the target width; only the opening wrapping is carried over.
        CompoundStructure fresh = CompoundStructure.CreateSingleLayerCompoundStructure(
            MaterialFunctionAssignment.Structure, targetWidth, layerMat);
        fresh.EndCap = EndCapCondition.NoEndCap;
        if (original != null)
            fresh.OpeningWrapping = original.OpeningWrapping;
        return fresh;
    }

    /// <summary>True when the type already carries a Type Mark different from
    /// this element's label.</summary>
    private static bool ClaimsAnotherTypeMark(ElementType type, string? label)
    {
        // WINDOW_TYPE_ID is the built-in Type Mark. An empty mark claims nothing, and a null label
        // treats any non-empty mark as belonging to another element.
        string? mark = type.get_Parameter(BuiltInParameter.WINDOW_TYPE_ID)?.AsString();
        if (!string.IsNullOrWhiteSpace(mark))
            return !string.Equals(mark, label?.Trim(), StringComparison.OrdinalIgnoreCase);
        return false;
    }

    /// <summary>
    /// The base FloorType for a foundation slab: among Structural Foundation
    /// floor types, the one named <paramref name="typeName"/>, else the first not
    /// marked for another label, else the first. Degrades to a generic floor
    /// type when the model holds no foundation-slab type.
    /// </summary>
    private static FloorType ResolveBaseFoundationSlabType(
        Document doc, string elementRef, string? typeName, string? label)
    {
        List<FloorType> candidates = new FilteredElementCollector(doc)
            .OfClass(typeof(FloorType))
            .Cast<FloorType>()
            .Where(ft => ft.Category != null &&
                ft.Category.Id.Value == unchecked((long)BuiltInCategory.OST_StructuralFoundation))
            .ToList();

        if (candidates.Count > 0)
        {
            if (!string.IsNullOrWhiteSpace(typeName))
            {
                FloorType? exact = candidates.FirstOrDefault(ft =>
                    string.Equals(ft.Name, typeName, StringComparison.OrdinalIgnoreCase));
                if (exact != null) return exact;
            }

            // A type whose Type Mark belongs to another label is skipped as the sizing base when
            // possible, so its mark is not reused for this element.
            FloorType? unclaimed = candidates.FirstOrDefault(ft => !ClaimsAnotherTypeMark(ft, label));
            FloorType baseType = unclaimed ?? candidates[0];
            if (!string.IsNullOrWhiteSpace(typeName))
            {
                Trace.TraceWarning(
                    $"[FoundationCreator] '{elementRef}': no foundation-slab FloorType named " +
                    $"'{typeName}' in the model — falling back to '{baseType.Name}' as the sizing base" +
                    (unclaimed == null ? " (every candidate is marked for another type; its Type Mark is NOT reused)" : "") +
                    ".");
            }
            return baseType;
        }

        FloorType generic = FamilyResolver.FindFloorType(doc, typeName ?? "Generic Floor")
            ?? throw new InvalidOperationException("No floor types found in document");
        Trace.TraceWarning(
            $"[FoundationCreator] '{elementRef}': no foundation-slab FloorType in the model — " +
            $"degrading to generic floor type '{generic.Name}' (an OST_Floors element; still " +
            "upsert-tracked, the re-export scan covers OST_Floors for exactly this degrade). Load a " +
            "Structural Foundation slab type for a true foundation slab.");
        return generic;
    }

    /// <summary>Starts a new batch: forgets the type-level dims written so far.</summary>
    public static void BeginBatch()
    {
        // Call this at the start of every batch. Otherwise sizes recorded in an earlier batch keep
        // refusing legitimate re-sizes.
        lock (BatchTypeDimsGate)
        {
            BatchTypeDims.Clear();
        }
    }

    /// <summary>
    /// Records a type-level dim for this batch. Returns false (and warns) when
    /// the same type parameter was already sized to a different value in this
    /// batch — one type name must mean one size.
    /// </summary>
    private static bool RegisterBatchTypeDim(ElementType type, string paramName, double valueFt)
    {
        // Example key: "F|T|Diameter". The same family, type and parameter name always map to one
        // slot.
        string key = $"{type.FamilyName}|{type.Name}|{paramName}";
        lock (BatchTypeDimsGate)
        {
            if (BatchTypeDims.TryGetValue(key, out double registered))
            {
                // A repeat within 1e-6 ft is accepted. Any other value is refused and the batch's
                // first size is kept.
                if (Math.Abs(registered - valueFt) <= DimToleranceFt) return true;

                Trace.TraceWarning(
                    $"[FoundationCreator] Type '{type.FamilyName} : {type.Name}' was already sized with " +
                    $"{paramName}={(int)Math.Round(registered * MmPerFoot, MidpointRounding.AwayFromZero)}mm in this batch, " +
                    $"but another element requests {(int)Math.Round(valueFt * MmPerFoot, MidpointRounding.AwayFromZero)}mm — " +
                    "one typeName must mean ONE size (a type-level dim is shared by every instance). Keeping the " +
                    "batch's first size; send per-size typeNames (or none, to auto-name per size) for " +
                    "differently-sized elements (CAI-1790 guard).");
                return false;
            }

            BatchTypeDims[key] = valueFt;
            return true;
        }
    }

    private static ExistingFoundation? FindExistingOwnedFoundation(Document doc, string? bimElementId)
    {
        ExistingFoundation? existing = FindExistingOwnedFoundationCore(doc, bimElementId);
        // The ledger records a replacement as soon as a prior is found, before the update or
        // re-bake has succeeded.
        if (existing != null)
            UpsertLedger.RecordReplaced(bimElementId);
        return existing;
    }

    /// <summary>
    /// Finds this plugin's prior bakes of the element (same <c>Dralelor.SyncId</c>,
    /// an origin we own) in the upsert scan categories: the newest id is the
    /// update target, the rest are stale duplicates.
    /// </summary>
    private static ExistingFoundation? FindExistingOwnedFoundationCore(Document doc, string? bimElementId)
    {
        // An element without an id is never matched, so every such command bakes fresh.
        if (string.IsNullOrEmpty(bimElementId)) return null;

        OriginRule.Decision origin = SharedParameterHelper.OriginFor(doc);
        // With no known origin, nothing is treated as ours, so no prior is updated or deleted.
        if (origin.Origin == null) return null;

        var owned = new List<Element>();
        foreach (BuiltInCategory category in UpsertScanCategories)
        {
            foreach (Element el in new FilteredElementCollector(doc).OfCategory(category).WhereElementIsNotElementType())
            {
                // A match needs both the same sync id and an origin this document accepts as ours.
                // An element carrying another origin is left alone even with the same sync id.
                if (SharedParameterHelper.ReadSyncId(el) == bimElementId &&
                    OriginRule.TakesAsOurs(SharedParameterHelper.ReadOrigin(el), origin))
                {
                    owned.Add(el);
                }
            }
        }

        if (owned.Count == 0) return null;

        (long newestId, List<long> staleIds) = PartitionNewestById(owned.Select(e => e.Id.Value).ToList());
        Element newest = owned.First(e => e.Id.Value == newestId);
        Trace.TraceInformation(
            $"[FoundationCreator] Re-export of '{bimElementId}': updating existing " +
            $"ElementId={newest.Id}" +
            (staleIds.Count > 0 ? $" ({staleIds.Count} stale duplicate(s) queued for cleanup)" : "") +
            ".");
        return new ExistingFoundation(newest, staleIds.Select(id => new ElementId(id)).ToList());
    }

    private static void DeleteSupersededFoundations(Document doc, IReadOnlyList<ElementId> ids, string? bimElementId)
    {
        if (ids.Count == 0) return;

        try
        {
            using var t = new Transaction(doc, "Dralelor: Remove Superseded Foundation");
            FailureHandlingOptions failOpts = t.GetFailureHandlingOptions();
            failOpts.SetFailuresPreprocessor(new BatchFailureHandler(sacrificialElementIds: null));
            failOpts.SetClearAfterRollback(true);
            t.SetFailureHandlingOptions(failOpts);
            t.Start();

            int removed = 0;
            foreach (ElementId id in ids)
            {
                if (doc.GetElement(id) == null) continue;
                doc.Delete(id);
                removed++;
            }
            t.Commit();

            if (removed > 0 && t.GetStatus() != TransactionStatus.RolledBack)
            {
                Trace.TraceInformation(
                    $"[FoundationCreator] Removed {removed} superseded element(s) of " +
                    $"'{bimElementId ?? "(no id)"}' (CAI-1791 dedup).");
            }
        }
        catch (Exception ex)
        {
            Trace.TraceWarning(
                $"[FoundationCreator] Could not remove superseded element(s) of " +
                $"'{bimElementId ?? "(no id)"}' ({ex.Message}); they will be re-queued next export.");
        }
    }

    /// <summary>
    /// Deletes this plugin's owned bodies of the command's bake identity
    /// (sync-id base/prefix) that the command no longer claims. Skipped when the
    /// identity is partial, the claimed set is missing, or the origin is unknown.
    /// </summary>
    private static void SweepUnclaimedOwnedBodies(Document doc, ElementCommand cmd, Element justPlaced)
    {
        // A command with no bake-identity fields at all is not a sweep request, so it returns
        // without a warning.
        if (cmd.SyncIdBase == null && cmd.SyncIdPrefix == null && cmd.KeepSyncIds == null) return;

        string elementRef = cmd.BimElementId ?? cmd.SyncIdBase ?? "(no id)";
        if (string.IsNullOrEmpty(cmd.SyncIdBase) || string.IsNullOrEmpty(cmd.SyncIdPrefix))
        {
            Trace.TraceWarning(
                "[FoundationCreator] Sweep SKIPPED for '" + elementRef + "': the command carries a partial bake " +
                "identity (syncIdBase=" + (string.IsNullOrEmpty(cmd.SyncIdBase) ? "missing" : "present") +
                ", syncIdPrefix=" + (string.IsNullOrEmpty(cmd.SyncIdPrefix) ? "missing" : "present") +
                ") — both must ride the wire; stale zone bodies (if any) survive until a well-formed export.");
            return;
        }

        if (cmd.KeepSyncIds == null)
        {
            Trace.TraceWarning(
                $"[FoundationCreator] Sweep SKIPPED for '{elementRef}': syncIdPrefix " +
                $"'{cmd.SyncIdPrefix}' arrived without keepSyncIds, and sweeping without the " +
                "claimed set would delete this element's own sibling bodies; stale zone bodies (if any) " +
                "survive until a well-formed export.");
            return;
        }

        OriginRule.Decision origin = SharedParameterHelper.OriginFor(doc);
        if (origin.Origin == null)
        {
            Trace.TraceWarning(
                "[FoundationCreator] Sweep SKIPPED for '" + elementRef + "': the origin is unknown (no " +
                "organization connected, or the document is another organization's) — never delete an " +
                "element we cannot prove is ours.");
            return;
        }

        var keep = new List<string>(cmd.KeepSyncIds);
        // The command's own element id is always kept, together with the ids it claims.
        if (!string.IsNullOrEmpty(cmd.BimElementId))
            keep.Add(cmd.BimElementId);

        var ownedBodies = new List<(string SyncId, ElementId Id)>();
        foreach (BuiltInCategory category in UpsertScanCategories)
        {
            foreach (Element el in new FilteredElementCollector(doc).OfCategory(category).WhereElementIsNotElementType())
            {
                string? syncId = SharedParameterHelper.ReadSyncId(el);
                if (!string.IsNullOrEmpty(syncId) &&
                    OriginRule.TakesAsOurs(SharedParameterHelper.ReadOrigin(el), origin))
                {
                    ownedBodies.Add((syncId, el.Id));
                }
            }
        }

        // Sync ids are compared case-sensitively.
        var toClear = new HashSet<string>(
            BodiesToClear(ownedBodies.Select(p => p.SyncId), cmd.SyncIdBase, cmd.SyncIdPrefix, keep),
            StringComparer.Ordinal);
        if (toClear.Count == 0) return;

        List<(string SyncId, ElementId Id)> doomed = ownedBodies
            .Where(p => toClear.Contains(p.SyncId) && p.Id != justPlaced.Id)
            .ToList();
        if (doomed.Count == 0) return;

        string doomedList = string.Join(", ", doomed.Select(d => "'" + d.SyncId + "'"));
        try
        {
            using var t = new Transaction(doc, "Dralelor: Sweep Unclaimed Foundation Bodies");
            FailureHandlingOptions failOpts = t.GetFailureHandlingOptions();
            failOpts.SetFailuresPreprocessor(new BatchFailureHandler(sacrificialElementIds: null));
            failOpts.SetClearAfterRollback(true);
            t.SetFailureHandlingOptions(failOpts);
            t.Start();

            int cleared = 0;
            foreach ((string _, ElementId id) in doomed)
            {
                if (doc.GetElement(id) == null) continue;
                doc.Delete(id);
                cleared++;
            }
            t.Commit();

            if (cleared > 0 && t.GetStatus() != TransactionStatus.RolledBack)
            {
                Trace.TraceInformation(
                    $"[FoundationCreator] Sweep for '{elementRef}' cleared {cleared} unclaimed " +
                    $"owned body(ies): [{doomedList}] " +
                    $"(base='{cmd.SyncIdBase}', prefix='{cmd.SyncIdPrefix}', " +
                    $"keeping {keep.Count} placed id(s)).");
            }
        }
        catch (Exception ex)
        {
            Trace.TraceWarning(
                $"[FoundationCreator] Sweep for '{elementRef}' could not clear " +
                $"[{doomedList}] ({ex.Message}); " +
                "the orphaned bodies survive this export and will be re-swept next time.");
        }
    }

    /// <summary>
    /// Re-sizes a dedicated footing TYPE's B/L/h to the command's values in one
    /// transaction (dims conflicting with this batch are skipped).
    /// </summary>
    private static void RefreshDedicatedFoundationTypeDims(
        Document doc, FamilySymbol named, double? widthFt, double? lengthFt, double? thicknessFt)
    {
        var changes = new List<(Parameter Param, double Value, string Key)>();

        void Collect(string key, string[] candidates, double? value)
        {
            if (value is not double v) return;
            foreach (string name in candidates)
            {
                Parameter? p = named.LookupParameter(name);
                if (p is not { IsReadOnly: false, StorageType: StorageType.Double }) continue;

                // A dim already claimed differently in this batch is skipped; the other dims still
                // proceed. Only the first writable candidate per dim is considered.
                if (!RegisterBatchTypeDim(named, name, v)) return;
                if (Math.Abs(p.AsDouble() - v) > DimToleranceFt)
                    changes.Add((p, v, key));
                return;
            }
        }

        Collect("Width", WidthParamCandidates, widthFt);
        Collect("Length", LengthParamCandidates, lengthFt);
        Collect("Thickness", ThicknessParamCandidates, thicknessFt);
        if (changes.Count == 0) return;

        // All collected changes are written in one transaction, so they land together or not at
        // all.
        try
        {
            using var t = new Transaction(doc, "Dralelor: Update Foundation Type");
            FailureHandlingOptions failOpts = t.GetFailureHandlingOptions();
            failOpts.SetFailuresPreprocessor(new BatchFailureHandler(sacrificialElementIds: null));
            failOpts.SetClearAfterRollback(true);
            t.SetFailureHandlingOptions(failOpts);
            t.Start();
            foreach ((Parameter param, double value, string _) in changes)
                param.Set(value);
            t.Commit();

            if (t.GetStatus() != TransactionStatus.RolledBack)
            {
                Trace.TraceInformation(
                    $"[FoundationCreator] Re-sized dedicated type '{named.FamilyName} : {named.Name}': " +
                    string.Join(", ", changes.Select(c => $"{c.Key}→{(int)Math.Round(c.Value * MmPerFoot, MidpointRounding.AwayFromZero)}mm")) +
                    " (app type edit re-exported; every instance of the type follows, CAI-1790).");
            }
        }
        catch (Exception ex)
        {
            Trace.TraceWarning(
                $"[FoundationCreator] Could not re-size type '{named.FamilyName} : {named.Name}' " +
                $"({ex.Message}); baking at its current dims.");
        }
    }

    /// <summary>Writes the exported height offset onto the instance when it differs.</summary>
    private static void PinHeightOffsetFromLevel(FamilyInstance instance, double zOffsetFt)
    {
        Parameter? offset = instance.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM);
        if (offset == null || offset.IsReadOnly)
        {
            // A missing or read-only offset is reported only when a non-zero offset was requested.
            if (Math.Abs(zOffsetFt) > DimToleranceFt)
            {
                Trace.TraceWarning(
                    "[FoundationCreator] Could not set Height Offset From Level " +
                    $"({zOffsetFt:F4} ft) on '{instance.Symbol?.FamilyName}' — parameter missing or read-only.");
            }
            return;
        }

        // The write is skipped when the value is already within 1e-6 ft.
        if (Math.Abs(offset.AsDouble() - zOffsetFt) > DimToleranceFt)
            offset.Set(zOffsetFt);
    }

    /// <summary>
    /// Measures the placed slab's soffit against the export datum (level +
    /// top offset − thickness) and corrects it — via Height Offset From Level,
    /// else by moving the element. Returns a short description for the log.
    /// </summary>
    private static string PinFoundationSlabDatum(
        Document doc, Floor floor, Level level, ElementCommand cmd, string role)
    {
        string elementRef = cmd.BimElementId ?? role;
        double topOffset = cmd.ZOffsetFt ?? 0.0;
        // Regeneration makes the bounding box reflect the slab that was just created.
        using (Regen.Time("FoundationCreator"))
            doc.Regenerate();

        BoundingBoxXYZ? bbox = floor.get_BoundingBox(null);
        if (bbox == null)
        {
            Trace.TraceWarning(
                $"[FoundationCreator] Slab '{elementRef}' (ElementId={floor.Id}) reports no bounding " +
                "box — its soffit cannot be measured, so the wire datum (level " +
                $"'{level.Name}' {level.Elevation:F4} ft + top offset {topOffset:F4} ft) is " +
                "UNVERIFIED; the body sits wherever Floor.Create put it.");
            return "datum UNVERIFIED (no bounding box)";
        }

        double soffit = bbox.Min.Z;
        // Thickness is measured from the bounding box and not read from the type, so the datum
        // uses the body as placed.
        double thickness = bbox.Max.Z - bbox.Min.Z;
        (double requiredSoffit, double correction) =
            FoundationSlabDatum(level.Elevation, cmd.ZOffsetFt, thickness, soffit);
        if (Math.Abs(correction) <= SlabDatumToleranceFt)
        {
            Trace.TraceInformation(
                $"[FoundationCreator] Slab '{elementRef}' measured ON datum: soffit {soffit:F4} ft = level " +
                $"{level.Elevation:F4} + top offset {topOffset:F4} − thickness {thickness:F4} (no correction needed).");
            return $"soffit={soffit:F4}ft (on datum)";
        }

        string method;
        Parameter? heightOffset = floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
        // Set returns false when Revit refuses the value; that falls through to moving the
        // element.
        if (heightOffset != null && !heightOffset.IsReadOnly && heightOffset.Set(heightOffset.AsDouble() + correction))
        {
            method = "Height Offset From Level";
        }
        else
        {
            ElementTransformUtils.MoveElement(doc, floor.Id, new XYZ(0, 0, correction));
            method = "MoveElement";
            Trace.TraceWarning(
                "[FoundationCreator] Slab '" + elementRef + "': Height Offset From Level is missing, read-only or " +
                "refused the write — correcting by moving the element instead (the offset parameter will not " +
                "reflect the correction).");
        }

        // The soffit is measured again after regenerating, to confirm the correction actually
        // landed.
        using (Regen.Time("FoundationCreator"))
            doc.Regenerate();

        double? achieved = floor.get_BoundingBox(null)?.Min.Z;
        if (achieved is double corrected && Math.Abs(corrected - requiredSoffit) <= SlabDatumToleranceFt)
        {
            Trace.TraceInformation(
                $"[FoundationCreator] Slab '{elementRef}' corrected {correction:+0.0000;-0.0000} ft " +
                $"via {method}: soffit {soffit:F4} → {corrected:F4} ft (level " +
                $"'{level.Name}' {level.Elevation:F4} + top offset {topOffset:F4} − thickness {thickness:F4}).");
            return $"soffit={corrected:F4}ft (corrected {correction:+0.0000;-0.0000}ft via {method})";
        }

        Trace.TraceWarning(
            $"[FoundationCreator] Slab '{elementRef}' is STILL OFF DATUM after a {method} " +
            $"correction of {correction:+0.0000;-0.0000} ft: required soffit {requiredSoffit:F4} ft, " +
            $"achieved {(achieved is double got ? $"{got:F4} ft" : "unmeasurable")} — the body is " +
            "misplaced and the steel will follow the measured (wrong) position; verify the level mapping and " +
            "the slab sketch.");
        return $"soffit OFF DATUM (required {requiredSoffit:F4}ft, " +
               $"achieved {(achieved is double off ? $"{off:F4}ft" : "unmeasurable")})";
    }

    private static double? BlockDepthFt(ElementCommand cmd)
    {
        // Thickness wins over depth when both are sent.
        return cmd.ThicknessFt ?? cmd.DepthFt;
    }

    private static Level ResolveLevelExact(Document doc, string? levelName)
    {
        string name = levelName ?? "";
        // The level name must match exactly, including case. There is no fallback to a nearest or
        // similarly named level.
        return new FilteredElementCollector(doc)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .FirstOrDefault(l => l.Name == name)
            ?? throw new InvalidOperationException($"Level '{name}' not found in the model");
    }

    private static Point3D ResolvePlacementPoint(ElementCommand cmd, string role)
    {
        // An explicit position wins; otherwise the centroid of the first ring is used.
        if (cmd.Position != null)
            return cmd.Position;
        if (HasUsableFootprintRing(cmd.Contours))
            return PolygonCentroid(cmd.Contours[0]);
        throw new InvalidOperationException(
            $"create_footing ({role}) missing position (and no footprint contours to derive a centroid)");
    }

    private static int DimensionCount(double? widthFt, double? lengthFt, double? thicknessFt)
    {
        // This counts dims that were sent, even a zero or negative one.
        return (widthFt.HasValue ? 1 : 0) + (lengthFt.HasValue ? 1 : 0) + (thicknessFt.HasValue ? 1 : 0);
    }

    private static string DescribeDims(double? widthFt, double? lengthFt, double? thicknessFt)
    {
        static string Mm(double? ft) => ft is double v
            ? $"{(int)Math.Round(v * MmPerFoot, MidpointRounding.AwayFromZero)}"
            : "-";
        return $"B={Mm(widthFt)} L={Mm(lengthFt)} D={Mm(thicknessFt)} mm";
    }

    private static int? RequestedThicknessMm(ElementCommand cmd)
    {
        // A zero or negative depth is reported as not requested.
        return BlockDepthFt(cmd) is double ft && ft > 0
            ? (int)Math.Round(ft * MmPerFoot, MidpointRounding.AwayFromZero)
            : null;
    }

    private static int? PlacedThicknessMm(Document doc, Floor floor)
    {
        try
        {
            double width = (doc.GetElement(floor.GetTypeId()) as FloorType)
                ?.GetCompoundStructure()?.GetWidth() ?? 0.0;
            return width > 0
                ? (int)Math.Round(width * MmPerFoot, MidpointRounding.AwayFromZero)
                : null;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Forces the placed slab structural when Revit created it otherwise, then
    /// warns when it is still not a valid rebar host.
    /// </summary>
    private static void EnsureSlabIsStructural(Floor floor, string elementRef)
    {
        Parameter? structural = floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
        // A read-only or already structural flag is left alone. The rebar-host check below runs in
        // either case.
        if (structural != null && structural.AsInteger() != 1 && !structural.IsReadOnly)
        {
            try
            {
                structural.Set(1);
                Trace.TraceInformation(
                    "[FoundationCreator] '" + elementRef + "': slab was created non-structural despite the " +
                    "structural argument; set Structural on the instance so it can host rebar.");
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                Trace.TraceWarning(
                    $"[FoundationCreator] '{elementRef}': could not set Structural on the placed " +
                    $"slab ({ex.Message}).");
            }
        }

        // Validity is checked even after a failed Set, so a slab that cannot host rebar is always
        // reported.
        DbStructure.RebarHostData? hostData = DbStructure.RebarHostData.GetRebarHostData(floor);
        if (hostData != null && hostData.IsValidHost()) return;

        Trace.TraceWarning(
            $"[FoundationCreator] '{elementRef}': the placed slab (ElementId={floor.Id.Value}) is " +
            $"NOT a valid rebar host (hostData={(hostData == null ? "null" : "not-valid")}, " +
            $"structural={structural?.AsInteger().ToString() ?? "unreadable"}) — any mats for this footing " +
            "WILL fail. Revit hosts rebar only in a STRUCTURAL member whose material is CONCRETE; load a " +
            "structural foundation slab type with a concrete structural layer and re-export.");
    }

    /// <summary>
    /// TypeDimsCovered holds the Width, Length and Thickness keys already on the type. VerifyDims
    /// false bakes the type even when nothing was sized. OwnsType lets the material go onto the
    /// type, and DedicatedType triggers the Type Mark stamp.
    /// </summary>
    private readonly record struct FoundationTypeResolution(
        FamilySymbol Symbol,
        HashSet<string> TypeDimsCovered,
        bool VerifyDims,
        bool OwnsType,
        bool DedicatedType);

    private readonly record struct FoundationSlabTypeResolution(
        FloorType Type,
        bool OwnsType,
        bool DedicatedType);

    private sealed record ExistingFoundation(Element Newest, List<ElementId> StaleDuplicateIds);
}
