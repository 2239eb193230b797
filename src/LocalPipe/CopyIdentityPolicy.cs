using System;
using System.Collections.Generic;
using System.Linq;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The identity policy applied to copied elements: a table of identity
/// parameters and how each resolves on a copy. The caller snapshots each
/// copy's host reference, copies, and applies this plan's decisions.
/// </summary>
internal static class CopyIdentityPolicy
{
    /// <summary>The action table's resolution modes.</summary>
    internal enum Step
    {
        Clear,                 // identity field cleared on the copy
        Keep,                  // copied verbatim; not written by the plan
        RepointFromNewHost,    // host pointer: cleared when the host is itself copied, else kept
        OwnAuditEntry,         // audit entry: cleared on the copy
    }

    /// <summary>
    /// How each identity parameter resolves when an element is duplicated.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, Step> Table =
        new Dictionary<string, Step>(StringComparer.Ordinal)
        {
            ["DRALELOR - Sync ID"] = Step.Clear,
            ["DRALELOR - Plan Fingerprint"] = Step.Clear,
            ["DRALELOR - Type Mark"] = Step.Keep,
            ["DRALELOR - Origin"] = Step.Keep,
            ["DRALELOR - Host Sync ID"] = Step.RepointFromNewHost,
            ["DRALELOR - Audit Entry"] = Step.OwnAuditEntry,
            ["DRALELOR - Owner Ref"] = Step.Clear,
        };

    /// <summary>One copied element, identified by its id and its snapshotted
    /// host reference (null when it has none).</summary>
    internal sealed record Copy(long Id, long? HostId);

    /// <summary>
    /// Applies the table to the copies. Returns, per element id, the value
    /// each non-Keep identity key resolves to: null when cleared, or the
    /// host's current sync id from <paramref name="currentSyncIdOf"/> when
    /// the host pointer is kept. Keep keys are left out.
    /// </summary>
    internal static Dictionary<long, Dictionary<string, string?>> InTransaction(
        IReadOnlyList<Copy> copies, Func<long, string?> currentSyncIdOf)
    {
        // Lets a host that is itself being copied be recognised; a repeated copy id keeps the
        // entry of its last occurrence.
        var newIds = copies.Select(c => c.Id).ToHashSet();
        var effects = new Dictionary<long, Dictionary<string, string?>>();
        foreach (var copy in copies)
        {
            var applied = new Dictionary<string, string?>(StringComparer.Ordinal);
            // Keep has no case below, so Keep keys never enter the result.
            foreach (var (key, step) in Table)
            {
                switch (step)
                {
                    case Step.Clear:
                    case Step.OwnAuditEntry:
                        applied[key] = null;
                        break;
                    // With copies {10 hosted by 20, 20 unhosted, 30 hosted by 40}, copy 10's
                    // pointer is null because 20 is copied, 20's is null for having no host, and
                    // 30's is the current sync id of 40.
                    case Step.RepointFromNewHost:
                        applied[key] = copy.HostId is { } host
                            ? SyncIdAfter(host, newIds, currentSyncIdOf) : null;
                        break;
                }
            }
            effects[copy.Id] = applied;
        }
        return effects;
    }

    /// <summary>A host that is itself among the copies has its sync id cleared
    /// (unless the sync id is kept), so the pointer clears; any other host
    /// keeps its current sync id.</summary>
    private static string? SyncIdAfter(long host, HashSet<long> newIds,
        Func<long, string?> currentSyncIdOf) =>
        newIds.Contains(host) && Table["DRALELOR - Sync ID"] != Step.Keep
            ? null
            : currentSyncIdOf(host);
}
