// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Parameter : APIObject
    {
        private object _value;

        internal Parameter(Element element, Definition definition, StorageType storageType)
        {
            Element = element;
            Definition = definition;
            StorageType = storageType;
        }

        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public bool IsReadOnly { get; internal set; }
        public bool IsShared { get; internal set; }
        public Guid GUID { get; internal set; }
        public bool HasValue => _value != null;

        public double AsDouble() => _value is double d ? d : 0.0;
        public int AsInteger() => _value is int i ? i : 0;
        public string AsString() => _value as string;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;
        public string AsValueString() => _value?.ToString();
        public ForgeTypeId GetUnitTypeId() => null;

        public bool Set(double value) { _value = value; return true; }
        public bool Set(int value) { _value = value; return true; }
        public bool Set(string value) { _value = value; return true; }
        public bool Set(ElementId value) { _value = value; return true; }
    }

    public class ParameterSet : APIObject, IEnumerable
    {
        private readonly List<Parameter> _items = new List<Parameter>();

        public int Size => _items.Count;

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
