using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Support;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using static Dralelor.RevitPlugin.Support.BatchTxPlan;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// One Revit transaction shared by a chunk of rows, the batch_tx lever. The row loop opens one before the
/// first member in its chunk and closes it after the last. Every member opens a
/// <see cref="MemberTransaction"/> that rides this one as a sub-transaction while it is open. A failed member
/// therefore rolls back alone, and the chunk commits once for all its rows. An operation that needs its own
/// transaction calls <see cref="SplitIfOpen"/>, which throws <see cref="BatchTxSplitException"/> while a
/// chunk is open.
/// <para>
/// Bound to the executing thread. The open chunk is kept per thread, and a chunk opened over another
/// restores that one when it is released.
/// </para>
/// </summary>
internal sealed class BatchTx : IDisposable
{
    /// <summary>
    /// Each thread sees its own slot, starting null, so a chunk opened on one thread never becomes
    /// another thread's Current.
    /// </summary>
    [ThreadStatic] private static BatchTx? _current;

    /// <summary>The open chunk on this thread, or null.</summary>
    internal static BatchTx? Current => _current;

    private readonly Transaction _tx;
    private readonly BatchTx? _previous;
    /// <summary>
    /// The failure handler gets this same set now, while it is still empty. Close fills it just
    /// before the commit, so the handler sees those ids without being installed again.
    /// </summary>
    private readonly HashSet<long> _sacrificial = [];
    private readonly List<Member> _members = [];
    /// <summary>
    /// Rows whose member sub-transaction committed. Close uses them to keep a chunk that has no
    /// attached member, and to decide which deferred checks still run.
    /// </summary>
    private readonly HashSet<int> _committedRows = [];
    private readonly List<PendingCheck> _checks = [];
    /// <summary>
    /// -1 means no row has been entered yet. MemberCommitted ignores commits before the first
    /// Enter, and checks queued then carry row -1.
    /// </summary>
    private int _row = -1;

    private BatchTx(Document doc, int firstRow)
    {
        Document = doc;
        FirstRow = firstRow;
        LastRow = firstRow;
        _tx = new(doc, "Dralelor: Place Framing (batch)");
        Failures = FailureHandling.InstallForChunk(_tx, _sacrificial);
        // Started and left running: members ride it as sub-transactions until Close.
        _tx.Start();
        // Kept so that Release restores an outer chunk instead of leaving the thread with none.
        _previous = _current;
        _current = this;
    }

    /// <summary>Opens a chunk starting at the given row.</summary>
    internal static BatchTx Open(Document doc, int firstRow) => new(doc, firstRow);

    /// <summary>
    /// Wraps a member's own transaction. The wrapper rides the chunk while one is open on this thread,
    /// and uses the member's own transaction otherwise.
    /// </summary>
    internal static MemberTransaction Member(Transaction own) => new(own, _current);

    /// <summary>
    /// Throws when a chunk is open, for an operation that needs its own transaction. The row then leaves
    /// its chunk and runs on its own.
    /// </summary>
    internal static void SplitIfOpen(string what)
    {
        if (_current is not null)
            throw new BatchTxSplitException(what);
    }

    /// <summary>
    /// The open chunk, when one is open and the given lever is on; null otherwise.
    /// </summary>
    internal static BatchTx? Deferring(string lever) =>
        _current is { } chunk && SpeedSwitches.On(lever) ? chunk : null;

    /// <summary>
    /// Queues a member's placement check to run when the chunk closes, against the current row, rather than
    /// paying for one regeneration apiece. A member whose check fails is deleted, and its row is reported
    /// as failed.
    /// </summary>
    internal void Defer(long instanceId, int warningsAt, Func<CheckOutcome> check) =>
        _checks.Add(new(_row, instanceId, warningsAt, check));

    internal Document Document { get; }
    internal int FirstRow { get; }
    internal int LastRow { get; private set; }
    internal int Rows { get; private set; }
    internal BatchFailureHandler Failures { get; }

    /// <summary>
    /// Extends the open chunk's row range as a row's placement begins.
    /// </summary>
    internal void Enter(int row)
    {
        _row = row;
        LastRow = row;
        Rows++;
    }

    /// <summary>
    /// Marks the current row as having a member whose sub-transaction committed inside the chunk.
    /// </summary>
    internal void MemberCommitted()
    {
        // A row with several committed members is recorded once.
        if (_row >= 0) _committedRows.Add(_row);
    }

    /// <summary>
    /// Whether a member of the row committed inside the chunk.
    /// </summary>
    internal bool RowCommitted(int row) => _committedRows.Contains(row);

    /// <summary>
    /// Records a member's element against its row, together with its type and any type created with it.
    /// <see cref="Close"/> drops the member from the result when the chunk's commit deleted it.
    /// </summary>
    internal void Attach(int row, long instanceId, long? createdTypeId)
    {
        // 0 stands for a missing element or one without a type.
        long typeId = Document.GetElement(new ElementId(instanceId))?.GetTypeId()?.Value ?? 0L;
        _members.Add(new(row, instanceId, typeId, createdTypeId));
    }

    /// <summary>
    /// Runs the deferred checks and deletes the members whose check failed. It then commits the chunk once,
    /// and reports which members survived the commit.
    /// </summary>
    internal Closed Close()
    {
        // Stepped out first, so nothing run by the checks or the commit rides this chunk or is
        // told to split. Closing twice leaves Current alone.
        Release();
        // Empty chunk: it is rolled back but reported as committed, with nothing gone and nothing
        // kept.
        if (_members.Count == 0 && _committedRows.Count == 0)
        {
            // Nothing was created inside the chunk, and no member's committed work survived it: roll it
            // back.
            if (_tx.GetStatus() == TransactionStatus.Started)
                _tx.RollBack();
            return new(true, new Dictionary<int, string>(), CheckResults.None, []);
        }
        CheckResults checks;
        // The checks run inside the still-open transaction, so their regenerations and deletions
        // are part of the one commit. If they throw, Committed is false and the chunk's rows
        // re-run one at a time.
        try { checks = RunDeferredChecks(); }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            Trace.TraceWarning($"[BatchTx] rows {FirstRow}..{LastRow}: the deferred checks threw {ex.GetType().Name}: {ex.Message}; the chunk is rolled back");
            if (_tx.GetStatus() == TransactionStatus.Started)
                _tx.RollBack();
            return new(false, new Dictionary<int, string>(), CheckResults.None, []);
        }
        // The failure handler learns the members' sacrificial elements before the commit.
        _sacrificial.UnionWith(Sacrificial(_members));

        // Failure preprocessing runs inside Commit. Its share is the growth of this counter across
        // the commit.
        long failuresBefore = Profile.TicksOf("failures.preprocess");
        long commitStart = BatchTiming.Now();
        // Error stays when Commit throws, so a throwing commit counts as not committed.
        TransactionStatus status = TransactionStatus.Error;
        try
        {
            using Profile.SpanScope _ = Profile.Span("commit.batch_tx");
            status = _tx.Commit();
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            Trace.TraceWarning($"[BatchTx] rows {FirstRow}..{LastRow}: Commit() threw {ex.GetType().Name}: {ex.Message}; the chunk is rolled back");
        }
        long commitEnd = BatchTiming.Now();
        // A failed commit rolls back: what stays is whatever survived.
        if (status != TransactionStatus.Committed && _tx.GetStatus() == TransactionStatus.Started)
            _tx.RollBack();
        bool committed = status == TransactionStatus.Committed;
        CommitClock.Record(commitStart, commitEnd, committed);
        Profile.Commit("batch_tx", commitStart, commitEnd, failuresBefore);

        double commitMs = BatchTiming.MsBetween(commitStart, commitEnd);
        // Clamped at 0 so a counter that did not advance gives 0 ms, never a negative time.
        long failuresTicks = Math.Max(0, Profile.TicksOf("failures.preprocess") - failuresBefore);
        // Capped at the commit's own time so regen_ms is never negative. For example, commit 40 ms
        // and failures 55 ms give failures 40 and regen 0.
        double failuresMsElapsed = Math.Min(commitMs, failuresTicks * 1000.0 / Stopwatch.Frequency);

        // Only a committed chunk is checked for members that failure resolution deleted. A
        // rolled-back one reports nothing gone and keeps nothing.
        var gone = committed
            ? BatchTxPlan.Gone( // a member's own delete, and a failure resolution (see Gone)
                    _members, id => Document.GetElement(new ElementId(id)) is not null, Failures.ResolvedDeletions,
                    FirstRow, LastRow)
            : new Dictionary<int, string>();

        Profile.Count("batch_tx.chunks");
        Profile.Count("batch_tx.members", _members.Count);
        if (gone.Count > 0)
            Profile.Count("batch_tx.deleted_members", gone.Count);
        Trace.TraceInformation(
            $"[BatchTx] evt=batch_tx_chunk sid={TelemetryContext.SessionId} rows={FirstRow}..{LastRow} members={_members.Count} status={status} " +
            $"deleted={gone.Count} warnings_deleted={Failures.CapturedWarnings.Count} " +
            $"checks={_checks.Count} check_failed={checks.Failed.Count} check_regens={checks.Regenerations} " +
            $"commit_ms={commitMs:F1} regen_ms={commitMs - failuresMsElapsed:F1} failures_ms={failuresMsElapsed:F1}" +
            (committed ? "" : FailureHandling.WithErrors(" rolled back; its rows re-run one at a time.", Failures.CapturedErrors)));

        return new(
            committed,
            gone,
            checks,
            committed ? _members.Where(m => !gone.ContainsKey(m.Row)).ToList() : new List<Member>());
    }

    /// <summary>
    /// Runs the deferred checks of the rows still in the chunk, regenerating the document as they need.
    /// The members of a row whose check failed are deleted, along with the elements the check left behind,
    /// and are dropped from the chunk.
    /// </summary>
    private CheckResults RunDeferredChecks()
    {
        // A row that left the chunk, for example by a split, has neither an attached member nor a
        // committed sub-transaction, so its queued checks are skipped.
        var inChunk = _members.Select(m => m.Row).Concat(_committedRows).ToHashSet();
        var pending = _checks.Where(c => inChunk.Contains(c.Row)).ToList();
        CheckResults results = BatchTxPlan.RunChecks(pending, () =>
        {
            using (Regen.Time("batch_tx.verify"))
                Document.Regenerate();
        });
        if (pending.Count > 0)
            Profile.Count("batch_tx.checks", pending.Count);
        if (results.Failed.Count == 0)
            return results;

        var failedRows = results.Failed.Keys.ToHashSet();
        List<long> doomed = BatchTxPlan.Doomed(_members, failedRows);
        // Only ids that still exist are added, so the delete is not handed elements that are
        // already gone.
        doomed.AddRange(BatchTxPlan.DoomedWithoutMember(pending, _members, failedRows)
            .Where(id => Document.GetElement(new ElementId(id)) is not null));
        // Deleted inside the chunk transaction, so a later rollback undoes the deletion along with
        // the creations.
        Document.Delete(doomed.Select(id => new ElementId(id)).ToList());
        // Dropped so that Gone and Kept in Close never consider the failed rows' members.
        _members.RemoveAll(m => failedRows.Contains(m.Row));
        Profile.Count("batch_tx.check_failed", failedRows.Count);
        foreach (var (row, exception) in results.Failed)
            Trace.TraceWarning($"[BatchTx] evt=batch_tx_check_failed row={row} {exception.GetType().Name}: {exception.Message}; its member is left out");
        return results;
    }

    /// <summary>
    /// Steps out and rolls back the chunk when the batch loop exits without closing it. Rolling back removes
    /// what the chunk created.
    /// </summary>
    internal void Abandon()
    {
        Release();
        if (_tx.GetStatus() == TransactionStatus.Started)
            _tx.RollBack();
        Trace.TraceWarning($"[BatchTx] evt=batch_tx_abandoned rows={FirstRow}..{LastRow}: rolled back as the batch loop exited");
    }

    /// <summary>To be safe the creator rolls-up the transaction on exit</summary>
    public void Dispose()
    {
        Release();
        _tx.Dispose();
    }

    private void Release()
    {
        // Restores only when this chunk is the current one. A second Release, as from Dispose
        // after Close, then changes nothing.
        if (ReferenceEquals(_current, this))
            _current = _previous;
    }

    /// <summary>
    /// What closing a chunk found: whether it committed, the rows whose members are gone, the deferred
    /// checks' results and the members that were kept.
    /// </summary>
    internal sealed record Closed(
        bool Committed,
        IReadOnlyDictionary<int, string> Gone,
        CheckResults Checks,
        IReadOnlyList<Member> Kept);
}

/// <summary>
/// A member's transaction. It is the member's own while no chunk is open on this thread, and a
/// sub-transaction of the chunk's otherwise. A failed member therefore rolls back alone, and only the
/// chunk's closing commit decides what reaches the document.
/// </summary>
internal sealed class MemberTransaction(Transaction own, BatchTx? chunk) : IDisposable
{
    private readonly Transaction _own = own;
    private readonly BatchTx? _chunk = chunk;
    private SubTransaction? _sub;

    /// <summary>
    /// Options always live on the member's own transaction. When it rides a chunk, that transaction
    /// is never started, and failures are handled at the chunk's commit.
    /// </summary>
    public FailureHandlingOptions GetFailureHandlingOptions() => _own.GetFailureHandlingOptions();

    public void SetFailureHandlingOptions(FailureHandlingOptions options)
    {
        _own.SetFailureHandlingOptions(options);
    }

    /// <summary>
    /// The chunk was fixed when the wrapper was made, not when it starts.
    /// </summary>
    public TransactionStatus Start() => _chunk is { } chunk ? (_sub = new(chunk.Document)).Start() : _own.Start();

    /// <summary>
    /// Commits the member's own transaction, or its sub-transaction of the chunk. A committed
    /// sub-transaction marks its row as committed in the chunk.
    /// </summary>
    public TransactionStatus Commit()
    {
        // No sub-transaction means no chunk was open at Member() time, or Start was never called.
        if (_sub is not { } sub)
            return _own.Commit();
        TransactionStatus status = sub.Commit();
        // Only a committed sub-transaction marks the row. A rolled-back one leaves the row
        // unmarked.
        if (status == TransactionStatus.Committed)
            _chunk!.MemberCommitted();
        return status;
    }

    public TransactionStatus RollBack() => _sub is { } sub ? sub.RollBack() : _own.RollBack();

    public TransactionStatus GetStatus() => _sub is { } sub ? sub.GetStatus() : _own.GetStatus();

    public void Dispose()
    {
        _sub?.Dispose();
        // The own transaction is disposed even when the member rode a chunk and never started it.
        _own.Dispose();
    }
}

/// <summary>
/// Thrown by <see cref="BatchTx.SplitIfOpen"/> when an operation that needs its own transaction runs
/// inside a chunk.
/// </summary>
internal sealed class BatchTxSplitException(string what) : Exception(
    $"batch_tx: {what} needs its own transaction, so this row leaves its chunk and runs on its own");
