using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Writes and reads project pairing data in the Revit document using
/// Extensible Storage. This survives saving and reopening the Revit file,
/// unlike in-memory or file-based pairing.
/// </summary>
public static class ExtensibleStorageHelper
{
    /// <summary>
    /// Revit matches stored entities to their schema by this GUID. Changing it orphans every
    /// pairing already saved in existing models.
    /// </summary>
    private static readonly Guid SchemaGuid = new("EEA4E8A0-8B16-470D-BAE6-D9DB27F61DA8");
    private const string SchemaName = "Dralelor_ProjectPairing";
    private const string FieldProjectId = "ProjectId";
    private const string FieldOrganizationId = "OrganizationId";
    private const string FieldPairedAt = "PairedAt";

    /// <summary>
    /// Write project pairing data into the document.
    /// </summary>
    public static void WriteProjectPairing(Document doc, string projectId, string orgId)
    {
        // SetEntity modifies the document, so the caller must already have a transaction open.
        var schema = GetOrCreateSchema();
        var entity = new Entity(schema);
        entity.Set(schema.GetField(FieldProjectId), projectId);
        entity.Set(schema.GetField(FieldOrganizationId), orgId);
        // The round-trip "O" format keeps the UTC marker, so the value parses back to the same
        // instant.
        entity.Set(schema.GetField(FieldPairedAt), DateTime.UtcNow.ToString("O"));
        // An element holds one entity per schema, so pairing again overwrites the previous pairing
        // instead of adding a second one.
        doc.ProjectInformation.SetEntity(entity);

        System.Diagnostics.Trace.TraceInformation(
            $"[ExtensibleStorage] Wrote project pairing: project={projectId} org={orgId}");
    }

    /// <summary>
    /// Read project pairing data from the document.
    /// Returns null if no pairing exists or if read fails.
    /// Read failures are logged but do not throw, so the add-in does not crash.
    /// </summary>
    public static ProjectPairing? ReadProjectPairing(Document doc)
    {
        return TryReadProjectPairing(doc, out var pairing) ? pairing : null;
    }

    /// <summary>
    /// Read project pairing from the document's in-memory state without committing a
    /// transaction. Returns true only when the read succeeded; false means the caller
    /// must treat the local pairing as unknown and fall back to the stored pairing.
    /// </summary>
    internal static bool TryReadProjectPairing(Document doc, out ProjectPairing? pairing)
    {
        pairing = ReadProjectPairingCore(doc, out var failed);
        return !failed;
    }

    private static ProjectPairing? ReadProjectPairingCore(Document doc, out bool failed)
    {
        failed = false;
        try
        {
            var schema = Schema.Lookup(SchemaGuid);
            // No schema in memory means nothing was ever written. That counts as "no pairing", not
            // a failure, so failed stays false.
            if (schema == null) return null;

            var entity = doc.ProjectInformation.GetEntity(schema);
            if (!entity.IsValid()) return null;

            var projectId = entity.Get<string>(schema.GetField(FieldProjectId));
            var orgId = entity.Get<string>(schema.GetField(FieldOrganizationId));

            // A stored entity with an empty project id counts as unpaired.
            if (string.IsNullOrEmpty(projectId)) return null;

            return new ProjectPairing { ProjectId = projectId, OrganizationId = orgId };
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"[ExtensibleStorage] Failed to read project pairing: {ex.Message}");
            // Setting failed is what lets TryReadProjectPairing tell a read failure apart from an
            // absent pairing. Both return null.
            failed = true;
            return null;
        }
    }

    /// <summary>
    /// Clear project pairing from the document.
    /// </summary>
    public static void ClearProjectPairing(Document doc)
    {
        try
        {
            var schema = Schema.Lookup(SchemaGuid);
            if (schema == null) return;

            var entity = doc.ProjectInformation.GetEntity(schema);
            if (!entity.IsValid()) return;

            doc.ProjectInformation.DeleteEntity(schema);
            System.Diagnostics.Trace.TraceInformation("[ExtensibleStorage] Cleared project pairing");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"[ExtensibleStorage] Failed to clear project pairing: {ex.Message}");
            // Unlike reads, a failed clear is rethrown so the caller does not carry on as if the
            // pairing were gone.
            throw;
        }
    }

    /// <summary>
    /// Look up before building, because a schema with an existing GUID can only be built once per
    /// session.
    /// </summary>
    private static Schema GetOrCreateSchema()
    {
        var schema = Schema.Lookup(SchemaGuid);
        if (schema != null) return schema;

        var builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName(SchemaName);
        // Public access lets any add-in read and overwrite the pairing.
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);

        builder.AddSimpleField(FieldProjectId, typeof(string));
        builder.AddSimpleField(FieldOrganizationId, typeof(string));
        builder.AddSimpleField(FieldPairedAt, typeof(string));

        return builder.Finish();
    }
}

/// <summary>
/// Project pairing data stored in the Revit document.
/// </summary>
public sealed class ProjectPairing
{
    public required string ProjectId { get; init; }
    public required string OrganizationId { get; init; }
}
