using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

// The Revit half of read_bindable_categories: resolves each name to a BuiltInCategory and reads the
// document's category for it.
internal static class BindableCategoriesService
{
    // The BuiltInCategory member names; a name is a member or it is not.
    private static readonly HashSet<string> MemberNames =
        new(Enum.GetNames(typeof(BuiltInCategory)), StringComparer.Ordinal);

    internal static Dictionary<string, object?> Read(Document doc, IReadOnlyList<string> names)
    {
        // Parse runs once for each delegate, so a known name is parsed twice.
        return BindableCategoriesPlan.Read(
            names,
            isCategoryName: name => Parse(name) != null,
            allowsBoundParameters: name =>
            {
                var builtIn = Parse(name);
                if (builtIn == null)
                {
                    return null;
                }

                // A category the document does not have answers null, never an invented value.
                return Category.GetCategory(doc, builtIn.Value)?.AllowsBoundParameters;
            });
    }

    /// <summary>
    /// The member-name check runs before Enum.Parse because Enum.Parse also accepts numeric strings
    /// and comma-separated lists. Only an exact, case-sensitive member name resolves.
    /// </summary>
    private static BuiltInCategory? Parse(string name)
        => MemberNames.Contains(name)
            ? Enum.Parse<BuiltInCategory>(name)
            : (BuiltInCategory?)null;
}
