namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Pure wall-type name matching (Revit-API-free, unit-testable): the exact name among
/// Basic types, a name across all wall kinds (with ambiguity), and the document default.
/// A decline names at most <see cref="NearMissCap"/> near misses and keeps their total.
/// </summary>
public static class WallTypeResolution
{
    /// <summary>The most near misses a decline names (as <c>FamilyResolver.NearMissCap</c>).</summary>
    public const int NearMissCap = 5;

    /// <summary>A wall type's family ("Basic Wall", "Curtain Wall", …) and type name.</summary>
    public readonly record struct WallTypeName(string FamilyName, string Name)
    {
        /// <summary>"Family : Type", the form a request may also name.</summary>
        public string Qualified => $"{FamilyName} : {Name}";
    }

    /// <summary>
    /// Result of <see cref="Resolve"/>: the matched name (null = declined), the first
    /// near misses and how many there were in all.
    /// </summary>
    public readonly record struct StrictResult(string? Name, IReadOnlyList<string> NearMisses, int NearMissTotal);

    /// <summary>
    /// Result of <see cref="ResolveAnyKind"/>: the chosen type (null = declined), whether the
    /// name was ambiguous, the candidates named (qualified) and their total, and the rung that
    /// matched ("qualified", "exact" or "case").
    /// </summary>
    public readonly record struct AnyKindResult(
        WallTypeName? Chosen, bool Ambiguous, IReadOnlyList<string> Candidates, int CandidateTotal, string? Rung);

    /// <summary>
    /// Result of <see cref="ResolveDefault"/>: the default type (null = declined), and the
    /// loaded types named (qualified) with their total.
    /// </summary>
    public readonly record struct DefaultResult(
        WallTypeName? Chosen, IReadOnlyList<string> Candidates, int CandidateTotal);

    /// <summary>
    /// The name that equals <paramref name="requested"/> ordinally; unless
    /// <paramref name="exactOnly"/>, also the one name equal to it up to case and surrounding
    /// whitespace. Otherwise null, with the near misses.
    /// </summary>
    public static StrictResult Resolve(IReadOnlyList<string> names, string requested, bool exactOnly)
    {
        var none = Array.Empty<string>();
        if (names.Contains(requested, StringComparer.Ordinal))
            return new StrictResult(requested, none, 0);
        if (!exactOnly)
        {
            // Two names that differ only in case leave the request undecided.
            var loose = names.Where(n => SameUpToCase(n, requested)).Distinct(StringComparer.Ordinal).ToList();
            if (loose.Count == 1)
                return new StrictResult(loose[0], none, 0);
        }

        var near = names.Where(n => IsNearMiss(n, requested)).Distinct(StringComparer.Ordinal).ToList();
        return new StrictResult(null, near.Take(NearMissCap).ToList(), near.Count);
    }

    /// <summary>The why of a strict decline.</summary>
    public static string DeclineWhy(string requested, IReadOnlyList<string> nearMisses) =>
        nearMisses.Count > 0
            ? $"no wall type is named exactly '{requested}'; near misses: {string.Join(", ", nearMisses)}"
            : $"no wall type is named '{requested}' and none comes close";

    /// <summary>
    /// A name across all wall kinds, in rungs: the qualified "Family : Type" name, then the type
    /// name exactly, then either up to case and surrounding whitespace. A rung that matches
    /// types of more than one family declines as ambiguous, naming them.
    /// </summary>
    public static AnyKindResult ResolveAnyKind(IReadOnlyList<WallTypeName> names, string requested)
    {
        foreach (var n in names)
        {
            if (n.Qualified == requested)
                return new AnyKindResult(n, false, Array.Empty<string>(), 0, "qualified");
        }

        foreach (var (rung, match) in new (string, Func<WallTypeName, bool>)[]
                 {
                     ("exact", n => n.Name == requested),
                     ("case", n => SameUpToCase(n.Name, requested) || SameUpToCase(n.Qualified, requested)),
                 })
        {
            var hits = names.Where(match).Distinct().ToList();
            if (hits.Count == 1)
                return new AnyKindResult(hits[0], false, Array.Empty<string>(), 0, rung);
            if (hits.Count > 1)
            {
                var named = hits.Select(n => n.Qualified).ToList();
                return new AnyKindResult(null, true, named.Take(NearMissCap).ToList(), named.Count, rung);
            }
        }

        var near = names
            .Where(n => IsNearMiss(n.Name, requested) || IsNearMiss(n.Qualified, requested))
            .Select(n => n.Qualified)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        return new AnyKindResult(null, false, near.Take(NearMissCap).ToList(), near.Count, null);
    }

    /// <summary>The why of a decline across kinds: ambiguous, or no match.</summary>
    public static string DeclineWhyAnyKind(string requested, AnyKindResult result) =>
        result.Ambiguous
            ? $"'{requested}' names {result.CandidateTotal} wall types of different families " +
              $"({string.Join(", ", result.Candidates)}); send the 'Family : Type' name"
            : DeclineWhy(requested, result.Candidates);

    /// <summary>
    /// The document's default wall type when it is among the loaded ones; otherwise null,
    /// naming the loaded types.
    /// </summary>
    public static DefaultResult ResolveDefault(IReadOnlyList<WallTypeName> names, WallTypeName? preferred)
    {
        if (preferred is { } p && names.Contains(p))
            return new DefaultResult(p, Array.Empty<string>(), 0);
        var loaded = names.Select(n => n.Qualified).ToList();
        return new DefaultResult(null, loaded.Take(NearMissCap).ToList(), loaded.Count);
    }

    /// <summary>The why of a default decline.</summary>
    public static string DeclineWhyDefault(DefaultResult result) =>
        result.CandidateTotal == 0
            ? "no wallType was sent and the document has no wall types"
            : $"no wallType was sent and the document's default wall type is not a loaded wall type; " +
              $"send one of: {string.Join(", ", result.Candidates)}";

    /// <summary>Equal once both are trimmed, ignoring case.</summary>
    private static bool SameUpToCase(string name, string requested) =>
        string.Equals(name.Trim(), requested.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The name contains the trimmed request, ignoring case. A blank request is a near miss of
    /// nothing, so it never lists every type.
    /// </summary>
    private static bool IsNearMiss(string name, string requested)
    {
        var want = requested.Trim();
        return want.Length > 0 && name.Contains(want, StringComparison.OrdinalIgnoreCase);
    }
}
