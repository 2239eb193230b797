using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Connector readback on the Revit main thread. Every id is resolved as an ELEMENT with a DIRECT lookup
/// (<see cref="Document.GetElement(ElementId)"/>). A pure read: nothing is wrapped in a transaction.
/// <para>
/// Resolution: <c>GetElement</c> → the connector manager's <c>Connectors</c>, each connector's
/// <c>CoordinateSystem.BasisZ</c> is its facing direction, and <c>AllRefs</c> gives what it touches. The manager lives on a
/// family instance's <see cref="MEPModel"/>, on an <see cref="MEPCurve"/> itself, or on a <see cref="FabricationPart"/>;
/// any other element takes the <c>noConnectors</c> path.
/// Missing face data is tolerated: when <c>Origin</c> or <c>CoordinateSystem</c> throws, the connector is listed with null
/// geometry, never an abort.
/// </para>
/// </summary>
internal static class ReadConnectorsService
{
    internal static Dictionary<string, object?> Read(Document doc, IReadOnlyList<long> ids)
    {
        // The request count is an upper bound: missing and noConnectors ids never reach this list.
        var elements = new List<ReadConnectorsPlan.Element>(ids.Count);
        var noConnectors = new List<long>();
        var missing = new List<long>();

        // All three lists keep request order, and each id lands in exactly one of them.
        foreach (var raw in ids)
        {
            // The id is used as sent. Non-existent ids come back null and are reported, not
            // thrown.
            var element = doc.GetElement(new ElementId(raw));
            if (element is null)
            {
                missing.Add(raw);
                continue;
            }

            var manager = ManagerOf(element);
            if (manager is null)
            {
                noConnectors.Add(raw);
                continue;
            }

            var connectors = new List<ReadConnectorsPlan.Connector>();
            // The connector set is non-generic, so the explicit Connector type is what casts each
            // entry.
            foreach (Connector c in manager.Connectors)
                connectors.Add(new ReadConnectorsPlan.Connector(
                    c.Id, c.Domain.ToString(), c.IsConnected, Origin(c), Direction(c), Refs(c)));

            // A wire's own path, sent alongside its connectors: where the cable actually runs is the one thing the
            // end points cannot say. Native feet here; converted to mm in the shape.
            List<double[]>? vertices = null;
            // Reaching this point means a manager was found, so a wire with no manager is never
            // asked for vertices.
            if (element is Wire wire)
            {
                vertices = new List<double[]>(wire.NumberOfVertices);
                for (var v = 0; v < wire.NumberOfVertices; v++)
                {
                    var p = wire.GetVertex(v);
                    vertices.Add(new[] { p.X, p.Y, p.Z });
                }
            }

            elements.Add(new ReadConnectorsPlan.Element(raw, connectors, vertices));
        }

        return ReadConnectorsPlan.Shape(elements, noConnectors, missing);
    }

    /// <summary>The connector manager THIS element carries, or null when it has none: the MEP model of a family instance,
    /// an MEP curve's own manager, else a fabrication part's. Every other element class yields null.</summary>
    private static ConnectorManager? ManagerOf(Element element) => element switch
    {
        FamilyInstance fi => fi.MEPModel?.ConnectorManager,
        MEPCurve curve => curve.ConnectorManager,
        FabricationPart part => part.ConnectorManager,
        _ => null,
    };

    /// <summary>Every connector in <c>AllRefs</c> that has an owner, reduced to the owner's id, whether the ref is a
    /// logical connector, and whether the owner is an MEP system — <see cref="ReadConnectorsPlan.Neighbours"/> applies the
    /// exclusion rule. Refs without an owner are skipped.</summary>
    private static List<ReadConnectorsPlan.Ref> Refs(Connector c)
    {
        var refs = new List<ReadConnectorsPlan.Ref>();
        // AllRefs can include the connector's own element and system owners. They are kept here,
        // and Neighbours filters them out.
        foreach (Connector other in c.AllRefs)
            if (other.Owner is { } owner)
                refs.Add(new ReadConnectorsPlan.Ref(
                    owner.Id.Value, other.ConnectorType == ConnectorType.Logical, owner is MEPSystem));
        return refs;
    }

    /// <summary>Null when <c>Origin</c> throws — the connector has no locatable point, and the agent reads that back as
    /// no position rather than as a position at the origin.</summary>
    private static double[]? Origin(Connector c)
    {
        // Only Revit's InvalidOperationException is absorbed. Any other exception aborts the whole
        // read.
        try
        {
            var origin = c.Origin;
            return origin is null ? null : new[] { origin.X, origin.Y, origin.Z };
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Null likewise when <c>CoordinateSystem</c> throws or has no basis; a zero basis is left to
    /// <see cref="ReadConnectorsPlan.Unit"/>, which turns it into null.</summary>
    private static double[]? Direction(Connector c)
    {
        try
        {
            // A null coordinate system and a throwing one both yield null. A zero vector is still
            // passed through.
            var v = c.CoordinateSystem?.BasisZ;
            return v is null ? null : new[] { v.X, v.Y, v.Z };
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            return null;
        }
    }
}
