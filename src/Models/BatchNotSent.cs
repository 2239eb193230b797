/*
 * Counts layer elements left out of a batch by reason and formats them as one operator line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models
{
    public sealed class BatchNotSent
    {
        [JsonPropertyName("count")]
        public int Count { get; set; }

        [JsonPropertyName("byReason")]
        public Dictionary<string, int> ByReason { get; set; } = new();

        /// <summary>Read-only operator line, or empty when count==0 / byReason empty.</summary>
        public static string Line(BatchNotSent notSent)
        {
            // Null, a non-positive Count or an empty reason map all yield an empty string.
            if (notSent == null || notSent.Count <= 0 || notSent.ByReason.Count == 0) return "";
            // Highest counts come first, and ties sort ordinally by key, so {b:1, a:1, c:2} gives
            // "c × 2, a × 1, b × 1".
            var parts = notSent.ByReason
                .OrderByDescending(r => r.Value).ThenBy(r => r.Key, StringComparer.Ordinal)
                .Select(r => $"{r.Key} × {r.Value}");
            return $"Not sent ({notSent.Count} layer element{(notSent.Count == 1 ? "" : "s")}): "
                 + string.Join(", ", parts);
        }
    }
}
