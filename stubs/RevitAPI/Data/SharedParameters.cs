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

        /// <summary>The GUID of a shared parameter's definition (its SharedParameterElement's), else null.</summary>
        internal Guid? SharedGuid { get; set; }
    }

    /// <summary>A parameter's definition in a shared parameter file.</summary>
    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(ExternalDefinitionCreationOptions options, DefinitionGroup ownerGroup)
            : base(options.Name, options.Type, new ForgeTypeId())
        {
            Guid = options.GUID;
            OwnerGroup = ownerGroup;
            Visible = options.Visible;
            UserModifiable = options.UserModifiable;
            Description = options.Description ?? string.Empty;
        }

        public DefinitionGroup OwnerGroup { get; }
        public Guid GUID => Guid;
        public bool Visible { get; }
        public bool UserModifiable { get; }
        public string Description { get; }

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

    /// <summary>
    /// An opened shared parameter file, in Revit's tab-separated text form (*META, *GROUP and
    /// *PARAM sections). Creating a group or a definition writes the file at once, as Revit does.
    /// </summary>
    public class DefinitionFile : APIObject
    {
        /// <summary>DATATYPE words of the file and the specs they stand for.</summary>
        private static readonly (string Word, Func<ForgeTypeId> Spec)[] DataTypes =
        {
            ("TEXT", () => SpecTypeId.String.Text),
            ("INTEGER", () => SpecTypeId.Int.Integer),
            ("NUMBER", () => SpecTypeId.Number),
            ("LENGTH", () => SpecTypeId.Length),
            ("AREA", () => SpecTypeId.Area),
            ("VOLUME", () => SpecTypeId.Volume),
            ("ANGLE", () => SpecTypeId.Angle),
            ("CURRENCY", () => SpecTypeId.Currency),
            ("YESNO", () => SpecTypeId.Boolean.YesNo),
            ("MATERIAL", () => SpecTypeId.Reference.Material),
        };

        internal DefinitionFile()
        {
            Groups = new DefinitionGroups(this);
        }

        public DefinitionGroups Groups { get; }

        /// <summary>The file's path; empty for a file kept only in memory.</summary>
        internal string Path { get; private set; } = string.Empty;

        /// <summary>Reads a shared parameter file; an empty file is an empty one, a file in another form gives null.</summary>
        internal static DefinitionFile Load(string path)
        {
            var file = new DefinitionFile();
            var groupsById = new Dictionary<string, DefinitionGroup>();
            string section = null;
            foreach (var raw in System.IO.File.ReadAllLines(path))
            {
                var line = raw.TrimEnd('\r');
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                var cells = line.Split('\t');
                if (cells[0].StartsWith("*", StringComparison.Ordinal))
                {
                    section = cells[0].Substring(1);
                    continue;
                }
                if (cells[0] != section) return null;
                switch (section)
                {
                    case "META":
                        break;
                    case "GROUP" when cells.Length >= 3:
                        groupsById[cells[1]] = file.Groups.Add(cells[2]);
                        break;
                    case "PARAM" when cells.Length >= 6 && Guid.TryParse(cells[1], out var guid) && groupsById.TryGetValue(cells[5], out var group):
                        var options = new ExternalDefinitionCreationOptions(cells[2], SpecOf(cells[3]))
                        {
                            GUID = guid,
                            Visible = cells.Length <= 6 || cells[6] != "0",
                            Description = cells.Length > 7 ? cells[7] : string.Empty,
                            UserModifiable = cells.Length <= 8 || cells[8] != "0",
                        };
                        group.Definitions.Add(new ExternalDefinition(options, group));
                        break;
                    default:
                        return null;
                }
            }
            file.Path = path;
            return file;
        }

        /// <summary>Writes the file back in Revit's form.</summary>
        internal void Save()
        {
            if (string.IsNullOrEmpty(Path)) return;
            var text = new System.Text.StringBuilder();
            text.Append("# This is a Revit shared parameter file.\r\n# Do not edit manually.\r\n");
            text.Append("*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n");
            text.Append("*GROUP\tID\tNAME\r\n");
            var groups = Groups.ToList();
            for (int i = 0; i < groups.Count; i++) text.Append($"GROUP\t{i + 1}\t{groups[i].Name}\r\n");
            text.Append("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOEXPRESSION\r\n");
            for (int i = 0; i < groups.Count; i++)
                foreach (ExternalDefinition d in groups[i].Definitions)
                    text.Append($"PARAM\t{d.GUID:D}\t{d.Name}\t{WordOf(d.GetDataType())}\t\t{i + 1}\t{(d.Visible ? 1 : 0)}\t{d.Description}\t{(d.UserModifiable ? 1 : 0)}\t0\r\n");
            System.IO.File.WriteAllText(Path, text.ToString());
        }

        private static ForgeTypeId SpecOf(string word)
        {
            foreach (var (known, spec) in DataTypes)
                if (known == word) return spec();
            return new ForgeTypeId(word);
        }

        private static string WordOf(ForgeTypeId spec)
        {
            foreach (var (word, known) in DataTypes)
                if (known() == spec) return word;
            return spec?.TypeId ?? "TEXT";
        }
    }

    public class DefinitionGroups : APIObject, IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile _file;
        private readonly List<DefinitionGroup> _groups = new List<DefinitionGroup>();

        internal DefinitionGroups(DefinitionFile file)
        {
            _file = file;
        }

        /// <summary>The group of that name, or null.</summary>
        public DefinitionGroup this[string name] => _groups.FirstOrDefault(g => g.Name == name);

        /// <summary>A new group, written to the file; a group of that name already there throws, as in Revit.</summary>
        public DefinitionGroup Create(string name)
        {
            if (string.IsNullOrEmpty(name) || this[name] != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"A group named '{name}' already exists in the shared parameter file.");
            var group = Add(name);
            _file.Save();
            return group;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => _groups.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal DefinitionFile File => _file;

        internal DefinitionGroup Add(string name)
        {
            var group = new DefinitionGroup(name, this);
            _groups.Add(group);
            return group;
        }
    }

    public class DefinitionGroup : APIObject
    {
        internal DefinitionGroup(string name, DefinitionGroups owner)
        {
            Name = name;
            Owner = owner;
            Definitions = new Definitions(this);
        }

        public string Name { get; }
        public Definitions Definitions { get; }

        internal DefinitionGroups Owner { get; }
    }

    public class Definitions : APIObject, IEnumerable
    {
        private readonly DefinitionGroup _owner;
        private readonly List<Definition> _definitions = new List<Definition>();

        internal Definitions(DefinitionGroup owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// A new definition in the group, written to the file. A name already in the group or a GUID
        /// already in the file throws, as in Revit.
        /// </summary>
        public Definition Create(ExternalDefinitionCreationOptions option)
        {
            if (option == null || string.IsNullOrEmpty(option.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The definition needs a name.");
            if (_definitions.Any(d => d.Name == option.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"A definition named '{option.Name}' already exists in the group '{_owner.Name}'.");
            if (_owner.Owner.SelectMany(g => g.Definitions._definitions).OfType<ExternalDefinition>().Any(d => d.GUID == option.GUID))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"A definition with GUID {option.GUID} already exists in the shared parameter file.");
            var definition = Add(new ExternalDefinition(option, _owner));
            _owner.Owner.File.Save();
            return definition;
        }

        public IEnumerator GetEnumerator() => _definitions.GetEnumerator();

        internal Definition Add(Definition definition)
        {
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

    /// <summary>
    /// A document's parameter bindings: definition → binding, in insertion order. Binding a shared
    /// definition makes (or finds, by GUID) the document's SharedParameterElement, binding a project
    /// definition its ParameterElement; the map's keys are those elements' internal definitions, so
    /// every element of a bound category exposes the parameter (Element's parameter lookup reads this map).
    /// </summary>
    public class BindingMap : APIObject
    {
        private readonly List<KeyValuePair<Definition, Binding>> _entries = new List<KeyValuePair<Definition, Binding>>();

        internal BindingMap()
        {
        }

        internal BindingMap(Document document)
        {
            Document = document;
        }

        /// <summary>The document whose bindings these are.</summary>
        internal Document Document { get; set; }

        /// <summary>Binds a definition that is not bound yet; false when it is, or when it cannot be bound.</summary>
        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            if (item is not ElementBinding) return false;
            var element = ParameterElementFor(key, groupTypeId, create: true);
            if (element == null || IndexOf(element.Id) >= 0) return false;
            _entries.Add(new KeyValuePair<Definition, Binding>(element.GetDefinition(), item));
            return true;
        }

        /// <summary>Binds a definition, replacing the binding it has (its categories with the new ones).</summary>
        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            if (item is not ElementBinding) return false;
            var element = ParameterElementFor(key, groupTypeId, create: true);
            if (element == null) return false;
            var entry = new KeyValuePair<Definition, Binding>(element.GetDefinition(), item);
            int index = IndexOf(element.Id);
            if (index >= 0) _entries[index] = entry;
            else _entries.Add(entry);
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_entries.ToList());

        private int IndexOf(ElementId parameterElementId) =>
            _entries.FindIndex(e => e.Key is InternalDefinition d && d.Id == parameterElementId);

        /// <summary>The document's parameter element behind a definition, made when <paramref name="create"/> and missing.</summary>
        private ParameterElement ParameterElementFor(Definition key, ForgeTypeId groupTypeId, bool create)
        {
            var document = Document;
            if (key == null || document == null) return null;
            var elements = document.GetElements().OfType<ParameterElement>().Where(p => p is not GlobalParameter).ToList();
            var group = groupTypeId != null && !groupTypeId.Empty() ? groupTypeId : key.GetGroupTypeId();
            ParameterElement found;
            switch (key)
            {
                case ExternalDefinition external:
                    found = elements.OfType<SharedParameterElement>().FirstOrDefault(p => p.GuidValue == external.GUID);
                    if (found != null || !create) break;
                    document.RequireModifiable("bind a parameter");
                    found = new SharedParameterElement { GuidText = external.GUID.ToString("D") };
                    break;
                case InternalDefinition { SharedGuid: Guid guid }:
                    found = elements.OfType<SharedParameterElement>().FirstOrDefault(p => p.GuidValue == guid);
                    break;
                case InternalDefinition { BuiltInParameter: not BuiltInParameter.INVALID }:
                    return null;
                case InternalDefinition internalDefinition:
                    found = internalDefinition.Id != ElementId.InvalidElementId
                        ? document.GetElement(internalDefinition.Id) as ParameterElement
                        : elements.FirstOrDefault(p => p is not SharedParameterElement && p.Name == key.Name);
                    if (found != null || !create) break;
                    document.RequireModifiable("bind a parameter");
                    found = new ParameterElement();
                    break;
                default:
                    return null;
            }
            if (found == null) return null;
            if (found.Document == null)
            {
                found.SetNameUnchecked(key.Name);
                found.SpecText = key.GetDataType()?.TypeId ?? string.Empty;
                found.GroupText = group?.TypeId ?? string.Empty;
                found.Document = document;
            }
            return found;
        }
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
        private InternalDefinition _definition;

        internal ParameterElement()
        {
        }

        /// <summary>The parameter's spec and group type ids (kept as text, so the document file keeps them).</summary>
        internal string SpecText { get; set; } = string.Empty;
        internal string GroupText { get; set; } = string.Empty;

        /// <summary>The parameter's definition in this document; its Id is this element's.</summary>
        public InternalDefinition GetDefinition()
        {
            CheckValid();
            var guid = (this as SharedParameterElement)?.GuidValue;
            if (_definition == null || _definition.Name != Name || _definition.Id != Id
                || _definition.GetDataType().TypeId != SpecText || _definition.GetGroupTypeId().TypeId != GroupText)
                _definition = new InternalDefinition(Name, new ForgeTypeId(SpecText), new ForgeTypeId(GroupText), Id, BuiltInParameter.INVALID)
                {
                    SharedGuid = guid,
                };
            return _definition;
        }
    }

    public class SharedParameterElement : ParameterElement
    {
        internal SharedParameterElement()
        {
        }

        public Guid GuidValue => Guid.TryParse(GuidText, out var guid) ? guid : Guid.Empty;

        /// <summary>The GUID as text (the document file keeps it).</summary>
        internal string GuidText { get; set; } = string.Empty;

        /// <summary>The document's shared parameter element of that GUID, or null.</summary>
        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            document?.GetElements().OfType<SharedParameterElement>().FirstOrDefault(p => p.GuidValue == guid);
    }

    /// <summary>
    /// A document-wide parameter: its value (by kind: double in internal units, integer, string or
    /// element id) and its formula are kept on the element, so they take part in undo and in the file.
    /// </summary>
    public class GlobalParameter : ParameterElement
    {
        internal GlobalParameter()
        {
        }

        internal StorageType ValueKind { get; set; } = StorageType.None;
        internal double DoubleValue { get; set; }
        internal int IntegerValue { get; set; }
        internal string StringValue { get; set; } = string.Empty;
        internal ElementId ElementIdValue { get; set; } = ElementId.InvalidElementId;
        internal string Formula { get; set; } = string.Empty;

        /// <summary>A new global parameter of the spec; the name must be unused among the document's global parameters.</summary>
        public static GlobalParameter Create(Document document, string name, ForgeTypeId specTypeId)
        {
            if (!GlobalParametersManager.AreGlobalParametersAllowed(document))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Global parameters are not allowed in this document.");
            if (string.IsNullOrWhiteSpace(name) || GlobalParametersManager.FindByName(document, name) != ElementId.InvalidElementId)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The name '{name}' is not a valid, unused global parameter name.");
            document.RequireModifiable("create a global parameter");
            var spec = specTypeId ?? SpecTypeId.Number;
            var kind = Parameter.StorageFor(spec);
            var parameter = new GlobalParameter { SpecText = spec.TypeId, GroupText = string.Empty, ValueKind = kind };
            parameter.SetNameUnchecked(name);
            parameter.Document = document;
            return parameter;
        }

        public ParameterValue GetValue()
        {
            CheckValid();
            return ValueKind switch
            {
                StorageType.Double => new DoubleParameterValue(DoubleValue),
                StorageType.Integer => new IntegerParameterValue(IntegerValue),
                StorageType.String => new StringParameterValue(StringValue),
                StorageType.ElementId => new ElementIdParameterValue(ElementIdValue),
                _ => new DoubleParameterValue(DoubleValue),
            };
        }

        /// <summary>Sets the value; it must be of the parameter's kind, as in Revit.</summary>
        public void SetValue(ParameterValue value)
        {
            CheckValid();
            Document?.RequireModifiable("set a global parameter");
            switch (value)
            {
                case DoubleParameterValue d when ValueKind == StorageType.Double:
                    DoubleValue = d.Value;
                    break;
                case IntegerParameterValue i when ValueKind == StorageType.Integer:
                    IntegerValue = i.Value;
                    break;
                case StringParameterValue s when ValueKind == StorageType.String:
                    StringValue = s.Value ?? string.Empty;
                    break;
                case ElementIdParameterValue e when ValueKind == StorageType.ElementId:
                    ElementIdValue = e.Value ?? ElementId.InvalidElementId;
                    break;
                default:
                    throw new Autodesk.Revit.Exceptions.ArgumentException(
                        $"The value does not fit the global parameter '{Name}' ({ValueKind}).");
            }
        }

        public string GetFormula()
        {
            CheckValid();
            return Formula;
        }

        /// <summary>Stores the formula (the stand-in does not evaluate formulas).</summary>
        public void SetFormula(string expression)
        {
            CheckValid();
            Document?.RequireModifiable("set a global parameter's formula");
            Formula = expression ?? string.Empty;
        }
    }

    public static class GlobalParametersManager
    {
        public static bool AreGlobalParametersAllowed(Document document) => document != null && !document.IsFamilyDocument;

        public static ElementId FindByName(Document document, string name) =>
            document?.GetElements().OfType<GlobalParameter>().FirstOrDefault(p => p.Name == name)?.Id ?? ElementId.InvalidElementId;

        public static ISet<ElementId> GetAllGlobalParameters(Document document) =>
            new SortedSet<ElementId>(document?.GetElements().OfType<GlobalParameter>().Select(p => p.Id) ?? Enumerable.Empty<ElementId>());
    }
}
