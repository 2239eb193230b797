using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Revit;

namespace Dralelor.RevitPlugin.WebSocket;

/// <summary>
/// Projects the framing identity guard's replacements onto a batch's created rows: a row placed
/// again in place of members the guard let the batch delete reads "replaced", not "created".
/// </summary>
internal static class ReplacedIdentityProjection
{
    /// <summary>
    /// A created framing row becomes "replaced" when the guard replaced framing members, and a
    /// created batt or wall-layer row when it replaced layer members. Every other row, and every
    /// row when nothing was replaced, is returned as it is.
    /// </summary>
    internal static CreatedElement ForRow(CreatedElement row, FramingIdentityGuard.Decision? identity)
    {
        if (identity?.Replaced is not { Count: > 0 } replaced || row.Outcome != ElementOutcome.Created)
            return row;
        // Layer ids are a subset of the replaced ids; the rest are framing members.
        var layers = identity.ReplacedLayer?.Count ?? 0;
        var replacedOfKind = row.Action switch
        {
            "place_framing" or "place_framing_in_host" => replaced.Count > layers,
            "place_insulation_batt" or "place_wall_layer" or "place_wall_layer_outline" => layers > 0,
            _ => false,
        };
        return replacedOfKind ? row with { Outcome = ElementOutcome.Replaced } : row;
    }
}
