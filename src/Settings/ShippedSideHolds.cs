using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.Settings;

/// <summary>
/// What the plugin ships: the side-role holds table, embedded in this assembly,
/// which the commit dialog shows its held sides from.
/// </summary>
public sealed record ShippedSideHolds(
    string HoldsDigest,
    IReadOnlyList<ShippedSideHolds.Row> Rows)
{
    /// <summary>
    /// The manifest resource name the table is embedded under.
    /// </summary>
    public const string ResourceName = "Dralelor.RevitPlugin.Contracts.side-role-holds.json";

    /// <summary>
    /// Lazy parses the table once and caches the result; if reading or parsing throws, that
    /// exception is cached too and rethrown on every access to Current.
    /// </summary>
    private static readonly Lazy<ShippedSideHolds> Embedded = new(
        () => Parse(ReadEmbeddedBytes()));

    /// <summary>
    /// The embedded table, parsed once.
    /// </summary>
    public static ShippedSideHolds Current => Embedded.Value;

    /// <summary>
    /// The bytes the table ships as -- this assembly's own manifest resource.
    /// </summary>
    public static byte[] ReadEmbeddedBytes()
    {
        // A missing resource throws here instead of yielding an empty table.
        using var stream =
            typeof(ShippedSideHolds).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                $"The plugin was built without its embedded '{ResourceName}' (see the csproj).");
        using var ms = new System.IO.MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Parses the shipped table. Any shape this plugin does not know refuses the
    /// file (<see cref="System.IO.InvalidDataException"/>) rather than answering
    /// from it.
    /// </summary>
    public static ShippedSideHolds Parse(byte[] json)
    {
        // A JSON null literal also lands in this throw.
        var root = JsonNode.Parse(json)?.AsObject()
            ?? throw new System.IO.InvalidDataException("side-role-holds: not a JSON object.");
        // A table without holdsDigest is refused.
        var digest = (string?)root["holdsDigest"]
            ?? throw new System.IO.InvalidDataException("side-role-holds: no holdsDigest (a v1 table?).");
        // Every row must carry role, hold and overridable, and a null array entry counts as a row
        // without them; one incomplete row refuses the whole table.
        var rows = (root["shippedHolds"] as JsonArray
            ?? throw new System.IO.InvalidDataException("side-role-holds: no shippedHolds."))
            .Select(n => new Row(
                (string?)n?["role"] ?? throw new System.IO.InvalidDataException("side-role-holds: a row has no role."),
                (string?)n?["hold"] ?? throw new System.IO.InvalidDataException("side-role-holds: a row has no hold."),
                (bool?)n?["overridable"] ?? throw new System.IO.InvalidDataException("side-role-holds: a row has no overridable.")))
            .ToList();
        return new ShippedSideHolds(digest, rows);
    }

    /// <summary>The shipped hold for one role, or <c>null</c> if the table has none.</summary>
    public string? DefaultFor(string role) =>
        Rows.FirstOrDefault(r => string.Equals(r.Role, role, StringComparison.Ordinal))?.Hold;

    /// <summary>
    /// Role and hold are taken as written; nothing here checks them against SideHoldSettings.Roles
    /// or Strengths.
    /// </summary>
    public sealed record Row(
        string Role, string Hold, bool Overridable);
}
