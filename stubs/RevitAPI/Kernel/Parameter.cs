// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A parameter of an element: a handle onto the element's own state, either a value the element
    /// stores (built-in, bound or by name) or a live property of the element.
    /// </summary>
    public class Parameter : APIObject
    {
        private static readonly ConcurrentDictionary<string, Definition> Definitions = new ConcurrentDictionary<string, Definition>();

        private readonly string _key;
        private readonly Func<object> _get;
        private readonly Action<object> _set;

        /// <summary>A parameter stored on the element under its definition's name.</summary>
        internal Parameter(Element element, Definition definition, StorageType storageType)
            : this(element, definition, storageType, "def:" + definition?.Name, false)
        {
        }

        /// <summary>A parameter whose value the element stores under <paramref name="key"/>.</summary>
        internal Parameter(Element element, Definition definition, StorageType storageType, string key, bool readOnly)
        {
            Element = element;
            Definition = definition;
            StorageType = storageType;
            _key = key;
            IsReadOnly = readOnly;
            Id = (definition as InternalDefinition)?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>A parameter bound to element state; without a setter it is read-only.</summary>
        internal Parameter(Element element, Definition definition, StorageType storageType, Func<object> get, Action<object> set)
        {
            Element = element;
            Definition = definition;
            StorageType = storageType;
            _get = get;
            _set = set;
            IsReadOnly = set == null;
            Id = (definition as InternalDefinition)?.Id ?? ElementId.InvalidElementId;
        }

        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public bool IsReadOnly { get; internal set; }
        public bool IsShared { get; internal set; }
        /// <summary>
        /// A parameter that is not shared gives Guid.Empty here, because only Bound sets this;
        /// Revit's Parameter.GUID throws InvalidOperationException for a parameter that is not
        /// shared.
        /// </summary>
        public Guid GUID { get; internal set; }
        public bool HasValue => Value != null;

        private object Value => _get != null ? _get() : Element.GetStoredValue(_key);

        public double AsDouble() => Value switch { double d => d, int i when StorageType == StorageType.Double => i, _ => 0.0 };
        public int AsInteger() => Value switch { int i => i, bool b => b ? 1 : 0, _ => 0 };
        public string AsString() => StorageType == StorageType.String ? Value as string : null;
        public ElementId AsElementId() => Value as ElementId ?? ElementId.InvalidElementId;

        /// <summary>The value as Revit shows it: numbers in the document's display units, Yes/No, or the named element.</summary>
        public string AsValueString()
        {
            var value = Value;
            if (value == null) return null;
            var spec = Definition?.GetDataType();
            switch (StorageType)
            {
                case StorageType.Integer when spec != null && spec == SpecTypeId.Boolean.YesNo:
                    return AsInteger() != 0 ? "Yes" : "No";
                case StorageType.ElementId:
                    var id = AsElementId();
                    return Element.Document?.GetElement(id)?.Name ?? (id == ElementId.InvalidElementId ? "<None>" : id.ToString());
                case StorageType.Double:
                    return UnitFormatUtils.DisplayString(Element.Document, spec, AsDouble()) ?? AsDouble().ToString("0.###", CultureInfo.InvariantCulture);
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public ForgeTypeId GetUnitTypeId()
        {
            var spec = Definition?.GetDataType();
            return StorageType == StorageType.Double && spec != null && !spec.Empty() ? UnitFormatUtils.DisplayUnit(Element.Document, spec) : new ForgeTypeId();
        }

        public bool Set(double value) => Store(StorageType.Double, value);
        public bool Set(int value) => Store(StorageType.Integer, value);
        public bool Set(string value) => Store(StorageType.String, value);
        public bool Set(ElementId value) => Store(StorageType.ElementId, value);

        /// <summary>Writes a value of the parameter's storage type; a read-only parameter refuses, as in Revit.</summary>
        private bool Store(StorageType given, object value)
        {
            Element.CheckValid();
            if (IsReadOnly)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException($"The parameter '{Definition?.Name}' is read-only.");
            if (given != StorageType) return false;
            if (Element.IsInStore) Element.Document.RequireModifiable($"set the parameter '{Definition?.Name}'");
            if (_set != null) _set(value);
            else Element.SetStoredValue(_key, value);
            return true;
        }

        // ---- definitions (the stand-in's own) ----

        internal static Definition BuiltInDefinition(BuiltInParameter parameterId, string name, StorageType storageType, ForgeTypeId spec) =>
            Definitions.GetOrAdd("bip:" + (int)parameterId + ":" + name, _ =>
                new InternalDefinition(name, spec ?? DefaultSpec(storageType), GroupTypeId.IdentityData, new ElementId(parameterId), parameterId));

        internal static Definition NamedDefinition(string name, StorageType storageType) =>
            Definitions.GetOrAdd("name:" + name + ":" + storageType, _ =>
                new InternalDefinition(name, DefaultSpec(storageType), GroupTypeId.Data, ElementId.InvalidElementId, BuiltInParameter.INVALID));

        /// <summary>A project or shared parameter that the document binds to the element's category.</summary>
        internal static Parameter Bound(Element element, Definition definition)
        {
            var storageType = StorageFor(definition.GetDataType());
            // The definition kept is the one passed in, so a shared parameter can expose an
            // ExternalDefinition with an Id of InvalidElementId; in Revit, an element's parameter
            // always has an InternalDefinition, and its Id is that of the parameter element.
            if (((definition as ExternalDefinition)?.Guid ?? (definition as InternalDefinition)?.SharedGuid) is Guid guid)
                return new Parameter(element, definition, storageType, "guid:" + guid, false) { IsShared = true, GUID = guid };
            return new Parameter(element, definition, storageType, "def:" + definition.Name, false);
        }

        internal static StorageType StorageFor(ForgeTypeId spec)
        {
            var id = spec?.TypeId ?? string.Empty;
            if (id.Length == 0 || id.Contains("spec.string")) return StorageType.String;
            if (id.Contains("spec.int") || id.Contains("spec.bool")) return StorageType.Integer;
            if (id.Contains("reference")) return StorageType.ElementId;
            return StorageType.Double;
        }

        private static ForgeTypeId DefaultSpec(StorageType storageType) => storageType switch
        {
            StorageType.String => SpecTypeId.String.Text,
            StorageType.Integer => SpecTypeId.Int.Integer,
            StorageType.Double => SpecTypeId.Length,
            _ => new ForgeTypeId(),
        };
    }

    public class ParameterSet : APIObject, IEnumerable
    {
        private readonly List<Parameter> _items;

        public ParameterSet()
        {
            _items = new List<Parameter>();
        }

        internal ParameterSet(IEnumerable<Parameter> parameters)
        {
            _items = new List<Parameter>(parameters);
        }

        public int Size => _items.Count;

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
