using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Dralelor.RevitPlugin.Revit
{
    /// <summary>
    /// The cage identity layer: Revit's persistent ElementIds are unusable (they collide
    /// on re-attach), so each emitted cage host carries an ExtensibleStorage entity with its own
    /// GUID and payload {schema_key:"columnId", owner_id:&lt;columnId&gt;}.
    /// </summary>
    public static class CxrIdentityStore
    {
        /// <summary>
        /// Existing entities are found only through this GUID. A different value leaves every
        /// stamped host unreadable, because Schema.Lookup then returns null.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("e0027b85-daf2-46db-b188-effe5c1acbcb");

        /// <summary>
        /// Both host lookups scan only these categories. A cage host placed in any other category
        /// is never found.
        /// </summary>
        private static readonly BuiltInCategory[] HostCategories =
        {
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFoundation,
        };

        private const string SchemaName = "CxrColumnFacts";
        private const string FieldKey = "schema_key";
        private const string FieldOwner = "owner_id";
        private const string FieldPayload = "payload";

        /// <summary>schema_key of the identity entry — the lookup join.</summary>
        public const string IdentityKey = "columnId";

        /// <summary>
        /// Generic owner/schema_key/payload fact-entry writer over the shared CXR schema.
        /// One entity per element; the payload is stored as given.
        /// </summary>
        public static void WriteFact(Element element, string schemaKey, string ownerId, string payload)
        {
            // Revit schemas cannot be changed once finished, so adding or renaming a field also
            // needs a new GUID.
            var schema = GetOrCreateSchema();
            var entity = new Entity(schema);
            entity.Set<string>(schema.GetField(FieldKey), schemaKey);
            entity.Set<string>(schema.GetField(FieldOwner), ownerId);
            entity.Set<string>(schema.GetField(FieldPayload), payload);
            // SetEntity keeps one entity per schema on an element, so writing any other fact here
            // replaces the columnId identity. Must run inside an open transaction.
            element.SetEntity(entity);
        }

        /// <summary>
        /// Writes the columnId-owned identity fact; the column plan anchor rides in the payload
        /// ({"anchorXFt":…,"anchorYFt":…}) so an adoption pass can re-bind a cage that got
        /// detached from its live column. The optional typeMark rides here too so the
        /// typeMark-scoped sweeps need no cage→column linkage.
        /// </summary>
        public static void WriteIdentity(Element host, string columnId,
            double anchorXFt, double anchorYFt, string typeMark = null)
        {
            var payload = new System.Collections.Generic.Dictionary<string, object>
            {
                ["anchorXFt"] = anchorXFt,
                ["anchorYFt"] = anchorYFt,
            };
            // Null and empty typeMark both leave the key out, and ReadTypeMark returns null for
            // either.
            if (!string.IsNullOrEmpty(typeMark)) payload["typeMark"] = typeMark;
            // Serialization runs before anything is written, so a NaN or infinite anchor throws
            // here and leaves the host untouched.
            var json = System.Text.Json.JsonSerializer.Serialize(payload);
            CxrIdentityStore.WriteFact(host, IdentityKey, columnId, json);
        }

        /// <summary>(X, Y) feet of the payload's anchorXFt/anchorYFt; null if absent or unreadable.</summary>
        public static (double X, double Y)? ReadAnchor(Element host)
        {
            // No registered schema means no element in this session can carry an entry.
            var schema = Schema.Lookup(SchemaGuid);
            if (schema == null) return null;
            try
            {
                var entity = host.GetEntity(schema);
                // GetEntity returns an invalid entity rather than null when the host has none.
                if (!entity.IsValid()) return null;
                var payload = entity.Get<string>(schema.GetField(FieldPayload));
                if (string.IsNullOrEmpty(payload)) return null;
                using var doc = System.Text.Json.JsonDocument.Parse(payload);
                // Both coordinates are required; a payload with only one yields null. A
                // non-numeric value makes GetDouble throw, and the catch below handles it.
                if (doc.RootElement.TryGetProperty("anchorXFt", out var xEl)
                    && doc.RootElement.TryGetProperty("anchorYFt", out var yEl))
                    return (xEl.GetDouble(), yEl.GetDouble());
                return null;
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning(
                    $"[CxrIdentityStore] Unreadable anchor payload on {host.Id}: {ex.Message}");
                return null;
            }
        }

        /// <summary>Payload typeMark, or null when the entity/field is absent (older cage
        /// hosts).</summary>
        public static string ReadTypeMark(Element host)
        {
            var schema = Schema.Lookup(SchemaGuid);
            if (schema == null) return null;
            try
            {
                var entity = host.GetEntity(schema);
                if (!entity.IsValid()) return null;
                var payload = entity.Get<string>(schema.GetField(FieldPayload));
                if (string.IsNullOrEmpty(payload)) return null;
                using var doc = System.Text.Json.JsonDocument.Parse(payload);
                if (doc.RootElement.TryGetProperty("typeMark", out var mark)
                    && mark.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    var value = mark.GetString();
                    return string.IsNullOrEmpty(value) ? null : value;
                }
                return null;
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning(
                    $"[CxrIdentityStore] Unreadable typeMark payload on {host.Id}: {ex.Message}");
                return null;
            }
        }

        /// <summary>The columnId carried by one host, or null when it is not a CXR cage host.</summary>
        public static string ReadColumnId(Element element)
        {
            var schema = Schema.Lookup(SchemaGuid);
            if (schema == null) return null;
            try
            {
                var entity = element.GetEntity(schema);
                if (!entity.IsValid()) return null;
                // The schema is shared by every fact kind, so an entity with another schema_key is
                // not a cage identity.
                if (entity.Get<string>(schema.GetField(FieldKey)) != IdentityKey) return null;
                var owner = entity.Get<string>(schema.GetField(FieldOwner));
                return string.IsNullOrEmpty(owner) ? null : owner;
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning(
                    $"[CxrIdentityStore] Unreadable CXR entity on {element.Id}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Every CXR cage host in the document carrying this columnId — the in-document lookup,
        /// reading the schema entities on the hosts directly. A host stamped with a foreign
        /// origin (belonging to another project) is never matched.
        /// </summary>
        public static List<Element> FindHostsByColumnId(Document doc, string columnId)
        {
            var hosts = new List<Element>();
            if (Schema.Lookup(SchemaGuid) == null) return hosts;

            // Computed once per call and compared against each candidate's stored origin.
            var expectedOrigin = SharedParameterHelper.OriginComparand(doc);

            bool Matches(Element element)
            {
                if (ReadColumnId(element) != columnId) return false;
                var origin = SharedParameterHelper.ReadOrigin(element);
                // An unstamped host (null origin) still matches; only a differing origin is
                // rejected.
                return origin == null || origin == expectedOrigin;
            }

            // An element is either a DirectShape or a FamilyInstance, so the two passes never add
            // the same host twice.
            foreach (var category in HostCategories)
            {
                foreach (var direct in new FilteredElementCollector(doc)
                             .OfClass(typeof(DirectShape)).OfCategory(category).Cast<DirectShape>())
                    if (Matches(direct)) hosts.Add(direct);

                foreach (var instance in new FilteredElementCollector(doc)
                             .OfClass(typeof(FamilyInstance)).OfCategory(category).Cast<FamilyInstance>())
                    if (Matches(instance)) hosts.Add(instance);
            }
            return hosts;
        }

        /// <summary>
        /// The redraw-stable adoption join: cage hosts whose SYNC_ID shared param equals
        /// the columnId but whose ExtensibleStorage columnId entry is absent.
        ///
        /// Bounded to Structural Columns + Structural Foundations — the cage's host categories —
        /// so adoption never crawls a whole building. A host that already carries a columnId
        /// entry (even a foreign one) is never an adoption candidate.
        /// </summary>
        public static List<Element> FindShellHostsBySyncId(Document doc, string columnId)
        {
            var hosts = new List<Element>();
            // There is no schema check here. With no schema, ReadColumnId returns null for every
            // host, so all of them remain adoption candidates.
            var expectedOrigin = SharedParameterHelper.OriginComparand(doc);
            bool Matches(Element element)
            {
                if (SharedParameterHelper.ReadSyncId(element) != columnId) return false;
                // Any existing identity entry excludes the host, whatever its owner, so adoption
                // never re-binds an already identified cage.
                if (ReadColumnId(element) != null) return false;
                var origin = SharedParameterHelper.ReadOrigin(element);
                return origin == null || origin == expectedOrigin;
            }

            foreach (var category in HostCategories)
            {
                foreach (var instance in new FilteredElementCollector(doc)
                             .OfClass(typeof(FamilyInstance)).OfCategory(category).Cast<FamilyInstance>())
                    if (Matches(instance)) hosts.Add(instance);

                foreach (var direct in new FilteredElementCollector(doc)
                             .OfClass(typeof(DirectShape)).OfCategory(category).Cast<DirectShape>())
                    if (Matches(direct)) hosts.Add(direct);
            }
            return hosts;
        }

        private static Schema GetOrCreateSchema()
        {
            // Reuses the registered schema, since a second SchemaBuilder for the same GUID in one
            // session cannot be finished.
            var schema = Schema.Lookup(SchemaGuid);
            if (schema != null) return schema;

            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(FieldKey, typeof(string));
            builder.AddSimpleField(FieldOwner, typeof(string));
            builder.AddSimpleField(FieldPayload, typeof(string));
            return builder.Finish();
        }
    }
}
