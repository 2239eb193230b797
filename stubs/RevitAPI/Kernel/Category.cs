// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    /// <summary>A category of a document: a built-in one (its id is the BuiltInCategory value) or a subcategory.</summary>
    public class Category : APIObject
    {
        private readonly Dictionary<GraphicsStyleType, ElementId> _styles = new Dictionary<GraphicsStyleType, ElementId>();

        internal Category() { }

        public string Name { get; internal set; } = string.Empty;
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public BuiltInCategory BuiltInCategory { get; internal set; } = BuiltInCategory.INVALID;
        public CategoryType CategoryType { get; internal set; } = CategoryType.Model;
        public bool AllowsBoundParameters { get; internal set; } = true;
        public CategoryNameMap SubCategories => new CategoryNameMap(Owner?.SubcategoriesOf(this) ?? Enumerable.Empty<Category>());
        public Color LineColor { get; set; } = new Color(0, 0, 0);

        internal Categories Owner { get; set; }
        internal Category Parent { get; set; }
        internal int LineWeight { get; private set; } = 1;
        internal ElementId LinePatternId { get; private set; } = ElementId.InvalidElementId;

        public static Category GetCategory(Document document, BuiltInCategory categoryId) => document?.Settings.Categories.get_Item(categoryId);

        public static Category GetCategory(Document document, ElementId categoryId) =>
            document == null || categoryId == null ? null : document.Settings.Categories.ById(categoryId);

        /// <summary>The category's graphics style element; subcategories get theirs when they are created.</summary>
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType) =>
            _styles.TryGetValue(graphicsStyleType, out var id) ? Owner?.Document.GetElement(id) as GraphicsStyle : null;

        /// <summary>
        /// Both setters ignore graphicsStyleType and keep a single line pattern and line weight for
        /// the category, whereas Revit's Category stores them separately for the projection and cut
        /// styles.
        /// </summary>
        public void SetLinePatternId(ElementId linePatternId, GraphicsStyleType graphicsStyleType) => LinePatternId = linePatternId;
        public void SetLineWeight(int lineWeight, GraphicsStyleType graphicsStyleType) => LineWeight = lineWeight;

        internal void SetGraphicsStyle(GraphicsStyleType graphicsStyleType, ElementId styleId) => _styles[graphicsStyleType] = styleId;
    }

    /// <summary>Stand-in key for the <see cref="Categories"/> indexer, so that <c>get_Item</c> stays callable as a method.</summary>
    public readonly struct CategoryKey
    {
        private CategoryKey(BuiltInCategory builtInCategory, string name)
        {
            BuiltInCategory = builtInCategory;
            Name = name;
        }

        public BuiltInCategory BuiltInCategory { get; }
        public string Name { get; }

        public static implicit operator CategoryKey(BuiltInCategory builtInCategory) => new CategoryKey(builtInCategory, null);
        public static implicit operator CategoryKey(string name) => new CategoryKey(BuiltInCategory.INVALID, name);
    }

    /// <summary>A document's categories: every built-in category (made on first use) and the subcategories added to them.</summary>
    public class Categories : APIObject
    {
        /// <summary>Built-in categories made so far; kept out of transaction rollback (a concurrent map is not copied).</summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<long, Category> _builtIn = new System.Collections.Concurrent.ConcurrentDictionary<long, Category>();
        private readonly List<Category> _subcategories = new List<Category>();

        internal Categories(Document document)
        {
            Document = document;
        }

        internal Document Document { get; }

        public Category this[CategoryKey key] => key.Name != null ? get_Item(key.Name) : get_Item(key.BuiltInCategory);

        public Category get_Item(BuiltInCategory categoryId)
        {
            if (categoryId == BuiltInCategory.INVALID || !Enum.IsDefined(typeof(BuiltInCategory), categoryId)) return null;
            return _builtIn.GetOrAdd((long)categoryId, _ => KernelCategories.Make(this, categoryId));
        }

        public Category get_Item(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (BuiltInCategory builtIn in Enum.GetValues(typeof(BuiltInCategory)))
                if (builtIn != BuiltInCategory.INVALID && KernelCategories.NameOf(builtIn) == name) return get_Item(builtIn);
            return null;
        }

        /// <summary>A new subcategory (a line style under Lines, say), with its projection graphics style.</summary>
        public Category NewSubcategory(Category parentCategory, string name)
        {
            if (parentCategory == null || string.IsNullOrEmpty(name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A subcategory needs a parent category and a name.");
            if (SubcategoriesOf(parentCategory).Any(c => c.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The subcategory \"{name}\" already exists.");
            Document.RequireModifiable("add a subcategory");
            var category = new Category
            {
                Name = name,
                Owner = this,
                Parent = parentCategory,
                CategoryType = parentCategory.CategoryType,
                AllowsBoundParameters = false,
                Id = new ElementId(Document.NextId++),
            };
            var style = new GraphicsStyle();
            style.SetNameUnchecked(name);
            style.Category = category;
            style.Document = Document;
            category.SetGraphicsStyle(GraphicsStyleType.Projection, style.Id);
            _subcategories.Add(category);
            return category;
        }

        internal IEnumerable<Category> SubcategoriesOf(Category parent) => _subcategories.Where(c => c.Parent == parent).ToList();

        internal Category ById(ElementId id) =>
            id.Value < 0 ? get_Item((BuiltInCategory)id.Value) : _subcategories.FirstOrDefault(c => c.Id == id);
    }

    /// <summary>
    /// In this stub the map can only be enumerated, while Revit's CategoryNameMap can also look up
    /// a subcategory by name and report its size.
    /// </summary>
    public class CategoryNameMap : APIObject, IEnumerable
    {
        private readonly List<Category> _items;

        internal CategoryNameMap(IEnumerable<Category> categories)
        {
            _items = new List<Category>(categories);
        }

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class CategorySet : APIObject, IEnumerable
    {
        private readonly List<Category> _items = new List<Category>();

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;

        public bool Insert(Category category)
        {
            if (category == null || _items.Any(c => c.Id == category.Id)) return false;
            _items.Add(category);
            return true;
        }

        public bool Contains(Category category) => category != null && _items.Any(c => c.Id == category.Id);

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>
    /// Revit's CategoryType also has AnalyticalModel and Internal kinds, but this stub has none, so
    /// every category here is either Model or Annotation.
    /// </summary>
    public enum CategoryType
    {
        Invalid = 0,
        Model = 1,
        Annotation = 2,
    }

    /// <summary>Built-in category names and kinds, and the category each element class belongs to.</summary>
    internal static class KernelCategories
    {
        private static readonly Dictionary<BuiltInCategory, string> Names = new Dictionary<BuiltInCategory, string>
        {
            [BuiltInCategory.OST_MEPSpaces] = "Spaces",
            [BuiltInCategory.OST_DuctCurves] = "Ducts",
            [BuiltInCategory.OST_PipeCurves] = "Pipes",
            [BuiltInCategory.OST_FlexDuctCurves] = "Flex Ducts",
            [BuiltInCategory.OST_FlexPipeCurves] = "Flex Pipes",
            [BuiltInCategory.OST_CableTray] = "Cable Trays",
            [BuiltInCategory.OST_Wire] = "Wires",
            [BuiltInCategory.OST_GenericModel] = "Generic Models",
            [BuiltInCategory.OST_SpecialityEquipment] = "Specialty Equipment",
            [BuiltInCategory.OST_RvtLinks] = "RVT Links",
            [BuiltInCategory.OST_CLines] = "Reference Planes",
            [BuiltInCategory.OST_Elev] = "Elevations",
        };

        /// <summary>Element classes and their categories; the nearest base class listed wins.</summary>
        private static readonly Dictionary<string, BuiltInCategory> ByClass = new Dictionary<string, BuiltInCategory>
        {
            ["Level"] = BuiltInCategory.OST_Levels,
            ["Grid"] = BuiltInCategory.OST_Grids,
            ["Wall"] = BuiltInCategory.OST_Walls,
            ["WallType"] = BuiltInCategory.OST_Walls,
            ["Floor"] = BuiltInCategory.OST_Floors,
            ["FloorType"] = BuiltInCategory.OST_Floors,
            ["Ceiling"] = BuiltInCategory.OST_Ceilings,
            ["CeilingType"] = BuiltInCategory.OST_Ceilings,
            ["RoofBase"] = BuiltInCategory.OST_Roofs,
            ["ViewSheet"] = BuiltInCategory.OST_Sheets,
            ["View"] = BuiltInCategory.OST_Views,
            ["Viewport"] = BuiltInCategory.OST_Viewports,
            ["Room"] = BuiltInCategory.OST_Rooms,
            ["RoomTag"] = BuiltInCategory.OST_RoomTags,
            ["Space"] = BuiltInCategory.OST_MEPSpaces,
            ["Area"] = BuiltInCategory.OST_Areas,
            ["Material"] = BuiltInCategory.OST_Materials,
            ["Part"] = BuiltInCategory.OST_Parts,
            ["Rebar"] = BuiltInCategory.OST_Rebar,
            ["Duct"] = BuiltInCategory.OST_DuctCurves,
            ["Pipe"] = BuiltInCategory.OST_PipeCurves,
            ["FlexDuct"] = BuiltInCategory.OST_FlexDuctCurves,
            ["FlexPipe"] = BuiltInCategory.OST_FlexPipeCurves,
            ["CableTray"] = BuiltInCategory.OST_CableTray,
            ["Conduit"] = BuiltInCategory.OST_Conduit,
            ["Wire"] = BuiltInCategory.OST_Wire,
            ["CurveElement"] = BuiltInCategory.OST_Lines,
            ["AssemblyInstance"] = BuiltInCategory.OST_Assemblies,
            ["ScheduleSheetInstance"] = BuiltInCategory.OST_ScheduleGraphics,
            ["ProjectInfo"] = BuiltInCategory.OST_ProjectInformation,
            ["Phase"] = BuiltInCategory.OST_Phases,
            ["DesignOption"] = BuiltInCategory.OST_DesignOptions,
            ["RevitLinkInstance"] = BuiltInCategory.OST_RvtLinks,
            ["AreaScheme"] = BuiltInCategory.OST_AreaSchemes,
        };

        internal static BuiltInCategory ForClass(Type type)
        {
            for (var t = type; t != null && t != typeof(Element); t = t.BaseType)
                if (t.Namespace?.StartsWith("Autodesk.Revit", StringComparison.Ordinal) == true && ByClass.TryGetValue(t.Name, out var builtIn))
                    return builtIn;
            return BuiltInCategory.INVALID;
        }

        internal static string NameOf(BuiltInCategory builtIn)
        {
            if (Names.TryGetValue(builtIn, out var name)) return name;
            var raw = builtIn.ToString();
            if (raw.StartsWith("OST_", StringComparison.Ordinal)) raw = raw.Substring(4);
            return Regex.Replace(raw, "(?<=[a-z])(?=[A-Z])", " ");
        }

        internal static Category Make(Categories owner, BuiltInCategory builtIn)
        {
            var raw = builtIn.ToString();
            bool annotation = raw.EndsWith("Tags", StringComparison.Ordinal) || builtIn == BuiltInCategory.OST_TextNotes
                || builtIn == BuiltInCategory.OST_GenericAnnotation || builtIn == BuiltInCategory.OST_Dimensions
                || builtIn == BuiltInCategory.OST_Levels || builtIn == BuiltInCategory.OST_Grids
                || builtIn == BuiltInCategory.OST_Viewports || builtIn == BuiltInCategory.OST_Sections;
            return new Category
            {
                Name = NameOf(builtIn),
                Id = new ElementId(builtIn),
                BuiltInCategory = builtIn,
                CategoryType = annotation ? CategoryType.Annotation : CategoryType.Model,
                AllowsBoundParameters = !annotation || raw.EndsWith("Tags", StringComparison.Ordinal),
                Owner = owner,
            };
        }
    }
}
