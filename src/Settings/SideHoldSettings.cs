using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.Settings;

/// <summary>
/// A project's committed writing intent for its side holds: which role holds
/// it overrides, and the dimension convention the project writes.
/// </summary>
public sealed record SideHoldSettings(
    /// <summary>The shipped table's digest the overrides were committed against.</summary>
    string HoldsDigest,
    /// <summary>Role -> held hold, in the shipped vocabulary.</summary>
    IReadOnlyDictionary<string, string> Holds,
    /// <summary>The project's writing convention, when it has one.</summary>
    string? DimensionConvention)
{
    // The table's roles in its declared order, the roles that carry no strength,
    // the strengths a project may state, and the conventions.
    public static readonly IReadOnlyList<string> Roles = new[]
    {
        "property_line_exterior", "exterior_envelope", "corridor_egress",
        "stair_enclosure", "elevator_hoistway", "shaft_other",
        "dwelling_unit", "wet_fixture_side", "accessible_clearance",
        "recessed_equipment_side", "generic_room",
        "unroomed",
        "existing_to_remain",
    };

    /// <summary>
    /// "unroomed" is still listed in Roles so it is recognised as a side role, but it can never be
    /// overridden.
    /// </summary>
    public static readonly IReadOnlySet<string> ReadOnlyRoles = new HashSet<string>(
        StringComparer.Ordinal) { "unroomed" };

    /// <summary>
    /// "none" is a strength a project may state, not the absence of one.
    /// </summary>
    public static readonly IReadOnlyList<string> Strengths = new[] { "hard", "firm", "soft", "none" };

    public static readonly IReadOnlyList<string> DimensionConventions =
        new[] { "face_of_stud", "face_of_masonry", "finish" };

    /// <summary>
    /// Why this hold choice may not be committed, or <c>null</c> if it may.
    /// </summary>
    public static string? RejectHold(string role, string? strength)
    {
        // Checks run in this order, so an unknown role is reported before anything else and
        // "unroomed" gets the read-only message whatever strength is given.
        if (!Roles.Contains(role, StringComparer.Ordinal))
        {
            return $"'{role}' is not a side role.";
        }
        if (ReadOnlyRoles.Contains(role))
        {
            return $"'{role}' has no strength to override: the side's room is the input asked for.";
        }
        // A null strength is rejected and shows as '' in the message.
        if (strength is null || !Strengths.Contains(strength, StringComparer.Ordinal))
        {
            return $"'{strength}' is not a hold strength a project may state ({string.Join(", ", Strengths)}).";
        }
        return null;
    }

    /// <summary>
    /// Null is accepted because a project need not have a convention; the comparison is ordinal, so
    /// "Finish" is rejected.
    /// </summary>
    public static string? RejectConvention(string? convention)
    {
        return convention != null && !DimensionConventions.Contains(convention, StringComparer.Ordinal)
            ? $"'{convention}' is not a dimension convention ({string.Join(", ", DimensionConventions)})."
            : null;
    }

    /// <summary>The shape both wires read: the overrides, ordered by role, and the
    /// convention. No settings give an empty object.</summary>
    public static JsonObject ToWire(SideHoldSettings? settings)
    {
        var wire = new JsonObject();
        // Deserialize reads {} back as null, so null settings round-trip to null.
        if (settings is null) return wire;
        var holds = new JsonObject();
        // Ordinal ordering by role makes the text identical for equal holds whatever order the
        // dictionary enumerates in.
        foreach (var (role, hold) in settings.Holds.OrderBy(h => h.Key, StringComparer.Ordinal))
        {
            holds[role] = hold;
        }
        wire["sideRoleHoldOverrides"] = new JsonObject
        {
            ["holdsDigest"] = settings.HoldsDigest,
            ["holds"] = holds,
        };
        // The key is written even when the convention is null, because Deserialize refuses text
        // that lacks it.
        wire["dimensionConvention"] = settings.DimensionConvention;
        return wire;
    }

    /// <summary>The wire shape as JSON text.</summary>
    public static string Serialize(SideHoldSettings? settings) => ToWire(settings).ToJsonString();

    /// <summary>Null for blank or malformed text; the caller treats it as absent.</summary>
    public static SideHoldSettings? Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // A root that is not an object gives null here and is refused below.
            var root = JsonNode.Parse(json) as JsonObject;
            // All four conditions must hold; dimensionConvention must be present as a key even
            // when its value is null.
            if (root?["sideRoleHoldOverrides"] is not JsonObject overrides
                || overrides["holdsDigest"] is not JsonValue digestValue
                || !digestValue.TryGetValue<string>(out var digest)
                || overrides["holds"] is not JsonObject holds
                || !root.ContainsKey("dimensionConvention"))
            {
                return null;
            }
            var parsed = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (role, hold) in holds)
            {
                // One hold that is not a string refuses the whole text. Roles and strengths are
                // not checked against the vocabularies here.
                if (hold is not JsonValue hv || !hv.TryGetValue<string>(out var holdValue)) return null;
                parsed[role] = holdValue;
            }
            string? convention = null;
            // An explicit null leaves the convention null; a present non-string value refuses the
            // text. The value is not checked against DimensionConventions.
            if (root["dimensionConvention"] is JsonValue cv)
            {
                if (!cv.TryGetValue<string>(out var raw)) return null;
                convention = raw;
            }
            return new SideHoldSettings(digest, parsed, convention);
        }
        catch (System.Text.Json.JsonException) { return null; }
        catch (ArgumentException) { return null; }
    }
}
