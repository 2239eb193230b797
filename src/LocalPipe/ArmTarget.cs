using System.Collections.Generic;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>The ARM target of one arming attempt — a pipe client, a relay caller or a waiting
/// place-holder, with its label and two flags.</summary>
internal sealed record ArmTarget(long ConnId, string? GrantIdentity, string Label, bool IsUnboundGrant, bool RelayOnlyWait = false)
{
    /// <summary>Picker-id prefix of a pending relay caller's row — the caller's pairingId behind
    /// it; the bare <c>wait</c> id names the place-holder target.</summary>
    internal const string RelayIdPrefix = "relay:", WaitRowId = "wait";

    /// <summary>Which operator path the ARM fans into: the EMPTY state → the machine-scope
    /// dialog; a populated table → the picker.</summary>
    internal enum ArmPath { EmptyMachineDialog, Picker }

    /// <summary>Pure fan-in classification (live pipe clients + relay callers).</summary>
    internal static ArmPath PathFor(int clientCount, int relayCallerCount) =>
        clientCount != 0 || relayCallerCount != 0 ? ArmPath.Picker : ArmPath.EmptyMachineDialog;

    /// <summary>A pipe client target — identity carried by the conn id.</summary>
    internal static ArmTarget ForPipeClient(PipeConnectionInfo c) => new(c.ConnId, null, c.Label, false);

    /// <summary>A relay caller target — the picker row handle is its pairingId behind the
    /// <see cref="RelayIdPrefix"/>.</summary>
    internal static ArmTarget ForRelayCaller(RelayCallersSeen.Caller c) => new(0, RelayIdPrefix + c.PairingId, c.Display, false);

    /// <summary>The place-holder relay-only row target.</summary>
    internal static ArmTarget WaitingForPairedClient(string label) => new(0, null, label, true);

    /// <summary>The <c>wait</c> row target — an unbound grant with the <c>RelayOnlyWait</c> flag set.</summary>
    internal static ArmTarget WaitingForNextAgent(string label) => new(0, null, label, true, RelayOnlyWait: true);

    /// <summary>The id a picker's <c>armTarget.id</c> should carry for this target.</summary>
    internal string PickerId => GrantIdentity ?? (IsUnboundGrant ? WaitRowId : ConnId.ToString());

    /// <summary>Resolves the chosen picker id back to its CURRENT target: <c>wait</c> gives the
    /// waiting target; a <c>relay:&lt;pairingId&gt;</c> id looks up <paramref name="seen"/>; any
    /// other id must parse as a conn id of <paramref name="live"/>. The prefix and the parse decide
    /// the lane, never a cross-lane lookup. Null = no live match in its lane.</summary>
    internal static ArmTarget? Resolve(string? pickerId,
        IReadOnlyList<PipeConnectionInfo> live, IReadOnlyList<RelayCallersSeen.Caller> seen)
    {
        // Null, empty or whitespace ids match nothing.
        if (string.IsNullOrWhiteSpace(pickerId))
        {
            return null;
        }

        // Checked before the prefix and the numeric parse. The wait target is built fresh and
        // never looked up in either list.
        if (pickerId == WaitRowId)
        {
            return WaitingForNextAgent("waiting for a paired client");
        }

        // Ordinal, so the prefix is case-sensitive: an id such as RELAY:x falls through to the
        // numeric parse and resolves to null.
        if (pickerId.StartsWith(RelayIdPrefix, StringComparison.Ordinal))
        {
            string pairingId = pickerId[RelayIdPrefix.Length..];
            // Only callers still present in seen resolve; a caller gone since the picker was shown
            // gives null.
            return seen.FirstOrDefault(c => c.PairingId == pairingId) is { } ok ? ForRelayCaller(ok) : null;
        }

        // Relay targets carry conn id 0, so their picker id is the prefixed pairing id rather than
        // a number.
        if (!long.TryParse(pickerId, out long connId))
        {
            return null; // not a relay:<pairingId> handle, not wait, not a conn id
        }

        // A conn id that is no longer live gives null rather than a stale target.
        return live.FirstOrDefault(c => c.ConnId == connId) is { } ok2 ? ForPipeClient(ok2) : null;
    }
}
