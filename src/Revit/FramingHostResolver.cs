using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Resolves and pre-validates the host WALL a batch's <c>place_framing_in_host</c> elements nest under.
///
/// <list type="number">
/// <item><description>
/// <b>Host reads happen up front.</b> Resolving a host and reading <c>WallLocalFrame</c> are READS, so
/// they are done once, before any placement runs.
/// </description></item>
/// <item><description>
/// <b>Validation is part of the same pass, not a separate one.</b> It needs <c>WallLocalFrame.Of</c> to
/// succeed, and that is exactly what the strategy reads — a second resolution that can say yes to
/// something the placement then refuses is worse than doing it once.
/// </description></item>
/// <item><description>
/// <b><c>hostId</c> is required, not defaulted.</b> A wall has no single location, so there is no
/// well-defined default to fall back to.
/// </description></item>
/// </list>
/// </summary>
internal static class FramingHostResolver
{
    /// <summary>
    /// Per-element outcome of the pre-pass: either the resolved host or the reason the element was declined.
    /// </summary>
    internal readonly record struct Verdict(int Index, Wall? Host, BatchElementException? Decline);

    /// <summary>
    /// Resolves and validates every <c>place_framing_in_host</c> element in the batch, in ONE read pass.
    /// A failure is recorded against the element's own index and the rest of the pass continues, so a bad
    /// host rejects its own element without taking the others down.
    /// </summary>
    internal static List<Verdict> Precheck(Document doc, IReadOnlyList<ElementCommand> elements)
    {
        var verdicts = new List<Verdict>();

        for (var i = 0; i < elements.Count; i++)
        {
            var elem = elements[i];
            // Other actions get no verdict, so the result holds fewer entries than the batch and
            // must be matched by Index, not by position.
            if (elem.Action != BatchActions.PlaceFramingInHost)
            {
                continue;
            }

            // Only BatchElementException is caught, so any other exception still aborts the entire
            // pre-pass rather than one element.
            try
            {
                var host = Resolve(doc, elem);

                // The validation this pre-pass EXISTS for. It is deliberately the same call the strategy
                // makes next, so the two cannot disagree about what is acceptable.
                WallLocalFrame.Of(doc, host);

                // Reached only when the frame read did not throw; its result is discarded because
                // only success matters here.
                verdicts.Add(new Verdict(i, host, null));
            }
            catch (BatchElementException ex)
            {
                verdicts.Add(new Verdict(i, null, ex));
            }
        }

        // This is empty when the batch is empty or has no framing elements.
        return verdicts;
    }

    /// <summary>
    /// Resolves a framing element's host from its required <c>hostId</c>, the Revit element id of the wall.
    /// </summary>
    internal static Wall Resolve(Document doc, ElementCommand elem)
    {
        // A missing hostId reports the same not-found code as an id that matches nothing in the
        // document.
        if (elem.HostId is not { } hostId)
        {
            throw new BatchElementException(
                BatchFailureCodes.HostNotFound,
                $"{BatchActions.PlaceFramingInHost} requires 'hostId' — the Revit element id of the wall to " +
                "frame. Points are WALL-LOCAL, so without a host they cannot be placed at all.");
        }

        return Resolve(doc, hostId);
    }

    internal static Wall Resolve(Document doc, long hostId)
    {
        var element = doc.GetElement(new ElementId(hostId));

        if (element is null)
        {
            throw new BatchElementException(
                BatchFailureCodes.HostNotFound,
                $"No element {hostId} in this document. A Revit element id is document-local and " +
                $"does not survive a re-export; resolve the durable reference to an id against the document you " +
                $"are writing to.");
        }

        if (element is not Wall wall)
        {
            throw new BatchElementException(
                BatchFailureCodes.HostWrongType,
                $"Element {hostId} is a {element.Category?.Name ?? element.GetType().Name}, not a " +
                $"wall. {BatchActions.PlaceFramingInHost} frames walls.");
        }

        // Kind, family and structural, down to the message — the SAME helper every wall verb uses, so
        // these two cannot drift into disagreeing about what counts as a basic wall.
        try
        {
            PlacementService.RequireBasicWall(wall, BatchActions.PlaceFramingInHost, "framing");
        }
        catch (Exception ex)
        {
            // Any failure from the shared check is rewrapped as a BatchElementException with the
            // wrong-type code, because Precheck only catches that type; another exception type
            // would escape and end the whole pass.
            throw new BatchElementException(BatchFailureCodes.HostWrongType, ex.Message, ex);
        }

        return wall;
    }
}
