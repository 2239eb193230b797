using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dralelor.RevitPlugin.Revit;

namespace Dralelor.RevitPlugin.Models
{
    /// <summary>
    /// The `engineeredHeaderType` payload of a place-framing command — see
    /// docs/placeframing-contract.md. A typed wire model (not a raw
    /// JsonElement) because, unlike the sizer `args`, the plugin *needs* these
    /// dimensions at execution time: DuplicateType inspection needs the hit
    /// type's own fields, and a first-hit create needs the values again to name
    /// and parameterise the type.
    ///
    /// All three numeric dims are nullable on the wire so a missing key reads as
    /// null rather than a silent 0 — handler validation turns null into a
    /// structured error rather than propagating a garbage header type.
    /// </summary>
    public sealed class EngineeredHeaderWire
    {
        [JsonPropertyName("product")] public string? Product { get; set; }
        [JsonPropertyName("plies")] public int? Plies { get; set; }
        [JsonPropertyName("plyWidthIn")] public double? PlyWidthIn { get; set; }
        [JsonPropertyName("depthIn")] public double? DepthIn { get; set; }

        /// <summary>
        /// Returns null when any of the four keys is missing. MissingKeys() then names the absent
        /// keys for the error.
        /// </summary>
        internal EngineeredHeaderSpec? ToSpec()
        {
            // The properties are copied into locals so the null checks narrow the same values
            // whose .Value is read below.
            var product = Product;
            var plies = Plies;
            var width = PlyWidthIn;
            var depth = DepthIn;
            // Any null trips here; the caller's MissingKeys() names them.
            if (product is null || plies is null || width is null || depth is null)
                return null;
            return new EngineeredHeaderSpec(product, plies.Value, width.Value, depth.Value);
        }

        /// <summary>Wire keys that were absent — one line of the structured
        /// error, so the agent learns exactly which dimension is wrong.</summary>
        internal IReadOnlyList<string> MissingKeys()
        {
            // Keys are listed in wire order. The list is empty exactly when ToSpec() returns a
            // spec.
            var keys = new List<string>();
            if (Product is null) keys.Add("product");
            if (Plies is null) keys.Add("plies");
            if (PlyWidthIn is null) keys.Add("plyWidthIn");
            if (DepthIn is null) keys.Add("depthIn");
            return keys;
        }
    }

    /// <summary>
    /// BIn has no counterpart on EngineeredHeaderWire. It is filled in by whoever builds this
    /// result, not echoed from the request.
    /// </summary>
    public sealed record EngineeredHeaderTypeResult(
        [property: JsonPropertyName("typeName")] string TypeName,
        [property: JsonPropertyName("typeId")] long TypeId,
        [property: JsonPropertyName("created")] bool Created,
        [property: JsonPropertyName("product")] string Product,
        [property: JsonPropertyName("plies")] int Plies,
        [property: JsonPropertyName("plyWidthIn")] double PlyWidthIn,
        [property: JsonPropertyName("bIn")] double BIn,
        [property: JsonPropertyName("depthIn")] double DepthIn
    );

    public sealed record PlaceFramingResult(
        [property: JsonPropertyName("engineeredHeaderType")] EngineeredHeaderTypeResult EngineeredHeaderType
    )
    {
        /// <summary>
        /// A placement without an engineered header yields no result at all, rather than a result
        /// whose engineeredHeaderType is null.
        /// </summary>
        public static PlaceFramingResult? Of(EngineeredHeaderTypeResult? engineered)
            => engineered is null ? null : new PlaceFramingResult(engineered);
    }
}
