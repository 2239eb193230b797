using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dralelor.RevitPlugin.Settings;

namespace Dralelor.RevitPlugin.UI;

/// <summary>
/// The form logic for the user's role on this project — "what an agent may
/// change for you" — saved in the project file.
/// </summary>
internal sealed class ProjectRoleForm
{
    internal const string Intro =
        "Your role on this project decides what an agent may change for you when it works on " +
        "this project's walls. It is saved in this project file, so everyone who opens it gets " +
        "it. Not set means design owner, the shipped default. A single request can still state " +
        "its own role.";

    internal const string NotReadNotice =
        "This project's saved role could not be read, so Not set is shown. Until it is saved " +
        "again, an agent asks before assuming design owner. Saving replaces what was stored.";

    // The value the user has chosen but not yet saved, seeded from what the
    // project records.
    internal ProjectRoleForm(ProjectRole.Read? stored)
    {
        // A failed read leaves Value null, just like a stored "Not set". StoredWasRead is what
        // tells the two cases apart.
        StoredWasRead = stored is not null;
        Value = stored?.ChangeAuthority;
    }

    /// <summary>Whether a stored role was read.</summary>
    internal bool StoredWasRead { get; }

    /// <summary>The role the form would save, or <c>null</c> for Not set.</summary>
    internal string? Value { get; private set; }

    // ── Logic ───────────────────────────────────────────────────────────────

    // The choices: "Not set" (the absence of a stored value) first, then the
    // project role values.
    internal static IReadOnlyList<string> Choices { get; } =
        new[] { (string?)null }.Concat(ProjectRole.Values).ToList();

    // The plain-English words the user reads and chooses.
    private static readonly IReadOnlyDictionary<string, string> Labels = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["design_owner"] = "Design owner",
        ["propose_only"] = "Propose only",
        ["fabrication_only"] = "Fabrication only",
        ["read_only"] = "Read only",
    };

    /// <summary>
    /// A stored value with no label is shown as its raw string instead of being hidden. Null reads
    /// "Not set (design owner, the shipped default)".
    /// </summary>
    internal static string LabelFor(string? changeAuthority) =>
        changeAuthority is { } value
            ? Labels.TryGetValue(value, out var label) ? label : value
            : $"Not set ({Labels["design_owner"].ToLowerInvariant()}, the shipped default)";

    /// <summary>Adopts a value into the form without saving anything.
    /// Returns a refusal, or null.</summary>
    internal string? Set(string? changeAuthority)
    {
        // On a refusal Value is left unchanged, so the form keeps the last accepted choice.
        var wrongShape = ProjectRole.Reject(changeAuthority);
        if (wrongShape is not null) return wrongShape;
        Value = changeAuthority;
        return null;
    }

    /// <summary>
    /// Uses the same worksharing refusal wording as the wall side holds form.
    /// </summary>
    internal static string WorksharedRefusal(string? owner) => WallSideHoldsForm.WorksharedRefusal(owner);

    internal static string DocumentRefusal(bool isFamily)
    {
        return isFamily
            ? "Not saved: your role belongs to a project, and this is a family document."
            : "Not saved: this project is read-only. Your choice is still here.";
    }

    internal static string RevitRefusal(string detail)
        => $"Not saved: Revit refused the change ({detail}). Your choice is still here.";
}
