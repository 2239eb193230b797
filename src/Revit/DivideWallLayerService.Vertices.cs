/*
 * Lazily yields points sampled along the edges of every solid with faces in a part's fine-detail
 * geometry, each converted by ToV3.
 */
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.Revit
{
    internal static partial class DivideWallLayerService
    {
        private static System.Collections.Generic.IEnumerable<DivideWallLayerPlan.V3> Vertices(Autodesk.Revit.DB.Part part)
        {
            Autodesk.Revit.DB.Options options = new()
            {
                ComputeReferences = false,
                DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine
            };
            Autodesk.Revit.DB.GeometryElement geometry = part.get_Geometry(options);
            // A part without geometry yields an empty sequence.
            if (geometry == null) yield break;
            foreach (var obj in geometry)
            {
                if (obj is not Autodesk.Revit.DB.Solid solid) continue;
                // Solids without faces are skipped.
                if (solid.Faces == null || solid.Faces.Size == 0) continue;
                foreach (Autodesk.Revit.DB.Edge edge in solid.Edges)
                {
                    // Tessellate includes both endpoints, so corners shared by edges are yielded
                    // more than once.
                    foreach (var p in edge.Tessellate())
                        yield return ToV3(p);
                }
            }
        }
    }
}
