using System;
using System.Collections.Generic;
using System.Diagnostics;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Places wall INSULATION from bin-derived commands. Two kinds, one contract:
/// <list type="bullet">
/// <item><description>
/// <c>insulation_batt</c> - the bundled batt family.
/// </description></item>
/// <item><description>
/// <c>wall_layer</c> - the bundled layer families, restricted to an allowlist
/// and carrying a typed Material.
/// </description></item>
/// </list>
/// <para>
/// The command is validated before the transaction opens, so a dishonest
/// command dies with nothing written. Inside one Revit transaction (so the
/// placement is one undoable step) the family instance is created on the
/// command's line, its offset from level, Height, Depth, identity and material
/// parameters are written, and the placed bounding box and line are read back.
/// Any failure rolls the transaction back and rejects the command.
/// </para>
/// </summary>
internal static class InsulationBattPlacer
{
    internal const string PlacementKind = "insulation_batt";

    /// <summary>
    /// Decline for a family type that neither the document nor the bundle resolves.
    /// </summary>
    private static FamilyDeclinedException FamilyNotResolvable(
        LayerSpec spec, string familyType, FamilyNearMiss nearMiss) =>
        new(
            familyType,
            spec.Kind,
            FramingPlacer.Decline(
                nameof(BuiltInCategory.OST_GenericModel), familyType, nearMiss)
                + " Nothing is substituted for a " + spec.Noun + " type: CG chose it"
                + " from the fill material.",
            nearMiss);

    /// <summary>Pre-modal family verdict for the layer placement kinds.</summary>
    internal static FramingPlacer.PreModalVerdict? PreModalFamily(Document doc, ElementCommand cmd)
    {
        // Any other action gets no family verdict from this placer.
        if (cmd.Action != "place_insulation_batt") return null;

        var s = cmd.StartPoint is { } sp ? (sp.X, sp.Y, sp.Z) : ((double, double, double)?)null;
        var e = cmd.EndPoint is { } ep ? (ep.X, ep.Y, ep.Z) : ((double, double, double)?)null;
        // A bad request gets no verdict here. PlaceLayer runs the same RequestProblem check and
        // throws the full reason with nothing written.
        if (InsulationBattPlan.RequestProblem(s, e, cmd.LevelUniqueId,
                cmd.OffsetFromLevelFt, cmd.HeightFt, cmd.DepthFt, cmd.FamilyType,
                Batt.FamilyHint) is not null)
        {
            return null;
        }

        // A missing or moved level is also left to PlaceLayer to refuse with its own message. This
        // pre-check only judges the family.
        if (doc.GetElement(cmd.LevelUniqueId) is not Level level) return null;
        // The start Z and the offset are dereferenced here only after RequestProblem passed, which
        // this line relies on to have rejected a missing start or offset.
        if (InsulationBattPlan.LevelMoved(cmd.LevelUniqueId, s!.Value.Item3,
                cmd.OffsetFromLevelFt!.Value, level.Elevation) is not null)
        {
            return null;
        }

        var ft = cmd.FamilyType;
        // The type already exists in the document, so there is nothing to load and no decline.
        if (FamilyResolver.FindFamilySymbol(
                doc, ft, BuiltInCategory.OST_GenericModel, true, out var nearMiss) is not null)
        {
            return new FramingPlacer.PreModalVerdict(null, null, null);
        }

        // The type is not in the document but the bundle carries it. The verdict names the family
        // to load.
        if (FramingPlacer.BundledFamilyFor(ft) is { } bundled)
        {
            return new FramingPlacer.PreModalVerdict(bundled.FamilyName, null, null);
        }

        // Neither source has the type, so the decline travels in the verdict with the nearest miss
        // found.
        return new FramingPlacer.PreModalVerdict(
            null, FamilyNotResolvable(Batt, ft, nearMiss), null);
    }

    /// <summary>
    /// Place one batt from a bin-derived command: a straight line along the run,
    /// raised to <c>offsetFromLevelFt</c>, with the instance <c>Height</c> and
    /// <c>Depth</c> parameters set from the command, on the Revit level carrying
    /// the bin's level UniqueId, typed by the exact bundled family.
    /// One transaction; validated before it opens so a dishonest command dies
    /// with nothing written.
    /// </summary>
    public static FamilyInstance Place(Document doc, ElementCommand cmd) =>
        PlaceLayer(doc, cmd, Batt);

    /// <summary>
    /// Place one insulation layer from a bin-derived command under the contract
    /// of <see cref="Place"/>, plus the typed Material for a layer spec that
    /// takes one. Placement warnings found on the read-back are appended to
    /// <paramref name="warnings"/> when given.
    /// </summary>
    internal static FamilyInstance PlaceLayer(
        Document doc, ElementCommand cmd, LayerSpec spec, List<string>? warnings = null)
    {
        var mark = Profile.Mark();
        // Only the Batt instance itself profiles as "batt". Any other spec, including a
        // value-equal copy of Batt, profiles as "wall_layer", because records compare by value
        // under ==.
        var label = ReferenceEquals(spec, Batt) ? "batt" : "wall_layer";

        // ---------------------------------------------------------- validate
        var s = cmd.StartPoint is { } sp ? (sp.X, sp.Y, sp.Z) : ((double, double, double)?)null;
        var e = cmd.EndPoint is { } ep ? (ep.X, ep.Y, ep.Z) : ((double, double, double)?)null;
        var problem = InsulationBattPlan.RequestProblem(
            s, e, cmd.LevelUniqueId, cmd.OffsetFromLevelFt, cmd.HeightFt, cmd.DepthFt,
            cmd.FamilyType, spec.FamilyHint);
        // A spec with an allowlist only accepts the families it names.
        if (problem is null && spec.AllowedFamilies is { } allowed)
        {
            // This runs only once the base request passed, so the first problem found is the one
            // reported.
            problem = InsulationBattPlan.LayerFamilyProblem(
                cmd.FamilyType, allowed, BundledFamilies.InsulationBatt.FamilyName,
                "place_insulation_batt");
        }
        // A null MaterialName keeps the family default. Only an empty or whitespace name is
        // refused. Specs that take no material ignore the field entirely.
        if (problem is null && spec.TakesMaterial
            && cmd.MaterialName is not null && string.IsNullOrWhiteSpace(cmd.MaterialName))
        {
            problem = "takes 'materialName' only as a non-blank material name "
                + "(omit it for the family default)";
        }
        if (problem is not null)
        {
            // This is thrown before any transaction exists, so a rejected command writes nothing.
            throw new ArgumentException(spec.Verb + " " + problem + ".");
        }

        // These dereferences hold because a null problem means RequestProblem accepted both points
        // and the offset.
        var (sx, sy, sz) = s!.Value;
        var (ex, ey, ez) = e!.Value;
        var offset = cmd.OffsetFromLevelFt!.Value;
        Profile.Since(label + ".parse", mark);

        // ---------------------------------------------------------- resolve
        mark = Profile.Mark();
        // The level is matched by UniqueId, never by name. LevelName only feeds the message, and
        // "?" stands in when it is null.
        var level = doc.GetElement(cmd.LevelUniqueId) as Level
            ?? throw new InvalidOperationException(
                spec.Verb + ": no level has UniqueId '" + cmd.LevelUniqueId
                + "' in this document (the plan named it '"
                + (cmd.LevelName ?? "?") + "'). Re-plan from a fresh read.");

        // The plan positioned the line off this level's elevation; a level moved
        // since the plan is refused before anything is written.
        if (InsulationBattPlan.LevelMoved(
                cmd.LevelUniqueId, sz, offset, level.Elevation) is { } moved)
        {
            // The elevation the plan assumed is start Z minus offset. For example, start Z 10.5
            // with offset 0.5 plans against 10.0 ft. If the level now sits at 10.25 ft, the
            // command is refused here.
            throw new BatchElementException(
                "level_moved",
                spec.Verb + ": level '" + level.Name + "' is at "
                + level.Elevation.ToString("0.######")
                + " ft, but the plan placed this " + spec.Noun + " against "
                + (sz - offset).ToString("0.######")
                + " ft. Nothing was written; re-plan from a fresh read.",
                moved);
        }

        Profile.Since(label + ".level", mark);
        mark = Profile.Mark();

        var ft = cmd.FamilyType;
        FamilySymbol? symbol = FamilyResolver.FindFamilySymbol(
            doc, ft, BuiltInCategory.OST_GenericModel, true, out var resolveNearMiss);
        // The document is searched first. Only on a miss is the bundle loaded and the search
        // retried, and the near miss is updated by ref so the decline reports the latest one.
        symbol ??= FramingPlacer.EnsureFromBundleAndRetry(
            doc, ft, BuiltInCategory.OST_GenericModel, ref resolveNearMiss);
        if (symbol is null)
        {
            throw FamilyNotResolvable(spec, ft, resolveNearMiss);
        }

        ElementId? materialId = null;
        if (spec.TakesMaterial && cmd.MaterialName is { } materialName)
        {
            var resolved = DirectShapeService.ResolveMaterials(
                doc, new[] { materialName });
            // A name that does not resolve fails before the transaction opens, so nothing is
            // written.
            if (!resolved.TryGetValue(materialName, out var material))
            {
                throw new BatchElementException(
                    "material_not_found",
                    WallLayerOutlinePlan.MaterialNotFoundMessage(materialName),
                    WallLayerOutlinePlan.MaterialNotFoundDetail(materialName));
            }

            materialId = material.Item1;
        }

        Profile.Since(label + ".resolve", mark);
        mark = Profile.Mark();

        // ---------------------------------------------------------- write
        Line line = null!;
        FamilyInstance instance = null!;
        using var txn = BatchTx.Member(new Transaction(doc, "Dralelor: " + spec.TransactionName));

        // Failures are captured by the preprocessor so a rolled-back commit can list them.
        // SetClearAfterRollback drops them once the transaction is rolled back.
        var fail = new BatchFailureHandler(null, false);
        var opts = txn.GetFailureHandlingOptions();
        opts.SetFailuresPreprocessor(fail);
        opts.SetClearAfterRollback(true);
        txn.SetFailureHandlingOptions(opts);

        txn.Start();
        Profile.Since(label + ".tx_start", mark);
        mark = Profile.Mark();

        try
        {
            // A symbol must be active before an instance of it can be placed. Activating it
            // changes the document, so it happens inside the transaction.
            if (!symbol.IsActive) symbol.Activate();
            Profile.Since(label + ".activate", mark);
            mark = Profile.Mark();

            // The instance follows the line at the line's own Z. The offset written next is what
            // raises it to the plan's height.
            line = Line.CreateBound(new XYZ(sx, sy, sz), new XYZ(ex, ey, ez));
            instance = doc.Create.NewFamilyInstance(
                line, symbol, level, StructuralType.NonStructural);
            Profile.Since(label + ".create", mark);
            mark = Profile.Mark();

            // Raise the instance to the plan's offset from its level.
            var offsetParam = instance.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM);
            // Every check failure from here on throws BatchElementException, which the catch below
            // turns into a rollback.
            if (offsetParam is null || offsetParam.IsReadOnly || !offsetParam.Set(offset))
            {
                throw new BatchElementException(
                    "placement_not_verified",
                    $"{spec.Verb}: '{symbol.FamilyName} : {symbol.Name}' does not expose a writable "
                    + $"offset from its level, so the {spec.Noun} cannot be raised to its line. Nothing was placed.",
                    InsulationBattPlan.NotWritable(sz, level.Id.Value, level.Elevation));
            }

            var height = cmd.HeightFt!.Value;
            var depth = cmd.DepthFt!.Value;
            SetLength(instance, symbol, spec, HeightParam, height);
            // Plan-normal depth.
            SetLength(instance, symbol, spec, DepthParam, depth);

            // A null identity value is written as an empty string, so each identity parameter is
            // always set.
            SetText(instance, symbol, spec, FillIdParam, cmd.FillId);
            SetText(instance, symbol, spec, GenerationIdParam, cmd.GenerationId);
            SetText(instance, symbol, spec, LabelParam, cmd.Label);
            if (materialId is not null)
            {
                SetMaterial(instance, symbol, spec, materialId);
            }

            Profile.Since(label + ".params", mark);
            mark = Profile.Mark();
            SharedParameterHelper.WriteOriginAndSyncId(instance, cmd.BimElementId);
            SharedParameterHelper.WriteOwnerRef(instance, cmd.OwnerRef);
            Profile.Since(label + ".stamp", mark);

            // Inside a deferring batch the read-back runs later as a deferred
            // check; everywhere else the immediate readback stays.
            BoundingBoxXYZ? box = null;
            // On the deferred path box stays null, so FinishAfterVerification is skipped below and
            // DeferredCheck does both later. The current warning count marks where this element's
            // warnings begin.
            if (BatchTx.Deferring("batt_verify_defer") is { } deferred)
            {
                deferred.Defer(instance.Id.Value, warnings?.Count ?? 0, DeferredCheck);
                mark = Profile.Mark();
            }
            else
            {
                // Without regeneration, the bounding box and location would not yet reflect the
                // offset and size just written.
                using (Regen.Time(nameof(InsulationBattPlacer)))
                {
                    doc.Regenerate();
                }
                mark = Profile.Mark();
                box = VerifyAndReport(warnings);
            }

            Profile.Since(label + ".readback", mark);
            var preprocessTicks = Profile.TicksOf("failures.preprocess");
            mark = Profile.Mark();
            var status = txn.Commit();
            if (mark != 0) Profile.Commit(label, mark, BatchTiming.Now(), preprocessTicks);
            // Commit can return rolled back when Revit or the preprocessor refuses the change.
            // Captured errors are preferred over the bare status, and the noun is capitalised, so
            // "batt" becomes "Batt".
            if (status != TransactionStatus.Committed)
                throw new TransactionRolledBackException(
                    char.ToUpperInvariant(spec.Noun[0]) + spec.Noun[1..]
                    + " placement rolled back by Revit for '"
                    + (cmd.BimElementId ?? spec.Noun) + "': "
                    + (fail.CapturedErrors.Count > 0
                        ? string.Join("; ", fail.CapturedErrors)
                        : "transaction status " + status),
                    status, cmd.BimElementId);

            if (box is not null) FinishAfterVerification(box);

            return instance;
        }
        catch (BatchElementException)
        {
            // The rollback runs only while the transaction is still open. The rethrow keeps the
            // original error code.
            if (txn.GetStatus() == TransactionStatus.Started) txn.RollBack();
            throw;
        }

        // ---------------------------------------------------------- helpers

        // Reads the placed box back: its bottom must sit at the plan's line and
        // its plan centre on the line, within 1/256 ft. The placed line is then
        // compared with the sent one; a moved line is reported as a warning.
        BoundingBoxXYZ VerifyAndReport(List<string>? into)
        {
            // A null box means the element has no geometry, so the elevation cannot be checked.
            var box = instance.get_BoundingBox(null) ?? throw new BatchElementException(
                "placement_not_verified",
                spec.Verb + ": the placed " + spec.Noun + " has no geometry to read back,"
                + " so its elevation cannot be verified. Nothing was placed.",
                InsulationBattPlan.NotWritable(sz, level.Id.Value, level.Elevation));

            // The tolerance is 1/256 ft, about 0.047 in, covering both the bottom Z and the
            // plan-centre offset.
            var miss = InsulationBattPlan.Readback(
                (sx, sy, sz), (ex, ey, ez),
                (box.Min.X, box.Min.Y, box.Min.Z), (box.Max.X, box.Max.Y, box.Max.Z),
                level.Id.Value, level.Elevation);
            if (miss is not null)
            {
                throw new BatchElementException(
                    "placement_not_verified",
                    $"{spec.Verb}: the placed {spec.Noun}'s bottom is at {box.Min.Z:0.######} ft"
                    + $" for a line at {sz:0.######} ft (or its plan centre is off the line),"
                    + " beyond 1/256 ft. Nothing was placed.",
                    miss);
            }

            // The line comparison runs only for a line-based location. Otherwise the check ends
            // after the box.
            if (instance.Location is LocationCurve { Curve: { } placed })
            {
                var placedStart = placed.GetEndPoint(0);
                var placedEnd = placed.GetEndPoint(1);
                // Box extents are weighted by the line's direction. For example, a line running 4
                // ft along X with a box of 4 ft by 0.3 ft gives 4·4/4 + 0.3·0/4 = 4 ft, or 48 in.
                // Max guards a zero-length line against division by zero.
                var alongLine =
                    (box.Max.X - box.Min.X) * Math.Abs(ex - sx) / Math.Max(line.Length, 1e-9)
                    + (box.Max.Y - box.Min.Y) * Math.Abs(ey - sy) / Math.Max(line.Length, 1e-9);
                Trace.TraceInformation(
                    $"[InsulationBattPlacer] {spec.Verb} line ElementId={instance.Id}: "
                    + $"sent length={line.Length * 12.0:0.####} in, "
                    + $"placed length={placed.Length * 12.0:0.####} in, "
                    + $"bbox plan extent along line={alongLine * 12.0:0.####} in "
                    + "(exact only when axis-aligned), "
                    + $"start moved={new XYZ(sx, sy, sz).DistanceTo(placedStart) * 12.0:0.####} in, "
                    + $"end moved={new XYZ(ex, ey, ez).DistanceTo(placedEnd) * 12.0:0.####} in; "
                    + $"sent start=({sx:0.#####}, {sy:0.#####}, {sz:0.#####}) end=({ex:0.#####}, {ey:0.#####}, {ez:0.#####}) ft, "
                    + $"placed start=({placedStart.X:0.#####}, {placedStart.Y:0.#####}, {placedStart.Z:0.#####}) "
                    + $"end=({placedEnd.X:0.#####}, {placedEnd.Y:0.#####}, {placedEnd.Z:0.#####}) ft");

                // A moved line only warns and never rolls back. With no list given, the warning is
                // dropped.
                var kept = InsulationBattPlan.LineKeptWarning(
                    (sx, sy, sz), (ex, ey, ez),
                    (placedStart.X, placedStart.Y, placedStart.Z),
                    (placedEnd.X, placedEnd.Y, placedEnd.Z));
                if (kept is not null)
                {
                    into?.Add(kept);
                }
            }

            return box;
        }

        void FinishAfterVerification(BoundingBoxXYZ placedBox)
        {
            Trace.TraceInformation(
                $"[InsulationBattPlacer] {spec.Verb} placed ElementId={instance.Id}, "
                + $"type='{symbol.FamilyName} : {symbol.Name}', "
                + $"level='{level.Name}', offset={offset:0.######} ft, "
                + $"box min z={placedBox.Min.Z:0.######} ft");
        }

        BatchTxPlan.CheckOutcome DeferredCheck()
        {
            // The deferred check returns its warnings through the outcome instead of appending
            // them to the caller's list. It collects them only when the caller asked for warnings.
            var deferredWarnings = warnings is null ? null : new List<string>();
            FinishAfterVerification(VerifyAndReport(deferredWarnings));
            return BatchTxPlan.CheckOutcome.Done(deferredWarnings);
        }
    }

    /// <summary>Set a writable double instance parameter; throw with the family and contract context if absent.</summary>
    static void SetLength(
        FamilyInstance instance, FamilySymbol symbol, LayerSpec spec,
        string name, double feet)
    {
        // Height and Depth are found by name, unlike the identity and material parameters, which
        // are found by GUID. The first parameter carrying that name wins.
        var p = instance.LookupParameter(name);
        if (p is null || p.IsReadOnly || p.StorageType != StorageType.Double
            || !p.Set(feet))
        {
            throw MissingParameter(symbol, spec, name, "an instance Length");
        }
    }

    /// <summary>Set a writable text shared instance parameter; throw with full context if absent.</summary>
    static void SetText(
        FamilyInstance instance, FamilySymbol symbol, LayerSpec spec,
        (string Name, Guid Id) shared, string value)
    {
        // Only a writable text parameter under this GUID is accepted. A same-named parameter with
        // another GUID does not count.
        var p = instance.get_Parameter(shared.Id);
        if (p is null || p.IsReadOnly || p.StorageType != StorageType.String)
        {
            throw MissingParameter(symbol, spec, shared.Name,
                $"the shared instance Text {shared.Id}");
        }

        p.Set(value ?? "");
    }

    /// <summary>
    /// Set the typed shared Material parameter and read it back: a parameter
    /// that will not accept or keep the Material is a finding, not a corruption
    /// to cascade later.
    /// </summary>
    static void SetMaterial(
        FamilyInstance instance, FamilySymbol symbol, LayerSpec spec,
        ElementId materialId)
    {
        var p = instance.get_Parameter(LayerMaterialParam.Id)
            ?? throw MissingParameter(symbol, spec, LayerMaterialParam.Name,
                $"the shared instance Material {LayerMaterialParam.Id}");
        if (p.IsReadOnly || p.StorageType != StorageType.ElementId)
        {
            throw MissingParameter(symbol, spec, LayerMaterialParam.Name,
                $"the shared instance Material {LayerMaterialParam.Id}");
        }

        // The value is read back after Set, so a parameter that accepts the write but keeps
        // another value still fails placement.
        if (!p.Set(materialId)
            || instance.get_Parameter(LayerMaterialParam.Id)?.AsElementId() != materialId)
        {
            throw MissingParameter(symbol, spec, LayerMaterialParam.Name,
                $"the shared instance Material {LayerMaterialParam.Id}, "
                + "which did not keep the value");
        }
    }

    static BatchElementException MissingParameter(
        FamilySymbol symbol, LayerSpec spec, string name, string what) =>
        new(
            "parameter_not_found",
            $"{spec.Verb}: '{symbol.FamilyName} : {symbol.Name}' has no writable '{name}' ({what}). "
            + $"The loaded family does not meet the {spec.Noun} contract. Nothing was placed.");


    /// <summary>
    /// Batt has no allowlist and takes no material. Any generic-model type that resolves is
    /// accepted, and MaterialName is ignored.
    /// </summary>
    internal static readonly LayerSpec Batt = new(
        Verb: "place_insulation_batt",
        Noun: "batt",
        TransactionName: "Place Insulation Batt",
        Kind: PlacementKind,
        FamilyHint: "DRALELOR_Insulation-Batt : <type>",
        AllowedFamilies: null);

    /// <summary>
    /// The wall-LAYER contract: the allowlisted bundled layer families plus a
    /// typed material. <c>TakesMaterial</c> is what gives this placer its typed
    /// Material write.
    /// </summary>
    internal static readonly LayerSpec WallLayer = new(
        Verb: "place_wall_layer",
        Noun: "layer",
        TransactionName: "Place Wall Layer",
        Kind: "wall_layer",
        FamilyHint: "<bundled layer family> : <type>",
        AllowedFamilies: FramingIdentityFacts.WallLayerFamilies,
        TakesMaterial: true);

    /// <summary>Family parameter the instance Height writes.</summary>
    internal const string HeightParam = "Height";

    /// <summary>
    /// Family parameter the instance Depth (plan-normal) writes: the element's
    /// length crosswise to the placement line.
    /// </summary>
    internal const string DepthParam = "Depth";

    /// <summary>
    /// The typed shared Material parameter a wall layer carries.
    /// </summary>
    internal static readonly (string Name, Guid Id) LayerMaterialParam =
        ("DRALELOR Layer Material", new Guid("af4e3cde-f0e4-4cb0-8720-7c7dd29c26f6"));

    /// <summary>Element-identity shared parameters.</summary>
    internal static readonly (string Name, Guid Id) FillIdParam =
        ("DRALELOR Fill ID", new Guid("a7daa0bb-6983-41f4-a24e-9503405a6541"));
    internal static readonly (string Name, Guid Id) GenerationIdParam =
        ("DRALELOR Generation ID", new Guid("46ff6a05-27ad-4006-8378-30ae155f211c"));
    internal static readonly (string Name, Guid Id) LabelParam =
        ("DRALELOR Label", new Guid("052340cc-2bd9-474e-84d8-93d2a3d98b94"));

    /// <summary>
    /// One insulation-family insertion contract.
    /// <para>
    /// When <see cref="AllowedFamilies"/> is non-null, the family type must be
    /// one of them, checked before a placement transaction opens
    /// (<c>InsulationBattPlan.LayerFamilyProblem</c>).
    /// </para>
    /// </summary>
    internal sealed record LayerSpec(
        string Verb,
        string Noun,
        string TransactionName,
        string Kind,
        string FamilyHint,
        IReadOnlyList<string>? AllowedFamilies,
        bool TakesMaterial = false);
}
