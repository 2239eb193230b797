// Stands in for the Revit API so that the add-in builds and runs without Revit.

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>The structural usage of a wall.</summary>
    public enum StructuralWallUsage
    {
        NonBearing = 0,
        Bearing = 1,
        Shear = 2,
        Combined = 3,
    }
}
