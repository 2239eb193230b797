/*
 * Describes one queried element as JSON: its numeric id, category, type and level names, an
 * existence flag and a sync id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// TypeMark and HostSyncId are optional and default to null.
/// </summary>
public record ElementQueryItem(
	[property: JsonPropertyName("revitElementId")] long RevitElementId,
	[property: JsonPropertyName("category")] string Category,
	[property: JsonPropertyName("typeName")] string TypeName,
	[property: JsonPropertyName("levelName")] string LevelName,
	[property: JsonPropertyName("exists")] bool Exists,
	[property: JsonPropertyName("syncId")] string SyncId,
	[property: JsonPropertyName("typeMark")] string? TypeMark = null,
	[property: JsonPropertyName("hostSyncId")] string? HostSyncId = null
);
