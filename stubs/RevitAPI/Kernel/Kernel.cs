// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class APIObject : IDisposable
    {
        public virtual void Dispose() { }
    }

    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long id)
        {
            Value = id;
        }

        public ElementId(BuiltInCategory builtInCategory)
        {
            Value = (long)builtInCategory;
        }

        public ElementId(BuiltInParameter builtInParameter)
        {
            Value = (long)builtInParameter;
        }

        public long Value { get; }

        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => other is null ? 1 : Value.CompareTo(other.Value);
        public override string ToString() => Value.ToString();

        public static bool operator ==(ElementId first, ElementId second) =>
            first is null ? second is null : first.Equals(second);
        public static bool operator !=(ElementId first, ElementId second) => !(first == second);
    }

    public class LinkElementId
    {
        public LinkElementId(ElementId hostElementId)
        {
            HostElementId = hostElementId;
        }

        public ElementId HostElementId { get; }
    }

    public class ElementArray : APIObject, IEnumerable
    {
        private readonly List<Element> _items = new List<Element>();

        public IEnumerator GetEnumerator() => _items.GetEnumerator();

        /// <summary>
        /// Append is internal here, so add-in code cannot fill the array, unlike Revit's
        /// ElementArray, whose Append is public.
        /// </summary>
        internal void Append(Element element) => _items.Add(element);
    }

    public class ElementSet : APIObject, IEnumerable
    {
        private readonly List<Element> _items = new List<Element>();

        /// <summary>
        /// No member adds to this stub's set, so it always enumerates nothing; Revit's ElementSet
        /// can be filled with Insert.
        /// </summary>
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Color : APIObject
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        /// <summary>
        /// This is always true here; in Revit a color that holds the invalid color value reports
        /// false.
        /// </summary>
        public bool IsValid => true;
    }

    public class Phase : Element
    {
    }

    public class DesignOption : Element
    {
        /// <summary>The design option being edited; the stand-in always edits the main model.</summary>
        public static ElementId GetActiveDesignOptionId(Document document) => ElementId.InvalidElementId;

        public bool IsPrimary { get; internal set; }
    }

    public class ProjectInfo : Element
    {
    }

    public class Settings : APIObject
    {
        internal Settings(Document document)
        {
            Categories = new Categories(document);
        }

        public Categories Categories { get; }
    }

    public class AddInId : APIObject
    {
        public AddInId(Guid val)
        {
            Guid = val;
        }

        internal Guid Guid { get; }
    }

    public enum ElementTypeGroup
    {
        WallType,
    }

    public enum StorageType
    {
        None = 0,
        Integer = 1,
        Double = 2,
        String = 3,
        ElementId = 4,
    }
}
