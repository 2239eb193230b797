using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Mapping from agent-visible <c>System:*</c> wall family refs to Revit <see cref="WallKind"/>.
/// <para>
/// A ref matches a kind by its kind token (<c>Basic</c> / <c>Curtain</c> / <c>Stacked</c>), its default
/// type name, or the document's type name for that kind.
/// </para>
/// </summary>
internal static class SystemWallFamilies
{
   /// <summary>Kind code → kind token and fallback name when the doc has no wall of that kind.</summary>
   internal static readonly IReadOnlyList<(int Kind, string KindName, string DefaultFamilyName)> Kinds =
      [
         ((int) WallKind.Basic, "Basic", "Basic Wall"),
         ((int) WallKind.Curtain, "Curtain", "Curtain Wall"),
         ((int) WallKind.Stacked, "Stacked", "Stacked Wall"),
      ];

   /// <summary>Exact match (OrdinalIgnoreCase) of <c>familyRef</c> against kind token, default name or the document's type name for that kind.</summary>
   internal static int? ResolveKind(
      string familyRef,
      IReadOnlyDictionary<int, string> documentFamilyNames)
   {
      // documentFamilyNames must not be null here, unlike the host lookup.
      string target = familyRef.Trim();
      foreach (var (kind, kindName, defaultFamilyName) in Kinds)
      {
         // Kinds are tried one at a time, so an earlier kind's token or default name beats a later
         // kind's document name. If the document's curtain type is named "Basic Wall", that ref
         // still resolves to Basic.
         if (documentFamilyNames.TryGetValue(kind, out var name)
             && string.Equals(name, target, StringComparison.OrdinalIgnoreCase))
         {
            return kind;
         }

         // The kind token always selects its kind.
         if (string.Equals(kindName, target, StringComparison.OrdinalIgnoreCase))
         {
            return kind;
         }

         // So does the default type name.
         if (string.Equals(defaultFamilyName, target, StringComparison.OrdinalIgnoreCase))
         {
            return kind;
         }
      }

      return null;
   }

   /// <summary>
   /// A missing or blank document name falls back to the default, e.g. "Stacked Wall".
   /// </summary>
   internal static string FamilyName(
      int kindCode,
      IReadOnlyDictionary<int, string> documentFamilyNames)
      => documentFamilyNames.TryGetValue(kindCode, out var name) && !string.IsNullOrWhiteSpace(name)
         ? name
         : Kinds.First(k => k.Kind == kindCode).DefaultFamilyName;

   /// <summary>
   /// First throws for a code not in Kinds.
   /// </summary>
   internal static string KindName(int kindCode) =>
      Kinds.First(k => k.Kind == kindCode).KindName;
}
