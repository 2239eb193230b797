using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit
{
    /// <summary>
    /// Service for querying levels, wall types, family types, element metadata,
    /// and active view information from the Revit document.
    /// </summary>
    public static class ModelQueryService
    {
        private static readonly Dictionary<string, BuiltInCategory> CategoryMap = new(StringComparer.OrdinalIgnoreCase)
        {
            { "Doors", BuiltInCategory.OST_Doors },
            { "Windows", BuiltInCategory.OST_Windows },
            { "Floors", BuiltInCategory.OST_Floors },
            { "Ceilings", BuiltInCategory.OST_Ceilings }
        };

        /// <summary>Categories whose types are system-managed (no FamilySymbols)</summary>
        private static readonly HashSet<string> SystemFamilyCategories = new(StringComparer.OrdinalIgnoreCase)
        {
            "Floors", "Ceilings"
        };

        /// <summary>Categories eligible for Sync ID binding.</summary>
        private static readonly BuiltInCategory[] SyncBoundCategories =
        {
            BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_Windows,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Rooms
        };

        // Level-fallback diagnostics: each source logged once per process, at Information.
        private static readonly HashSet<string> LoggedLevelSources = new();

        // Fallback chain for elements with an invalid Element.LevelId, tried in order.
        private static readonly (BuiltInParameter Parameter, string SourceName)[] LevelParameterChain =
        {
            (BuiltInParameter.ELEM_ASSOCIATED_LEVEL_PARAM, "ELEM_ASSOCIATED_LEVEL_PARAM"),
            (BuiltInParameter.WALL_BASE_CONSTRAINT, "WALL_BASE_CONSTRAINT"),
        };

        /// <summary>The categories scanned by category for a Sync ID.</summary>
        internal static IReadOnlyList<BuiltInCategory> SyncScanCategories => SyncBoundCategories;

        // ===================================================================
        // Sync scan enumerators — the sync path's only model enumeration.
        // ===================================================================

        /// <summary>Generic-model instances that are guarded framing elements, excluding layer pieces.</summary>
        internal static IEnumerable<Element> ScanBatts(Document doc) =>
            new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_GenericModel)
                .WhereElementIsNotElementType()
                .Where(e =>
                    FramingIdentityFacts.IsGuardedElement(e)
                    && !FramingIdentityFacts.IsLayerPiece(e));

        /// <summary>Plugin-published DirectShapes in the Generic Models category.</summary>
        internal static IEnumerable<Element> ScanDirectShapes(Document doc) =>
            new FilteredElementCollector(doc)
                .OfClass(typeof(DirectShape))
                .Where(e =>
                    e is DirectShape ds
                    && ds.ApplicationId == "Dralelor"
                    && e.Category?.Id.Value == (int)BuiltInCategory.OST_GenericModel);

        /// <summary>Scan candidates for a Sync ID: the categories in SyncBoundCategories,
        /// then Batts, then plugin DirectShapes.</summary>
        private static IEnumerable<Element> ScanForSyncId(Document doc)
        {
            // This order (bound categories, then Batts, then plugin DirectShapes) is the order
            // reconcile uses to pick the winner among elements sharing a Sync ID.
            foreach (var bic in SyncBoundCategories)
            {
                foreach (var element in new FilteredElementCollector(doc)
                    .OfCategory(bic)
                    .WhereElementIsNotElementType())
                {
                    yield return element;
                }
            }
            foreach (var element in ScanBatts(doc)) yield return element;
            foreach (var element in ScanDirectShapes(doc)) yield return element;
        }

        /// <summary>
        /// Get all levels in the document, sorted by elevation.
        /// </summary>
        public static List<LevelInfo> GetLevels(Document doc)
        {
            // Levels are ordered by ascending elevation, lowest first.
            var result = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .Select(l => new LevelInfo(
                    l.Id.Value,
                    l.Name,
                    l.Elevation,
                    false,
                    l.ProjectElevation))
                .ToList();

            System.Diagnostics.Trace.TraceInformation($"[ModelQueryService] Found {result.Count} levels");
            return result;
        }

        /// <summary>
        /// Get all wall types (Basic + Curtain + Stacked).
        /// </summary>
        public static List<WallTypeInfo> GetWallTypes(Document doc)
        {
            var result = new FilteredElementCollector(doc)
                .OfClass(typeof(WallType))
                .Cast<WallType>()
                .OrderBy(wt => wt.Kind.ToString())
                .ThenBy(wt => wt.Name)
                .Select(wt => WallMeasurement.TypeInfo(wt.Id.Value, wt.Name, wt.Kind.ToString(), GetWallWidth(wt)))
                .ToList();

            // Only the Basic, Curtain and Stacked kinds are broken out, so the per-kind counts can
            // sum to less than the total.
            System.Diagnostics.Trace.TraceInformation(
                $"[ModelQueryService] Found {result.Count} wall types " +
                $"(Basic={result.Count(w => w.Kind == "Basic")}, " +
                $"Curtain={result.Count(w => w.Kind == "Curtain")}, " +
                $"Stacked={result.Count(w => w.Kind == "Stacked")})");

            return result;
        }

        /// <summary>
        /// Get family symbols for requested categories.
        /// </summary>
        public static Dictionary<string, List<FamilySymbolInfo>> GetFamilySymbols(
            Document doc,
            List<string> categories)
        {
            var result = new Dictionary<string, List<FamilySymbolInfo>>();

            foreach (var categoryName in categories)
            {
                // CategoryMap ignores case, but result is keyed by the caller's spelling. Unknown
                // names are absent from the result rather than mapped to an empty list.
                if (!CategoryMap.TryGetValue(categoryName, out var builtInCategory))
                {
                    System.Diagnostics.Trace.TraceWarning(
                        $"[ModelQueryService] Unknown category '{categoryName}', skipping");
                    continue;
                }

                List<FamilySymbolInfo> types;

                // Floors and Ceilings are read as FloorType and CeilingType, because a
                // FamilySymbol collector would return nothing for them.
                if (SystemFamilyCategories.Contains(categoryName))
                {
                    // System families (Floors, Ceilings) don't have FamilySymbols
                    types = GetSystemFamilyTypes(doc, categoryName);
                }
                else
                {
                    types = new FilteredElementCollector(doc)
                        .OfClass(typeof(FamilySymbol))
                        .OfCategory(builtInCategory)
                        .Cast<FamilySymbol>()
                        .OrderBy(fs => fs.FamilyName + " : " + fs.Name)
                        .Select(fs => new FamilySymbolInfo(
                            fs.Id.Value,
                            fs.FamilyName,
                            fs.Name,
                            fs.FamilyName + " : " + fs.Name))
                        .ToList();
                }

                // Requesting the same name twice overwrites the earlier entry. Spellings that
                // differ only in case produce separate keys.
                result[categoryName] = types;
                System.Diagnostics.Trace.TraceInformation(
                    $"[ModelQueryService] Found {types.Count} types in category '{categoryName}'");
            }

            return result;
        }

        /// <summary>
        /// Get information about the currently active view.
        /// </summary>
        public static ViewInfo? GetActiveViewInfo(Document doc)
        {
            var view = doc.ActiveView;

            string? levelName = null;
            // A level name is reported only for plan views that have an associated level. Other
            // views get null.
            if (view is ViewPlan viewPlan && viewPlan.GenLevel != null)
            {
                levelName = viewPlan.GenLevel.Name;
            }

            var result = new ViewInfo(
                view.Id.Value,
                view.Name,
                view.ViewType.ToString(),
                levelName,
                view.Scale,
                view.DetailLevel.ToString());

            System.Diagnostics.Trace.TraceInformation(
                $"[ModelQueryService] Active view: '{result.Name}' " +
                $"(type={result.ViewType}, level={result.LevelName ?? "N/A"}, " +
                $"scale=1:{result.Scale}, detail={result.DetailLevel})");

            return result;
        }

        // ===================================================================
        // Shared queryResult builder — single source of truth for element metadata shape
        // ===================================================================

        /// <summary>
        /// Query elements by ID and return metadata including sync ID fields.
        /// </summary>
        public static List<ElementQueryItem> QueryElements(Document doc, List<long> elementIds)
        {
            var result = new List<ElementQueryItem>(elementIds.Count);

            foreach (var id in elementIds)
            {
                // An id with no element yields a placeholder that keeps the requested id and has a
                // null Sync ID. This keeps the output positional with elementIds.
                var element = doc.GetElement(new ElementId(id));
                if (element == null)
                {
                    result.Add(new ElementQueryItem(id, "unknown", "", null, false, null, null, null));
                }
                else
                {
                    result.Add(BuildItem(doc, element));
                }
            }

            System.Diagnostics.Trace.TraceInformation(
                $"[ModelQueryService] Queried {elementIds.Count} elements: " +
                $"{result.Count(r => r.Exists)} found, {result.Count(r => !r.Exists)} missing");

            return result;
        }

        /// <summary>
        /// Query elements by Sync ID by scanning the sync-eligible elements.
        /// </summary>
        public static List<ElementQueryItem> QueryBySyncId(Document doc, List<string> syncIds)
        {
            // Sync IDs are matched with the default case-sensitive string comparer.
            var wanted = new HashSet<string>(syncIds);
            var result = new List<ElementQueryItem>();

            // Unlike reconcile, this has no origin gate and no de-duplication. Every matching
            // element is returned in scan order, and requested IDs with no match produce no entry.
            foreach (var element in ScanForSyncId(doc))
            {
                var syncId = SharedParameterHelper.ReadSyncId(element);
                if (syncId != null && wanted.Contains(syncId))
                {
                    result.Add(BuildItem(doc, element));
                }
            }

            System.Diagnostics.Trace.TraceInformation(
                $"[ModelQueryService] Sync ID query: searched for {syncIds.Count}, found {result.Count}");

            return result;
        }

        /// <summary>
        /// Reconcile: given Sync IDs, resolve each to current element data or missing.
        /// Output is positional — result[i] corresponds to syncIds[i], duplicates included.
        /// Two-pass: index the found candidates, then project one result per requested ID.
        /// </summary>
        public static List<ElementQueryItem> ReconcileBySyncId(Document doc, List<string> syncIds)
        {
            // Duplicate requested IDs collapse here. ProjectReconcile expands them again, so
            // ["a","a"] with "a" found yields two entries that are the same item.
            var wanted = new HashSet<string>(syncIds);
            var found = new Dictionary<string, ElementQueryItem>();

            // Origin gate: an element stamped with a different origin is not taken as a match,
            // so its ID is reported missing. Unstamped elements match.
            string originComparand = SharedParameterHelper.OriginComparand(doc);

            foreach (var element in ScanForSyncId(doc))
            {
                var syncId = SharedParameterHelper.ReadSyncId(element);
                // Only the first element that passes the origin gate is kept for each Sync ID, so
                // scan order decides which duplicate wins. An element rejected by the origin check
                // does not set an entry, so a later element with the same ID can still match.
                if (syncId != null && wanted.Contains(syncId) && !found.ContainsKey(syncId))
                {
                    string? origin = SharedParameterHelper.ReadOrigin(element);
                    if (origin == null || origin == originComparand)
                        found[syncId] = BuildItem(doc, element);
                }
            }

            var result = ProjectReconcile(syncIds, found);

            System.Diagnostics.Trace.TraceInformation(
                $"[ModelQueryService] Reconcile: {syncIds.Count} requested, " +
                $"{result.Count(r => r.Exists)} exist, {result.Count(r => !r.Exists)} missing");

            return result;
        }

        /// <summary>
        /// Project an index from wanted Sync ID → found item to one result per requested ID,
        /// in request order, duplicates included. Misses become non-existent placeholders.
        /// </summary>
        public static List<ElementQueryItem> ProjectReconcile(
            IReadOnlyList<string> requested,
            IReadOnlyDictionary<string, ElementQueryItem> found)
        {
            var result = new List<ElementQueryItem>(requested.Count);
            foreach (var syncId in requested)
            {
                // A miss keeps the requested Sync ID but has element id 0, so callers tell
                // placeholders apart by Exists and SyncId rather than by id.
                result.Add(found.TryGetValue(syncId, out var item)
                    ? item
                    : new ElementQueryItem(0, "unknown", "", null, false, syncId, null, null));
            }
            return result;
        }

        /// <summary>
        /// The origin comparand for the document. Delegates to
        /// <see cref="SharedParameterHelper.OriginComparand"/>, the same comparand reconcile uses.
        /// </summary>
        public static string ConnectedOrigin(Document doc)
            => SharedParameterHelper.OriginComparand(doc);

        /// <summary>
        /// Count elements in the sync-bound categories that carry a Sync ID.
        /// </summary>
        /// <param name="expectedOrigin">Elements carrying a <i>different non-null</i> origin are not
        /// counted. Null means nothing is filtered on origin.</param>
        public static int CountSyncedElements(Document doc, string? expectedOrigin)
        {
            int count = 0;

            // Only the five bound categories are counted. Batts and DirectShapes that
            // ScanForSyncId also yields are not included here.
            foreach (var bic in SyncBoundCategories)
            {
                foreach (var element in new FilteredElementCollector(doc)
                    .OfCategory(bic)
                    .WhereElementIsNotElementType())
                {
                    if (SharedParameterHelper.ReadSyncId(element) == null) continue;
                    var origin = SharedParameterHelper.ReadOrigin(element);
                    // This is the same gate as reconcile: unstamped elements always count, and a
                    // stamped element counts only when its origin equals expectedOrigin.
                    if (expectedOrigin == null || origin == null || origin == expectedOrigin)
                        count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Active document info, including the synced-element count.
        /// </summary>
        public static DocumentInfo GetDocumentInfo(Document doc)
        {
            // Passing the reconcile comparand keeps this count on the same origin rule that
            // ReconcileBySyncId applies.
            var count = CountSyncedElements(doc, ConnectedOrigin(doc));
            var info = new DocumentInfo(doc.CreationGUID.ToString(), doc.Title, doc.IsWorkshared, count);

            System.Diagnostics.Trace.TraceInformation(
                $"[ModelQueryService] Document info: title='{info.Title}', " +
                $"creationGuid={info.CreationGuid}, syncedElements={info.SyncedElementCount}");

            return info;
        }

        // ===================================================================
        // Element metadata resolution — THE metadata path for sync
        // ===================================================================

        private static ElementQueryItem BuildItem(Document doc, Element element)
        {
            var (category, typeName) = GetElementInfo(element);
            var levelName = GetElementLevel(doc, element);

            return new ElementQueryItem(
                element.Id.Value,
                category,
                typeName,
                levelName,
                true,
                SharedParameterHelper.ReadSyncId(element),
                SharedParameterHelper.ReadTypeMark(element),
                SharedParameterHelper.ReadHostSyncId(element));
        }

        private static (string category, string typeName) GetElementInfo(Element element)
        {
            // Bound parameter carrying the semantic category id. Read first so an
            // empty value falls through to the type ladder.
            var bridgeCategory = SharedParameterHelper.ReadBridgeCategory(element);
            // A non-empty bound category overrides the type ladder, and an empty string is treated
            // like a missing value.
            var category = bridgeCategory is { Length: > 0 }
                ? bridgeCategory
                : element switch
                {
                    Wall => "wall",
                    Room => "room",
                    Floor => "floor",
                    Ceiling => "ceiling",
                    FamilyInstance fi when fi.Category?.BuiltInCategory == BuiltInCategory.OST_Doors => "door",
                    FamilyInstance fi when fi.Category?.BuiltInCategory == BuiltInCategory.OST_Windows => "window",
                    _ => element.Category?.Name?.ToLower() ?? "unknown"
                };

            var typeName = element switch
            {
                Wall wall => wall.WallType.Name,
                Floor floor => floor.FloorType.Name,
                Ceiling ceiling => DocGetTypeName(element),
                Room room => room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? "",
                FamilyInstance fi => fi.Symbol.FamilyName + " : " + fi.Symbol.Name,
                _ => DocGetTypeName(element)
            };

            return (category, typeName);
        }

        // Type name via the element's type id; empty when it has none.
        private static string DocGetTypeName(Element element)
        {
            ElementId typeId = element.GetTypeId();
            if (typeId != null && typeId != ElementId.InvalidElementId)
            {
                // This uses the element's own Document rather than the caller's doc, so the type
                // is read from wherever the element lives.
                var type = element.Document.GetElement(typeId);
                if (type != null) return type.Name;
            }
            return "";
        }

        private static string? GetElementLevel(Document doc, Element element)
            => LevelSourceOf(doc, element).name;

        /// <summary>
        /// Resolve an element's Level plus which source produced it. When Element.LevelId is
        /// invalid, the parameters in LevelParameterChain are tried in order.
        /// </summary>
        internal static (string? name, string? source) LevelSourceOf(Document doc, Element element)
        {
            // A valid LevelId that does not resolve to a Level falls through to the parameter
            // chain instead of returning null.
            if (element.LevelId != ElementId.InvalidElementId)
            {
                if (doc.GetElement(element.LevelId) is Level level)
                    return (level.Name, "LevelId");
            }

            foreach (var (parameter, sourceName) in LevelParameterChain)
            {
                var levelId = element.get_Parameter(parameter)?.AsElementId();
                if (levelId == null || levelId == ElementId.InvalidElementId) continue;

                if (doc.GetElement(levelId) is Level level)
                {
                    // Add returns false after the first time, so each source name is logged at
                    // most once per process across all documents and elements.
                    if (LoggedLevelSources.Add(sourceName))
                    {
                        System.Diagnostics.Trace.TraceInformation(
                            $"[ModelQueryService] Level resolved via {sourceName} for {element.Category?.Name ?? "?"} {element.Id.Value} " +
                            "(Element.LevelId was invalid). First occurrence only.");
                    }
                    return (level.Name, sourceName);
                }
            }

            // Null name and source means no source produced a Level. GetElementLevel then reports
            // no level.
            return (null, null);
        }

        /// <summary>
        /// Get types for system-managed families (Floors, Ceilings) — no FamilySymbols.
        /// </summary>
        private static List<FamilySymbolInfo> GetSystemFamilyTypes(Document doc, string category)
        {
            // Lower-casing makes any casing of the two system category names reach its case.
            switch (category.ToLower())
            {
                case "floors":
                    // For system types the family field is the fixed word "Floor" or "Ceiling",
                    // and the display name is just the type name.
                    return new FilteredElementCollector(doc)
                        .OfClass(typeof(FloorType))
                        .Cast<FloorType>()
                        .OrderBy(ft => ft.Name)
                        .Select(ft => new FamilySymbolInfo(
                            ft.Id.Value, "Floor", ft.Name, ft.Name))
                        .ToList();

                case "ceilings":
                    return new FilteredElementCollector(doc)
                        .OfClass(typeof(CeilingType))
                        .Cast<CeilingType>()
                        .OrderBy(ct => ct.Name)
                        .Select(ct => new FamilySymbolInfo(
                            ct.Id.Value, "Ceiling", ct.Name, ct.Name))
                        .ToList();

                default:
                    return new List<FamilySymbolInfo>();
            }
        }

        private static (double? thickness, string? unit) GetWallWidth(WallType wt)
            => WallMeasurement.Width(() => wt.GetCompoundStructure()?.GetWidth());
    }
}
