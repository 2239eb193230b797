using System.Globalization;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Shared-parameter planning for the family op <c>add_shared_param</c>: reads definitions from a shared-parameter
/// file and declines ops whose GUID is unknown, whose name differs from the file's, or whose name an existing
/// family parameter already holds.
/// </summary>
internal static class SharedParamPlan
{
    internal const string OpKind = "add_shared_param";
    internal const string KindFamily = "family";
    internal const string KindShared = "shared";

    // One record per file row: PARAM\t{GUID}\t{NAME}\t{DATATYPE}. Extra trailing columns are ignored.
    internal sealed record Definition(string Guid, string Name, string DataType);

    /// <summary>
    /// Null or empty text yields an empty list. Rows that are not PARAM, have fewer than four
    /// columns or carry an unparsable GUID are skipped. Duplicate GUIDs are all kept, and Find
    /// returns the first.
    /// </summary>
    internal static IReadOnlyList<Definition> ParseFile(string text)
    {
        var parsed = new List<Definition>();
        if (string.IsNullOrEmpty(text))
        {
            return parsed;
        }

        foreach (var raw in text.Split('\n'))
        {
            // Splitting on '\n' and then trimming '\r' lets both LF and CRLF files parse. Only
            // trailing '\r' characters are removed.
            var cols = raw.TrimEnd('\r').Split('\t');
            if (cols.Length >= 4 && string.Equals(cols[0], "PARAM", StringComparison.Ordinal)
                && Guid.TryParse(cols[1], out var guid))
            {
                // The GUID is stored in canonical "D" form so Find can match it by plain string
                // equality, whatever braces or letter case the file used.
                parsed.Add(new Definition(guid.ToString("D", CultureInfo.InvariantCulture), cols[2], cols[3]));
            }
        }

        return parsed;
    }

    /// Canonical lowercase-dashed form, or null when the text is not a GUID.
    internal static string? CanonicalGuid(string? text)
        => Guid.TryParse(text, out var guid) ? guid.ToString("D", CultureInfo.InvariantCulture) : null;

    internal static Definition? Find(IReadOnlyList<Definition> file, string? guid)
    {
        var canonical = CanonicalGuid(guid);
        return canonical == null ? null : file.FirstOrDefault(d => d.Guid == canonical);
    }

    // A shared op whose GUID the file does not hold, or whose name differs from the file's name for that GUID,
    // is declined before anything is written.
    internal static Dictionary<string, object?>? FileRefusal(
        string requestId, IReadOnlyList<FamilyEditPlan.FamilyOp> ops, IReadOnlyList<Definition> file)
    {
        // The scan stops at the first failing op, so later ops go unchecked and only one refusal
        // is returned.
        foreach (var op in ops.Where(o => o.Kind == OpKind))
        {
            // A missing GUID becomes "", which CanonicalGuid rejects, so the op is reported as
            // unknown.
            var guid = op.Guid ?? "";
            var definition = Find(file, guid);
            if (definition == null)
            {
                return FamilyDoorPlan.SharedParamUnknown(requestId, guid);
            }

            // The comparison is ordinal, so a difference only in letter case still counts as a
            // mismatch.
            if (!string.Equals(definition.Name, op.Name, StringComparison.Ordinal))
            {
                return FamilyDoorPlan.SharedParamNameMismatch(requestId, guid, op.Name ?? "", definition.Name);
            }
        }

        return null;
    }

    // An existing family parameter: its name, its kind (KindFamily or KindShared), its element id and, for shared
    // ones, its GUID.
    internal sealed record Existing(string Name, string Kind, long Id, string? Guid);

    // A shared op whose name an existing family parameter already holds is declined; the GUID is reported only
    // when the existing parameter is shared.
    internal static Dictionary<string, object?>? ClashRefusal(
        string requestId, IReadOnlyList<FamilyEditPlan.FamilyOp> ops, IReadOnlyList<Existing> existing)
    {
        foreach (var op in ops.Where(o => o.Kind == OpKind))
        {
            // Names match ordinally. Only the first clashing parameter is reported, and only for
            // the first op that clashes.
            var clash = existing.FirstOrDefault(e => string.Equals(e.Name, op.Name, StringComparison.Ordinal));
            if (clash != null)
            {
                return FamilyDoorPlan.FamilyParameterExists(
                    requestId, clash.Name, clash.Kind, clash.Id, clash.Kind == KindShared ? clash.Guid : null);
            }
        }

        return null;
    }

    /// True when the plan holds an add_shared_param op.
    internal static bool Carries(IReadOnlyList<FamilyEditPlan.FamilyOp> ops) => ops.Any(o => o.Kind == OpKind);

    internal static string Done(FamilyEditPlan.FamilyOp op)
        => $"Added the shared {(op.Instance ? "instance" : "type")} parameter '{op.Name}'"
            + (string.IsNullOrEmpty(op.Group) ? "" : $" (group {GroupLabel(op.Group)})")
            + ".";

    // The group token for display: only the first letter is upper-cased.
    private static string GroupLabel(string token)
        => token.Length == 0 ? token : char.ToUpperInvariant(token[0]) + token[1..];
}
