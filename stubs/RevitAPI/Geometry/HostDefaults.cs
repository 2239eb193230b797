// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>What a new project holds from Revit's default template for hosts: two levels, a few materials, wall, floor, ceiling and curtain system types, and an area scheme.</summary>
    internal static class HostDefaults
    {
        private const double Inch = 1.0 / 12;

        internal static void AddDefaultTypes(Document document)
        {
            if (document.GetElements().Any(e => e is Level || e is HostObjAttributes)) return;
            foreach (var (name, elevation) in new[] { ("Level 1", 0.0), ("Level 2", 10.0) })
                new Level { Document = document, Elevation = elevation }.SetNameUnchecked(name);

            ElementId Material(string name, string materialClass)
            {
                var material = new Material { Document = document, MaterialClass = materialClass };
                material.SetNameUnchecked(name);
                return material.Id;
            }
            var concrete = Material("Concrete, Cast-in-Place gray", "Concrete");
            var brick = Material("Brick, Common", "Masonry");
            var insulation = Material("Rigid insulation", "Generic");
            var membrane = Material("Air Barrier - Air Infiltration Barrier", "Generic");
            var stud = Material("Metal Stud Layer", "Metal");
            var gypsum = Material("Gypsum Wall Board", "Generic");

            T Type<T>(T type, string family, string name, int exteriorShells, int interiorShells, params CompoundStructureLayer[] layers) where T : HostObjAttributes
            {
                type.Document = document;
                type.FamilyName = family;
                type.SetNameUnchecked(name);
                if (layers.Length == 0) return type;
                var structure = CompoundStructure.CreateSingleLayerCompoundStructure(layers[0].Function, layers[0].Width, layers[0].MaterialId);
                structure.SetLayers(layers);
                if (exteriorShells > 0) structure.SetNumberOfShellLayers(ShellLayerType.Exterior, exteriorShells);
                if (interiorShells > 0) structure.SetNumberOfShellLayers(ShellLayerType.Interior, interiorShells);
                int core = exteriorShells;
                while (core < layers.Length - interiorShells && layers[core].Function != MaterialFunctionAssignment.Structure) core++;
                structure.StructuralMaterialIndex = core < layers.Length - interiorShells ? core : exteriorShells;
                type.SetCompoundStructure(structure);
                return type;
            }
            CompoundStructureLayer Layer(MaterialFunctionAssignment function, double inches, ElementId material) =>
                new CompoundStructureLayer(inches * Inch, function, material);

            Type(new WallType { Kind = WallKind.Basic, Function = WallFunction.Exterior }, "Basic Wall", "Generic - 8\"", 0, 0,
                Layer(MaterialFunctionAssignment.Structure, 8, concrete));
            Type(new WallType { Kind = WallKind.Basic, Function = WallFunction.Exterior }, "Basic Wall", "Exterior - Brick on Mtl. Stud", 3, 1,
                Layer(MaterialFunctionAssignment.Finish1, 3.625, brick),
                Layer(MaterialFunctionAssignment.Insulation, 2, insulation),
                Layer(MaterialFunctionAssignment.Membrane, 0, membrane),
                Layer(MaterialFunctionAssignment.Structure, 6, stud),
                Layer(MaterialFunctionAssignment.Finish2, 0.625, gypsum));
            Type(new WallType { Kind = WallKind.Basic, Function = WallFunction.Interior }, "Basic Wall", "Interior - 4 7/8\" Partition (1-hr)", 1, 1,
                Layer(MaterialFunctionAssignment.Finish2, 0.625, gypsum),
                Layer(MaterialFunctionAssignment.Structure, 3.625, stud),
                Layer(MaterialFunctionAssignment.Finish2, 0.625, gypsum));
            Type(new WallType { Kind = WallKind.Curtain, Function = WallFunction.Exterior }, "Curtain Wall", "Curtain Wall", 0, 0);
            Type(new FloorType(), "Floor", "Generic 12\"", 0, 0, Layer(MaterialFunctionAssignment.Structure, 12, concrete));
            Type(new CeilingType(), "Compound Ceiling", "Generic", 0, 0, Layer(MaterialFunctionAssignment.Finish2, 0.625, gypsum));
            new CurtainSystemType { Document = document, FamilyName = "Curtain System" }.SetNameUnchecked("5' x 10'");
            new AreaScheme { Document = document }.SetNameUnchecked("Gross Building");
        }
    }
}
