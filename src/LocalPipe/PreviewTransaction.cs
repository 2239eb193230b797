using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The dry-run surface shared by the preview verbs: a <see cref="Transaction"/> that is rolled back, never committed.
/// Disposing it discards every edit made under it.
/// </summary>
internal sealed class PreviewTransaction : IDisposable
{
    private readonly Transaction _tx;

    private PreviewTransaction(Transaction tx)
    {
        _tx = tx;
    }

    /// <summary>
    /// Starts the preview. When Revit refuses to start the transaction, it is disposed before the exception is
    /// rethrown, so a refused start leaves no live <see cref="Transaction"/> behind.
    /// </summary>
    public static PreviewTransaction Start(Document doc, string undoName)
    {
        var tx = new Transaction(doc, undoName);
        try
        {
            tx.Start();
        }
        catch
        {
            tx.Dispose();
            throw;
        }

        return new PreviewTransaction(tx);
    }

    public void RollBack()
    {
        // Only a started transaction is rolled back. This makes a second call, such as Dispose
        // after an explicit RollBack, do nothing.
        if (_tx.GetStatus() == TransactionStatus.Started)
        {
            _tx.RollBack();
        }
    }

    public void Dispose()
    {
        // The transaction is disposed even when the rollback throws.
        try
        {
            RollBack();
        }
        finally
        {
            _tx.Dispose();
        }
    }
}
