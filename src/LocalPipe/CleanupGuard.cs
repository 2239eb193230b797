namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The two-phase contract behind the sweep's destructive half. A dry run lists; a live sweep deletes — and
/// only if what would be deleted is still what was listed, checked by count and by a digest over the ids.
/// </summary>
internal static class CleanupGuard
{
    /// <summary>A digest over the artifact set. Ids only, not names: Revit may reformat a view name on its own,
    /// and that is not what makes a listing stale.</summary>
    internal static string Digest(IEnumerable<long> ids)
    {
        // Sorted numerically and formatted with the invariant culture, so one set of ids gives one
        // digest whatever order it was enumerated in and whatever the thread culture. Duplicate
        // ids are kept and change the digest.
        var sorted = string.Join(",", ids.OrderBy(i => i).Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        // The result is always 64 lowercase hex characters, the exact form IsDigest accepts back
        // from the caller.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(sorted)))
            .ToLowerInvariant();
    }

    /// <summary>
    /// Validates a LIVE request's guard fields. A dry run needs none — it deletes nothing — so this runs only
    /// when the caller asked for a real sweep. The message is the agent's, so it names the fix: re-list.
    /// </summary>
    internal static string? ParseLive(System.Text.Json.Nodes.JsonNode node, out Expected expected)
    {
        expected = default;
        // A missing value, a non-number (including a quoted "5"), a fraction, a value outside int
        // range or a negative value all fail here. expected stays default on every failure.
        var totalNode = node["expectedTotal"];
        if (totalNode is null || totalNode.GetValueKind() != System.Text.Json.JsonValueKind.Number ||
            !totalNode.AsValue().TryGetValue(out int total) || total < 0)
        {
            return "cleanup_agent_artifacts: a live sweep (dryRun false) requires 'expectedTotal', an integer >= 0 " +
                   "(the 'total' of the dry run). Nothing was attempted.";
        }

        var digestNode = node["expectedDigest"];
        // Initialised because the condition can short-circuit before TryGetValue assigns it.
        string? dgst = null;
        if (digestNode is null || digestNode.GetValueKind() != System.Text.Json.JsonValueKind.String ||
            !digestNode.AsValue().TryGetValue(out dgst) || !IsDigest(dgst))
        {
            return "cleanup_agent_artifacts: a live sweep (dryRun false) requires 'expectedDigest', 64 lowercase hex " +
                   "characters (the 'listingDigest' of the dry run). Nothing was attempted.";
        }

        // dgst is non-null here because IsDigest passed, and IsDigest needs 64 characters.
        expected = new Expected(total, dgst);
        return null;
    }

    /// <summary>
    /// Lowercase only. An uppercase digest is refused rather than normalised, which matches
    /// Digest's ToLowerInvariant output.
    /// </summary>
    private static bool IsDigest(string s) =>
        s.Length == 64 && s.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Checks what the sweep is about to delete against the listing. Null when the listing still holds;
    /// otherwise the reason, which is why nothing was deleted.
    /// </summary>
    internal static Stale? Check(Expected expected, IReadOnlyCollection<long> actualIds)
    {
        // Computed before the counts are compared, so a refusal can report both mismatches.
        var digest = Digest(actualIds);
        var matches = string.Equals(digest, expected.Digest, StringComparison.Ordinal);

        // 0 and 0 is the one case a "do nothing" request may be replayed against: an empty listing deletes
        // nothing either way. Everything else must match exactly.
        if (expected.Total == 0 && actualIds.Count == 0)
        {
            // The digest is not consulted here: any well-formed expectedDigest passes when both
            // sides are empty.
            return null;
        }

        if (expected.Total == actualIds.Count && matches)
        {
            return null;
        }

        // Reaching here means the count, the digest or both differ. DigestMatches lets the message
        // say which one.
        return new Stale(expected.Total, actualIds.Count, matches);
    }

    /// <summary>The refusal sent back. It deleted nothing, so it carries no "partially deleted" shape, and it
    /// names the fix — a stale listing means re-list, not retry the same request.</summary>
    internal static Dictionary<string, object?> Payload(string requestId, Stale stale) => new()
    {
        ["type"] = "error_response",
        ["requestId"] = requestId,
        ["message"] = $"cleanup_agent_artifacts: the listing is stale (expected {stale.ExpectedTotal} artifact(s), " +
                      $"found {stale.ActualTotal}; digest {(stale.DigestMatches ? "matches" : "differs")}). " +
                      "Nothing was deleted. Run a fresh dry run, then the live request again with its total and digest.",
        ["code"] = "stale_listing",
        ["expectedTotal"] = stale.ExpectedTotal,
        ["actualTotal"] = stale.ActualTotal,
        ["digestMatches"] = stale.DigestMatches,
    };

    internal readonly record struct Expected(int Total, string Digest);
    internal readonly record struct Stale(int ExpectedTotal, int ActualTotal, bool DigestMatches);
}

/// <summary>The refusal carrier. It travels up through wrapping exceptions, and <see cref="Unwrap"/> finds it
/// again in the inner-exception chain so it can be turned back into a typed payload.</summary>
internal sealed class StaleListingRefusal : InvalidOperationException
{
    internal StaleListingRefusal(CleanupGuard.Stale stale) : base("cleanup_agent_artifacts: the listing is stale.")
    {
        Stale = stale;
    }

    internal CleanupGuard.Stale Stale { get; }

    internal static StaleListingRefusal? Unwrap(Exception ex)
    {
        // Walks InnerException only. For an AggregateException that is its first inner exception,
        // so a refusal held in a later inner exception is not found.
        for (var e = ex; e is not null; e = e.InnerException!)
        {
            if (e is StaleListingRefusal r)
            {
                return r;
            }
        }

        return null;
    }
}
