namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// The single place where an applied batch is turned into the line Revit lists.
/// </summary>
/// <remarks>
/// <para>
/// <c>TransactionService.Execute</c> is the only wrapper around a model mutation
/// besides the undo seal's own void transactions, so this is the only call site
/// for the name. The dispatch they call into is deliberately synchronous until it
/// reports - see the note inside the service - so the batch is never mutated
/// concurrently.
/// </para>
/// <para>
/// The prefix is load-bearing, not cosmetic. The plugin pushes plenty of
/// transactions that are not the user's, the undo seal's own void one included,
/// and the dialog has to show these first: it is the only reliable way to find
/// out what the agent did, and it decides whether you reach for Ctrl+Z.
/// </para>
/// </remarks>
internal static class UndoNames
{
    // Lower-case, as the agent emits them. The comparison is ordinal
    // case-insensitive so a producer that changes the shape of a code cannot
    // quietly send an all-framing batch down to the wall path.
    private static readonly HashSet<string> FramingActions = new(StringComparer.OrdinalIgnoreCase)
    {
        "place_framing",
        "place_framing_in_host",
    };

    /// <summary>
    /// Uses the same case-insensitive comparer as the framing set, so "CREATE_FOOTING" still names
    /// a foundation batch.
    /// </summary>
    private static readonly HashSet<string> FoundationActions = new(StringComparer.OrdinalIgnoreCase)
    {
        // There is no per-action create_footing_plus_pile composite: Dralelor emits
        // this pair as two independent commands, each authorized and re-compiled
        // on its own. They are noted together because the batch is what reaches
        // this code, not each half.
        "create_footing",
        "create_pile",
    };

    private static readonly HashSet<string> WallActions = new(StringComparer.OrdinalIgnoreCase)
    {
        "create_wall",
    };

    /// <summary>
    /// Names a batch after its actions, because one batch is actually several
    /// transactions: the dispatch runs a separate Revit transaction per element
    /// and <see cref="TransactionService"/> wraps the lot, so Edit->Undo steps
    /// through them one at a time. Adding the count makes that visible before
    /// the first Ctrl+Z - a named batch that undoes in four steps is acceptable,
    /// a named one that silently takes four is not.
    /// </summary>
    internal static string Batch(IReadOnlyList<string> actions) => Batch(actions, actions.Count);

    /// <summary>
    /// As <see cref="Batch(IReadOnlyList{string})"/>, but for however many actions
    /// actually committed.
    /// </summary>
    /// <remarks>
    /// On a cancelled batch Edit->Undo removes only the commands that landed, so
    /// the name has to follow the same count - naming the whole batch would claim
    /// an undo step that no longer exists.
    /// </remarks>
    internal static string Batch(IReadOnlyList<string> actions, int count)
    {
        // Batch is single-kind in practice: the pipeline authorizes frame XOR
        // pour XOR wall before anything commits.
        //
        // EVERY action must be from the set, not most of them. A batch that
        // mixes kinds gets the generic name, so a host retype riding along with
        // framing is not hidden behind a narrower name in Edit > Undo - the undo
        // dialog is the one place that tells the user what Ctrl+Z reverses.
        //
        // A batch where nothing committed is never one kind either: it still has
        // to be named, and calling it a framing batch would be a lie.
        bool Entirely(HashSet<string> kind) =>
            count > 0 && actions.All(c => c != null && kind.Contains(c));

        // The kind is decided from every action in the list, committed or not; count only rules
        // out an empty commit and supplies the number. So ["place_framing", "create_wall"] with
        // count 1 still gets the generic name.
        if (Entirely(FramingActions)) return $"Dralelor: Frame Wall ({count})";
        if (Entirely(FoundationActions)) return $"Dralelor: Place Foundations ({count})";
        if (Entirely(WallActions)) return $"Dralelor: Create Wall ({count})";
        // The fallback also covers an empty list, a zero count and any null action. An empty batch
        // reads "Dralelor: Apply Plan (0)".
        return $"Dralelor: Apply Plan ({count})";
    }

    /// <summary>
    /// The name for a batch that was cancelled partway through.
    /// </summary>
    /// <param name="actions">What the batch contained.</param>
    /// <param name="landed">How many of its commands actually committed.</param>
    /// <param name="total">How many it contained when it was authorized.</param>
    internal static string BatchCancelled(IReadOnlyList<string> actions, int landed, int total)
    {
        // The prefix and the verb are reused verbatim from the uncancelled name, so
        // the two can never drift apart.
        var named = Batch(actions, landed);
        // Every name Batch returns ends in "(count)", so the last '(' is always found. The slice
        // keeps the prefix, the verb and the space before the bracket.
        var open = named.LastIndexOf('(');
        // Example: 2 of 5 framing actions landed gives "Dralelor: Frame Wall (2 of 5, cancelled)".
        // With 0 landed the base is the generic name, since Batch never names an empty commit as
        // one kind.
        return named[..open] + $"({landed} of {total}, cancelled)";
    }
}
