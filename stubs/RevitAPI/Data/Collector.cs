// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Collects a document's elements that pass the filters applied to it.</summary>
    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private readonly Document _document;
        private readonly ElementId _viewId;

        public FilteredElementCollector(Document document)
        {
            _document = document;
        }

        public FilteredElementCollector(Document document, ElementId viewId)
        {
            _document = document;
            _viewId = viewId;
        }

        public FilteredElementCollector OfClass(Type type) => this;
        public FilteredElementCollector OfCategory(BuiltInCategory category) => this;
        public FilteredElementCollector WhereElementIsElementType() => this;
        public FilteredElementCollector WhereElementIsNotElementType() => this;
        public FilteredElementCollector WherePasses(ElementFilter filter) => this;
        public FilteredElementCollector Excluding(ICollection<ElementId> idsToExclude) => this;

        public IList<Element> ToElements() => new List<Element>();
        public ICollection<ElementId> ToElementIds() => new List<ElementId>();
        public Element FirstElement() => null;
        public int GetElementCount() => 0;

        public IEnumerator<Element> GetEnumerator() => ToElements().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }
    }
}
