using System;
using System.Collections.Generic;
using System.Linq;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Mapping from agent-visible system families (<c>Floor</c>, <c>Ceiling</c>, <c>Roof</c>)
/// to their fallback category names and <c>BuiltInCategory</c> keys, plus the per-document
/// name resolution.
/// </summary>
internal static class SystemHostFamilies
{
   // Agent-visible names. Matching is exact (not StartsWith / containment).
   internal const string Floor = "Floor";
   internal const string Ceiling = "Ceiling";
   internal const string Roof = "Roof";

   // (stable kind key, fallback family name, BuiltInCategory key)
   internal static readonly IReadOnlyList<(string Key, string DefaultFamilyName, string BuiltInCategoryKey)>
      Classes = new[]
      {
         (Floor, "Floors", "OST_Floors"),
         (Ceiling, "Ceilings", "OST_Ceilings"),
         (Roof, "Roofs", "OST_Roofs"),
      };

   /// <summary>
   /// Exact match (OrdinalIgnoreCase) of <c>familyRef</c> against one of the three system class
   /// names — the agent-visible token ('Floor'/'Ceiling'/'Roof'), the per-class fallback family
   /// name ('Floors'/'Ceilings'/'Roofs'), or — when <c>documentCategoryNames</c> is supplied — the
   /// per-document category name.
   /// </summary>
   internal static string Resolve(
      string familyRef,
      IReadOnlyDictionary<string, string> documentCategoryNames = null)
   {
      // Only surrounding whitespace is ignored; a null familyRef throws here.
      string target = familyRef.Trim();
      foreach (var c in Classes)
      {
         // Classes are tried in order, and the first class whose token, fallback name or document
         // name matches wins. Either form maps to the token, e.g. "floors" → "Floor".
         if (string.Equals(c.Key, target, StringComparison.OrdinalIgnoreCase)
            || string.Equals(c.DefaultFamilyName, target, StringComparison.OrdinalIgnoreCase)
            || (documentCategoryNames != null
               && documentCategoryNames.TryGetValue(c.Key, out var name)
               && string.Equals(name, target, StringComparison.OrdinalIgnoreCase)))
         {
            return c.Key;
         }
      }

      // Null means the ref names no floor, ceiling or roof.
      return null;
   }

   /// <summary>
   /// A missing or blank document name falls back to the fixed name, e.g. "Ceiling" → "Ceilings".
   /// </summary>
   internal static string CategoryName(
      string key,
      IReadOnlyDictionary<string, string> documentCategoryNames)
      => documentCategoryNames != null
         && documentCategoryNames.TryGetValue(key, out var name)
         && !string.IsNullOrWhiteSpace(name)
            ? name
            : CategoryName(key);

   /// <summary>
   /// This lookup is case-sensitive, unlike Resolve, so pass a key that Resolve returned. First
   /// throws for a key not in Classes.
   /// </summary>
   internal static string CategoryName(string key) =>
      Classes.First(c => c.Key == key).DefaultFamilyName;
}
