// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;

namespace Autodesk.Revit.DB
{
    public class Material : Element
    {
        public string MaterialClass { get; set; } = string.Empty;
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
        public ElementId StructuralAssetId { get; set; } = ElementId.InvalidElementId;
        public ElementId ThermalAssetId { get; set; } = ElementId.InvalidElementId;
        public ElementId SurfaceForegroundPatternId { get; set; } = ElementId.InvalidElementId;

        /// <summary>The new material's id; the stand-in's document does not hold it yet.</summary>
        public static ElementId Create(Document document, string name) => ElementId.InvalidElementId;

        public static bool IsNameUnique(Document document, string name) => true;

        public Material Duplicate(string name) => new Material
        {
            Document = Document,
            Name = name,
            MaterialClass = MaterialClass,
            AppearanceAssetId = AppearanceAssetId,
            StructuralAssetId = StructuralAssetId,
            ThermalAssetId = ThermalAssetId,
            SurfaceForegroundPatternId = SurfaceForegroundPatternId,
        };
    }

    /// <summary>The structural (physical) properties of a material.</summary>
    public class StructuralAsset : IDisposable
    {
        public StructuralAsset(string name, StructuralAssetClass structuralAssetClass)
        {
            Name = name;
            StructuralAssetClass = structuralAssetClass;
        }

        public string Name { get; set; }
        public StructuralAssetClass StructuralAssetClass { get; }
        public StructuralBehavior Behavior { get; set; }
        public double ConcreteCompression { get; set; }

        public void Dispose() { }
    }

    /// <summary>The element that holds a material asset in the document.</summary>
    public class PropertySetElement : Element
    {
        private StructuralAsset _structuralAsset;

        public static PropertySetElement Create(Document document, StructuralAsset structuralAsset) =>
            new PropertySetElement { Document = document, Name = structuralAsset.Name, _structuralAsset = structuralAsset };

        public StructuralAsset GetStructuralAsset() => _structuralAsset;
    }

    public enum StructuralAssetClass
    {
        Undefined = 0,
        Basic = 1,
        Generic = 2,
        Metal = 3,
        Concrete = 4,
        Wood = 5,
        Liquid = 6,
        Gas = 7,
        Plastic = 8,
    }

    public enum StructuralBehavior
    {
        Isotropic = 0,
        Orthotropic = 1,
        TransverseIsotropic = 2,
    }
}
