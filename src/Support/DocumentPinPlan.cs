using System;
using System.Collections.Generic;
using System.Linq;

namespace Dralelor.RevitPlugin.Support;

/// <summary>Pure document-target reconciliation. No Revit API.</summary>
/// <remarks>
/// A request carries up to three OPTIONAL pins — path, title, key. Exactly one open document matching every
/// supplied pin is Resolved; more than one is Ambiguous; none is NotOpen, whose unmatchedPins are the supplied
/// pins that no open document matches. For NotOpen a candidate is an open document matching AT LEAST one pin;
/// candidates are ordered keyed first, then by key and title. No clock, no receiving-document state.
/// </remarks>
internal static class DocumentPinPlan
{
    /// <summary>Names of the three pins.</summary>
    internal const string KeyPin = "targetDocKey";
    /// <summary>
    /// The pin names are also reported names and sort keys. Their ordinal order is key, path,
    /// title, which sets the order of UnmatchedPins and MatchedPins.
    /// </summary>
    internal const string PathPin = "targetDocPath";
    internal const string TitlePin = "targetDocTitle";

    /// <summary>True when a key pin is supplied.</summary>
    internal static bool KeyPinned(string key) => !string.IsNullOrEmpty(key);

    /// <summary>Empty pins become null.</summary>
    internal static Pin Normalize(string path, string title, string key) =>
        new(string.IsNullOrEmpty(path) ? null : path, string.IsNullOrEmpty(title) ? null : title, string.IsNullOrEmpty(key) ? null : key);

    /// <remarks><paramref name="pin"/> comes from <see cref="Normalize"/> — absent fields are null.</remarks>
    internal static Result Resolve(Pin pin, IReadOnlyList<OpenDocument> open)
    {
        var supplied = SuppliedPins(pin);
        // For each open document, this lists the supplied pins it matches, kept in supplied order.
        var matched = open.Select(d => supplied.Where(name => PinMatches(d, pin, name)).ToList()).ToList();
        // A document qualifies only by matching every supplied pin. With no pins supplied every
        // document qualifies, so one open document is Resolved, several are Ambiguous, and none is
        // NotOpen with empty lists.
        var matching = Enumerable.Range(0, open.Count).Where(i => matched[i].Count == supplied.Count).ToList();
        if (matching.Count == 1) return new Result(Outcome.Resolved, matching[0], [], []);
        // Ambiguous candidates leave MatchedPins empty, since each one matched all supplied pins.
        if (matching.Count > 1) return new Result(Outcome.Ambiguous, -1, [], Ordered(matching.Select(i => new Candidate(open[i].Title, open[i].Key, []))));
        // NotOpen: nothing resolved; unmatchedPins are the supplied pins no open document matches, in ordinal order.
        var unmatched = supplied.Where(name => !matched.Any(m => m.Contains(name))).OrderBy(n => n, StringComparer.Ordinal).ToList();
        // A document matching no pin is never offered. One with a null path never matches a path
        // pin, and one with a null key never matches a key pin.
        var candidates = Enumerable.Range(0, open.Count).Where(i => matched[i].Count > 0)
            .Select(i => new Candidate(open[i].Title, open[i].Key, matched[i].OrderBy(n => n, StringComparer.Ordinal).ToList()));
        return new Result(Outcome.NotOpen, -1, unmatched, Ordered(candidates));
    }

    /// <summary>Supplied pins in the order [key, path, title].</summary>
    private static List<string> SuppliedPins(Pin pin)
    {
        var supplied = new List<string>();
        if (pin.Key != null) supplied.Add(KeyPin);
        if (pin.Path != null) supplied.Add(PathPin);
        if (pin.Title != null) supplied.Add(TitlePin);
        return supplied;
    }

    /// <summary>A pin matches by its token's own axis: the path ignoring case, the key and title exactly.</summary>
    private static bool PinMatches(OpenDocument d, Pin pin, string name) => name switch
    {
        KeyPin => d.Key is not null && string.Equals(d.Key, pin.Key, StringComparison.Ordinal),
        PathPin => string.Equals(d.PathName, pin.Path, StringComparison.OrdinalIgnoreCase),
        _ => string.Equals(d.Title, pin.Title, StringComparison.Ordinal),
    };

    /// <summary>
    /// Keyed candidates come before unkeyed ones, with ties broken by title. For example, keys b,
    /// null, a are ordered as a, b, then the unkeyed one.
    /// </summary>
    private static List<Candidate> Ordered(IEnumerable<Candidate> candidates)
        => candidates.OrderBy(c => c.Key is null ? 1 : 0).ThenBy(c => c.Key, StringComparer.Ordinal).ThenBy(c => c.Title, StringComparer.Ordinal).ToList();

    internal enum Outcome { Resolved, NotOpen, Ambiguous }
    /// <summary>Normalized pins; absent pins are null.</summary>
    internal readonly record struct Pin(string? Path, string? Title, string? Key)
    {
        /// <summary>True when any pin is present.</summary>
        internal bool IsPinned => Path != null || Title != null || Key != null;
    }
    /// <summary><paramref name="PathName"/> null for a never-saved document; <paramref name="Key"/> null when the document has no key.</summary>
    internal readonly record struct OpenDocument(string? PathName, string Title, string? Key);
    /// <summary>An open document offered as a match; <paramref name="MatchedPins"/> = subset of the supplied pins it matches, in ordinal order.</summary>
    internal readonly record struct Candidate(string Title, string? Key, IReadOnlyList<string> MatchedPins);
    /// <summary><paramref name="UnmatchedPins"/> = the supplied pins no open document matches; empty unless <paramref name="Outcome"/> is <see cref="Outcome.NotOpen"/>.</summary>
    /// <remarks><paramref name="Index"/> is into the open list passed to <see cref="Resolve"/>; meaningful only when <paramref name="Outcome"/> is <see cref="Outcome.Resolved"/>.</remarks>
    internal sealed record Result(Outcome Outcome, int Index, IReadOnlyList<string> UnmatchedPins, IReadOnlyList<Candidate> Candidates);
}
