using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// A refusal that leaves the document untouched. It carries a stable <c>code</c> and the fields that let the caller
/// fix the call rather than retry it. <see cref="Payload"/> turns the message, the code and the fields into the error
/// response.
/// </summary>
internal sealed class PredicateRefusal : System.ArgumentException
{
    /// <summary>
    /// Codes the caller acts on. Renaming one breaks every caller that matches the old string.
    /// </summary>
    internal const string UnitSpecMismatchCode = "unit_spec_mismatch";
    internal const string UnitUnknownCode = "unit_unknown";
    internal const string ParamUnresolvedCode = "param_unresolved";

    /// <summary>
    /// 100 m expressed in feet: 100 / 0.3048 = 328.0839895... ft. It is used both in the over-cap
    /// message and as the maxRadiusFt field.
    /// </summary>
    private const double MaxRadiusFeet = 328.0839895013123;

    /// <summary>
    /// This text is sent twice: as the hint field, and inside the message of the wall refusal.
    /// </summary>
    private const string WallDzMoveHint =
        "A wall's height comes from its levels and its base offset, so a vertical move does not move it. Set the wall's base constraint and Base Offset instead.";

    /// <summary>
    /// The constructor is private, so refusals are built only through the factories below. As an
    /// ArgumentException, a refusal is also caught by any catch for ArgumentException.
    /// </summary>
    private PredicateRefusal(string message, string code, IReadOnlyDictionary<string, object> fields) : base(message)
    {
        Code = code;
        Fields = fields;
    }

    internal string Code { get; }
    internal IReadOnlyDictionary<string, object> Fields { get; }

    /// <summary>
    /// A refusal that already carries its code and fields, for a caller that needs nothing but a refusal to be thrown.
    /// </summary>
    internal static PredicateRefusal Refused(string code, string message, IReadOnlyDictionary<string, object> fields)
        => new(message, code, fields);

    /// <summary>
    /// An argument the verb does not allow. Carries the argument's name.
    /// </summary>
    internal static PredicateRefusal ArgumentNotAllowed(string arg, string message)
        => new(message, "argument_not_allowed", new Dictionary<string, object> { ["arg"] = arg });

    /// <summary>
    /// A write that asked for one kind of target and was given the other. Carries the scope and the ids that did not
    /// match it, flagged when the list was truncated.
    /// </summary>
    internal static PredicateRefusal ScopeMismatch(string scope, IReadOnlyList<long> mismatchedIds, bool truncated)
    {
        // The field keys are part of the contract. The caller reads scope and mismatchedIds to fix
        // the call.
        var fields = new Dictionary<string, object>
        {
            ["scope"] = scope,
            ["mismatchedIds"] = mismatchedIds,
        };
        // The key is present only when the list was cut. Its absence means mismatchedIds is
        // complete.
        if (truncated)
        {
            fields["mismatchedTruncated"] = true;
        }

        // A "type" scope was given ids that are not types. Any other scope was given ids that are
        // types. For example, scope "type" with 3 ids and truncated gives "3+ target id(s) are not
        // element types".
        var kind = scope == "type" ? "not element types" : "element types";
        return new PredicateRefusal(
            $"scope '{scope}' was asked for, but {mismatchedIds.Count}{(truncated ? "+" : "")} target id(s) are " +
            $"{kind}: {string.Join(", ", mismatchedIds)}. Nothing was written.",
            "scope_mismatch",
            fields);
    }

    /// <summary>
    /// A category name that matches no known token. Carries the tokens the caller may pass instead, and notes that an
    /// OST_* BuiltInCategory name is accepted too.
    /// </summary>
    internal static PredicateRefusal CategoryUnknown(string category, IReadOnlyList<string> validCategories)
    {
        // acceptsBuiltInCategory is always true here. It tells the caller that an OST_* name would
        // also be accepted.
        return new PredicateRefusal(
            "Unknown category '" + category + "'. Pass a token from validCategories, or an OST_* BuiltInCategory name.",
            "category_unknown",
            new Dictionary<string, object>
            {
                ["category"] = category,
                ["validCategories"] = validCategories,
                ["acceptsBuiltInCategory"] = true,
            });
    }

    /// <summary>
    /// A radius that is over the cap, or not a positive finite number.
    /// </summary>
    internal static PredicateRefusal RadiusInvalid(string reason)
        => new(
            reason == "over_cap"
                ? $"The radius is over the {MaxRadiusFeet} ft (100 m) cap."
                : "The radius must be a positive, finite number.",
            "radius_invalid",
            new Dictionary<string, object> { ["reason"] = reason, ["maxRadiusFt"] = MaxRadiusFeet });

    /// <summary>
    /// A base level that sits above the top level. Carries the id, name and elevation of both levels.
    /// </summary>
    internal static PredicateRefusal ShaftLevelsInverted((long Id, string Name, double ElevationFeet) baseLevel, (long Id, string Name, double ElevationFeet) topLevel, string message)
        => new(message, "shaft_levels_inverted", new Dictionary<string, object>
        {
            ["base"] = new Dictionary<string, object> { ["id"] = baseLevel.Id, ["name"] = baseLevel.Name, ["elevationFt"] = baseLevel.ElevationFeet },
            ["top"] = new Dictionary<string, object> { ["id"] = topLevel.Id, ["name"] = topLevel.Name, ["elevationFt"] = topLevel.ElevationFeet },
        });

    /// <summary>
    /// A view name shared by more than one view. Carries the distinct matching ids in ascending order.
    /// </summary>
    internal static PredicateRefusal NameAmbiguous(string name, IEnumerable<long> matchingIds)
    {
        // Duplicates collapse before counting. For example, [42, 7, 42] gives "2 views" and ids
        // [7, 42].
        var ids = matchingIds.Distinct().Order().ToList();
        return new PredicateRefusal(
            $"{ids.Count} views are named “{name}” ({string.Join(", ", ids)}): pass the viewId of the one you mean. Nothing was written.",
            "name_ambiguous",
            new Dictionary<string, object> { ["name"] = name, ["ids"] = ids });
    }

    /// <summary>
    /// A view that could not be found by id or name. Carries the names that were tried.
    /// </summary>
    internal static PredicateRefusal ViewNotFound(string verb, long? viewId, string? viewName, IReadOnlyList<string> triedNames, string message)
    {
        // verb is always present. viewId and viewName appear only when they were given.
        var fields = new Dictionary<string, object> { ["verb"] = verb };
        // The pattern unwraps the nullable, so a null viewId adds no key rather than a null value.
        if (viewId is { } id)
        {
            fields["viewId"] = id;
        }

        if (viewName is not null)
        {
            fields["viewName"] = viewName;
        }

        // triedNames is always set, even when empty, so the caller can tell that nothing was
        // tried.
        fields["triedNames"] = triedNames;
        return new PredicateRefusal(message, "view_not_found", fields);
    }

    /// <summary>
    /// A vertical move that names walls, which a move cannot lift. Carries the walls, the offset and the parameter to
    /// set instead.
    /// </summary>
    internal static PredicateRefusal WallDzMoveRefused(WallDzMovePlan.Refusal refusal)
    {
        // wallIds may be a cut list. wallIdsTruncated marks it, and the "+" after the count in the
        // message marks it too.
        var fields = new Dictionary<string, object> { ["wallIds"] = refusal.WallIds };
        if (refusal.WallIdsTruncated)
        {
            fields["wallIdsTruncated"] = true;
        }

        fields["dzMm"] = refusal.DzMm;
        // This names the parameter to set instead of moving.
        fields["parameter"] = "WALL_BASE_OFFSET";
        fields["hint"] = WallDzMoveHint;
        // For example, dz 300 mm on 2 walls gives "A vertical move of 300 mm names 2 wall(s) (…)",
        // followed by the hint.
        return new PredicateRefusal(
            $"A vertical move of {refusal.DzMm} mm names {refusal.WallIds.Count}{(refusal.WallIdsTruncated ? "+" : "")} wall(s) " +
            $"({string.Join(", ", refusal.WallIds)}). {WallDzMoveHint} Nothing was moved.",
            "wall_dz_move_refused",
            fields);
    }

    /// <summary>
    /// A combined schedule column that already exists with the same parameters, order and separators.
    /// </summary>
    internal static PredicateRefusal ScheduleFieldExists(long scheduleId, string parameter)
        => new(
            "The combined column '" + parameter + "' already combines these parameters, in this order and with these separators. Nothing was written.",
            "schedule_field_exists",
            new Dictionary<string, object> { ["scheduleId"] = scheduleId, ["parameter"] = parameter });

    /// <summary>
    /// A unit token that is not known. Carries the units the caller may use.
    /// </summary>
    internal static PredicateRefusal UnknownUnit(string unit, IReadOnlyList<string> validUnits)
        => new(
            $"Unknown unit '{unit}'. Use one of: {string.Join(", ", validUnits)}, or a full autodesk.unit.unit id.",
            UnitUnknownCode,
            new Dictionary<string, object> { ["unit"] = unit, ["validUnits"] = validUnits });

    /// <summary>
    /// A unit that does not fit the parameter's spec. Carries the units that do, if any.
    /// </summary>
    internal static PredicateRefusal UnitSpecMismatch(string parameter, string? specTypeId, string unit, IReadOnlyList<string> validUnits)
        => new(
            $"Parameter '{parameter}' ({specTypeId ?? "no spec"}) cannot be compared in '{unit}'. " +
            (validUnits.Count > 0
                ? "Restate the threshold in one of: " + string.Join(", ", validUnits) + "."
                : "It takes no unit; compare it without one."),
            UnitSpecMismatchCode,
            new Dictionary<string, object>
            {
                ["parameter"] = parameter,
                ["specTypeId"] = specTypeId!,
                ["unit"] = unit,
                ["validUnits"] = validUnits,
            });

    /// <summary>
    /// A parameter that none of the candidate elements carries, as an instance or a type parameter.
    /// </summary>
    internal static PredicateRefusal ParamUnresolved(string parameter, int candidateCount)
        => new(
            $"Parameter '{parameter}' is on none of the {candidateCount} candidate element(s), as an instance " +
            "or a type parameter. Check the name with describe_parameters on the same target.",
            ParamUnresolvedCode,
            new Dictionary<string, object> { ["parameter"] = parameter, ["candidateCount"] = candidateCount });

    /// <summary>
    /// A file Revit refused to open and activate. Says whether the file is open now, and whether it is active.
    /// </summary>
    internal static PredicateRefusal OpenFailed(string path, string exceptionType, string reason, bool openNow, bool isActive)
        => new(
            $"Revit refused to open and activate '{Path.GetFileName(path)}' ({exceptionType}): {reason}" +
            (openNow
                ? " The file IS open now" + (isActive ? " and active." : ", in the background: do not write until it is the active document.")
                : " Nothing is open from it now."),
            "open_failed",
            new Dictionary<string, object>
            {
                ["path"] = path,
                ["exceptionType"] = exceptionType,
                ["reason"] = reason,
                ["openNow"] = openNow,
                ["isActive"] = isActive,
            });

    /// <summary>
    /// A document that is open, but not in the front.
    /// </summary>
    internal static PredicateRefusal DocumentOpenInBackground(string title, string documentKey)
        => new(
            "'" + title + "' is open in this Revit session, but in the BACKGROUND, and Revit's API has no measured way to bring an open document to the front. Switch to it in Revit; do not write until it is the active document.",
            "document_open_in_background",
            new Dictionary<string, object> { ["title"] = title, ["documentKey"] = documentKey });

    /// <summary>
    /// No open document matches every pin. Carries the pins no document matched and the candidates with the pins
    /// each of them matched.
    /// </summary>
    internal static PredicateRefusal TargetDocumentNotOpen(IReadOnlyList<string> unmatchedPins, IReadOnlyList<DocumentPinPlan.Candidate> candidates)
        => new(
            "Target document is not open: no open document matches every pin supplied. Call list_revit_documents to see the open documents, then re-select.",
            "target_document_not_open",
            new Dictionary<string, object>
            {
                ["unmatchedPins"] = unmatchedPins,
                ["candidates"] = candidates.Select(c => new Dictionary<string, object>
                {
                    ["title"] = c.Title,
                    ["documentKey"] = c.Key,
                    ["matchedPins"] = c.MatchedPins,
                }).ToList(),
            });

    /// <summary>
    /// More than one open document matches the pins. Carries the matching documents.
    /// </summary>
    internal static PredicateRefusal TargetDocumentAmbiguous(IReadOnlyList<DocumentPinPlan.Candidate> candidates)
        => new(
            $"Target document is ambiguous: {candidates.Count} open documents match. Select by targetDocKey, or save the file.",
            "target_document_ambiguous",
            new Dictionary<string, object>
            {
                ["candidates"] = candidates.Select(c => new Dictionary<string, object>
                {
                    ["title"] = c.Title,
                    ["documentKey"] = c.Key,
                }).ToList(),
            });

    /// <summary>
    /// An operation that needs the pinned document to be the active one. Carries both documents.
    /// </summary>
    internal static PredicateRefusal TargetDocumentNotActive((string Title, string DocumentKey) pinned, (string Title, string DocumentKey) active)
        => new(
            "This operation needs the target document to be active in Revit (it reads the current selection / view). Switch to that document in Revit, or clear the document target.",
            "target_document_not_active",
            new Dictionary<string, object>
            {
                ["pinned"] = new Dictionary<string, object> { ["title"] = pinned.Title, ["documentKey"] = pinned.DocumentKey },
                ["active"] = new Dictionary<string, object> { ["title"] = active.Title, ["documentKey"] = active.DocumentKey },
            });

    /// <summary>
    /// A bundled family name the add-in does not ship. Carries the names it does ship.
    /// </summary>
    internal static PredicateRefusal BundledFamilyUnknown(string bundled, IReadOnlyList<string> available)
        => new(
            $"'{bundled}' is not a family the add-in ships. The bundled families are: {string.Join(", ", available)}.",
            "bundled_family_unknown",
            new Dictionary<string, object> { ["bundled"] = bundled, ["available"] = available });

    /// <summary>
    /// A bundled family whose folder or file is missing from this install.
    /// </summary>
    internal static PredicateRefusal BundledFamilyUnavailable(string bundled, string reason)
        => new(
            reason == "pack_missing"
                ? "'" + bundled + "' is a bundled family, but this install has no bundled families folder. Reinstall the add-in, or load it from a family library (libraryRef) or a managed path."
                : "'" + bundled + "' is a bundled family, but its file is not in this install's bundled families folder. Load it from a family library (libraryRef) or a managed path instead.",
            "bundled_family_unavailable",
            new Dictionary<string, object> { ["bundled"] = bundled, ["reason"] = reason });

    /// <summary>
    /// The first refusal found in the exception, its inner exceptions, or the exceptions an aggregate holds; null when
    /// there is none.
    /// </summary>
    internal static PredicateRefusal? Unwrap(System.Exception ex)
    {
        // Walks the InnerException chain outward-in. The first refusal found wins, so a refusal
        // wrapped in another exception is still reported with its code.
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is PredicateRefusal refusal)
            {
                return refusal;
            }

            // InnerException exposes only one exception of an aggregate. Each inner one is
            // searched in order, recursively, so a refusal held by any of them is found.
            if (current is System.AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    var found = Unwrap(inner);
                    if (found is not null)
                    {
                        return found;
                    }
                }
            }
        }

        // Null means the exception is not a refusal. The caller must report it some other way.
        return null;
    }

    /// <summary>
    /// The error response for this refusal: its message and code, with every field alongside.
    /// </summary>
    internal Dictionary<string, object> Payload(string requestId)
    {
        // These base keys come first, and the code is added next.
        var payload = new Dictionary<string, object>
        {
            ["type"] = "error_response",
            ["requestId"] = requestId,
            ["message"] = Message,
        };
        payload["code"] = Code;
        // The indexer overwrites rather than throws. A field named "message", "type" or "code"
        // would replace the base value of that name.
        foreach (var (key, value) in Fields)
        {
            payload[key] = value;
        }

        return payload;
    }
}
