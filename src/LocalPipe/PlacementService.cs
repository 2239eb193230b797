using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Dralelor.RevitPlugin.Revit;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.LocalPipe;

// === place_family_instance and its sibling creation writes =================
//
// Each Apply* creates the instance, regenerates, and reads the placed state
// back so the caller sees what the model actually holds. A family whose
// placement kind does not fit the verb is REFUSED, never retried.
internal static class PlacementService
{
    /// <summary>
    /// The cap applies per source, so up to 200 instance rows and 200 type rows are returned.
    /// </summary>
    private const int ParamCap = 200;
    /// <summary>
    /// Revit's internal length unit is the foot, so 1 ft = 304.8 mm.
    /// </summary>
    private const double MmPerFoot = 304.8;

    /// <summary>The fixed structural-role vocabulary, in display order.</summary>
    private static readonly string[] StructuralTokens =
        ["auto", "column", "beam", "brace", "footing", "non_structural"];

    /// <summary>The curve-driven structural-role vocabulary.</summary>
    private static readonly string[] CurveStructuralTokens = ["beam", "brace", "column", "none"];

    /// <summary>Normalize a structural-role token; throws (fail-closed) on anything else.</summary>
    public static string NormalizeStructuralToken(string? token)
    {
        // Blank or null means "auto". Tokens are trimmed and lowercased, so " Beam " becomes
        // "beam".
        var t = string.IsNullOrWhiteSpace(token) ? "auto" : token.Trim().ToLowerInvariant();
        if (!StructuralTokens.Contains(t))
            throw new ArgumentException(
                $"Unknown structural '{token}'. Valid: {string.Join(", ", StructuralTokens)}.");
        return t;
    }

    // A line-family segment counts as horizontal when its two ends are within
    // 1/32 in of each other in z.
    public const double LineFamilyFlatFt = 0.0026041666666666665; // 1/32 in

    /// <summary>
    /// Why a place_on_curve request is self-contradicting; null when the
    /// combination is coherent. structural "none" places a LINE-BASED family, which
    /// lies in a horizontal work plane — so a non-horizontal segment is refused
    /// whole, and the framing-only fields are refused rather than ignored. Pure, so
    /// it is testable without a Revit session.
    /// </summary>
    public static string? LineFamilyProblem(
        string structural, double dzFt, IReadOnlyCollection<string> framingOnlyFields)
    {
        // Only "none" is checked here; every other token is coherent by this rule.
        if (structural != "none") return null;
        // The framing-only fields are reported before the slope, so a request with both problems
        // names the fields first.
        if (framingOnlyFields.Count > 0)
            return "structural 'none' places a line-based family, which has no "
                 + string.Join(", ", framingOnlyFields)
                 + ": those are for beams, braces and columns.";
        // The slope direction does not matter. For example, dz = 0.01 ft (3.05 mm) exceeds 1/32 in
        // (about 0.79 mm) and is refused.
        if (Math.Abs(dzFt) > LineFamilyFlatFt)
            return $"structural 'none' needs a horizontal line (a line-based family lies in its work plane), but "
                 + $"start and end are {Math.Round(Math.Abs(dzFt) * MmPerFoot, 2)} mm apart in z; the limit is 1/32 in.";
        return null;
    }

    /// <summary>Normalize a curve-driven structural token; throws (fail-closed) on anything else.</summary>
    public static string NormalizeCurveStructuralToken(string? token)
    {
        // Blank or null defaults to "beam", unlike the point arm's "auto".
        var t = string.IsNullOrWhiteSpace(token) ? "beam" : token.Trim().ToLowerInvariant();
        if (!CurveStructuralTokens.Contains(t))
            throw new ArgumentException(
                $"Unknown structural '{token}' for place_on_curve. Valid: {string.Join(", ", CurveStructuralTokens)}.");
        return t;
    }

    /// <summary>Map a normalized curve-driven token to its StructuralType.</summary>
    public static StructuralType DeriveCurveStructuralType(string token) => token switch
    {
        "brace"  => StructuralType.Brace,
        "column" => StructuralType.Column,   // SLANTED column (TwoLevelsBased family)
        "none"   => StructuralType.NonStructural, // handled by the line-based branch
        _        => StructuralType.Beam, // "beam"
    };

    /// <summary>
    /// The beam's cross-section z justification as Revit's integer code
    /// (0=Top, 1=Center, 2=Origin, 3=Bottom); center when none is given.
    /// </summary>
    public static int NormalizeJustification(string? token)
    {
        // The token is only trimmed, because the dictionary's comparer ignores case.
        var t = string.IsNullOrWhiteSpace(token) ? "center" : token.Trim();
        if (!ZJustificationCodes.TryGetValue(t, out var code))
            throw new ArgumentException(
                $"Unknown justification '{token}'. Valid: top, center, origin, bottom (center is the default).");
        return code;
    }

    /// <summary>Case-insensitive token → Revit code.</summary>
    private static readonly Dictionary<string, int> ZJustificationCodes =
        new(StringComparer.OrdinalIgnoreCase) { ["top"] = 0, ["center"] = 1, ["origin"] = 2, ["bottom"] = 3 };

    /// <summary>
    /// Resolve the element to place: symbolId → that family type; else the
    /// native "Family : Type" string (case-insensitive, family part optional
    /// when unambiguous). Throws a FamilyDeclinedException — structured, so
    /// the client gets the searched name, the kind, and the recovery step —
    /// when nothing loaded matches, or when a bare name matches more than
    /// one family type. NEVER picks a "close enough" family.
    /// </summary>
    public static FamilySymbol ResolveSymbol(Document doc, long? symbolId, string? typeRef, string kind = "family_instance")
    {
        // A symbolId takes precedence, and typeRef is not read at all when one is present. An id
        // that resolves to nothing and one that resolves to a non-symbol both throw.
        if (symbolId is { } id)
        {
            return doc.GetElement(new ElementId(id)) as FamilySymbol
                ?? throw new FamilyDeclinedException($"symbolId {id}", kind,
                    $"element {id} is not a family type (symbol). get_family_types lists symbol ids.", null);
        }
        if (string.IsNullOrWhiteSpace(typeRef))
            throw new FamilyDeclinedException(null, kind,
                "the command named no family, and the plugin will not pick one for you — send 'symbolId', or 'type' as \"Family : Type\" (or an exact type name).", null);

        var text = typeRef.Trim();
        string? familyName = null;
        var typeName = text;
        // The separator is " : " with spaces on both sides. "Desk:1500" has none, so the whole
        // text is matched as a bare type name. Requiring separator > 0 rules out an empty family
        // part.
        var separator = text.IndexOf(" : ", StringComparison.Ordinal);
        if (separator > 0)
        {
            familyName = text.Substring(0, separator).Trim();
            typeName = text.Substring(separator + " : ".Length).Trim();
        }

        var matches = new List<FamilySymbol>();
        foreach (FamilySymbol s in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)))
        {
            // The family name is compared only when one was given, so a bare type name can match
            // across families and trigger the ambiguity refusal.
            if (string.Equals(s.Name, typeName, StringComparison.OrdinalIgnoreCase)
                && (familyName == null || string.Equals(s.FamilyName, familyName, StringComparison.OrdinalIgnoreCase)))
                matches.Add(s);
        }
        if (matches.Count == 0)
            throw new FamilyDeclinedException(typeRef, kind,
                "no loaded family type matches it. Use \"Family : Type\" (get_family_types / list_loaded_families show what is loaded), or load_family first.", null);
        // Only the first 8 candidates are listed in the message; the count is still the full
        // total.
        if (matches.Count > 1)
            throw new FamilyDeclinedException(typeRef, kind,
                $"it matches {matches.Count} loaded types — disambiguate with \"Family : Type\" or a "
                + "symbolId: "
                + string.Join("; ", matches.Take(8).Select(s => $"{s.FamilyName} : {s.Name} (id {s.Id.Value})")), null);
        return matches[0];
    }

    /// <summary>Point-arm refusal: null for level-based families (OneLevelBased /
    /// TwoLevelsBased), else the placement kind and where it goes instead. A read
    /// failure is not a refusal.</summary>
    public static (string Kind, string Recovery)? PointKindRefused(FamilySymbol symbol)
    {
        FamilyPlacementType kind;
        // Any exception while reading the placement type returns null, so an unreadable family is
        // allowed through rather than refused.
        try { kind = symbol.Family.FamilyPlacementType; }
        catch { return null; }
        if (kind == FamilyPlacementType.OneLevelBased || kind == FamilyPlacementType.TwoLevelsBased)
            return null;
        return (kind.ToString(),
            "place_family_instance's point arm places level-based (OneLevelBased/TwoLevelsBased) families. Hosted families (doors/windows) go through place_in_host, a face-based family through the host arm, an adaptive one through the adaptive arm, curve-driven framing (beams/braces) through place_on_curve, and view-based symbols (tags, titleblocks) have their own tools.");
    }

    /// <summary>place_in_host refusal: null for OneLevelBasedHosted families.</summary>
    public static (string Kind, string Recovery)? InHostKindRefused(FamilySymbol symbol)
    {
        FamilyPlacementType kind;
        try { kind = symbol.Family.FamilyPlacementType; }
        catch { return null; }
        if (kind == FamilyPlacementType.OneLevelBasedHosted) return null;
        return (kind.ToString(),
            "place_in_host places HOSTED families (doors/windows, OneLevelBasedHosted) into a wall. A level-based family goes through place_family_instance, curve-driven framing through place_on_curve, and a face-based family through place_family_instance's host arm.");
    }

    /// <summary>place_on_curve refusal: structural "none" takes a CurveBased family;
    /// otherwise CurveDrivenStructural, or TwoLevelsBased for a slanted column.</summary>
    public static (string Kind, string Recovery)? CurveKindRefused(FamilySymbol symbol, string structuralRole)
    {
        FamilyPlacementType kind;
        try { kind = symbol.Family.FamilyPlacementType; }
        catch { return null; }
        // For "none", only a CurveBased family passes, and the framing kinds below are not
        // considered.
        if (structuralRole == "none")
        {
            if (kind == FamilyPlacementType.CurveBased) return null;
            return (kind.ToString(),
                "structural:\"none\" places a LINE-BASED family (CurveBased) on a horizontal line. A line family hosted on a wall, ceiling, floor or face is place_family_instance's host arm; a detail component is place_detail_component.");
        }
        if (kind == FamilyPlacementType.CurveDrivenStructural) return null;
        // TwoLevelsBased is accepted only for the column role; for beam or brace it is refused.
        if (structuralRole == "column" && kind == FamilyPlacementType.TwoLevelsBased) return null;
        return (kind.ToString(),
            "place_on_curve places CURVE-DRIVEN framing (beams/braces, CurveDrivenStructural) along a line, or a SLANTED structural column (TwoLevelsBased, structural:\"column\"). A point-based family goes through place_family_instance, and a hosted door/window through place_in_host.");
    }

    /// <summary>Resolve a level by element id or by exact (case-insensitive) name;
    /// fails closed on no match or an ambiguous name.</summary>
    public static Level ResolveLevel(Document doc, string levelRef)
    {
        var name = levelRef.Trim();
        // A numeric ref is tried as an element id first. If that id is not a level, the same text
        // falls back to a name match, so a level named "3" still resolves.
        var isId = long.TryParse(name, out var id);
        if (isId && doc.GetElement(new ElementId(id)) is Level byId)
            return byId;

        var matches = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
            .Where(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (matches.Count == 0)
            throw new InvalidOperationException(
                (isId ? $"No level with id {id} and no level named '{name}'. " : $"No level named '{name}'. ")
                + "query(resource=\"levels\") lists the model's levels.");
        // An ambiguous name never picks the first match.
        if (matches.Count > 1)
            throw new InvalidOperationException($"'{name}' matches {matches.Count} levels — pass the level id.");
        return matches[0];
    }

    /// <summary>Map a normalized structural token to its StructuralType; "auto"
    /// follows the family's category (columns, framing, foundations), else
    /// non-structural.</summary>
    public static StructuralType DeriveStructuralType(FamilySymbol symbol, string token) => token switch
    {
        "column" => StructuralType.Column,
        "beam" => StructuralType.Beam,
        "brace" => StructuralType.Brace,
        "footing" => StructuralType.Footing,
        "non_structural" => StructuralType.NonStructural,
        _ => symbol.Category?.BuiltInCategory switch
        {
            BuiltInCategory.OST_StructuralColumns => StructuralType.Column,
            BuiltInCategory.OST_StructuralFraming => StructuralType.Beam,
            BuiltInCategory.OST_StructuralFoundation => StructuralType.Footing,
            _ => StructuralType.NonStructural,
        },
    };

    /// <summary>
    /// A host with no category gives the empty string, not null.
    /// </summary>
    public static string HostCategoryName(Element host) => host.Category?.Name ?? "";

    /// <summary>Create curtain systems on the given faces and read back each
    /// system's panel and grid-line counts.</summary>
    public static Dictionary<string, object?> ApplyCreateCurtainSystem(
        Document doc, CurtainSystemType type, IReadOnlyList<Reference> faces, IReadOnlyList<long> hostIds)
    {
        var faceArray = new ReferenceArray();
        foreach (var face in faces)
            faceArray.Append(face);
        var created = doc.Create.NewCurtainSystem2(faceArray, type);
        // Grid and panel counts are read only after regeneration, so they reflect the laid-out
        // systems.
        using (var r = Regen.Time("PlacementService")) doc.Regenerate();

        var systems = new List<Dictionary<string, object?>>();
        foreach (var id in created)
        {
            // An id that does not resolve to a CurtainSystem is skipped, so systems can be shorter
            // than curtainSystemIds.
            if (doc.GetElement(id) is not CurtainSystem system) continue;
            int panels = 0, uLines = 0, vLines = 0;
            // A system can carry several grids, one per face, and the counts are summed across all
            // of them.
            foreach (CurtainGrid grid in system.CurtainGrids)
            {
                panels += grid.NumPanels;
                uLines += grid.NumULines;
                vLines += grid.NumVLines;
            }
            systems.Add(new Dictionary<string, object?>
            {
                ["elementId"] = id.Value,
                ["panelCount"] = panels,
                ["uGridLineCount"] = uLines,
                ["vGridLineCount"] = vLines,
            });
        }

        var ids = created.Select(i => i.Value).ToList();
        return new Dictionary<string, object?>
        {
            ["changed"] = ids.Count,
            ["curtainSystemIds"] = ids,
            ["typeName"] = type.Name,
            ["faceCount"] = faces.Count,
            ["hostIds"] = hostIds.Distinct().ToList(),
            ["systems"] = systems,
            ["changedIds"] = ids,
            ["note"] = "The grid layout (spacing, counts, justification) lives on the curtain system TYPE: duplicate_type and set_parameter change it. Panels and mullions are the type's too.",
        };
    }

    // Null when the family is adaptive (by placement type, or by the adaptive-family
    // check); otherwise its placement type, for the refusal.
    public static string? NotAdaptiveKind(FamilySymbol symbol)
    {
        try
        {
            // The placement type is checked first. The adaptive-family utility then catches
            // adaptive families whose placement type reads otherwise.
            if (symbol.Family.FamilyPlacementType == FamilyPlacementType.Adaptive) return null;
            return AdaptiveComponentFamilyUtils.IsAdaptiveComponentFamily(symbol.Family) ? null
                : symbol.Family.FamilyPlacementType.ToString();
        }
        catch { return null; } // a read failure must not invent a refusal out of thin air
    }

    /// <summary>The family's declared placement-point count, for the refusal's recovery.</summary>
    public static int AdaptivePlacementPointCount(FamilySymbol symbol) =>
        AdaptiveComponentFamilyUtils.GetNumberOfPlacementPoints(symbol.Family);

    /// <summary>
    /// Place an adaptive component and set its placement points in order, then read
    /// the points back so the caller sees where the family actually put them.
    /// </summary>
    public static Dictionary<string, object?> ApplyPlaceAdaptive(
        Document doc, FamilySymbol symbol, IReadOnlyList<(double X, double Y, double Z)> points, string units, double unitFactor)
    {
        // A symbol must be active before an instance of it can be placed. The extra regeneration
        // runs only on the first use of an inactive symbol.
        if (!symbol.IsActive)
        {
            symbol.Activate();
            using var r = Regen.Time("PlacementService"); doc.Regenerate();
        }
        var instance = AdaptiveComponentInstanceUtils.CreateAdaptiveComponentInstance(doc, symbol);

        // The returned ids map in order to the family's placement points.
        var ids = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(instance);
        // A count mismatch throws after the instance has already been created.
        if (ids.Count != points.Count)
            throw new InvalidOperationException(
                $"the created instance has {ids.Count} placement points but {points.Count} were sent; the write is rolled back");
        for (var i = 0; i < ids.Count; i++)
        {
            if (doc.GetElement(ids[i]) is not ReferencePoint rp)
                throw new InvalidOperationException($"placement point {i} is not a reference point; the write is rolled back");
            // Points are in internal feet and are assigned in the order the family numbers its
            // placement points.
            rp.Position = new XYZ(points[i].X, points[i].Y, points[i].Z);
        }
        // Regeneration lets the family's own constraints act before the positions are read back.
        using (var r2 = Regen.Time("PlacementService")) doc.Regenerate();
        var placed = new List<(double X, double Y, double Z)>(ids.Count);
        foreach (var id in ids)
        {
            var p = (doc.GetElement(id) as ReferencePoint)?.Position;
            // A point that cannot be read back is reported as NaN, so the list keeps one entry per
            // placement point.
            placed.Add(p == null ? (double.NaN, double.NaN, double.NaN) : (p.X, p.Y, p.Z));
        }
        return new Dictionary<string, object?>
        {
            ["changed"] = 1,
            ["elementId"] = instance.Id.Value,
            ["familyName"] = symbol.FamilyName,
            ["typeName"] = symbol.Name,
            ["category"] = symbol.Category?.Name,
            ["placementPointCount"] = ids.Count,
            ["placedPoints"] = AdaptiveArmPlan.PlacedWire(placed, unitFactor),
            ["placedUnits"] = units,
            // False means the family relocated a point; surfaced, not hidden.
            ["placedMatchesRequest"] = AdaptiveArmPlan.AllMatch(points, placed),
            ["changedIds"] = new List<long> { instance.Id.Value },
        };
    }

    /// <summary>Host-kind refusal — anything that is not a work-plane-based family
    /// (FamilyPlacementType.WorkPlaneBased); null = placeable on a face.</summary>
    public static string? NotFaceBasedKind(FamilySymbol symbol)
    {
        try
        {
            var kind = symbol.Family.FamilyPlacementType;
            // Only WorkPlaneBased passes; every other kind is returned by name for the refusal.
            return kind == FamilyPlacementType.WorkPlaneBased ? null : kind.ToString();
        }
        catch { return null; }
    }

    /// <summary>The command a face-hosted placement answers as in its messages.</summary>
    public static string CommandFor(FaceHostPlan.Request request) => "place_family_instance";

    // The deepest a nested-family walk goes before it stops and counts the planar
    // faces it skipped.
    private const int MaxInstanceDepth = 4;

    /// <summary>
    /// This overload discards the skipped-face count.
    /// </summary>
    public static List<(FaceHostPlan.Candidate Candidate, Reference Handle)> FaceCandidatesOf(Element host) =>
        FaceCandidatesOf(host, out _);

    /// <summary>
    /// Planar faces a host offers, with their references. A wall offers its exterior
    /// and interior side faces; a floor/ceiling/roof its top and bottom faces; then
    /// every planar face of the host's geometry, descending into nested instances up
    /// to MaxInstanceDepth. Faces below that depth are counted in facesSkippedDepth.
    /// </summary>
    public static List<(FaceHostPlan.Candidate Candidate, Reference Handle)> FaceCandidatesOf(
        Element host, out int facesSkippedDepth)
    {
        var skipped = 0;
        var doc = host.Document;
        var found = new List<(FaceHostPlan.Candidate, Reference)>();
        // Faces are deduplicated by their stable reference string. The wall and slab faces from
        // HostObjectUtils come back again in the geometry walk, and the first entry wins, so
        // role-tagged faces must be added before the walk or they would arrive untagged.
        var seen = new HashSet<string>();

        if (host is Wall wall)
        {
            foreach (var r in HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior))
                ClassifyOnElement("exterior", r);
            foreach (var r in HostObjectUtils.GetSideFaces(wall, ShellLayerType.Interior))
                ClassifyOnElement("interior", r);
        }
        else if (host is HostObject hostObject
            && (hostObject is Floor || hostObject is Ceiling || hostObject is RoofBase))
        {
            foreach (var r in HostObjectUtils.GetTopFaces(hostObject))
                ClassifyOnElement("top", r);
            foreach (var r in HostObjectUtils.GetBottomFaces(hostObject))
                ClassifyOnElement("bottom", r);
        }

        // ComputeReferences must be true. Without it f.Reference is null and ClassifyPlanarFace
        // drops every face found by the walk.
        var options = new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine };
        var geom = host.get_Geometry(options);
        if (geom != null)
            Walk(geom, Transform.Identity, 0);

        facesSkippedDepth = skipped;
        return found;

        void ClassifyPlanarFace(string? role, PlanarFace f, Reference? reference, Transform toModel)
        {
            // A face without a reference cannot host an instance, so it is not offered. The seen
            // set keeps the first role a face received.
            if (reference == null || !seen.Add(reference.ConvertToStableRepresentation(doc))) return;
            found.Add((new FaceHostPlan.Candidate(
                role,
                V(toModel.OfPoint(f.Origin)),
                V(toModel.OfVector(f.FaceNormal).Normalize())), reference));
        }

        void ClassifyOnElement(string? role, Reference r)
        {
            // Only planar side, top or bottom faces are kept. A curved wall side is dropped here.
            if (host.GetGeometryObjectFromReference(r) is PlanarFace f)
                ClassifyPlanarFace(role, f, r, Transform.Identity);
        }

        void Walk(GeometryElement geo, Transform toModel, int depth)
        {
            foreach (var g in geo)
            {
                switch (g)
                {
                    case Solid solid:
                        foreach (Face face in solid.Faces)
                            if (face is PlanarFace f)
                                ClassifyPlanarFace(null, f, f.Reference, toModel); // direct solids carry references
                        break;

                    case GeometryInstance gi:
                        // Symbol geometry is in the instance's own coordinates, so the walk
                        // composes toModel with gi.Transform before reading points and normals.
                        var symbol = gi.GetSymbolGeometry();
                        if (symbol == null) break;
                        // Only the descent is bounded, and a bounded stop is counted
                        // rather than hidden.
                        if (depth < MaxInstanceDepth)
                            Walk(symbol, toModel.Multiply(gi.Transform), depth + 1);
                        else
                            skipped += PlanarFacesUnder(symbol);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// This counts every planar face beneath the cut-off, recursively and without a depth limit. It
    /// also counts without the reference dedup, so facesSkippedDepth is a count of faces seen, not
    /// of unique faces.
    /// </summary>
    private static int PlanarFacesUnder(GeometryElement geometry)
    {
        var n = 0;
        foreach (var g in geometry)
        {
            switch (g)
            {
                case Solid solid:
                    foreach (Face face in solid.Faces)
                        if (face is PlanarFace) n++;
                    break;
                case GeometryInstance gi:
                    var sym = gi.GetSymbolGeometry();
                    if (sym != null) n += PlanarFacesUnder(sym);
                    break;
            }
        }
        return n;
    }

    private static FaceHostPlan.Vec V(XYZ p) => new(p.X, p.Y, p.Z);

    /// <summary>The host's along unit (direction of its location line), or
    /// null when there is no line to orient on.</summary>
    public static FaceHostPlan.Vec? HostAlong(Element host)
    {
        // Only a wall with a straight location line has a direction; a curved wall or any other
        // host gives null.
        if (host is Wall && host.Location is LocationCurve lc && lc.Curve is Line line)
            return V(line.Direction);
        return null;
    }

    public static Dictionary<string, object?> ApplyPlaceOnFace(
        Document doc, FamilySymbol symbol, Reference face, XYZ location, XYZ referenceDirection,
        long hostId, object? resolvedFace, string units, double unitFactor)
    {
        if (!symbol.IsActive)
        {
            symbol.Activate();
            using var r0 = Regen.Time("PlacementService"); doc.Regenerate();
        }
        var instance = doc.Create.NewFamilyInstance(face, location, referenceDirection, symbol);
        using (var r = Regen.Time("PlacementService")) doc.Regenerate();

        // Read back where the instance ACTUALLY sits on the face.
        var placedPt = (instance.Location as LocationPoint)?.Point;
        // Face placement reports a mismatch but never moves the instance, unlike ApplyPlace.
        var matches = placedPt != null && placedPt.IsAlmostEqualTo(location, PlacementTolFt);
        // unitFactor is feet per caller unit. With mm, 3.28084 ft / (1/304.8) gives 1000.0.
        double[]? inUnits(XYZ? p) => p == null ? null
            : new[] { Math.Round(p.X / unitFactor, 3), Math.Round(p.Y / unitFactor, 3), Math.Round(p.Z / unitFactor, 3) };

        return new Dictionary<string, object?>
        {
            ["changed"] = 1,
            ["elementId"] = instance.Id.Value,
            ["familyName"] = symbol.FamilyName,
            ["typeName"] = symbol.Name,
            ["category"] = symbol.Category?.Name,
            ["hostId"] = hostId,
            ["hostFace"] = resolvedFace,
            ["placedPoint"] = inUnits(placedPt),
            ["placedUnits"] = units,
            ["placedMatchesRequest"] = matches,
            // The read-back orientation of the placed instance.
            ["facingOrientation"] = Orientation(instance.FacingOrientation),
            ["handOrientation"] = Orientation(instance.HandOrientation),
            ["changedIds"] = new List<long> { instance.Id.Value },
        };
    }

    private static Dictionary<string, double> Orientation(XYZ v) => new()
    {
        ["x"] = Math.Round(v.X, 4), ["y"] = Math.Round(v.Y, 4), ["z"] = Math.Round(v.Z, 4),
    };

    /// <summary>Placement-fidelity tolerance, Revit's internal feet: the
    /// point we asked for vs. where the instance was read back (1 mm).</summary>
    private static readonly double PlacementTolFt = 1.0 / MmPerFoot;

    /// <summary>
    /// ONE creation write. A symbol that is not active is activated and the
    /// document regenerated once BEFORE NewFamilyInstance. After placement the
    /// instance is moved once by any measured offset from the requested point,
    /// and the true placed state is read back.
    /// </summary>
    public static Dictionary<string, object?> ApplyPlace(
        Document doc, FamilySymbol symbol, Level level, XYZ point,
        StructuralType structuralType, string units, double unitFactor)
    {
        if (!symbol.IsActive)
        {
            symbol.Activate();
            using var r0 = Regen.Time("PlacementService"); doc.Regenerate();
        }
        var instance = doc.Create.NewFamilyInstance(point, symbol, level, structuralType);
        using (var r = Regen.Time("PlacementService")) doc.Regenerate();

        // Rebase to the request by moving the instance ONCE by the measured error,
        // then read the TRUE placed state back.
        var zCorrected = false;
        var actual = (instance.Location as LocationPoint)?.Point;
        // Tolerance is 1 mm (1/304.8 ft). The instance moves at most once, and only when the
        // read-back misses the request by more than that.
        if (actual != null && !actual.IsAlmostEqualTo(point, PlacementTolFt))
        {
            // The move vector is request minus read-back. For example, a request at z 10.0 ft read
            // back at 9.5 ft moves the instance by (0, 0, 0.5). The move covers x and y errors
            // too, although the flag is named zCorrected.
            ElementTransformUtils.MoveElement(doc, instance.Id, point - actual);
            using var r = Regen.Time("PlacementService"); doc.Regenerate();
            zCorrected = true;
            actual = (instance.Location as LocationPoint)?.Point;
        }

        // Matching is checked again after the move, so a host or constraint that pulls the
        // instance back still yields false and the warning note.
        var matches = actual != null && actual.IsAlmostEqualTo(point, PlacementTolFt);
        var placedPoint = actual == null ? null
            : new[] { Math.Round(actual.X / unitFactor, 3), Math.Round(actual.Y / unitFactor, 3), Math.Round(actual.Z / unitFactor, 3) };

        return new Dictionary<string, object?>
        {
            ["changed"] = 1,
            ["elementId"] = instance.Id.Value,
            ["familyName"] = symbol.FamilyName,
            ["typeName"] = symbol.Name,
            ["category"] = symbol.Category?.Name,
            ["level"] = level.Name,
            ["structuralType"] = structuralType.ToString(),
            ["placedPoint"] = placedPoint,
            ["placedUnits"] = units,
            ["zCorrected"] = zCorrected,
            ["placedMatchesRequest"] = matches,
            ["changedIds"] = new List<long> { instance.Id.Value },
            ["note"] = matches
                ? "read_instance_params(elementId) reads the placed instance's full parameter roster."
                : "PLACED LOCATION DIFFERS FROM THE REQUEST (a host or constraint pinned it) — verify with get_element_geometry before building on it.",
        };
    }

    /// <summary>The wall a hosted insert belongs in. Fails CLOSED on anything that
    /// is not a basic Wall.</summary>
    public static Wall ResolveHostWall(Document doc, long hostId)
    {
        if (doc.GetElement(new ElementId(hostId)) is not Wall wall)
            throw new InvalidOperationException(
                $"Element {hostId} is not a wall — place_in_host hosts doors/windows on a Wall. "
                + "query(resource=\"elements\", category=\"walls\") lists the model's walls.");
        RequireBasicWall(wall, "place_in_host", "hosted inserts");
        return wall;
    }

    /// <summary>
    /// A hosted INSERT (door/window/opening) needs a BASIC wall: curtain and stacked
    /// walls are refused (fail-closed). A wall type that cannot be read is not refused.
    /// </summary>
    public static void RequireBasicWall(Wall wall, string verb, string whatFails)
    {
        WallKind kind;
        // An unreadable wall type is let through rather than refused.
        try { kind = wall.WallType.Kind; }
        catch { return; } // a type that cannot be read must not invent a refusal
        if (kind == WallKind.Curtain || kind == WallKind.Stacked)
            throw new InvalidOperationException(
                $"{verb}: wall {wall.Id.Value} is a {kind.ToString().ToLowerInvariant()} wall — {whatFails} "
                + "aren't supported on it (a curtain wall takes a curtain-wall door by panel swap, and neither "
                + "curtain nor stacked walls accept a rectangular cut). Target a basic wall.");
    }

    /// <summary>Resolve WHERE on the host: an explicit along-the-line offset wins,
    /// else the point is projected onto the wall's location line at the line's own
    /// elevation. Fail-closed past the host projection budget: a point off the wall
    /// is a missed host, not a placement to snap.</summary>
    public static (XYZ Point, double Projection) ResolveHostPoint(
        Wall wall, XYZ? requestedPoint, double? offsetAlongFt)
    {
        var curve = (wall.Location as LocationCurve)?.Curve
            ?? throw new InvalidOperationException($"Wall {wall.Id.Value} has no location line to host on.");

        // An offset wins over a point and returns a projection of 0.0. ApplyPlaceInHost keys its
        // note on projectionMm > 0, so the offset path gets the "given position" note.
        if (offsetAlongFt is { } along)
        {
            // The offset is in feet, and Evaluate takes a normalized 0..1 parameter. For example,
            // 2 ft along an 8 ft wall evaluates at 0.25. Both ends are accepted, and a length near
            // zero evaluates at 0.
            var len = curve.Length;
            if (along < 0 || along > len)
                throw new InvalidOperationException(
                    $"place_in_host: hostOffsetMm {Math.Round(along * MmPerFoot)} mm is off wall {wall.Id.Value} — "
                    + $"the wall is {Math.Round(len * MmPerFoot)} mm long, so the offset must "
                    + "be between 0 and that length (fail-closed, not silently snapped to a wall end).");
            // Evaluate is 0..1 PARAMETERIZED, not feet — normalize by length.
            return (curve.Evaluate(len <= 1e-9 ? 0.0 : along / len, normalized: true), 0.0);
        }

        if (requestedPoint is null)
            throw new InvalidOperationException(
                "place_in_host needs 'point' {x, y, z} or 'hostOffsetMm' to locate the insert on the wall.");
        // The point's own z is replaced by the z at the start of the wall's location line. The
        // distance tested against the budget is therefore a plan distance.
        var levelZ = curve.GetEndPoint(0).Z;
        var onLevel = new XYZ(requestedPoint.X, requestedPoint.Y, levelZ);
        var projection = curve.Project(onLevel)
            ?? throw new InvalidOperationException($"Could not project the point onto wall {wall.Id.Value}.");
        // The budget is half the wall's thickness plus 150 mm.
        var budgetFt = GeometryWritePlan.HostProjectionBudgetFt(wall.Width);
        // Worked example: a 200 mm wall gives a budget of 100 + 150 = 250 mm, so a point 260 mm
        // off the line is refused.
        if (projection.Distance > budgetFt)
            throw new InvalidOperationException(
                $"place_in_host: the point is {Math.Round(projection.Distance * MmPerFoot)} mm off wall {wall.Id.Value}'s "
                + $"line — past the {Math.Round(budgetFt * MmPerFoot)} mm limit (half the "
                + $"{Math.Round(wall.Width * MmPerFoot)} mm thickness + 150 mm; fail-closed). Give a "
                + "point on the wall, or use hostOffsetMm to place along it.");
        // The point stays in internal feet, while the distance is returned in mm rounded to 0.1.
        return (projection.XYZPoint, Math.Round(projection.Distance * MmPerFoot, 1));
    }

    /// <summary>Place a hosted insert into a wall, apply the requested flips and
    /// sill height, and read back where it actually landed.</summary>
    public static Dictionary<string, object?> ApplyPlaceInHost(
        Document doc, FamilySymbol symbol, Wall host, Level level, XYZ placePoint,
        double projectionMm, bool flipFacing, bool flipHand, double? sillFt, string units, double unitFactor)
    {
        if (!symbol.IsActive)
        {
            symbol.Activate();
            using var r0 = Regen.Time("PlacementService"); doc.Regenerate();
        }
        var instance = doc.Create.NewFamilyInstance(placePoint, symbol, host, level, StructuralType.NonStructural);
        using (var r = Regen.Time("PlacementService")) doc.Regenerate();

        // Flip ONLY when asked. Best-effort: an instance that cannot flip reports
        // its state as-is.
        var flippedFacing = flipFacing && instance.flipFacing();
        var flippedHand = flipHand && instance.flipHand();
        if (sillFt is { } sill)
        {
            // Best-effort write; the read-back below says what landed.
            var sillParam = instance.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
            // The sill is in internal feet. A missing or read-only parameter is left alone, and
            // the read-back below shows what is in effect.
            if (sillParam is { IsReadOnly: false }) sillParam.Set(sill);
        }
        // The extra regeneration runs only when a flip or sill write was attempted.
        if (flipFacing || flipHand || sillFt is not null)
        {
            using var r2 = Regen.Time("PlacementService"); doc.Regenerate();
        }

        // Read back where the instance ACTUALLY sits — a host snaps, so this is the
        // truth about the wall, not the caller's assumption.
        var placedPt = (instance.Location as LocationPoint)?.Point;
        var sillActual = instance.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
        // The sill is null when the family has no value or it is not stored as a double. Otherwise
        // it is converted to mm and rounded to 0.1.
        double? sillInEffectMm = sillActual is { HasValue: true, StorageType: StorageType.Double }
            ? Math.Round(sillActual.AsDouble() * MmPerFoot, 1) : null;
        return new Dictionary<string, object?>
        {
            ["changed"] = 1,
            ["elementId"] = instance.Id.Value,
            ["familyName"] = symbol.FamilyName,
            ["typeName"] = symbol.Name,
            ["category"] = symbol.Category?.Name,
            ["hostId"] = host.Id.Value,
            ["level"] = level.Name,
            ["placedPoint"] = InUnits(placedPt, unitFactor),
            ["placedUnits"] = units,
            // The projection distance is the caller's evidence the point sat IN the wall.
            ["projectionMm"] = projectionMm,
            // Where the door/window actually faces now.
            ["facingOrientation"] = UnitVec(instance.FacingOrientation),
            ["handOrientation"] = UnitVec(instance.HandOrientation),
            ["facingFlipped"] = instance.FacingFlipped,
            ["handFlipped"] = instance.HandFlipped,
            ["flipFacingRequested"] = flipFacing,
            ["flipHandRequested"] = flipHand,
            ["flipFacingApplied"] = flippedFacing,
            ["flipHandApplied"] = flippedHand,
            // The read-back sill; null when the family has no Sill Height parameter.
            ["sillInEffectMm"] = sillInEffectMm,
            ["changedIds"] = new List<long> { instance.Id.Value, host.Id.Value },
            ["note"] = projectionMm > 0
                ? $"Hosted into wall {host.Id.Value}; the point was projected {projectionMm} mm onto the wall "
                  + "line. facingOrientation/handOrientation are the read-back swing vectors; flip flags are the "
                  + "actual post-flip state (a family that can't flip reports *Applied:false)."
                : $"Hosted into wall {host.Id.Value} at the given position along the wall. "
                  + "facingOrientation/handOrientation are the read-back swing vectors; flip flags are the actual post-flip state.",
        };
    }

    /// <summary>
    /// Place a family along a line: curve-driven framing (with cross-section
    /// rotation, z justification and optional join disallow) or, for structural
    /// "none", a line-based family. The placed curve, level and orientation are
    /// read back.
    /// </summary>
    public static Dictionary<string, object?> ApplyPlaceOnCurve(
        Document doc, FamilySymbol symbol, Level level, XYZ start, XYZ end,
        StructuralType structuralType, double rotationDeg, int zJustCode, bool disallowJoin, string units, double unitFactor)
    {
        if (!symbol.IsActive)
        {
            symbol.Activate();
            using var r0 = Regen.Time("PlacementService"); doc.Regenerate();
        }
        // Line.CreateBound rejects coincident or near-coincident endpoints, so a zero-length
        // request fails before any instance exists.
        var curve = Line.CreateBound(start, end);
        var instance = doc.Create.NewFamilyInstance(curve, symbol, level, structuralType);
        using (var r = Regen.Time("PlacementService")) doc.Regenerate();
        // NonStructural comes only from the "none" token in DeriveCurveStructuralType, so this
        // flag marks the line-based branch.
        var lineBased = structuralType == StructuralType.NonStructural;

        // ROTATION applies ONLY to framing — a line-based family's cross section is
        // its own.
        var actualRotation = instance.get_Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE);
        // A rotation of 0 leaves the family's own angle untouched. Other values are converted to
        // radians, so 90° is written as about 1.5708.
        if (!lineBased && rotationDeg != 0 && actualRotation is { IsReadOnly: false })
            actualRotation.Set(rotationDeg * Math.PI / 180.0);

        // Vertical justification: 0=Top, 1=Center, 2=Origin, 3=Bottom.
        var justification = instance.get_Parameter(BuiltInParameter.Z_JUSTIFICATION);
        // Justification is always written for framing, even when it is the default center code 1.
        if (!lineBased && justification is { IsReadOnly: false }) justification.Set(zJustCode);

        // DisallowJoinAtEnd takes end index 0 for the start and 1 for the end of the curve.
        if (!lineBased && disallowJoin)
        {
            try
            {
                StructuralFramingUtils.DisallowJoinAtEnd(instance, 0);
                StructuralFramingUtils.DisallowJoinAtEnd(instance, 1);
            }
            catch { /* a framing type may refuse the call — the read-back still reports the request */ }
        }
        // A single regeneration after all cross-section writes, so the read-back below sees them
        // together.
        using (var r2 = Regen.Time("PlacementService")) doc.Regenerate();

        var placedCurve = (instance.Location as LocationCurve)?.Curve;
        var placedLevelParam = instance.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM)?.AsElementId();
        // An unset or invalid level id reads as a null name.
        string? placedLevelName = placedLevelParam is { } lid && lid != ElementId.InvalidElementId
            ? doc.GetElement(lid)?.Name
            : null;
        var (reportedLevel, requestedLevel, levelWarning) =
            BeamLevelPlan.ReadBackLevel(level.Name, placedLevelName);
        // The read-back is converted from radians to degrees and rounded to 3 places; it is null
        // when the value is absent or not a double.
        double? actualRotDeg = actualRotation is { HasValue: true, StorageType: StorageType.Double }
            ? Math.Round(actualRotation.AsDouble() * 180.0 / Math.PI, 3) : null;
        int? actualZJust = justification is { HasValue: true } ? justification.AsInteger() : null;

        var result = new Dictionary<string, object?>
        {
            ["changed"] = 1,
            ["elementId"] = instance.Id.Value,
            ["familyName"] = symbol.FamilyName,
            ["typeName"] = symbol.Name,
            ["category"] = symbol.Category?.Name,
            ["level"] = reportedLevel,
            ["requestedLevel"] = requestedLevel,
            ["structuralType"] = structuralType.ToString(),
            ["placedStart"] = InUnits(placedCurve?.GetEndPoint(0), unitFactor),
            ["placedEnd"] = InUnits(placedCurve?.GetEndPoint(1), unitFactor),
            ["placedUnits"] = units,
            ["actualLengthMm"] = placedCurve == null ? null : Math.Round(placedCurve.Length * MmPerFoot, 3),
            // The endpoint elevations and section orientation are READ BACK.
            ["end0ElevationMm"] = ReadDoubleMm(instance, BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION),
            ["end1ElevationMm"] = ReadDoubleMm(instance, BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION),
            ["crossSectionRotationDeg"] = actualRotDeg,
            ["requestedRotationDeg"] = lineBased ? null : (double?)rotationDeg,
            ["zJustificationInEffect"] = lineBased ? null : actualZJust,
            ["requestedZJustification"] = lineBased ? null : (int?)zJustCode,
            ["joinDisallowed"] = lineBased ? null : (bool?)disallowJoin,
            ["changedIds"] = new List<long> { instance.Id.Value },
            ["note"] = lineBased
                ? "placedStart/placedEnd are the READ-BACK curve endpoints of a LINE-BASED family "
                  + "(structural:\"none\"). zJustificationInEffect, requestedZJustification, "
                  + "requestedRotationDeg and joinDisallowed are framing-only and read null. "
                  + "end0ElevationMm, end1ElevationMm and crossSectionRotationDeg are READ from "
                  + "the instance and are null unless the family carries them. "
                  + "levelElevationMm / levelProjectElevationMm are the level's two datums "
                  + "(FER-704); the curve's z is the caller's internal z."
                : "placedStart/placedEnd are the READ-BACK curve endpoints; end0/end1ElevationMm "
                  + "are the framing end elevations; crossSectionRotationDeg + zJustificationInEffect "
                  + "are the read-back cross-section orientation (the PRP-011 flat-header lesson). "
                  + $"Join was {(disallowJoin ? "disallowed at both ends (no auto-join)." : "left at Revit's default.")}",
        };
        // Only the line-based branch reports the level's two elevations, rounded to 0.001 mm.
        if (lineBased)
        {
            // The level's two datums, in mm.
            result["levelElevationMm"] = Math.Round(level.Elevation * MmPerFoot, 3);
            result["levelProjectElevationMm"] = Math.Round(level.ProjectElevation * MmPerFoot, 3);
        }
        // The warnings key is present only when the level read-back produced one.
        if (levelWarning != null) result["warnings"] = new List<string> { levelWarning };
        return result;
    }

    // ---- reads --------------------------------------------------------

    private static double[]? InUnits(XYZ? p, double unitFactor) =>
        p == null ? null
            : new[] { Math.Round(p.X / unitFactor, 3), Math.Round(p.Y / unitFactor, 3), Math.Round(p.Z / unitFactor, 3) };

    /// <summary>
    /// Rounded to 4 places, so a unit vector reads like 0.7071.
    /// </summary>
    private static double[]? UnitVec(XYZ? v) =>
        v == null ? null : new[] { Math.Round(v.X, 4), Math.Round(v.Y, 4), Math.Round(v.Z, 4) };

    private static double? ReadDoubleMm(Element e, BuiltInParameter bip)
    {
        var p = e.get_Parameter(bip);
        // The value is converted from feet to mm and rounded to 0.1; it is null when absent or not
        // a double.
        return p is { HasValue: true, StorageType: StorageType.Double }
            ? Math.Round(p.AsDouble() * MmPerFoot, 1) : null;
    }

    /// <summary>
    /// The parameter roster of a placed element: instance parameters from the
    /// element itself, type parameters from its element type — one roster, each
    /// row marked instance or type, capped per source.
    /// </summary>
    public static Dictionary<string, object?> ReadInstanceParams(Document doc, long elementId)
    {
        var el = doc.GetElement(new ElementId(elementId))
            ?? throw new InvalidOperationException($"No element {elementId} in this document.");
        // An element without a type yields an invalid id, and type stays null.
        var typeId = el.GetTypeId();
        var type = typeId != null && typeId != ElementId.InvalidElementId ? doc.GetElement(typeId) : null;

        var instRows = ReadRows(el, true, out var instTotal);
        // The type's out total is discarded; typeParamCount comes from Parameters.Size instead.
        var typeRows = type == null ? new() : ReadRows(type, false, out var typeTotal);
        var typeParamCount = type?.Parameters.Size ?? 0;

        var result = new Dictionary<string, object?>
        {
            ["elementId"] = elementId,
            ["category"] = el.Category?.Name,
            ["typeName"] = (type as ElementType)?.Name ?? type?.Name,
            ["level"] = (doc.GetElement(el.LevelId) as Level)?.Name,
            ["parameters"] = instRows.Concat(typeRows).ToList(),
            ["instanceParamCount"] = instTotal,
            ["typeParamCount"] = typeParamCount,
            ["truncated"] = instTotal > instRows.Count || typeParamCount > typeRows.Count,
            ["units"] = "value for doubles = Revit internal units (decimal feet for lengths); valueString = display units",
        };
        // Family, symbol and host fields are added only for family instances.
        if (el is FamilyInstance fi)
        {
            result["familyName"] = fi.Symbol?.FamilyName;
            result["symbolId"] = fi.Symbol?.Id.Value;
            result["hostId"] = fi.Host?.Id.Value;
            result["hostCategory"] = fi.Host?.Category?.Name;
        }
        return result;
    }

    private static List<Dictionary<string, object?>> ReadRows(Element source, bool isInstance, out int total)
    {
        var rows = new List<Dictionary<string, object?>>();
        total = 0;
        foreach (Parameter p in source.Parameters)
        {
            // total counts before the name filter, so nameless parameters are included in it.
            total++;
            // continue rather than break, so total still counts every parameter past the cap.
            if (rows.Count >= ParamCap) continue;
            var name = p.Definition?.Name;
            if (string.IsNullOrEmpty(name)) continue;
            Guid? guid = null;
            // Reading the GUID is guarded, and a throw leaves guid null.
            if (p.IsShared) { try { guid = p.GUID; } catch { /* shared without a GUID view */ } }
            var internalDef = p.Definition as InternalDefinition;
            rows.Add(new Dictionary<string, object?>
            {
                ["name"] = name,
                ["isInstance"] = isInstance,
                ["isShared"] = p.IsShared,
                ["guid"] = guid?.ToString(),
                ["storageType"] = StorageToken(p.StorageType),
                ["isReadOnly"] = p.IsReadOnly,
                ["builtIn"] = internalDef != null && internalDef.BuiltInParameter != BuiltInParameter.INVALID
                    ? internalDef.BuiltInParameter.ToString() : null,
                ["spec"] = SafeTypeId(p),
                // The parameter's group label; null when it has none.
                ["groupName"] = SafeGroupName(p),
                ["value"] = ReadRaw(p),
                ["valueString"] = SafeValueString(p),
            });
        }
        return rows;
    }

    /// <summary>
    /// The unit-independent value: doubles are Revit internal units (decimal
    /// feet); valueString carries the display form. ElementId-typed params
    /// report the referenced element id.
    /// </summary>
    private static object? ReadRaw(Parameter p)
    {
        // A parameter without a value reads null, whatever its storage type.
        if (!p.HasValue) return null;
        try
        {
            return p.StorageType switch
            {
                StorageType.Double => Math.Round(p.AsDouble(), 6),
                StorageType.Integer => p.AsInteger(),
                StorageType.String => p.AsString(),
                StorageType.ElementId => p.AsElementId().Value,
                _ => null,
            };
        }
        catch { return null; }
    }

    private static string StorageToken(StorageType t) => t switch
    {
        StorageType.Double => "double",
        StorageType.Integer => "integer",
        StorageType.String => "string",
        StorageType.ElementId => "elementId",
        _ => "none",
    };

    private static string? SafeGroupName(Parameter p)
    {
        try
        {
            var groupId = p.Definition?.GetGroupTypeId();
            // An empty group id gives null rather than a label.
            return groupId == null || groupId.Empty() ? null : LabelUtils.GetLabelForGroup(groupId);
        }
        catch { return null; }
    }

    private static string? SafeTypeId(Parameter p)
    {
        try
        {
            var dataType = p.Definition?.GetDataType();
            // An empty data type gives null rather than a type id string.
            return dataType == null || dataType.Empty() ? null : dataType.TypeId;
        }
        catch { return null; }
    }

    private static string? SafeValueString(Parameter p)
    {
        // A throw from AsValueString reads as null.
        try { return p.AsValueString(); }
        catch { return null; }
    }
}
