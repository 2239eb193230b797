// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// An element of a document. Setting <see cref="Document"/> adds it to that document's store
    /// (inside a transaction); its parameters read and write its own state.
    /// </summary>
    public class Element : IDisposable
    {
        private static readonly ConcurrentDictionary<Type, PropertyInfo> HostProperties = new ConcurrentDictionary<Type, PropertyInfo>();

        private readonly Dictionary<Schema, Entity> _entities = new Dictionary<Schema, Entity>();
        /// <summary>Entities read from a file before their schema was built in this process: schema GUID → field values.</summary>
        private readonly Dictionary<Guid, Dictionary<string, object>> _pendingEntities = new Dictionary<Guid, Dictionary<string, object>>();
        /// <summary>Stored parameter values by key ("bip:…", "guid:…", "def:…", "name:…").</summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        /// <summary>Parameters known on this element by name only (family parameters): name → storage type and read-only flag.</summary>
        private readonly Dictionary<string, KeyValuePair<StorageType, bool>> _named = new Dictionary<string, KeyValuePair<StorageType, bool>>();
        private ElementId _typeId = ElementId.InvalidElementId;
        private Document _document;
        private Category _category;
        private string _name = string.Empty;
        private Location _location;

        protected Element() { }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; } = string.Empty;

        public virtual string Name
        {
            get
            {
                CheckValid();
                return _name;
            }
            set
            {
                CheckValid();
                if (IsInStore)
                {
                    Document.RequireModifiable("rename an element");
                    CheckUniqueName(value ?? string.Empty);
                }
                _name = value ?? string.Empty;
            }
        }

        public Document Document
        {
            get => _document;
            internal set
            {
                _document = value;
                value?.AddElement(this);
            }
        }

        public Category Category
        {
            get => _category ?? DefaultCategory();
            internal set => _category = value;
        }

        public Location Location
        {
            get => _location;
            internal set
            {
                _location = value;
                if (value != null) value.Owner = this;
            }
        }

        public ParameterSet Parameters => new ParameterSet(AllParameters());
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId GroupId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId AssemblyInstanceId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
        public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;
        public DesignOption DesignOption { get; internal set; }
        public bool Pinned { get; set; }
        public bool IsValidObject { get; internal set; } = true;

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            CheckValid();
            return GetBuiltInParameter(parameterId);
        }

        public Parameter get_Parameter(Guid guid)
        {
            CheckValid();
            return BoundParameters().Concat(OwnParameters()).FirstOrDefault(p => p.IsShared && p.GUID == guid);
        }

        public Parameter LookupParameter(string name)
        {
            CheckValid();
            return AllParameters().FirstOrDefault(p => p.Definition?.Name == name);
        }

        public ElementId GetTypeId()
        {
            CheckValid();
            return _typeId;
        }

        public ElementId ChangeTypeId(ElementId typeId)
        {
            CheckValid();
            if (IsInStore) Document.RequireModifiable("change an element's type");
            _typeId = typeId ?? ElementId.InvalidElementId;
            return _typeId;
        }

        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            CheckValid();
            return GetBoundingBox(view);
        }

        public GeometryElement get_Geometry(Options options)
        {
            CheckValid();
            return GetGeometry(options);
        }

        public GeometryObject GetGeometryObjectFromReference(Reference reference) => GeometryObjectFromReference(reference);
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => MaterialIds(returnPaintMaterials);
        public bool CanBeHidden(View view) => true;

        /// <summary>This element and every element that its deletion would delete, that pass the filter.</summary>
        public IList<ElementId> GetDependentElements(ElementFilter filter)
        {
            CheckValid();
            var found = new List<Element> { this };
            if (Document != null)
                for (int i = 0; i < found.Count; i++)
                    foreach (var dependant in Document.DependantsOf(found[i]))
                        if (!found.Contains(dependant)) found.Add(dependant);
            return found.Where(e => filter == null || KernelFilters.Passes(filter, e)).Select(e => e.Id).ToList();
        }

        /// <summary>The element's entity of the schema (a copy, as in Revit), or an invalid entity.</summary>
        public Entity GetEntity(Schema schema)
        {
            CheckValid();
            if (schema != null && !_entities.ContainsKey(schema) && _pendingEntities.Remove(schema.GUID, out var pending))
                _entities[schema] = DocumentFile.MakeEntity(schema, pending);
            return schema != null && _entities.TryGetValue(schema, out var entity) ? ObjectState.Clone(entity) : new Entity();
        }

        public void SetEntity(Entity entity)
        {
            CheckValid();
            if (entity == null || !entity.IsValid())
                throw new Autodesk.Revit.Exceptions.ArgumentException("The entity is not valid.");
            if (IsInStore) Document.RequireModifiable("store an entity");
            _entities[entity.Schema] = ObjectState.Clone(entity);
        }

        public bool DeleteEntity(Schema schema)
        {
            CheckValid();
            if (IsInStore) Document.RequireModifiable("delete an entity");
            return schema != null && (_entities.Remove(schema) | _pendingEntities.Remove(schema.GUID));
        }

        public static ChangeType GetChangeTypeAny() => new ChangeType(false);
        public static ChangeType GetChangeTypeElementDeletion() => new ChangeType(true);

        public void Dispose() { }

        // ---- the stand-in's own seams (not Revit API) ----

        internal bool IsInStore => _document != null && IsValidObject && Id.Value > 0 && _document.GetElement(Id) == this;

        /// <summary>The type id without the validity check (deletion cascades read deleted elements).</summary>
        internal ElementId GetTypeIdUnchecked() => _typeId;

        /// <summary>The element this one is hosted by (a public or internal "Host" property), if any.</summary>
        internal Element HostElement => HostProperties.GetOrAdd(GetType(), t =>
            t.GetProperty("Host", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))?.GetValue(this) as Element;

        internal bool HasEntity(Guid schemaGuid) => _entities.Keys.Any(s => s.GUID == schemaGuid) || _pendingEntities.ContainsKey(schemaGuid);

        /// <summary>Keeps an entity read from a file whose schema is not built yet; GetEntity makes it when the schema exists.</summary>
        internal void AddPendingEntity(Guid schemaGuid, Dictionary<string, object> values) => _pendingEntities[schemaGuid] = values;
        internal IEnumerable<KeyValuePair<Guid, Dictionary<string, object>>> PendingEntities => _pendingEntities.ToList();
        internal IEnumerable<Entity> Entities => _entities.Values;

        internal void CheckValid()
        {
            if (!IsValidObject)
                throw new Autodesk.Revit.Exceptions.InvalidObjectException("The referenced object is not valid, possibly because it has been deleted from the database, or its creation was undone.");
        }

        /// <summary>The element's box (get_BoundingBox); element classes with geometry override it.</summary>
        internal virtual BoundingBoxXYZ GetBoundingBox(View view) => null;

        /// <summary>The element's geometry (get_Geometry); element classes with geometry override it.</summary>
        internal virtual GeometryElement GetGeometry(Options options) => null;

        internal virtual GeometryObject GeometryObjectFromReference(Reference reference) => null;

        internal virtual ICollection<ElementId> MaterialIds(bool returnPaintMaterials) => new List<ElementId>();

        /// <summary>Parameters an element class carries beyond built-in, bound and named ones (a family type's shared parameters).</summary>
        internal virtual IEnumerable<Parameter> OwnParameters() => Enumerable.Empty<Parameter>();

        /// <summary>The built-in parameter this element exposes, or null. Element classes extend this with their own live ones.</summary>
        internal virtual Parameter GetBuiltInParameter(BuiltInParameter parameterId)
        {
            bool isType = this is ElementType;
            switch (parameterId)
            {
                case BuiltInParameter.ALL_MODEL_MARK when !isType:
                    return StoredParameter(parameterId, "Mark", StorageType.String);
                case BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS when !isType:
                    return StoredParameter(parameterId, "Comments", StorageType.String);
                case BuiltInParameter.ALL_MODEL_TYPE_MARK when isType:
                    return StoredParameter(parameterId, "Type Mark", StorageType.String);
                case BuiltInParameter.ALL_MODEL_TYPE_COMMENTS when isType:
                    return StoredParameter(parameterId, "Type Comments", StorageType.String);
                case BuiltInParameter.FIRE_RATING when isType:
                    return StoredParameter(parameterId, "Fire Rating", StorageType.String);
                case BuiltInParameter.OMNICLASS_CODE when isType:
                    return StoredParameter(parameterId, "OmniClass Number", StorageType.String);
                case BuiltInParameter.UNIFORMAT_CODE when isType:
                    return StoredParameter(parameterId, "Assembly Code", StorageType.String);
                case BuiltInParameter.ELEM_ASSOCIATED_LEVEL_PARAM when !isType && LevelId != ElementId.InvalidElementId:
                    return LiveParameter(parameterId, "Level", StorageType.ElementId, () => LevelId, null);
                default:
                    return null;
            }
        }

        /// <summary>A built-in parameter whose value the element keeps as a plain stored value.</summary>
        internal Parameter StoredParameter(BuiltInParameter parameterId, string name, StorageType storageType, ForgeTypeId spec = null, bool readOnly = false) =>
            new Parameter(this, Parameter.BuiltInDefinition(parameterId, name, storageType, spec), storageType, "bip:" + (int)parameterId, readOnly);

        /// <summary>A built-in parameter bound to element state: reads call <paramref name="get"/>; a null <paramref name="set"/> makes it read-only.</summary>
        internal Parameter LiveParameter(BuiltInParameter parameterId, string name, StorageType storageType, Func<object> get, Action<object> set, ForgeTypeId spec = null) =>
            new Parameter(this, Parameter.BuiltInDefinition(parameterId, name, storageType, spec), storageType, get, set);

        /// <summary>Gives the element a parameter known by name (a family parameter such as "Width"), with an optional value.</summary>
        internal Parameter AddNamedParameter(string name, StorageType storageType, object value = null, bool readOnly = false)
        {
            _named[name] = new KeyValuePair<StorageType, bool>(storageType, readOnly);
            if (value != null) _values["name:" + name] = value;
            return NamedParameter(name);
        }

        internal Category ExplicitCategory => _category;
        internal IEnumerable<KeyValuePair<string, object>> StoredValues => _values.ToList();
        internal IEnumerable<KeyValuePair<string, KeyValuePair<StorageType, bool>>> NamedParameters => _named.ToList();

        internal object GetStoredValue(string key) => _values.TryGetValue(key, out var value) ? value : null;

        internal void SetStoredValue(string key, object value)
        {
            if (value == null) _values.Remove(key);
            else _values[key] = value;
        }

        private Parameter NamedParameter(string name)
        {
            var (storageType, readOnly) = (_named[name].Key, _named[name].Value);
            return new Parameter(this, Parameter.NamedDefinition(name, storageType), storageType, "name:" + name, readOnly);
        }

        private IEnumerable<Parameter> AllParameters()
        {
            var seen = new HashSet<int>();
            foreach (BuiltInParameter bip in Enum.GetValues(typeof(BuiltInParameter)))
            {
                if (bip == BuiltInParameter.INVALID || !seen.Add((int)bip)) continue;
                var parameter = GetBuiltInParameter(bip);
                if (parameter != null) yield return parameter;
            }
            foreach (var parameter in BoundParameters()) yield return parameter;
            foreach (var name in _named.Keys.ToList()) yield return NamedParameter(name);
            foreach (var parameter in OwnParameters()) yield return parameter;
        }

        /// <summary>Project and shared parameters that the document binds to this element's category.</summary>
        private IEnumerable<Parameter> BoundParameters()
        {
            var bindings = Document?.ParameterBindings;
            var category = Category;
            if (bindings == null || category == null) yield break;
            var iterator = bindings.ForwardIterator();
            while (iterator.MoveNext())
            {
                if (iterator.Current is not ElementBinding binding || binding.Categories == null) continue;
                if ((binding is TypeBinding) != (this is ElementType)) continue;
                if (!binding.Categories.Cast<Category>().Any(c => c?.Id == category.Id)) continue;
                yield return Parameter.Bound(this, iterator.Key);
            }
        }

        private Category DefaultCategory()
        {
            if (_document == null) return null;
            if (this is not ElementType && _typeId.Value > 0 && _document.GetElement(_typeId) is ElementType type && type.Category != null)
                return type.Category;
            var builtIn = KernelCategories.ForClass(GetType());
            return builtIn == BuiltInCategory.INVALID ? null : _document.Settings.Categories.get_Item(builtIn);
        }

        private void CheckUniqueName(string name)
        {
            bool clash = Document.GetElements().Any(other => !ReferenceEquals(other, this) && other._name == name && SharesNameSpace(other));
            if (clash)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The name \"{name}\" is already in use.");
        }

        /// <summary>Revit keeps names unique among levels, views of one kind, materials and types of one class and family.</summary>
        private bool SharesNameSpace(Element other) => this switch
        {
            Level => other is Level,
            ViewSheet => false,
            View view => other is View otherView && otherView is not ViewSheet && otherView.ViewType == view.ViewType,
            Material => other is Material,
            ElementType type => other.GetType() == GetType() && ((ElementType)other).FamilyName == type.FamilyName,
            _ => false,
        };

        internal void SetNameUnchecked(string name) => _name = name ?? string.Empty;

        /// <summary>Joins a document without taking a new id (an element read from a file, or one AddElement is storing).</summary>
        internal void AttachLoaded(Document document) => _document = document;
    }

    public class ElementType : Element
    {
        public string FamilyName { get; internal set; } = string.Empty;

        /// <summary>A copy of this type (its parameters, entities and structure) under a new, unused name.</summary>
        public ElementType Duplicate(string name)
        {
            CheckValid();
            if (string.IsNullOrEmpty(name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name of the new type is empty.");
            Document.RequireModifiable("duplicate a type");
            if (Document.GetElements().Any(e => e.GetType() == GetType() && ((ElementType)e).FamilyName == FamilyName && e.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The name \"{name}\" is already in use.");
            var copy = ObjectState.Clone(this);
            copy.Id = ElementId.InvalidElementId;
            copy.UniqueId = string.Empty;
            copy.SetNameUnchecked(name);
            return Document.AddElement(copy);
        }
    }

    public class ChangeType : APIObject
    {
        internal ChangeType(bool deletionOnly)
        {
            DeletionOnly = deletionOnly;
        }

        internal bool DeletionOnly { get; }
    }

    /// <summary>The element filters the kernel evaluates itself (updater triggers, dependent elements).</summary>
    internal static class KernelFilters
    {
        internal static bool Passes(ElementFilter filter, Element element) => filter switch
        {
            ElementClassFilter byClass => byClass.Type.IsInstanceOfType(element),
            ElementCategoryFilter byCategory => element.Category?.Id.Value == (long)byCategory.Category,
            ExtensibleStorageFilter byStorage => element.HasEntity(byStorage.SchemaGuid),
            _ => filter.PassesElement(element),
        };
    }
}
