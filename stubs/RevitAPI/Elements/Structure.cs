// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>
    /// A rebar or rebar set in a host. Shape-driven bars (from curves) are laid out along their normal; free-form bars
    /// keep the curves they were given, one set per bar. The centreline of a bar is its curves, with a straight hook
    /// leg (the hook type's multiplier times the bar diameter, turned by the hook angle) at each hooked end.
    /// </summary>
    public class Rebar : Element
    {
        private Element _host;

        internal Rebar()
        {
            FreeFormAccessor.Owner = this;
            ShapeDrivenAccessor.Owner = this;
        }

        internal Element Host
        {
            get => _host ?? (HostId == ElementId.InvalidElementId ? null : Document?.GetElement(HostId));
            set
            {
                _host = value;
                HostId = value?.Id ?? ElementId.InvalidElementId;
            }
        }

        internal ElementId HostId { get; set; } = ElementId.InvalidElementId;
        internal RebarBarType BarType => Document?.GetElement(GetTypeIdUnchecked()) as RebarBarType;
        internal RebarStyle Style { get; set; }
        internal bool IsFreeForm { get; set; }
        internal XYZ Normal { get; set; } = XYZ.BasisZ;
        internal ElementId StartHookId { get; set; } = ElementId.InvalidElementId;
        internal ElementId EndHookId { get; set; } = ElementId.InvalidElementId;
        internal RebarHookOrientation StartHookOrientation { get; set; } = RebarHookOrientation.Left;
        internal RebarHookOrientation EndHookOrientation { get; set; } = RebarHookOrientation.Left;
        /// <summary>The curves of each bar (one list for a shape-driven set, which is laid out from it).</summary>
        internal List<List<Curve>> Bars { get; set; } = new List<List<Curve>>();
        internal IList<Curve> Curves => Bars.Count > 0 ? Bars[0] : new List<Curve>();

        /// <summary>The bars' curves as text, one bar a line, each curve its end points (and middle, for an arc), so that
        /// the document file form keeps them.</summary>
        internal string BarsText
        {
            get => string.Join("\n", Bars.Select(bar => string.Join("|", bar.Select(c =>
                string.Join(";", (c is Arc ? new[] { c.GetEndPoint(0), c.GetEndPoint(1), c.Evaluate(0.5, true) } : new[] { c.GetEndPoint(0), c.GetEndPoint(1) })
                    .Select(p => FormattableString.Invariant($"{p.X:R},{p.Y:R},{p.Z:R}")))))));
            set
            {
                Bars = new List<List<Curve>>();
                foreach (var line in (value ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    Bars.Add(line.Split('|').Select(text =>
                    {
                        var p = text.Split(';').Select(xyz => xyz.Split(',').Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray())
                            .Select(v => new XYZ(v[0], v[1], v[2])).ToArray();
                        return p.Length == 3 ? (Curve)Arc.Create(p[0], p[1], p[2]) : Line.CreateBound(p[0], p[1]);
                    }).ToList());
            }
        }
        internal RebarFreeFormAccessor FreeFormAccessor { get; } = new RebarFreeFormAccessor();
        internal RebarShapeDrivenAccessor ShapeDrivenAccessor { get; } = new RebarShapeDrivenAccessor();

        /// <summary>The shape-driven layout (so that the document file form keeps it).</summary>
        internal int LayoutCount { get => ShapeDrivenAccessor.NumberOfBarPositions; set => ShapeDrivenAccessor.NumberOfBarPositions = value; }
        internal double LayoutSpacing { get => ShapeDrivenAccessor.Spacing; set => ShapeDrivenAccessor.Spacing = value; }
        internal double LayoutFirstOffset { get => ShapeDrivenAccessor.FirstOffset; set => ShapeDrivenAccessor.FirstOffset = value; }

        /// <summary>
        /// This stub accepts any connected chain of curves that is perpendicular to the normal
        /// without matching or creating a rebar shape. It rejects the curves only when both shape
        /// flags are false. Revit matches the curves to a rebar shape and throws when none fits and
        /// no new shape may be created.
        /// </summary>
        public static Rebar CreateFromCurves(Document doc, RebarStyle style, RebarBarType barType, RebarHookType startHook, RebarHookType endHook, Element host, XYZ norm, IList<Curve> curves, RebarHookOrientation startHookOrient, RebarHookOrientation endHookOrient, bool useExistingShapeIfPossible, bool createNewShape)
        {
            RequireHost(host);
            if (barType == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The bar type is null.");
            if (norm == null || norm.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("The normal is zero.");
            var list = RequireChain(curves);
            var n = norm.Normalize();
            if (list.Any(c => Math.Abs((c.GetEndPoint(1) - c.GetEndPoint(0)).DotProduct(n)) > 1e-6))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curves do not lie in a plane perpendicular to the normal.");
            if (!useExistingShapeIfPossible && !createNewShape)
                throw new Autodesk.Revit.Exceptions.ArgumentException("No rebar shape may be used or created.");
            var rebar = new Rebar
            {
                Document = doc,
                Host = host,
                Style = style,
                Normal = n,
                StartHookId = startHook?.Id ?? ElementId.InvalidElementId,
                EndHookId = endHook?.Id ?? ElementId.InvalidElementId,
                StartHookOrientation = startHookOrient,
                EndHookOrientation = endHookOrient,
                Bars = new List<List<Curve>> { list },
            };
            rebar.ChangeTypeId(barType.Id);
            rebar.LevelId = host.LevelId;
            return rebar;
        }

        public static Rebar CreateFreeForm(Document doc, RebarBarType barType, Element host, IList<CurveLoop> curves, out RebarFreeFormValidationResult error) =>
            FreeForm(doc, barType, host, curves?.Select(loop => loop?.ToList()).ToList(), out error);

        public static Rebar CreateFreeForm(Document doc, RebarBarType barType, Element host, IList<IList<Curve>> curves, out RebarFreeFormValidationResult error) =>
            FreeForm(doc, barType, host, curves?.Select(bar => bar?.ToList()).ToList(), out error);

        private static Rebar FreeForm(Document doc, RebarBarType barType, Element host, List<List<Curve>> bars, out RebarFreeFormValidationResult error)
        {
            RequireHost(host);
            if (barType == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The bar type is null.");
            if (bars == null || bars.Count == 0 || bars.Any(b => b == null || b.Count == 0))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Each bar needs at least one curve.");
            var chains = bars.Select(RequireChain).ToList();
            // In this stub error is always Success, and every failed check throws instead. In
            // Revit, a failed validation returns null with the reason in error.
            error = RebarFreeFormValidationResult.Success;
            var rebar = new Rebar { Document = doc, Host = host, IsFreeForm = true, Bars = chains };
            rebar.ChangeTypeId(barType.Id);
            rebar.LevelId = host.LevelId;
            return rebar;
        }

        private static void RequireHost(Element host)
        {
            if (host == null || RebarHostData.GetRebarHostData(host)?.IsValidHost() != true)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not a valid rebar host.");
        }

        /// <summary>The curves as one connected chain (each starts where the last ends).</summary>
        private static List<Curve> RequireChain(IEnumerable<Curve> curves)
        {
            var list = curves?.ToList() ?? new List<Curve>();
            if (list.Count == 0 || list.Any(c => c == null))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The bar has no curves.");
            for (int i = 1; i < list.Count; i++)
                if (list[i - 1].GetEndPoint(1).DistanceTo(list[i].GetEndPoint(0)) > 1e-6)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The curves of a bar must be connected end to start.");
            return list;
        }

        public ElementId GetHostId() => HostId;

        public RebarFreeFormAccessor GetFreeFormAccessor()
        {
            if (!IsFreeForm) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The rebar is not free-form.");
            return FreeFormAccessor;
        }

        public RebarShapeDrivenAccessor GetShapeDrivenAccessor()
        {
            if (IsFreeForm) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The rebar is not shape-driven.");
            return ShapeDrivenAccessor;
        }

        /// <summary>The number of bars: the free-form bar sets, else the shape-driven layout's positions.</summary>
        internal int NumberOfBarPositions => IsFreeForm ? Bars.Count : Math.Max(1, ShapeDrivenAccessor.NumberOfBarPositions);

        /// <summary>
        /// This stub ignores adjustForSelfIntersection, suppressBendRadius and multiplanarOption.
        /// It returns the stored curves with straight hook legs. In Revit, bends and hooks are
        /// filleted with arcs unless suppressBendRadius is true.
        /// </summary>
        public IList<Curve> GetCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius, MultiplanarOption multiplanarOption, int barPositionIndex)
        {
            CheckValid();
            if (barPositionIndex < 0 || barPositionIndex >= NumberOfBarPositions)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"There is no bar position {barPositionIndex}.");
            List<Curve> bar;
            if (IsFreeForm) bar = new List<Curve>(Bars[barPositionIndex]);
            else
            {
                var offset = Normal * (ShapeDrivenAccessor.FirstOffset + ShapeDrivenAccessor.Spacing * barPositionIndex);
                bar = Bars[0].Select(c => offset.IsZeroLength() ? c : c.Transformed(Transform.CreateTranslation(offset))).ToList();
            }
            if (!suppressHooks && bar.Count > 0)
            {
                if (Hook(bar[0], 0, StartHookId, StartHookOrientation) is Curve start) bar.Insert(0, start);
                if (Hook(bar[^1], 1, EndHookId, EndHookOrientation) is Curve end) bar.Add(end);
            }
            return bar;
        }

        /// <summary>A straight hook leg at one end of the bar, or null when that end has no hook.</summary>
        private Curve Hook(Curve curve, int end, ElementId hookId, RebarHookOrientation orientation)
        {
            if (Document?.GetElement(hookId) is not RebarHookType hook) return null;
            double length = Math.Max(hook.Multiplier, 1) * Math.Max(BarType?.BarModelDiameter ?? 0, 1.0 / 48);
            var a = curve.GetEndPoint(0);
            var b = curve.GetEndPoint(1);
            var tangent = end == 0 ? (a - b).Normalize() : (b - a).Normalize();
            var side = Normal.CrossProduct(tangent) * (orientation == RebarHookOrientation.Left ? 1 : -1);
            double angle = hook.HookAngle;
            var direction = tangent * Math.Cos(angle) + side * Math.Sin(angle);
            var point = end == 0 ? a : b;
            var tip = point + direction * length;
            return end == 0 ? Line.CreateBound(tip, point) : Line.CreateBound(point, tip);
        }

        internal override BoundingBoxXYZ GetBoundingBox(View view)
        {
            var points = Enumerable.Range(0, NumberOfBarPositions)
                .SelectMany(i => GetCenterlineCurves(false, false, true, MultiplanarOption.IncludeAllMultiplanarCurves, i))
                .SelectMany(c => c.Tessellate()).ToList();
            if (points.Count == 0) return null;
            double r = (BarType?.BarModelDiameter ?? 0) / 2;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X) - r, points.Min(p => p.Y) - r, points.Min(p => p.Z) - r),
                Max = new XYZ(points.Max(p => p.X) + r, points.Max(p => p.Y) + r, points.Max(p => p.Z) + r),
            };
        }

        internal override Parameter GetBuiltInParameter(BuiltInParameter parameterId) => parameterId == BuiltInParameter.REBAR_BAR_DIAMETER
            ? LiveParameter(parameterId, "Bar Diameter", StorageType.Double, () => BarType?.BarNominalDiameter ?? 0, null)
            : base.GetBuiltInParameter(parameterId);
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

        /// <summary>A new bar type named "Rebar Bar N" (the first free N).</summary>
        public static RebarBarType Create(Document doc)
        {
            var type = new RebarBarType { Document = doc, FamilyName = "Rebar Bar" };
            type.SetNameUnchecked(StructureNames.Free(doc, type, "Rebar Bar"));
            return type;
        }

        internal override Parameter GetBuiltInParameter(BuiltInParameter parameterId) => parameterId == BuiltInParameter.REBAR_BAR_DIAMETER
            ? LiveParameter(parameterId, "Bar Diameter", StorageType.Double, () => BarNominalDiameter, v => BarNominalDiameter = (double)v)
            : base.GetBuiltInParameter(parameterId);
    }

    /// <summary>A rebar cover type.</summary>
    public class RebarCoverType : ElementType
    {
        internal RebarCoverType() { }

        public double CoverDistance { get; set; }

        public static RebarCoverType Create(Document doc, string name, double coverDistance)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The cover type name is empty.");
            if (coverDistance < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The cover distance is negative.");
            if (doc.GetElements().OfType<RebarCoverType>().Any(t => t.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The name \"{name}\" is already in use.");
            var type = new RebarCoverType { Document = doc, FamilyName = "Rebar Cover Settings", CoverDistance = coverDistance };
            type.SetNameUnchecked(name);
            return type;
        }
    }

    /// <summary>A rebar hook type.</summary>
    public class RebarHookType : ElementType
    {
        internal RebarHookType() { }

        /// <summary>Straight-extension multiplier given to Create.</summary>
        internal double Multiplier { get; set; }

        public double HookAngle { get; set; }
        public RebarStyle Style { get; set; }

        /// <summary>A hook of the angle (0 to π) and straight-extension multiplier, named "Standard - N deg." (numbered when taken).</summary>
        public static RebarHookType Create(Document doc, double angle, double multiplier)
        {
            if (angle < 0 || angle > Math.PI + 1e-9) throw new Autodesk.Revit.Exceptions.ArgumentException("The hook angle must be between 0 and 180 degrees.");
            if (multiplier < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The multiplier is negative.");
            var type = new RebarHookType { Document = doc, FamilyName = "Rebar Hook", HookAngle = angle, Multiplier = multiplier };
            type.SetNameUnchecked(StructureNames.Free(doc, type, $"Standard - {Math.Round(angle * 180 / Math.PI)} deg."));
            return type;
        }

        internal override Parameter GetBuiltInParameter(BuiltInParameter parameterId) => parameterId == BuiltInParameter.REBAR_HOOK_LINE_LEN_FACTOR
            ? LiveParameter(parameterId, "Hook Length Factor", StorageType.Double, () => Multiplier, v => Multiplier = (double)v, SpecTypeId.Number)
            : base.GetBuiltInParameter(parameterId);
    }

    internal static class StructureNames
    {
        /// <summary>The base name, else the base name with " 1", " 2", … — the first not used by another type of the class.</summary>
        internal static string Free(Document doc, ElementType self, string baseName)
        {
            var taken = new HashSet<string>(doc.GetElements().Where(e => e.GetType() == self.GetType() && !ReferenceEquals(e, self)).Select(e => e.Name));
            if (!taken.Contains(baseName)) return baseName;
            for (int n = 1; ; n++)
                if (!taken.Contains(baseName + " " + n)) return baseName + " " + n;
        }
    }

    /// <summary>Layout and style of a free-form rebar.</summary>
    public class RebarFreeFormAccessor : APIObject
    {
        internal RebarFreeFormAccessor() { }

        internal Rebar Owner { get; set; }

        /// <summary>Layout last set: bar count (0 for maximum spacing) and spacing.</summary>
        internal int NumberOfBars { get; set; }
        internal double Spacing { get; set; }

        public RebarStyle RebarStyle
        {
            get => Owner?.Style ?? RebarStyle.Standard;
            set
            {
                if (Owner != null && Owner.IsInStore) Owner.Document.RequireModifiable("set a rebar's style");
                if (Owner != null) Owner.Style = value;
            }
        }

        public void SetLayoutAsNumberWithSpacing(int numberOfBars, double spacing)
        {
            if (numberOfBars < 1 || spacing <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The layout needs a positive count and spacing.");
            NumberOfBars = numberOfBars;
            Spacing = spacing;
        }

        public void SetLayoutAsMaximumSpacing(double spacing)
        {
            if (spacing <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The spacing must be positive.");
            NumberOfBars = 0;
            Spacing = spacing;
        }
    }

    /// <summary>Layout of a shape-driven rebar: its bar positions along the rebar's normal.</summary>
    public class RebarShapeDrivenAccessor : APIObject
    {
        internal RebarShapeDrivenAccessor() { }

        internal Rebar Owner { get; set; }

        /// <summary>Layout last set: bar positions, spacing between them, array length, and the first bar's offset.</summary>
        internal int NumberOfBarPositions { get; set; } = 1;
        internal double Spacing { get; set; }
        internal double ArrayLength { get; set; }
        internal double FirstOffset { get; set; }

        /// <summary>
        /// This stub removes an excluded first or last bar from NumberOfBarPositions and moves the
        /// first position out by one spacing. In Revit the count keeps every position, and an
        /// excluded end bar only reports that no bar exists there.
        /// </summary>
        public void SetLayoutAsNumberWithSpacing(int numberOfBarPositions, double spacing, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar)
        {
            if (numberOfBarPositions < 1 || spacing <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The layout needs a positive count and spacing.");
            Modify();
            double direction = barsOnNormalSide ? 1 : -1;
            int skipped = (includeFirstBar ? 0 : 1) + (includeLastBar ? 0 : 1);
            NumberOfBarPositions = Math.Max(1, numberOfBarPositions - skipped);
            Spacing = spacing * direction;
            FirstOffset = includeFirstBar ? 0 : Spacing;
            ArrayLength = spacing * (numberOfBarPositions - 1);
        }

        /// <summary>
        /// Excluded first and last bars are handled as in SetLayoutAsNumberWithSpacing, so this
        /// stub's position count differs from Revit's when either end bar is excluded.
        /// </summary>
        public void SetLayoutAsMaximumSpacing(double spacing, double arrayLength, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar)
        {
            if (spacing <= 0 || arrayLength < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The layout needs a positive spacing and a length.");
            Modify();
            int count = (int)Math.Ceiling(arrayLength / spacing - 1e-9) + 1;
            double actual = count > 1 ? arrayLength / (count - 1) : 0;
            double direction = barsOnNormalSide ? 1 : -1;
            int skipped = (includeFirstBar ? 0 : 1) + (includeLastBar ? 0 : 1);
            NumberOfBarPositions = Math.Max(1, count - skipped);
            Spacing = actual * direction;
            FirstOffset = includeFirstBar ? 0 : Spacing;
            ArrayLength = arrayLength;
        }

        private void Modify()
        {
            if (Owner != null && Owner.IsInStore) Owner.Document.RequireModifiable("lay out a rebar");
        }
    }

    /// <summary>Rebar hosting data of an element: structural columns, framing, foundations, walls and floors with a
    /// body can host rebar.</summary>
    public class RebarHostData : APIObject
    {
        internal RebarHostData() { }

        internal Element Host { get; set; }

        /// <summary>The element's hosting data, or null when elements of its kind cannot host rebar.</summary>
        public static RebarHostData GetRebarHostData(Element host)
        {
            if (host == null) return null;
            var category = host.Category?.BuiltInCategory ?? BuiltInCategory.INVALID;
            bool kind = host is Wall || host is Floor || (host is FamilyInstance or DirectShape && category is BuiltInCategory.OST_StructuralColumns
                or BuiltInCategory.OST_StructuralFraming or BuiltInCategory.OST_StructuralFoundation);
            return kind ? new RebarHostData { Host = host } : null;
        }

        public bool IsValidHost() => Host != null && Host.IsValidObject && Host.GetBoundingBox(null) is BoundingBoxXYZ box
            && box.Max.X - box.Min.X > 1e-6 && box.Max.Y - box.Min.Y > 1e-6 && box.Max.Z - box.Min.Z > 1e-6;
    }

    /// <summary>End joins of structural framing.</summary>
    public static class StructuralFramingUtils
    {
        public static void DisallowJoinAtEnd(FamilyInstance familyInstance, int end)
        {
            if (end < 0 || end > 1) throw new Autodesk.Revit.Exceptions.ArgumentException("The end must be 0 or 1.");
            familyInstance.JoinDisallowedAtEnd[end] = true;
        }

        public static bool IsJoinAllowedAtEnd(FamilyInstance familyInstance, int end)
        {
            if (end < 0 || end > 1) throw new Autodesk.Revit.Exceptions.ArgumentException("The end must be 0 or 1.");
            return !familyInstance.JoinDisallowedAtEnd[end];
        }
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
        /// <summary>
        /// This stub has only this value. Revit also has IncludeOnlyPlanarCurves.
        /// </summary>
        IncludeAllMultiplanarCurves = 0,
    }

    /// <summary>Result of free-form rebar creation.</summary>
    public enum RebarFreeFormValidationResult
    {
        Success = 0,
    }
}
