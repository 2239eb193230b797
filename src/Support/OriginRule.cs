namespace Dralelor.RevitPlugin.Support;

// The origin a new element is stamped with is an ownership boundary: elements
// are filtered on it to tell ours from foreign ones.
//
// Origin == "<org>:<project>" while the connection is bound to a project;
// "<org>:" - an explicit empty project - on a projectless connection whose
// document is unpaired. Source names which input decided, for the log.
// Refused covers ForeignOrg and PairingUnreadable; RefusalMessage is the line
// that names it.
internal static class OriginRule
{
    internal readonly record struct Decision(string? Origin, OriginSource Source)
    {
        /// <summary>
        /// Both refused sources carry a null Origin. NoOrg also has a null Origin but is not
        /// refused.
        /// </summary>
        internal bool Refused => Source is OriginSource.ForeignOrg
            or OriginSource.PairingUnreadable;

        // The origin an element this batch writes will carry, as a comparand.
        // A null origin that is not refused compares as the connection's
        // project; a refused decision compares as ":", which no stamped
        // origin equals.
        internal string Comparand(string connectionProject) =>
            Origin ?? (Refused ? ":" : ":" + connectionProject);

        // The user's one line when the rule says no.
        internal string? RefusalMessage => Source switch
        {
            OriginSource.ForeignOrg => ForeignOrgMessage,
            OriginSource.PairingUnreadable => PairingUnreadableMessage,
            _ => null,
        };
    }

    internal enum OriginSource { NoOrg, Connection, Document, OrgOnly, ForeignOrg, PairingUnreadable }

    internal const string ForeignOrgMessage =
        "the target document is paired to a different Tidewater organization " +
        "than this connection, so it is not this connection's to write; " +
        "nothing was changed.";

    internal const string PairingUnreadableMessage =
        "the target document's Tidewater pairing could not be read, so which " +
        "organization and project it belongs to is unknown and nothing is " +
        "stamped into it; nothing was changed. plugin.log has the read error.";

    internal static Decision Resolve(
        string? organizationId,
        string? connectionProject,
        string? documentPairingOrg,
        string? documentPairingProject,
        bool agentOpened,
        bool pairingUnreadable = false)
    {
        // Without an organization nothing is stamped, and pairingUnreadable is not consulted.
        if (organizationId is not { Length: > 0 })
            return new Decision(null, OriginSource.NoOrg);

        // When the decision would turn on the document but its pairing could
        // not be read, fail closed rather than guess.
        if (pairingUnreadable && NeedsDocumentPairing(organizationId, connectionProject, agentOpened))
            return new Decision(null, OriginSource.PairingUnreadable);

        // Pairing is judged by the project alone, so a pairing with an org but no project counts
        // as unpaired.
        bool paired = documentPairingProject is { Length: > 0 };

        // A connection with a project stamps from that project, except that an
        // agent-opened write to an unpaired model gets "<org>:".
        if (!string.IsNullOrEmpty(connectionProject))
        {
            // Org "o1", project "p1": an agent-opened unpaired model gives "o1:". Otherwise the
            // result is "o1:p1".
            if (agentOpened && !paired)
                return new Decision(For(organizationId!, null), OriginSource.OrgOnly);

            return new Decision(For(organizationId!, connectionProject), OriginSource.Connection);
        }

        // Projectless connection, unpaired document: tagged at the org boundary.
        if (!paired)
            return new Decision(For(organizationId!, null), OriginSource.OrgOnly);

        // The pairing decides: a document paired to another organization is
        // foreign and refused.
        if (documentPairingOrg is { Length: > 0 } &&
            !string.Equals(documentPairingOrg, organizationId, StringComparison.Ordinal))
            return new Decision(null, OriginSource.ForeignOrg);

        // Org "o1", document project "p2" gives "o1:p2". A pairing with an empty org is not
        // treated as foreign.
        return new Decision(For(organizationId!, documentPairingProject), OriginSource.Document);
    }

    // Whether Resolve will need the document's pairing: a connection with a
    // project stamps from its own project unless agent-opened; a projectless
    // connection decides with the document.
    internal static bool NeedsDocumentPairing(
        string? organizationId,
        string? connectionProject,
        bool agentOpened) =>
        organizationId is { Length: > 0 }
        && (connectionProject is not { Length: > 0 } || agentOpened);

    // An element is ours when its stamped origin equals the decision's origin;
    // an element with no origin is ours only on a Connection decision.
    internal static bool TakesAsOurs(string? elementOrigin, Decision decision) =>
        decision.Origin is { } origin
            ? elementOrigin is not null
                ? string.Equals(elementOrigin, origin, StringComparison.Ordinal)
                : decision.Source == OriginSource.Connection
            : false;

    /// <summary>
    /// For("o1", null) gives "o1:", the explicit empty project. An empty organization gives null.
    /// </summary>
    internal static string? For(string organizationId, string? projectId) =>
        string.IsNullOrEmpty(organizationId) ? null : $"{organizationId}:{projectId}";

    internal static bool HasOrigin(string? organizationId) => !string.IsNullOrEmpty(organizationId);
}
