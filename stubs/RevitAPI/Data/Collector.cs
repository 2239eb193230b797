// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Collects a document's elements that pass the filters applied to it, in id order. The
    /// filters narrow the collector itself (each call returns the same collector), as in Revit.
    /// A view-scoped collector sees the view's own elements (owned by the view) and the model's
    /// elements, which is the stand-in's approximation of what the view shows.
    /// </summary>
    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private readonly Document _document;
        private readonly ElementId _viewId;
        private readonly List<Func<Element, bool>> _tests = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document)
        {
            _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentException("document is null.");
        }

        public FilteredElementCollector(Document document, ElementId viewId)
        {
            _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentException("document is null.");
            if (viewId == null || document.GetElement(viewId) is not View)
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view of the document.");
            _viewId = viewId;
        }

        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));

        public FilteredElementCollector WhereElementIsElementType()
        {
            _tests.Add(e => e is ElementType);
            return this;
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            _tests.Add(e => e is not ElementType);
            return this;
        }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            if (filter == null) throw new Autodesk.Revit.Exceptions.ArgumentException("filter is null.");
            _tests.Add(filter.PassesElement);
            return this;
        }

        public FilteredElementCollector Excluding(ICollection<ElementId> idsToExclude)
        {
            var excluded = new HashSet<ElementId>(idsToExclude ?? new List<ElementId>());
            if (excluded.Count > 0) _tests.Add(e => !excluded.Contains(e.Id));
            return this;
        }

        public IList<Element> ToElements() => Matching().ToList();
        public ICollection<ElementId> ToElementIds() => Matching().Select(e => e.Id).ToList();
        public Element FirstElement() => Matching().FirstOrDefault();
        public int GetElementCount() => Matching().Count();

        public IEnumerator<Element> GetEnumerator() => Matching().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }

        /// <summary>The store's elements that pass every filter, read when the collector is enumerated.</summary>
        private IEnumerable<Element> Matching()
        {
            var tests = _tests.ToList();
            foreach (var element in _document.GetElements())
            {
                if (!element.IsValidObject) continue;
                if (_viewId != null && !InView(element)) continue;
                if (tests.All(test => test(element))) yield return element;
            }
        }

        /// <summary>Elements owned by the view, and model elements (not types, views or elements owned by another view).</summary>
        private bool InView(Element element)
        {
            if (element.OwnerViewId == _viewId) return true;
            if (element.OwnerViewId != null && element.OwnerViewId != ElementId.InvalidElementId) return false;
            if (element is ElementType || element is View || element.Id == _viewId) return false;
            return element.Category?.CategoryType == CategoryType.Model;
        }
    }
}
