// Fabrication parts: discovery over the document's LOADED fabrication services, and the
// resolution of a service / button / condition for a placement request.
//
// This verb never loads parts and never adds a fabrication service: a document without a
// fabrication configuration with loaded services is refused with a plain fact.
//
// - List mode (list_fabrication_services): GetAllLoadedServices, GetButtonCount/GetButton per
//   palette, the condition count per button.
// - Resolution: service (by name or id) → button (by name) → condition (by index, refused when
//   out of range).
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Discovery over the document's LOADED fabrication services, and the resolution behind
/// <c>create_fabrication_part</c>. Every failure is a <see cref="PredicateRefusal"/> carrying a
/// plain fact.
/// </summary>
internal static class FabricationPartService
{
    private const double MmPerFoot = 304.8;

    /// <summary>1 mm, in feet.</summary>
    private const double LocationToleranceFt = 0.0032808398950131233;

    /// <summary>The loaded fabrication services — the single load check. Empty (or no
    /// configuration) → never placeable → Refuse, nothing loaded.</summary>
    private static IList<FabricationService> LoadedServices(Document doc)
    {
        FabricationConfiguration? cfg;
        try
        {
            // A lookup that throws is treated like a missing configuration, so every way of having
            // nothing to place ends in the one refusal below.
            cfg = FabricationConfiguration.GetFabricationConfiguration(doc);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            cfg = null;
        }
        var services = cfg?.GetAllLoadedServices();
        // An empty loaded-service list refuses just like a missing configuration: with no service
        // loaded, nothing could ever be placed.
        if (cfg is null || services is null || services.Count == 0)
        {
            // configurationPresent tells apart a document with no fabrication configuration from
            // one whose configuration has no loaded services; both refuse the same way.
            throw PredicateRefusal.Refused("fabrication_configuration_missing",
                "This document has no fabrication configuration with loaded services, and this "
                + "verb never loads one. Nothing was written.",
                new Dictionary<string, object?> { ["configurationPresent"] = cfg is not null });
        }
        return services;
    }

    /// <summary>Every loaded service with its buttons and condition counts; read-only probes,
    /// bounded (500 buttons per service).</summary>
    internal static Dictionary<string, object?> List(Document doc, string? serviceRef)
    {
        var services = LoadedServices(doc);
        // A null reference lists every loaded service. A reference that matches nothing gives an
        // empty "services" list here, not a refusal.
        var selected = serviceRef is null
            ? services.ToList()
            : services.Where(s => MatchesService(s, serviceRef)).ToList();
        var rows = new List<object?>();
        foreach (var svc in selected)
        {
            var buttons = new List<object?>();
            var truncated = false;
            // The cap counts buttons across all palettes of one service and resets for each
            // service. Setting the flag also stops the palette loop.
            for (var p = 0; p < svc.PaletteCount && !truncated; p++)
            {
                for (var i = 0; i < svc.GetButtonCount(p); i++)
                {
                    // The check comes before the add, so a service lists at most MaxListedButtons
                    // buttons.
                    if (buttons.Count >= FabricationPlan.MaxListedButtons)
                    {
                        truncated = true;
                        break;
                    }
                    var button = svc.GetButton(p, i);
                    buttons.Add(new Dictionary<string, object?>
                    {
                        ["name"] = button.Name,
                        ["palette"] = svc.GetPaletteName(p),
                        ["conditionCount"] = button.ConditionCount,
                    });
                }
            }
            var row = new Dictionary<string, object?>
            {
                ["id"] = svc.ServiceId,
                ["name"] = svc.Name,
                ["buttons"] = buttons,
            };
            // The key is present only when buttons were cut off.
            if (truncated) row["buttonsTruncated"] = true;
            rows.Add(row);
        }
        return new Dictionary<string, object?> { ["services"] = rows };
    }

    /// <summary>
    /// A numeric reference is compared with both the id and the name, so "12" matches service id 12
    /// and also a service named "12". Name matching ignores case.
    /// </summary>
    private static bool MatchesService(FabricationService s, string reference) =>
        (int.TryParse(reference, out var id) && s.ServiceId == id)
            || string.Equals(s.Name, reference, StringComparison.OrdinalIgnoreCase);

    /// <summary>A loaded service by its name or id — never created, never loaded.
    /// Zero matches OR ambiguity refuses and lists the loaded services: a wrong service is
    /// never used.</summary>
    internal static Resolved Resolve(Document doc, FabricationPlan.Request req)
    {
        // The level resolves before any fabrication check, so a bad level refuses first.
        var level = AreaSpaceService.ResolveLevelOrRefuse(doc, req.LevelRef);
        var services = LoadedServices(doc);
        var candidates = services.Where(s => MatchesService(s, req.ServiceRef)).ToList();
        // Exactly one match is required. Zero and several get separate codes, and both list every
        // loaded service so the caller can pick again.
        if (candidates.Count != 1)
        {
            throw PredicateRefusal.Refused(
                candidates.Count == 0 ? "fabrication_service_not_loaded" : "fabrication_service_ambiguous",
                candidates.Count == 0
                    ? $"No loaded fabrication service matches “{req.ServiceRef}”. Nothing was written."
                    : $"“{req.ServiceRef}” matches {candidates.Count} loaded services; pass the id. Nothing was written.",
                new Dictionary<string, object?>
                {
                    ["service"] = req.ServiceRef,
                    ["services"] = services
                        .Select(s => (object?)new Dictionary<string, object?> { ["id"] = s.ServiceId, ["name"] = s.Name })
                        .ToList(),
                });
        }
        var service = candidates[0];

        // Buttons are pooled over all palettes. The same name on two palettes counts as ambiguous.
        var allButtons = new List<FabricationServiceButton>();
        for (var p = 0; p < service.PaletteCount; p++)
        {
            for (var i = 0; i < service.GetButtonCount(p); i++)
            {
                allButtons.Add(service.GetButton(p, i));
            }
        }
        var matching = allButtons
            .Where(b => string.Equals(b.Name, req.ButtonRef, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matching.Count != 1)
        {
            throw PredicateRefusal.Refused(
                matching.Count == 0 ? "fabrication_button_not_found" : "fabrication_button_ambiguous",
                matching.Count == 0
                    ? $"Service “{service.Name}” has no button “{req.ButtonRef}”. Nothing was written."
                    : $"Service “{service.Name}” has {matching.Count} buttons named “{req.ButtonRef}”. Nothing was written.",
                new Dictionary<string, object?>
                {
                    ["service"] = service.Name,
                    ["button"] = req.ButtonRef,
                    ["buttons"] = allButtons.Take(FabricationPlan.MaxListedButtons).Select(b => (object?)b.Name).ToList(),
                });
        }
        var button = matching[0];

        // The button's condition list is the pick surface — a condition that does not exist refuses.
        if (req.Condition is { } ci && ci >= button.ConditionCount)
        {
            throw PredicateRefusal.Refused("fabrication_condition_invalid",
                $"Button “{button.Name}” has {button.ConditionCount} condition(s); condition {ci} does not exist. Nothing was written.",
                new Dictionary<string, object?>
                {
                    ["button"] = button.Name,
                    ["condition"] = ci,
                    ["conditions"] = Enumerable.Range(0, button.ConditionCount)
                        .Select(i => (object?)new Dictionary<string, object?>
                            { ["index"] = i, ["name"] = button.GetConditionName(i) })
                        .ToList(),
                });
        }

        // The condition index is not carried here; the caller reads it from the request.
        return new Resolved(level, button, service);
    }

    /// <summary>
    /// Creates the part from the resolved button on the resolved level — by the request's condition
    /// index, or by its width and height (the button's first condition when neither is given) — moves
    /// its origin to <c>req.At</c> (feet) and reads it back.
    /// </summary>
    internal static Dictionary<string, object?> Apply(Document doc, FabricationPlan.Request req, Resolved resolved)
    {
        var part = req.WidthFt is { } width && req.HeightFt is { } height
            ? FabricationPart.Create(doc, resolved.Button, width, height, resolved.Level.Id)
            : FabricationPart.Create(doc, resolved.Button, req.Condition ?? 0, resolved.Level.Id);
        var target = new XYZ(req.At.X, req.At.Y, req.At.Z);
        var offset = target - part.Origin;
        if (offset.GetLength() > LocationToleranceFt)
            ElementTransformUtils.MoveElement(doc, part.Id, offset);
        // Read back: the origin the part actually has, in the caller's millimetres.
        var placed = part.Origin;
        return new Dictionary<string, object?>
        {
            ["elementId"] = part.Id.Value,
            ["service"] = resolved.Service.Name,
            ["button"] = resolved.Button.Name,
            ["condition"] = req.Condition,
            ["level"] = resolved.Level.Name,
            ["originMm"] = new[] { placed.X * MmPerFoot, placed.Y * MmPerFoot, placed.Z * MmPerFoot },
            ["placedMatchesRequest"] = placed.DistanceTo(target) <= LocationToleranceFt,
            ["changedIds"] = new List<long> { part.Id.Value },
        };
    }

    /// <summary>The resolved placement — the level, the chosen service, its button. Built only
    /// through <see cref="Resolve"/>.</summary>
    internal sealed record Resolved(Level Level, FabricationServiceButton Button, FabricationService Service);
}
