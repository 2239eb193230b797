using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Support;
using Dralelor.RevitPlugin.UI;

namespace Dralelor.RevitPlugin.Commands;

/// <summary>
/// The Agent Mode button, the only place the write mode changes: Off, Read-only, Confirm or
/// Autonomous. Autonomous needs the plan's entitlement and is armed for one target the user picks:
/// a connected pipe client (paired for the horizon they choose, so its next <c>client_hello</c>
/// re-arms it), a relay caller, or a wait for the next paired client or relayed agent.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class AgentModeCommand : IExternalCommand
{
    private static readonly WriteMode[] Modes = { WriteMode.Off, WriteMode.ReadOnly, WriteMode.Confirm, WriteMode.Autonomous };

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            nint owner = commandData.Application.MainWindowHandle;
            WriteMode current = WriteGate.Current();
            var entitlement = AutonomyEntitlement.Decide();
            var (granted, secondsLeft, documentTitle, granteeLabel) = WriteGate.GrantStatus();
            string body = GrantStatusText.LiveGrant(granted, secondsLeft, granteeLabel, documentTitle)
                ?? $"Agent access is {AgentModeIndicator.Word(current)} now.";

            string? chosen = AgentModeDialog.Prompt(owner, "How may agents use this model?", body,
                ModeOptions(current, entitlement), "Cancel", null, AgentModeDialog.DialogPurpose.ModePicker);
            if (chosen is null)
                return Result.Cancelled;

            WriteMode mode = Modes.First(m => WriteGate.WireName(m) == chosen);
            if (mode != WriteMode.Autonomous)
            {
                // Any other mode ends a live grant.
                WriteGate.SetMode(mode);
                Trace.TraceInformation($"[AgentMode] User chose {WriteGate.WireName(mode)}");
                var (headline, consequences) = ArmOutcomeText.OutcomeText(mode, "", false, 0);
                AgentModeDialog.ShowMessage(owner, headline, consequences);
                return Result.Succeeded;
            }

            return ArmAutonomous(owner, commandData.Application.ActiveUIDocument?.Document);
        }
        catch (Exception ex)
        {
            Trace.TraceError("[AgentMode] Failed: " + ex.Message);
            message = ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>The four modes; Autonomous says why it is unavailable when the plan does not allow it.</summary>
    private static List<AgentModeOption> ModeOptions(WriteMode current, AutonomyEntitlementPolicy.Decision entitlement)
    {
        string Title(WriteMode m) => AgentModeIndicator.Word(m) + (m == current ? " (current)" : "");
        return new List<AgentModeOption>
        {
            new() { Id = WriteGate.WireName(WriteMode.Off), Title = Title(WriteMode.Off),
                Subtitle = "Agents can neither read nor change this model." },
            new() { Id = WriteGate.WireName(WriteMode.ReadOnly), Title = Title(WriteMode.ReadOnly),
                Subtitle = "Agents can read this model; every write is refused." },
            new() { Id = WriteGate.WireName(WriteMode.Confirm), Title = Title(WriteMode.Confirm), Recommended = true,
                Subtitle = "Every agent write asks you to approve it first." },
            new() { Id = WriteGate.WireName(WriteMode.Autonomous), Title = Title(WriteMode.Autonomous),
                Subtitle = entitlement.Available
                    ? GrantStatusText.AutonomousSubtitle(WriteGate.DefaultTtlMinutes, AutonomousBudgets.Current)
                    : "Not available: " + entitlement.Reason },
        };
    }

    /// <summary>
    /// Arms Autonomous for the target the user picks. The entitlement is decided again here: an
    /// unentitled user is told why and nothing changes.
    /// </summary>
    private static Result ArmAutonomous(nint owner, Document? doc)
    {
        var entitlement = AutonomyEntitlement.Decide();
        if (!entitlement.Available)
        {
            Trace.TraceInformation("[AgentMode] Autonomous refused: " + entitlement.Reason);
            AgentModeDialog.ShowMessage(owner, "Autonomous is not available", entitlement.Reason);
            return Result.Cancelled;
        }

        List<PipeConnectionInfo> live = PipeConnections.Snapshot();
        List<RelayCallersSeen.Caller> seen = RelayCallersSeen.Snapshot();
        ArmTarget? target = PickTarget(owner, live, seen);
        if (target is null)
            return Result.Cancelled;

        int ttl = WriteGate.DefaultTtlMinutes;
        string? note = null;
        if (target.ConnId > 0)
        {
            // A pipe client that presented a key is paired for the horizon the user picks; that
            // record is what its next client_hello finds (WriteGate.ArmFromPairing).
            PipeConnectionInfo? conn = PipeConnections.Snapshot().Find(c => c.ConnId == target.ConnId);
            if (conn is not null && ClientPairing.IsUsableKey(conn.PresentedKey))
            {
                string? horizon = AgentModeDialog.Prompt(owner, $"Pair {target.Label} for how long?",
                    "Within this time the client re-arms Autonomous by itself when it reconnects, for "
                    + GrantStatusText.Duration(ttl * 60L) + " each time.",
                    PairingHorizons.All.Select(h => new AgentModeOption
                        { Id = h.Id, Title = h.Title, Subtitle = h.Subtitle, Recommended = h.Recommended }).ToList(),
                    "Cancel", null, AgentModeDialog.DialogPurpose.ModePicker);
                if (horizon is null)
                    return Result.Cancelled;
                if (!PairedClientStore.Remember(conn, conn.PresentedKey!, ttl,
                        double.Parse(horizon, CultureInfo.InvariantCulture)))
                    note = "The pairing could not be saved, so this client will not be recognised after it reconnects.";
            }
            else
            {
                note = "This client presented no pairing key, so it will not be recognised after it reconnects.";
            }
        }

        string? documentGuid = null, documentKey = null, title = null;
        if (doc is { IsFamilyDocument: false })
        {
            // The same pair WriteGate compares on each write and App compares when a document closes.
            documentGuid = doc.CreationGUID.ToString();
            documentKey = DocumentKey.For(doc.PathName);
            title = doc.Title;
        }

        WriteGate.SetMode(WriteMode.Autonomous, target.ConnId, ttl, documentGuid, title, target.Label,
            target.GrantIdentity, awaitFirstRelayClaim: target.IsUnboundGrant, relayOnlyWait: target.RelayOnlyWait,
            documentKey: documentKey);
        Trace.TraceInformation($"[AgentMode] Autonomous armed for {target.Label} ({ttl} min)");

        var (headline, consequences) = ArmOutcomeText.OutcomeText(WriteMode.Autonomous, target.Label, target.IsUnboundGrant, ttl);
        AgentModeDialog.ShowMessage(owner, headline, note is null ? consequences : consequences + " " + note);
        return Result.Succeeded;
    }

    /// <summary>
    /// With nobody connected, offers the wait for a paired client; otherwise the picker of live
    /// clients (one row per agent session), relay callers and the wait for the next relayed agent.
    /// Null when cancelled or when the chosen target has gone since the picker was shown.
    /// </summary>
    private static ArmTarget? PickTarget(nint owner, List<PipeConnectionInfo> live, List<RelayCallersSeen.Caller> seen)
    {
        IReadOnlyList<AutonomousPickerModel.ClientRow> rows = AutonomousPickerModel.Aggregate(live);
        if (ArmTarget.PathFor(rows.Count, seen.Count) == ArmTarget.ArmPath.EmptyMachineDialog)
        {
            string? wait = AgentModeDialog.Prompt(owner, "No agent is connected",
                "Arm Autonomous now and the first client you have already paired picks it up when it connects. "
                + "Until one attaches, every write still asks.",
                new List<AgentModeOption>
                {
                    new() { Id = "paired", Title = "Wait for a paired client", Recommended = true },
                },
                "Cancel", null, AgentModeDialog.DialogPurpose.ModePicker);
            return wait is null ? null : ArmTarget.WaitingForPairedClient(ArmOutcomeText.WaitingForPairedClient);
        }

        // Clients whose client_hello asked for Autonomous wait for exactly this approval.
        HashSet<long> asked = AutonomousRequests.PeekPending(live);
        var options = new List<AgentModeOption>();
        foreach (var row in rows)
        {
            var facts = new List<string>();
            if (asked.Contains(row.ArmConnId)) facts.Add("asked for Autonomous");
            if (row.DeclaredName is { Length: > 0 } declared && declared != row.Title) facts.Add(declared);
            if (row.Workspace is { Length: > 0 } workspace) facts.Add(workspace);
            if (row.ProcessCount > 1) facts.Add($"×{row.ProcessCount} processes");
            facts.Add("connected " + row.FirstConnectedAtUtc.ToLocalTime().ToString("t", CultureInfo.CurrentCulture));
            options.Add(new AgentModeOption
            {
                Id = row.ArmConnId.ToString(CultureInfo.InvariantCulture),
                Title = row.Title,
                Subtitle = string.Join(" · ", facts),
                Recommended = asked.Contains(row.ArmConnId),
            });
        }
        foreach (var caller in seen)
        {
            options.Add(new AgentModeOption
            {
                Id = ArmTarget.ForRelayCaller(caller).PickerId,
                Title = caller.Display,
                Subtitle = "Relayed · last seen " + caller.LastSeenUtc.ToLocalTime().ToString("t", CultureInfo.CurrentCulture),
            });
        }
        options.Add(new AgentModeOption
        {
            Id = ArmTarget.WaitRowId,
            Title = "The next relayed agent",
            Subtitle = "The first relayed agent to reach this Revit takes it; pipe clients keep asking.",
        });

        string? picked = AgentModeDialog.Prompt(owner, "Arm Autonomous for which client?",
            "Only the client you choose writes without asking; every other client still asks before each write.",
            options, "Cancel", null, AgentModeDialog.DialogPurpose.ModePicker);
        if (picked is null)
            return null;

        // Re-read: a client may have left while the picker was open.
        ArmTarget? target = ArmTarget.Resolve(picked, PipeConnections.Snapshot(), RelayCallersSeen.Snapshot());
        if (target is null)
            AgentModeDialog.ShowMessage(owner, "That client is gone",
                "It disconnected while the picker was open. Nothing changed; choose Autonomous again.");
        return target;
    }
}
