using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Dralelor.RevitPlugin.Settings;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// The project role, as data in the model itself. The fact
/// rides on the one element every project document has — the project
/// information element — as one JSON string behind one schema; the shape is
/// Dralelor.RevitPlugin.Settings.ProjectRole's to own.
///
/// Everything here runs on Revit's thread.
/// </summary>
public static class ProjectRoleStore
{
    private const string SchemaName = "Dralelor_ProjectRole";
    private const string FieldRoleJson = "RoleJson";

    /// <summary>
    /// Stored roles are found by this GUID, so changing it leaves earlier roles unread.
    /// </summary>
    private static readonly Guid SchemaGuid = new("652BD981-D199-4406-9B3C-714CFEED2017");

    /// <summary>
    /// The role the open model carries: an empty Read when none is stored,
    /// the stored role, or null when the stored value cannot be read.
    /// </summary>
    public static ProjectRole.Read? Read(Document doc)
    {
        try
        {
            var schema = Schema.Lookup(SchemaGuid);
            var entity = schema == null ? null : doc.ProjectInformation.GetEntity(schema);
            // Nothing stored gives an empty Read, which is distinct from the null returned for a
            // value that cannot be read.
            if (schema == null || entity == null || !entity.IsValid())
            {
                return new ProjectRole.Read(null);
            }

            // A null from Deserialize means the stored JSON is not in the role's shape.
            var read = ProjectRole.Deserialize(
                entity.Get<string>(schema.GetField(FieldRoleJson)));
            if (read == null)
            {
                // A stored value that does not deserialize into the shape is
                // reported as not read rather than mistaken for a role.
                Trace.TraceWarning($"[ProjectRole] Stored role is not in the stored shape; reporting it as not read");
            }

            return read;
        }
        catch (Exception ex) when (
            ex is Autodesk.Revit.Exceptions.ApplicationException
            or InvalidOperationException
            or ArgumentException)
        {
            // Only these three exception types become a null read; others propagate.
            Trace.TraceWarning(
                $"[ProjectRole] Failed to read the role: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// What GET /project/role answers. A missing document or a
    /// family document gets no role and no error.
    /// </summary>
    public static ProjectRole.Read? ReadForWire(Document doc) =>
        doc is { IsFamilyDocument: false } ? Read(doc) : null;

    /// <summary>
    /// Writes the role into the project information element — its own schema
    /// under public read and write access. The enclosing transaction belongs
    /// to the caller; nothing here opens one.
    /// </summary>
    public static void Write(Document doc, string? changeAuthority)
    {
        var schema = GetOrCreateSchema();
        // SetEntity replaces any entity of this schema already on the element, so each write fully
        // overwrites the stored role.
        var entity = new Entity(schema);
        // changeAuthority may be null; Serialize decides how that is stored.
        entity.Set(schema.GetField(FieldRoleJson), ProjectRole.Serialize(changeAuthority));
        doc.ProjectInformation.SetEntity(entity);
        Trace.TraceInformation("[ProjectRole] Wrote the project role");
    }

    private static Schema GetOrCreateSchema()
    {
        // A schema already registered under this GUID is reused rather than built a second time.
        var existing = Schema.Lookup(SchemaGuid);
        if (existing != null)
        {
            return existing;
        }

        var builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName(SchemaName);
        // Public access lets any add-in read and write this field.
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField(FieldRoleJson, typeof(string));
        return builder.Finish();
    }
}
