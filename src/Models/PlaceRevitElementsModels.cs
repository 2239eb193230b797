using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models
{
    /// <summary>
    /// Per-row audit block on a `placeRevitElements` result.
    /// Stamped by the BIM and footprint branches alike; `creator` is set only by
    /// the footprint branch.
    /// </summary>
    public sealed class FootprintAudit
    {
        /// <summary>
        /// The empty-string default keeps the serialized hash a string even when no branch stamps
        /// it.
        /// </summary>
        [JsonPropertyName("footprintHash")]
        public string FootprintHash { get; set; } = ""; // The normative RP hash
        [JsonPropertyName("userModifies")]
        public int UserModifies { get; set; }
        [JsonPropertyName("userDeletes")]
        public FootprintUserDeletes UserDeletes { get; set; } = new();
        /// <summary>
        /// A null list omits the "rows" key entirely, while an empty list is still written as [].
        /// </summary>
        [JsonPropertyName("rows")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<FootprintRow>? Rows { get; set; }
    }

    public sealed class FootprintUserDeletes
    {
        /// <summary>
        /// Both counts default to 0 when unset, so they are always written.
        /// </summary>
        [JsonPropertyName("declared")]
        public int Declared { get; set; }
        [JsonPropertyName("measured")]
        public int Measured { get; set; }
    }

    /// <remarks>Carries everything an attestation needs with no Revit context:
    /// action + provenance to state who applied what, unresolvedRef to
    /// read back the identity rebind, role for reverse-role verification.</remarks>
    public sealed class FootprintRow
    {
        [JsonPropertyName("index")]
        public int Index { get; set; } // 1-based

        [JsonPropertyName("action")]
        public string Action { get; set; } = "";

        [JsonPropertyName("provenance")]
        public string Provenance { get; set; } = "";

        [JsonPropertyName("elementId")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] // absent on unresolvedRef failure
        public long? ElementId { get; set; }

        /// <summary>
        /// Omitted when null, so the key appears only on rows whose reference could not be
        /// resolved.
        /// </summary>
        [JsonPropertyName("unresolvedRef")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? UnresolvedRef { get; set; }

        [JsonPropertyName("verdict")]
        public string Verdict { get; set; } = "";

        [JsonPropertyName("why")]
        public string Why { get; set; } = "";

        [JsonPropertyName("role")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Role { get; set; }
    }

    /// <summary>
    /// Render an element reference the way the agent named it — the label,
    /// the interop Id and the Revit id, each only when given, joined in that
    /// order, so a placement failure names the element in the same words the
    /// agent used.
    /// </summary>
    public static class FormatElementRef
    {
        public static string Format(ElementCommand elem)
        {
            // The label part carries a trailing space and the Revit part a leading one. Trim drops
            // whichever separator has no neighbour.
            var labelPart = !string.IsNullOrEmpty(elem.Label) ? $"label='{elem.Label}' " : "";
            var interopPart = !string.IsNullOrEmpty(elem.BimElementId) ? $"bimElementId={elem.BimElementId}" : "";
            var revitPart = elem.RevitElementId is long id ? $" revitElementId={id}" : "";
            // With all three given, the result is "label='Door 1' bimElementId=D1
            // revitElementId=42". With none given, it is an empty string.
            return (labelPart + interopPart + revitPart).Trim();
        }
    }
}
