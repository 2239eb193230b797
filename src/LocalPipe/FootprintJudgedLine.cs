namespace Dralelor.RevitPlugin.LocalPipe;

using System.Globalization;
using System.Text;
using Dralelor.RevitPlugin.Models;

/// <summary>The footprint_judged log line's text. judged= serializes every
/// row with its INDEX SHIFTED BY chunkFrom back to the full-batch numbering, so the audit
/// maps a row to its evidence; rows= is the count of judged rows.</summary>
internal static class FootprintJudgedLine
{
    /// <summary>
    /// Each index is shifted by chunkFrom. For example, row 2 of a chunk starting at 40 logs as 42.
    /// </summary>
    internal static string Format(
        string? decider, FootprintJudgement judged, int createdIdCount, int chunkFrom)
    {
        var rows = new StringBuilder();
        foreach (var row in judged.Rows)
        {
            // Rows are joined by ';'. Fields are joined by ':' in the order
            // index:action:id:provenance:verdict:why.
            if (rows.Length > 0)
            {
                rows.Append(';');
            }

            // The full-batch index; a row with no id serializes an empty id.
            rows.Append((row.Index + chunkFrom).ToString(CultureInfo.InvariantCulture)).Append(':').Append(row.Action)
                .Append(':').Append(row.ElementId?.ToString(CultureInfo.InvariantCulture) ?? "")
                .Append(':').Append(row.Provenance).Append(':').Append(row.Verdict).Append(':')
                .Append(row.Why);
        }

        // An empty row list renders as "-" so the field is never blank. A null decider renders as
        // "none".
        return $"evt=footprint_judged decider={decider ?? "none"} chunkFrom={chunkFrom} created={createdIdCount} rows={judged.Rows.Count} "
            + $"outside={judged.OutsideCount} userModifies={judged.UserModifies} judged={(rows.Length == 0 ? "-" : rows.ToString())}";
    }

    internal static string Skipped(string? decider, string reason) =>
        $"evt=footprint_judged decider={decider ?? "none"} skipped reason={reason}";
}
