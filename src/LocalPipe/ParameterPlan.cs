using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

// Pure parameter plan logic: the ifExists choice, deterministic shared-parameter GUID derivation
// (RFC 4122 UUIDv5), the already-exists reply, and the mismatch judgment.
//
// When a parameter of that name already exists, a non-matching request is refused rather than
// silently replacing the existing one. Root-free and Document-free: every input is plain data,
// every output a plain value.
namespace Dralelor.RevitPlugin.LocalPipe;

internal static class ParameterPlan
{
    internal const string ParameterExists = "parameter_exists";
    internal const string IfExistsRefuse = "refuse";
    internal const string IfExistsReturn = "return";

    // The Dralelor namespace GUID for deriving shared-parameter GUIDs. Private to us (not an Autodesk
    // OID) but a canonical spec GUID so a definition round-trips; frozen once chosen.
    internal const string NamespaceGuid = "ed1e13d0-5aa8-4709-b2a4-0c245cfd1558";

    // "the existing thing is in Revit" is the kind's own word: "project" / "shared" / "global", so a
    // reply names exactly the kind that exists.
    internal const string KindProject = "project";
    internal const string KindShared = "shared";
    internal const string KindGlobal = "global";

    // The "mismatch" entries are a closed vocabulary tests and agents can both pin.
    internal const string MismatchSpec = "spec";
    internal const string MismatchGroup = "group";
    internal const string MismatchCategories = "categories";
    internal const string MismatchTypeParam = "typeParam";
    internal const string MismatchValue = "value";
    internal const string MismatchFormula = "formula";

    // Absent or "refuse" → false (the default is loud — a mismatch is parameter_exists), "return" →
    // true (handback proving the match). Anything else is invalid.
    internal static bool TryParseIfExists(string raw, out bool returnExisting)
    {
        returnExisting = false;
        // An empty string counts as absent.
        if (string.IsNullOrEmpty(raw)) return true; // absent → loud default
        switch (raw)
        {
            case IfExistsRefuse: return true;
            case IfExistsReturn: returnExisting = true; return true;
            default: return false;
        }
    }

    // A spec type id carries a trailing version stamp (...-2.0.0); compare structure, not releases.
    internal static string StripSpecVersion(string typeId) => TrailingVersion.Replace(typeId, "");

    // The GUID is a pure function of name + spec-type-family. Canonicalized (trimmed name, version
    // stripped) so rename-only catalog upgrades can never change it.
    internal static Guid DeriveGuid(string name, string specTypeId) =>
        UuidV5(NamespaceGuid, name.Trim() + "|" + StripSpecVersion(specTypeId));

    // RFC 4122 UUIDv5 over the namespace bytes followed by the UTF-8 of the name.
    internal static Guid UuidV5(string namespaceGuid, string name)
    {
        // The namespace goes in as its 16 bytes in written order, and a non-hex character makes
        // Convert.ToByte throw.
        var ns = HexBytes(namespaceGuid.Replace("-", ""));
        var nameBytes = Encoding.UTF8.GetBytes(name);
        var data = new byte[ns.Length + nameBytes.Length];
        Buffer.BlockCopy(ns, 0, data, 0, ns.Length);
        Buffer.BlockCopy(nameBytes, 0, data, ns.Length, nameBytes.Length);
        var digest = SHA1.HashData(data);
        var bytes = new byte[16];
        // Only the first 16 of SHA-1's 20 digest bytes are kept.
        Array.Copy(digest, bytes, 16);
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x50); // version 5
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80); // variant RFC 4122
        // Formatting the bytes as text and parsing them keeps RFC byte order. The Guid(byte[])
        // constructor would read the first three fields little-endian and yield a different value.
        var canon = string.Concat(
            bytes.Select(b => b.ToString("x2", CultureInfo.InvariantCulture))
                .Select((h, i) => i is 4 or 6 or 8 or 10 ? "-" + h : h));
        return Guid.Parse(canon);
    }

    private static byte[] HexBytes(string hex) =>
        Enumerable.Range(0, hex.Length / 2)
            .Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();

    // Tolerant numeric match (within double rounding).
    internal static bool NumbersMatch(double a, double b) =>
        Math.Abs(a - b) <= 1e-9 * Math.Max(1d, Math.Max(Math.Abs(a), Math.Abs(b)));

    /// <summary>
    /// Differently typed values never match, so an int against a long or a double is reported as a
    /// value mismatch. Doubles match within 1e-9 relative, floored at 1e-9 absolute; for example,
    /// 1e6 and 1e6+0.0005 match because the tolerance there is 1e-3.
    /// </summary>
    private static bool ValuesMatch(object? existing, object? wanted) => (existing, wanted) switch
    {
        (double a, double b) => NumbersMatch(a, b),
        (long a, long b) => a == b,
        (int a, int b) => a == b,
        (string a, string b) => string.Equals(a, b, StringComparison.Ordinal),
        _ => false,
    };

    // Does an existing definition match the requested one, in everything the spec pins?
    // Pure (no Revit object): the facts are typed as plain data.
    internal sealed record Facts(
        string SpecTypeId,
        string? Group = null,
        IReadOnlyCollection<string>? Categories = null,
        bool TypeParam = false,
        object? Value = null,
        string? Formula = null);

    /// <summary>
    /// Entries come in the fixed order of the checks below and are drawn only from the Mismatch
    /// constants.
    /// </summary>
    internal static List<string> Mismatch(Facts existing, Facts wanted, bool isGlobal)
    {
        var d = new List<string>();
        // Two releases of the same spec compare equal here.
        if (!string.Equals(StripSpecVersion(existing.SpecTypeId),
                StripSpecVersion(wanted.SpecTypeId), StringComparison.Ordinal))
            d.Add(MismatchSpec);
        // Global parameters are judged on value and formula only; the others are judged on group,
        // categories and type/instance only.
        if (!isGlobal)
        {
            if (!string.Equals(existing.Group, wanted.Group, StringComparison.Ordinal)) d.Add(MismatchGroup);
            // This is a set comparison, so order and duplicates don't count, and null equals an
            // empty list.
            if (!new HashSet<string>(existing.Categories ?? Array.Empty<string>(), StringComparer.Ordinal)
                    .SetEquals(wanted.Categories ?? Array.Empty<string>()))
                d.Add(MismatchCategories);
            if (existing.TypeParam != wanted.TypeParam) d.Add(MismatchTypeParam);
        }
        else
        {
            // A null wanted value or formula means it is not pinned and never mismatches. An
            // existing null against a pinned value or formula does mismatch.
            if (wanted.Value != null && !ValuesMatch(existing.Value, wanted.Value)) d.Add(MismatchValue);
            if (wanted.Formula != null
                && !string.Equals(existing.Formula?.Trim(), wanted.Formula.Trim(), StringComparison.Ordinal))
                d.Add(MismatchFormula);
        }
        // An empty list means the existing definition matches.
        return d;
    }

    // The loud refusal: a same-named parameter already exists ("a non-matching request is refused,
    // never replaced").
    internal static Dictionary<string, object?> ExistsPayload(string requestId, string name,
        string existingKind, long existingId, string? guid, IReadOnlyList<string>? mismatch)
    {
        var payload = new Dictionary<string, object?>
        {
            ["type"] = "error_response",
            ["requestId"] = requestId,
            ["message"] = mismatch is { Count: > 0 }
                ? $"{existingKind} parameter '{name}' already exists and differs ({string.Join(", ", mismatch)}); "
                  + "nothing was changed."
                : existingKind + " parameter '" + name + "' already exists; nothing was changed.",
            ["code"] = ParameterExists,
            ["name"] = name,
            ["existingKind"] = existingKind,
            ["existingId"] = existingId,
        };
        // Only a shared parameter carries a GUID in the refusal.
        if (existingKind == KindShared && !string.IsNullOrEmpty(guid)) payload["guid"] = guid;
        if (mismatch is { Count: > 0 }) payload["mismatch"] = mismatch;
        return payload;
    }

    // The ifExists:"return" handback. parameterId is the existing id. `label` keeps the medium
    // wording out of the shared logic.
    internal static Dictionary<string, object?> ReturnedReply(string label, string name, long existingId,
        string? guid) =>
        new Dictionary<string, object?>
        {
            ["confirmed"] = false,
            ["changed"] = 0,
            ["alreadyExisted"] = true,
            ["parameterId"] = existingId,
            ["summary"] = label + " '" + name + "' already exists with this definition; nothing was changed.",
        }.WithGuid(guid);

    /// <summary>
    /// A null or empty guid leaves the key out instead of writing null.
    /// </summary>
    private static Dictionary<string, object?> WithGuid(this Dictionary<string, object?> d, string? guid)
    {
        if (!string.IsNullOrEmpty(guid)) d["guid"] = guid;
        return d;
    }

    /// <summary>
    /// Only a dotted triple at the very end is stripped, so "x-2.0.0" becomes "x" while "x-2.0"
    /// stays as is.
    /// </summary>
    private static readonly Regex TrailingVersion = new(@"-\d+\.\d+\.\d+$", RegexOptions.Compiled);
}
