using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Per-command failure marker: thrown by a writer where the failure code is
/// GENUINELY known and caught by the batch's per-command boundary.
/// </summary>
internal class BatchElementException : Exception
{
    /// <summary>
    /// Only the detail overload sets Detail; the family fields are set through init.
    /// </summary>
    internal BatchElementException(string code, string message) : base(message)
    {
        Code = code;
    }

    internal BatchElementException(string code, string message, Exception inner)
        : base(message, inner)
    {
        Code = code;
    }

    internal BatchElementException(
        string code, string message, IReadOnlyDictionary<string, object> detail)
        : base(message)
    {
        Code = code;
        Detail = detail;
    }

    internal string Code { get; }

    /// <summary>
    /// Extra <see cref="FailureDetail"/> diagnostics only the writer knows — e.g. a
    /// wall type mismatch records what the caller asked for vs the type actually found.
    /// </summary>
    internal IReadOnlyDictionary<string, object>? Detail { get; }

    /// <summary>
    /// The requested FamilySymbol name that was not loaded, populated ONLY when the
    /// thrower had a real symbol name in hand.
    /// </summary>
    internal string? FamilyRequested { get; init; }

    /// <summary>
    /// Whether the requested family is loaded.
    /// </summary>
    internal bool? FamilyRequestedIsLoaded { get; init; }

    /// <summary>
    /// Finds the marker in the exception chain, or null if there is none (the caller
    /// falls back to <see cref="RevitFailureClassifier.Classify"/>).
    /// </summary>
    internal static BatchElementException? Unwrap(Exception? ex)
    {
        // Follows the InnerException chain, and the outermost marker wins.
        while (ex != null)
        {
            if (ex is BatchElementException n) return n;

            // An AggregateException: search its inner exceptions recursively;
            // the first marker found wins.
            if (ex is AggregateException agg)
            {
                // Searches each inner exception depth-first, in order.
                // AggregateException.InnerException is the first of these, so ending the walk here
                // skips nothing.
                foreach (var inner in agg.InnerExceptions)
                {
                    var marker = Unwrap(inner);
                    if (marker != null) return marker;
                }

                return null;
            }

            ex = ex.InnerException;
        }

        return null;
    }
}
