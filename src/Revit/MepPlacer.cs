using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Dralelor.RevitPlugin.Models;
using System.Diagnostics;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Places one air terminal / lighting fixture / sprinkler against a
/// Ceiling host, then stamps the origin and sync ID markers via
/// <see cref="SharedParameterHelper"/>.
///
/// Placement strategy: face-hosted first - call
/// <c>Document.Create.NewFamilyInstance(face, ...)</c> with the host ceiling's
/// bottom <see cref="PlanarFace"/> reference. When no bottom face can be
/// resolved, or the face-hosted call throws, the instance is placed
/// level-based (<c>StructuralType.NonStructural</c>) on the ceiling's level at
/// the ceiling's height.
/// </summary>
public static class MepPlacer
{
    /// <summary>
    /// These keys are the only accepted actions and must match MepPlan.KindFor. The tuple gives the
    /// default family looked up when the command names none.
    /// </summary>
    internal static readonly Dictionary<string, (string Signature, BuiltInCategory Category)> Defaults = new()
    {
        ["place_air_terminal"] = ("M_Supply Diffuser - Sidewall", BuiltInCategory.OST_DuctTerminal),
        ["place_lighting_fixture"] = ("M_Pendant Light - Disk", BuiltInCategory.OST_LightingFixtures),
        ["place_sprinkler"] = ("M_Sprinkler - Pendent - Hosted", BuiltInCategory.OST_Sprinklers),
    };

    /// <summary>The outcome of one placement: the instance, how it was placed
    /// (<c>face_hosted</c> / <c>level_based</c>), its placed Z and the size
    /// parameters the family did not accept.</summary>
    public sealed record MepPlacement(
        FamilyInstance Instance,
        string PlacementMode,
        double? PlacedZFt,
        IReadOnlyList<string> SizeParamsSkipped);

    /// <summary>A requested family we could not resolve: the typed
    /// <c>family_declined</c> finding with its near miss, if any.</summary>
    internal static FamilyDeclinedException FamilyNotResolvable(
        string action, string requestedFamily, BuiltInCategory category, FamilyNearMiss? nearMiss) =>
        new(requestedFamily, MepPlan.KindFor(action), MepPlan.DeclineWhy(category.ToString(), requestedFamily, nearMiss), nearMiss);

    /// <summary>
    /// Resolves the host Ceiling by its sync ID (newest candidate with a
    /// readable bottom face wins), places at the ceiling's level elevation plus
    /// its Height Offset From Level, resolves the family symbol (the action's
    /// default or the requested one), and places, sizes, stamps and labels the
    /// instance in a single transaction.
    /// </summary>
    public static MepPlacement Place(Document doc, ElementCommand cmd)
    {
        if (cmd.Position is null)
            throw new ArgumentException($"{cmd.Action} command missing position");
        if (string.IsNullOrEmpty(cmd.HostBimElementId))
            throw new ArgumentException($"{cmd.Action} command missing hostBimElementId");
        if (!Defaults.TryGetValue(cmd.Action, out var defaults))
            throw new ArgumentException($"Unsupported MEP action: {cmd.Action}");

        var requestedFamily = MepPlan.RequestedFamily(cmd.FamilyType, cmd.FamilyName, cmd.TypeName);

        var candidates = ResolveHostCeilings(doc, cmd.HostBimElementId);
        if (candidates.Count == 0)
            throw new InvalidOperationException(
                $"{cmd.Action}: host ceiling with sync ID '{cmd.HostBimElementId}' not found in the model. " +
                "Verify the ceiling was exported in the same or a prior batch and hasn't been deleted.");

        Ceiling? ceiling = null;
        Reference? faceRef = null;
        var skippedCandidates = new List<string>();
        // Candidates arrive newest first, so the newest ceiling with a readable bottom face
        // becomes the host.
        foreach (var candidate in candidates)
        {
            var reference = GetCeilingBottomFaceReference(candidate);
            if (reference != null)
            {
                ceiling = candidate;
                faceRef = reference;
                break;
            }
            skippedCandidates.Add($"id={candidate.Id}");
        }
        var noFace = ceiling is null;
        // When no candidate has a readable face, the newest one still supplies the level and
        // height for level-based placement.
        ceiling ??= candidates[0];

        var ceilingLevel = doc.GetElement(ceiling.LevelId) as Level;

        var heightParam = ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
        // This check runs before the transaction opens, so this failure changes nothing in the
        // model.
        if (heightParam is null || !heightParam.HasValue)
            throw MepPlan.CeilingHeightUnreadableFailure(ceiling.Id.Value);
        var ceilingHeightFt = heightParam.AsDouble();
        // Placement height is the level's elevation plus the ceiling's offset, in feet. A level at
        // 10.0 with an offset of 9.0 gives Z = 19.0. A missing level counts as elevation 0, which
        // only the face-hosted path tolerates; the level-based path throws below.
        var placementZ = (ceilingLevel?.Elevation ?? 0.0) + ceilingHeightFt;
        var insertionPoint = new XYZ(cmd.Position.X, cmd.Position.Y, placementZ);

        FamilySymbol? symbol;
        if (requestedFamily == null)
        {
            symbol = FamilyResolver.FindFamilySymbol(doc, defaults.Signature, defaults.Category, false)
                ?? throw MepPlan.FamilyNotLoadedFailure(cmd.Action, defaults.Category.ToString());
        }
        else
            symbol = FamilyResolver.FindFamilySymbol(doc, requestedFamily, defaults.Category, true, out var nearMiss)
                ?? FramingPlacer.EnsureFromBundleAndRetry(doc, requestedFamily, defaults.Category, ref nearMiss)
                ?? throw FamilyNotResolvable(cmd.Action, requestedFamily, defaults.Category, nearMiss);

        // An exception thrown after Start leaves the transaction uncommitted. Disposal then rolls
        // it back, so a failed placement leaves nothing in the model.
        using var tx = new Transaction(doc, $"Dralelor: {cmd.Action}");
        var options = tx.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(new BatchFailureHandler(null, false));
        options.SetClearAfterRollback(true);
        tx.SetFailureHandlingOptions(options);

        tx.Start();
        // Create.NewFamilyInstance requires the symbol active. A no-op when already active.
        if (!symbol.IsActive) symbol.Activate();

        var basisX = XYZ.BasisX;
        FamilyInstance? instance = null;
        string placementMode;
        if (!noFace && faceRef != null)
        {
            try
            {
                instance = doc.Create.NewFamilyInstance(faceRef, insertionPoint, basisX, symbol);
                placementMode = "face-hosted";
            }
            catch (Exception ex)
            {
                // Only the face-hosted attempt has failed at this point. The same open transaction
                // continues with level-based placement.
                Trace.TraceWarning($"[MepPlacer] Face-hosted placement threw for {cmd.Action} on ceiling {ceiling.Id}: {ex.Message}; falling back to level-based.");
                instance = null;
                placementMode = "level-based-after-throw";
            }
        }
        else
        {
            placementMode = "level-based-no-face";
            Trace.TraceWarning($"[MepPlacer] Could not resolve bottom face on any of {candidates.Count} " +
                $"sync-ID candidate(s) [{string.Join(", ", skippedCandidates)}]; using level-based placement.");
        }

        if (instance == null)
        {
            // Level-based placement needs a real level; the face-hosted path above did not.
            var level = doc.GetElement(ceiling.LevelId) as Level
                ?? throw new InvalidOperationException(
                    $"{cmd.Action}: host ceiling {ceiling.Id} has no Level " +
                    "(can't fall back to level-based placement).");
            try
            {
                instance = doc.Create.NewFamilyInstance(insertionPoint, symbol, level, StructuralType.NonStructural);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"{cmd.Action}: both face-hosted and level-based placement failed for " +
                    $"symbol '{symbol.FamilyName} : {symbol.Name}'. " +
                    "Family may be face-hosted-only and the host ceiling has unreadable " +
                    $"geometry. Underlying error: {ex.Message}");
            }
        }

        // Guards against a null return from either NewFamilyInstance call, as distinct from a
        // throw.
        if (instance == null)
            throw new InvalidOperationException(
                $"{cmd.Action}: NewFamilyInstance returned null for symbol '{symbol.FamilyName} : {symbol.Name}' " +
                $"(placement mode attempted: {placementMode})");

        var sizeParamsSkipped = ApplyMepSizeParams(instance, cmd);
        SharedParameterHelper.WriteOriginAndSyncId(instance, cmd.BimElementId);

        if (!string.IsNullOrEmpty(cmd.Label))
        {
            // The label is written only when a writable Mark exists; otherwise it is dropped
            // without error.
            var mark = instance.LookupParameter("Mark") ?? instance.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            if (mark != null && !mark.IsReadOnly)
                mark.Set(cmd.Label);
        }

        tx.Commit();
        // Commit can end rolled back when failure handling rejects the changes, so the status is
        // checked after the call returns.
        if (tx.GetStatus() == TransactionStatus.RolledBack)
            throw new TransactionRolledBackException(
                $"{cmd.Action}: transaction was rolled back by Revit (see batch failure log)",
                TransactionStatus.RolledBack, cmd.BimElementId);

        Trace.TraceInformation($"[MepPlacer] Placed {cmd.Action}: ElementId={instance.Id}, " +
            $"type='{symbol.FamilyName} : {symbol.Name}', " +
            $"hostCeiling={ceiling.Id}, " +
            $"position=({insertionPoint.X:F2}, {insertionPoint.Y:F2}, {insertionPoint.Z:F2})");

        // Both level-based variants report as level_based. The hyphenated internal strings only
        // feed logs and errors.
        var mode = placementMode == "face-hosted" ? MepPlan.FaceHosted : MepPlan.LevelBased;
        // The reported Z is read back from the instance, so it can differ from placementZ. It is
        // null when the location is not a point.
        var placedZ = (instance.Location as LocationPoint)?.Point.Z;
        return new MepPlacement(instance, mode, placedZ, sizeParamsSkipped);
    }

    /// <summary>
    /// Resolves every Ceiling carrying the given sync ID, newest first.
    /// </summary>
    internal static List<Ceiling> ResolveHostCeilings(Document doc, string hostBimElementId)
    {
        var items = ModelQueryService.QueryBySyncId(doc, new List<string> { hostBimElementId });

        var hosts = new List<Ceiling>();
        // Elements carrying this sync ID that are not ceilings are dropped.
        foreach (var item in items)
            if (doc.GetElement(new ElementId(item.RevitElementId)) is Ceiling cap)
                hosts.Add(cap);
        // Newest first (ids are creation-ordered).
        hosts.Sort((a, b) => b.Id.Value.CompareTo(a.Id.Value));
        return hosts;
    }

    /// <summary>
    /// The reference of the ceiling's most downward-facing planar face, or
    /// null when the geometry has none.
    /// </summary>
    private static Reference? GetCeilingBottomFaceReference(Ceiling ceiling)
    {
        // Without ComputeReferences the faces carry no Reference, and the face-hosted path would
        // never run.
        var options = new Options
        {
            ComputeReferences = true,
            IncludeNonVisibleObjects = true,
            DetailLevel = ViewDetailLevel.Fine,
        };
        var geometry = ceiling.get_Geometry(options);
        if (geometry == null)
            return null;

        PlanarFace? bottom = null;
        foreach (var face in IteratePlanarFaces(geometry))
        {
            var normalZ = face.FaceNormal.Z;
            // Only faces pointing downward qualify. The most negative Z normal wins, so a flat
            // underside (Z = -1) beats a sloped face.
            if (normalZ < 0 && (bottom == null || normalZ < bottom.FaceNormal.Z))
                bottom = face;
        }
        return bottom?.Reference;
    }

    private static IEnumerable<PlanarFace> IteratePlanarFaces(GeometryElement geometry)
    {
        foreach (var obj in geometry)
        {
            if (obj is Solid solid)
            {
                if (solid.Faces == null) continue;
                foreach (var face in solid.Faces)
                    if (face is PlanarFace planar)
                        yield return planar;
            }
            else if (obj is GeometryInstance geomInstance)
            {
                // Instance geometry is already transformed into model coordinates.
                var instanceGeometry = geomInstance.GetInstanceGeometry();
                if (instanceGeometry == null) continue;
                foreach (var planar in IteratePlanarFaces(instanceGeometry))
                    yield return planar;
            }
        }
    }

    private static IReadOnlyList<string> ApplyMepSizeParams(FamilyInstance instance, ElementCommand cmd)
    {
        // The && skips the setter when no size was sent, so a missing size is neither applied nor
        // reported as skipped.
        var widthApplied = cmd.WidthFt is double width
            && TrySetParam(instance, width, "Width", "W", "Air Terminal Width");
        var heightApplied = cmd.HeightFt is double height
            && TrySetParam(instance, height, "Height", "H", "Air Terminal Height");
        var diameterApplied = cmd.DiameterFt is double diameter
            && TrySetParam(instance, diameter, "Diameter", "Nominal Diameter", "Sprinkler Diameter");
        return MepPlan.SkippedSizeKeys(
            cmd.WidthFt.HasValue, widthApplied,
            cmd.HeightFt.HasValue, heightApplied,
            cmd.DiameterFt.HasValue, diameterApplied);
    }

    private static bool TrySetParam(FamilyInstance instance, double value, params string[] candidateNames)
    {
        foreach (var name in candidateNames)
        {
            var param = instance.LookupParameter(name);
            // Names are tried in order, and the first writable double parameter takes the value in
            // Revit's internal feet. A text or integer parameter with the same name is passed
            // over.
            if (param != null && !param.IsReadOnly && param.StorageType == StorageType.Double)
            {
                param.Set(value);
                return true;
            }
        }
        return false;
    }
}

/// <summary>
/// The non-Revit decision arithmetic of <see cref="MepPlacer"/>.
/// </summary>
internal static class MepPlan
{
    internal const string FaceHosted = "face_hosted";
    internal const string LevelBased = "level_based";
    internal const string CeilingHeightUnreadable = "ceiling_height_unreadable";
    internal const string HostCategoryCeilings = "Ceilings";

    /// <summary>The kind each action's families answer to. Null for an
    /// unknown action.</summary>
    internal static string? KindFor(string action) => action switch
    {
        "place_air_terminal" => "air_terminal",
        "place_lighting_fixture" => "lighting_fixture",
        "place_sprinkler" => "sprinkler",
        _ => null,
    };

    /// <summary>The family this MEP command requests - familyType (the
    /// "Family : Type" composite) or the familyName/typeName pair. Null when the
    /// command names none. A pair that disagrees with the composite is refused
    /// with the exact keys the caller sent.</summary>
    /// <exception cref="BatchElementException"><c>family_conflict</c>.</exception>
    internal static string? RequestedFamily(string? familyType, string? familyName, string? typeName)
    {
        // Whitespace-only values count as absent; the rest are trimmed.
        var ft = Blank(familyType) ? null : familyType!.Trim();
        var fn = Blank(familyName) ? null : familyName!.Trim();
        var tn = Blank(typeName) ? null : typeName!.Trim();
        // A lone familyName is a request on its own. A lone typeName yields null here, so without
        // familyType it names no family.
        var pair = fn is not null && tn is not null ? fn + " : " + tn : fn;
        if (ft is null) return pair;
        if (fn is not null || tn is not null)
        {
            var (pfam, pty) = Split(ft);
            // When familyType has no colon, its type part is empty, so any typeName sent with it
            // is a conflict. Both names compare trimmed and case-insensitively.
            if ((fn is not null && !Same(pfam, fn)) | (tn is not null && !Same(pty, tn)))
            {
                // Every key the caller actually sent, so the refusal can quote it verbatim.
                var attrs = new Dictionary<string, object?> { ["familyType"] = familyType };
                // Keys are quoted raw and untrimmed, and only those actually sent.
                if (familyName is not null) attrs["familyName"] = familyName;
                if (typeName is not null) attrs["typeName"] = typeName;
                throw new BatchElementException("family_conflict",
                    $"familyType '{familyType}' and familyName/typeName '{pair ?? typeName}' name different types; send one", attrs);
            }
        }
        // The composite wins over a matching pair and is returned trimmed.
        return ft;
    }

    /// <summary>The size parameters the placed instance did NOT accept under
    /// any of its known names, reported as <c>sizeParamsSkipped</c>.</summary>
    internal static IReadOnlyList<string> SkippedSizeKeys(
        bool widthRequested, bool widthApplied,
        bool heightRequested, bool heightApplied,
        bool diameterRequested, bool diameterApplied)
    {
        var skipped = new List<string>(3);
        if (widthRequested && !widthApplied) skipped.Add("widthFt");
        if (heightRequested && !heightApplied) skipped.Add("heightFt");
        // The order is fixed as width, height, diameter. The list is empty when every requested
        // size was applied or none was requested.
        if (diameterRequested && !diameterApplied) skipped.Add("diameterFt");
        return skipped;
    }

    /// <summary>The host's placement height could not be read
    /// (<c>host_not_usable</c>, cause + hostId + hostCategory in attributes).</summary>
    internal static BatchElementException CeilingHeightUnreadableFailure(long hostId) =>
        new("host_not_usable",
            $"host ceiling {hostId} has no readable Height Offset From Level, so the placement height is unknown; nothing was placed",
            new Dictionary<string, object?> { ["cause"] = CeilingHeightUnreadable, ["hostId"] = hostId, ["hostCategory"] = HostCategoryCeilings });

    /// <summary>No family symbol is loaded for the action's category.</summary>
    internal static BatchElementException FamilyNotLoadedFailure(string action, string category)
    {
        var message = $"{action}: no FamilySymbol found in category {category}. " +
            "Load a family for this category before exporting MEP elements.";
        return new BatchElementException("family_not_loaded", message, new Dictionary<string, object?>
        {
            ["familyKind"] = KindFor(action),
            ["category"] = category,
        });
    }

    /// <summary>The decline text for a requested family that could not be
    /// resolved.</summary>
    internal static string DeclineWhy(string category, string familyType, FamilyNearMiss? nearMiss) =>
        FramingPlacer.Decline(category, familyType, nearMiss) + " Nothing is substituted for a family you chose.";

    private static bool Blank(string? s) => string.IsNullOrWhiteSpace(s);

    private static (string Fam, string Ty) Split(string composite)
    {
        var i = composite.IndexOf(':');
        // Splits on the first colon: "A : B : C" gives ("A", "B : C"). No colon gives the whole
        // string with an empty type.
        return i < 0 ? (composite.Trim(), "") : (composite[..i].Trim(), composite[(i + 1)..].Trim());
    }

    private static bool Same(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
