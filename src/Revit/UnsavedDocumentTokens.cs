using System.Diagnostics;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Gives an unsaved document a session-unique identity for write guards.
/// </summary>
/// <remarks>
/// <para>
/// The guard reads auto-tracking's stored marker record to decide whether a
/// command belongs to the model its pane is showing. <c>Document.PathName</c> is
/// empty whenever the document has no file: a sandbox project is the common case,
/// and it makes every untitled model alias the same live key. The guard then
/// treats a sandbox model's stored ids as if a different sandbox model wrote
/// them, and lets a command rebind ids into it.
/// </para>
/// <para>
/// This mints a token per unsaved-document instance. The token is in memory only -
/// it is never written into model data, so a token from one session can never
/// match a record a later session reads. The next open is a new instance and gets
/// a new token, which fails closed to the safe direction (tracking off, the ids
/// preserved).
/// </para>
/// <para>
/// Note this keys on the document OBJECT, not its title: two genuinely distinct
/// unsaved churn models both titled "Project Workspace.rvt" must not share a
/// token, or their markers coincide and the cross-model guard defers.
/// </para>
/// <para>
/// The held reference keeps an untracked document alive for as long as the token
/// is held. A sandbox has no open file to anchor it, so without this reference it
/// could be garbage-collected and its token would stall every id marking on its
/// destination for the rest of the session. The object is already held by Revit -
/// this adds no reference to anything GC would have collected - and
/// <see cref="Forget"/> runs on <c>DocumentClosed</c>, so a discarded sandbox
/// releases it rather than living for the whole session.
/// </para>
/// </remarks>
internal static class UnsavedDocumentTokens
{
    /// <summary>
    /// Prefix every live token carries. A stored token beginning with this came
    /// from a different process, i.e. a previous plugin session. Such a token is
    /// deliberately unrepresentable by the live scheme, so the two notions of
    /// "unsaved" can never collide.
    /// </summary>
    internal const string Prefix = "live:";

    /// <summary>
    /// Random per session. A new session mints tokens its predecessor cannot have
    /// written, so a record left by an earlier session reads as a foreign model
    /// (which fails closed) rather than as the current one.
    /// </summary>
    private static readonly string Session = Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Guards both Held and _next. Count, For, Forget and ClearForTests all take it, so a sweep
    /// never races a mint or a release.
    /// </summary>
    private static readonly object Lock = new();

    /// <summary>
    /// Sequence number of the last token minted in this session.
    /// </summary>
    private static int _next;

    /// <summary>
    /// The document each token was minted for. Casing, whitespace, separator and
    /// the orientation of a network path all vary between the string Revit
    /// reports and a guard that rebuilds it, so a string key either has to
    /// normalise them away or risks proving a mismatch that is only presentation.
    /// This list does the comparison with <see cref="object.ReferenceEquals(object?,
    /// object?)"/> and, where that fails, Revit's own <c>Document.Equals</c> -
    /// which is identity by definition. So the token cannot disagree with itself.
    /// </summary>
    /// <remarks>
    /// Bounded by the number of distinct documents worth holding, never by runtime
    /// operations: an unsaved model is tracked only until it is discarded
    /// (<see cref="Forget"/>), and a saved model's token is its path, so it is not
    /// here at all. In practice the model equality is decided by the reference
    /// check; if a host reports two wrappers for one document it must still be an
    /// equality proof, not an assumption.
    /// </remarks>
    private static readonly List<(object Document, string Token)> Held = [];

    /// <summary>
    /// The number of documents currently held.
    /// </summary>
    internal static int Count
    {
        get
        {
            // Read under the same lock, so the count never observes the list midway through a
            // RemoveAll.
            lock (Lock)
            {
                return Held.Count;
            }
        }
    }

    /// <summary>
    /// The token for <paramref name="document"/>. Mints one on first ask; later
    /// asks for the same document return the same token.
    /// </summary>
    /// <param name="document">
    /// Deliberately untyped: only the reference is needed, and this keeps the
    /// Revit dependency out of the ordinary path. <c>Document</c> flows in as-is.
    /// </param>
    internal static string For(object document)
    {
        // The sweep and the mint happen under one lock hold. Releasing it between them would let
        // two callers asking about the same document each find nothing and mint two tokens.
        lock (Lock)
        {
            // Sweep, and remember a match. Removal is the sweep, not a separate pass:
            // the same comparison finds the token and any a host has stopped being
            // able to answer. The matching entry is kept, so the same document is
            // never issued two different tokens.
            string? found = null;
            // The predicate runs once per entry, so a single ask calls Same at most once for each
            // held document.
            Held.RemoveAll(h =>
            {
                var same = Same(h.Document, document, out var dead);
                // Only the first match supplies the token. A second entry equal to the same
                // document stays unless its Equals threw, because its dead flag is what the
                // predicate returns.
                if (same && found is null)
                {
                    found = h.Token;
                    // False keeps the matching entry. Returning true here would drop the document,
                    // and the next ask would mint it a different token.
                    return false;
                }
                // An entry that neither matches nor throws stays. Only a throwing Equals removes a
                // document nobody asked about.
                return dead;
            });
            if (found is not null) return found;

            // The counter increments before use, so the first token of a session ends in ":1". The
            // session part keeps two processes apart even when their counters agree.
            var token = $"{Prefix}{Session}:{++_next}";
            // The caller's object is held as given, so later asks with the same wrapper match on
            // the reference check and never reach Equals.
            Held.Add((document, token));
            return token;
        }
    }

    /// <summary>
    /// Releases the document's token. Called when its document closes; held but
    /// unfired handlers re-mint on their next operation, which is correct for a
    /// genuinely new instance.
    /// </summary>
    internal static void Forget(object document)
    {
        // Removes the closed document and, in the same pass, any entry whose Equals throws.
        // Forgetting a document that was never held changes nothing.
        lock (Lock) Held.RemoveAll(h =>
        {
            var same = Same(h.Document, document, out var dead);
            return same || dead;
        });
    }

    /// <summary>
    /// Clears every held token. For the contract tests only.
    /// </summary>
    internal static void ClearForTests()
    {
        lock (Lock)
        {
            Held.Clear();
        }
    }

    /// <summary>
    /// Whether a held document is the one a command asked about. Reference
    /// identity first, then - only if the reference check fails - Revit's
    /// identity equality.
    /// </summary>
    /// <remarks>
    /// <c>Document.Equals</c> calls into Revit, and never runs during a unit
    /// test, so this method must not be exercised there; purging dead documents
    /// in tests would hang the suite on a COM round-trip with no host.
    /// </remarks>
    private static bool Same(object held, object asked, out bool dead)
    {
        dead = false;
        // Checked first so the common case never makes the COM round-trip that Equals needs.
        if (ReferenceEquals(held, asked)) return true;
        try
        {
            // Document implements IEquatable<Document> for return-value
            // invalidation, and it delegates to Document.Equals(object?) -
            // which reports true for any wrapper referring to the same
            // document. So a different wrapper for the same model matches
            // here, where a default comparer would see two distinct objects
            // and mint this model a second token.
            return held.Equals(asked);
        }
        catch (Exception e) when (e is not OutOfMemoryException &&
                                  e is not StackOverflowException &&
                                  e is not ThreadAbortException)
        {
            // Document.Equals is a COM round-trip. A document whose equality
            // throws is one Revit has already invalidated, and nothing can
            // match it. It must be dropped from the list - and because this
            // method runs inside RemoveAll's predicate, the catch has to be
            // here rather than around the caller.
            Trace.TraceWarning($"[Dralelor] unsaved document token dropped: its document's Equals threw ({e.GetType().Name}: {e.Message}).");
            // Reported as not-same and dead, so both For and Forget drop the entry instead of
            // matching it.
            dead = true;
            return false;
        }
    }
}
