namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Why a mutating write did not match the Autonomous grant: the classification,
/// a stable code for the wire, and the note shown to the caller.
/// </summary>
internal static class GrantMiss
{
    /// <summary>
    /// Classify a write from <paramref name="connId"/> (zero or less for a relayed
    /// caller) presenting the pairing <paramref name="claimant"/> against the grant in
    /// <paramref name="state"/>. A pipe connection's write applies when the grant is
    /// armed as <paramref name="unboundGrant"/>.
    /// </summary>
    internal static Reason Classify(long connId, string? claimant, in State state, long unboundGrant)
    {
        // A connection id of zero or less marks a relayed caller. Relayed callers never match
        // unboundGrant or ArmedConnId, only the grant identity.
        if (connId <= 0)
        {
            // Relayed: only the pairing identity can match.
            if (claimant == null)
            {
                return Reason.CallerUnidentified;
            }

            // A grant with no identity can only be claimed over the pipe, so a relayed write
            // cannot take it.
            if (state.GrantIdentity == null)
            {
                return Reason.UnclaimableByCaller;
            }

            // Identities are compared by ordinal string equality.
            return claimant == state.GrantIdentity ? Reason.None : Reason.HeldByOther;
        }

        // This check must come first. A grant armed as unboundGrant applies to any pipe
        // connection, whatever identity it presents or lacks.
        if (state.ArmedConnId == unboundGrant)
        {
            return Reason.None;
        }

        // Once the grant names an identity, the pipe write must present that pairing; the
        // connection id no longer counts.
        if (state.GrantIdentity != null)
        {
            if (claimant == null)
            {
                return Reason.CallerUnidentified;
            }

            return claimant == state.GrantIdentity ? Reason.None : Reason.HeldByOther;
        }

        // The grant is bound to this exact connection, with no identity named.
        if (state.ArmedConnId > 0 && connId == state.ArmedConnId)
        {
            return Reason.None;
        }

        // Nothing matched. A grant waiting for a relayed agent reports that; otherwise it is still
        // open to a pipe write.
        return state.RelayOnlyWait ? Reason.AwaitingRelayAgent : Reason.Unclaimed;
    }

    /// <summary>The wire code for a reason; null where the grant applied.</summary>
    internal static string? Code(Reason reason)
    {
        // None, and any value not listed, has no code.
        return reason switch
        {
            Reason.CallerUnidentified => "caller_unidentified",
            Reason.HeldByOther => "held_by_other",
            Reason.Unclaimed => "unclaimed",
            Reason.UnclaimableByCaller => "unclaimable_by_caller",
            Reason.AwaitingRelayAgent => "awaiting_relay_agent",
            _ => null,
        };
    }

    /// <summary>
    /// The note telling the caller what happened and what to do; null where the grant applied.
    /// </summary>
    internal static string? Note(Reason reason, bool relayed = false, string? granteeLabel = null)
    {
        switch (reason)
        {
            case Reason.CallerUnidentified:
                // The relayed flag changes only this note. A blank granteeLabel falls back to a
                // generic description.
                if (relayed)
                {
                    return "Autonomous is armed for "
                        + (string.IsNullOrWhiteSpace(granteeLabel) ? "a paired client" : granteeLabel)
                        + ". This request presented no pairing (relayed reads never do), so it cannot say whether your writes will match. A write that presents the pairing the grant was armed for applies without the in-Revit confirm modal; a write from any other client still shows it.";
                }

                return "Autonomous is armed, but this client presented no identity, so it cannot be matched against the grant. Your writes still show the in-Revit confirm modal. Pair this client, then write again.";

            case Reason.HeldByOther:
                return "Autonomous is armed for a different MCP client on this machine. Your writes still show the in-Revit confirm modal. To arm this client, close the other one and re-select Autonomous on the Axolotl BIM ribbon.";

            case Reason.Unclaimed:
                return "Autonomous is armed and no client has claimed it yet. Your next write claims it — connecting never does, only writing does. This write still shows the confirm modal.";

            case Reason.AwaitingRelayAgent:
                return "Autonomous is armed to wait for the next relayed agent: the first one to reach this Revit takes it. A client connected over the pipe cannot claim it by writing, so your writes show the in-Revit confirm modal. To arm this client instead, choose it on the Axolotl BIM ribbon.";

            case Reason.UnclaimableByCaller:
                return "Autonomous is armed and unclaimed, but a relayed caller cannot claim it by writing: only a local client connected over the Axolotl BIM pipe can. Arm it for this caller from the Axolotl BIM ribbon, which lists relay callers by their pairing (FER-109); until then your writes show the in-Revit confirm modal.";

            default:
                return null;
        }
    }

    /// <summary>
    /// The grant as armed: the connection it is bound to, the pairing identity it
    /// names, and whether it waits for the next relayed agent.
    /// </summary>
    internal readonly record struct State(long ArmedConnId, string? GrantIdentity, bool RelayOnlyWait = false);

    /// <summary>
    /// Reasons reach the wire only through Code, as the snake_case strings there. None never
    /// produces a code or a note.
    /// </summary>
    internal enum Reason
    {
        /// <summary>The grant applied to this write.</summary>
        None,

        /// <summary>The caller presented no identity to match against the grant.</summary>
        CallerUnidentified,

        /// <summary>Another MCP client holds the grant.</summary>
        HeldByOther,

        /// <summary>Autonomous is armed but no client has claimed it yet.</summary>
        Unclaimed,

        /// <summary>
        /// Autonomous is armed and unclaimed, and this write is relayed: a relayed caller
        /// cannot claim the grant by writing.
        /// </summary>
        UnclaimableByCaller,

        /// <summary>
        /// The grant was armed to wait for the next relayed agent and has not been claimed.
        /// </summary>
        AwaitingRelayAgent,
    }
}
