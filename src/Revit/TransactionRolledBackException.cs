using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Raised when a Revit <see cref="Transaction"/> does not commit, carrying the non-success
/// <see cref="TransactionStatus"/> that drove the failure so callers can map it to a specific error,
/// and optionally the id of the affected element.
/// </summary>
public sealed class TransactionRolledBackException : Exception
{
    /// <summary>The non-success <see cref="TransactionStatus"/> the failed commit reported —
    /// e.g. <see cref="TransactionStatus.RolledBack"/>, <see cref="TransactionStatus.Error"/>, or
    /// <see cref="TransactionStatus.Pending"/>.</summary>
    public TransactionStatus Status { get; }

    /// <summary>Optional <c>BimElementId</c> of the affected element. Null when the affected
    /// element is not identifiable at the throw site.</summary>
    public string? BimElementId { get; }

    /// <summary>Create a rollback exception carrying the driving <paramref name="status"/>.</summary>
    public TransactionRolledBackException(
        string message,
        TransactionStatus status,
        string? bimElementId = null)
        : base(message)
    {
        // The status is stored as given and is not checked here. Callers map it to their own
        // error.
        Status = status;
        // Null is allowed when the throw site cannot identify the element.
        BimElementId = bimElementId;
    }
}
