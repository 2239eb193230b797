/*
 * Works out how far the Dralelor identity parameters are bound on the model, and turns that into a
 * decision, a readable summary and a reply dictionary. Each DralelorParameterState judges one
 * parameter and lists its problems. DralelorBindingReport combines these states, compares two
 * reports by their problem keys, and reports type-bound parameters as needing manual work.
 * DralelorCategoryPlan supplies the category lists. It builds the required set from a base list
 * plus enabled candidates, and it picks which missing categories the summary names as newly bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dralelor.RevitPlugin.Revit;

// The binding state of the Dralelor identity parameters on the open model, and the rule that
// decides which gaps this plugin can close.
public sealed record DralelorParameterState(
    string Name,
    string Guid,
    bool Defined,
    bool InstanceBound,
    bool TypeBound,
    IReadOnlyList<string> MissingCategories)
{
    // The one thing scripting cannot do: turn a type binding into instance scope.
    public bool Complete => Defined && InstanceBound && MissingCategories.Count == 0;
    /// <summary>
    /// A type-bound parameter is never fixable, even when it also has missing categories; such
    /// parameters are listed by NeedsManualFix instead.
    /// </summary>
    public bool Fixable => !Complete && !TypeBound;

    public IEnumerable<string> Problems()
    {
        // Type-bound parameters yield no problems at all, so they add no keys to ProblemKeys.
        if (TypeBound)
        {
            yield break;
        }
        // Undefined takes precedence over unbound, so at most one of the two is yielded; missing
        // categories follow in either case.
        if (!Defined)
        {
            yield return "undefined";
        }
        else if (!InstanceBound)
        {
            yield return "unbound";
        }
        foreach (var category in MissingCategories)
        {
            yield return "missing:" + category;
        }
    }
}

public sealed record DralelorBindingReport(
    IReadOnlyList<DralelorParameterState> Parameters,
    IReadOnlyList<string> RequiredCategories,
    IReadOnlyList<string> UnavailableCategories,
    string LastFailure)
{
    /// <summary>
    /// An empty parameter list counts as complete, because All is true on an empty sequence.
    /// </summary>
    public bool Complete => Parameters.All(p => p.Complete);
    public int ParametersToWrite => Parameters.Count(p => p.Fixable);

    // True when at least one problem of the earlier report is gone from this one.
    public bool FixedSince(DralelorBindingReport before)
    {
        // Only removals count, so new problems in this report do not stop a true result. Keys look
        // like "DRALELOR - Origin|missing:OST_Wire".
        return before.ProblemKeys().Except(ProblemKeys()).Any();
    }

    /// <summary>
    /// Each key joins the parameter name and one problem with a bar, so the same problem on two
    /// parameters gives two distinct keys.
    /// </summary>
    private IEnumerable<string> ProblemKeys() =>
        Parameters.SelectMany(p => p.Problems().Select(problem => p.Name + "|" + problem));

    /// <summary>
    /// Built anew on every read, so Summary and ToReply each evaluate it again.
    /// </summary>
    public IReadOnlyList<string> NeedsManualFix =>
        Parameters.Where(p => p.TypeBound).Select(p => p.Name).ToList();

    // Authored for a person reading it.
    public string Summary()
    {
        // Both counts leave out type-bound parameters. Any other incomplete parameter is either
        // undefined (create) or defined (rebind), so parts stays empty only when every
        // non-type-bound parameter is complete.
        var create = Parameters.Count(p => !p.Defined && !p.TypeBound);
        var rebind = Parameters.Count(p => p.Defined && !p.Complete && !p.TypeBound);

        var parts = new List<string>();
        if (create > 0)
        {
            parts.Add($"create {create} Dralelor identity parameter(s)");
        }
        if (rebind > 0)
        {
            parts.Add($"bind {rebind} existing one(s) to every category Dralelor creates");
        }

        var manual = NeedsManualFix.Count == 0
            ? ""
            : " Needs a manual fix, which this cannot make: " +
              string.Join(", ", NeedsManualFix) +
              " bound as a type parameter; re-bind it as an instance parameter.";

        if (parts.Count == 0)
        {
            return NeedsManualFix.Count == 0
                ? "The Dralelor identity parameters are already bound to every category Dralelor creates."
                : "Nothing to bind." + manual;
        }

        // For example, 17 required and 2 unavailable categories give "(15 categories)".
        var bound = RequiredCategories.Count - UnavailableCategories.Count;
        var action = string.Join(" and ", parts);
        // parts has at least one entry, so action is non-empty and action[0] is in range; "create
        // 2 …" becomes "Create 2 …".
        var sentences = new List<string>
        {
            $"{char.ToUpperInvariant(action[0]) + action[1..]} ({bound} categories). " +
                "Adds empty fields; changes no values.",
        };
        // Only missing categories that appear in Candidates are named, whether enabled or not, so
        // a missing base category such as OST_Walls is not listed. Repeats across parameters are
        // dropped.
        var newlyBound = DralelorCategoryPlan.CandidatesAmong(DralelorCategoryPlan.Candidates,
            Parameters.SelectMany(p => p.MissingCategories));
        if (newlyBound.Count > 0)
        {
            sentences.Add("Newly binds " + string.Join(", ", newlyBound) + ".");
        }
        return string.Join(" ", sentences) + manual;
    }

    /// <summary>
    /// applied is passed through as given; every other value is read from this report at call time.
    /// </summary>
    public Dictionary<string, object?> ToReply(bool applied) => new()
    {
        ["applied"] = applied,
        ["complete"] = Complete,
        ["requiredCategories"] = RequiredCategories,
        ["unavailableCategories"] = UnavailableCategories,
        ["needsManualFix"] = NeedsManualFix,
        ["parameters"] = Parameters.Select(p => new Dictionary<string, object?>
        {
            ["name"] = p.Name,
            ["guid"] = p.Guid,
            ["defined"] = p.Defined,
            ["instanceBound"] = p.InstanceBound,
            ["typeBound"] = p.TypeBound,
            ["missingCategories"] = p.MissingCategories,
        }).ToList(),
        ["lastFailure"] = LastFailure,
    };
}

// What a binding attempt should ask for.
internal static class DralelorCategoryPlan
{
    // Every category Dralelor creates elements in and stamps with its identity: the base set the
    // parameters are always bound to (Candidates widen it).
    internal static readonly IReadOnlySet<string> PluginBound = new HashSet<string>(StringComparer.Ordinal)
    {
        "OST_Walls", "OST_Doors", "OST_Windows", "OST_Floors", "OST_Ceilings", "OST_Rooms",
        "OST_StructuralColumns", "OST_StructuralFraming", "OST_StructuralFoundation", "OST_Rebar",
        "OST_GenericModel", "OST_Parts", "OST_DuctTerminal", "OST_LightingFixtures", "OST_Sprinklers",
    };

    // Every category a creation verb produces, with the verb that creates it.
    internal static readonly IReadOnlyList<Candidate> Candidates = new[]
    {
        new Candidate("OST_PipeCurves", "create_mep_curve", false),
        new Candidate("OST_DuctCurves", "create_mep_curve", false),
        new Candidate("OST_Conduit", "create_mep_curve", false),
        new Candidate("OST_CableTray", "create_mep_curve", false),
        new Candidate("OST_FlexDuctCurves", "create_mep_curve", false),
        new Candidate("OST_FlexPipeCurves", "create_mep_curve", false),
        new Candidate("OST_PipeFitting", "connect_mep_fitting", false),
        new Candidate("OST_DuctFitting", "connect_mep_fitting", false),
        new Candidate("OST_FabricationPipework", "create_fabrication_part", false),
        new Candidate("OST_FabricationDuctwork", "create_fabrication_part", false),
        new Candidate("OST_FabricationContainment", "create_fabrication_part", false),
        new Candidate("OST_Areas", "create_area_or_space", false),
        new Candidate("OST_MEPSpaces", "create_area_or_space", false),
        new Candidate("OST_CurtaSystem", "create_curtain_system", false),
        new Candidate("OST_Wire", "create_wire", false),
    };

    /// <summary>
    /// Enabled gates Required and IsEnabledCandidate, but CandidatesAmong ignores it.
    /// </summary>
    internal sealed record Candidate(string Category, string Verb, bool Enabled);

    internal static IReadOnlyList<string> Required(
        IReadOnlyList<string> baseCategories,
        IReadOnlyList<Candidate> candidates,
        bool widening)
    {
        if (!widening)
        {
            // Without widening, only the base list is used, with duplicates dropped and first-seen
            // order kept.
            return baseCategories.Distinct(StringComparer.Ordinal).ToList();
        }
        // Base categories come first, then enabled candidates. In the Candidates list declared
        // above, every entry has Enabled false, so that list adds none.
        return baseCategories
            .Concat(candidates.Where(c => c.Enabled).Select(c => c.Category))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    internal static bool IsEnabledCandidate(
        IReadOnlyList<Candidate> candidates, string? category)
    {
        // A null category is never an enabled candidate, and matching is ordinal and
        // case-sensitive.
        return category is not null &&
            candidates.Any(c => c.Enabled && string.Equals(c.Category, category, StringComparison.Ordinal));
    }

    internal static bool IdentityCovered(IReadOnlyList<(bool Defined, bool Instance, bool Complete)> parameters)
    {
        // Unlike DralelorBindingReport.Complete, an empty list does not count as covered: the
        // Count check makes it false.
        return parameters.Count > 0 && parameters.All(p => p.Defined && p.Instance && p.Complete);
    }

    internal static IReadOnlyList<string> CandidatesAmong(
        IReadOnlyList<Candidate> candidates, IEnumerable<string> categories)
    {
        return categories
            .Where(n => candidates.Any(c => string.Equals(c.Category, n, StringComparison.Ordinal)))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }
}
