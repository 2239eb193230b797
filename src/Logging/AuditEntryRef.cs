using System.Text.Json;

namespace Dralelor.RevitPlugin.Logging;

/// <summary>
/// The short, bounded audit reference designation:
/// <c>&lt;seq&gt;:&lt;hash-prefix&gt;</c> with a 16-character hash prefix. A designation only
/// resolves against a matching entry in the audit lines.
/// </summary>
internal static class AuditEntryRef
{
    internal const int HashChars = 16;

    /// <summary>Formats the reference designation; null when the row has no usable id/hash (never fabricate).</summary>
    internal static string? Format(long? seq, string? hash)
    {
        // The prefix must be hex, and the hash must be at least 16 characters. Example: seq 42
        // with hash "AB12…" gives "42:ab12…", exactly 16 lowercase characters.
        if (seq is null or < 0 || hash is null || hash.Length < HashChars || !IsHex(hash.AsSpan(0, HashChars)))
            return null;
        return $"{seq}:{hash[..HashChars].ToLowerInvariant()}";
    }

    /// <summary>Boundary parser: <c>&lt;non-negative decimal seq&gt;:&lt;16 hex&gt;</c> only; anything else rejects.</summary>
    internal static bool TryParse(string? value, out long seq, out string hashPrefix)
    {
        seq = -1;
        hashPrefix = "";
        if (string.IsNullOrWhiteSpace(value)) return false;
        int colon = value.IndexOf(':');
        // Exactly one colon, not at position 0, so "", ":abc" and "1:2:abc" are all rejected.
        if (colon <= 0 || colon != value.LastIndexOf(':')) return false;
        var hash = value[(colon + 1)..];
        if (hash.Length != HashChars || !IsHex(hash)) return false;
        // NumberStyles.None rejects a sign, whitespace and separators, so "-1" and " 7" fail and
        // the seq is always non-negative.
        if (!long.TryParse(value[..colon], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out seq))
            return false;
        // The prefix is lowercased to match how Format emits it. Find compares ignoring case
        // anyway.
        hashPrefix = hash.ToLowerInvariant();
        return true;
    }

    /// <summary>
    /// Resolves a parsed designation against audit lines (oldest-first). Returns the unique
    /// <c>seq + hash-prefix</c> match, else null — ambiguous (two rows) or missing both read as
    /// "not anchored" (fail-closed). Unparseable lines are skipped.
    /// </summary>
    internal static AgentWriteAudit.AuditEntry? Find(System.Collections.Generic.IEnumerable<string> auditLines, string reference)
    {
        if (!TryParse(reference, out var seq, out var hashPrefix)) return null;
        AgentWriteAudit.AuditEntry? match = null;
        // Scanning continues after the first match so a second row with the same seq and prefix
        // can be detected.
        foreach (var raw in auditLines)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            AgentWriteAudit.AuditEntry? entry;
            try { entry = JsonSerializer.Deserialize<AgentWriteAudit.AuditEntry>(raw); }
            catch (JsonException) { continue; }
            if (entry is null || entry.Seq != seq) continue;
            // Only the prefix is compared. Two rows agreeing on seq and the first 16 hex
            // characters are treated as ambiguous, not as a match.
            if (!entry.Hash.StartsWith(hashPrefix, StringComparison.OrdinalIgnoreCase)) continue;
            if (match is not null) return null; // ambiguous
            match = entry;
        }
        return match;
    }

    private static bool IsHex(ReadOnlySpan<char> s)
    {
        foreach (var c in s)
            if (!char.IsAsciiHexDigit(c)) return false;
        return true;
    }
}
