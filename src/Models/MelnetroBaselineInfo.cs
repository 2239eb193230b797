using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models
{
    /// <summary>
    /// LengthDisplay is text carried alongside the numeric LengthMm; JSON names are camelCase,
    /// unlike MelnetroReadbackEntry.
    /// </summary>
    public record MelnetroBaselineInfo(
        [property: JsonPropertyName("elementId")] long ElementId,
        [property: JsonPropertyName("startMm")] List<double> StartMm,
        [property: JsonPropertyName("endMm")] List<double> EndMm,
        [property: JsonPropertyName("lengthMm")] double LengthMm,
        [property: JsonPropertyName("lengthDisplay")] string LengthDisplay,
        [property: JsonPropertyName("ownerView")] string OwnerView);
}
