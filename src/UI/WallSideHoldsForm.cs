using Dralelor.RevitPlugin.Settings;

namespace Dralelor.RevitPlugin.UI;

/// <summary>
/// The edit behind the side holds panel, with its rules held apart from its dialog.
///
/// <para>Each shipped role starts at its shipped hold. A stored strength the form accepts replaces it, a stored
/// role with no row of its own is carried through unchanged, and anything else is dropped. <see cref="Set"/>
/// rejects what the store would, so the list shows the same values saving would store; it returns
/// <see langword="null"/> when the change was taken.</para>
///
/// <para>The form also carries the saved dimension convention, not editable yet, so saving does not drop it.
/// Rows that cannot be overridden carry the reason they are read-only.</para>
/// </summary>
internal sealed class WallSideHoldsForm
{
    /// <summary>The reason shown on a row that cannot be overridden.</summary>
    internal const string UnroomedReason = "Not set here: the side's room is the input asked for. The engine asks which face must not move.";

    /// <summary>What a notice beside this panel opens with.</summary>
    internal const string Intro =
        "How strongly each kind of wall side holds its face when the engine resolves a wall. "
        + "These are saved in this project file, so everyone who opens it gets them. Rows you leave at the shipped default "
        + "follow the default if it changes in a later version.";

    /// <summary>The notice beside a panel whose saved wall side holds could not be read.</summary>
    internal const string NotReadNotice =
        "This project's saved wall side holds could not be read, so the shipped defaults are shown. "
        + "Saving replaces what was stored.";

    /// <summary>
    /// The shipped holds this form reads against: the source of each role's default and of the
    /// digest written on save.
    /// </summary>
    private readonly ShippedSideHolds _shipped;
    /// <summary>
    /// One entry per panel row, seeded by Reset. Only row roles are ever written here, so ValueFor
    /// and IsOverridden throw KeyNotFoundException for any other role.
    /// </summary>
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);
    /// <summary>
    /// Stored roles with no row here. They are never edited, and Reset leaves them in place, so
    /// they still reach the save.
    /// </summary>
    private readonly Dictionary<string, string> _carried = new(StringComparer.Ordinal);
    private readonly List<string> _dropped = [];

    internal WallSideHoldsForm(ShippedSideHolds shipped, SideHoldSettings? stored)
    {
        _shipped = shipped;
        StoredWasRead = stored is not null;
        // Rows keep the shipped order. Every read-only row gets UnroomedReason, so Set's null
        // result can only mean the value was taken.
        Rows = shipped.Rows.Select(row => new Row(
            row.Role,
            LabelFor(row.Role),
            row.Hold,
            Overridable: row.Overridable,
            ReadOnlyReason: row.Overridable ? null : UnroomedReason)).ToList();
        // Must run before the stored values are applied: it seeds every row with its shipped hold,
        // and the loop below then overwrites only the accepted ones. Run after, it would erase
        // them.
        Reset();
        if (stored is null)
            return;

        // Taken as stored without a check. ToSettings runs the store's check and throws if the
        // store rejects it.
        DimensionConvention = stored.DimensionConvention;
        foreach (var (role, strength) in stored.Holds)
        {
            // Role names match ordinally, so a stored role differing only in case counts as a role
            // with no row and is carried.
            var existing = Rows.FirstOrDefault(r => string.Equals(r.Role, role, StringComparison.Ordinal));
            // No row: carried unchanged. Overridable row with a strength the store accepts: taken.
            // Read-only row or rejected strength: dropped and left out of the save.
            if (existing is null)
                _carried[role] = strength;
            else if (existing.Overridable && SideHoldSettings.RejectHold(role, strength) is null)
                _values[role] = strength;
            else
                _dropped.Add(role);
        }
    }

    /// <summary>Every row of the panel, in the order the shipped holds declare them.</summary>
    internal IReadOnlyList<Row> Rows { get; }

    /// <summary>Whether this project's saved holds were read, rather than falling back to the shipped defaults.</summary>
    internal bool StoredWasRead { get; }

    /// <summary>The strengths a row may take.</summary>
    internal static IReadOnlyList<string> Choices => SideHoldSettings.Strengths;

    /// <summary>The dimension conventions the store accepts.</summary>
    internal static IReadOnlyList<string> Conventions => SideHoldSettings.DimensionConventions;

    /// <summary>
    /// The stored dimension convention, or <see langword="null"/> when none is set.
    /// Not editable in this form yet: carried through so opening and saving the panel does not erase it.
    /// </summary>
    internal string? DimensionConvention { get; set; }

    /// <summary>Stored rows with no row of their own in this panel, carried through unchanged.</summary>
    internal IReadOnlyDictionary<string, string> CarriedRows => _carried;

    /// <summary>Stored rows that could not be taken, left out of the save.</summary>
    internal IReadOnlyList<string> DroppedRows => _dropped;

    internal string ValueFor(string role) => _values[role];

    /// <summary>
    /// Compared with the shipped default, not the value read. A stored value equal to today's
    /// default counts as not overridden and leaves the store on the next save.
    /// </summary>
    internal bool IsOverridden(string role) =>
        !string.Equals(_values[role], _shipped.DefaultFor(role), StringComparison.Ordinal);

    /// <summary>
    /// Sets one role's strength. Only overridable rows can move. An unknown role, a read-only row, or a
    /// rejected strength gets a sentence saying why, rather than being clamped to something near it;
    /// <see langword="null"/> means the value was taken.
    /// </summary>
    internal string? Set(string role, string strength)
    {
        var row = Rows.FirstOrDefault(r => string.Equals(r.Role, role, StringComparison.Ordinal));
        if (row is null)
            return $"'{role}' is not a row of this panel.";
        // Checked before the strength, so a read-only row always answers with its reason, even for
        // an otherwise valid strength.
        if (!row.Overridable)
            return row.ReadOnlyReason;

        // The same check the constructor applies to stored values, so a value taken here is one
        // that reloading would keep.
        var rejection = SideHoldSettings.RejectHold(role, strength);
        if (rejection is not null)
            return rejection;

        _values[role] = strength;
        return null;
    }

    /// <summary>Returns every row to its shipped hold and clears the dimension convention.</summary>
    internal void Reset()
    {
        // Touches only the rows. Carried and dropped rows are left as they are.
        foreach (var row in Rows)
            _values[row.Role] = row.ShippedHold;
        DimensionConvention = null;
    }

    /// <summary>
    /// The record to store: every carried row unchanged, plus each overridden one. A row left at its
    /// shipped hold stays out of the store, so it follows a default change instead of freezing today's.
    /// Digested to the shipped holds the values were read against.
    /// </summary>
    internal SideHoldSettings ToSettings()
    {
        // Checked before anything is built, so a rejected convention produces no partial record.
        var rejection = SideHoldSettings.RejectConvention(DimensionConvention);
        if (rejection is not null)
            throw new InvalidOperationException(rejection);

        // Starts from the carried rows. They have no panel row, so the overridden rows added below
        // never overwrite one.
        var holds = new Dictionary<string, string>(_carried, StringComparer.Ordinal);
        // Read-only rows are never written: Set cannot move them, so they always sit at their
        // shipped hold.
        foreach (var row in Rows.Where(r => r.Overridable && IsOverridden(r.Role)))
            holds[row.Role] = _values[row.Role];
        return new SideHoldSettings(_shipped.HoldsDigest, holds, DimensionConvention);
    }

    /// <summary>One row of the panel.</summary>
    internal sealed record Row(string Role, string Label, string ShippedHold, bool Overridable, string? ReadOnlyReason);

    /// <summary>The panel's words for each role.</summary>
    private static readonly IReadOnlyDictionary<string, string> RoleLabels = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["property_line_exterior"] = "Property line (exterior)",
        ["exterior_envelope"] = "Exterior envelope",
        ["corridor_egress"] = "Corridor (egress)",
        ["stair_enclosure"] = "Stair enclosure",
        ["elevator_hoistway"] = "Elevator hoistway",
        ["shaft_other"] = "Other shaft",
        ["dwelling_unit"] = "Dwelling unit",
        ["wet_fixture_side"] = "Wet fixture side",
        ["accessible_clearance"] = "Accessible clearance",
        ["recessed_equipment_side"] = "Recessed equipment side",
        ["generic_room"] = "Generic room",
        ["unroomed"] = "No room found",
        ["existing_to_remain"] = "Existing to remain",
    };

    /// <summary>Shown when no convention is set.</summary>
    internal const string NoConvention = "Not set";

    /// <summary>
    /// A role with no label here is shown by its raw name.
    /// </summary>
    internal static string LabelFor(string role) => RoleLabels.TryGetValue(role, out var label) ? label : role;

    /// <summary>The words shown for a dimension convention.</summary>
    internal static string ConventionLabel(string? convention) => convention switch
    {
        null => NoConvention,
        var value when ConventionLabels.TryGetValue(value, out var label) => label,
        var value => value,
    };

    /// <summary>
    /// A convention missing here is shown by its stored string.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ConventionLabels = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["face_of_stud"] = "Face of stud",
        ["face_of_masonry"] = "Face of masonry",
        ["finish"] = "Finish face",
    };

    /// <summary>A strength with its first letter capitalized.</summary>
    internal static string StrengthLabel(string strength) =>
        strength.Length == 0 ? strength : char.ToUpperInvariant(strength[0]) + strength[1..];

    /// <summary>The failure reported when another user has the store checked out.</summary>
    internal static string WorksharedRefusal(string owner)
        => $"Not saved: {(string.IsNullOrWhiteSpace(owner) ? "another user" : owner)} has this project's Project Information checked out, and that is where these settings are kept. "
            + "Your edits are still here. Save again after they sync and release it.";

    /// <summary>
    /// The failure a refused save is reported as, for a family document or a read-only project.
    /// </summary>
    internal static string DocumentRefusal(bool isFamily) => isFamily
        ? "Not saved: wall side holds belong to a project, and this is a family document."
        : "Not saved: this project is read-only. Your edits are still here.";

    /// <summary>The failure Revit reported, worded once, with the remark that keeps the edits it interrupted.</summary>
    internal static string RevitRefusal(string detail)
        => $"Not saved: Revit refused the change ({detail}). Your edits are still here.";
}
