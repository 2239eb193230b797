// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>A rebar or rebar set.</summary>
    public class Rebar : Element
    {
        internal Rebar() { }

        /// <summary>What the factory was given: host, bar type and the bar's centreline curves.</summary>
        internal Element Host { get; set; }
        internal RebarBarType BarType { get; set; }
        internal RebarStyle Style { get; set; }
        internal IList<Curve> Curves { get; set; } = new List<Curve>();
        internal RebarFreeFormAccessor FreeFormAccessor { get; } = new RebarFreeFormAccessor();
        internal RebarShapeDrivenAccessor ShapeDrivenAccessor { get; } = new RebarShapeDrivenAccessor();

        public static Rebar CreateFromCurves(Document doc, RebarStyle style, RebarBarType barType, RebarHookType startHook, RebarHookType endHook, Element host, XYZ norm, IList<Curve> curves, RebarHookOrientation startHookOrient, RebarHookOrientation endHookOrient, bool useExistingShapeIfPossible, bool createNewShape)
        {
            return new Rebar { Document = doc, Style = style, Host = host, BarType = barType, Curves = new List<Curve>(curves) };
        }

        public static Rebar CreateFreeForm(Document doc, RebarBarType barType, Element host, IList<CurveLoop> curves, out RebarFreeFormValidationResult error)
        {
            error = RebarFreeFormValidationResult.Success;
            return new Rebar { Document = doc, Host = host, BarType = barType };
        }

        public static Rebar CreateFreeForm(Document doc, RebarBarType barType, Element host, IList<IList<Curve>> curves, out RebarFreeFormValidationResult error)
        {
            error = RebarFreeFormValidationResult.Success;
            return new Rebar { Document = doc, Host = host, BarType = barType, Curves = curves.Count > 0 ? new List<Curve>(curves[0]) : new List<Curve>() };
        }

        public ElementId GetHostId() => Host?.Id ?? ElementId.InvalidElementId;

        public RebarFreeFormAccessor GetFreeFormAccessor() => FreeFormAccessor;

        public RebarShapeDrivenAccessor GetShapeDrivenAccessor() => ShapeDrivenAccessor;

        public IList<Curve> GetCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius, MultiplanarOption multiplanarOption, int barPositionIndex) =>
            new List<Curve>(Curves);
    }

    /// <summary>A rebar bar type.</summary>
    public class RebarBarType : ElementType
    {
        internal RebarBarType() { }

        public double BarModelDiameter { get; set; }
        public double BarNominalDiameter { get; set; }
        public double StandardBendDiameter { get; set; }
        public double StandardHookBendDiameter { get; set; }
        public double StirrupTieBendDiameter { get; set; }
        public RebarDeformationType DeformationType { get; set; }

        public static RebarBarType Create(Document doc) => new RebarBarType { Document = doc };
    }

    /// <summary>A rebar cover type.</summary>
    public class RebarCoverType : ElementType
    {
        internal RebarCoverType() { }

        public double CoverDistance { get; set; }

        public static RebarCoverType Create(Document doc, string name, double coverDistance) =>
            new RebarCoverType { Document = doc, Name = name, CoverDistance = coverDistance };
    }

    /// <summary>A rebar hook type.</summary>
    public class RebarHookType : ElementType
    {
        internal RebarHookType() { }

        /// <summary>Straight-extension multiplier given to Create.</summary>
        internal double Multiplier { get; set; }

        public double HookAngle { get; set; }
        public RebarStyle Style { get; set; }

        public static RebarHookType Create(Document doc, double angle, double multiplier) =>
            new RebarHookType { Document = doc, HookAngle = angle, Multiplier = multiplier };
    }

    /// <summary>Layout and style of a free-form rebar.</summary>
    public class RebarFreeFormAccessor : APIObject
    {
        internal RebarFreeFormAccessor() { }

        /// <summary>Layout last set: bar count (0 for maximum spacing) and spacing.</summary>
        internal int NumberOfBars { get; set; }
        internal double Spacing { get; set; }

        public RebarStyle RebarStyle { get; set; }

        public void SetLayoutAsNumberWithSpacing(int numberOfBars, double spacing)
        {
            NumberOfBars = numberOfBars;
            Spacing = spacing;
        }

        public void SetLayoutAsMaximumSpacing(double spacing)
        {
            NumberOfBars = 0;
            Spacing = spacing;
        }
    }

    /// <summary>Layout of a shape-driven rebar.</summary>
    public class RebarShapeDrivenAccessor : APIObject
    {
        internal RebarShapeDrivenAccessor() { }

        /// <summary>Layout last set: bar count (0 for maximum spacing), spacing and array length.</summary>
        internal int NumberOfBarPositions { get; set; }
        internal double Spacing { get; set; }
        internal double ArrayLength { get; set; }

        public void SetLayoutAsNumberWithSpacing(int numberOfBarPositions, double spacing, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar)
        {
            NumberOfBarPositions = numberOfBarPositions;
            Spacing = spacing;
        }

        public void SetLayoutAsMaximumSpacing(double spacing, double arrayLength, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar)
        {
            NumberOfBarPositions = 0;
            Spacing = spacing;
            ArrayLength = arrayLength;
        }
    }

    /// <summary>Rebar hosting data of an element.</summary>
    public class RebarHostData : APIObject
    {
        internal RebarHostData() { }

        internal Element Host { get; set; }

        public static RebarHostData GetRebarHostData(Element host) => host == null ? null : new RebarHostData { Host = host };

        public bool IsValidHost() => Host != null;
    }

    /// <summary>End joins of structural framing.</summary>
    public static class StructuralFramingUtils
    {
        public static void DisallowJoinAtEnd(FamilyInstance familyInstance, int end) => familyInstance.JoinDisallowedAtEnd[end] = true;

        public static bool IsJoinAllowedAtEnd(FamilyInstance familyInstance, int end) => !familyInstance.JoinDisallowedAtEnd[end];
    }

    /// <summary>Structural type of a family instance.</summary>
    public enum StructuralType
    {
        NonStructural = 0,
        Beam = 1,
        Brace = 2,
        Column = 3,
        Footing = 4,
    }

    /// <summary>Structural material type of a family.</summary>
    public enum StructuralMaterialType
    {
        Undefined = 0,
        Steel = 1,
        Concrete = 2,
        PrecastConcrete = 5,
    }

    /// <summary>Usage of a rebar.</summary>
    public enum RebarStyle
    {
        Standard = 0,
        StirrupTie = 1,
    }

    /// <summary>Orientation of a rebar hook.</summary>
    public enum RebarHookOrientation
    {
        Right = -1,
        Left = 1,
    }

    /// <summary>Bar deformation.</summary>
    public enum RebarDeformationType
    {
        Deformed = 0,
        Plain = 1,
    }

    /// <summary>Which curves GetCenterlineCurves returns.</summary>
    public enum MultiplanarOption
    {
        IncludeAllMultiplanarCurves = 0,
    }

    /// <summary>Result of free-form rebar creation.</summary>
    public enum RebarFreeFormValidationResult
    {
        Success = 0,
    }
}
