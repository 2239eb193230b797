// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Category : APIObject
    {
        internal Category() { }

        public string Name { get; internal set; } = string.Empty;
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public BuiltInCategory BuiltInCategory { get; internal set; } = BuiltInCategory.INVALID;
        public CategoryType CategoryType { get; internal set; } = CategoryType.Model;
        public bool AllowsBoundParameters { get; internal set; } = true;
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();
        public Color LineColor { get; set; } = new Color(0, 0, 0);

        public static Category GetCategory(Document document, BuiltInCategory categoryId) => null;
        public static Category GetCategory(Document document, ElementId categoryId) => null;

        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType) => null;
        public void SetLinePatternId(ElementId linePatternId, GraphicsStyleType graphicsStyleType) { }
        public void SetLineWeight(int lineWeight, GraphicsStyleType graphicsStyleType) { }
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

    public class Categories : APIObject
    {
        internal Categories() { }

        public Category this[CategoryKey key] => key.Name != null ? get_Item(key.Name) : get_Item(key.BuiltInCategory);

        public Category get_Item(BuiltInCategory categoryId) => null;
        public Category get_Item(string name) => null;

        public Category NewSubcategory(Category parentCategory, string name) => null;
    }

    public class CategoryNameMap : APIObject, IEnumerable
    {
        private readonly List<Category> _items = new List<Category>();

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class CategorySet : APIObject, IEnumerable
    {
        private readonly List<Category> _items = new List<Category>();

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;

        public bool Insert(Category category)
        {
            if (_items.Contains(category)) return false;
            _items.Add(category);
            return true;
        }

        public bool Contains(Category category) => _items.Contains(category);

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public enum CategoryType
    {
        Invalid = 0,
        Model = 1,
        Annotation = 2,
    }
}
