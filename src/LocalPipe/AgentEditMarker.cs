using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Stamps "a human changed this after the agent" onto elements via extensible storage.
/// </summary>
/// <remarks>
/// Revit has no native change tracking that distinguishes agent writes from user edits. An
/// <see cref="ExtensibleStorageFilter"/> catches every edit to any element carrying the Axolotl
/// agent stamp, including users editing through Revit's own UI. Agent writes are recognised through
/// <see cref="AgentWriteScope"/>, which owns agent provenance explicitly.
/// </remarks>
internal sealed class AgentEditMarker : IUpdater
{
    /// <summary>Stable identity for the updater, so we can unregister it cleanly on shutdown.</summary>
    internal static readonly Guid UpdaterGuid = new Guid("77b433ee-2cce-4de4-bd14-1946b1b08a11");

    private readonly UpdaterId _id;

    internal AgentEditMarker(AddInId addInId)
    {
        // The updater id pairs the add-in id with the fixed guid. Register and Unregister both go
        // through GetUpdaterId, so they always use the same id.
        _id = new UpdaterId(addInId, UpdaterGuid);
    }

    public UpdaterId GetUpdaterId() => _id;

    public string GetUpdaterName() => "Axolotl BIM Agent Edit Marker";

    public string GetAdditionalInformation() =>
        "Records, on elements Axolotl BIM's agent made, that a person has since edited them, so the agent asks before changing or deleting them.";

    public ChangePriority GetChangePriority() => ChangePriority.Annotations;

    public void Execute(UpdaterData data)
    {
        using var span = Support.Profile.Span("handler.agent_edit_marker");

        // An agent-scoped write only counts what it touched and never marks anything, so the
        // agent's own commit cannot flag its elements as human-edited.
        if (AgentWriteScope.IsActive)
        {
            RecordAgentWrite(data);
            return;
        }

        try
        {
            Document doc = data.GetDocument();
            foreach (ElementId id in data.GetModifiedElementIds())
            {
                Element? element = doc.GetElement(id);
                // An id that no longer resolves to an element has nothing to mark and is skipped.
                if (element == null)
                {
                    continue;
                }

                // In a workshared model only elements the current user owns are marked.
                if (doc.IsWorkshared && WorksharingUtils.GetCheckoutStatus(doc, id) != CheckoutStatus.OwnedByCurrentUser)
                {
                    continue;
                }

                AgentProvenance.StampRead read = AgentProvenance.ReadStamps(element);

                if (AgentProvenance.ShouldMarkUserEdit(AgentWriteScope.IsActive, read))
                {
                    AgentProvenance.MarkUserEdited(element);
                }
            }
        }
        catch (Exception ex)
        {
            // An updater fires inside the committing Revit transaction: swallow and log, so a
            // failure here never affects the user's edit.
            System.Diagnostics.Trace.TraceWarning(
                $"[AgentEditMarker] evt=edit_marker failed, the user's transaction is unaffected: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Tally an agent-scoped write and the stamp kinds of the elements it modified.</summary>
    private static void RecordAgentWrite(UpdaterData data)
    {
        try
        {
            AgentModifiedTally? tally = AgentWriteScope.Tally;
            // With no tally, nothing collects the counts, so the notification is ignored.
            if (tally is null)
            {
                return;
            }

            tally.Fired();
            Document doc = data.GetDocument();
            foreach (ElementId id in data.GetModifiedElementIds())
            {
                Element? element = doc.GetElement(id);
                // A missing element is reported as unstamped (null). A stamp with no kind is
                // reported as an empty string, which the tally logs as "unknown".
                AgentProvenance.StampState? mark = element == null
                    ? null
                    : AgentProvenance.ReadStamps(element).Stamp;
                tally.Observe(id.Value, mark.HasValue ? mark.Value.Kind ?? "" : null);
            }
        }
        catch (Exception ex)
        {
            // Same swallow discipline as the user path above: this fires inside the agent's own
            // transaction, where a throw would roll the agent's write back over a diagnostic.
            System.Diagnostics.Trace.TraceWarning(
                $"[AgentEditMarker] evt=agent_modified_count failed, the write is unaffected: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Register the marker on all agent-stamped elements and start receiving events.</summary>
    internal static AgentEditMarker Register(AddInId addInId)
    {
        var marker = new AgentEditMarker(addInId);
        // Registered as optional, so documents can still be edited where the updater is not
        // loaded.
        UpdaterRegistry.RegisterUpdater(marker, isOptional: true);
        // Only elements that carry the agent schema trigger the updater, and any change type does.
        UpdaterRegistry.AddTrigger(
            marker.GetUpdaterId(),
            new ExtensibleStorageFilter(AgentProvenance.SchemaGuid),
            Element.GetChangeTypeAny());
        return marker;
    }

    /// <summary>Stop receiving events.</summary>
    internal static void Unregister(AgentEditMarker marker)
    {
        // A null marker is a no-op.
        if (marker == null)
        {
            return;
        }

        UpdaterRegistry.UnregisterUpdater(marker.GetUpdaterId());
    }
}
