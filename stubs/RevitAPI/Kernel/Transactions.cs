// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;

namespace Autodesk.Revit.DB
{
    public class Transaction : IDisposable
    {
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private FailureHandlingOptions _failureHandlingOptions = new FailureHandlingOptions();

        public Transaction(Document document, string name)
        {
            Document = document;
            Name = name;
        }

        internal Document Document { get; }
        internal string Name { get; }

        public TransactionStatus Start() => _status = TransactionStatus.Started;
        public TransactionStatus Commit() => _status = TransactionStatus.Committed;
        public TransactionStatus RollBack() => _status = TransactionStatus.RolledBack;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        public FailureHandlingOptions GetFailureHandlingOptions() => _failureHandlingOptions;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _failureHandlingOptions = options;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public class SubTransaction : IDisposable
    {
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public SubTransaction(Document document)
        {
            Document = document;
        }

        internal Document Document { get; }

        public TransactionStatus Start() => _status = TransactionStatus.Started;
        public TransactionStatus Commit() => _status = TransactionStatus.Committed;
        public TransactionStatus RollBack() => _status = TransactionStatus.RolledBack;
        public TransactionStatus GetStatus() => _status;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public class TransactionGroup : IDisposable
    {
        private TransactionStatus _status = TransactionStatus.Uninitialized;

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

        public TransactionStatus Start() => _status = TransactionStatus.Started;
        public TransactionStatus Assimilate() => _status = TransactionStatus.Committed;
        public TransactionStatus RollBack() => _status = TransactionStatus.RolledBack;
        public TransactionStatus GetStatus() => _status;
        public void SetName(string name) => Name = name;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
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
