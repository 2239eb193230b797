using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The shared category-token resolver: a token of the shared table
/// (<see cref="BenchQueryService.ResolveCategory"/>) or an <c>OST_*</c> BuiltInCategory name.
/// </summary>
internal static class CategoryResolver
{
    /// <summary>The token (as its name) with the category it names.</summary>
    /// <exception cref="PredicateRefusal">A token that is neither in the table nor an OST_* name.</exception>
    internal static (string Name, BuiltInCategory BuiltIn) Resolve(string token)
    {
        if (BenchQueryService.ResolveCategory(token) is { } known) return (token, known);
        var trimmed = token.Trim();
        if (trimmed.StartsWith("OST_", StringComparison.OrdinalIgnoreCase)
            && Enum.TryParse<BuiltInCategory>(trimmed, true, out var builtIn)
            && Enum.IsDefined(builtIn))
            return (token, builtIn);
        throw PredicateRefusal.CategoryUnknown(token, BenchQueryService.KnownCategories);
    }
}
