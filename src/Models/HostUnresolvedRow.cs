using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>
/// A host selection row whose host name was left unresolved, with the element index
/// it belongs to and the batch host index it was stamped from.
/// </summary>
public sealed record HostUnresolvedRow(
    // The row index the unresolved host name belongs to.
    [property: JsonPropertyName("elementIndex")] int ElementIndex,
    // The batch host index the name was stamped from.
    [property: JsonPropertyName("hostBatchIndex")] int HostBatchIndex);
