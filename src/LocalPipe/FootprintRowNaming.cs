namespace Dralelor.RevitPlugin.LocalPipe;

using Dralelor.RevitPlugin.Models;

/// <summary>The two small predicates the Footprint Gate reads on a row's own actor-supplied
/// arguments: "names nothing" - the declared-target set and the row-completed coda
/// both need it, so they share the one definition here rather than each restating the
/// component spelling.</summary>
internal static class FootprintRowNaming
{
    /// <summary>The index and action of each row that names nothing; empty when the batch
    /// carries no footprint.</summary>
    internal static IReadOnlyList<(int Index, string Action)> Unnamed(BatchCommand batch)
    {
        // With no footprint nothing is declared, so no row is reported as unnamed, even one that
        // names nothing.
        if (batch.Footprint == null)
        {
            return Array.Empty<(int, string)>();
        }

        var unnamed = new List<(int, string)>();
        for (int i = 0; i < batch.Elements.Count; i++)
        {
            if (NamesNothing(batch.Elements[i]))
            {
                // Index is the row's position in batch.Elements.
                unnamed.Add((i, batch.Elements[i].Action));
            }
        }

        return unnamed;
    }

    /// <summary>
    /// An update_ row is named by either a Revit id or a non-blank BIM id. Any action not listed
    /// here never counts as naming nothing.
    /// </summary>
    internal static bool NamesNothing(ElementCommand row) =>
        (row.Action ?? "") switch
        {
            var a when a.StartsWith("update_", StringComparison.Ordinal) =>
                row.RevitElementId == null && IsMissing(row.BimElementId),
            "delete_element" => row.RevitElementId == null,
            // divide_wall_layer needs both its owner and a layer; create_wall_parts needs
            // only its owner.
            "divide_wall_layer" => IsMissing(row.OwnerRef) || row.LayerIndex is null,
            "create_wall_parts" => IsMissing(row.OwnerRef),
            "place_door" or "place_window" =>
                row.HostWallIndex is null or < 0,
            _ => false,
        };

    /// <summary>
    /// Whitespace-only counts as missing, the same as null or empty.
    /// </summary>
    internal static bool IsMissing(string? value) => string.IsNullOrWhiteSpace(value);
}
