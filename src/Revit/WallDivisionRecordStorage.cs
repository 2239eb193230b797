/*
 * Stores a wall's division Record as a string array in Revit extensible storage on the wall
 * element. Read only looks up the schema, and returns null when the schema is not registered, the
 * wall has no entity, or the strings fail to parse. Write reads the current record, merges one
 * layer in through WallDivisionRecord.With and overwrites the whole entity, registering the schema
 * first if needed.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Dralelor.RevitPlugin.Revit
{
    internal static class WallDivisionRecordStorage
    {
        // Fixed GUID: changing it orphans every record already stored.
        internal static readonly Guid SchemaGuid =
            new Guid("b4e4699b-6ae0-4ede-b66f-debff22d92c1");

        internal const string SchemaName = "Dralelor_WallDivisions";
        private const string FieldEntries = "Entries";

        /// <summary>
        /// Reuses the schema already registered under SchemaGuid; otherwise it builds one with a
        /// single string array field.
        /// </summary>
        private static Schema Schema()
        {
            var existing = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaGuid);
            if (existing != null) return existing;

            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddArrayField(FieldEntries, typeof(string));
            return builder.Finish();
        }

        internal static WallDivisionRecord.Record Read(Wall wall)
        {
            var schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaGuid);
            if (schema == null) return null;

            var entity = wall.GetEntity(schema);
            return entity.IsValid()
                ? WallDivisionRecord.FromStrings(entity.Get<IList<string>>(FieldEntries))
                : null;
        }

        internal static void Write(
            Wall wall, int layer, IReadOnlyList<string> makerUids, string hostFingerprint,
            IReadOnlyList<DivisionDrift.RefCurve> refs = null, DateTime? takenUtc = null)
        {
            // If the stored strings cannot be parsed, Read returns null and the rewritten record
            // holds only this layer. Setting the entity changes the document, so Revit requires an
            // open transaction.
            var record = WallDivisionRecord.With(Read(wall), wall.UniqueId, layer, makerUids, hostFingerprint, refs, takenUtc);
            var entity = new Entity(Schema());
            entity.Set<IList<string>>(FieldEntries, WallDivisionRecord.ToStrings(record));
            wall.SetEntity(entity);
        }
    }
}
