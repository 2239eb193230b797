using System.Collections.Generic;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Transaction dressing shared by the batch pushers. One install path means one
/// soft-revert policy for every transaction shape the pushers open.
/// </summary>
internal static class FailureHandling
{
    /// <summary>
    /// Installs the batch preprocessor on <paramref name="tx"/> and clears failures
    /// after each rollback so a handled failure never re-opens as a modal
    /// dialog inside the next upsert. Returns the installed handler.
    /// </summary>
    internal static BatchFailureHandler Install(Autodesk.Revit.DB.Transaction tx)
    {
        // With no member set, a failure is attributed only through the element ids it carries
        // itself.
        var handler = new BatchFailureHandler(null, false);
        var options = tx.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(handler);
        options.SetClearAfterRollback(true);
        // The options object is a copy, and nothing applies until it is written back here.
        tx.SetFailureHandlingOptions(options);
        return handler;
    }

    /// <summary>
    /// <see cref="Install"/> with known member ids: per-element attribution for the
    /// selection-only families where a failure's batch holder carries no element id.
    /// </summary>
    internal static BatchFailureHandler InstallForChunk(
        Autodesk.Revit.DB.Transaction tx,
        IReadOnlySet<long> members)
    {
        // Keep these options identical to Install so every transaction shape gets the same
        // soft-revert policy.
        var handler = new BatchFailureHandler(members, false);
        var options = tx.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(handler);
        options.SetClearAfterRollback(true);
        tx.SetFailureHandlingOptions(options);
        return handler;
    }

    /// <summary>
    /// <see cref="Install"/> only when <paramref name="suppress"/>; otherwise null.
    /// The return is `using`-safe.
    /// </summary>
    internal static BatchFailureHandler InstallWhen(
        bool suppress,
        Autodesk.Revit.DB.Transaction tx)
    {
        // When not suppressing, Revit's default failure handling applies, dialogs included.
        return suppress ? Install(tx) : null;
    }

    /// <summary>
    /// The stand-down line for a non-committed ensure/add-in transaction, or null when
    /// it committed. Revit's collected errors ride along so a stood-down run still
    /// says why.
    /// </summary>
    internal static string EnsureParamsRolledBackLine(
        Autodesk.Revit.DB.TransactionStatus status,
        IReadOnlyCollection<string> errors)
    {
        // Every status other than Committed counts as stood down, for example RolledBack or Error.
        return EnsureParamsRolledBackLine(
            status == Autodesk.Revit.DB.TransactionStatus.Committed,
            status.ToString(),
            errors);
    }

    internal static string EnsureParamsRolledBackLine(
        bool committed,
        string status,
        IReadOnlyCollection<string> errors)
    {
        return committed
            ? null
            : WithErrors(
                $"evt=ensure_params_rolled_back status={status}, continuing best-effort.",
                errors);
    }

    internal static string WithErrors(string reason, IReadOnlyCollection<string> errors)
    {
        // A null or empty list yields the reason alone. For example, reason "X" with errors
        // ["A","B"] gives "X Revit errors: A | B".
        return errors is { Count: > 0 }
            ? $"{reason} Revit errors: {string.Join(" | ", errors)}"
            : reason;
    }
}
