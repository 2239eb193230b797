using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.Logging;
using Dralelor.RevitPlugin.Support;
using Dralelor.RevitPlugin.UI;
using Dralelor.RevitPlugin.WebSocket;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// Diagnostics metadata captured for a support upload.
/// Serialised to JSON when sending the diagnostics upload payload.
/// </summary>
public sealed record DiagnosticsMetadata(
    [property: JsonPropertyName("plugin_version")] string PluginVersion,
    [property: JsonPropertyName("revit_version")] string RevitVersion,
    [property: JsonPropertyName("os")] string Os,
    [property: JsonPropertyName("user_id")] string? UserId,
    [property: JsonPropertyName("organization_id")] string? OrganizationId,
    [property: JsonPropertyName("project_id")] string? ProjectId,
    [property: JsonPropertyName("document_title")] string? DocumentTitle,
    [property: JsonPropertyName("timestamp")] DateTime Timestamp,
    [property: JsonPropertyName("log_size_bytes")] long LogSizeBytes,

    // who is signed in + where the document lives — JSON-ignored: these values are
    // displayed locally only and stay out of the serialised payload.
    string? UserEmail = null,
    string? DocumentPathName = null,
    bool DocumentInCloud = false,
    WorkshareKind DocumentWorkshare = WorkshareKind.None)
{
    /// <summary>
    /// Declaring the property explicitly is what lets it carry [JsonIgnore]. Otherwise the compiler
    /// would generate a plain property from the positional parameter, and System.Text.Json would
    /// serialise it.
    /// </summary>
    [JsonIgnore] public string? UserEmail { get; init; } = UserEmail;

    /// <summary>
    /// Full local path of the active document (<see cref="Document.PathName"/>) — empty
    /// for a document that has never been saved; <see cref="DocumentTitle"/> is what's
    /// shown there. Not part of the serialised payload.
    /// </summary>
    [JsonIgnore] public string? DocumentPathName { get; init; } = DocumentPathName;

    /// <summary>
    /// Whether the model lives in the cloud (<see cref="Document.IsModelInCloud"/>) and
    /// its worksharing state. Not part of the serialised payload. Defaults: not in cloud,
    /// not workshared.
    /// </summary>
    [JsonIgnore] public bool DocumentInCloud { get; init; } = DocumentInCloud;
    [JsonIgnore] public WorkshareKind DocumentWorkshare { get; init; } = DocumentWorkshare;

    public static DiagnosticsMetadata Capture(ExternalCommandData cmd)
    {
        var ws = PluginWebSocketClient.Instance;
        // With no active document, doc stays null: title and path are null, in-cloud is false and
        // workshare is None.
        var doc = cmd.Application.ActiveUIDocument?.Document;
        string logPath = PluginLogger.LogFilePath;
        // Zero covers a missing log file and a failed FileInfo call as well as an empty log.
        long logBytes = 0;
        try
        {
            var fi = new FileInfo(logPath);
            if (fi.Exists) logBytes = fi.Length;
        }
        catch { /* size stays 0 */ }

        return new DiagnosticsMetadata(
            PluginVersion: PluginVersionInfo.Current.Version,
            RevitVersion: cmd.Application.Application.VersionNumber,
            Os: RuntimeInformation.OSDescription,
            UserId: ws.ConnectedUserId,
            OrganizationId: ws.ConnectedOrganizationId,
            ProjectId: ws.CurrentProjectId,
            DocumentTitle: doc?.Title,
            Timestamp: DateTime.UtcNow,
            LogSizeBytes: logBytes,
            UserEmail: UserDisplay.Email(ws.ConnectedUserEmail, PluginWebSocketClient.StoredSignedInAs()),
            DocumentPathName: doc?.PathName,
            DocumentInCloud: doc is not null && doc.IsModelInCloud,
            DocumentWorkshare: WorkshareOf(doc));
    }

    /// <summary>
    /// Classify the worksharing state of the document from its path and its central
    /// model path. GetWorksharingCentralModelPath can throw on a file it can't read;
    /// then the state falls back to <see cref="WorkshareKind.None"/>.
    /// </summary>
    private static WorkshareKind WorkshareOf(Document? doc)
    {
        // Documents that aren't workshared return here and never reach
        // GetWorksharingCentralModelPath.
        if (doc is null || !doc.IsWorkshared) return WorkshareKind.None;
        try
        {
            ModelPath central = doc.GetWorksharingCentralModelPath();
            // A null central path is passed on as null rather than converted.
            string? centralPath = central is null ? null : ModelPathUtils.ConvertModelPathToUserVisiblePath(central);
            return Support.DocumentProvenance.Workshare(true, doc.PathName, centralPath);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            // Only Revit application exceptions are caught; any other exception propagates out of
            // Capture.
            Trace.TraceWarning("[Diagnostics] central model path unreadable: " + ex.Message);
            return WorkshareKind.None;
        }
    }

    /// <summary>
    /// Lines are joined with CRLF, and the labels are padded so the values line up in one column.
    /// </summary>
    public string ToDisplayString() =>
        $"Plugin version: {PluginVersion}\r\n" +
        $"Revit version:  {RevitVersion}\r\n" +
        $"OS:             {Os}\r\n" +
        UserDisplay.IdentityLines(UserEmail, UserId, OrganizationId) + "\r\n" +
        $"Document:       {DocumentTitle ?? "(none)"}\r\n" +
        Support.DocumentProvenance.Lines(DocumentTitle is not null, DocumentPathName, DocumentInCloud, DocumentWorkshare) + "\r\n" +
        $"Timestamp:      {Timestamp:O}\r\n" +
        $"Log size:       {LogSizeBytes / 1024} KB";
}
