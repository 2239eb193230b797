using System.Collections.Generic;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// A diagnostic snapshot of loaded-document family discovery when an explicit family name
/// produced zero matches. Carries the near-miss names, the total number of loaded
/// families, and whether the requested family is itself currently loaded.
/// </summary>
/// <param name="Candidates">The near-miss loaded family names.</param>
/// <param name="Total">The total number of loaded families.</param>
/// <param name="RequestedFamilyIsLoaded">Whether a family with the requested name is currently loaded.</param>
public sealed record FamilyNearMiss(
    IReadOnlyList<string> Candidates,
    int Total,
    bool? RequestedFamilyIsLoaded);
