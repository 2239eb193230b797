namespace Dralelor.RevitPlugin.Support;

// Decides whether Revit runs against the document the connection was made for:
// the connection's expected key against the key of Revit's active document.
// Kept free of Revit types so the rule can be tested without Revit.
//
// Keys, not titles, decide: titles are neither unique nor stable.
//
// A null expected key means no binding was made; there is nothing to compare
// against, so the check lets the request proceed.
internal static class DocumentTargetPlan
{
    internal readonly record struct OpenDocument(string? Key, string? Title);

    // Why Check() found a mismatch:
    // ExpectedKey is what the connection was bound to; ActiveKey is the
    // document Revit has active right now (null when nothing is open);
    // ResolvedTitle is the title the caller found for the expected key;
    // ExpectedTitle is the title of the open document carrying the expected
    // key (null when no open document carries it). Carries the facts only -
    // the words are Message()'s concern.
    internal sealed record Mismatch(
        string ExpectedKey, string? ActiveKey,
        string? ResolvedTitle, string? ExpectedTitle);

    // null when Revit may proceed.
    internal static Mismatch? Check(
        string? expectedKey, string? activeKey,
        string? resolvedTitle, IReadOnlyList<OpenDocument> open)
    {
        if (expectedKey is null)
            return null;

        // A null active key means nothing is open, which is a mismatch once a key is expected.
        // Keys compare ordinally, so keys differing only in case are different documents.
        if (activeKey is not null
            && string.Equals(expectedKey, activeKey, StringComparison.Ordinal))
            return null;

        // Record a title only when the expected document is open by its key -
        // a bound key no open document carries has no title to offer.
        string? expectedTitle = null;
        // An empty or whitespace-only expected key skips the search, so Message falls back to
        // naming the key.
        if (!string.IsNullOrWhiteSpace(expectedKey))
            foreach (OpenDocument doc in open)
                if (doc.Key is not null
                    && string.Equals(doc.Key, expectedKey, StringComparison.Ordinal))
                {
                    // The first open document carrying the key supplies the title, which may
                    // itself be null.
                    expectedTitle = doc.Title;
                    break;
                }

        return new Mismatch(expectedKey, activeKey, resolvedTitle, expectedTitle);
    }

    // The user-facing line for a mismatch: names the expected document by its
    // title when one is known, else by its key.
    internal static string Message(Mismatch m)
    {
        // An empty title counts as unknown, so the message falls back to the key.
        string see = m.ExpectedTitle is { Length: > 0 } title
            ? $"'{title}'"
            : $"the document with key {m.ExpectedKey}";

        return "The active document is not the one this request was made "
            + $"for. Make {see} active, then retry.";
    }
}
