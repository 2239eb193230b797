using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Dralelor.RevitPlugin.Settings;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// The project's wall side holds, as data in the model itself: one JSON string
/// (<see cref="SideHoldSettings.Serialize"/>) behind one schema on the project information
/// element, beside the project role (<see cref="ProjectRoleStore"/>).
///
/// Everything here runs on Revit's thread.
/// </summary>
public static class SideHoldSettingsStore
{
    private const string SchemaName = "Dralelor_SideHolds";
    private const string FieldSettingsJson = "SettingsJson";

    /// <summary>
    /// Stored side holds are found by this GUID, so changing it leaves earlier ones unread.
    /// </summary>
    private static readonly Guid SchemaGuid = new("ACC375FC-727B-4523-8656-0B6CBEA86A1D");

    /// <summary>
    /// The side holds the open model carries: empty settings against
    /// <paramref name="holdsDigest"/> when none are stored, the stored ones, or null when the
    /// stored value cannot be read.
    /// </summary>
    public static SideHoldSettings? Read(Document doc, string holdsDigest) =>
        TryReadStored(doc, out var stored)
            ? stored
            : new SideHoldSettings(holdsDigest, new Dictionary<string, string>(StringComparer.Ordinal), null);

    /// <summary>
    /// What the settings promotion carries: the stored side holds, or null for a missing or
    /// family document, nothing stored, or a value that cannot be read.
    /// </summary>
    public static SideHoldSettings? ReadForWire(Document? doc) =>
        doc is { IsFamilyDocument: false } && TryReadStored(doc, out var stored) ? stored : null;

    /// <summary>
    /// Writes the side holds into the project information element. The enclosing transaction
    /// belongs to the caller; nothing here opens one.
    /// </summary>
    public static void Write(Document doc, SideHoldSettings settings)
    {
        var schema = GetOrCreateSchema();
        // SetEntity replaces any entity of this schema already on the element.
        var entity = new Entity(schema);
        entity.Set(schema.GetField(FieldSettingsJson), SideHoldSettings.Serialize(settings));
        doc.ProjectInformation.SetEntity(entity);
        Trace.TraceInformation("[SideHolds] Wrote the project's wall side holds");
    }

    /// <summary>
    /// False when nothing is stored; true when something is, with <paramref name="settings"/>
    /// null when it cannot be read.
    /// </summary>
    private static bool TryReadStored(Document doc, out SideHoldSettings? settings)
    {
        settings = null;
        try
        {
            var schema = Schema.Lookup(SchemaGuid);
            var entity = schema == null ? null : doc.ProjectInformation.GetEntity(schema);
            if (schema == null || entity == null || !entity.IsValid())
            {
                return false;
            }

            settings = SideHoldSettings.Deserialize(entity.Get<string>(schema.GetField(FieldSettingsJson)));
            if (settings == null)
            {
                Trace.TraceWarning("[SideHolds] Stored side holds are not in the stored shape; reporting them as not read");
            }

            return true;
        }
        catch (Exception ex) when (
            ex is Autodesk.Revit.Exceptions.ApplicationException
            or InvalidOperationException
            or ArgumentException)
        {
            Trace.TraceWarning(
                $"[SideHolds] Failed to read the side holds: {ex.GetType().Name}: {ex.Message}");
            return true;
        }
    }

    private static Schema GetOrCreateSchema()
    {
        var existing = Schema.Lookup(SchemaGuid);
        if (existing != null)
        {
            return existing;
        }

        var builder = new SchemaBuilder(SchemaGuid);
        builder.SetSchemaName(SchemaName);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField(FieldSettingsJson, typeof(string));
        return builder.Finish();
    }
}
