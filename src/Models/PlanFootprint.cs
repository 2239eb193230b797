using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Models;

/// <summary>The declared footprint: what a plan names before any per-verb arithmetic.</summary>
public sealed class PlanFootprint
{
    /// <summary>Identity of the Plan.</summary>
    [JsonPropertyName("planId")]
    public string PlanId { get; set; } = "";

    /// <summary>sha256 hash of the footprint, written as sha256: and 64 lower-case hex digits.</summary>
    [JsonPropertyName("footprintHash")]
    public string FootprintHash { get; set; } = "";

    /// <summary>The extent anchor; absent (null, not empty) when there is none.</summary>
    [JsonPropertyName("scopeText")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ScopeText { get; set; }

    /// <summary>The elements the Plan edits, named and derived.</summary>
    [JsonPropertyName("targets")]
    public List<FootprintTarget> Targets { get; set; } = new();

    /// <summary>The elements the Plan names to read and edits nothing.</summary>
    [JsonPropertyName("reads")]
    public List<long> Reads { get; set; } = new();

    /// <summary>Per-verb creation counter; zero where a count is a bound.</summary>
    [JsonPropertyName("creates")]
    public Dictionary<string, int> Creates { get; set; } = new();

    /// <summary>Per-verb bounds on counts known only when a verb runs.</summary>
    [JsonPropertyName("createsBound")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, int>? CreatesBound { get; set; }

    /// <summary>Declared slack; must cover the DELETE targets declared above.</summary>
    [JsonPropertyName("userDeletes")]
    public int UserDeletes { get; set; }
}

/// <summary>One element the Plan touches.</summary>
public sealed class FootprintTarget
{
    /// <summary>
    /// Must be above zero, must be unique across Targets, and must not also appear in Reads.
    /// </summary>
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("uniqueId")]
    public string UniqueId { get; set; } = "";

    /// <summary>
    /// Must be CONVERT, MODIFY or DELETE; the empty default is an unknown role.
    /// </summary>
    [JsonPropertyName("role")]
    public string Role { get; set; } = "";

    /// <summary>
    /// Must be NAMED or DERIVED; the empty default is an unknown origin.
    /// </summary>
    [JsonPropertyName("origin")]
    public string Origin { get; set; } = "";

    /// <summary>The named element a derived target serves; required exactly for DERIVED.</summary>
    [JsonPropertyName("serves")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Serves { get; set; }

    /// <summary>
    /// Required and non-empty for DERIVED; for NAMED it must be null, and an empty string is also
    /// refused.
    /// </summary>
    [JsonPropertyName("reason")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; set; }
}

/// <summary>A known footprint role.</summary>
public static class FootprintRole
{
    public const string Convert = "CONVERT";
    public const string Modify = "MODIFY";
    public const string Delete = "DELETE";

    /// <summary>
    /// Ordinal, case-sensitive match, so "modify" is not a known role.
    /// </summary>
    public static bool IsKnown(string role) =>
        role == Convert || role == Modify || role == Delete;
}

/// <summary>A known target origin.</summary>
public static class FootprintOrigin
{
    public const string Named = "NAMED";
    public const string Derived = "DERIVED";

    /// <summary>
    /// Ordinal, case-sensitive match, as for roles.
    /// </summary>
    public static bool IsKnown(string origin) => origin == Named || origin == Derived;
}
