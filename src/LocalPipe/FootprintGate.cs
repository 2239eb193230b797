namespace Dralelor.RevitPlugin.LocalPipe;

using Dralelor.RevitPlugin.Models;

/// <summary>One row of the edit-loop's audit, as the actor's MCP process measured it.
/// HostFingerprintChanged reports the HOST's finished
/// measurement: a CONVERT row whose host fingerprint changed reclassifies to MODIFY
/// for judging.</summary>
internal sealed record FootprintRowInput(int Index, string Action, long? ElementId,
    RowProvenance Provenance, bool HostFingerprintChanged)
{
}

/// <summary>The gate's settled judgement of one band: every judged row plus
/// the count of distinct elements the user's rows modify.</summary>
internal sealed record FootprintJudgement(
    IReadOnlyList<FootprintRow> Rows,
    int UserModifies)
{
    /// <summary>The number of rows judged outside the footprint.</summary>
    public int OutsideCount => Rows.Count(r => r.Verdict == "outside");

    /// <summary>The rows the audit sees: null when nothing was judged.</summary>
    public List<FootprintRow>? RowsForAudit => Rows.Count == 0 ? null : Rows.ToList();
}

/// <summary>The Footprint Gate: a PURE function from a batch's declared rows
/// plus the live targets read far-side to a verdict per row. No session mutation, no
/// Revit API.</summary>
internal static class FootprintGate
{
    /// <summary>
    /// The order of checks matters. An unlisted verb comes first, then a missing id or unreadable
    /// provenance, then agent rows, then undeclared targets, then role strictness.
    /// </summary>
    internal static FootprintJudgement Judge(
        PlanFootprint footprint, IReadOnlyList<FootprintRowInput> inputs)
    {
        var targets = new Dictionary<long, FootprintTarget>();
        foreach (var target in footprint.Targets)
        {
            // For a duplicated target id the first entry wins, and the roles of later duplicates
            // are ignored.
            targets.TryAdd(target.Id, target);
        }

        var rows = new List<FootprintRow>();
        // A set of ids, so several rows modifying one element count once. Agent rows are never
        // added.
        var modified = new HashSet<long>();
        foreach (var input in inputs)
        {
            var signature = FootprintSignatures.For(input.Action);
            // Only listed verbs that change nothing are skipped. They never appear in Rows or in
            // any count. An unlisted verb still goes on to be judged.
            if (signature != null && !ChangesExisting(signature))
            {
                // A listed verb that changes nothing existing is not judged.
                continue;
            }

            FootprintTarget? declared = null;
            if (input.ElementId is long id && targets.TryGetValue(id, out var found))
            {
                declared = found;
            }

            var row = new FootprintRow
            {
                Index = input.Index,
                Action = input.Action,
                ElementId = input.ElementId,
                Provenance = input.Provenance == RowProvenance.Agent ? "AGENT" : "USER",
                Role = declared?.Role,
            };

            if (signature == null)
            {
                // An unlisted verb is never trusted.
                Settle(row, "outside", "unlisted_verb");
            }
            else if (input.ElementId == null || input.Provenance == RowProvenance.Unreadable)
            {
                Settle(row, "outside", "provenance_unreadable");
            }
            else if (input.Provenance == RowProvenance.Agent)
            {
                Settle(row, "inside", "agent");
            }
            else if (declared == null)
            {
                Settle(row, "outside", "undeclared");
            }
            else
            {
                // A reclassified CONVERT is judged inside without the strictness comparison and
                // counts toward UserModifies.
                bool reclassified = signature.Named == "CONVERT" && input.HostFingerprintChanged;
                string effective = reclassified ? "MODIFY" : EffectiveRole(signature);
                if (reclassified)
                {
                    Settle(row, "inside", "convert_reclassified");
                    modified.Add(input.ElementId.Value);
                }
                else if (Strictness(declared.Role) < Strictness(effective))
                {
                    Settle(row, "outside", "role_mismatch");
                }
                else
                {
                    Settle(row, "inside", "declared");
                    if (effective == "MODIFY")
                    {
                        modified.Add(input.ElementId.Value);
                    }
                }
            }

            rows.Add(row);
        }

        return new FootprintJudgement(rows, modified.Count);
    }

    /// <summary>Whether a signature changes existing elements: a changing named effect,
    /// or any deletion.</summary>
    internal static bool ChangesExisting(FootprintEffectSignature signature) =>
        signature.Named is "CONVERT" or "MODIFY" or "MODIFY_IF_USER" or "DELETE"
        || signature.Deletes != "none";

    /// <summary>
    /// MODIFY_IF_USER, and a signature that changes things only through Deletes, both judge as
    /// MODIFY.
    /// </summary>
    private static string EffectiveRole(FootprintEffectSignature signature) =>
        signature.Named switch
        {
            "CONVERT" => "CONVERT",
            "DELETE" => "DELETE",
            _ => "MODIFY",
        };

    /// <summary>CONVERT &lt; MODIFY &lt; DELETE.</summary>
    private static int Strictness(string role) =>
        role switch
        {
            "CONVERT" => 1,
            "MODIFY" => 2,
            "DELETE" => 3,
            _ => 0,
        };

    private static void Settle(FootprintRow row, string verdict, string why)
    {
        row.Verdict = verdict;
        row.Why = why;
    }
}
