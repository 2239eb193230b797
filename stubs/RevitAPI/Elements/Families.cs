// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    /// <summary>Element that is an instance of a type (families, imports, links).</summary>
    public class Instance : Element
    {
        internal Instance() { }
    }

    /// <summary>A loadable or in-place family.</summary>
    public class Family : Element
    {
        internal Family() { }

        internal ISet<ElementId> SymbolIds { get; } = new HashSet<ElementId>();

        public FamilyPlacementType FamilyPlacementType { get; internal set; }
        public Category FamilyCategory { get; set; }
        public bool IsInPlace { get; internal set; }
        public StructuralMaterialType StructuralMaterialType { get; internal set; }

        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(SymbolIds);
    }

    /// <summary>A type of a family.</summary>
    public class FamilySymbol : ElementType
    {
        internal FamilySymbol() { }

        public Family Family { get; internal set; }
        public bool IsActive { get; internal set; }

        public void Activate() => IsActive = true;
    }

    /// <summary>A placed instance of a family type.</summary>
    public class FamilyInstance : Instance
    {
        internal FamilyInstance() { }

        /// <summary>Join flags at end 0 and end 1, for <see cref="Structure.StructuralFramingUtils"/>.</summary>
        internal bool[] JoinDisallowedAtEnd { get; } = new bool[2];

        public FamilySymbol Symbol { get; set; }
        public Element Host { get; internal set; }
        public MEPModel MEPModel { get; internal set; }
        public bool FacingFlipped { get; internal set; }
        public bool HandFlipped { get; internal set; }
        public bool Mirrored { get; internal set; }
        public XYZ FacingOrientation { get; internal set; }
        public XYZ HandOrientation { get; internal set; }

        public bool flipFacing()
        {
            FacingFlipped = !FacingFlipped;
            return true;
        }

        public bool flipHand()
        {
            HandFlipped = !HandFlipped;
            return true;
        }
    }

    /// <summary>The placement a family requires.</summary>
    public enum FamilyPlacementType
    {
        OneLevelBased = 0,
        OneLevelBasedHosted = 1,
        TwoLevelsBased = 2,
        WorkPlaneBased = 4,
        CurveBased = 5,
        CurveDrivenStructural = 7,
        Adaptive = 8,
    }

    /// <summary>Queries on adaptive component families.</summary>
    public static class AdaptiveComponentFamilyUtils
    {
        public static bool IsAdaptiveComponentFamily(Family family) => family?.FamilyPlacementType == FamilyPlacementType.Adaptive;

        public static int GetNumberOfPlacementPoints(Family family) => 0;
    }

    /// <summary>Creation and queries of adaptive component instances.</summary>
    public static class AdaptiveComponentInstanceUtils
    {
        public static FamilyInstance CreateAdaptiveComponentInstance(Document document, FamilySymbol familySymbol) =>
            new FamilyInstance { Document = document, Symbol = familySymbol };

        public static IList<ElementId> GetInstancePlacementPointElementRefIds(FamilyInstance famInst) => new List<ElementId>();
    }

    /// <summary>An element that holds geometry given to it directly.</summary>
    public class DirectShape : Element
    {
        internal DirectShape() { }

        internal ElementId CategoryId { get; set; } = ElementId.InvalidElementId;
        internal IList<GeometryObject> Shape { get; private set; } = new List<GeometryObject>();

        public string ApplicationId { get; set; } = string.Empty;
        public string ApplicationDataId { get; set; } = string.Empty;

        public static DirectShape CreateElement(Document document, ElementId categoryId) =>
            new DirectShape { Document = document, CategoryId = categoryId };

        public void SetShape(IList<GeometryObject> shape) => Shape = new List<GeometryObject>(shape);
    }

    /// <summary>A group instance.</summary>
    public class Group : Element
    {
        internal Group() { }

        internal IList<ElementId> MemberIds { get; } = new List<ElementId>();

        public GroupType GroupType { get; set; }

        public IList<ElementId> GetMemberIds() => new List<ElementId>(MemberIds);
    }

    /// <summary>The type of a group.</summary>
    public class GroupType : ElementType
    {
        internal GroupType() { }
    }

    /// <summary>The project base point or survey point.</summary>
    public class BasePoint : Element
    {
        internal BasePoint() { }
    }

    /// <summary>An imported or linked CAD file.</summary>
    public class ImportInstance : Instance
    {
        internal ImportInstance() { }

        public bool IsLinked { get; internal set; }
    }

    /// <summary>An instance of a linked Revit model.</summary>
    public class RevitLinkInstance : Instance
    {
        internal RevitLinkInstance() { }
    }
}
