namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// How an agent proves, for the *next* connection, that it is the same agent.
///
/// The pairing decision itself is the host's. This type holds the parts that are decisions in their own
/// right: how the artifact is stored, how it is compared, and the shape of the record kept about each agent —
/// so each can be tested without a Revit process, and so the security review has one place to read.
/// </summary>
internal static class ClientPairing
{
    /// <summary>
    /// The smallest artifact accepted as a pairing key, in characters. 32 chars of 62 symbols is ~190 bits,
    /// so two remembered agents cannot collide by coincidence.
    /// </summary>
    internal const int MinKeyChars = 32;

    /// <summary>The largest artifact accepted as a pairing key, in characters.</summary>
    internal const int MaxKeyChars = 512;

    /// <summary>
    /// The stored form of the artifact. The host never keeps the presented value, so anything stored is not
    /// itself a usable identity.
    /// </summary>
    internal static string? HashKey(string? presented)
    {
        // An unusable key yields null. TryMatch reports that as Unusable, and Pair reports it as
        // not rememberable.
        if (!IsUsableKey(presented))
        {
            return null;
        }

        // The result is 64 lowercase hex characters, the same form as every KeyHash built here, so
        // stored hashes compare by plain ordinal equality.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(presented!))).ToLowerInvariant();
    }

    /// <summary>
    /// Length counts UTF-16 chars. A key with leading or trailing whitespace is refused rather than
    /// trimmed, because the hash is taken over the exact string presented.
    /// </summary>
    internal static bool IsUsableKey(string? key) =>
        key is not null && key.Length >= MinKeyChars && key.Length <= MaxKeyChars && key.Trim().Length == key.Length;

    /// <summary>Decide whether a presented key belongs to a remembered agent.</summary>
    internal static MatchResult TryMatch(
        string? presentedKey,
        IReadOnlyCollection<PairedClient> paired,
        out PairedClient? matched)
    {
        matched = null;

        // Null is kept apart from a present-but-unusable key so that callers can report which of
        // the two happened.
        if (presentedKey is null)
        {
            return MatchResult.NotPresented;
        }

        var presentedHash = HashKey(presentedKey);
        if (presentedHash is null)
        {
            return MatchResult.Unusable;
        }

        // The first match wins. Upsert keeps at most one record per hash, so for lists built
        // through it the order does not matter.
        foreach (var candidate in paired)
        {
            if (FixedTimeEquals(candidate.KeyHash, presentedHash))
            {
                matched = candidate;
                return MatchResult.Paired;
            }
        }

        return MatchResult.NotPaired;
    }

    internal static MatchResult Match(string? presentedKey, IReadOnlyCollection<PairedClient> paired) =>
        TryMatch(presentedKey, paired, out _);

    /// <summary>
    /// Every char pair is XORed with no early exit, so for equal lengths the time does not depend
    /// on where the strings differ. Only the length check exits early.
    /// </summary>
    internal static bool FixedTimeEquals(string a, string b)
    {
        if (a.Length != b.Length)
        {
            return false;
        }

        var diff = 0;
        for (var i = 0; i < a.Length; i++)
        {
            diff |= a[i] ^ b[i];
        }

        return diff == 0;
    }

    /// <summary>
    /// Remember the agent that is currently attached, if it presented an artifact. Returns null when there is
    /// nothing worth storing — there's no artifact to key on — so callers can say *why* it is not remembered.
    /// </summary>
    internal static PairedClient? Pair(PipeConnectionInfo conn, string? presentedKey, DateTime nowUtc)
    {
        // This is the same gate as TryMatch, so a key that is too short, too long or padded with
        // whitespace is never stored.
        var keyHash = HashKey(presentedKey);
        if (keyHash is null)
        {
            System.Diagnostics.Trace.TraceWarning($"[Dralelor.Pairing] {conn.Label} presented no usable key — cannot be " +
                               "remembered. It can attach to a grant on this connection, but cannot be " +
                               "recognised again after it reconnects.");
            return null;
        }

        // A null ClientImage is stored as "", so PairedImage is never null.
        return new PairedClient(KeyHash: keyHash,
            Label: conn.Label,
            PairedAtUtc: nowUtc,
            PairedPid: conn.ClientPid,
            PairedImage: conn.ClientImage ?? "");
    }

    /// <summary>
    /// Insert or replace by artifact, never by display label: two agents named "Claude" must not collapse
    /// into one record, and one agent that reconnects keeps exactly one record.
    /// </summary>
    internal static List<PairedClient> Upsert(IReadOnlyCollection<PairedClient> existing, PairedClient add)
    {
        // Builds a new list and leaves existing unmodified. Every prior record with the same hash
        // is dropped, and the new one goes last.
        var result = new List<PairedClient>(existing.Count + 1);
        foreach (var candidate in existing)
        {
            if (!FixedTimeEquals(candidate.KeyHash, add.KeyHash))
            {
                result.Add(candidate);
            }
        }
        result.Add(add);

        return result;
    }

    internal static List<PairedClient> Revoke(IReadOnlyCollection<PairedClient> existing, string keyHash)
    {
        // An unknown hash is not an error; it returns a full copy.
        var result = new List<PairedClient>(existing.Count);
        foreach (var candidate in existing)
        {
            if (!FixedTimeEquals(candidate.KeyHash, keyHash))
            {
                result.Add(candidate);
            }
        }

        return result;
    }

    /// <summary>
    /// One remembered agent. The artifact is stored only as its hash; the display label is separate and cosmetic.
    /// A grant can be created from the record only while it carries a positive TTL and has not expired.
    /// </summary>
    internal sealed record PairedClient(
        string KeyHash,
        string Label,
        DateTime PairedAtUtc,
        uint PairedPid,
        string PairedImage,
        int? GrantTtlMinutes = null,
        DateTime? ExpiresAtUtc = null)
    {
        /// <summary>
        /// False when the TTL is null, zero or negative, or when there is no expiry. At exactly
        /// ExpiresAtUtc it is already false.
        /// </summary>
        internal bool CanCreateGrant(DateTime nowUtc) =>
            GrantTtlMinutes is > 0 && ExpiresAtUtc is { } expires && nowUtc < expires;
    }

    internal enum MatchResult
    {
        Paired,
        NotPresented,
        NotPaired,
        Unusable,
    }
}
