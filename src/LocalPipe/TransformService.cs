using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Revit;

namespace Dralelor.RevitPlugin.LocalPipe;

internal static class TransformService
{
    /// <summary>
    /// Revit stores lengths in feet and the messages show millimetres; 1.5 ft × 304.8 = 457.2,
    /// which is shown rounded as 457 mm.
    /// </summary>
    const double MmPerFoot = 304.8;

    // COPY — read-only, no confirm gate (reversible by nature — the sources are untouched).
    public static (List<ElementId> live, string message) PreviewCopy(Document doc, IReadOnlyList<long> requestedIds, GeometryWritePlan.Vec3 offsetFt)
    {
        // Ids that no longer resolve to an element are dropped, so the count in the message is
        // what would actually be copied.
        var live = LiveIds(doc, requestedIds);
        string message = $"Copy {live.Count} element(s) by ({Math.Round(offsetFt.X * MmPerFoot)}, {Math.Round(offsetFt.Y * MmPerFoot)}, {Math.Round(offsetFt.Z * MmPerFoot)}) mm.";
        return (live, message);
    }

    public static Dictionary<string, object?> ApplyCopy(Document doc, IReadOnlyList<ElementId> ids, GeometryWritePlan.Vec3 offsetFt)
    {
        var translation = new XYZ(offsetFt.X, offsetFt.Y, offsetFt.Z);
        // CopyElements returns the NEW element ids; the originals are untouched.
        var newIds = ElementTransformUtils.CopyElements(doc, ids.ToList(), translation);
        // This must run after CopyElements, because the copies arrive carrying the source's
        // identity values.
        ApplyCopyIdentity(doc, newIds);
        var newIdList = newIds.Select(i => i.Value).ToList();
        return new Dictionary<string, object?>
        {
            ["changed"] = newIdList.Count, ["copiedCount"] = newIdList.Count,
            ["newElementIds"] = newIdList.Take(100).ToList(), ["newElementIdsTruncated"] = newIdList.Count > 100,
            ["changedIds"] = newIdList,
            ["note"] = "Copies are NEW independent elements at the offset; the sources are unchanged. " +
                       "Copying a datum (grid/level) creates a NEW datum — Benign, nothing is positioned by " +
                       "it yet — so this never forces the confirm modal on the datum account.",
        };
    }

    /// <summary>
    /// Identity for freshly created COPIES. Revit's CopyElements carries the source's
    /// parameters into the copy, identity parameters included. The copy is a NEW element;
    /// the parameter values it gets are decided by <see cref="CopyIdentityPolicy"/>, given
    /// each copy's id and, for a hosted instance, its host's id. The source element is
    /// never touched.
    /// </summary>
    internal static void ApplyCopyIdentity(Document doc, ICollection<ElementId> newIds)
    {
        var copies = new List<CopyIdentityPolicy.Copy>();
        foreach (var id in newIds)
        {
            Element? el = doc.GetElement(id);
            // An id that does not resolve is skipped and gets no identity values.
            if (el == null) continue;
            // The host id is set only for a FamilyInstance that has a host; every other element
            // passes null.
            copies.Add(new CopyIdentityPolicy.Copy(id.Value, (el as FamilyInstance)?.Host?.Id.Value));
        }
        // The host's sync id is read from the host element itself.
        foreach (var (id, p) in CopyIdentityPolicy.InTransaction(copies, hostId =>
        {
            Element? host = doc.GetElement(new ElementId(hostId));
            // A missing host yields a null sync id, and the policy receives that null.
            return host == null ? null : SharedParameterHelper.ReadSyncId(host);
        }))
        {
            Element? el = doc.GetElement(new ElementId(id));
            foreach (var (name, value) in p) SharedParameterHelper.SetOrClear(el, name, value);
        }
    }

    // MIRROR — in place reflects (moves) the source elements; as copies it adds new elements
    // and leaves the sources unchanged.
    public static (List<ElementId> live, string message) PreviewMirror(Document doc, IReadOnlyList<long> requestedIds, GeometryWritePlan.Pt start, GeometryWritePlan.Pt end, bool copy)
    {
        var live = LiveIds(doc, requestedIds);
        string message = $"Mirror {live.Count} element(s) {(copy ? "as copies" : "IN PLACE")} about the axis " +
                         $"({Math.Round(start.X * MmPerFoot)}, {Math.Round(start.Y * MmPerFoot)}) → ({Math.Round(end.X * MmPerFoot)}, {Math.Round(end.Y * MmPerFoot)}) mm.";
        return (live, message);
    }

    public static Dictionary<string, object?> ApplyMirror(Document doc, IReadOnlyList<ElementId> ids, GeometryWritePlan.Pt start, GeometryWritePlan.Pt end, bool copy)
    {
        // Z is dropped from both ends, so the axis always lies in the plane z = 0, whatever
        // heights were supplied.
        var axisStart = new XYZ(start.X, start.Y, 0);
        var axisEnd = new XYZ(end.X, end.Y, 0);                 // horizontal in-plane axis

        // Start and end must differ, because the direction is taken from their difference.
        var dir = (axisEnd - axisStart).Normalize();
        // Plane normal = perpendicular to the axis IN the XY plane. Cross with BasisZ keeps
        // the normal horizontal and of unit length, so the mirror plane is vertical.
        var normal = dir.CrossProduct(XYZ.BasisZ).Normalize();
        // For example, an axis along +X gives (1,0,0) × (0,0,1) = (0,−1,0), a plane through the
        // axis facing −Y.
        var plane = Plane.CreateByNormalAndOrigin(normal, axisStart);

        var list = ids.ToList();
        var resultIds = ElementTransformUtils.MirrorElements(doc, list, plane, copy);

        List<long> newIdList;
        if (copy)
        {
            // Freshly created mirror copies get the same identity treatment as plain copies.
            ApplyCopyIdentity(doc, resultIds);
            newIdList = resultIds.Select(i => i.Value).ToList();
            return new Dictionary<string, object?>
            {
                ["changed"] = newIdList.Count, ["mirroredCount"] = newIdList.Count, ["copy"] = true,
                ["newElementIds"] = newIdList.Take(100).ToList(), ["newElementIdsTruncated"] = newIdList.Count > 100,
                ["changedIds"] = newIdList,
                ["note"] = "Mirrored as COPIES across a vertical plane through the axis; the sources are " +
                           "unchanged. Mirroring a datum this way makes a NEW datum — Benign.",
            };
        }
        else
        {
            // In place, the reflected elements are the sources, so their own ids are reported and
            // the MirrorElements result is not used.
            newIdList = list.Select(i => i.Value).ToList();
            return new Dictionary<string, object?>
            {
                ["changed"] = newIdList.Count, ["mirroredCount"] = newIdList.Count, ["copy"] = false,
                ["changedIds"] = newIdList,
                ["note"] = "Mirrored IN PLACE across a vertical plane through the axis — the source " +
                           "elements were reflected (no copies). Mirroring a datum in place MOVES it, which is " +
                           "why an in-place mirror confirms in every mode when a target is a grid or level.",
            };
        }
    }

    /// <summary>
    /// Input order and duplicates are kept, so an id requested twice appears twice.
    /// </summary>
    static List<ElementId> LiveIds(Document doc, IReadOnlyList<long> requestedIds)
    {
        var live = new List<ElementId>();
        foreach (var r in requestedIds)
        {
            var id = new ElementId(r);
            if (doc.GetElement(id) != null) live.Add(id);
        }
        return live;
    }
}
