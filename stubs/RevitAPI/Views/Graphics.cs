// Stands in for the Revit API so that the add-in builds and runs without Revit.

namespace Autodesk.Revit.DB
{
    /// <summary>Graphic overrides for an element or filter in a view; unset values read back as
    /// invalid ids, no colour, line weight -1 and an undefined detail level.</summary>
    public class OverrideGraphicSettings : APIObject
    {
        public ViewDetailLevel DetailLevel { get; private set; } = ViewDetailLevel.Undefined;
        public bool Halftone { get; private set; }
        public int Transparency { get; private set; }

        public ElementId ProjectionLinePatternId { get; private set; } = ElementId.InvalidElementId;
        public int ProjectionLineWeight { get; private set; } = -1;
        /// <summary>
        /// An unset colour reads back as null here; Revit returns a Color whose IsValid is false.
        /// </summary>
        public Color ProjectionLineColor { get; private set; }

        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color SurfaceForegroundPatternColor { get; private set; }
        public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;
        public ElementId SurfaceBackgroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color SurfaceBackgroundPatternColor { get; private set; }
        public bool IsSurfaceBackgroundPatternVisible { get; private set; } = true;

        public ElementId CutLinePatternId { get; private set; } = ElementId.InvalidElementId;
        public int CutLineWeight { get; private set; } = -1;
        public Color CutLineColor { get; private set; }
        public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color CutForegroundPatternColor { get; private set; }
        public bool IsCutForegroundPatternVisible { get; private set; } = true;
        public ElementId CutBackgroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color CutBackgroundPatternColor { get; private set; }
        public bool IsCutBackgroundPatternVisible { get; private set; } = true;

        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId) { SurfaceForegroundPatternId = fillPatternId; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId fillPatternId) { CutForegroundPatternId = fillPatternId; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color; return this; }
    }

    public class FillPattern : APIObject
    {
        public bool IsSolidFill { get; internal set; }
    }

    public class FillPatternElement : Element
    {
        internal FillPatternElement() { }

        internal FillPattern FillPattern { get; set; } = new FillPattern();

        public FillPattern GetFillPattern() => FillPattern;
    }

    public class GraphicsStyle : Element
    {
        internal GraphicsStyle() { }
    }

    public class LinePatternElement : Element
    {
        internal LinePatternElement() { }
    }

    public class FilterElement : Element
    {
        internal FilterElement() { }
    }

    /// <summary>A view filter: categories plus an element filter on their parameters.</summary>
    public class ParameterFilterElement : FilterElement
    {
        private readonly List<ElementId> _categories = new List<ElementId>();

        internal ParameterFilterElement() { }

        internal ElementFilter ElementFilter { get; private set; }

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
        {
            FilterNames.RequireUnique(document, name);
            if (categories == null || categories.Count == 0 || categories.Any(c => Category.GetCategory(document, c) == null))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The filter needs one or more valid categories.");
            // The element filter is stored without checking that its parameters apply to the
            // categories; Revit rejects such a filter.
            var filter = new ParameterFilterElement { Document = document, Name = name, ElementFilter = elementFilter };
            filter._categories.AddRange(categories);
            return filter;
        }

        public ICollection<ElementId> GetCategories() => new List<ElementId>(_categories);
    }

    /// <summary>A view filter over an explicit set of elements.</summary>
    public class SelectionFilterElement : FilterElement
    {
        private readonly List<ElementId> _elementIds = new List<ElementId>();

        internal SelectionFilterElement() { }

        public static SelectionFilterElement Create(Document document, string name)
        {
            FilterNames.RequireUnique(document, name);
            return new SelectionFilterElement { Document = document, Name = name };
        }

        public ICollection<ElementId> GetElementIds() => new List<ElementId>(_elementIds);
        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            if (IsInStore) Document.RequireModifiable("set a selection filter's elements");
            _elementIds.Clear();
            _elementIds.AddRange(elementIds);
        }
    }

    /// <summary>Revit keeps view filter names unique (case-insensitively) among all filters.</summary>
    internal static class FilterNames
    {
        internal static void RequireUnique(Document document, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The filter name is empty.");
            if (document.GetElements().OfType<FilterElement>().Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The filter name \"{name}\" is already in use.");
        }
    }

    public enum GraphicsStyleType
    {
        Projection = 1,
    }
}
