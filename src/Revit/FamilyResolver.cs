using System;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.LocalPipe;

namespace Dralelor.RevitPlugin.Revit
{
    /// <summary>
    /// This is stateless apart from the shared memos. Each lookup collects from the document again
    /// unless a memo answers first.
    /// </summary>
    public static class FamilyResolver
    {
        /// <summary>The most near misses a strict refusal names. The list is
        /// cut to this many, and the refusal still records the total count so
        /// the caller can see the cut happened.</summary>
        public const int NearMissCap = 5;

        // Memo kind for level lookups; symbol lookups are keyed per category.
        private const string LevelMemoKind = "level";

        /// <summary>
        /// Resolves a "Family : Type" name within a category, in this order:
        ///
        ///   1. the full "Family : Type" name, compared ordinally;
        ///   2. the same family (ignoring case) whose type name equals the
        ///      requested type half up to case and surrounding whitespace;
        ///   3. any symbol whose type name contains the requested type half.
        ///      A strict request refuses this and returns null with a
        ///      near-miss breadcrumb (<paramref name="typeNameNearMiss"/>)
        ///      naming at most <see cref="NearMissCap"/> candidates;
        ///   4. nothing matched: a strict request returns null with an empty
        ///      breadcrumb, otherwise the first symbol of the category is used.
        /// </summary>
        public static FamilySymbol FindFamilySymbol(
            Document doc, string familyTypeName, BuiltInCategory category, bool strict = false)
        {
            // The breadcrumb is discarded, but the call still goes through the memo, so it shares
            // remembered answers with the overload that returns one.
            return FindFamilySymbol(doc, familyTypeName, category, strict, out _);
        }

        public static FamilySymbol FindFamilySymbol(
            Document doc, string familyTypeName, BuiltInCategory category, bool strict,
            out FamilyNearMiss typeNameNearMiss)
        {
            // Without a pre-modal memo, nothing is cached at this layer, but the shared
            // exact-match memo inside the document search still applies.
            var memo = PremodalFamilyMemo.Current;
            if (memo is null)
                return FindFamilySymbolInDocument(doc, familyTypeName, category, strict, out typeNameNearMiss);

            var docKey = HostFramingReader.CacheKey(doc);
            // A remembered null is replayed as null along with its stored breadcrumb. A strict
            // refusal is therefore not searched again while the memo holds it.
            if (memo.TryGet(docKey, (long)category, familyTypeName, strict,
                            out var cachedId, out typeNameNearMiss))
                return cachedId is null
                    ? null
                    : (FamilySymbol)doc.GetElement(new ElementId(cachedId.Value));

            // Kept together with the strict flag and the breadcrumb, so a
            // remembered answer is replayed exactly as it was given.
            var symbol = FindFamilySymbolInDocument(doc, familyTypeName, category, strict, out typeNameNearMiss);
            // Refusals are stored as a null id. Because strict is part of the key, a strict
            // refusal never answers a lenient request for the same name.
            memo.Keep(docKey, (long)category, familyTypeName, strict, symbol?.Id.Value, typeNameNearMiss);
            return symbol;
        }

        private static FamilySymbol FindFamilySymbolInDocument(
            Document doc, string familyTypeName, BuiltInCategory category, bool strict,
            out FamilyNearMiss typeNameNearMiss)
        {
            // Every path must assign the breadcrumb, so it starts null. Only the two strict
            // refusals below set it.
            typeNameNearMiss = null;
            var docKey = HostFramingReader.CacheKey(doc);
            // The kind carries the category, so the same name asked for in two categories is
            // remembered separately.
            var kind = SymbolMemoKind(category);
            // A remembered exact match is served only while it still is one.
            if (ResolutionMemo.Shared.TryGet(docKey, kind,
                    familyTypeName, id => IsExactSymbol(doc.GetElement(new ElementId(id)), familyTypeName, category),
                    out var memoId))
                return (FamilySymbol)doc.GetElement(new ElementId(memoId));

            var symbols = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(category)
                .Cast<FamilySymbol>()
                .ToList();

            // An empty category returns null whether or not the request is strict. The breadcrumb
            // stays null here, not an empty near miss.
            if (symbols.Count == 0)
            {
                Trace.TraceWarning(
                    $"[FamilyResolver] No FamilySymbols found in category {category}");
                return null;
            }

            // Exact match
            var exactMatch = symbols.FirstOrDefault(fs =>
                FullName(fs) == familyTypeName);
            if (exactMatch != null)
            {
                Trace.TraceInformation(
                    $"[FamilyResolver] Exact match: {familyTypeName}");
                // Only exact matches enter the shared memo. Trim, partial and first-symbol answers
                // are recomputed on every call, so a later exact match can still win.
                ResolutionMemo.Shared.Record(docKey, kind, familyTypeName, exactMatch.Id.Value);
                return exactMatch;
            }

            // Split the request on the FIRST colon: the family half is judged
            // separately from the type half. requestedFamily is null when the
            // request carries no family half at all (a bare type name).
            var cut = familyTypeName.IndexOf(':');
            // Only the first colon splits, so "A : B : C" gives family "A" and type "B : C". A
            // leading colon (cut == 0) leaves no family half, and the type half is what follows
            // the colon.
            var requestedFamily = cut > 0
                ? familyTypeName[..cut].Trim()
                : null;
            var typeName = (cut < 0 ? familyTypeName : familyTypeName[(cut + 1)..]).Trim();

            // A blank type half yields no candidates, because Contains with an empty string would
            // match every symbol and turn the whole category into near misses.
            var containsTypeName = string.IsNullOrWhiteSpace(typeName)
                ? new System.Collections.Generic.List<FamilySymbol>()
                : symbols
                    .Where(fs => fs.Name.Contains(typeName, System.StringComparison.OrdinalIgnoreCase))
                    .ToList();
            // Whether the requested family is loaded in the category at all;
            // null when the request names no family.
            bool? requestedFamilyLoaded = string.IsNullOrWhiteSpace(requestedFamily)
                ? (bool?)null
                : symbols.Any(fs => string.Equals(fs.FamilyName, requestedFamily,
                    System.StringComparison.OrdinalIgnoreCase));

            // The family half is right and the type half differs from the
            // requested one only in case or surrounding whitespace.
            var trimMatch = requestedFamily == null ? null : containsTypeName.FirstOrDefault(fs =>
                string.Equals(fs.FamilyName, requestedFamily, System.StringComparison.OrdinalIgnoreCase)
                && string.Equals(fs.Name.Trim(), typeName, System.StringComparison.OrdinalIgnoreCase));
            // The trim match is taken from the containment list. This loses nothing, because a
            // type name equal to the requested half up to case and trimming also contains it. This
            // rung answers even when strict, and it is not recorded in the shared memo, so it is
            // searched again each time.
            if (trimMatch != null)
            {
                Trace.TraceInformation(
                    $"[FamilyResolver] '{familyTypeName}' resolved to " +
                    $"'{trimMatch.FamilyName} : {trimMatch.Name}' — same family and type, differing " +
                     "only in case or whitespace, which the exact rung compares ordinally.");
                return trimMatch;
            }

            var constructiveFallback = containsTypeName.FirstOrDefault();

            // Strict: no silent fallback to a type that merely contains the
            // requested name. The refusal names the candidates it saw.
            if (containsTypeName.Count > 0 && strict)
            {
                // Candidates come from any family in the category, not just the requested one.
                // With 8 containment hits, 5 names are listed and the total stays 8.
                var cataloguedNames = containsTypeName
                    .Take(NearMissCap)
                    .Select(fs => $"{fs.FamilyName} : {fs.Name}")
                    .ToList();
                typeNameNearMiss = new FamilyNearMiss(
                    cataloguedNames,
                    containsTypeName.Count,
                    requestedFamilyLoaded);

                Trace.TraceWarning(
                    $"[FamilyResolver] Strict: REFUSING the type-half match for '{familyTypeName}' in {category}. " +
                    $"{containsTypeName.Count} symbol(s) have a type name containing " +
                    $"'{typeName}'; naming {cataloguedNames.Count}: " +
                    $"{string.Join(" | ", cataloguedNames)}. None is an " +
                    "exact type match under the requested family, and a containment hit is not " +
                     "a substitute for a structural member.");
                return null;
            }

            if (constructiveFallback != null)
            {
                Trace.TraceInformation(
                    $"[FamilyResolver] Partial match for '{familyTypeName}': " +
                    $"using '{constructiveFallback.FamilyName} : {constructiveFallback.Name}'");
                return constructiveFallback;
            }

            // Strict and no type name contains the requested half. An empty breadcrumb separates
            // this from the empty-category null above, where the breadcrumb stays null.
            if (strict)
            {
                // The request matched no symbol at all; the breadcrumb carries
                // an empty candidate list and says whether the family is loaded.
                typeNameNearMiss = new FamilyNearMiss(
                    System.Array.Empty<string>(), 0, requestedFamilyLoaded);

                Trace.TraceWarning(
                    $"[FamilyResolver] No match for '{familyTypeName}' in category {category} " +
                    $"(strict mode — no fallback). The requested family is " +
                    $"{(requestedFamilyLoaded == true ? "LOADED but has no type whose name contains the one asked for" : requestedFamilyLoaded == false ? "NOT loaded in this category" : "not named at all — the request carried no family half")}.");
                return null;
            }

            // Last resort — first available symbol (already filtered to the
            // requested category at collection time).
            var fallback = symbols.First();
            // symbols is known to be non-empty here, so First cannot throw. The symbol chosen is
            // the first in collector order.
            Trace.TraceWarning(
                $"[FamilyResolver] No match for '{familyTypeName}', " +
                $"falling back to '{fallback.FamilyName} : {fallback.Name}'");
            return fallback;
        }

        /// <summary>Resolve a Basic wall type by name; declines with a
        /// <see cref="FamilyDeclinedException"/> carrying the near misses when
        /// there is no match.</summary>
        internal static WallType RequireWallType(Document doc, string wallTypeName)
        {
            // A missing or inexact name throws rather than returning null. The near misses travel
            // in the exception.
            var all = BasicWallTypes(doc);
            var resolution = WallTypeResolution.Resolve(
                all.Select(wt => wt.Name).ToList(), wallTypeName, true);

            if (resolution.Name == null)
            {
                Trace.TraceWarning(
                    $"[FamilyResolver] Wall type '{wallTypeName.SanitizeForDisplay()}' has no exact match; declined " +
                    $"(near misses: {string.Join(", ", resolution.NearMisses)}).");
                throw new FamilyDeclinedException(
                    wallTypeName,
                    "wall",
                    WallTypeResolution.DeclineWhy(wallTypeName, resolution.NearMisses),
                    new FamilyNearMiss(resolution.NearMisses, resolution.NearMissTotal, null));
            }

            Trace.TraceInformation(
                $"[FamilyResolver] Wall type exact match: {wallTypeName.SanitizeForDisplay()}");
            // resolution.Name comes from this list's own names, so First finds it. With duplicate
            // names, the first in collector order is returned.
            return all.First(wt => wt.Name == resolution.Name);
        }

        /// <summary>Resolve a wall type by name across all wall kinds;
        /// declines when the name matches nothing or is ambiguous.</summary>
        internal static WallType RequireAnyWallType(Document doc, string wallTypeName)
        {
            // The search is across all wall kinds. An ambiguous name declines just like a missing
            // one.
            var all = new FilteredElementCollector(doc)
                .OfClass(typeof(WallType))
                .Cast<WallType>()
                .ToList();
            var names = all
                .Select(wt => new WallTypeResolution.WallTypeName(wt.FamilyName, wt.Name))
                .ToList();
            var resolution = WallTypeResolution.ResolveAnyKind(names, wallTypeName);
            if (resolution.Chosen == null)
            {
                Trace.TraceWarning(
                    $"[FamilyResolver] Wall type '{wallTypeName.SanitizeForDisplay()}' declined across kinds " +
                    $"({(resolution.Ambiguous ? "ambiguous" : "no exact match")}; candidates: {string.Join(", ", resolution.Candidates)}).");
                throw new FamilyDeclinedException(
                    wallTypeName,
                    "wall",
                    WallTypeResolution.DeclineWhyAnyKind(wallTypeName, resolution),
                    new FamilyNearMiss(resolution.Candidates, resolution.CandidateTotal, null));
            }
            // names was built from all in the same order, so an index into one addresses the
            // other. If two entries compare equal, the first one is taken.
            var index = names.IndexOf(resolution.Chosen.Value);
            var chosen = all[index];
            Trace.TraceInformation(
                $"[FamilyResolver] Wall type {resolution.Rung} match: {wallTypeName.SanitizeForDisplay()} " +
                $"(kind {chosen.Kind})");
            return chosen;
        }

        /// <summary>Resolve the document's default wall type among the loaded
        /// wall types; declines when the default does not resolve to one.</summary>
        internal static WallType RequireDefaultWallType(Document doc)
        {
            // Any wall kind can serve as the default, not just Basic.
            var loaded = new FilteredElementCollector(doc)
                .OfClass(typeof(WallType))
                .Cast<WallType>()
                .ToList();
            var candidates = loaded
                .Select(wt => new WallTypeResolution.WallTypeName(wt.FamilyName, wt.Name))
                .ToList();
            // The default id may be null or invalid. Either case leaves defaultIndex at -1 and no
            // preferred name.
            var defaultId = doc.GetDefaultElementTypeId(ElementTypeGroup.WallType);
            var defaultIndex = defaultId != null && defaultId != ElementId.InvalidElementId
                ? loaded.FindIndex(wt => wt.Id == defaultId)
                : -1;

            var preferred = defaultIndex >= 0 ? (WallTypeResolution.WallTypeName?)candidates[defaultIndex] : null;
            var resolution = WallTypeResolution.ResolveDefault(candidates, preferred);
            if (resolution.Chosen == null)
            {
                Trace.TraceWarning(
                    $"[FamilyResolver] No wallType sent and the document default ({defaultId?.Value}) is not a " +
                    "wall type; declined.");
                throw new FamilyDeclinedException(
                    null,
                    "wall",
                    WallTypeResolution.DeclineWhyDefault(resolution),
                    new FamilyNearMiss(resolution.Candidates, resolution.CandidateTotal, null));
            }
            // loaded and candidates share order, so defaultIndex picks the type whose name was
            // preferred.
            var defaultType = loaded[defaultIndex];
            Trace.TraceInformation(
                $"[FamilyResolver] Wall type default: {resolution.Chosen.Value.Qualified.SanitizeForDisplay()} " +
                $"(kind {defaultType.Kind})");
            return defaultType;
        }

        /// <summary>
        /// Curtain and stacked wall kinds are left out. Both the strict and the lenient Basic
        /// resolvers see only Basic types.
        /// </summary>
        private static System.Collections.Generic.List<WallType> BasicWallTypes(Document doc)
        {
            // Basic wall types only.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(WallType))
                .Cast<WallType>()
                .Where(wt => wt.Kind == WallKind.Basic)
                .ToList();
        }

        /// <summary>
        /// Lenient wall type resolution among Basic wall types: exact name,
        /// then partial name, then the first Basic WallType in the doc, then
        /// null.
        /// </summary>
        public static WallType FindWallType(Document doc, string wallTypeName)
        {
            // An empty name passes the partial rung, because Contains with an empty string is
            // always true, so it returns the first Basic type. Null is returned only when the
            // document has no Basic wall types.
            var all = BasicWallTypes(doc);

            // Try exact match first
            var exactMatch = all.FirstOrDefault(wt => wt.Name == wallTypeName);
            if (exactMatch != null)
            {
                Trace.TraceInformation(
                    $"[FamilyResolver] Wall type exact match: {wallTypeName.SanitizeForDisplay()}");
                return exactMatch;
            }

            // Try partial match
            var partialMatch = all.FirstOrDefault(wt =>
                wt.Name.Contains(wallTypeName, System.StringComparison.OrdinalIgnoreCase));
            if (partialMatch != null)
            {
                Trace.TraceInformation(
                    $"[FamilyResolver] Wall type partial match for '{wallTypeName.SanitizeForDisplay()}': using '{partialMatch.Name}'");
                return partialMatch;
            }

            // Fallback — first Basic WallType
            var fallback = all.FirstOrDefault();
            if (fallback != null)
            {
                Trace.TraceWarning(
                    $"[FamilyResolver] No match for wall type '{wallTypeName.SanitizeForDisplay()}', " +
                    $"falling back to '{fallback.Name}'");
            }

            return fallback;
        }

        /// <summary>
        /// Find a FloorType by name, falling back to partial match then first available.
        /// </summary>
        public static FloorType FindFloorType(Document doc, string floorTypeName)
        {
            // Every FloorType is considered, without any kind filter. As with walls, an empty name
            // resolves to the first type at the partial rung.
            var floorTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(FloorType))
                .Cast<FloorType>()
                .ToList();

            var exactMatch = floorTypes.FirstOrDefault(ft => ft.Name == floorTypeName);
            if (exactMatch != null)
            {
                Trace.TraceInformation(
                    $"[FamilyResolver] Floor type exact match: {floorTypeName}");
                return exactMatch;
            }

            var partialMatch = floorTypes.FirstOrDefault(ft =>
                ft.Name.Contains(floorTypeName, System.StringComparison.OrdinalIgnoreCase));
            if (partialMatch != null)
            {
                Trace.TraceInformation(
                    $"[FamilyResolver] Floor type partial match for '{floorTypeName}': using '{partialMatch.Name}'");
                return partialMatch;
            }

            var fallback = floorTypes.FirstOrDefault();
            if (fallback != null)
            {
                Trace.TraceWarning(
                    $"[FamilyResolver] No match for floor type '{floorTypeName}', " +
                    $"falling back to '{fallback.Name}'");
            }

            return fallback;
        }

        /// <summary>
        /// Find a CeilingType by name, falling back to partial match then first available.
        /// </summary>
        public static CeilingType FindCeilingType(Document doc, string ceilingTypeName)
        {
            // This follows the floor lookup rung for rung. It returns null only when the document
            // has no ceiling types.
            var ceilingTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(CeilingType))
                .Cast<CeilingType>()
                .ToList();

            var exactMatch = ceilingTypes.FirstOrDefault(ct => ct.Name == ceilingTypeName);
            if (exactMatch != null)
            {
                Trace.TraceInformation(
                    $"[FamilyResolver] Ceiling type exact match: {ceilingTypeName}");
                return exactMatch;
            }

            var partialMatch = ceilingTypes.FirstOrDefault(ct =>
                ct.Name.Contains(ceilingTypeName, System.StringComparison.OrdinalIgnoreCase));
            if (partialMatch != null)
            {
                Trace.TraceInformation(
                    $"[FamilyResolver] Ceiling type partial match for '{ceilingTypeName}': using '{partialMatch.Name}'");
                return partialMatch;
            }

            var fallback = ceilingTypes.FirstOrDefault();
            if (fallback != null)
            {
                Trace.TraceWarning(
                    $"[FamilyResolver] No match for ceiling type '{ceilingTypeName}', " +
                    $"falling back to '{fallback.Name}'");
            }

            return fallback;
        }

        /// <summary>
        /// Find a Level by name, falling back to the first available level.
        /// </summary>
        public static Level FindLevel(Document doc, string levelName)
        {
            // Only exact hits are remembered, and each is re-checked by name before reuse. The
            // first-level fallback is never recorded.
            var docKey = HostFramingReader.CacheKey(doc);
            if (ResolutionMemo.Shared.TryGet(docKey, LevelMemoKind, levelName, id =>
                    IsExactLevel(doc.GetElement(new ElementId(id)), levelName), out var memoId))
                return (Level)doc.GetElement(new ElementId(memoId));

            var levels = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .ToList();

            var exactMatch = levels.FirstOrDefault(l => l.Name == levelName);
            if (exactMatch != null)
            {
                ResolutionMemo.Shared.Record(docKey, LevelMemoKind, levelName, exactMatch.Id.Value);
                return exactMatch;
            }

            // Fallback to first level
            var fallback = levels.FirstOrDefault();
            if (fallback != null)
            {
                Trace.TraceWarning(
                    $"[FamilyResolver] Level '{levelName}' not found, falling back to '{fallback.Name}'");
            }

            return fallback;
        }

        /// <summary>
        /// Find a Level by exact name; returns null if not found (no fallback, no warning).
        /// </summary>
        public static Level FindLevelExact(Document doc, string levelName)
        {
            // This bypasses the memo and does a fresh ordinal scan every call.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .FirstOrDefault(l => l.Name == levelName);
        }

        // -----------------------------------------------------------------
        // Predicates that re-check a remembered element id still answers
        // the same request.
        // -----------------------------------------------------------------

        private static string SymbolMemoKind(BuiltInCategory category) => $"symbol:{(long)category}";

        // Validity is checked before any property of the element is read.
        private static bool IsExactSymbol(Element element, string familyTypeName, BuiltInCategory category)
            => element is FamilySymbol symbol
               && element.IsValidObject
               && element.Category?.BuiltInCategory == category
               && FullName(symbol) == familyTypeName;

        /// <summary>
        /// This is the exact-rung form, with a space on each side of the colon. "Desk:1500mm"
        /// misses the exact rung, then splits into "Desk" and "1500mm" and can still land on the
        /// trim rung.
        /// </summary>
        private static string FullName(FamilySymbol symbol)
            => $"{symbol.FamilyName} : {symbol.Name}";

        /// <summary>
        /// This uses the same ordinal comparison as the exact rung in FindLevel, so a remembered id
        /// is reused only while it would still be found.
        /// </summary>
        private static bool IsExactLevel(Element element, string levelName)
            => element is Level && element.IsValidObject && element.Name == levelName;
    }
}
