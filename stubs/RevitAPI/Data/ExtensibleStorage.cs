// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel
    {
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

        public Field GetField(string fieldName) => _fields.TryGetValue(fieldName, out var field) ? field : null;

        internal static Schema Register(Schema schema)
        {
            lock (Registry) Registry[schema.GUID] = schema;
            return schema;
        }

        public void Dispose() { }
    }

    public class SchemaBuilder : IDisposable
    {
        private readonly Guid _guid;
        private readonly Dictionary<string, Field> _fields = new Dictionary<string, Field>();
        private string _schemaName = string.Empty;

        public SchemaBuilder(Guid guid)
        {
            _guid = guid;
        }

        public SchemaBuilder SetSchemaName(string schemaName)
        {
            _schemaName = schemaName;
            return this;
        }

        public SchemaBuilder SetVendorId(string vendorId) => this;
        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel) => this;

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType) => AddField(fieldName, fieldType);
        public FieldBuilder AddArrayField(string fieldName, Type fieldType) =>
            AddField(fieldName, typeof(IList<>).MakeGenericType(fieldType));

        public Schema Finish() => Schema.Register(new Schema(_guid, _schemaName, _fields));

        public void Dispose() { }

        private FieldBuilder AddField(string fieldName, Type valueType)
        {
            var field = new Field(fieldName, valueType);
            _fields[fieldName] = field;
            return new FieldBuilder(field);
        }
    }

    /// <summary>One schema's field values on an element; doubles are kept in internal units.</summary>
    public class Entity : IDisposable
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Entity()
        {
        }

        public Entity(Schema schema)
        {
            Schema = schema;
        }

        internal Schema Schema { get; }

        public bool IsValid() => Schema is not null;

        public FieldType Get<FieldType>(string fieldName) =>
            _values.TryGetValue(fieldName, out var value) ? (FieldType)value
            : typeof(FieldType) == typeof(string) ? (FieldType)(object)string.Empty : default;
        public FieldType Get<FieldType>(Field field) => Get<FieldType>(field.Name);
        public FieldType Get<FieldType>(string fieldName, ForgeTypeId unitTypeId) =>
            Get<FieldType>(fieldName) is double value
                ? (FieldType)(object)UnitUtils.ConvertFromInternalUnits(value, unitTypeId)
                : Get<FieldType>(fieldName);

        public void Set<FieldType>(string fieldName, FieldType value) => _values[fieldName] = value;
        public void Set<FieldType>(Field field, FieldType value) => Set(field.Name, value);
        public void Set<FieldType>(string fieldName, FieldType value, ForgeTypeId unitTypeId) =>
            _values[fieldName] = value is double number ? UnitUtils.ConvertToInternalUnits(number, unitTypeId) : value;

        public void Dispose() { }
    }

    public class ExtensibleStorageFilter : ElementQuickFilter
    {
        public ExtensibleStorageFilter(Guid schemaGuid)
        {
            SchemaGuid = schemaGuid;
        }

        internal Guid SchemaGuid { get; }
    }
}
