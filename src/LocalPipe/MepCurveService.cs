using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// MEP line runs. Create a pipe / duct / conduit / cable tray / flex_duct /
/// flex_pipe between two world points on a resolved level, with a resolved
/// system type (pipes and ducts) and curve type, optionally set a size, and
/// read back the curve, the level, the type and the end points.
///
/// Type resolution: one candidate → proceed; none, or more than one, → refuse
/// and list. Nothing is written on any refusal.
///
/// Requested dimensions arrive in feet; every reply reports millimetres:
/// <c>startMm</c>, <c>endMm</c>, <c>lengthMm</c>, <c>diameterMm</c>,
/// <c>widthMm</c>, <c>heightMm</c>. A read-back that differs from the request
/// is reported under <c>deviation</c>.
/// </summary>
internal static class MepCurveService
{
    /// <summary>
    /// Exact conversion, so 10 ft is 3048 mm; half a millimetre is about 0.00164 ft and one
    /// millimetre about 0.00328 ft.
    /// </summary>
    private const double MmPerFoot = 304.8;
    /// <summary>Half a millimetre in feet — the size read-back tolerance.</summary>
    private const double SizeToleranceFt = 0.5 / MmPerFoot;
    /// <summary>One millimetre in feet — the endpoint comparison.</summary>
    private const double EndpointToleranceFt = 1.0 / MmPerFoot;

    internal sealed record Resolved(
        Level Level, ElementId? SystemTypeId, string? SystemTypeName, ElementType CurveType,
        IReadOnlyList<string> Defaulted);

    internal static Resolved Resolve(Document doc, MepCurvePlan.Request req)
    {
        // The level is resolved before either type, so a level refusal comes before any type
        // refusal.
        Level level = AreaSpaceService.ResolveLevelOrRefuse(doc, req.LevelRef);
        var defaulted = new List<string>();
        ElementType? systemType = null;

        if (MepCurvePlan.TakesSystemType(req.Kind))
        {
            // Pipes and flex pipes take piping system types; every other kind that takes a system
            // type draws from mechanical system types.
            systemType = req.Kind switch
            {
                "pipe" or "flex_pipe" => ResolveOne(Types<PipingSystemType>(doc), req.SystemTypeRef,
                    "systemType", "system_type_missing", "system_type_ambiguous", out bool sd),
                _ => ResolveOne(Types<MechanicalSystemType>(doc), req.SystemTypeRef,
                    "systemType", "system_type_missing", "system_type_ambiguous", out bool _),
            };
            // Reached only when resolution succeeded, so a missing reference means the document's
            // single candidate was taken.
            if (req.SystemTypeRef == null) defaulted.Add("systemType");
        }

        // Any kind not listed falls through to cable tray types, matching the fall-through in
        // Apply.
        ElementType curveType = ResolveOne(
            req.Kind switch
            {
                "pipe" => Types<PipeType>(doc),
                "duct" => Types<DuctType>(doc),
                "conduit" => Types<ConduitType>(doc),
                "flex_duct" => Types<FlexDuctType>(doc),
                "flex_pipe" => Types<FlexPipeType>(doc),
                _ => Types<CableTrayType>(doc),
            }, req.CurveTypeRef, "curveType", "curve_type_missing", "curve_type_ambiguous", out bool dc);
        if (req.CurveTypeRef == null) defaulted.Add("curveType");
        // The system type id and name stay null for kinds that take none, such as conduit and
        // cable tray.
        return new Resolved(level, systemType?.Id, systemType?.Name, curveType, defaulted);
    }

    /// <summary>All types of a kind, ordered by id — the sole candidate order so the refusal list is deterministic.</summary>
    internal static List<ElementType> Types<T>(Document doc) where T : ElementType =>
        new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<ElementType>()
            .OrderBy(t => t.Id.Value).ToList();

    /// <summary>
    /// One candidate → proceed; zero → <paramref name="missingCode"/> with the list;
    /// more than one → <paramref name="ambiguousCode"/> with the list. With a
    /// reference the filter is by id when that parses and matches, otherwise by
    /// name, case-insensitive. The candidate rows are {id:int64, name:string}.
    /// </summary>
    internal static ElementType ResolveOne(List<ElementType> all, string? reference,
        string argName, string missingCode, string ambiguousCode, out bool defaulted)
    {
        defaulted = false;
        // Built only on refusal; it lists every candidate of the kind, not just the filtered
        // matches.
        Dictionary<string, object?> refusalPayload() => MepCurvePlan.DropNulls(new Dictionary<string, object?>
        {
            [argName] = reference,
            ["candidates"] = all.Select(t => (object?)new Dictionary<string, object?>
            {
                ["id"] = t.Id.Value,
                ["name"] = t.Name,
            }).ToList(),
        });

        string noun = argName == "systemType" ? "system type" : "type";
        List<ElementType> match;
        // With no reference every type is a candidate, so this succeeds only when the document
        // holds exactly one.
        if (reference == null)
        {
            match = all;
        }
        else if (long.TryParse(reference, out long rid) &&
                 all.FirstOrDefault(t => t.Id.Value == rid) is { } byId)
        {
            // An id match wins over names: reference "42" picks the type with id 42 even if
            // another type is named "42".
            match = new List<ElementType> { byId };
        }
        else
        {
            // Names differing only in case all match here and end as ambiguous; only the id then
            // selects one.
            match = all.Where(t => string.Equals(t.Name, reference, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        if (match.Count == 1)
        {
            // Set only on success with no reference; the refusal paths throw before it matters.
            defaulted = reference == null;
            return match[0];
        }
        // Zero matches gets one of two messages, depending on whether the document has any type of
        // this kind at all.
        throw match.Count == 0
            ? PredicateRefusal.Refused(missingCode, all.Count == 0
                ? $"The document has no {noun} of this kind. Nothing was written."
                : $"No {noun} matches “{reference}”. Nothing was written.", refusalPayload())
            : PredicateRefusal.Refused(ambiguousCode, reference == null
                ? $"The document has {match.Count} candidates; pass '{argName}' (name or id). Nothing was written."
                : $"“{reference}” matches {match.Count} types; pass the id. Nothing was written.", refusalPayload());
    }

    /// <summary>
    /// Create the curve through the constructor that fits its kind, set the size,
    /// regenerate, read the truth back. The end points are compared against the
    /// request within a millimetre and the sizes within half a millimetre; a
    /// difference is reported under <c>deviation</c>. Length is reported as measured.
    /// </summary>
    internal static Dictionary<string, object?> Apply(Document doc, MepCurvePlan.Request req, Resolved r)
    {
        // Request coordinates are taken directly as Revit internal feet; no conversion happens on
        // the way in.
        XYZ start = new XYZ(req.Start.X, req.Start.Y, req.Start.Z);
        XYZ end = new XYZ(req.End.X, req.End.Y, req.End.Z);

        // Conduit and cable tray take no system type and put the level last. Only the flex kinds
        // use the via points.
        MEPCurve curve = req.Kind switch
        {
            "pipe" => (MEPCurve)Pipe.Create(doc, r.SystemTypeId, r.CurveType.Id, r.Level.Id, start, end),
            "duct" => (MEPCurve)Duct.Create(doc, r.SystemTypeId, r.CurveType.Id, r.Level.Id, start, end),
            "conduit" => (MEPCurve)Conduit.Create(doc, r.CurveType.Id, start, end, r.Level.Id),
            "flex_duct" => (MEPCurve)FlexDuct.Create(doc, r.SystemTypeId, r.CurveType.Id, r.Level.Id, FlexPath(req)),
            "flex_pipe" => (MEPCurve)FlexPipe.Create(doc, r.SystemTypeId, r.CurveType.Id, r.Level.Id, FlexPath(req)),
            _ => (MEPCurve)CableTray.Create(doc, r.CurveType.Id, start, end, r.Level.Id),
        };

        // Size parameters are discipline-specific: pipes and flex pipes use the
        // pipe diameter, conduit its own diameter, cable tray its own width and
        // height pair, and everything else the generic curve diameter, width and
        // height.
        bool round = req.Kind is "pipe" or "flex_pipe";
        BuiltInParameter diameter = round ? BuiltInParameter.RBS_PIPE_DIAMETER_PARAM
            : req.Kind == "conduit" ? BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM
            : BuiltInParameter.RBS_CURVE_DIAMETER_PARAM;
        bool tray = req.Kind == "cable_tray";
        BuiltInParameter width = tray ? BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM : BuiltInParameter.RBS_CURVE_WIDTH_PARAM;
        BuiltInParameter height = tray ? BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM : BuiltInParameter.RBS_CURVE_HEIGHT_PARAM;

        // Only requested sizes are set; a kind lacking a settable parameter for one of them is
        // refused.
        if (req.DiameterFt is { } df) SetSize(curve, diameter, "diameter", df);
        if (req.WidthFt is { } wf) SetSize(curve, width, "width", wf);
        if (req.HeightFt is { } hf) SetSize(curve, height, "height", hf);

        // Regenerate before reading back, so location and size parameters reflect what was just
        // set.
        using (Revit.Regen.Time($"{nameof(MepCurveService)}"))
            doc.Regenerate();

        // A location that is not a curve leaves both end points null and reports "location" as the
        // deviation.
        var lc = curve.Location as LocationCurve;
        var c = lc?.Curve;
        XYZ? p0 = c?.GetEndPoint(0);
        XYZ? p1 = c?.GetEndPoint(1);

        var deviation = new List<string>();
        // Start is compared to end point 0 and end to end point 1, so a run stored reversed counts
        // as an endpoint deviation.
        if (p0 == null || p1 == null) deviation.Add("location");
        else if (p0.DistanceTo(start) > EndpointToleranceFt || p1.DistanceTo(end) > EndpointToleranceFt)
            deviation.Add("endpoints");

        // All three sizes are read even when not requested; they appear in the reply only when
        // present.
        double? appliedDia = ReadFt(curve, diameter);
        double? appliedWidth = ReadFt(curve, width);
        double? appliedHeight = ReadFt(curve, height);
        CheckSize(deviation, "diameter", req.DiameterFt, appliedDia);
        CheckSize(deviation, "width", req.WidthFt, appliedWidth);
        CheckSize(deviation, "height", req.HeightFt, appliedHeight);

        // Only pipes, ducts and their flex forms carry a system type parameter; the other kinds
        // report none.
        BuiltInParameter? typeParam = req.Kind switch
        {
            "pipe" or "flex_pipe" => BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM,
            "duct" or "flex_duct" => BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM,
            _ => null,
        };
        string? appliedSystemType = null;
        if (typeParam is { } bip &&
            curve.get_Parameter(bip) is { } sp)
        {
            // Falls back to the parameter's display string when the stored id resolves to no
            // element.
            appliedSystemType = doc.GetElement(sp.AsElementId())?.Name ?? sp.AsValueString();
        }

        // "changed" is always 1 here, because every path that reaches this point has created
        // exactly one element.
        var result = new Dictionary<string, object?>
        {
            ["changed"] = 1,
            ["kind"] = req.Kind,
            ["elementId"] = curve.Id.Value,
            ["category"] = curve.Category?.Name,
            ["typeName"] = doc.GetElement(curve.GetTypeId())?.Name,
            ["systemTypeName"] = appliedSystemType,
            ["levelName"] = curve.ReferenceLevel?.Name,
            ["startMm"] = p0 == null ? null : Mm(p0),
            ["endMm"] = p1 == null ? null : Mm(p1),
            ["lengthMm"] = c == null ? null : (double?)Math.Round(c.Length * MmPerFoot, 1),
            ["diameterMm"] = Mm1(appliedDia),
            ["widthMm"] = Mm1(appliedWidth),
            ["heightMm"] = Mm1(appliedHeight),
            ["connectorCount"] = curve.ConnectorManager?.Connectors.Size,
        };
        // Reported only when via points were given.
        if (req.Via.Count > 0) result["viaCount"] = req.Via.Count;
        if (deviation.Count > 0) result["deviation"] = deviation;
        // Defaulting disclosed, never silent.
        if (r.Defaulted.Count > 0) result["defaulted"] = r.Defaulted;
        result["changedIds"] = new List<long> { curve.Id.Value };
        return MepCurvePlan.DropNulls(result);
    }

    /// <summary>
    /// The point list a flex run takes: the start, any via points in order, the end.
    /// </summary>
    private static List<XYZ> FlexPath(MepCurvePlan.Request req)
    {
        var pts = new List<XYZ> { new XYZ(req.Start.X, req.Start.Y, req.Start.Z) };
        pts.AddRange(req.Via.Select(v => new XYZ(v.X, v.Y, v.Z)));
        pts.Add(new XYZ(req.End.X, req.End.Y, req.End.Z));
        return pts;
    }

    /// <summary>
    /// Set a size built-in in place; absent or read-only is a refusal.
    /// <paramref name="valueFt"/> arrives already in decimal feet.
    /// </summary>
    private static void SetSize(MEPCurve curve, BuiltInParameter bip, string field, double valueFt)
    {
        Parameter? p = curve.get_Parameter(bip);
        if (p == null || p.IsReadOnly)
        {
            string code = "size_param_missing";
            throw PredicateRefusal.Refused(code,
                $"This {curve.Category?.Name} type exposes no settable '{field}'. Nothing was written.",
                MepCurvePlan.DropNulls(new Dictionary<string, object?>
                {
                    ["field"] = field,
                    ["typeName"] = curve.Document.GetElement(curve.GetTypeId())?.Name,
                }));
        }
        // The value is set in internal feet, the same unit ReadFt gets back.
        p.Set(valueFt);
    }

    /// <summary>The applied value as a plain double — null when absent or not a double.
    /// AsDouble() returns Revit's internal unit, decimal feet.</summary>
    private static double? ReadFt(MEPCurve c, BuiltInParameter bip) =>
        c.get_Parameter(bip) is { StorageType: StorageType.Double, HasValue: true } p ? p.AsDouble() : (double?)null;

    /// <summary>Only if asked: a read-back that differs from the request by more than
    /// the tolerance is recorded, never hidden.</summary>
    private static void CheckSize(List<string> deviation, string field, double? requested, double? actual)
    {
        // A size that was never requested is never a deviation; a requested size with no numeric
        // read-back always is.
        if (requested is { } rq && (actual is not { } v || Math.Abs(v - rq) > SizeToleranceFt))
            deviation.Add(field);
    }

    /// <summary>
    /// Rounded to 0.1 mm: 0.0328 ft becomes 9.99744 mm, reported as 10.0.
    /// </summary>
    private static double[] Mm(XYZ p) =>
        new[] { Math.Round(p.X * MmPerFoot, 1), Math.Round(p.Y * MmPerFoot, 1), Math.Round(p.Z * MmPerFoot, 1) };

    private static double? Mm1(double? ft) => ft is { } v ? Math.Round(v * MmPerFoot, 1) : null;
}
