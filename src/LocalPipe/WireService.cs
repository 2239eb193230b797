using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Dralelor.RevitPlugin.Revit;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Draws a wire between two existing connectors (<c>Wire.Create</c>).
///
/// The wire is drawn in a plan view (a floor plan or a reflected ceiling
/// plan, both a <see cref="ViewPlan"/>). Points without their own Z take the
/// plan's level ProjectElevation, and <c>GetVertex</c> reports exactly what
/// landed.
///
/// The wire type is resolved by selector among the document's wire types,
/// the wiring type (<c>WiringType.Arc</c> / <c>Chamfer</c>) is passed through
/// to <c>Create</c>, and the elements it reports as connected are the owners
/// of the connectors the wire is attached to.
/// </summary>
internal static class WireService
{
    /// <summary>
    /// Revit's internal length unit is the foot, and 1 ft is exactly 304.8 mm, so 10 ft reports as
    /// 3048.0 mm.
    /// </summary>
    private const double MmPerFoot = 304.8;

    /// <summary>
    /// Pure resolution (no API writes): the host view, the wire type named by
    /// the selector, and both terminal connectors looked up at their host
    /// element by connector index. Used by preview and apply alike, so the
    /// preview shows the same resolved route the commit runs; the commit
    /// alone draws.
    /// </summary>
    internal static Resolved Resolve(Document doc, WirePlan.Request req, global::Autodesk.Revit.DB.View view)
    {
        // Authoring is a plan: the view must be a plan view (plan or RCP). A wall
        // section, a 3D perspective, or an unset host has no truthful horizontal
        // plane for the wire to lie in — refused before anything is written, with
        // both the refusal code and the machine-readable view facts surfaced.
        if (view is not ViewPlan plan || plan.IsTemplate
            || plan.ViewType is not (ViewType.FloorPlan or ViewType.CeilingPlan))
        {
            // A null view also fails the ViewPlan test and lands here, so the message and the view
            // facts must tolerate a null view.
            throw PredicateRefusal.Refused(
                "view_not_plan",
                "create_wire: the view must be a floor plan or a reflected ceiling plan"
                + (view == null ? "." : $" (“{view.Name}” is a {view.ViewType}).") + " Nothing was written.",
                MepCurvePlan.DropNulls(new Dictionary<string, object>
                {
                    ["viewId"] = view?.Id.Value,
                    ["viewName"] = view?.Name,
                    ["viewType"] = view?.ViewType.ToString(),
                }));
        }

        // Collects the inputs that fell back to a default, so the result can report them under
        // "defaulted".
        var defaulted = new List<string>();
        var wireType = MepCurveService.ResolveOne(
            MepCurveService.Types<WireType>(doc), req.WireTypeRef,
            "wireType", "wire_type_missing", "wire_type_ambiguous", out var typeDefaulted);
        if (typeDefaulted) defaulted.Add("wireType");
        if (req.WiringTypeDefaulted) defaulted.Add("wiringType");

        // Either terminal may be omitted; only the ones given are looked up, and each can refuse
        // on its own.
        var start = req.Start is { } s ? ResolveConnector(doc, s) : null;
        var end = req.End is { } e ? ResolveConnector(doc, e) : null;

        // In feet. A plan with no GenLevel gives 0.0 as the plane height.
        var planeZ = plan.GenLevel?.ProjectElevation ?? 0.0;
        return new Resolved(plan, wireType, start, end, planeZ, defaulted);
    }

    /// <summary>
    /// The connector of the element's ConnectorManager whose id is
    /// <paramref name="r"/>.<c>ConnectorIndex</c>. A <see cref="MEPCurve"/>
    /// exposes its own ConnectorManager; a <see cref="FamilyInstance"/> exposes
    /// the one of its MEP model. An unknown id or a missing connector is refused
    /// naming the available connectors; a non-electrical connector is refused
    /// naming its domain.
    /// </summary>
    private static Connector ResolveConnector(Document doc, WirePlan.ConnectorRef r)
    {
        // An unknown id gives no element, so cm stays null, hit stays null, and the "No element"
        // refusal below is raised.
        var el = doc.GetElement(new ElementId(r.ElementId));
        var cm = el switch
        {
            FamilyInstance fi => fi.MEPModel?.ConnectorManager,
            MEPCurve curve => curve.ConnectorManager,
            _ => null,
        };

        // Every connector is listed, not just the match, so a refusal can show the caller what
        // indices exist.
        var available = new List<object>();
        Connector hit = null;
        if (cm != null)
            foreach (Connector c in cm.Connectors)
            {
                available.Add(new Dictionary<string, object>
                {
                    ["index"] = c.Id,
                    ["domain"] = c.Domain.ToString(),
                });
                // There is no break, so the full list is still gathered after a match.
                if (c.Id == r.ConnectorIndex) hit = c;
            }

        if (hit == null)
            throw PredicateRefusal.Refused("connector_not_found",
                el == null
                    ? $"No element {r.ElementId} in this document. Nothing was written."
                    : $"Element {r.ElementId} has no connector {r.ConnectorIndex}. Nothing was written.",
                new Dictionary<string, object>
                {
                    ["elementId"] = r.ElementId,
                    ["connectorIndex"] = r.ConnectorIndex,
                    ["connectors"] = available,
                });

        // Checked only after the lookup succeeds, so the refusal can name the connector's actual
        // domain.
        if (hit.Domain != Domain.DomainElectrical)
            throw PredicateRefusal.Refused("connector_not_electrical",
                $"Connector {r.ConnectorIndex} of element {r.ElementId} is a {hit.Domain} connector; "
                + "a wire connects to an electrical one. Nothing was written.",
                new Dictionary<string, object>
                {
                    ["elementId"] = r.ElementId,
                    ["connectorIndex"] = r.ConnectorIndex,
                    ["domain"] = hit.Domain.ToString(),
                });
        return hit;
    }

    /// <summary>
    /// The single document write: <c>Wire.Create</c> with the resolved wire
    /// type, the view, the wiring type, the points and both resolved
    /// terminals, then <c>doc.Regenerate()</c> so the reported route and
    /// connected elements are what was actually built. The changed-set is the
    /// wire.
    /// </summary>
    internal static Dictionary<string, object> Apply(Document doc, WirePlan.Request req, Resolved r)
    {
        // X and Y are passed through unchanged, so they must already be in feet. Only a missing Z
        // takes the plan's level height.
        var pts = req.Points.Select(p => new XYZ(p.X, p.Y, p.Z ?? r.PlaneZFt)).ToList();

        // Any value other than "chamfer", including null, gives Arc.
        var wt = req.WiringType == "chamfer" ? WiringType.Chamfer : WiringType.Arc;
        var wireApi = Wire.Create(doc, r.WireType.Id, r.View.Id, wt, pts, r.StartConnector, r.EndConnector);

        // Regenerates before anything is read back, so the vertices, connections and wiring type
        // describe the built wire.
        using (Regen.Time("WireService")) doc.Regenerate();

        // Vertices are reported in millimetres, rounded to one decimal.
        var vertices = new List<double[]>();
        for (int i = 0; i < wireApi.NumberOfVertices; i++)
        {
            var v = wireApi.GetVertex(i);
            vertices.Add(new[]
            {
                System.Math.Round(v.X * MmPerFoot, 1),
                System.Math.Round(v.Y * MmPerFoot, 1),
                System.Math.Round(v.Z * MmPerFoot, 1),
            });
        }

        // Connected = the owners of the connectors the wire is attached to,
        // never MEP systems, reference connectors or the wire itself.
        var connected = new List<long>();
        // A wire is an MEPCurve, which exposes the wire's own connectors.
        var cm = ((MEPCurve)wireApi).ConnectorManager;
        if (cm != null)
            foreach (Connector c in cm.Connectors)
                foreach (Connector refd in c.AllRefs)
                {
                    if (refd.ConnectorType == ConnectorType.Reference) continue;
                    if (refd.Owner is MEPSystem) continue;
                    var owner = refd.Owner;
                    if (owner.Id == wireApi.Id) continue;
                    // An element reached through more than one connector is listed once, in
                    // first-seen order.
                    if (!connected.Contains(owner.Id.Value)) connected.Add(owner.Id.Value);
                }

        // Anything that did not land as requested is reported as a deviation.
        var deviation = new List<string>();
        // Compared against req.TotalPoints, not against the number of points passed to Create.
        if (wireApi.NumberOfVertices != req.TotalPoints) deviation.Add("vertexCount");
        // Only the owning element is checked here, not which of its connectors the wire attached
        // to.
        if (req.Start is { } s && !connected.Contains(s.ElementId)) deviation.Add("startConnector");
        if (req.End is { } e && !connected.Contains(e.ElementId)) deviation.Add("endConnector");
        // Read back after regeneration, so it reflects what Revit kept rather than what was
        // requested.
        if (wireApi.WiringType != wt) deviation.Add("wiringType");

        var data = new Dictionary<string, object>
        {
            // `changed` is the wire count, not a boolean.
            ["changed"] = 1,
            ["elementId"] = wireApi.Id.Value,
            ["category"] = wireApi.Category?.Name,
            ["wireTypeName"] = doc.GetElement(wireApi.GetTypeId())?.Name,
            ["wiringType"] = wireApi.WiringType == WiringType.Chamfer ? "chamfer" : "arc",
            ["viewId"] = r.View.Id.Value,
            ["viewName"] = r.View.Name,
            ["numberOfVertices"] = wireApi.NumberOfVertices,
            ["verticesMm"] = vertices,
            ["connectedElementIds"] = connected,
        };
        // "deviation" and "defaulted" are added only when non-empty, never as empty lists.
        if (deviation.Count > 0) data["deviation"] = deviation;
        if (r.Defaulted.Count > 0) data["defaulted"] = r.Defaulted;
        data["changedIds"] = new List<long> { wireApi.Id.Value };
        // Removes null entries, such as a missing category or type name.
        return MepCurvePlan.DropNulls(data);
    }

    /// <summary>
    /// The resolved inputs the commit draws from, shared between preview and
    /// apply so the preview reports the same resolved route the commit runs.
    /// </summary>
    internal sealed record Resolved(
        ViewPlan View,
        ElementType WireType,
        Connector StartConnector,
        Connector EndConnector,
        double PlaneZFt,
        IReadOnlyList<string> Defaulted);
}
