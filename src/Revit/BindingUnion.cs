using System.Collections.Generic;
using System.Linq;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Rebinding is additive: a line gets the wanted categories bound onto whatever it already had, and nothing of
/// its own is taken away.
///
/// Added preserves the required order, which is what keeps a line written as "rooms, walls" in that order. A
/// binding that is already present is neither re-added nor reported.
/// </summary>
internal static class BindingUnion
{
    /// <summary>The bindings for a line, and which of them being required was not already bound to it.</summary>
    internal static (IReadOnlyList<long> bound, IReadOnlyList<long> added) Merge(
        IReadOnlyList<long> bound, IReadOnlyList<long> required)
    {
        // For example, bound [3,5,3] and required [5,7,7,2] give added [7,2] and bound [3,5,7,2].
        var added = Added(bound, required);
        // Distinct keeps each existing binding at its first position. New ones follow, in required
        // order.
        return ([.. bound.Distinct(), .. added], added);
    }

    /// <summary>The members of the required set which were not already bound, in the required order.</summary>
    internal static IReadOnlyList<long> Added(IReadOnlyList<long> bound, IReadOnlyList<long> required)
    {
        var present = bound.ToHashSet();
        // Add is false for anything already present or already taken, so a category repeated in
        // required is reported once.
        return required.Where(present.Add).ToList();
    }
}
