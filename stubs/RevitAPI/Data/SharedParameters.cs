// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class Definition : APIObject
    {
        private readonly ForgeTypeId _dataType;
        private readonly ForgeTypeId _groupTypeId;

        internal Definition(string name, ForgeTypeId dataType, ForgeTypeId groupTypeId)
        {
            Name = name;
            _dataType = dataType ?? new ForgeTypeId();
            _groupTypeId = groupTypeId ?? new ForgeTypeId();
        }

        public string Name { get; }

        public ForgeTypeId GetDataType() => _dataType;
        public ForgeTypeId GetGroupTypeId() => _groupTypeId;
    }

    /// <summary>A parameter's definition inside a document: built-in (by BuiltInParameter) or bound (by element id).</summary>
    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, ForgeTypeId dataType, ForgeTypeId groupTypeId, ElementId id, BuiltInParameter builtInParameter)
            : base(name, dataType, groupTypeId)
        {
            Id = id;
            BuiltInParameter = builtInParameter;
        }

        public ElementId Id { get; }
        public BuiltInParameter BuiltInParameter { get; }
    }

    /// <summary>A parameter's definition in a shared parameter file.</summary>
    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(ExternalDefinitionCreationOptions options, DefinitionGroup ownerGroup)
            : base(options.Name, options.Type, new ForgeTypeId())
        {
            Guid = options.GUID;
            OwnerGroup = ownerGroup;
        }

        public DefinitionGroup OwnerGroup { get; }

        internal Guid Guid { get; }
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType)
        {
            Name = name;
            Type = dataType;
        }

        public string Name { get; set; }
        public Guid GUID { get; set; } = Guid.NewGuid();
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
        public string Description { get; set; } = string.Empty;

        internal ForgeTypeId Type { get; }
    }

    /// <summary>An opened shared parameter file.</summary>
    public class DefinitionFile : APIObject
    {
        internal DefinitionFile()
        {
        }

        public DefinitionGroups Groups { get; } = new DefinitionGroups();
    }

    public class DefinitionGroups : APIObject, IEnumerable<DefinitionGroup>
    {
        private readonly List<DefinitionGroup> _groups = new List<DefinitionGroup>();

        internal DefinitionGroups()
        {
        }

        /// <summary>The group of that name, or null.</summary>
        public DefinitionGroup this[string name] => _groups.FirstOrDefault(g => g.Name == name);

        public DefinitionGroup Create(string name)
        {
            var group = new DefinitionGroup(name);
            _groups.Add(group);
            return group;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => _groups.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup : APIObject
    {
        internal DefinitionGroup(string name)
        {
            Name = name;
            Definitions = new Definitions(this);
        }

        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class Definitions : APIObject
    {
        private readonly DefinitionGroup _owner;
        private readonly List<Definition> _definitions = new List<Definition>();

        internal Definitions(DefinitionGroup owner)
        {
            _owner = owner;
        }

        public Definition Create(ExternalDefinitionCreationOptions option)
        {
            var definition = new ExternalDefinition(option, _owner);
            _definitions.Add(definition);
            return definition;
        }
    }

    public class Binding : APIObject
    {
        internal Binding()
        {
        }
    }

    public class ElementBinding : Binding
    {
        internal ElementBinding(CategorySet categories)
        {
            Categories = categories;
        }

        public CategorySet Categories { get; set; }
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categorySet)
            : base(categorySet)
        {
        }
    }

    public class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categorySet)
            : base(categorySet)
        {
        }
    }

    /// <summary>A document's parameter bindings: definition → binding, in insertion order.</summary>
    public class BindingMap : APIObject
    {
        private readonly List<KeyValuePair<Definition, Binding>> _entries = new List<KeyValuePair<Definition, Binding>>();

        internal BindingMap()
        {
        }

        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            if (_entries.Any(e => e.Key == key)) return false;
            _entries.Add(new KeyValuePair<Definition, Binding>(key, item));
            return true;
        }

        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            _entries.RemoveAll(e => e.Key == key);
            _entries.Add(new KeyValuePair<Definition, Binding>(key, item));
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_entries.ToList());
    }

    public class DefinitionBindingMapIterator : APIObject
    {
        private readonly List<KeyValuePair<Definition, Binding>> _entries;
        private int _index = -1;

        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> entries)
        {
            _entries = entries;
        }

        public Definition Key => _entries[_index].Key;
        public object Current => _entries[_index].Value;

        public bool MoveNext() => ++_index < _entries.Count;
    }

    public class ParameterValue : APIObject
    {
        internal ParameterValue()
        {
        }
    }

    public class DoubleParameterValue : ParameterValue
    {
        public DoubleParameterValue(double value)
        {
            Value = value;
        }

        public double Value { get; set; }
    }

    public class IntegerParameterValue : ParameterValue
    {
        public IntegerParameterValue(int value)
        {
            Value = value;
        }

        public int Value { get; set; }
    }

    public class StringParameterValue : ParameterValue
    {
        public StringParameterValue(string value)
        {
            Value = value;
        }

        public string Value { get; set; }
    }

    public class ElementIdParameterValue : ParameterValue
    {
        public ElementIdParameterValue(ElementId value)
        {
            Value = value;
        }

        public ElementId Value { get; set; }
    }

    /// <summary>The element behind a project, shared or global parameter.</summary>
    public class ParameterElement : Element
    {
        internal ParameterElement()
        {
        }

        internal InternalDefinition Definition { get; set; }

        public InternalDefinition GetDefinition() => Definition;
    }

    public class SharedParameterElement : ParameterElement
    {
        internal SharedParameterElement()
        {
        }

        public Guid GuidValue { get; internal set; }

        public static SharedParameterElement Lookup(Document document, Guid guid) => null;
    }

    public class GlobalParameter : ParameterElement
    {
        private ParameterValue _value;
        private string _formula = string.Empty;

        internal GlobalParameter()
        {
        }

        public static GlobalParameter Create(Document document, string name, ForgeTypeId specTypeId) =>
            new GlobalParameter
            {
                Name = name,
                Definition = new InternalDefinition(name, specTypeId, new ForgeTypeId(), ElementId.InvalidElementId, BuiltInParameter.INVALID),
            };

        public ParameterValue GetValue() => _value;
        public void SetValue(ParameterValue value) => _value = value;
        public string GetFormula() => _formula;
        public void SetFormula(string expression) => _formula = expression;
    }

    public static class GlobalParametersManager
    {
        public static bool AreGlobalParametersAllowed(Document document) => !document.IsFamilyDocument;
        public static ElementId FindByName(Document document, string name) => ElementId.InvalidElementId;
        public static ISet<ElementId> GetAllGlobalParameters(Document document) => new HashSet<ElementId>();
    }
}
