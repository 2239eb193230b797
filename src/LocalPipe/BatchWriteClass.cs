namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The trust class of a batch's execution ticket
/// (<see cref="WriteKind.Destructive"/> vs <see cref="WriteKind.Benign"/>).
///
/// Classified by the element ops actually executed: a batch whose executed steps are all
/// creates is Benign; any other op makes it Destructive.
/// </summary>
internal static class BatchWriteClass
{
    /// <summary>
    /// Every create tool name. An op in this set earns a Benign ticket.
    /// </summary>
    internal static readonly IReadOnlySet<string> Creates = new HashSet<string>(StringComparer.Ordinal)
    {
        "create_wall", "place_door", "place_window", "place_framing_in_host",
        "place_framing", "place_insulation_batt", "place_wall_layer", "place_wall_layer_outline", "create_wall_parts",
        "place_column", "create_footing", "create_pile", "create_framing",
        "create_room", "create_floor", "create_ceiling",
        "place_air_terminal", "place_lighting_fixture", "place_sprinkler",
    };

    /// <summary>
    /// Element ops NOT in <see cref="Creates"/> — every one either edits or deletes an
    /// existing element.
    /// </summary>
    internal static readonly IReadOnlySet<string> ChangesExisting = new HashSet<string>(StringComparer.Ordinal)
    {
        "update_wall", "update_door", "update_window", "update_column",
        "delete_element", "divide_wall_layer", "offset_part_face",
    };

    /// <summary>
    /// The ticket class for ONE element op: Benign iff it is a known create, Destructive for
    /// every other op, including unknown and null names.
    /// </summary>
    internal static WriteKind Element(string action) =>
        action is not null && Creates.Contains(action.ToLowerInvariant())
            ? WriteKind.Benign
            : WriteKind.Destructive;

    /// <summary>
    /// The batch's ticket class from the element ops that will execute: the highest class of
    /// its ops. An empty element list is Benign.
    /// </summary>
    internal static WriteKind Of(IEnumerable<string> actions) =>
        actions.Select(Element).DefaultIfEmpty(WriteKind.Benign).Max();
}
