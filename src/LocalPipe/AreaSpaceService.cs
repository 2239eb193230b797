using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary><c>create_area_space</c> — see <see cref="AreaSpacePlan"/>. Create-only Areas/Spaces:
/// the handler resolves and validates up front → optional boundary lines →
/// <see cref="Document.NewArea"/>/<see cref="Document.NewSpace"/> → apply name/number →
/// <c>Regenerate()</c> → fresh reads.</summary>
internal static class AreaSpaceService
{
    /// <summary>
    /// 304.8 mm per foot. For example, an At.X of 10 ft is reported as 3048.0 mm in placedAtMm.
    /// </summary>
    private const double MmPerFoot = 304.8;
    /// <summary>
    /// For example, an area of 100 ft² becomes 9.290304 m² and is reported as 9.2903 after rounding
    /// to four decimals.
    /// </summary>
    private const double SqMetrePerSqFoot = 0.09290304;           // ft² → m² (exact: (0.3048 m)²/ft²)
    /// <summary>
    /// For example, a space volume of 1000 ft³ is reported as 28.3168 m³.
    /// </summary>
    private const double CubicMetrePerCubicFoot = 0.028316846592; // ft³ → m³ (exact: (0.3048 m)³/ft³)

    /// <summary>Validated document context or exactly one refusal (never mutates).
    /// <b>Area</b>: the level's plan view BY the chosen scheme (areas are per scheme+level — read,
    /// never created). <b>Space</b>: level only.</summary>
    internal static Resolved Resolve(Document doc, AreaSpacePlan.Request req)
    {
        // The level is resolved first, so a bad level is refused before any scheme or plan check,
        // for both kinds.
        Level level = ResolveLevelOrRefuse(doc, req.LevelRef);

        // Returning here keeps spaces independent of area schemes: a document with no scheme or
        // several schemes still accepts a space.
        if (req.Kind == "space")
        {
            return new Resolved(level, null, null); // spaces need no plan view or scheme
        }

        AreaScheme scheme = ResolveScheme(doc, req.AreaSchemeRef);

        // The plan view is FOUND by (scheme, level) and never created: when several plan views share
        // a level the FIRST BY ASCENDING ELEMENT ID is used. No plan for this level → one refusal
        // naming the fix: create the area plan, then retry.
        ViewPlan? plan = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewPlan))
            .Cast<ViewPlan>()
            // non-template area plan whose scheme AND generating level both match (either
            // null ⇒ mismatch)
            .Where(v => !v.IsTemplate
                        && v.ViewType == ViewType.AreaPlan
                        && v.AreaScheme?.Id == scheme.Id
                        && v.GenLevel?.Id == level.Id)
            .OrderBy(v => v.Id.Value)
            .FirstOrDefault();

        if (plan is null)
        {
            throw PredicateRefusal.Refused("area_plan_view_missing",
                $"There is no area plan for scheme “{scheme.Name}” on level “{level.Name}”, and this verb does not create views. " +
                "Create the area plan first, then call again. Nothing was written.",
                new Dictionary<string, object?> { ["level"] = Brief(level), ["areaScheme"] = new Dictionary<string, object?> { ["id"] = scheme.Id.Value, ["name"] = scheme.Name } });
        }

        return new Resolved(level, scheme, plan);
    }

    /// <summary>By name or numeric id, else one refusal with the level inventory.</summary>
    internal static Level ResolveLevelOrRefuse(Document doc, string levelRef)
    {
        try
        {
            return PlacementService.ResolveLevel(doc, levelRef);
        }
        catch (InvalidOperationException e)
        {
            // Only InvalidOperationException becomes a refusal; any other exception from the
            // lookup propagates. The inventory lists every level by ascending project elevation.
            List<object?> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.ProjectElevation).Select(l => (object?)Brief(l)).ToList();
            throw PredicateRefusal.Refused("level_not_found", e.Message + " Nothing was written.",
                new Dictionary<string, object?> { ["level"] = levelRef, ["levels"] = levels });
        }
    }

    /// <summary>By name or numeric id, else exactly one scheme (id ascending), else one refusal —
    /// never a guess: the area calculation standard is a real modelling decision.</summary>
    internal static AreaScheme ResolveScheme(Document doc, string? schemeRef)
    {
        // candidate list (ascending id) BEFORE the matching
        List<AreaScheme> all = new FilteredElementCollector(doc).OfClass(typeof(AreaScheme))
            .Cast<AreaScheme>().OrderBy(s => s.Id.Value).ToList();
        // Built from the full list before matching, so every refusal names all schemes, not only
        // the matches.
        List<object?> candidates = all.Select(s => (object?)new Dictionary<string, object?> { ["id"] = s.Id.Value, ["name"] = s.Name }).ToList();

        // numeric id first, then exactly one name match (ordinal-ignore-case); refusals carry the inventory
        List<AreaScheme> matches = schemeRef is null
            ? all
            : (long.TryParse(schemeRef, out long id) && all.FirstOrDefault(s => s.Id.Value == id) is AreaScheme byId
                ? new List<AreaScheme> { byId }
                : all.Where(s => string.Equals(s.Name, schemeRef, StringComparison.OrdinalIgnoreCase)).ToList());

        // With no reference, every scheme is a match: a single scheme becomes the default, and
        // zero or several refuse. A number that is no scheme's id falls through to name matching.
        if (matches.Count == 1)
        {
            return matches[0];
        }

        // DropNulls removes the areaScheme key when no reference was given, leaving only the
        // candidates.
        Dictionary<string, object?> context = MepCurvePlan.DropNulls(new Dictionary<string, object?> { ["areaScheme"] = schemeRef, ["candidates"] = candidates });
        if (matches.Count == 0)
        {
            throw PredicateRefusal.Refused("area_scheme_not_found",
                schemeRef is null ? "The document has no area scheme. Nothing was written." : $"No area scheme matches “{schemeRef}”. Nothing was written.",
                context);
        }

        throw PredicateRefusal.Refused("area_scheme_ambiguous",
            schemeRef is null
                ? $"The document has {matches.Count} area schemes; pass 'areaScheme' (name or id). Nothing was written."
                : $"“{schemeRef}” matches {matches.Count} area schemes; pass the id. Nothing was written.",
            context);
    }

    /// <summary>
    /// Elevation stays in feet, rounded to six decimals.
    /// </summary>
    private static Dictionary<string, object?> Brief(Level l) => new()
    {
        ["id"] = l.Id.Value, ["name"] = l.Name, ["elevationFt"] = Math.Round(l.ProjectElevation, 6),
    };

    internal static Dictionary<string, object?> Apply(Document doc, AreaSpacePlan.Request req, Resolved r)
    {
        // Only X and Y are used, in feet; the level supplies the height.
        UV point = new UV(req.At.X, req.At.Y);
        bool isSpace = req.Kind == "space";

        // Counts boundary lines only; the area or space itself is not counted here.
        int created = 0;
        List<long> changed = new();

        // A null from NewSpace/NewArea becomes an InvalidOperationException; a throw propagates.
        SpatialElement element;
        if (isSpace)
        {
            element = doc.Create.NewSpace(r.Level, point)
                      ?? throw new InvalidOperationException($"NewSpace returned null on level '{r.Level.Name}' — the point may be outside the model's bounds.");
        }
        else
        {
            if (req.Boundary is not null)
            {
                // Every line's sketch plane sits at EXACTLY the level elevation.
                double z = r.Level.ProjectElevation;
                // One plane is shared by all lines, and every endpoint gets the same z so each
                // line lies in it.
                SketchPlane sketch = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, z)));
                IReadOnlyList<GeometryWritePlan.Pt> ring = req.Boundary.Outer;
                for (int i = 0; i < ring.Count; i++)
                {
                    GeometryWritePlan.Pt a = ring[i];
                    // The modulo wraps the last point back to the first, closing the ring. Four
                    // points give four lines, the last running from point 3 to point 0.
                    GeometryWritePlan.Pt b = ring[(i + 1) % ring.Count];
                    ModelCurve line = doc.Create.NewAreaBoundaryLine(sketch, Line.CreateBound(new XYZ(a.X, a.Y, z), new XYZ(b.X, b.Y, z)), r.AreaPlan);
                    changed.Add(line.Id.Value);
                    created++;
                }
            }

            // AreaPlan is non-null here because Resolve either returns a plan for the area kind or
            // refuses.
            element = doc.Create.NewArea(r.AreaPlan!, point)
                      ?? throw new InvalidOperationException("NewArea returned null — nothing encloses the point in this area plan (UNPROVED: Revit may instead return an area with Area = 0).");
        }

        // A missing or read-only parameter is skipped without error. The response reads the values
        // back, so the caller sees what was actually stored.
        if (req.Name is not null)
        {
            Parameter? name = element.get_Parameter(BuiltInParameter.ROOM_NAME);
            if (name is not null && !name.IsReadOnly)
            {
                name.Set(req.Name);
            }
        }

        if (req.Number is not null)
        {
            Parameter? number = element.get_Parameter(BuiltInParameter.ROOM_NUMBER);
            if (number is not null && !number.IsReadOnly)
            {
                number.Set(req.Number);
            }
        }

        // Name and number are set before this single regeneration so that one pass covers them and
        // the placement. Area and Volume are read only afterwards.
        using (Revit.Regen.Time("AreaSpaceService"))
        {
            doc.Regenerate();
        } // AFTER placement, before reading Area
        double area = element.Area;
        // The threshold is in ft². Anything at or below 1e-6 counts as unenclosed and is reported
        // as 0 m².
        bool enclosed = area > 1e-6;

        // The created element's phase by NAME.
        ElementId? phaseId = element.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId();
        // An invalid or missing phase id yields null, and DropNulls then removes the phase key.
        string? phase = phaseId is not null && phaseId != ElementId.InvalidElementId ? doc.GetElement(phaseId)?.Name : null;

        // An unenclosed space may sit inside an existing space: look for another space with Area > 0
        // containing the point one foot above the level. Spaces only.
        Space? redundantWith = null;
        if (!enclosed && element is Space)
        {
            // Lifted one foot so the probe lies within the space's height rather than on the level
            // plane.
            XYZ probe = new XYZ(req.At.X, req.At.Y, r.Level.ProjectElevation + 1.0);
            // The new space is excluded by id, and zero-area spaces are skipped, so two unenclosed
            // spaces never mark each other redundant.
            redundantWith = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_MEPSpaces).WhereElementIsNotElementType().Cast<Space>()
                .FirstOrDefault(s => s.Id != element.Id && s.Area > 1e-6 && s.IsPointInSpace(probe));
        }

        string note = enclosed
            ? ""
            : redundantWith is not null
                ? $"REDUNDANT space (Area = 0): the point is already inside space id {redundantWith.Id.Value}. Delete this one instead of adding bounds."
                : isSpace
                    ? "Space placed but NOT ENCLOSED (Area = 0): no closed boundary of room-bounding elements surrounds the point."
                    : "Area placed but NOT ENCLOSED (Area = 0): no closed loop of area boundary lines (or scheme-bounding walls) surrounds the point. Pass 'boundary' or draw boundary lines, then the area resolves.";

        Dictionary<string, object?> o = new()
        {
            ["changed"] = 1,
            ["kind"] = req.Kind,
            ["elementId"] = element.Id.Value,
            ["level"] = r.Level.Name,
            ["name"] = element.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString(),
            ["number"] = element.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString(),
            ["phase"] = phase,
            ["enclosed"] = enclosed,
            ["areaM2"] = enclosed ? Math.Round(area * SqMetrePerSqFoot, 4) : 0.0,
            ["placedAtMm"] = new[] { Math.Round(req.At.X * MmPerFoot, 1), Math.Round(req.At.Y * MmPerFoot, 1) },
        };

        // Spaces report redundancy and volume; areas report scheme, view and boundary-line count
        // instead.
        if (element is Space s)
        {
            o["redundant"] = !enclosed && redundantWith is not null;
            o["volumeM3"] = Math.Round(s.Volume * CubicMetrePerCubicFoot, 4);
        }
        else
        {
            o["areaScheme"] = new Dictionary<string, object?> { ["id"] = r.Scheme!.Id.Value, ["name"] = r.Scheme!.Name };
            o["viewId"] = r.AreaPlan!.Id.Value;
            o["boundaryLinesCreated"] = created;
            // Marks that the scheme was taken as the document's only scheme rather than named by
            // the caller.
            if (req.AreaSchemeRef is null)
            {
                o["defaulted"] = new[] { "areaScheme" };
            }
        }

        // The area or space id comes first, followed by the boundary line ids in ring order.
        o["changedIds"] = new List<long> { element.Id.Value }.Concat(changed).ToList();
        o["note"] = note;
        return MepCurvePlan.DropNulls(o);
    }

    private static string Label(string kind) => kind == "space" ? "Space" : "Area";

    /// <summary>
    /// Scheme and AreaPlan are null only for spaces; the area path dereferences both with the
    /// null-forgiving operator.
    /// </summary>
    internal sealed record Resolved(Level Level, AreaScheme? Scheme, ViewPlan? AreaPlan);
}
