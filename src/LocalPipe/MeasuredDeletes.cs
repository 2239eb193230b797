using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Counts deletes into whichever meter is current on the calling thread. Only Add raises the
/// counts; only RetractLast and Restore lower them.
/// </summary>
internal sealed class MeasuredDeletes : System.IDisposable
{
    /// <summary>
    /// Each thread has its own current meter, so Delete never counts into a meter that was bound on
    /// another thread.
    /// </summary>
    [System.ThreadStatic]
    private static MeasuredDeletes _current;

    private System.IDisposable _binding;
    private int _lastTotal;
    private int _lastUser;

    private MeasuredDeletes()
    {
    }

    // Creates a meter and installs it as current on this thread until it is disposed.
    internal static MeasuredDeletes Begin()
    {
        MeasuredDeletes m = new MeasuredDeletes();
        m._binding = m.Bind();
        return m;
    }

    // Unbound variant: it installs nothing and need not be disposed. Delete() only counts into
    // it while it is bound through Bind().
    internal static MeasuredDeletes Create() => new MeasuredDeletes();

    // Scoped install: disposing the result restores whatever was current before, so a reentrant
    // apply cannot count its deletes into the enclosing report.
    internal System.IDisposable Bind()
    {
        MeasuredDeletes prior = _current;
        _current = this;
        // Each Binding restores the meter that was current when it was bound, so nested scopes
        // must be disposed innermost first.
        return new Binding(prior);
    }

    internal static MeasuredDeletes Current => _current;

    internal int Total { get; private set; }
    internal int User { get; private set; }

    // Roll back ONLY the most recent Add(), so a step whose deletes were already counted is not
    // counted twice.
    internal void RetractLast()
    {
        // With Total at 10, an Add of three ids gives 13 and RetractLast gives 10. A second
        // RetractLast still gives 10, because the saved values do not move.
        Total = _lastTotal;
        User = _lastUser;
    }

    // Snapshot of the current counts, for a later Restore().
    internal Checkpoint Mark() => new Checkpoint(Total, User);

    // Exact restore: a following RetractLast() stays at the restored counts.
    internal void Restore(Checkpoint mark)
    {
        Total = mark.Total;
        User = mark.User;
        _lastTotal = mark.Total;
        _lastUser = mark.User;
    }

    // Every deleted id counts toward Total; every one not read as an agent row also counts
    // toward User.
    internal void Add(IEnumerable<long> deletedIds, IReadOnlyDictionary<long, RowProvenance> before)
    {
        // Saving here lets RetractLast undo this whole call, even an Add with no ids.
        _lastTotal = Total;
        _lastUser = User;
        foreach (long id in deletedIds)
        {
            Total++;
            // An id with no reading counts as a user delete. That covers unresolved targets, ids a
            // failed Read never reached, and Unreadable rows.
            if (!before.TryGetValue(id, out RowProvenance was) || was != RowProvenance.Agent) User++;
        }
    }

    // The delete, measured into the current meter when one is bound.
    internal static ICollection<ElementId> Delete(Document doc, ICollection<ElementId> targets, string site)
    {
        // Read once, so the meter that classified the targets is the same one that receives the
        // counts.
        MeasuredDeletes m = _current;
        // Reads precede the delete: afterwards the elements can no longer be classified.
        Dictionary<long, Reading> reads = m == null ? null : Read(doc, targets);
        var before = reads?.ToDictionary(kv => kv.Key, kv => kv.Value.Provenance);
        ICollection<ElementId> deleted = doc.Delete(targets);
        // The returned ids include elements removed along with the targets, which is why Read also
        // classifies their dependents.
        m?.Add(deleted.Select(id => id.Value), before);
        return deleted;
    }

    // Classifies the targets, their dependents and, for a part maker, its closed list, before
    // the delete removes them.
    private static Dictionary<long, Reading> Read(Document doc, ICollection<ElementId> targets)
    {
        Dictionary<long, Reading> reads = new Dictionary<long, Reading>();
        try
        {
            foreach (ElementId id in targets)
            {
                Element el = doc.GetElement(id);
                if (el == null) continue;
                Note(reads, el);
                ICollection<ElementId> dep;
                // A null filter asks for every dependent. If Revit refuses, the element keeps its
                // own reading, but its dependents and any maker inheritance are skipped.
                try { dep = el.GetDependentElements(null); }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) { continue; }
                foreach (ElementId depId in dep)
                    if (!reads.ContainsKey(depId.Value))
                    {
                        Element el2 = doc.GetElement(depId);
                        if (el2 != null) Note(reads, el2);
                    }
                // This runs after the dependents are noted because inheritance only relabels ids
                // that already have a reading.
                if (el is PartMaker maker) InheritFromMaker(reads, maker.Id.Value, ClosedList(doc, maker));
            }
        }
        catch (System.Exception ex) when (ex is not System.OutOfMemoryException and not System.StackOverflowException and not System.Threading.ThreadAbortException)
        {
            // The measurement is advisory: fall back to however many elements the loop reached
            // before the throw, and say so, rather than crash the step whose delete is about to run.
            System.Diagnostics.Trace.TraceWarning($"[MeasuredDeletes] evt=deletes_snapshot_failed read={reads.Count} reason={ex.GetType().Name}: {ex.Message}");
        }
        return reads;
    }

    private static void Note(Dictionary<long, Reading> reads, Element element)
    {
        AgentProvenance.Result result = AgentProvenance.ReadNow(element);
        reads[element.Id.Value] = new Reading(
            element.Category?.Name ?? "none",
            element.GetType().Name,
            result.IsAgent ? RowProvenance.Agent
                : result.Why == AgentProvenance.Why.Unreadable ? RowProvenance.Unreadable : RowProvenance.User);
    }

    // The sketches that depend on the part maker, their sketch planes and the model curves
    // each sketch owns.
    private static List<long> ClosedList(Document doc, PartMaker maker)
    {
        List<long> ids = new List<long>();
        foreach (ElementId depId in maker.GetDependentElements(
            new ElementClassFilter(typeof(Sketch))))
        {
            if (doc.GetElement(depId) is not Sketch s) continue;
            ids.Add(depId.Value);
            if (s.SketchPlane is SketchPlane sp) ids.Add(sp.Id.Value);
            foreach (ElementId lineId in s.GetAllElements())
                if (doc.GetElement(lineId) is ModelCurve) ids.Add(lineId.Value);
        }
        return ids;
    }

    // Elements of a maker's closed list inherit the maker's agent classification.
    // Only a maker known to be an agent element propagates — an unreadable maker's List is not
    // thereby known to be ours.
    internal static void InheritFromMaker(Dictionary<long, Reading> reads, long makerId, IEnumerable<long> closedList)
    {
        if (!reads.TryGetValue(makerId, out Reading maker) || maker.Provenance != RowProvenance.Agent) return;
        foreach (long id in closedList)
            if (reads.TryGetValue(id, out Reading r)) reads[id] = r with { Provenance = RowProvenance.Agent };
    }

    internal string Line() => $"evt=deletes_measured total={Total} user={User}";

    /// <summary>
    /// A meter from Create() has no binding, so disposing it does nothing.
    /// </summary>
    public void Dispose() => _binding?.Dispose();

    private sealed class Binding : System.IDisposable
    {
        private readonly MeasuredDeletes _prior;

        public Binding(MeasuredDeletes previous) => _prior = previous;

        // Reinstates whatever meter was current when this scope was bound.
        public void Dispose() => _current = _prior;
    }

    internal readonly record struct Checkpoint(int Total, int User);

    internal readonly record struct Reading(string Category, string Class, RowProvenance Provenance);
}
