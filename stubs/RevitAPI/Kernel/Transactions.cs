// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A change to one document. Start saves the store; Commit runs the updaters, then failure
    /// processing, then raises DocumentChanged once; RollBack (or Dispose while started) puts the
    /// store back.
    /// </summary>
    public class Transaction : IDisposable
    {
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private FailureHandlingOptions _failureHandlingOptions = new FailureHandlingOptions();
        private StoreSnapshot _before;

        public Transaction(Document document, string name)
        {
            Document = document;
            Name = name;
        }

        internal Document Document { get; }
        internal string Name { get; }

        public TransactionStatus Start()
        {
            if (_status != TransactionStatus.Uninitialized)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
            if (Document == null || !Document.IsValidObject)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction's document is not valid.");
            if (Document.ActiveTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException(
                    "Starting a new transaction is not permitted: another transaction has started and has not been completed yet.");
            if (Document.InChangedEvent > 0)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction cannot be started while the DocumentChanged event is being handled.");
            if (Document.IsReadOnly || Document.IsLinked)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is read-only; a transaction cannot start.");
            // Unlike Revit, whose Start throws when the transaction has not been given a name,
            // this stub never checks Name, so a null or empty name starts normally.
            _before = StoreSnapshot.Take(Document);
            Document.PendingFailures.Clear();
            Document.ActiveTransaction = this;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            RequireStarted();
            if (Document.SubTransactions.Count > 0)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction is still open inside this transaction.");
            var changes = _before.DiffTo(StoreSnapshot.Take(Document));
            UpdaterRegistry.RunUpdaters(Document, changes);
            if (!FailureProcessing.Process(Document, _failureHandlingOptions))
            {
                _before.Restore(Document);
                End();
                return _status = TransactionStatus.RolledBack;
            }
            changes = _before.DiffTo(StoreSnapshot.Take(Document));
            End();
            _status = TransactionStatus.Committed;
            if (!changes.IsEmpty) Document.IsModified = true;
            Document.Application?.RaiseDocumentChanged(Document, changes);
            return _status;
        }

        public TransactionStatus RollBack()
        {
            RequireStarted();
            while (Document.SubTransactions.Count > 0) Document.SubTransactions.Peek().RollBack();
            _before.Restore(Document);
            End();
            return _status = TransactionStatus.RolledBack;
        }

        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        public FailureHandlingOptions GetFailureHandlingOptions() => _failureHandlingOptions;
        /// <summary>
        /// Here a null argument quietly resets to default options, whereas Revit rejects a null
        /// argument with an exception.
        /// </summary>
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _failureHandlingOptions = options ?? new FailureHandlingOptions();

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }

        private void RequireStarted()
        {
            if (_status != TransactionStatus.Started || Document.ActiveTransaction != this)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started (or has already ended).");
        }

        private void End()
        {
            Document.PendingFailures.Clear();
            Document.ActiveTransaction = null;
        }
    }

    /// <summary>A part of an open transaction that can be rolled back on its own.</summary>
    public class SubTransaction : IDisposable
    {
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private StoreSnapshot _before;

        public SubTransaction(Document document)
        {
            Document = document;
        }

        internal Document Document { get; }

        public TransactionStatus Start()
        {
            if (_status != TransactionStatus.Uninitialized)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has already been started.");
            if (Document?.ActiveTransaction == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction can only be started inside an open transaction.");
            _before = StoreSnapshot.Take(Document);
            Document.SubTransactions.Push(this);
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            RequireInnermost();
            Document.SubTransactions.Pop();
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            RequireInnermost();
            _before.Restore(Document);
            Document.SubTransactions.Pop();
            return _status = TransactionStatus.RolledBack;
        }

        public TransactionStatus GetStatus() => _status;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started && Document.SubTransactions.Count > 0 && Document.SubTransactions.Peek() == this) RollBack();
        }

        private void RequireInnermost()
        {
            if (_status != TransactionStatus.Started || Document.SubTransactions.Count == 0 || Document.SubTransactions.Peek() != this)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction is not the innermost open one.");
        }
    }

    /// <summary>Transactions taken together: Assimilate keeps them as one, RollBack undoes the committed ones.</summary>
    public class TransactionGroup : IDisposable
    {
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private StoreSnapshot _before;
        private TransactionGroup _outer;

        public TransactionGroup(Document document)
        {
            Document = document;
        }

        public TransactionGroup(Document document, string name)
        {
            Document = document;
            Name = name;
        }

        internal Document Document { get; }
        internal string Name { get; private set; }

        public TransactionStatus Start()
        {
            if (_status != TransactionStatus.Uninitialized)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has already been started.");
            if (Document?.ActiveTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction group cannot start while a transaction is open.");
            _before = StoreSnapshot.Take(Document);
            _outer = Document.ActiveGroup;
            Document.ActiveGroup = this;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Assimilate()
        {
            RequireInnermost();
            // Revit merges the group's committed transactions into one undo item on Assimilate.
            // This stub keeps no undo history, so Assimilate only closes the group and makes the
            // outer group (or none) current again.
            Document.ActiveGroup = _outer;
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            RequireInnermost();
            if (Document.ActiveTransaction != null) Document.ActiveTransaction.RollBack();
            var before = StoreSnapshot.Take(Document);
            _before.Restore(Document);
            Document.ActiveGroup = _outer;
            _status = TransactionStatus.RolledBack;
            var undone = before.DiffTo(StoreSnapshot.Take(Document));
            if (!undone.IsEmpty) Document.Application?.RaiseDocumentChanged(Document, undone);
            return _status;
        }

        public TransactionStatus GetStatus() => _status;
        public void SetName(string name) => Name = name;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started && Document.ActiveGroup == this) RollBack();
        }

        private void RequireInnermost()
        {
            if (_status != TransactionStatus.Started || Document.ActiveGroup != this)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group is not the innermost open one.");
        }
    }

    public enum TransactionStatus
    {
        Uninitialized = 0,
        Started = 1,
        RolledBack = 2,
        Committed = 3,
        Pending = 4,
        Error = 5,
        Proceed = 6,
    }
}
