using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <param name="ElementId">The element the row names. <c>null</c> when nothing on it could be
/// read.</param>
internal sealed record RowReading(long? ElementId, RowProvenance Provenance);

internal static class FootprintRowTargets {
    /// <summary>
    /// What a command's footprint reads: the element target the row names, if any.
    /// </summary>
    internal static RowTargetRef Of(ElementCommand row) {
        // A kind whose footprint changes nothing existing has no target to read.
        FootprintEffectSignature? ours = FootprintSignatures.For(row.Action);
        // A kind with no footprint signature falls through to the switch below.
        if (ours is not null && !FootprintGate.ChangesExisting(ours)) return RowTargetRef.NoTarget;

        switch (row.Action) {
            // Both identities: the element id first, the sync id when there is no id.
            case "update_wall":
            case "update_door":
            case "update_window":
            case "update_column":
            case "offset_part_face":
                return ByIdThenSyncId(row);
            case "delete_element": {
                // Deletion is named only by a positive element id. A zero, negative or missing id
                // names nothing.
                return row.RevitElementId is > 0
                    ? new RowTargetRef(RowTargetKind.Id, row.RevitElementId, null, null, null)
                    : RowTargetRef.NoName;
            }
            case "create_wall_parts":
                return string.IsNullOrWhiteSpace(row.OwnerRef)
                    ? RowTargetRef.NoName
                    : new RowTargetRef(RowTargetKind.SyncId, null, row.OwnerRef, null, null);
            case "divide_wall_layer":
                if (string.IsNullOrWhiteSpace(row.OwnerRef)) return RowTargetRef.NoName;
                // This is true for a null index as well as a negative one, so both name nothing.
                if (row.LayerIndex is not >= 0) return RowTargetRef.NoName;
                return new RowTargetRef(RowTargetKind.LayerParts, null, row.OwnerRef, null,
                    row.LayerIndex);
            case "place_door":
            case "place_window": {
                // A missing host index maps to -1, so it is refused the same way as a negative
                // one.
                int slot = row.HostWallIndex ?? -1;
                return slot < 0
                    ? RowTargetRef.NoName
                    : new RowTargetRef(RowTargetKind.WallSlot, null, null, slot, null);
            }
            default:
                return RowTargetRef.NoName;
        }
    }

    /// <summary>
    /// The row's element id when it has one, else its sync id; neither names nothing.
    /// </summary>
    private static RowTargetRef ByIdThenSyncId(ElementCommand row) {
        // An id of zero or below is treated as no id.
        long? id = row.RevitElementId is > 0 ? row.RevitElementId : null;
        string? syncId = string.IsNullOrWhiteSpace(row.BimElementId) ? null : row.BimElementId;
        if (id is null && syncId is null) return RowTargetRef.NoName;
        // When both identities are present, the kind is ById but the sync id is still carried
        // along.
        return new RowTargetRef(id.HasValue ? RowTargetKind.Id : RowTargetKind.SyncId, id, syncId,
            null, null);
    }

    /// <summary>
    /// The batch row of the wall that fills the given host slot, counting created and updated
    /// walls in order.
    /// </summary>
    internal static int? WallRowOfSlot(
        IReadOnlyList<ElementCommand> batch,
        int slot,
        int prefilledSlots = 0) {
        // For example, with slot 3 and 2 prefilled, this looks for the second create_wall or
        // update_wall row. A slot below the prefilled count was filled outside the batch.
        slot -= prefilledSlots; // the slots already filled before this batch
        if (slot < 0) return null;
        int seen = 0;
        for (int i = 0; i < batch.Count; i++) {
            if (batch[i].Action is "create_wall" or "update_wall") {
                if (seen == slot) return i;
                seen++;
            }
        }

        // There are fewer wall rows than the slot needs.
        return null;
    }

    /// <summary>
    /// The worst of a set of readings: an unreadable one first, then a user-owned one,
    /// else the first.
    /// </summary>
    internal static RowReading Worst(IReadOnlyList<RowReading> readings) {
        // No reading at all counts as unreadable.
        if (readings.Count == 0) return new RowReading(null, RowProvenance.Unreadable);
        // An unreadable reading outranks a user-owned one, whatever their order in the list.
        return readings.FirstOrDefault(r => r.Provenance == RowProvenance.Unreadable)
            ?? readings.FirstOrDefault(r => r.Provenance == RowProvenance.User)
            ?? readings[0];
    }

    /// <summary>One gate input per command, read from the row's target.</summary>
    internal static List<FootprintRowInput> Inputs(
        IReadOnlyList<ElementCommand> batch,
        IFootprintProvenanceReader reader,
        Func<int, bool>? hostFingerprintChanged = null) {
        var inputs = new List<FootprintRowInput>(batch.Count);
        for (int i = 0; i < batch.Count; i++) {
            RowTargetRef target = Of(batch[i]);
            switch (target.Kind) {
                case RowTargetKind.None:
                    // The row acts on itself, so it carries no element id and counts as the
                    // agent's.
                    inputs.Add(new(i, batch[i].Action, null, RowProvenance.Agent, false));
                    break;
                case RowTargetKind.Unnamed:
                    // An unnamed target only counts as unreadable for a kind with no footprint
                    // signature.
                    if (FootprintSignatures.For(batch[i].Action) is null)
                        inputs.Add(new(i, batch[i].Action, null, RowProvenance.Unreadable, false));
                    // Otherwise the row adds no input, so the list can be shorter than the batch.
                    // Each input keeps its batch index i.
                    break;
                default:
                    RowReading read = reader.Read(target);
                    // The reader's id is preferred over the target's id. Without a callback, the
                    // host fingerprint counts as unchanged.
                    inputs.Add(new(i, batch[i].Action, read.ElementId ?? target.ElementId,
                        read.Provenance, hostFingerprintChanged?.Invoke(i) ?? false));
                    break;
            }
        }
        return inputs;
    }
}
