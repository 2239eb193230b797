// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Material : Element
    {
        public string MaterialClass { get; set; } = string.Empty;
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
        public ElementId StructuralAssetId { get; set; } = ElementId.InvalidElementId;
        public ElementId ThermalAssetId { get; set; } = ElementId.InvalidElementId;
        public ElementId SurfaceForegroundPatternId { get; set; } = ElementId.InvalidElementId;

        /// <summary>A new material of the name in the document; the name must be free.</summary>
        public static ElementId Create(Document document, string name)
        {
            if (document == null || string.IsNullOrEmpty(name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A material needs a document and a name.");
            if (!IsNameUnique(document, name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The name \"{name}\" is already in use.");
            document.RequireModifiable("create a material");
            var material = document.AddElement(new Material { Document = document });
            material.SetNameUnchecked(name);
            return material.Id;
        }

        public static bool IsNameUnique(Document document, string name) =>
            !document.GetElements().OfType<Material>().Any(m => m.Name == name);

        /// <summary>A copy of this material (its properties, assets and parameters) under a new, free name.</summary>
        public Material Duplicate(string name)
        {
            CheckValid();
            if (string.IsNullOrEmpty(name) || !IsNameUnique(Document, name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The name \"{name}\" is empty or already in use.");
            Document.RequireModifiable("duplicate a material");
            var copy = ObjectState.Clone(this);
            copy.Id = ElementId.InvalidElementId;
            copy.UniqueId = string.Empty;
            copy.SetNameUnchecked(name);
            return Document.AddElement(copy);
        }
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

        internal StructuralAsset Copy() => (StructuralAsset)MemberwiseClone();
    }

    /// <summary>The element that holds a material asset in the document.</summary>
    public class PropertySetElement : Element
    {
        private StructuralAsset _structuralAsset;

        /// <summary>An element holding a copy of the asset, named after it.</summary>
        public static PropertySetElement Create(Document document, StructuralAsset structuralAsset)
        {
            if (document == null || structuralAsset == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A property set needs a document and an asset.");
            document.RequireModifiable("create a property set");
            var element = document.AddElement(new PropertySetElement { Document = document, _structuralAsset = structuralAsset.Copy() });
            element.SetNameUnchecked(structuralAsset.Name);
            return element;
        }

        /// <summary>A copy of the held asset, as Revit hands out.</summary>
        public StructuralAsset GetStructuralAsset() => _structuralAsset?.Copy();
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
