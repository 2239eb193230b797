/*
 * Maps each write mode to a settings headline and a consequence sentence, returned as a tuple.
 * Only the Autonomous arm reads grantee, unboundGrant and ttlMinutes; ReadOnly and Off return
 * fixed text whatever those arguments hold.
 */
using Dralelor.RevitPlugin.LocalPipe;

namespace Dralelor.RevitPlugin.UI;

/// <summary>Settings headline and consequence sentence for each write mode the user can choose.</summary>
internal static class ArmOutcomeText
{
    internal const string WaitingForPairedClient = "waiting for a paired client";

    /// <summary>
    /// For Autonomous, unboundGrant picks both the headline and the opening sentence, so grantee
    /// appears only when it is false. ttlMinutes is printed unchanged: for example, 30 gives "The
    /// grant lasts 30 minutes from now". The discard arm gives the confirmation text, covering
    /// Confirm and any other value that no earlier arm matches.
    /// </summary>
    internal static (string Headline, string Consequences) OutcomeText(
        WriteMode mode,
        string grantee,
        bool unboundGrant,
        long ttlMinutes) => mode switch
    {
        WriteMode.ReadOnly => ("Writes are blocked",
            "Agents can still read the model, but every write is refused, and so are opening documents and switching "
            + "views, until you choose another mode here."),

        WriteMode.Autonomous => (
            unboundGrant ? "Autonomous is on, waiting for a paired client" : "Autonomous is on for " + grantee,
            (unboundGrant
                ? "The first client you have already paired picks this up when it connects, and from then on the grant is that client's alone. Until one attaches, every write still asks. "
                : "Writes from that client — and only that client — now apply automatically within safety limits (per-write and per-session ceilings plus a rate cap; anything larger still asks first). ")
            + "A whole batch still reverts in one undo. The grant lasts "
            + $"{ttlMinutes} minutes from now and ends at that deadline — a client disconnecting "
            + "does not end it, and any other MCP client still asks you before each write. Press Stop on the ribbon to turn agent access off instantly."),

        WriteMode.Off => ("Agent access is off",
            "Agents can neither read nor change this model: every request an agent makes, relayed or local, is refused "
            + "until you choose another mode here."),

        _ => ("Writes now require confirmation",
            "Each agent write asks you here before anything changes; a whole batch reverts in one undo."),
    };
}
