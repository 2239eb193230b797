/*
 * Creates and updates Revit levels from a batch of specs and reports what happened to each one.
 * Classify and ClassifyUpdate are side-effect-free: they pick an outcome from name/elevation or
 * name/id maps. Create and Update each snapshot the document's levels into case-insensitive
 * indexes and open one transaction for the whole batch. Each spec then goes through the matching
 * decision, and the model is changed only on the create or apply branch. Indexes are updated as
 * the loop runs, so later specs in a batch see earlier results; a per-spec exception becomes a
 * failure entry without stopping the batch, and a commit that does not end as Committed moves
 * every success into the failed list.
 */
using System.Diagnostics;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// The pure upsert decision: per requested datum, compare by name
/// and elevation against the existing set.
///
///  - name matches an existing level at the
///    same elevation                            -> Existing (report, never move it)
///  - name matches at another elevation         -> Conflict (report, never move it)
///  - else another existing level is at the
///    same elevation                            -> COINCIDENT; create as asked
///                                                 and report the clash
///  - else create at the requested elevation    -> Create
///
/// An existing level is never moved or renamed by create. All names/elevations
/// are the model's feet.
/// </summary>
public static class LevelCreator
{
    /// <summary>Elevation tolerance: 1 mm in feet.</summary>
    public const double ElevationToleranceFt = 0.0032808398950131233;

    /// <summary>
    /// CoincidentElevation still leads to a new level in Create; it only adds a report entry
    /// alongside the creation.
    /// </summary>
    public enum LevelDecision { Create, Existing, Conflict, CoincidentElevation }

    /// <summary>The pure create decision. <paramref name="existingByElevation"/> maps name -> elevation (ft).</summary>
    public static LevelDecision Classify(
        string requestedName,
        double requestedElevationFt,
        IReadOnlyDictionary<string, double> existingByElevation)
    {
        // A name match is decided before any elevation scan. With an existing 10.0 ft, a request
        // for 10.002 ft differs by 0.002 ≤ 0.00328 and is Existing, while 10.01 ft is a Conflict;
        // the lookup uses the map's own comparer, which in Create ignores case.
        if (existingByElevation.TryGetValue(requestedName, out var existing))
            return Math.Abs(existing - requestedElevationFt) <= ElevationToleranceFt
                ? LevelDecision.Existing
                : LevelDecision.Conflict;

        // Reached only when the name is new; this linear scan returns on the first level within 1
        // mm, whatever its name.
        foreach (var kv in existingByElevation)
        {
            if (Math.Abs(kv.Value - requestedElevationFt) <= ElevationToleranceFt)
                return LevelDecision.CoincidentElevation;
        }

        // No level shares the name and none lies within 1 mm of the requested height.
        return LevelDecision.Create;
    }

    /// <summary>
    /// The pure update decision: resolve the target, then decide.
    /// <paramref name="nameToId"/> maps existing level name -> ElementId.
    /// </summary>
    public static LevelUpdateDecision ClassifyUpdate(
        bool targetFound, long targetId, string desiredName,
        IReadOnlyDictionary<string, long> nameToId)
    {
        // NoTarget is tested first, so an unresolved spec is never reported as a name collision.
        if (!targetFound) return LevelUpdateDecision.NoTarget;

        // If the name is held by the target itself, this is still Apply, so setting an unchanged
        // name, or a case-only change under Update's case-insensitive index, is not treated as a
        // collision.
        if (nameToId.TryGetValue(desiredName, out var holder) && holder != targetId)
            return LevelUpdateDecision.NameCollision;

        // The target exists and the name is free or already its own.
        return LevelUpdateDecision.Apply;
    }

    /// <summary>
    /// Apply is the only outcome under which Update writes to the model.
    /// </summary>
    public enum LevelUpdateDecision { Apply, NameCollision, NoTarget }

    /// <summary>Create-or-reuse each datum. Only the create branch is allowed to mutate.</summary>
    public static CreateLevelsResponse Create(Document doc, string requestId, IReadOnlyList<LevelSpec> levels)
    {
        // Each of these five buckets is returned as null rather than empty when nothing lands in
        // it.
        var created   = new List<LevelInfo>();
        var existing  = new List<LevelInfo>();
        var conflicts = new List<LevelConflict>();
        var coincident = new List<LevelConflict>();
        var failed    = new List<LevelFailure>();

        // The index ignores case, and TryAdd keeps the first level seen when two names differ only
        // by case.
        var existingByName = new Dictionary<string, (long Id, double Elevation)>(
            StringComparer.OrdinalIgnoreCase);
        var collector = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Level));
        foreach (Autodesk.Revit.DB.Level lvl in collector.Cast<Autodesk.Revit.DB.Level>())
            existingByName.TryAdd(lvl.Name, (lvl.Id.Value, lvl.Elevation));

        // The view wraps this same dictionary rather than a copy, so levels added during the loop
        // are visible to Classify for later specs.
        var existingView = new ElevationDictionaryView(existingByName);

        // One transaction covers the whole batch, so a failed commit undoes every creation in it.
        var tx = new Transaction(doc, "Dralelor: Create Levels");
        try
        {
            // The preprocessor records failures that are read from CapturedErrors after Commit to
            // explain a rollback.
            var failureHandler = new BatchFailureHandler(null, false);
            var failureOptions = tx.GetFailureHandlingOptions();
            failureOptions.SetFailuresPreprocessor(failureHandler);
            failureOptions.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(failureOptions);
            // Start must come before any Level.Create or Delete call in the loop.
            tx.Start();

            foreach (var spec in levels)
            {
                // A null name becomes empty and is then rejected below as a per-spec failure.
                var name = spec.Name ?? "";
                var elevationFt = spec.ElevationFt;

                try
                {
                    // Throwing sends this spec to the catch below, so it is reported in failed and
                    // the loop carries on.
                    if (string.IsNullOrWhiteSpace(name))
                        throw new InvalidOperationException("Level name is empty");

                    var decision = Classify(name, elevationFt, existingView);

                    switch (decision)
                    {
                        case LevelDecision.Existing:
                            // Already there — keep it byte-for-byte. Not moved, not renamed.
                            var exists = existingByName[name];
                            // The entry carries the spec's spelling of the name but the model's
                            // stored elevation and id.
                            existing.Add(new LevelInfo(exists.Id, name, exists.Elevation, false));
                            break;

                        case LevelDecision.Conflict:
                            // Same name, different elevation: report it, never move the existing level.
                            var existingFt = existingByName[name].Elevation;
                            // The entry holds the requested elevation first and the existing one
                            // second.
                            conflicts.Add(new LevelConflict(name, elevationFt, existingFt));
                            Trace.TraceWarning(
                                $"[LevelCreator] Conflict for level '{name}': requested {elevationFt:F4}ft " +
                                $"but existing level is at {existingFt:F4}ft — never moving an existing datum.");
                            break;

                        case LevelDecision.Create:
                        case LevelDecision.CoincidentElevation:
                        // Any unhandled decision value also falls through to creation.
                        default:
                            if (decision == LevelDecision.CoincidentElevation)
                            {
                                // Gathers every clashing name for the log; the report entry itself
                                // lists none.
                                var clashing = existingByName.Where(kv =>
                                    Math.Abs(kv.Value.Elevation - elevationFt) <= ElevationToleranceFt).Select(kv => kv.Key).ToList();
                                // A coincident entry repeats the requested elevation in both
                                // slots.
                                coincident.Add(new LevelConflict(name, elevationFt, elevationFt));
                                Trace.TraceWarning(
                                    $"[LevelCreator] Level '{name}' at {elevationFt:F4}ft is COINCIDENT with " +
                                    $"existing level(s) [{string.Join(", ", clashing)}] — creating it as asked, " +
                                    "but the model now has more than one datum at that height.");
                            }

                            // The new level gets a default name first and takes the requested one
                            // only in the next step.
                            var level = Autodesk.Revit.DB.Level.Create(doc, elevationFt);
                            try
                            {
                                // If setting the name throws, the level just created is deleted
                                // before the error propagates.
                                level.Name = name;
                            }
                            catch
                            {
                                // A name clash on Create: don't leave a "Level N" behind.
                                doc.Delete(level.Id);
                                // Rethrowing lets the outer catch record the spec as failed.
                                throw;
                            }
                            // Recording the new level means a second spec "L2" at the same height
                            // in this batch is classified as Existing and not created twice.
                            existingByName[name] = (level.Id.Value, elevationFt);
                            created.Add(new LevelInfo(level.Id.Value, name, elevationFt, false));

                            Trace.TraceInformation(
                                $"[LevelCreator] Created level: ElementId={level.Id.Value}, name='{name}', elevation={elevationFt:F4}ft");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"[LevelCreator] Failed to create level '{name}' at {elevationFt:F4}ft: {ex.Message}");
                    failed.Add(new LevelFailure(name, ex.Message));
                }
            }

            // Commit runs even when some specs failed; their failures were already recorded and
            // created nothing.
            var txStatus = tx.Commit();

            // Only creations are undone; existing and conflict entries stay valid, since they
            // never changed the model.
            if (txStatus != TransactionStatus.Committed)
            {
                // Don't report levels that Revit rolled back.
                var why = failureHandler.CapturedErrors.Count > 0
                    ? string.Join("; ", failureHandler.CapturedErrors)
                    : $"transaction ended as {txStatus}";
                Trace.TraceError($"[LevelCreator] create_levels {requestId} ROLLED BACK — {created.Count} created undone: {why}");
                foreach (var c in created)
                    failed.Add(new LevelFailure(c.Name, $"Revit rolled the transaction back: {why}"));
                created.Clear();
            }

            Trace.TraceInformation(
                $"[LevelCreator] create_levels {requestId} complete: {created.Count} created, {existing.Count} existing, {conflicts.Count} conflicts, {failed.Count} failed");

            // Empty lists become null in the response.
            return new CreateLevelsResponse(
                requestId,
                "create_levels_response",
                created.Count > 0 ? created : null,
                existing.Count > 0 ? existing : null,
                conflicts.Count > 0 ? conflicts : null,
                failed.Count > 0 ? failed : null,
                coincident.Count > 0 ? coincident : null);
        }
        finally
        {
            // Disposal runs on every exit path, including an exception from Start or Commit.
            tx?.Dispose();
        }
    }

    /// <summary>
    /// Writes a level by identity, trusting the Revit ElementId the cloud echoed back;
    /// name is the fallback. Only ever touches a plain elevation datum, never
    /// a grid/reference plane — the cloud locator must not be able to rename
    /// arbitrary Revit elements.
    /// </summary>
    public static UpdateLevelsResponse Update(Document doc, string requestId, IReadOnlyList<LevelSpec> levels)
    {
        // Four buckets, each returned as null when empty.
        var updated  = new List<LevelInfo>();
        var notFound = new List<LevelUpdateMiss>();
        var conflicts = new List<LevelFailure>();
        var failed   = new List<LevelFailure>();

        var collector = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Level));
        var byId  = new Dictionary<long, Autodesk.Revit.DB.Level>();
        // byId holds every level, while byName keeps only the first level seen for names that
        // differ only by case.
        var byName = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (Autodesk.Revit.DB.Level lvl in collector.Cast<Autodesk.Revit.DB.Level>())
        {
            byId[lvl.Id.Value] = lvl;
            byName.TryAdd(lvl.Name, lvl.Id.Value);
        }

        var tx = new Transaction(doc, "Dralelor: Update Levels");
        try
        {
            var failureHandler = new BatchFailureHandler(null, false);
            var failureOptions = tx.GetFailureHandlingOptions();
            failureOptions.SetFailuresPreprocessor(failureHandler);
            failureOptions.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(failureOptions);
            tx.Start();

            foreach (var spec in levels)
            {
                var desiredName = spec.Name ?? "";
                var elevationFt = spec.ElevationFt;
                // Zero stands for "no id supplied" and is used only for reporting a miss.
                var refId = spec.RevitElementId ?? 0;

                try
                {
                    if (string.IsNullOrWhiteSpace(desiredName))
                        throw new InvalidOperationException("Level name is empty");

                    Autodesk.Revit.DB.Level? target = null;

                    // A supplied id wins when it resolves; if it is supplied but absent, lookup
                    // falls back to the name, so id 999 plus the name "Level 2" still targets an
                    // existing "Level 2".
                    if (spec.RevitElementId is not null && byId.TryGetValue(refId, out var l))
                        target = l;
                    else if (byName.TryGetValue(desiredName, out var id) && byId.TryGetValue(id, out var n))
                        target = n;

                    // The id passed is 0 when there is no target, which ClassifyUpdate ignores
                    // because NoTarget is checked first.
                    var decision = ClassifyUpdate(target != null, target?.Id.Value ?? 0, desiredName, byName);

                    switch (decision)
                    {
                        case LevelUpdateDecision.NoTarget:
                            // The miss records refId, which is 0 when the spec carried no id.
                            notFound.Add(new LevelUpdateMiss(desiredName, refId));
                            Trace.TraceWarning(
                                $"[LevelCreator] update_level miss for '{desiredName}' " +
                                $"(revitElementId={refId}): no matching datum in the connected model.");
                            break;
                        case LevelUpdateDecision.NameCollision:
                            // The name is held by someone else — renaming would collide: skip.
                            conflicts.Add(new LevelFailure(desiredName, $"Another level already uses the name '{desiredName}' — rename skipped to avoid a collision."));
                            Trace.TraceWarning(
                                $"[LevelCreator] update_level conflict: '{desiredName}' is already held by a " +
                                "different datum — not renaming (would collide).");
                            break;
                        case LevelUpdateDecision.Apply:
                        default:
                            // ClassifyUpdate returns Apply only when a target was found, so target
                            // is non-null here.
                            var subject = target!;
                            var oldName = subject.Name;

                            // Elevation is written only when it moves by more than 1 mm.
                            if (Math.Abs(subject.Elevation - elevationFt) > ElevationToleranceFt)
                                subject.Elevation = elevationFt;
                            // An ordinal comparison means a case-only change such as "level 1" to
                            // "Level 1" is still written.
                            if (!string.Equals(oldName, desiredName, StringComparison.Ordinal))
                                subject.Name = desiredName;

                            // Keep the name index honest, including across a rename
                            // chain (A->B->C) and an A<->B swap within the wave.
                            byName.Remove(oldName);
                            // For example, renaming X from A to B frees A here, so a later spec in
                            // the same batch can rename another level to A without a collision.
                            byName[desiredName] = subject.Id.Value;

                            // The reported elevation is the requested one even when the change was
                            // within tolerance and not written.
                            updated.Add(new LevelInfo(subject.Id.Value, desiredName, elevationFt, false));
                            Trace.TraceInformation(
                                $"[LevelCreator] Updated level: ElementId={subject.Id.Value}, " +
                                $"'{oldName}' → '{desiredName}', elevation={elevationFt:F4}ft");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"[LevelCreator] Failed to update level '{desiredName}' at {elevationFt:F4}ft: {ex.Message}");
                    failed.Add(new LevelFailure(desiredName, ex.Message));
                }
            }

            // Commit is attempted once after every spec has been processed.
            var txStatus = tx.Commit();

            // Misses and name conflicts stay as they are; only applied updates are moved to
            // failed.
            if (txStatus != TransactionStatus.Committed)
            {
                // Nothing really changed — don't report it as updated.
                var why = failureHandler.CapturedErrors.Count > 0
                    ? string.Join("; ", failureHandler.CapturedErrors)
                    : $"transaction ended as {txStatus}";
                Trace.TraceError($"[LevelCreator] update_level {requestId} ROLLED BACK — {updated.Count} updates undone: {why}");
                foreach (var u in updated)
                    failed.Add(new LevelFailure(u.Name, $"Revit rolled the transaction back: {why}"));
                updated.Clear();
            }

            Trace.TraceInformation(
                $"[LevelCreator] update_level {requestId} complete: {updated.Count} updated, {notFound.Count} notFound, {conflicts.Count} conflicts, {failed.Count} failed");

            // Empty lists become null in the response.
            return new UpdateLevelsResponse(
                requestId,
                "update_levels_response",
                updated.Count > 0 ? updated : null,
                notFound.Count > 0 ? notFound : null,
                conflicts.Count > 0 ? conflicts : null,
                failed.Count > 0 ? failed : null);
        }
        finally
        {
            // Disposal runs whether the method returns or throws.
            tx?.Dispose();
        }
    }

    /// <summary>
    /// Read-only view exposing only the elevation of each name -> (id, elevation)
    /// entry, so the decision logic takes a plain <c>IReadOnlyDictionary</c>.
    /// </summary>
    private sealed class ElevationDictionaryView : IReadOnlyDictionary<string, double>
    {
        /// <summary>
        /// This is the live index from Create, shared rather than copied, so the view reflects
        /// entries added during the loop.
        /// </summary>
        private readonly Dictionary<string, (long Id, double Elevation)> _inner;

        public ElevationDictionaryView(Dictionary<string, (long Id, double Elevation)> inner) => _inner = inner;

        public bool TryGetValue(string key, out double value)
        {
            // A missing key yields false with an elevation of 0.
            if (_inner.TryGetValue(key, out var tuple)) { value = tuple.Elevation; return true; }
            value = 0; return false;
        }

        public bool ContainsKey(string key) => _inner.ContainsKey(key);
        /// <summary>
        /// The indexer throws for a missing key because it indexes the inner dictionary directly.
        /// </summary>
        public double this[string key] => _inner[key].Elevation;
        public IEnumerable<string> Keys => _inner.Keys;
        /// <summary>
        /// The projection is deferred, so each enumeration reads the current elevations.
        /// </summary>
        public IEnumerable<double> Values => _inner.Values.Select(v => v.Elevation);
        public int Count => _inner.Count;
        /// <summary>
        /// Each enumeration builds new pairs from the inner dictionary's current contents, with the
        /// same case-insensitive key order.
        /// </summary>
        public IEnumerator<KeyValuePair<string, double>> GetEnumerator() =>
            _inner.Select(kv => new KeyValuePair<string, double>(kv.Key, kv.Value.Elevation)).GetEnumerator();
        /// <summary>
        /// The non-generic enumerator delegates to the typed one.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
