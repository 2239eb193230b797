using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.Revit;

// Reads a Part's planar faces in the host wall's local frame. Only faces
// whose normal runs along the U axis (|n.u| close to 1) count as end faces;
// each keeps whether it can be offset and its current offset.
internal static class PartFaceRead
{
    internal sealed record End(Face Face, OffsetPartFacePlan.FaceCandidate Candidate);

    internal static List<End> EndFaces(Part part, WallLocalFrame frame)
    {
        var list = new List<End>();

        var geo = part.get_Geometry(new Options
        {
            ComputeReferences = true,
            DetailLevel = ViewDetailLevel.Fine,
        });

        if (geo is null) return list;

        // Numbers only the kept end faces, counting across all solids in enumeration order.
        int order = 0;

        foreach (var g in geo)
        {
            if (g is not Solid solid) continue;

            var faces = solid.Faces;

            if (faces is null || faces.Size == 0) continue;

            foreach (Face face in solid.Faces)
            {
                if (face is not PlanarFace pf) continue;

                double planeU = frame.ToLocal(pf.Origin).U;
                // Mapping Origin+FaceNormal and subtracting the mapped Origin cancels the frame's
                // offset, leaving the normal's U component.
                double normalDotU = frame.ToLocal(pf.Origin + pf.FaceNormal).U - planeU;

                // Keeps only normals within about 0.08 degrees of ±U; side faces, with U component
                // near 0, are dropped.
                if (Math.Abs(normalDotU) < 0.999999) continue;

                list.Add(new End(face, new OffsetPartFacePlan.FaceCandidate(
                    order++, normalDotU, planeU, CanOffset(part, face), OffsetOf(part, face))));
            }
        }

        return list;
    }

    // Extent of the part's vertices in the host's local frame; null when the
    // part has no vertices.
    internal static DivideWallLayerPlan.Extent? ExtentOf(Part part, WallLocalFrame frame)
    {
        var locals = DivideWallLayerService.PartVertices(part)
            .Select(v => frame.ToLocal(new XYZ(v.X, v.Y, v.Z)))
            .ToList();

        return locals.Count == 0
            ? null
            : new DivideWallLayerPlan.Extent(
                locals.Min(l => l.U), locals.Max(l => l.U),
                locals.Min(l => l.V), locals.Max(l => l.V));
    }

    // One end per face direction along U, each taken from its outermost
    // candidate face.
    internal static List<LayerPartsRead.EndFaceIn> ReadEndFaces(Part part, WallLocalFrame frame)
    {
        var all = EndFaces(part, frame);
        var result = new List<LayerPartsRead.EndFaceIn>();

        foreach (int sign in new[] { -1, +1 })
        {
            // This uses the same threshold as EndFaces, so every candidate lands in exactly one
            // sign group.
            var cs = all.Where(e => sign * e.Candidate.NormalDotU >= 0.999999).ToList();

            if (cs.Count == 0) continue;

            // Outermost means the smallest U for -U faces and the largest for +U; e.g. +U faces at
            // U=0 and U=2 give 2.
            var extreme = sign < 0 ? cs.MinBy(e => e.Candidate.PlaneUFt)! : cs.MaxBy(e => e.Candidate.PlaneUFt)!;

            result.Add(new LayerPartsRead.EndFaceIn(sign, extreme.Candidate.PlaneUFt,
                extreme.Candidate.OffsetFt, extreme.Candidate.CanOffset));
        }

        return result;
    }

    // Revit API failures fall back to "cannot offset" and a zero offset.
    private static bool CanOffset(Part part, Face face)
    {
        try { return part.CanOffsetFace(face); }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { return false; }
    }

    private static double OffsetOf(Part part, Face face)
    {
        try { return part.GetFaceOffset(face); }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { return 0.0; }
    }
}
