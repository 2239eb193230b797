using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models
{
    // targetDocument routing block.
    public class BatchTargetDocument
    {
        [JsonPropertyName("documentKey")]
        public string? DocumentKey { get; set; }
    }

    // Per-batch chunk marker. Absent (null) = a single-frame transfer.
    public sealed class BatchChunk
    {
        /// <summary>
        /// The bounds are passed through as sent. This type does not check them against each other
        /// or against the element count.
        /// </summary>
        [JsonPropertyName("from")]
        public int From { get; set; }

        [JsonPropertyName("to")]
        public int To { get; set; }
    }

    public class BatchCommand
    {
        [JsonPropertyName("requestId")]
        public string RequestId { get; set; } = "";

        [JsonPropertyName("action")]
        public string Action { get; set; } = "";

        [JsonPropertyName("targetDocument")]
        public BatchTargetDocument? TargetDocument { get; set; }

        // Chunk marker for this physical frame — null on a single-frame transfer.
        [JsonPropertyName("chunk")]
        public BatchChunk? Chunk { get; set; }

        /// <summary>
        /// Null when absent. This is not the same as an empty list.
        /// </summary>
        [JsonPropertyName("priorApplyIds")]
        public List<string>? PriorApplyIds { get; set; }

        [JsonPropertyName("hostStamp")]
        public BatchHostStamp? HostStamp { get; set; }

        // Multi-host stamps, parallel to hostStamp and keyed by host ElementId.
        [JsonPropertyName("hostStamps")]
        public List<BatchHostStamp>? HostStamps { get; set; }

        [JsonPropertyName("notSent")]
        public BatchNotSent? NotSent { get; set; }

        /// <summary>
        /// HostStamp is checked first, so it wins over an entry in HostStamps with the same HostId.
        /// Returns null when neither matches.
        /// </summary>
        public BatchHostStamp? StampFor(long hostId)
        {
            if (HostStamp != null && HostStamp.HostId == hostId) return HostStamp;
            return HostStamps?.FirstOrDefault(s => s.HostId == hostId);
        }

        [JsonPropertyName("footprint")]
        public PlanFootprint? Footprint { get; set; }

        /// <summary>
        /// Revit element ids as 64-bit longs, like RevitElementId on elements.
        /// </summary>
        [JsonPropertyName("replaceIds")]
        public List<long>? ReplaceIds { get; set; }

        [JsonPropertyName("elements")]
        public List<ElementCommand> Elements { get; set; } = new();

        /// <summary>
        /// The plan fingerprint to stamp on what element <paramref name="index"/> created; null for an
        /// index outside the batch or an element that sent none.
        /// </summary>
        public string? StampEntry(int index) =>
            index >= 0 && index < Elements.Count ? Elements[index].PlanFingerprint : null;
    }

    public class BatchHostStamp
    {
        [JsonPropertyName("hostId")]
        public long HostId { get; set; }

        [JsonPropertyName("elementRef")]
        public string ElementRef { get; set; } = "";
    }
}
