using System.Collections.Generic;
using System.Linq;

namespace Dralelor.RevitPlugin.Models;

public static class CreatedChildren
{
    public const string RebarKey = "rebar";

    /// <summary>
    /// One fixture's rebar element ids: the list itself (null when empty) and the same
    /// list keyed under <see cref="RebarKey"/>. An absent list stays <c>null</c> in both.
    /// </summary>
    public static (List<long>? Rebar, Dictionary<string, List<long>>? ByRole)
        Rebar(IReadOnlyList<long>? baked)
    {
        // Empty input gives (null, {"rebar": []}). A List<long> argument is not copied, so both
        // items share that instance.
        if (baked == null) return (null, null);
        var ids = baked as List<long> ?? baked.ToList();
        return (ids.Count > 0 ? ids : null,
                new Dictionary<string, List<long>> { [RebarKey] = ids });
    }
}
