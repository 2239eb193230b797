using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// The pre-modal family check.
///
/// Decides, before a batch's transaction stages its first write, whether the
/// family a command names resolves on the open document. When it cannot be
/// resolved and no bundled family stands in for it, the would-be "family not
/// found" dialog becomes a returned per-element failure instead.
/// </summary>
internal static class PreModalFamilyCheck
{
    /// <summary>
    /// One command's pre-modal verdict, off an already-open document.
    /// <c>null</c> means nothing here knows one — an action outside the covered
    /// actions, or a fixture without a position or host — and the dispatcher
    /// makes no ruling.
    /// </summary>
    internal static FramingPlacer.PreModalVerdict? Judge(Document doc, ElementCommand cmd)
    {
        // Only these action strings get a ruling; every other action gets null.
        return cmd.Action switch
        {
            "place_air_terminal" or "place_lighting_fixture" or "place_sprinkler"
                => JudgeMep(doc, cmd),
            "place_insulation_batt"
                => InsulationBattPlacer.PreModalFamily(doc, cmd),
            _ => null
        };
    }

    /// <summary>
    /// place_air_terminal / place_sprinkler / place_lighting_fixture — the
    /// ceiling-hosted fixtures.
    /// </summary>
    private static FramingPlacer.PreModalVerdict? JudgeMep(Document doc, ElementCommand cmd)
    {
        // Without a position or host, no ruling is made, so nothing is refused for a reason
        // unrelated to the family.
        if (cmd.Position == null || string.IsNullOrEmpty(cmd.HostBimElementId))
        {
            return null;
        }

        // An action with no default recipe gets no ruling.
        if (!MepPlacer.Defaults.TryGetValue(cmd.Action, out (string Fallback, BuiltInCategory Category) recipe))
        {
            return null;
        }

        string? requestedFamily;
        try
        {
            // A malformed family request comes back as this command's failure instead of being
            // thrown. A null result means no family was named.
            requestedFamily = MepPlan.RequestedFamily(cmd.FamilyType, cmd.FamilyName, cmd.TypeName);
        }
        catch (BatchElementException refusal)
        {
            return new FramingPlacer.PreModalVerdict(null, refusal);
        }

        // If the host ceilings do not resolve, the family is not judged at all. This check follows
        // the refusal above, so a bad family request is still reported.
        if (MepPlacer.ResolveHostCeilings(doc, cmd.HostBimElementId).Count == 0)
        {
            return null;
        }

        // With no family named, the action's fallback family must already be loaded. Otherwise the
        // failure names the category.
        if (requestedFamily == null)
        {
            bool defaultLoaded = FamilyResolver.FindFamilySymbol(
                doc, recipe.Fallback, recipe.Category) != null;
            return new FramingPlacer.PreModalVerdict(
                null,
                defaultLoaded ? null : MepPlan.FamilyNotLoadedFailure(cmd.Action, recipe.Category.ToString()));
        }

        // nearMiss is captured here so the failure below can describe the closest match.
        if (FamilyResolver.FindFamilySymbol(doc, requestedFamily, recipe.Category, strict: true,
                out FamilyNearMiss nearMiss) != null)
        {
            return new FramingPlacer.PreModalVerdict(null, null);
        }

        // A bundled family stands in for an unresolved one. The verdict names it and carries no
        // failure.
        BundledFamilies.Info? bundled = FramingPlacer.BundledFamilyFor(requestedFamily);
        return bundled is { } info
            ? new FramingPlacer.PreModalVerdict(info.FamilyName, null)
            : new FramingPlacer.PreModalVerdict(
                null,
                MepPlacer.FamilyNotResolvable(cmd.Action, requestedFamily, recipe.Category, nearMiss));
    }
}

/// <summary>
/// The memo of pre-modal family answers for one command.
///
/// Keyed by document, category, the family name the caller asked for, and
/// strictness. Installed on the current thread for one command, and only when
/// the premodal_family_memo speed switch is on.
/// </summary>
internal sealed class PremodalFamilyMemo : IDisposable
{
    /// <summary>
    /// ThreadStatic: a memo installed on one thread is never visible from another.
    /// </summary>
    [ThreadStatic] private static PremodalFamilyMemo? _current;
    private bool _disposed;

    /// <summary>
    /// Keyed by document and strictness, so open documents and strict or lenient lookups never
    /// share answers. A null Id records a lookup that found nothing.
    /// </summary>
    private readonly Dictionary<(string Document, long Category, string Name, bool Strict), (long? Id, FamilyNearMiss? NearMiss)> _answers = new();

    private PremodalFamilyMemo() { }

    internal static PremodalFamilyMemo? Current => _current;

    /// <summary>Begins a memo for one command — or declines when its speed switch is off.</summary>
    internal static PremodalFamilyMemo? Begin()
    {
        return Begin(SpeedSwitches.On("premodal_family_memo"));
    }

    /// <summary>
    /// The testable overload — the caller says whether the memo is on.
    /// </summary>
    internal static PremodalFamilyMemo? Begin(bool on)
    {
        // When on, the new memo becomes current on this thread and replaces any earlier one. When
        // off, it returns null and leaves the current memo as it was.
        return on ? _current = new PremodalFamilyMemo() : null;
    }

    internal int Count => _answers.Count;

    internal bool TryGet(
        string document, long category, string name, bool strict,
        out long? id, out FamilyNearMiss? nearMiss)
    {
        // Only hits are counted in the profile; misses are not.
        if (_answers.TryGetValue((document, category, name, strict), out var answer))
        {
            id = answer.Id;
            nearMiss = answer.NearMiss;
            Profile.Count("premodal.family_memo_hit", 1L);
            return true;
        }

        id = null;
        nearMiss = null;
        return false;
    }

    internal void Keep(
        string document, long category, string name, bool strict,
        long? id, FamilyNearMiss? nearMiss)
    {
        // Keeping an answer for a key already held overwrites that answer.
        _answers[(document, category, name, strict)] = (id, nearMiss);
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _answers.Clear();
        // Current is cleared only if it is still this memo, so disposing an older memo leaves a
        // newer one installed.
        if (ReferenceEquals(_current, this))
        {
            _current = null;
        }
    }
}
