using System.Collections.Generic;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// A write that "succeeded" but changed nothing is a no-op: for example, a PARAMETER set to the
/// value it already has. These helpers tell such writes apart from real ones. They also decide
/// which undo step a request reports.
///
/// PURE. Revit types stay in the handlers. The tallies and decisions are plain values, so they
/// can be unit-tested directly.
/// </summary>
internal static class NoOpWrites {
    /// <summary>The no-op state's one face, shared by every reply so a client asserts on a literal.</summary>
    internal const string NoChange = "no_change";

    /// <summary>Audit key carrying whether the window committed.</summary>
    internal const string WindowCommittedKey = "windowCommitted";

    /// <summary>
    /// Sorts ids into three groups: those that really set, those that already held the value, and
    /// a count of sets that were not accepted.
    /// </summary>
    /// <remarks>
    /// Equality, not <i>close</i>. Any difference between the value before and after counts as a
    /// real write.
    /// </remarks>
    internal static (List<long> landed, List<long> alreadySet, int rejected) Tally(IEnumerable<ParamSet> sets) {
        // An id that occurs twice in the input is added twice. Empty input gives two empty lists
        // and zero.
        List<long> landed = new(), alreadySet = new();
        int rejected = 0;
        // Equals(object, object) compares boxed values by their own Equals, and two nulls are
        // equal. A boxed int 5 and a boxed long 5 are not equal, so a change of type counts as a
        // landed write.
        foreach ((long id, bool accepted, object before, object after) in sets) {
            // A rejected set is never compared, and its id appears in neither list.
            if (!accepted) { rejected++; continue; }
            (Equals(before, after) ? alreadySet : landed).Add(id);
        }
        return (landed, alreadySet, rejected);
    }

    /// <param name="Id">Element id.</param>
    /// <param name="Accepted">Whether the set was accepted. A rejected set is only counted.</param>
    /// <param name="Before">Value read before the write.</param>
    /// <param name="After">Value read back after the write.</param>
    internal readonly record struct ParamSet(long Id, bool Accepted, object Before, object After);

    /// <summary>
    /// Gives a batch's recorded name, or the no-change marker, depending on whether the window
    /// committed.
    /// </summary>
    internal static (string? undo, string? undoUnavailable) BatchUndo(string recordedName, bool windowCommitted)
        => windowCommitted
            ? (recordedName, null)   // a window that committed keeps the name its batch recorded
            : (null, NoChange);      // nothing committed: no step, and a voice that says so

    /// <summary>
    /// Decides whether to keep an id in the mutated set. TRUE means keep it.
    ///
    /// A committed window keeps every id. Otherwise an id is dropped only when it is known to have
    /// landed zero writes. When <paramref name="landed"/> is <c>null</c>, nothing is known about
    /// what committed, so the id is kept.
    /// </summary>
    internal static bool KeepGroup(int? landed, bool windowCommitted)
        => windowCommitted || landed != 0;

    /// <summary>
    /// Removes the window's committed flag from the command audit and returns it. This keeps the
    /// key off the reply. Returns null when the key is absent or does not hold a bool.
    /// </summary>
    internal static bool? TakeWindowCommitted(Dictionary<string, object?> audit)
        => audit.Remove(WindowCommittedKey, out object? value) && value is bool committed
            ? committed
            : null;

    /// <summary>
    /// Records the command's undo step in the audit. When the document is known not to have
    /// changed, no step is named and the no-change marker is set. Otherwise the step is named and
    /// any earlier no-change marker is removed.
    /// </summary>
    internal static void RecordUndo(Dictionary<string, object?> audit, string undoName, bool? documentChanged) {
        // Only a known false means no change. Null, meaning unknown, names the step as if the
        // document changed.
        if (documentChanged == false) {
            // The key is kept with a null value rather than removed, so the reply still carries
            // it.
            audit["undo"] = null;
            audit["undoUnavailable"] = NoChange;
        } else {
            audit["undo"] = undoName;
            // A later window that changed the document replaces an earlier window's "no_change".
            audit.Remove("undoUnavailable");
        }
    }
}
