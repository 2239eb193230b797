/*
 * Creates Revit Parts for a wall resolved from a command's owner reference, and reports how many
 * Parts fall in each layer. Apply handles one command. It either answers from a PreMade entry
 * built earlier by PreMake, or it opens its own transaction, creates Parts if the wall has none,
 * counts them per layer through CreateWallPartsPlan.LayerRows, and commits. PreMake creates Parts
 * for many eligible walls in one transaction and returns entries keyed by wall element id, and
 * IsPreMade checks a row against that map. The mutable Claimed flag on a shared PreMade makes only
 * one command per wall report the Parts as created.
 */
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Support;
using Autodesk.Revit.DB;
using System.Diagnostics;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// One create_wall_parts command: creates parts for the host wall `ownerRef` and returns the wall's
/// layer structure.
/// It returns the `Applied` shape for mutation reporting.
/// </summary>
internal static class CreateWallPartsService
{
  internal static Applied Apply(
    Document doc,
    ElementCommand cmd,
    IDictionary<long, PreMade>? preMade = null
  )
  {
    if (string.IsNullOrWhiteSpace(cmd.OwnerRef))
      throw new ArgumentException("create_wall_parts: ownerRef (the host wall's Sync ID) is required");

    // Resolution errors propagate to the caller here, unlike in PreMake and IsPreMade, which
    // swallow them.
    var wall = DivideWallLayerService.ResolveHost(doc, cmd.OwnerRef);
    var hostId = wall.Id.Value;

    AgentWriteScope.NoteCreateWallPartsHost(hostId);

    if (preMade is not null && preMade.TryGetValue(hostId, out var precreated))
    {
      // 1:1 claim: only the first command on this wall reports the parts as created
      var created = !precreated.Claimed;
      precreated.Claimed = true;
      Trace.TraceInformation($"[CreateWallParts] {cmd.BimElementId}: wall {hostId} partsCreated={created} (batch) layers={precreated.Layers.Count}");
      // Every claimant gets the same Layers, but only the first gets the PartIds as MadeIds; later
      // commands on the same wall get an empty list.
      return new Applied(
        hostId,
        new CreateWallPartsResult(cmd.OwnerRef!, created, precreated.Layers),
        created ? precreated.PartIds : Array.Empty<long>()
      );
    }

    using (var tx = new Transaction(doc, "Dralelor: Create Wall Parts"))
    {
      // The transaction gets BatchFailureHandler as its failures preprocessor and clears failures
      // after rollback, the same setup PreMake uses.
      var failureOptions = tx.GetFailureHandlingOptions();
      failureOptions.SetFailuresPreprocessor(new BatchFailureHandler());
      failureOptions.SetClearAfterRollback(true);
      tx.SetFailureHandlingOptions(failureOptions);

      tx.Start();

      try
      {
        var partsCreated = false;
        var madeIds = new List<long>();
        // Parts are made only for a wall without them, so a repeat command reports
        // partsCreated=false and no made ids but still returns the layer rows.
        if (!PartUtils.HasAssociatedParts(doc, wall.Id))
        {
          using (Profile.Span("parts.create_parts"))
            PartUtils.CreateParts(doc, new List<ElementId> { wall.Id });

          using (Regen.Time("CreateWallPartsService"))
            doc.Regenerate();

          partsCreated = true;
          // The ids are read back after Regenerate, within the still open transaction.
          madeIds.AddRange(PartUtils.GetAssociatedParts(doc, wall.Id, false, true).Select(id => id.Value));
          Profile.Count("parts.made", madeIds.Count);
        }

        var read = Profile.Mark();
        // Layers are read before Commit, so a later rollback discards this result along with the
        // Parts.
        var layers = CreateWallPartsPlan.LayerRows(LayerOfEachPart(doc, wall));
        Profile.Since("parts.layer_read", read);

        var failuresBefore  = Profile.TicksOf("failures.preprocess");
        var commitStart     = Profile.Mark();
        var committed       = tx.Commit() == TransactionStatus.Committed;

        // When Profile.Mark returned 0, no commit timing is recorded.
        if (commitStart != 0)
        {
          Profile.Commit("parts", commitStart, BatchTiming.Now(), failuresBefore);
        }
        // A rollback by Revit becomes an exception, which the catch below logs and rethrows.
        if (!committed)
          throw new InvalidOperationException(
            $"create_wall_parts: Revit rolled back the Parts of wall {hostId}. Nothing was changed.");

        Trace.TraceInformation($"[CreateWallParts] {cmd.BimElementId}: wall {hostId} partsCreated={partsCreated} layers={layers.Count}");
        return new Applied(hostId, new CreateWallPartsResult(cmd.OwnerRef!, partsCreated, layers), madeIds);
      }
      catch (Exception ex)
      {
        Trace.TraceError($"[CreateWallParts] {cmd.BimElementId}: failed: {ex}");
        // RollBack runs only while the transaction is still Started. After a Commit attempt the
        // status has changed, so it is not rolled back twice.
        if (tx.GetStatus() == TransactionStatus.Started)
          tx.RollBack();
        throw;
      }
    }
  }

  internal static Dictionary<long, PreMade> PreMake(
      Document doc, IEnumerable<ElementCommand> rows)
  {
    using var _span = Profile.Span("parts.batch.premake");
    var walls = new List<ElementId>();
    var wallById = new Dictionary<long, Wall>();
    var seen = new HashSet<long>();
    foreach (var cmd in rows)
    {
      if (string.IsNullOrWhiteSpace(cmd.OwnerRef))
        continue;

      Wall wall;
      try
      {
        wall = DivideWallLayerService.ResolveHost(doc, cmd.OwnerRef);
      }
      catch (Exception ex) when (ex is BatchElementException
        or ArgumentException or InvalidOperationException or ApplicationException)
      {
        // Resolve again in the per row service call.
        continue;
      }

      // The seen set stops two rows naming the same wall from adding it twice. Walls that already
      // have Parts are left to Apply, which reports partsCreated=false for them.
      if (!seen.Add(wall.Id.Value) || PartUtils.HasAssociatedParts(doc, wall.Id))
        continue;

      if (!PartUtils.AreElementsValidForCreateParts(doc, new List<ElementId> { wall.Id }))
        continue;

      walls.Add(wall.Id);
      wallById[wall.Id.Value] = wall;
    }

    // With zero or one eligible wall, batching gains nothing. The empty map sends every row
    // through Apply's own transaction.
    if (walls.Count < 2)
      return new Dictionary<long, PreMade>();

    foreach (var id in walls)
      AgentWriteScope.NoteCreateWallPartsHost(id.Value);

    using var tx = new Transaction(doc, "Dralelor: Create Wall Parts");
    var failureOptions = tx.GetFailureHandlingOptions();
    failureOptions.SetFailuresPreprocessor(new BatchFailureHandler());
    failureOptions.SetClearAfterRollback(true);
    tx.SetFailureHandlingOptions(failureOptions);

    tx.Start();

    Dictionary<long, PreMade> made;
    long failuresBefore;
    long commitStart;
    bool committed;
    try
    {
      using (Profile.Span("parts.create_parts"))
        PartUtils.CreateParts(doc, walls);

      using (Regen.Time("CreateWallPartsService.batch"))
        doc.Regenerate();

      // Each wall's Part ids and layer rows are read inside the transaction, before Commit.
      made = walls.ToDictionary(
          id => id.Value,
          id => new PreMade(
              PartUtils.GetAssociatedParts(doc, id, false, true).Select(p => p.Value).ToList(),
              CreateWallPartsPlan.LayerRows(LayerOfEachPart(doc, wallById[id.Value]))));

      failuresBefore = Profile.TicksOf("failures.preprocess");
      commitStart = Profile.Mark();
      committed = tx.Commit() == TransactionStatus.Committed;
    }
    catch (Exception ex) when (ex is ApplicationException or InvalidOperationException or ArgumentException)
    {
      if (tx.GetStatus() == TransactionStatus.Started)
        tx.RollBack();
      Trace.TraceWarning($"[CreateWallParts] evt=parts_batch failed walls={walls.Count}: {ex.GetType().Name}: {ex.Message}; every row takes its own path");
      // An empty map on failure or rollback means no row is treated as premade.
      return new Dictionary<long, PreMade>();
    }

    if (!committed)
    {
      Trace.TraceWarning($"[CreateWallParts] evt=parts_batch rolled_back walls={walls.Count}: every row takes its own path");
      return new Dictionary<long, PreMade>();
    }

    // Profiling and logging run only after a successful commit, through PostCommit.Measure.
    PostCommit.Measure("parts_batch", () =>
    {
      if (commitStart != 0)
        Profile.Commit("parts_batch", commitStart, BatchTiming.Now(), failuresBefore);

      Profile.Count("parts.batch_walls", walls.Count);
      Profile.Count("parts.made", made.Values.Sum(m => m.PartIds.Count));
      Trace.TraceInformation($"[CreateWallParts] evt=parts_batch walls={walls.Count} parts={made.Values.Sum(m => m.PartIds.Count)}");
    });
    return made;
  }
  internal static bool IsPreMade(
      Document doc, string? ownerRef, IReadOnlyDictionary<long, PreMade> preMade)
  {
    // An empty map returns false without resolving the wall. Resolution failures also give false.
    if (preMade.Count == 0)
      return false;

    try
    {
      return preMade.ContainsKey(DivideWallLayerService.ResolveHost(doc, ownerRef).Id.Value);
    }
    catch (Exception ex) when (ex is BatchElementException
      or ArgumentException or InvalidOperationException or ApplicationException)
    {
      return false;
    }
  }

  /// <summary>
  /// MadeIds lists the Parts newly made on behalf of this command; it is empty when the wall
  /// already had Parts or another command claimed them.
  /// </summary>
  internal sealed record Applied(
    long ElementId,
    CreateWallPartsResult Result,
    IReadOnlyList<long>? MadeIds = null
  );

  /// <summary>One wall's outcome from the batched PartUtils.CreateParts pass.</summary>
  internal sealed class PreMade
  {
    public PreMade(IReadOnlyList<long> partIds, List<CreateWallPartsLayer> layers)
    {
      PartIds = partIds;
      Layers = layers;
    }

    internal IReadOnlyList<long> PartIds { get; }
    internal List<CreateWallPartsLayer> Layers { get; }
    /// <summary>
    /// Claimed starts false and is set by the first Apply that reads this entry.
    /// </summary>
    internal bool Claimed { get; set; }
  }


  private static List<int> LayerOfEachPart(Document doc, Wall wall)
  {
    // Layer widths of the wall type's compound structure, used to match each part to its layer index
     var layerWidths =
      wall.WallType.GetCompoundStructure()?.GetLayers().Select(l => l.Width).ToList()
      ?? new List<double>();

    // Parts for which PartLayerMatch.LayerOf returns null are dropped, so they are counted in no
    // layer row. A wall type without a compound structure gives an empty width list.
    return DivideWallLayerService.ReadPartInfos(doc, wall)
      .Select(p => PartLayerMatch.LayerOf(p.NormalWidthFt, p.OffsetFromExteriorFt, layerWidths))
      .Where(layer => layer.HasValue)
      .Select(layer => layer!.Value)
      .ToList();
  }

}
