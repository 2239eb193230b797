/*
 * Creates the Revit fitting for a connect_mep_fitting request in two steps. Resolve checks every
 * connector and any trunk against the document before anything is created. Apply then takes that
 * Resolved result and makes the fitting with the Revit create call that matches its kind. It then
 * regenerates and reads the fitting's own connectors to list the elements it joined. Apply reads
 * Resolved.Connectors in request order and expects Trunk to be set for a takeoff, so it must only
 * be called with the result of Resolve for the same request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Exceptions;
using Dralelor.RevitPlugin.Revit;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The connect_mep_fitting write: resolve every connector, create the fitting Revit's own
/// way — Tee, Elbow, Transition, Union, Cross or Takeoff — then regenerate once and confirm
/// each named element actually joined.
///
/// No element is created except the fitting the caller asked for, and a fitting Revit cannot
/// make from the connectors given is refused with the reason.
/// </summary>
internal static class FittingService
{
    /// <summary>
    /// Revit stores lengths in feet, so a coordinate of 1.5 ft is reported as 1.5 × 304.8 = 457.2
    /// mm.
    /// </summary>
    private const double MmPerFoot = 304.8;

    /// <summary>
    /// Resolves every connector and the trunk before Revit has created anything; the first
    /// that cannot be resolved is refused. Connectors of different domains, two connectors of
    /// the same element, a connector already joined, and a trunk that is not a duct or pipe
    /// each fail a check up front rather than partway through the work.
    /// </summary>
    internal static Resolved Resolve(Document doc, FittingPlan.Request req)
    {
        // ToList runs ResolveConnector on each reference in request order, so the first bad
        // connector throws and the later ones are never checked.
        var connectors = req.Connectors
            .Select(r => ResolveConnector(doc, r))
            .ToList();

        var domains = connectors.Select(c => c.Domain).Distinct().ToList();
        // With more than one distinct domain, for example a duct connector and a pipe connector,
        // the request is refused. Parse always requires at least one connector, so domains[0]
        // later on is never out of range.
        if (domains.Count > 1)
            throw PredicateRefusal.Refused("connector_domain_mismatch",
                $"{FittingPlan.VerbName}: the connectors span more than one domain " +
                $"({string.Join(", ", domains)}). Nothing was written.",
                new Dictionary<string, object?>
                {
                    ["domains"] = domains.Select(d => d.ToString()).ToList(),
                });

        var owners = connectors.Select(c => c.Owner.Id.Value).ToList();
        // A repeated owner shrinks the distinct count, e.g. owners [10, 10, 12] give 2 distinct
        // against 3 entries, and the request is refused.
        if (owners.Distinct().Count() != owners.Count)
            throw PredicateRefusal.Refused("connectors_same_element",
                $"{FittingPlan.VerbName}: two of the connectors belong to the same element, " +
                $"which a fitting cannot join to itself. Nothing was written.",
                new Dictionary<string, object?>{["elementIds"] = owners});

        MEPCurve? trunk = null;
        if (req.TrunkId is long id)
        {
            // The as-cast yields null both for a missing id and for a non-curve element. The
            // pattern check below treats both the same, because null matches neither Duct nor
            // Pipe.
            trunk = doc.GetElement(new ElementId(id)) as MEPCurve;
            if (trunk is not (Duct or Pipe))
                throw PredicateRefusal.Refused("trunk_not_duct_or_pipe",
                    $"{FittingPlan.VerbName}: trunk {id} is not a duct or a pipe in this document. " +
                    $"Nothing was written.",
                    new Dictionary<string, object?> { ["elementId"] = id });
        }

        return new Resolved(connectors, trunk, domains[0]);
    }

    private static Connector ResolveConnector(Document doc, FittingPlan.ConnectorRef r)
    {
        var element = doc.GetElement(new ElementId(r.ElementId));
        // A missing element also fails this pattern. The message below uses element == null to
        // tell "no such element" apart from "wrong category".
        if (element is not (Duct or Pipe))
        {
            const string cause = "owner_not_duct_or_pipe";
            var message = element == null
                ? $"No element {r.ElementId} in this document. Nothing was written."
                : $"Element {r.ElementId} is a {element.Category?.Name}, not a duct or a pipe. " +
                  $"Nothing was written.";
            throw PredicateRefusal.Refused(cause, message, MepCurvePlan.DropNulls(
                new Dictionary<string, object?>
                {
                    ["elementId"] = r.ElementId,
                    ["category"]  = element?.Category?.Name,
                }));
        }

        var manager = ((MEPCurve)element).ConnectorManager;
        var available = new List<object?>();
        Connector? found = null;
        // The loop does not stop at a match, so the refusal can list every connector of the
        // element with its domain and connection state.
        foreach (Connector c in manager.Connectors)
        {
            available.Add(new Dictionary<string, object?>
            {
                ["index"] = c.Id, ["domain"] = c.Domain.ToString(), ["connected"] = c.IsConnected,
            });
            // Connector.Id is the connectorIndex the caller names, not an element id.
            if (c.Id == r.ConnectorIndex) found = c;
        }

        if (found == null)
            throw PredicateRefusal.Refused("connector_not_found",
                $"Element {r.ElementId} has no connector {r.ConnectorIndex}. Nothing was written.",
                new Dictionary<string, object?>
                {
                    ["elementId"] = r.ElementId, ["connectorIndex"] = r.ConnectorIndex,
                    ["connectors"] = available,
                });

        // A connector that is already joined cannot take the new fitting, so it is refused here
        // rather than left for Revit to fail on.
        if (found.IsConnected)
            throw PredicateRefusal.Refused("connector_already_connected",
                $"Connector {r.ConnectorIndex} of element {r.ElementId} is already connected. " +
                $"Nothing was written.",
                new Dictionary<string, object?>
                {
                    ["elementId"] = r.ElementId, ["connectorIndex"] = r.ConnectorIndex,
                });

        return found;
    }

    /// <summary>The document change: create the requested fitting at the resolved connectors.</summary>
    internal static Dictionary<string, object?> Apply(Document doc, FittingPlan.Request req,
        Resolved r)
    {
        FamilyInstance fitting;
        try
        {
            var c = r.Connectors;
            // Each kind passes exactly as many connectors as ConnectorCount gave it in Parse, so
            // the indexes here are in range. Parse allows only the six kinds, so the default arm
            // is always a takeoff, and Resolve has set Trunk for it.
            fitting = req.Fitting switch
            {
                FittingPlan.Elbow      => doc.Create.NewElbowFitting(c[0], c[1]),
                FittingPlan.Transition => doc.Create.NewTransitionFitting(c[0], c[1]),
                FittingPlan.Union      => doc.Create.NewUnionFitting(c[0], c[1]),
                FittingPlan.Tee        => doc.Create.NewTeeFitting(c[0], c[1], c[2]),
                FittingPlan.Cross      => doc.Create.NewCrossFitting(c[0], c[1], c[2], c[3]),
                _                      => doc.Create.NewTakeoffFitting(c[0], r.Trunk!),
            };
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException e)
        {
            // Only Revit's ApplicationException becomes a fitting_failed refusal carrying Revit's
            // message. Any other exception propagates unchanged.
            throw PredicateRefusal.Refused("fitting_failed",
                $"{FittingPlan.VerbName}: Revit could not create the {req.Fitting}: {e.Message} " +
                $"Nothing was written.",
                new Dictionary<string, object?>
                {
                    ["fitting"] = req.Fitting, ["reason"] = e.Message,
                });
        }

        // Regeneration has to happen before AllRefs is read below, so that the connections reflect
        // the newly placed fitting.
        using (Regen.Time("FittingService")) doc.Regenerate();

        // Which elements the fitting is joined to, seen from the fitting's side — the
        // confirmation that every element named actually joined something.
        var joined = new List<long>();
        // Logical connectors, owners that are MEP systems, and the fitting itself are skipped, and
        // duplicates are not added again. So each physically joined element appears at most once.
        if (fitting.MEPModel?.ConnectorManager is { } cm)
            foreach (Connector c in cm.Connectors)
                foreach (Connector other in c.AllRefs)
                    if (other.ConnectorType != ConnectorType.Logical
                        && other.Owner is not MEPSystem
                        && other.Owner.Id != fitting.Id
                        && !joined.Contains(other.Owner.Id.Value))
                        joined.Add(other.Owner.Id.Value);

        var deviation = new List<string>();
        var expectedJoined = req.Connectors.Select(x => x.ElementId).ToList();
        if (req.TrunkId is long trunkId) expectedJoined.Add(trunkId);
        // For a takeoff the trunk also counts as an expected element. If any requested element is
        // missing from joined, the result is still returned, with "deviation" naming
        // connectedElementIds.
        if (expectedJoined.Any(id => !joined.Contains(id)))
            deviation.Add("connectedElementIds");

        // A fitting whose Location is not a LocationPoint gets a null point, and so a null
        // locationMm.
        var p = (fitting.Location as LocationPoint)?.Point;
        var result = new Dictionary<string, object?>
        {
            ["changed"]              = 1,
            ["fitting"]              = req.Fitting,
            ["elementId"]            = fitting.Id.Value,
            ["category"]             = fitting.Category?.Name,
            ["familyName"]           = fitting.Symbol?.Family?.Name,
            ["typeName"]             = fitting.Symbol?.Name,
            ["partType"]             = (fitting.MEPModel as MechanicalFitting)?.PartType.ToString(),
            ["locationMm"]           = p == null ? null : new[]
                { Math.Round(p.X * MmPerFoot, 1), Math.Round(p.Y * MmPerFoot, 1), Math.Round(p.Z * MmPerFoot, 1) },
            ["connectedElementIds"]  = joined,
            ["connectorCount"]       = fitting.MEPModel?.ConnectorManager?.Connectors.Size,
        };
        if (deviation.Count > 0) result["deviation"] = deviation;
        result["changedIds"] = new List<long> { fitting.Id.Value };
        return MepCurvePlan.DropNulls(result);
    }

    /// <summary>
    /// Domain holds the one domain that Resolve found all connectors share, and Trunk is non-null
    /// only for a takeoff.
    /// </summary>
    internal sealed record Resolved(
        IReadOnlyList<Connector> Connectors,
        MEPCurve? Trunk,
        Domain Domain);
}
