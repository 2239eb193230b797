/*
 * Turns a set_sheet_identity JSON body into a Request and builds the reply texts for it. Parse
 * names the sheet by exactly one of an id or a name, and carries a trimmed new name, a new number,
 * or both. The other members work on sheet rows the caller supplies: NumberHolder looks for
 * another sheet already holding the requested number, TakenRefusal turns such a holder into a
 * refusal, and Summary describes the accepted change. Malformed input surfaces only as
 * ArgumentException from Parse.
 */
using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Sheet identity (<c>set_sheet_identity</c>): parses requests to set a sheet's number and/or name, finds a sheet
/// already holding a number, and builds the summaries and refusals.
/// </summary>
internal static class SheetIdentityPlan
{
    public const string Verb = "set_sheet_identity";

    // Characters refused in a sheet name or number.
    public static readonly char[] ForbiddenChars = ['\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~'];

    public readonly record struct Request(long? SheetId, string? FromName, string? Name, string? Number);

    public readonly record struct SheetRow(long Id, string Name, string Number);

    /// Parse the body. Throws ArgumentException on a malformed request.
    public static Request Parse(JsonNode node)
    {
        long? sheetId = null;
        var raw = node["sheetId"];
        if (raw != null)
        {
            // Arrays, objects, and ids of zero or below are all refused here.
            if (raw is not JsonValue value || !value.TryGetValue<long>(out var id) || id <= 0)
            {
                throw new ArgumentException("set_sheet_identity: 'sheetId' must be a positive element id.");
            }

            sheetId = id;
        }

        // An empty fromName counts as absent, so it cannot satisfy the exactly-one rule below.
        var fromName = PipeDispatcher.FlexString(node["fromName"]);
        if (string.IsNullOrEmpty(fromName))
        {
            fromName = null;
        }

        // Throws when both are set (true == true) or neither is set (false == false).
        if (sheetId.HasValue == (fromName != null))
        {
            throw new ArgumentException("set_sheet_identity requires exactly one of 'sheetId' or 'fromName'.");
        }

        var name = Text(node, "name");
        var number = Text(node, "number");
        // Text returns null only for a missing field, since a blank field throws, so this fires
        // only when both fields are missing.
        if (name == null && number == null)
        {
            throw new ArgumentException("set_sheet_identity requires 'name', 'number', or both.");
        }

        return new Request(sheetId, fromName, name, number);
    }

    /// Another sheet (not <paramref name="selfId"/>) already holding <paramref name="number"/>, compared
    /// case-insensitively, if any.
    public static SheetRow? NumberHolder(IEnumerable<SheetRow> sheets, long selfId, string number)
        => sheets
            .Where(s => s.Id != selfId && string.Equals(s.Number, number, StringComparison.OrdinalIgnoreCase))
            .Select(s => (SheetRow?)s)
            .FirstOrDefault();

    public static string TakenSummary(string number, SheetRow holder)
        => $"Sheet number '{number}' is already held by sheet '{holder.Number} - {holder.Name}' ({holder.Id}); "
           + "nothing changed. Sheet numbers are unique: pick another, or renumber that sheet first.";

    /// <summary>
    /// The false confirmed flag and the changed count of zero tell the caller that nothing was
    /// written.
    /// </summary>
    public static Dictionary<string, object?> TakenRefusal(string number, SheetRow holder) => new()
    {
        ["confirmed"] = false,
        ["changed"] = 0,
        ["rejected"] = "sheet_number_taken",
        ["summary"] = TakenSummary(number, holder),
        ["sheetNumber"] = number,
        ["holderId"] = holder.Id,
        ["holderName"] = holder.Name,
    };

    public static string AmbiguousSummary(string fromName, IReadOnlyList<SheetRow> matches)
        => $"{matches.Count} sheets are named '{fromName}' ("
           + string.Join(", ", matches.Select(s => $"{s.Number} ({s.Id})"))
           + "); nothing changed. Pass 'sheetId' to name one.";

    /// <summary>
    /// Shows the sheet's current values before each arrow. The number comes before the name, e.g.
    /// "Set sheet A101 (7) identity: number 'A101' → 'A102'." Parse ensures at least one part is
    /// present.
    /// </summary>
    public static string Summary(SheetRow sheet, string? name, string? number)
    {
        var accepted = new List<string>();
        if (number != null)
        {
            accepted.Add($"number '{sheet.Number}' → '{number}'");
        }

        if (name != null)
        {
            accepted.Add($"name '{sheet.Name}' → '{name}'");
        }

        return $"Set sheet {sheet.Number} ({sheet.Id}) identity: {string.Join(", ", accepted)}.";
    }

    private static string? Text(JsonNode node, string field)
    {
        // An explicit JSON null also reads as null here, so it counts as absent rather than blank.
        if (node[field] == null)
        {
            return null;
        }

        // Trimming runs before both checks, so whitespace-only text throws and the returned value
        // has no surrounding spaces.
        var text = PipeDispatcher.FlexString(node[field])?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            throw new ArgumentException($"set_sheet_identity: '{field}' must not be blank.");
        }

        // Only the first forbidden character is reported, and the field name doubles as the word
        // in "sheet name" or "sheet number".
        var offending = text.IndexOfAny(ForbiddenChars);
        if (offending >= 0)
        {
            throw new ArgumentException(
                $"{Verb}: '{field}' holds '{text[offending]}', which Revit refuses in a sheet {field}.");
        }

        return text;
    }
}
