// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel
    {
        /// <summary>
        /// Only Public is defined in this stub. Revit's AccessLevel also has Vendor and
        /// Application.
        /// </summary>
        Public,
    }

    public class Field : IDisposable
    {
        internal Field(string fieldName, Type valueType)
        {
            Name = fieldName;
            ValueType = valueType;
        }

        internal string Name { get; }
        internal Type ValueType { get; }
        internal ForgeTypeId Spec { get; set; }

        public void Dispose() { }
    }

    public class FieldBuilder
    {
        private readonly Field _field;

        internal FieldBuilder(Field field)
        {
            _field = field;
        }

        public FieldBuilder SetSpec(ForgeTypeId specTypeId)
        {
            _field.Spec = specTypeId;
            return this;
        }
    }

    /// <summary>A finished schema; schemas are process-wide and outlive documents, as in Revit.</summary>
    public class Schema : IDisposable
    {
        private static readonly Dictionary<Guid, Schema> Registry = new Dictionary<Guid, Schema>();

        private readonly Dictionary<string, Field> _fields;

        internal Schema(Guid guid, string schemaName, Dictionary<string, Field> fields)
        {
            GUID = guid;
            SchemaName = schemaName;
            _fields = fields;
        }

        internal Guid GUID { get; }
        internal string SchemaName { get; }

        public static Schema Lookup(Guid guid)
        {
            lock (Registry) return Registry.TryGetValue(guid, out var schema) ? schema : null;
        }

        public Field GetField(string fieldName) =>
            fieldName != null && _fields.TryGetValue(fieldName, out var field) ? field : null;

        /// <summary>
        /// Registers a new schema. As in Revit, finishing a schema whose GUID is taken gives the
        /// registered one when both are the same (name and fields), and throws when they differ.
        /// </summary>
        internal static Schema Register(Schema schema)
        {
            lock (Registry)
            {
                if (Registry.TryGetValue(schema.GUID, out var existing))
                {
                    if (existing.SameAs(schema)) return existing;
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException(
                        $"A different Schema with a matching identity ({schema.GUID}) already exists.");
                }
                Registry[schema.GUID] = schema;
                return schema;
            }
        }

        private bool SameAs(Schema other) =>
            SchemaName == other.SchemaName && _fields.Count == other._fields.Count
            && _fields.All(f => other._fields.TryGetValue(f.Key, out var o) && o.ValueType == f.Value.ValueType);

        public void Dispose() { }
    }

    public class SchemaBuilder : IDisposable
    {
        private readonly Guid _guid;
        private readonly Dictionary<string, Field> _fields = new Dictionary<string, Field>();
        private string _schemaName = string.Empty;
        private bool _finished;
        private bool _duplicateField;

        public SchemaBuilder(Guid guid)
        {
            if (guid == Guid.Empty) throw new Autodesk.Revit.Exceptions.ArgumentException("The guid value is invalid.");
            _guid = guid;
        }

        /// <summary>
        /// Any name is accepted here, and null becomes empty so that Finish refuses it. Revit
        /// throws at once for a name that SchemaBuilder.AcceptableName rejects.
        /// </summary>
        public SchemaBuilder SetSchemaName(string schemaName)
        {
            CheckOpen();
            _schemaName = schemaName ?? string.Empty;
            return this;
        }

        /// <summary>
        /// The vendor id is dropped unchecked in this stub. Revit validates it and keeps it on the
        /// schema as VendorId.
        /// </summary>
        public SchemaBuilder SetVendorId(string vendorId)
        {
            CheckOpen();
            return this;
        }

        /// <summary>
        /// The read and write levels are ignored here, so no entity access is ever refused by
        /// level. Revit keeps both on the schema and enforces them.
        /// </summary>
        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel)
        {
            CheckOpen();
            return this;
        }

        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel)
        {
            CheckOpen();
            return this;
        }

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType) => AddField(fieldName, fieldType);
        public FieldBuilder AddArrayField(string fieldName, Type fieldType) =>
            AddField(fieldName, typeof(IList<>).MakeGenericType(fieldType));

        /// <summary>Registers and returns the schema (see <see cref="Schema.Register"/>).</summary>
        public Schema Finish()
        {
            CheckOpen();
            if (string.IsNullOrEmpty(_schemaName))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("SchemaName is not set.");
            if (_duplicateField)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Two fields with the same name are detected.");
            var schema = Schema.Register(new Schema(_guid, _schemaName, new Dictionary<string, Field>(_fields)));
            _finished = true;
            return schema;
        }

        public void Dispose() { }

        private FieldBuilder AddField(string fieldName, Type valueType)
        {
            CheckOpen();
            // Only a null or empty field name is refused in this stub. Revit also throws for a
            // name that is not an acceptable identifier.
            if (string.IsNullOrEmpty(fieldName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The field name is invalid.");
            if (_fields.ContainsKey(fieldName)) _duplicateField = true;
            var field = new Field(fieldName, valueType);
            _fields[fieldName] = field;
            return new FieldBuilder(field);
        }

        private void CheckOpen()
        {
            if (_finished)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The SchemaBuilder has already finished building the Schema.");
        }
    }

    /// <summary>
    /// One schema's field values on an element. Doubles are kept in Revit's internal units; a
    /// field never set reads as its type's default (an empty string, 0, an empty list).
    /// </summary>
    public class Entity : IDisposable
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Entity()
        {
        }

        public Entity(Schema schema)
        {
            Schema = schema ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The schema is null.");
        }

        internal Schema Schema { get; }

        public bool IsValid() => Schema is not null;

        /// <summary>
        /// A field's spec is never checked in this stub, so a double reads and writes through
        /// either the plain or the unit overload. Revit throws when the overload used does not
        /// agree with whether the field has units.
        /// </summary>
        public FieldType Get<FieldType>(string fieldName) => Get<FieldType>(FieldOf(fieldName));

        public FieldType Get<FieldType>(Field field)
        {
            CheckField(field, typeof(FieldType));
            if (!_values.TryGetValue(field.Name, out var value) || value == null) return (FieldType)DefaultOf(typeof(FieldType));
            if (value is System.Collections.IEnumerable items && value is not string && typeof(FieldType).IsGenericType)
            {
                var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(typeof(FieldType).GetGenericArguments()[0]));
                foreach (var item in items) list.Add(item);
                return (FieldType)list;
            }
            return (FieldType)Convert.ChangeType(value, typeof(FieldType), System.Globalization.CultureInfo.InvariantCulture);
        }

        public FieldType Get<FieldType>(string fieldName, ForgeTypeId unitTypeId)
        {
            var value = Get<FieldType>(FieldOf(fieldName));
            return value is double number ? (FieldType)(object)UnitUtils.ConvertFromInternalUnits(number, unitTypeId) : value;
        }

        public void Set<FieldType>(string fieldName, FieldType value) => Set(FieldOf(fieldName), value);

        public void Set<FieldType>(Field field, FieldType value)
        {
            CheckField(field, typeof(FieldType));
            _values[field.Name] = Stored(value);
        }

        public void Set<FieldType>(string fieldName, FieldType value, ForgeTypeId unitTypeId)
        {
            var field = FieldOf(fieldName);
            CheckField(field, typeof(FieldType));
            _values[field.Name] = value is double number ? UnitUtils.ConvertToInternalUnits(number, unitTypeId) : Stored(value);
        }

        public void Dispose() { }

        /// <summary>The entity keeps its own copy of a list it is given.</summary>
        private static object Stored(object value)
        {
            if (value is not System.Collections.IEnumerable items || value is string) return value;
            var itemType = value.GetType().GetInterfaces().Concat(new[] { value.GetType() })
                .FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0] ?? typeof(object);
            var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
            foreach (var item in items) list.Add(item);
            return list;
        }

        private Field FieldOf(string fieldName)
        {
            if (Schema == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity is not valid.");
            return Schema.GetField(fieldName)
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"There is no field named '{fieldName}' in the Schema '{Schema.SchemaName}'.");
        }

        private void CheckField(Field field, Type requested)
        {
            if (Schema == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity is not valid.");
            if (field == null || Schema.GetField(field.Name) != field)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The field does not belong to the entity's Schema.");
            var fieldType = field.ValueType;
            bool fits = fieldType == requested
                || (fieldType.IsGenericType && requested.IsGenericType && fieldType.GetGenericArguments()[0] == requested.GetGenericArguments()[0]
                    && requested.IsAssignableFrom(typeof(List<>).MakeGenericType(fieldType.GetGenericArguments()[0])));
            if (!fits)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The field '{field.Name}' holds {fieldType.Name}, not {requested.Name}.");
        }

        private static object DefaultOf(Type type)
        {
            if (type == typeof(string)) return string.Empty;
            if (type.IsGenericType && typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
                return Activator.CreateInstance(typeof(List<>).MakeGenericType(type.GetGenericArguments()[0]));
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }

    public class ExtensibleStorageFilter : ElementQuickFilter
    {
        public ExtensibleStorageFilter(Guid schemaGuid)
        {
            SchemaGuid = schemaGuid;
        }

        internal Guid SchemaGuid { get; }

        internal override bool PassesElement(Element element) => element.HasEntity(SchemaGuid);
    }
}
