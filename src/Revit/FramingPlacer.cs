using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.Revit;

public static class FramingPlacer
{
    /// <summary>
    /// This also stands in for the element id in messages when a command carries no BimElementId.
    /// </summary>
    internal const string PlacementKind = "framing";
    // The warning code for a cross-section rotation that could not be completed,
    // re-measured, or verified.
    internal const string RotationNotAppliedCode = "rotation_not_applied";

    // How far the post-rotation angle is allowed to sit off the wall before the
    // rotation is reported as failed.
    private const double ConfirmToleranceDeg = 0.5;

    public static FamilyInstance Place(Document doc, ElementCommand cmd,
        out List<string>? warnings, out EngineeredHeaderTypeResult? engineered)
    {
        if (cmd.StartPoint is null || cmd.EndPoint is null)
            throw new ArgumentException("place_framing command missing startPoint or endPoint");

        return Place(doc, cmd,
            new XYZ(cmd.StartPoint.X, cmd.StartPoint.Y, cmd.StartPoint.Z),
            new XYZ(cmd.EndPoint.X, cmd.EndPoint.Y, cmd.EndPoint.Z),
            cmd.WallDirection, out warnings, out engineered);
    }

    public static FamilyInstance Place(Document doc, ElementCommand cmd,
        XYZ startPt, XYZ endPt, Point3D? orientation,
        out List<string>? warnings, out EngineeredHeaderTypeResult? engineered,
        Level? hostLevel = null)
    {
        // Both outs start as null, so every exception path leaves them unset.
        warnings = null;
        engineered = null;

        var resolveStart = Profile.Mark();
        var isVertical = IsVertical(startPt, endPt);
        var geometry = GeometryDecline(cmd, startPt, endPt, orientation, isVertical);

        if (geometry is not null) throw geometry;

        var category = isVertical
            ? BuiltInCategory.OST_StructuralColumns
            : BuiltInCategory.OST_StructuralFraming;

        string? familyType = cmd.FamilyType;

        if (string.IsNullOrWhiteSpace(familyType))
            throw NoFamilyDecline(familyType);

        EngineeredHeaderSpec? engineeredHeader = EngineeredSpec(cmd);

        EngineeredHeaderTypes.Step? engineeredStep = null;
        FamilySymbol? prototype;
        FamilyNearMiss? nearMiss = null;

        if (engineeredHeader is not null)
        {
            engineeredStep = ResolveEngineered(doc, familyType!, category, engineeredHeader);

            prototype = engineeredStep switch
            {
                EngineeredHeaderTypes.Step.Reuse reuse => reuse.Type,
                EngineeredHeaderTypes.Step.Duplicate duplicate => duplicate.Seed,
                // Unreachable: ResolveEngineered throws on a step it cannot place from.
                _ => null,
            };
        }
        else
        {
            prototype = FamilyResolver.FindFamilySymbol(doc, familyType!, category, strict: true, out nearMiss)
                // A named family THIS build ships gets loaded from the bundle at the
                // moment it is asked for, and the same request is retried once.
                ?? EnsureFromBundleAndRetry(doc, familyType!, category, ref nearMiss);
        }

        if (prototype is null) throw NotResolvableDecline(category, familyType!, nearMiss);
        Profile.Since("framing.resolve", resolveStart);

        resolveStart = Profile.Mark();
        // A host level wins. Otherwise the named level is used, defaulting to "Level 1", and a
        // document with none is refused.
        Level level = hostLevel
            ?? FamilyResolver.FindLevel(doc, cmd.LevelName ?? "Level 1")
            ?? throw new InvalidOperationException("No levels found in document");
        Profile.Since("framing.level", resolveStart);

        resolveStart = Profile.Mark();

        using (var tx = BatchTx.Member(new Transaction(doc, "Dralelor: Place Framing")))
        {
            var opts = tx.GetFailureHandlingOptions();
            var handler = new BatchFailureHandler();   // compatible categories only

            opts.SetFailuresPreprocessor(handler);
            // Cleared failures after a rollback keep a refused placement from leaving failure
            // messages behind for the next transaction.
            opts.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(opts);

            tx.Start();
            Profile.Since("framing.tx_start", resolveStart);
            resolveStart = Profile.Mark();

            FamilyInstance instance;
            bool createdType = false;

            if (engineeredStep is EngineeredHeaderTypes.Step.Duplicate toCreate)
            {
                // EngineeredSpec already refused any name that does not split, so the value is
                // present here.
                var parts = EngineeredHeaderTypes.Split(familyType)!.Value;
                string typeName = parts.TypeName;

                // The duplicate takes the type half of familyType as its name.
                prototype = EngineeredHeaderTypes.Duplicate(toCreate.Seed, typeName, engineeredHeader!)!;
                createdType = true;
                // The duplicate is regenerated before its values are read, so the drift check
                // compares the spec with what the type actually holds.
                using (Regen.Time("FramingPlacer.engineered_type"))
                    doc.Regenerate();
                EngineeredHeaderTypeValues created = EngineeredHeaderTypes.ReadValues(prototype);
                IReadOnlyList<string> drifted = EngineeredHeaderRules.Drift(engineeredHeader!, created);

                if (drifted.Count > 0)
                {
                    // The id is read before RollBack, because the rollback removes the type this
                    // attempt created.
                    long typeId = prototype.Id.Value;

                    // The type this attempt created is rolled back with the placement: a
                    // refused command must leave the document as it found it.
                    tx.RollBack();
                    throw DriftFailure(familyType!, typeName, typeId, created: true, engineeredHeader!, created, drifted);
                }
            }
            Profile.Since("framing.engineered_type", resolveStart);
            resolveStart = Profile.Mark();

            // A symbol must be active before an instance can be created from it.
            if (!prototype.IsActive)
                prototype.Activate();
            Profile.Since("framing.activate", resolveStart);

            if (isVertical)
            {
                // The base and top are ordered by Z, so endpoints sent in either order give the
                // same column.
                XYZ lower = startPt.Z <= endPt.Z ? startPt : endPt;
                XYZ upper = startPt.Z <= endPt.Z ? endPt : startPt;

                resolveStart = Profile.Mark();
                instance = doc.Create.NewFamilyInstance(
                    lower,
                    prototype,
                    level,
                    StructuralType.Column);
                Profile.Since("framing.create_column", resolveStart);
                resolveStart = Profile.Mark();

                // Both offsets are measured from the one level's elevation. For example, a level
                // at 10 ft with endpoints at Z 10 and 18 gives a base offset of 0 and a top offset
                // of 8.
                instance.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)
                    ?.Set(lower.Z - level.Elevation);
                instance.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)
                    ?.Set(level.Id);
                instance.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)
                    ?.Set(level.Id);
                instance.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)
                    ?.Set(upper.Z - level.Elevation);

                if (orientation is not null)
                {
                    string? orientationWarning =
                        SetColumnOrientation(doc, instance, orientation, lower,
                            startPt, endPt, warnings?.Count ?? 0);
                    if (orientationWarning is not null)
                    {
                        Trace.TraceWarning("[FramingPlacer] " + orientationWarning);
                        (warnings ??= new List<string>()).Add(orientationWarning);
                    }
                }
                Profile.Since("framing.column_params", resolveStart);
            }
            else
            {
                resolveStart = Profile.Mark();
                var line = Line.CreateBound(startPt, endPt);

                instance = doc.Create.NewFamilyInstance(
                    line,
                    prototype,
                    level,
                    StructuralType.Beam);
                Profile.Since("framing.create_beam", resolveStart);
                resolveStart = Profile.Mark();

                // The elevation is captured once, so every rewrite of the end offsets, including
                // deferred ones, measures from the same level.
                double levelElevation = level.Elevation;
                EnsureReferenceLevel(instance, level);
                BeamWorkPlane();
                FamilyInstance beam = instance;

                // Inside a deferring batch, the regenerate-and-recheck is handed to the batch
                // instead of regenerating per beam.
                BatchTx? deferring = BatchTx.Deferring("beam_level_defer");
                if (deferring is not null)
                {
                    // The beam's id and the current warning count are handed to the batch with the
                    // recheck.
                    deferring.Defer(beam.Id.Value, warnings?.Count ?? 0, CheckBeamReferenceLevel);
                }
                else
                {
                    using (Regen.Time("FramingPlacer.beam_level"))
                        doc.Regenerate();
                    // Regeneration can leave the beam on a different reference level than the one
                    // set before it. The level is checked again, and if it had to be reset, the
                    // end offsets are rewritten and the model regenerated once more.
                    if (EnsureReferenceLevel(instance, level))
                    {
                        Profile.Count("framing.beam_level_reset", 1);
                        BeamWorkPlane();
                        using (Regen.Time("FramingPlacer.beam_level"))
                            doc.Regenerate();
                    }
                    // Any mismatch that survives the second regeneration is reported as a warning,
                    // not an error. The beam stays placed.
                    string? beamLevelWarning = BeamLevelStillWrongWarning();
                    if (beamLevelWarning is not null) (warnings ??= new List<string>()).Add(beamLevelWarning);
                }
                Profile.Since("framing.beam_level", resolveStart);
                resolveStart = Profile.Mark();

                // The rotation is chosen from the member's role. Zero leaves the family's own
                // section orientation untouched.
                double csrRotation = GetCrossSectionRotation(cmd.ElementType, cmd.HeaderConfiguration);
                if (csrRotation != 0)
                {
                    Parameter rotationParam =
                        instance.get_Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE);
                    // The parameter is stored in radians. For example, 90 deg becomes π/2 and 270
                    // deg becomes 3π/2.
                    rotationParam?.Set(csrRotation * Math.PI / 180.0);
                }

                SetBeamJustificationCenter(instance);
                Profile.Since("framing.beam_section", resolveStart);

                resolveStart = Profile.Mark();
                DisallowFramingEndJoins(instance);
                Profile.Since("framing.disallow_joins", resolveStart);

                // The start and end offsets from the reference level, written from the
                // commanded endpoints.
                void BeamWorkPlane()
                {
                    // Each end's offset is its commanded Z minus the level's elevation, as
                    // BeamLevelPlan computes it.
                    instance.get_Parameter(BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION)
                        ?.Set(BeamLevelPlan.Offset(startPt.Z, levelElevation));
                    instance.get_Parameter(BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION)
                        ?.Set(BeamLevelPlan.Offset(endPt.Z, levelElevation));
                }

                BatchTxPlan.CheckOutcome CheckBeamReferenceLevel()
                {
                    if (!EnsureReferenceLevel(beam, level))
                        return BatchTxPlan.CheckOutcome.Done(BeamLevelStillWrongWarning());

                    Profile.Count("framing.beam_level_reset", 1);
                    BeamWorkPlane();

                    // After a reset, the final judgement waits for one more pass, so it reads the
                    // level after the rewritten offsets have regenerated.
                    return BatchTxPlan.CheckOutcome.After(() => BatchTxPlan.CheckOutcome.Done(BeamLevelStillWrongWarning()));
                }

                string? BeamLevelStillWrongWarning()
                {
                    // A mismatch only counts when BeamLevelPlan would still ask for a reset. Null
                    // here means the level is as commanded.
                    if (BeamLevelPlan.Decide(ReferenceLevelId(beam), level.Id.Value) != BeamLevelPlan.Step.Reset) return null;

                    // With no reference level the id is -1, so no level is found and the warning
                    // carries a null current name.
                    Level? target = doc.GetElement(new ElementId(ReferenceLevelId(beam) ?? -1L)) as Level;
                    string warning = BeamLevelPlan.StillWrongWarning(
                        cmd.BimElementId ?? PlacementKind, target?.Name, level.Name);

                    Trace.TraceWarning($"[FramingPlacer] {warning}");
                    return warning;
                }
            }

            resolveStart = Profile.Mark();
            SharedParameterHelper.WriteOriginAndSyncId(instance, cmd.BimElementId);
            SharedParameterHelper.WriteOwnerRef(instance, cmd.OwnerRef);
            Profile.Since("framing.stamp", resolveStart);

            resolveStart = Profile.Mark();

            // The placed instance must carry the engineered type it was created from; a
            // different type is refused with the values it actually holds.
            if (engineeredHeader is not null && instance.GetTypeId() != prototype.Id)
            {
                var parts = EngineeredHeaderTypes.Split(familyType)!.Value;
                string typeName = parts.TypeName;
                long typeId = instance.GetTypeId().Value;
                FamilySymbol? stamped = doc.GetElement(instance.GetTypeId()) as FamilySymbol;
                // A type that cannot be read as a FamilySymbol is judged with all-null values, so
                // every declared value shows up as drifted.
                EngineeredHeaderTypeValues read = stamped is null
                    ? new EngineeredHeaderTypeValues(null, null, null, null, null)
                    : EngineeredHeaderTypes.ReadValues(stamped);
                IReadOnlyList<string> drifted = EngineeredHeaderRules.Drift(engineeredHeader, read);
                tx.RollBack();
                throw DriftFailure(familyType!, typeName, typeId, created: false, engineeredHeader, read,
                    EngineeredHeaderRules.WithTypeId(drifted));
            }
            // The engineered result is read inside the transaction. It is handed to the out
            // parameter only after a successful commit, so a rolled-back placement leaves it null.
            EngineeredHeaderTypeResult? stated = engineeredHeader is null
                ? null
                : EngineeredHeaderTypes.Result((FamilySymbol)doc.GetElement(instance.GetTypeId()), createdType);

            Profile.Since("framing.type_check", resolveStart);
            // Failure preprocessing runs inside Commit, so its tick count is sampled first. This
            // lets Profile.Commit separate that time from the commit itself.
            long failureTicksBefore = Profile.TicksOf("failures.preprocess");
            long commitStart = BatchTiming.Now();
            var status = tx.Commit();
            long commitEnd = BatchTiming.Now();
            // The commit time is recorded for both outcomes; the status is passed along as a flag.
            CommitClock.Record(commitStart, commitEnd, status == TransactionStatus.Committed);
            Profile.Commit(PlacementKind, commitStart, commitEnd, failureTicksBefore);
            double commitMs = BatchTiming.MsBetween(commitStart, commitEnd);

            if (status != TransactionStatus.Committed)
            {
                // The preprocessor's captured errors explain a rollback better than the bare
                // status. The status is the fallback only when nothing was captured.
                string detail = handler.CapturedErrors.Count > 0
                    ? string.Join("; ", handler.CapturedErrors)
                    : $"transaction status {status}";

                Trace.TraceWarning($"[FramingPlacer] commit rolled back after commit_ms={commitMs:F1}");
                throw new TransactionRolledBackException(
                    $"Framing placement rolled back by Revit for '{cmd.BimElementId ?? PlacementKind}': {detail}",
                    status, cmd.BimElementId);
            }

            Trace.TraceInformation(
                $"[FramingPlacer] Placed {cmd.ElementType ?? (isVertical ? "column" : "beam")}: " +
                $"ElementId={instance.Id}, " +
                $"family='{prototype.FamilyName} : {prototype.Name}', " +
                $"length={startPt.DistanceTo(endPt):F2}ft, " +
                $"commit_ms={commitMs:F1}");

            engineered = stated;

            if (Profile.ShouldSampleJoins()) JoinSample.Record(doc, instance, isVertical);

            return instance;
        }
    }

    // -- header resolution ---------------------------------------------------------

    /// <summary>
    /// The engineered-header spec a command announces, or null when it announces none.
    /// A malformed announcement is refused with an <see cref="ArgumentException"/>.
    /// </summary>
    private static EngineeredHeaderSpec? EngineeredSpec(ElementCommand cmd)
    {
        EngineeredHeaderWire? wire = cmd.EngineeredHeader;
        if (wire is null) return null;

        EngineeredHeaderSpec? spec = wire.ToSpec();

        // A wire without its physical identity is unusable; the finding is named by what
        // is missing.
        if (spec is null)
            throw new ArgumentException(
                $"engineeredHeader for '{cmd.BimElementId ?? PlacementKind}' is missing " +
                string.Join(", ", wire.MissingKeys()));

        string? invalid = EngineeredHeaderRules.Invalid(spec);
        if (invalid is not null)
            throw new ArgumentException(
                $"engineeredHeader for '{cmd.BimElementId ?? PlacementKind}': {invalid}");

        if (EngineeredHeaderTypes.Split(cmd.FamilyType) is null)
            throw new ArgumentException(
                $"engineeredHeader for '{cmd.BimElementId ?? PlacementKind}' needs familyType as \"Family : Type\", " +
                $"the type name CG built; got '{cmd.FamilyType}'");

        return spec;
    }

    /// The engineered resolution funnel: plan against the document, load the bundled
    /// family once when it is not loaded and plan again, else the member Declines.
    private static EngineeredHeaderTypes.Step ResolveEngineered(Document doc, string familyType,
        BuiltInCategory category, EngineeredHeaderSpec spec)
    {
        EngineeredHeaderTypes.Step step = EngineeredHeaderTypes.Plan(doc, familyType, spec, category);

        // The bundle is tried once and the plan redone once. A family still unloaded after that
        // takes the same Decline as the standard path.
        if (step is EngineeredHeaderTypes.Step.FamilyNotLoaded)
        {
            var bundled = BundledFamilyFor(familyType);
            if (bundled is not null && FamilyEnsurer.EnsureLoaded(doc, bundled.Value) is not null)
                step = EngineeredHeaderTypes.Plan(doc, familyType, spec, category);

            // Still not loadable: the same Decline shape the standard path raises.
            if (step is EngineeredHeaderTypes.Step.FamilyNotLoaded)
                throw NotResolvableDecline(category, familyType, nearMiss: null);
        }

        // A plan may come back Drifted or SeedMissing without throwing; those are turned into
        // refusals here, before any transaction starts.
        if (EngineeredFailure(familyType, spec, step) is { } refusal)
            throw refusal;

        return step;
    }

    /// The refusal a drifted or seedless engineered plan earns, or null when there
    /// is nothing to refuse.
    private static BatchElementException? EngineeredFailure(
        string familyType, EngineeredHeaderSpec spec, EngineeredHeaderTypes.Step step) =>
        step switch
        {
            EngineeredHeaderTypes.Step.Drifted drifted => DriftFailure(
                familyType, EngineeredHeaderTypes.Split(familyType)!.Value.TypeName, drifted.Type.Id.Value,
                created: false, spec, drifted.Read, drifted.Keys),

            EngineeredHeaderTypes.Step.SeedMissing seedless => new BatchElementException(
                    "engineered_seed_missing",
                    EngineeredHeaderRules.SeedMissingMessage(spec.Product, EngineeredHeaderTypes.Split(familyType)!.Value.TypeName),
                    EngineeredHeaderRules.SeedMissingDetail(seedless.Family, spec.Product, seedless.SeedType))
                { FamilyRequested = familyType, FamilyRequestedIsLoaded = true },

            _ => null,
        };

    /// One refusal for the drift decision however it was reached: a type whose measured
    /// parameters are not the declared geometry.
    private static BatchElementException DriftFailure(string familyType, string typeName, long typeId,
        bool created, EngineeredHeaderSpec spec, EngineeredHeaderTypeValues read, IReadOnlyList<string> drifted) =>
        new("type_parameters_drifted",
                EngineeredHeaderRules.DriftMessage(typeName, drifted),
                EngineeredHeaderRules.DriftDetail(typeName, typeId, created, spec, read, drifted))
            { FamilyRequested = familyType };

    /// <summary>
    /// The intra-batch decision: null when this command does not conflict with one already
    /// seen, otherwise the failure for the FIRST conflict. Named headers only; the map is the
    /// caller's, fed in document order, so the first command naming a type sets what it must
    /// mean and every later one is judged against it.
    /// </summary>
    internal static BatchElementException? IntraBatchDrift(
        IDictionary<string, (int Index, EngineeredHeaderSpec Spec)> stated, int index, ElementCommand cmd)
    {
        var spec = cmd.EngineeredHeader?.ToSpec();
        // Commands with no usable spec or no "Family : Type" name are never judged here; their
        // refusal comes later, from EngineeredSpec.
        if (spec is null || EngineeredHeaderTypes.Split(cmd.FamilyType) is not { } parts)
            return null;

        var (family, type) = parts;
        // The family half is uppercased but the type half is not. So "lvl : H1" and "LVL : H1"
        // share one key, while "LVL : h1" is a different type.
        string key = family.ToUpperInvariant() + ":" + type;

        if (!stated.TryGetValue(key, out var first))
        {
            // The first command naming a type fixes its meaning. A later command with a matching
            // spec returns null and never replaces it.
            stated[key] = (index, spec);
            return null;
        }

        // The earlier command's spec is treated as the values read from a type, so both batch and
        // document drift share one rule.
        IReadOnlyList<string> conflicts = EngineeredHeaderRules.Drift(spec, EngineeredHeaderRules.AsRead(first.Spec));
        if (conflicts.Count == 0) return null;

        return new BatchElementException("type_parameters_drifted",
                EngineeredHeaderRules.DriftMessage(type, conflicts),
                EngineeredHeaderRules.DriftDetailStatedBy(type, first.Index, spec, first.Spec, conflicts))
            { FamilyRequested = cmd.FamilyType };
    }

    /// Why a duplicated type was made, for the command that made one.
    internal static string TypeCreationNote(string typeName, string seedName) =>
        $"'{typeName}' from seed '{seedName}'";

    /// <summary>
    /// The sentence of a framing Decline, shared by the pre-modal check
    /// (<see cref="PreModalCheck"/>) and the placement itself so both speak from the same rule.
    /// </summary>
    internal static string Decline(string category, string familyType, FamilyNearMiss? nearMiss)
    {
        if (nearMiss is null)
        {
            return $"no family matching '{familyType}' is loaded in {category}, and the bundled-family " +
                   $"rung did not supply one either (it may not be a family this build ships, or " +
                   $"loading it may have failed — the trace log says which).";
        }

        // A null load state means the request had no family half to check.
        if (nearMiss.RequestedFamilyIsLoaded is not { } requestedLoaded)
            return $"'{familyType}' names no family half, so there is nothing to look up in {category} — send " +
                   $"`familyType` as \"Family : Type\" (e.g. \"Dimensional Lumber : 2x6\"). A bare type name " +
                   $"cannot be resolved under strict: the family is the half that decides the profile.";

        string stated = requestedLoaded
            ? $"the family half of '{familyType}' IS loaded in that category, but no type under it " +
              $"matches"
            : $"no family matching '{familyType}' is loaded in {category}";

        if (nearMiss.Candidates.Count == 0)
        {
            return requestedLoaded
                ? $"{stated} the type you asked for. Send a type name that exists under it, or author that type."
                : $"{stated}, and no symbol there has a type name containing the one you asked for. " +
                  $"Load the family you named.";
        }

        string candidates = string.Join(" | ", nearMiss.Candidates);
        // When more symbols matched than are listed, both counts are given. For example, 12
        // matches with 5 listed reads "12 symbols ... 5 of them are".
        string overflow = nearMiss.Total > nearMiss.Candidates.Count
            ? $"{nearMiss.Total} symbols there have a type name CONTAINING the one you asked for; " +
              $"{nearMiss.Candidates.Count} of them are: {candidates}"
            : $"{nearMiss.Total} symbol(s) there have a type name CONTAINING the one you asked for: {candidates}";

        return $"{stated}. {overflow}. Send one of those in full if it is what you meant — check the " +
               $"profile, the match was on containment, not equality.";
    }

    // -- bundle routing helpers -------------------------------------------------

    /// <summary>
    /// What a framing command would meet in Revit BEFORE Place() runs: the family
    /// Place() would LOAD from the plugin's own bundle for this command (null when the named
    /// family is already loaded in the document, or when the request is a refusal), the
    /// Decline it will raise, and the engineered header type that would be created.
    /// </summary>
    internal readonly record struct PreModalVerdict(
        string? BundleFamily,
        Exception? Decline,
        string? CreatesType = null);

    /// <summary>
    /// The pre-modal check for one framing command, reusing the same geometry check,
    /// family lookup, bundle lookup and Decline as the placement.
    /// </summary>
    internal static PreModalVerdict PreModalCheck(Document doc, ElementCommand cmd,
        XYZ worldStart, XYZ worldEnd, Point3D? orientation)
    {
        // The steps run in the same order as Place: geometry, blank family, engineered header,
        // lookup, bundle. The first refusal the placement would raise is the one reported.
        bool isVertical = IsVertical(worldStart, worldEnd);
        Exception? geometry = GeometryDecline(cmd, worldStart, worldEnd, orientation, isVertical);

        if (geometry is not null)
            return new PreModalVerdict(null, geometry, null);

        string? familyType = cmd.FamilyType;

        if (string.IsNullOrWhiteSpace(familyType))
            return new PreModalVerdict(null, NoFamilyDecline(familyType), null);

        var category = isVertical
            ? BuiltInCategory.OST_StructuralColumns
            : BuiltInCategory.OST_StructuralFraming;

        if (cmd.EngineeredHeader is not null)
            return EngineeredPreModal(doc, cmd, familyType, category);

        // A symbol already loaded needs neither a bundle load nor a Decline.
        if (FamilyResolver.FindFamilySymbol(doc, familyType, category, strict: true, out var nearMiss) is not null)
            return new PreModalVerdict(null, null, null);

        var bundled = BundledFamilyFor(familyType);

        if (bundled is not null)
            return new PreModalVerdict(bundled.Value.FamilyName, null, null);

        return new PreModalVerdict(null, NotResolvableDecline(category, familyType, nearMiss), null);
    }

    /// <summary>
    /// The family and the engineered header type a command would act on, as the
    /// pre-modal check needs them: null when the command names no engineered header or is
    /// not a framing placement.
    /// </summary>
    internal static PreModalVerdict? EngineeredTypeCheck(Document doc, ElementCommand cmd)
    {
        // Other actions carrying a header spec are not framing placements and get no verdict.
        if (cmd.EngineeredHeader is null ||
            cmd.Action is not ("place_framing" or "place_framing_in_host"))
            return null;

        if (string.IsNullOrWhiteSpace(cmd.FamilyType))
            return new PreModalVerdict(null, NoFamilyDecline(cmd.FamilyType), null);

        // An engineered header is always horizontal, so only the framing category is looked up.
        return EngineeredPreModal(doc, cmd, cmd.FamilyType!, BuiltInCategory.OST_StructuralFraming);
    }

    /// <summary>
    /// The engineered half of <see cref="PreModalCheck"/>: the bundled family an unloaded
    /// engineered request loads, or the refusal that takes the place of that modal; and the
    /// name of the type that gets made when the plan duplicates a seed.
    /// </summary>
    private static PreModalVerdict EngineeredPreModal(Document doc, ElementCommand cmd, string familyType,
        BuiltInCategory category)
    {
        EngineeredHeaderSpec spec;

        try
        {
            // The header is known to be present here, so a spec that is not null is returned or an
            // ArgumentException is thrown.
            spec = EngineeredSpec(cmd)!;
        }
        catch (ArgumentException malformed)
        {
            // A wire without its identity keys: the pre-modal names the refusal.
            return new PreModalVerdict(null, malformed, null);
        }

        string typeName = EngineeredHeaderTypes.Split(familyType)!.Value.TypeName;
        var step = EngineeredHeaderTypes.Plan(doc, familyType, spec, category);

        switch (step)
        {
            case EngineeredHeaderTypes.Step.FamilyNotLoaded:
                var bundled = BundledFamilyFor(familyType);

                if (bundled is null)
                    return new PreModalVerdict(null, NotResolvableDecline(category, familyType, nearMiss: null), null);

                // With the family not loaded yet, a type is predicted to be made only when the
                // requested type is not itself a bundled seed. The seed it would come from is the
                // one matching the product.
                string? noSeed = BundledFamilies.TimberFramingEngineeredSeeds.ContainsKey(typeName)
                    ? null
                    : EngineeredHeaderRules.SeedFor(spec.Product, BundledFamilies.TimberFramingEngineeredSeeds);

                return new PreModalVerdict(
                    bundled.Value.FamilyName, null,
                    noSeed is null ? null : TypeCreationNote(typeName, noSeed));

            case EngineeredHeaderTypes.Step.Duplicate willCreate:
                return new PreModalVerdict(null, null, TypeCreationNote(typeName, willCreate.Seed.Name));

            default:
                return new PreModalVerdict(null, EngineeredFailure(familyType, spec, step), null);
        }
    }

    /// <summary>
    /// Why this geometry cannot be placed, judged before any family is resolved or loaded
    /// (null when the member is one the plugin will attempt).
    /// </summary>
    private static Exception? GeometryDecline(ElementCommand cmd, XYZ startPt, XYZ endPt,
        Point3D? orientation, bool isVertical)
    {
        // Anything shorter than 0.01 ft is refused before any family work.
        if (startPt.DistanceTo(endPt) < 0.01)
            return new ArgumentException(
                $"Framing member too short: distance={startPt.DistanceTo(endPt):F4} ft");

        // A plan extent below 1e-9 on both axes has no bearing to turn a column toward.
        if (isVertical && orientation is not null &&
            Math.Abs(orientation.X) < 1e-9 && Math.Abs(orientation.Y) < 1e-9)
            return new BatchElementException(
                "orientation_degenerate",
                $"Cross-section orientation for '{cmd.BimElementId ?? PlacementKind}' has no plan extent. " +
                "A vertical member cannot supply its own bearing — its endpoints differ only in Z — " +
                "so the direction must come from the wall it sits in.");

        // An engineered header spans horizontally; a vertical one is refused with its own reason.
        if (isVertical && cmd.EngineeredHeader is not null)
            return new BatchElementException("invalid_geometry",
                $"engineeredHeader on '{cmd.BimElementId ?? PlacementKind}' is a vertical member; an " +
                $"engineered header spans horizontally between its bearings.",
                new Dictionary<string, object> { ["reason"] = "engineered_header_vertical" });

        return null;
    }

    /// <summary>The Decline for a present-but-blank familyType, shared by the placement
    /// and the pre-modal check.</summary>
    private static FamilyDeclinedException NoFamilyDecline(string? familyType) =>
        new(familyType, PlacementKind,
            "the command named no family, and a framing profile is a structural decision the plugin " +
            "will not make for you — send `familyType` as \"Family : Type\" (e.g. " +
            "\"Dimensional Lumber : 2x6\") and re-export.");

    /// <summary>The Decline a framing placement raises when the family-resolution funnel
    /// produces nothing, shared with the pre-modal check so the two cannot diverge.</summary>
    private static FamilyDeclinedException NotResolvableDecline(
        BuiltInCategory category, string familyType, FamilyNearMiss? nearMiss) =>
        new(familyType, PlacementKind,
            $"{Decline(category.ToString(), familyType, nearMiss)} Nothing is substituted for a " +
            $"framing member.", nearMiss);

    /// <summary>
    /// The bundled family the plugin ships for this exact command — what the install-modal
    /// names. <see cref="EnsureFromBundleAndRetry"/> loads through the same lookup, so the
    /// modal can never name a family the placement would not actually load.
    /// </summary>
    internal static BundledFamilies.Info? BundledFamilyFor(string familyType)
    {
        // Only a colon after the first character splits off the family. "Dimensional Lumber : 2x6"
        // looks up "Dimensional Lumber", and a name without a colon is matched whole.
        int colon = familyType.IndexOf(':');
        string family = colon > 0
            ? familyType[..colon].Trim()
            : familyType.Trim();

        foreach (BundledFamilies.Info info in BundledFamilies.All)
        {
            // The first bundled entry whose family name matches, ignoring case, wins.
            if (string.Equals(info.FamilyName, family, StringComparison.OrdinalIgnoreCase))
                return info;
        }

        return null;
    }

    /// <summary>
    /// The "actively fetch" rung: when the command names a family THIS build ships and
    /// that family is not loaded, load it now and retry the request once.
    /// </summary>
    internal static FamilySymbol? EnsureFromBundleAndRetry(Document doc, string familyType,
        BuiltInCategory category, ref FamilyNearMiss? nearMiss)
    {
        var info = BundledFamilyFor(familyType);
        if (info is null)
            return null;

        // A failed load returns null and leaves nearMiss from the first lookup, so the Decline
        // still names the first near-misses.
        if (FamilyEnsurer.EnsureLoaded(doc, info.Value) is null)
            return null;

        Trace.TraceWarning(
            $"[FramingPlacer] '{familyType}' was requested and not loaded; it is a family this build " +
            "ships, so it was loaded from the bundle rather than substituted.");

        var retried = FamilyResolver.FindFamilySymbol(
            doc, familyType, category, strict: true, out var next);

        // On a retry, the near-misses from the second lookup replace the first ones, because they
        // describe the document as it now stands.
        nearMiss = next;
        return retried;
    }

    private static bool IsVertical(XYZ start, XYZ end) =>
        MemberAxis.IsVertical(start.X, start.Y, start.Z, end.X, end.Y, end.Z);

    private static string? SetColumnOrientation(Document doc, FamilyInstance column,
        Point3D wallDir, XYZ basePt, XYZ startPt, XYZ endPt, int warningsAt, ColumnReplay? replay = null)
    {
        string who = $"'{column.Symbol.FamilyName} : {column.Symbol.Name}'";
        // Atan2 gives the wall bearing in degrees, in the range -180..180. For example, a
        // direction of (0, 1) gives 90 deg and (-1, 0) gives 180 deg.
        double wallDeg = Math.Atan2(wallDir.Y, wallDir.X) * 180.0 / Math.PI;

        var (dz, dxy) = MemberAxis.Extents(startPt.X, startPt.Y, startPt.Z, endPt.X, endPt.Y, endPt.Z);

        // Where the type's axis is cached, the section is predicted without regenerating;
        // on a cache miss the section is measured after a regeneration.
        var prediction = replay is null ? PredictColumn(column, dz, dxy) : null;

        SectionRectangle.Section? measured;

        if (replay is not null)
            measured = replay.Original;
        else if (prediction is not null)
            measured = prediction.Section;
        else
        {
            using (Regen.Time("FramingPlacer.column_orientation"))
                doc.Regenerate();

            measured = SectionRectangle.Of(SectionPlanPoints.Of(column));
        }

        // With no measurable solid there is no "before" angle. Any rotation a replay already
        // applied is undone, so the member keeps the family's own orientation.
        if (measured is not { } before)
        {
            TurnBack(doc, column, basePt, replay);
            return $"{RotationNotAppliedCode}: no solid could be measured on {who}, so the section's " +
                   $"current angle is unknown and no delta can be computed. The member is placed at " +
                   $"the family's own orientation.";
        }

        // The cache is fed only from a section measured after a real regeneration. A replayed or
        // predicted section is never recorded as the type's axis.
        if (replay is null && prediction is null)
            RecordColumn(column, before);

        // A null delta means the section has no distinct long axis. Any rotation would be
        // arbitrary, so the member is turned back and left as placed.
        if (SectionRotationDelta.DeltaDeg(before.PrincipalAxisDeg, wallDeg, dz, dxy) is not { } deltaDeg)
        {
            TurnBack(doc, column, basePt, replay);
            return $"{RotationNotAppliedCode}: the section of {who} has no measurable long axis " +
                   $"(long {before.LongFt:F4} ft, short {before.ShortFt:F4} ft) -- a square " +
                   "section has no orientation to correct, and reporting one would be a guess. " +
                   $"Wall runs at {wallDeg:F2} deg.";
        }

        if (SectionRotationDelta.IsAligned(before.PrincipalAxisDeg, wallDeg, dz, dxy, ConfirmToleranceDeg) is true)
        {
            // An aligned prediction still goes through the deferred check with appliedDeg 0. That
            // lets the cache verify its guess even though no rotation was needed.
            if (prediction is not null)
                return DeferPrediction(prediction, doc, column, wallDir, basePt, startPt, endPt,
                    warningsAt, appliedDeg: 0);

            TurnBack(doc, column, basePt, replay);
            Trace.TraceInformation(
                $"[FramingPlacer][ROTATE] Column {column.Id} {who} already aligned: " +
                $"measured {before.PrincipalAxisDeg:F2} deg, wall {wallDeg:F2} deg.");
            return null;
        }

        // A replay whose prediction hit already carries the rotation; everything else
        // rotates now, by what has not been applied yet.
        if (replay is null || !replay.Hit)
        {
            Line axis = Line.CreateBound(basePt, basePt + XYZ.BasisZ);
            // Only the part of the delta not yet applied is rotated now. For example, a delta of
            // 30 deg after a replay that already turned 25 deg rotates 5 deg more; without a
            // replay the whole delta is applied.
            double toApplyDeg = deltaDeg - (replay?.AppliedDeg ?? 0);
            ElementTransformUtils.RotateElement(doc, column.Id, axis, toApplyDeg * Math.PI / 180.0);
        }

        if (prediction is not null)
            return DeferPrediction(prediction, doc, column, wallDir, basePt, startPt, endPt, warningsAt, deltaDeg);

        if (replay is not null)
        {
            if (replay.Hit) return ConfirmAlignment();
            // A prediction that MISSED: confirmed once the sub-batch has regenerated it.
            replay.Then = ConfirmAlignment;
            return null;
        }

        var batch = BatchTx.Deferring("column_confirm_defer");

        if (batch is not null)
        {
            batch.Defer(column.Id.Value, warningsAt, () =>
            {
                string? message = ConfirmAlignment();

                if (message is not null) Trace.TraceWarning($"[FramingPlacer] {message}");
                return BatchTxPlan.CheckOutcome.Done(message);
            });
            return null;
        }

        using (Regen.Time("FramingPlacer.column_orientation"))
            doc.Regenerate();

        return ConfirmAlignment();

        // Reads the rotated section straight back and says whether the delta was honoured;
        // a failure is returned as a warning naming the member.
        string? ConfirmAlignment()
        {
            var after = SectionRectangle.Of(SectionPlanPoints.Of(column));
            double? residual = SectionRotationDelta.DeltaDeg(after?.PrincipalAxisDeg, wallDeg, dz, dxy);

            if (residual is null)
            {
                return
                    $"{RotationNotAppliedCode}: {who} was rotated by {deltaDeg:F2} deg and the " +
                    $"result could not be re-measured, so it is unconfirmed. Treat the member's " +
                    $"orientation as unknown rather than correct.";
            }

            if (Math.Abs(residual.Value) > ConfirmToleranceDeg)
            {
                return
                    $"{RotationNotAppliedCode}: {who} was rotated by {deltaDeg:F2} deg and the " +
                    $"section did NOT land on the wall -- measured {before.PrincipalAxisDeg:F2} " +
                    $"deg before, {after?.PrincipalAxisDeg:F2} deg after, still {residual.Value:F2} " +
                    $"deg off a wall running {wallDeg:F2} deg.";
            }

            Trace.TraceInformation(
                $"[FramingPlacer][ROTATE] Column {column.Id} {who} " +
                $"measured {before.PrincipalAxisDeg:F2} deg -> rotated {deltaDeg:F2} deg -> " +
                $"{after?.PrincipalAxisDeg:F2} deg, wall {wallDeg:F2} deg, residual {residual.Value:F2} deg.");
            return null;
        }
    }

    /// <summary>
    /// All three sets compare case-insensitively, so "Top_Plate" and "top_plate" get the same
    /// rotation.
    /// </summary>
    private static readonly HashSet<string> CsrUpTypes =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "bottom_plate",
            "rough_opening_head",
        };

    private static readonly HashSet<string> CsrDownTypes =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "top_plate",
            "sill",
            "row_blocking",
        };
    
    private static readonly HashSet<string> OnEdgeHeaderConfigs =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "single_on_edge",
            "doubled_with_spacer",
            "tripled_with_two_spacers",
            "quad_ply",
        };

    /// <summary>
    /// Rules: no element type gives 90. A header gives 0 for an on-edge configuration and 90 for
    /// anything else, including a missing one. Bottom plates and rough-opening heads give 90, top
    /// plates, sills and row blocking give 270, and every other type gives 90.
    /// </summary>
    private static double GetCrossSectionRotation(string? elementType, string? headerConfiguration)
    {
        if (elementType is null)
            return 90.0;

        if (string.Equals(elementType, "header", StringComparison.OrdinalIgnoreCase))
        {
            if (headerConfiguration is null)
            {
                Trace.TraceInformation(
                    "[FramingPlacer] header without headerConfiguration; " +
                    "defaulting to flat-laid (CSR 90°). Update construction-graph + " +
                    "copilot-agent to forward headerConfiguration for PRP-011.");
                return 90.0;
            }

            if (OnEdgeHeaderConfigs.Contains(headerConfiguration))
            {
                Trace.TraceInformation(
                    $"[FramingPlacer] header configuration '{headerConfiguration}' → on-edge (CSR 0°)");
                return 0.0;
            }

            return 90.0;
        }

        if (CsrUpTypes.Contains(elementType))
            return 90.0;

        if (CsrDownTypes.Contains(elementType))
            return 270.0;

        return 90.0;
    }

    // ---------------------------------------------------------------------------
    // The per-type section axis, measured once per type and document and reused
    // through ColumnAxisCache.
    // ---------------------------------------------------------------------------

    /// <summary>
    /// The cache identity of <paramref name="column"/>, or null when the member stays on
    /// the synchronous per-instance path — feature off, a mirrored or flipped instance, or a
    /// family whose section an instance parameter can drive.
    /// </summary>
    private static (string Document, long Symbol)? ColumnCacheKey(FamilyInstance column, bool report)
    {
        // Null keeps the member on the per-instance path, where it is measured after a
        // regeneration.
        if (!SpeedSwitches.On("column_measure_cache")) return null;

        string? disqualifier = column.Mirrored ? "mirrored" :
            column.FacingFlipped || column.HandFlipped ? "flipped" : null;
        if (disqualifier is not null)
        {
            if (report) RejectColumn(disqualifier, column, null);
            return null;
        }

        var doc = column.Document;
        string document = ColumnAxisCache.DocumentKeyOf(doc.CreationGUID.ToString(), DocumentKey.For(doc.PathName));
        long symbol = column.Symbol.Id.Value;

        // The callback decides, for a type, whether an instance parameter can drive the section.
        // It returns true only when none can.
        bool driven = ColumnAxisCache.Shared.TypeDriven(document, symbol, FamilyLoader.ReadStampValue(column.Symbol), () =>
        {
            string? parameter = InstanceSectionDriver(column, out var allowlisted);

            if (parameter is not null) RejectColumn("family_param", column, parameter);
            else if (allowlisted!.Count > 0) AllowColumn(column, allowlisted);

            return parameter is null;
        });

        if (!driven)
        {
            // The family_param counter is bumped here rather than in RejectColumn, so it follows
            // the report flag on every call and not only when the callback runs.
            if (report) Profile.Count("column_cache_reject.family_param");
            return null;
        }

        return (document, symbol);
    }

    // Every refusal is kept as a counter as well as a trace line.
    private static void RejectColumn(string reason, FamilyInstance column, string? parameter)
    {
        if (reason != "family_param") Profile.Count($"column_cache_reject.{reason}");

        Trace.TraceInformation(
            $"[FramingPlacer] evt=column_cache sid={TelemetryContext.SessionId} reason={reason} column={column.Id} " +
            $"symbol={column.Symbol.Id.Value}" +
            (parameter is null ? "" : $" param='{parameter}'") +
            "; measured per stud");
    }

    // Every accepted allowlist parameter is named, so a value masked by the allowlist
    // stays visible.
    private static void AllowColumn(FamilyInstance column, List<string> allowlisted)
    {
        Profile.Count("column_cache_allowlisted");

        Trace.TraceInformation(
            $"[FramingPlacer] evt=column_cache sid={TelemetryContext.SessionId} " +
            $"allowlisted={string.Join(",", allowlisted.Select(name => $"'{name}'"))}" +
            $" symbol={column.Symbol.Id.Value} family='{column.Symbol.FamilyName}'; predicted when measured once");
    }

    /// <summary>
    /// The first instance parameter that can drive this member's section; null when none
    /// is known.
    /// </summary>
    private static string? InstanceSectionDriver(FamilyInstance column, out List<string>? allowlisted)
    {
        var bound = new HashSet<long>();
        // The ids of bound parameters are collected so SectionDriver can tell them apart from the
        // family's own parameters.
        var bindings = column.Document.ParameterBindings.ForwardIterator();

        while (bindings.MoveNext())
            if (bindings.Key is InternalDefinition binding) bound.Add(binding.Id.Value);

        return ColumnAxisCache.SectionDriver(
            column.Parameters.Cast<Parameter>().Select(parameter => new ColumnAxisCache.InstanceParameter(
                parameter.Definition?.Name ?? "",
                parameter.IsReadOnly,
                parameter.StorageType == StorageType.String,
                parameter.Id.Value < 0,
                parameter.Id.Value,
                parameter.IsShared ? parameter.GUID : null)),
            bound,
            column.Symbol.FamilyName,
            FamilyLoader.ReadStampValue(column.Symbol),
            out allowlisted);
    }

    /// <summary>
    /// Null when the column's location is not a point, which keeps it off the cache.
    /// </summary>
    private static double? PlanDeg(FamilyInstance column) =>
        (column.Location as LocationPoint)?.Rotation is var radians ? radians * 180.0 / Math.PI : null;

    private sealed record ColumnPrediction(
        BatchTx Chunk,
        string Document,
        long Symbol,
        SectionRectangle.Section Section);

    /// <summary>
    /// The state a deferred prediction hands back to <see cref="SetColumnOrientation"/>:
    /// the pre-rotation section, the rotation already applied, and whether the prediction hit.
    /// </summary>
    private sealed class ColumnReplay
    {
        public ColumnReplay(SectionRectangle.Section? original, double appliedDeg, bool hit)
        {
            Original = original;
            AppliedDeg = appliedDeg;
            Hit = hit;
        }

        public SectionRectangle.Section? Original { get; }
        public double AppliedDeg { get; }
        public bool Hit { get; }
        /// <summary>
        /// Set only on a missed prediction; it is the confirmation to run after the sub-batch
        /// regenerates.
        /// </summary>
        public Func<string?>? Then { get; set; }
    }

    private static ColumnPrediction? PredictColumn(FamilyInstance column, double dz, double dxy)
    {
        // A member that is not predominantly vertical stays on the per-instance path.
        if (dz <= dxy ||
            BatchTx.Deferring("column_confirm_defer") is not { } batch ||
            ColumnCacheKey(column, report: true) is not { } key ||
            PlanDeg(column) is not { } planDeg ||
            ColumnAxisCache.Shared.Predict(key.Document, key.Symbol, planDeg) is not { } section)
            return null;

        Profile.Count("column_cache_predicted");
        return new ColumnPrediction(batch, key.Document, key.Symbol, section);
    }

    private static void RecordColumn(FamilyInstance column, SectionRectangle.Section measured)
    {
        if (ColumnCacheKey(column, report: false) is not { } key ||
            PlanDeg(column) is not { } planDeg) return;

        ColumnAxisCache.Shared.Record(key.Document, key.Symbol, measured, planDeg);
    }

    /// <summary>
    /// Undoes the rotation a replayed placement already carries, so a refusal leaves the
    /// member at the family's own orientation.
    /// </summary>
    private static void TurnBack(Document doc, FamilyInstance column, XYZ basePt,
        ColumnReplay? replay)
    {
        // When nothing has been applied there is nothing to undo. This is always the case outside
        // a replay.
        if (replay is null || replay.AppliedDeg == 0) return;

        Line axis = Line.CreateBound(basePt, basePt + XYZ.BasisZ);
        ElementTransformUtils.RotateElement(doc, column.Id, axis,
            -replay.AppliedDeg * Math.PI / 180.0);
    }

    /// <summary>
    /// A predicted placement, checked in the batch's deferred pass: the measured section is
    /// compared with the prediction, a miss drops the cached type, and the orientation is then
    /// settled through <see cref="SetColumnOrientation"/> with the replayed state.
    /// </summary>
    private static string? DeferPrediction(ColumnPrediction predicted, Document doc,
        FamilyInstance column, Point3D wallDir, XYZ basePt,
        XYZ startPt, XYZ endPt, int warningsAt, double appliedDeg)
    {
        predicted.Chunk.Defer(column.Id.Value, warningsAt, () =>
        {
            double wallDeg = Math.Atan2(wallDir.Y, wallDir.X) * 180.0 / Math.PI;
            var (dz, dxy) = MemberAxis.Extents(startPt.X, startPt.Y, startPt.Z, endPt.X, endPt.Y, endPt.Z);
            // The section is read in the deferred pass, after the batch has regenerated the
            // member.
            var measured = SectionRectangle.Of(SectionPlanPoints.Of(column));

            // The section as it was before the applied rotation.
            SectionRectangle.Section? premeasure = null;
            if (measured is { } m)
            {
                // The section was read after appliedDeg had already been turned, so its axis is
                // moved back by that amount. Only then can it be compared with the prediction,
                // which describes the section before any rotation.
                m.PrincipalAxisDeg = m.PrincipalAxisDeg is { } axis
                    ? ColumnAxisCache.AxisBefore(axis, appliedDeg)
                    : null;
                premeasure = m;
            }

            double predictedAxis = predicted.Section.PrincipalAxisDeg!.Value;

            // A hit is decided from both the predicted and the re-measured axis and from whether
            // each one sits on the wall. A miss drops the cached type, so later members of that
            // type are measured per instance.
            bool hit = ColumnAxisCache.IsHit(
                predictedAxis, premeasure?.PrincipalAxisDeg,
                SectionRotationDelta.IsAligned(predictedAxis, wallDeg, dz, dxy, ConfirmToleranceDeg),
                SectionRotationDelta.IsAligned(premeasure?.PrincipalAxisDeg, wallDeg, dz, dxy, ConfirmToleranceDeg));

            if (hit) Profile.Count("column_cache_hit");
            else
            {
                Profile.Count("column_cache_miss");
                ColumnAxisCache.Shared.Drop(predicted.Document, predicted.Symbol);
                Trace.TraceWarning(
                    $"[FramingPlacer] evt=column_cache_miss sid={TelemetryContext.SessionId} " +
                    $"column={column.Id} symbol={predicted.Symbol} predicted={predictedAxis:F4} " +
                    $"measured={premeasure?.PrincipalAxisDeg:F4} applied={appliedDeg:F4}; " +
                    $"type dropped, per-stud fallback");
            }

            var replay = new ColumnReplay(premeasure, appliedDeg, hit);

            string? message = SetColumnOrientation(
                doc, column, wallDir, basePt, startPt, endPt, warningsAt, replay);

            if (message is not null) Trace.TraceWarning($"[FramingPlacer] {message}");

            // A prediction that missed is confirmed after the sub-batch has regenerated it.
            Func<string?>? then = replay.Then;

            // A missed prediction returns an After step, so its confirmation reads geometry
            // regenerated after the extra rotation rather than the stale section.
            return then is null
                ? BatchTxPlan.CheckOutcome.Done(message)
                : BatchTxPlan.CheckOutcome.After(() =>
                {
                    string? confirmed = then();

                    if (confirmed is not null) Trace.TraceWarning($"[FramingPlacer] {confirmed}");
                    return BatchTxPlan.CheckOutcome.Done(confirmed);
                });
        });
        return null;
    }

    private static void DisallowFramingEndJoins(FamilyInstance beam)
    {
        try
        {
            // Both ends are tried in one block, so a failure at end 0 also skips end 1. Either way
            // it is only traced, and the placement continues.
            StructuralFramingUtils.DisallowJoinAtEnd(beam, 0);
            StructuralFramingUtils.DisallowJoinAtEnd(beam, 1);
        }
        catch (Exception ex)
        {
            Trace.TraceWarning(
                $"[FramingPlacer] Beam {beam.Id}: DisallowJoinAtEnd failed — {ex.Message}. " +
                $"Auto-join warnings may appear at endpoints.");
        }
    }

    private static long? ReferenceLevelId(FamilyInstance instance) =>
        instance.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM)?.AsElementId()?.Value;

    private static bool EnsureReferenceLevel(FamilyInstance instance, Level level)
    {
        // It returns false when the level already agrees; nothing is written in that case.
        if (BeamLevelPlan.Decide(ReferenceLevelId(instance), level.Id.Value) == BeamLevelPlan.Step.Keep)
            return false;

        Parameter? reference = instance.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM);
        // True only when the parameter exists, is writable, and accepted the level. Callers treat
        // true as "a reset happened".
        return reference is not null && !reference.IsReadOnly && reference.Set(level.Id);
    }

    private static void SetBeamJustificationCenter(FamilyInstance beam)
    {
        Parameter? yz = beam.get_Parameter(BuiltInParameter.YZ_JUSTIFICATION);
        Parameter? y = beam.get_Parameter(BuiltInParameter.Y_JUSTIFICATION);
        Parameter? z = beam.get_Parameter(BuiltInParameter.Z_JUSTIFICATION);

        // Each of the three is attempted even if an earlier one fails. Any failure is only traced,
        // and the beam is kept with whatever justification it has.
        bool yzSet = yz is not null && !yz.IsReadOnly && yz.Set(0);
        bool ySet = y is not null && !y.IsReadOnly && y.Set(1);
        bool zSet = z is not null && !z.IsReadOnly && z.Set(1);

        if (!yzSet || !ySet || !zSet)
        {
            Trace.TraceWarning(
                $"[FramingPlacer] Beam {beam.Id}: justification partial/failed — " +
                $"yz={yzSet}, y={ySet}, z={zSet}. Family may lock these at type level.");
            return;
        }

        Trace.TraceInformation($"[FramingPlacer] Beam {beam.Id}: y_just=1 z_just=1 (Center/Center)");
    }
}
