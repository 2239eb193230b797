/*
 * Serves two reads of a Revit document: a resumable, byte-budgeted page of walls with their levels
 * and wall types, and a feed of changes since a journal version. Page enumerates every wall,
 * counts walls per level, then walks the walls above the cursor in ascending id. Each wall is read
 * once, along with its geometry and, once per type, its type. The serialized bytes are charged to
 * a WallPagePlan.Budget, which ships the wall, rejects it as too large, or ends the page. Ids
 * recorded through ChangeJournals.SeenMany are what Changes later reads back through SeenAs for
 * elements no longer in the document. WallCutGeometry.Timing is a static hook set only for the
 * walk.
 */
using System.Buffers;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Revit;

using ApplicationClass = Autodesk.Revit.ApplicationServices.Application;

namespace Dralelor.RevitPlugin.LocalPipe;

internal static class ReadWallsService
{
    /// <summary>
    /// Used both as the failed entry's message and as the reason given to the budget, so the two
    /// always match.
    /// </summary>
    private static string NotAWall(long id)
        => $"Element {id} is not a wall or a wall type.";

    /// <summary>Ids of an opt-in <c>levelIds</c> filter that do not resolve to a level, sorted
    /// ascending for a deterministic diagnostic. Read against the live document.</summary>
    internal static List<long> MissingLevels(Document doc, IReadOnlySet<long> levelIds)
        => levelIds
            .Where(id => doc.GetElement(new ElementId(id)) is not Level)
            .Order()
            .ToList();

    /// <summary>One resumable page of walls whose id is above <paramref name="after"/>, in
    /// ascending element id, with every level of the document and the wall types the shipped
    /// walls reference. What ships is held to the page budget; walls that fail to read are
    /// reported in <c>failed</c> with their reason.</summary>
    internal static string Page(Document doc, ApplicationClass app, string requestId,
        IReadOnlySet<long> levelIds, long after, bool measureAll, JsonSerializerOptions opts)
    {
        var t0 = Stopwatch.GetTimestamp();
        // Per-phase tick totals. Cut measuring done inside the wall read is moved from the walls
        // total to the geometry total.
        long wallsTicks = 0, geometryTicks = 0, typesTicks = 0;
        // Taken before any wall is read and written to the envelope as "version".
        var version = ChangeJournals.VersionOf(doc);
        var apiVersion = WallAssemblyWireApiVersion(app);
        // Every wall is enumerated, not only the page, so the per-level wall counts cover
        // the whole document.
        var walls = WallQueryScope
            .Instances(() => new FilteredElementCollector(doc), BuiltInCategory.OST_Walls)
            .Select(e => (Element: e, LevelId: LevelIdOf(doc, e, e as Wall)))
            .ToList();
        // Counts cover every wall, including those outside the page, the cursor and the level
        // filter.
        var wallCount = WallPagePlan.WallCountByLevel(walls.Select(e => e.LevelId));
        // Strictly above the cursor. For example, after = 500 with walls 300, 501 and 900 gives a
        // page of 501 then 900.
        var page = walls
            .Where(e => e.Element.Id.Value > after)
            .OrderBy(e => e.Element.Id.Value)
            .ToList();
        // Ordered by elevation, with id breaking ties, so levels at equal elevation come out in a
        // fixed order.
        var allLevels = new FilteredElementCollector(doc)
            .OfClass(typeof(Level)).Cast<Level>()
            .OrderBy(l => l.Elevation).ThenBy(l => l.Id.Value)
            .ToList();
        // Covers both collectors, the per-level counts and the sort.
        var tEnumerate = Stopwatch.GetTimestamp() - t0;

        // Shared by the wall reader, the analyzer and ViewOf within this page. It gathers the type
        // self-checks and the cut measurements reported below.
        var cheap = new WallCheapPass(doc, measureAll);
        var cuts = cheap.Cuts;
        var deriveOfWall = 0;
        var measureOfWall = 0;
        long deriveTicks = 0, measureTicks = 0;
        var geometryTimings = new WallCutGeometry.GeometryTimings();
        // Static hook filled by WallCutGeometry during the walk. It is cleared in the finally
        // below so a failing page leaves no timing object attached.
        WallCutGeometry.Timing = geometryTimings;

        // Read once per distinct type per page: a page reads a handful of types against many
        // walls. A type whose read failed keeps its message, so later walls of that type fail
        // with it without reading the type again.
        var compoundStructures = new Dictionary<long, CompoundStructure>();
        // Holds only types whose first shipped wall was accepted. A type serialized for a wall
        // that was then rejected or cut off is serialized again for the next wall of that type.
        var typeBytes = new Dictionary<long, byte[]>();
        var typeFailure = new Dictionary<long, string>();
        var walked = new List<byte[]>();
        var failed = new List<(long Id, string? Code, string Message)>();
        var seen = new List<(long Id, string Tag, int? Bic)>();
        // The budget is sized from 4096 plus 256 per level, for example 6656 for 10 levels.
        var wallsShipped = new WallPagePlan.Budget(4096L + allLevels.Count * 256L);

        try
        {
            foreach (var (element, levelId) in page)
            {
                var id = element.Id.Value;
                var wall = element as Wall;
                // Walls outside the filter are still reported to the budget through Skip, so the
                // cursor can move past them.
                if (!WallPagePlan.Listed(levelId, levelIds)) { wallsShipped.Skip(id); continue; }

                // An element in the walls category that is not a Wall instance fails with a fixed
                // message rather than being read.
                if (wall is null)
                {
                    failed.Add((id, null, NotAWall(id)));
                    wallsShipped.Fail(id, NotAWall(id));
                    continue;
                }

                byte[] wallEntry;
                byte[]? typeEntry = null;
                WallCutView? view;
                long geometryCost;
                var typeId = wall.GetTypeId().Value;
                // The difference from this count after the read is the number of self-checks this
                // wall added. Each is reserved at 256 bytes whether the wall reads or fails.
                var selfBefore = cheap.SelfChecks.Count;
                try
                {
                    var tRead = Stopwatch.GetTimestamp();
                    // Snapshot of the cut measuring ticks, so time spent measuring cuts inside
                    // ReadWallOf can be told apart from the wall read.
                    var tMeasure = cuts.MeasureTicks;
                    // One compound structure per type id per page, reused by ReadWallOf and
                    // ReadTypeOf.
                    if (!compoundStructures.TryGetValue(typeId, out var cs))
                        compoundStructures[typeId] = cs = wall.WallType.GetCompoundStructure();
                    var wallNode = WallAssemblyReader.ReadWallOf(doc, wall, cs, cheap);
                    var tAfterWall = Stopwatch.GetTimestamp();
                    var cutMeasure = cuts.MeasureTicks - tMeasure;

                    var geometry = WallAnalyzer.Analyze(doc, id, cheap, familySolids: false);
                    var tAfterWalk = Stopwatch.GetTimestamp();

                    // The type is serialized only if no accepted wall of this page has shipped it
                    // yet.
                    if (!typeBytes.ContainsKey(typeId))
                    {
                        // A type that already failed fails this wall with the same message,
                        // without being read again.
                        if (typeFailure.TryGetValue(typeId, out var why))
                            throw new InvalidOperationException(why);
                        try
                        {
                            typeEntry = JsonSerializer.SerializeToUtf8Bytes(
                                WallAssemblyReader.ReadTypeOf(doc, wall.WallType, cs, apiVersion), opts);
                        }
                        catch (Exception e) when (e is not OutOfMemoryException && e is not StackOverflowException && e is not ThreadAbortException)
                        {
                            // The message is recorded, then rethrown so the outer catch fails this
                            // wall.
                            typeFailure[typeId] = e.Message;
                            throw;
                        }
                    }

                    var tAfterType = Stopwatch.GetTimestamp();
                    view = cheap.ViewOf(id);
                    // The wall serializes to its own UTF-8 bytes and is spliced raw below, so
                    // the budget is charged in bytes rather than characters.
                    wallEntry = Entry(wallNode, geometry, view, opts);
                    // Geometry cost is the analyzer time plus the cut measuring done during the
                    // wall read. It feeds the derived and measured totals.
                    geometryCost = tAfterWalk - tAfterWall + cutMeasure;

                    wallsTicks += tAfterWall - tRead - cutMeasure;
                    geometryTicks += tAfterWalk - tAfterWall + cutMeasure;
                    typesTicks += tAfterType - tAfterWalk;
                    // Recorded before the budget decides, so a wall that is later too large or
                    // ends the page is still marked seen.
                    Seen(seen, wallNode, id);
                }
                catch (Exception e) when (e is not OutOfMemoryException && e is not StackOverflowException && e is not ThreadAbortException)
                {
                    // Any other failure is logged, listed with a null code and reported to the
                    // budget, and the walk goes on to the next wall.
                    Trace.TraceWarning($"[Dralelor.Pipe] read_walls: wall {id} not read: {e.GetType().Name}: {e.Message}");
                    failed.Add((id, null, e.Message));
                    wallsShipped.Fail(id, e.Message);
                    wallsShipped.Reserve((cheap.SelfChecks.Count - selfBefore) * 256L);
                    continue;
                }
                wallsShipped.Reserve((cheap.SelfChecks.Count - selfBefore) * 256L);

                // The budget counts both the wall bytes and the type bytes this wall brings.
                var size = wallEntry.Length + (typeEntry != null ? typeEntry.Length : 0) + 32;
                var rendering = wallsShipped.Offer(id, size);
                // An oversized wall is listed as failed with code wall_too_large and skipped, and
                // the walk continues.
                if (rendering == WallPagePlan.Budget.Outcome.TooLarge)
                {
                    failed.Add((id, "wall_too_large", WallPagePlan.Budget.TooLargeMessage(id, size)));
                    continue;
                }
                // Not past the budget left for it: this wall begins the next call.
                if (rendering == WallPagePlan.Budget.Outcome.Break) break;

                walked.Add(wallEntry);
                // A wall counts as derived only when its body extent came from the type width.
                // Every other case, including no view, counts as measured.
                if (view?.BodySource == "type_width") { deriveOfWall++; deriveTicks += geometryCost; }
                else { measureOfWall++; measureTicks += geometryCost; }
                if (typeEntry != null)
                {
                    // The type enters the output and the seen list only once a wall that brings it
                    // has been accepted.
                    typeBytes[typeId] = typeEntry;
                    seen.Add((typeId, "wallType", null));
                }
            }
        }
        finally
        {
            WallCutGeometry.Timing = null;
        }

        // Every level is marked seen, whatever the level filter.
        foreach (var level in allLevels)
            seen.Add((level.Id.Value, "level", (int)BuiltInCategory.OST_Levels));
        ChangeJournals.SeenMany(doc, seen);
        var tEmit = Stopwatch.GetTimestamp();

        // One UTF-8 buffer: the envelope is written around the per-wall and per-type bytes,
        // which are spliced in raw.
        var ms = new ArrayBufferWriter<byte>((int)Math.Min(
            wallsShipped.Used + 4096L, int.MaxValue));
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteString("type", "bench_result");
            w.WriteString("requestId", requestId);
            w.WriteNumber("version", version);
            var cursor = wallsShipped.NextCursor;
            // The trace below reports more=true exactly when this cursor is non-null.
            if (cursor == null) w.WriteNull("nextCursor");
            else w.WriteString("nextCursor", cursor);
            w.WriteStartArray("levels");
            foreach (var l in allLevels)
            {
                w.WriteStartObject();
                w.WriteNumber("elementId", l.Id.Value);
                w.WriteString("uniqueId", l.UniqueId);
                w.WriteString("name", l.Name);
                w.WriteNumber("elevationFt", l.Elevation);
                w.WriteNumber("wallCount", wallCount.GetValueOrDefault(l.Id.Value));
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartArray("walls");
            // Validation is skipped because these bytes were produced by Utf8JsonWriter in Entry.
            foreach (var bytes in walked) w.WriteRawValue(bytes, true);
            w.WriteEndArray();
            w.WriteStartObject("types");
            // Wall types are keyed by id, written with the invariant culture so the keys do not
            // vary by locale.
            foreach (var (typeId, bytes) in typeBytes)
            {
                w.WritePropertyName(typeId.ToString(System.Globalization.CultureInfo.InvariantCulture));
                w.WriteRawValue(bytes, true);
            }
            w.WriteEndObject();
            w.WriteStartArray("failed");
            foreach (var (fid, code, message) in failed)
            {
                w.WriteStartObject();
                w.WriteNumber("elementId", fid);
                // Code is null for read failures and "wall_too_large" for oversized walls.
                if (code is null) w.WriteNull("code");
                else w.WriteString("code", code);
                w.WriteString("message", message);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartArray("typeSelfChecks");
            foreach (var c in cheap.SelfChecks)
            {
                w.WriteStartObject();
                w.WriteNumber("typeId", c.Key.TypeId);
                w.WriteNumber("locationLineCode", c.Key.LocationLineCode);
                w.WriteBoolean("flipped", c.Key.Flipped);
                w.WriteNumber("sampleWallId", c.SampleWallId);
                // deltaIn is written as null when the self-check has no delta.
                if (c.DeltaIn is { } delta) w.WriteNumber("deltaIn", delta); else w.WriteNull("deltaIn");
                w.WriteBoolean("fellBack", c.FellBack);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartObject("geometryCounts");
            w.WriteNumber("wallsDerived", deriveOfWall);
            w.WriteNumber("wallsMeasured", measureOfWall);
            w.WriteNumber("cutsMeasured", cheap.CutsMeasured);
            w.WriteEndObject();
            w.WriteStartObject("geometryMs");
            w.WriteNumber("derived", Math.Round(Ms(deriveTicks)));
            w.WriteNumber("measured", Math.Round(Ms(measureTicks)));
            w.WriteEndObject();
            // Taken before the last fields are written, so "serialize" and "elapsedMs" leave out
            // those writes and the string decoding.
            var tDone = Stopwatch.GetTimestamp();
            w.WriteStartObject("elapsedBreakdownMs");
            w.WriteNumber("enumerate", Math.Round(Ms(tEnumerate)));
            w.WriteNumber("walls", Math.Round(Ms(wallsTicks)));
            w.WriteNumber("geometry", Math.Round(Ms(geometryTicks)));
            w.WriteNumber("types", Math.Round(Ms(typesTicks)));
            w.WriteNumber("serialize", Math.Round(Ms(tDone - tEmit)));
            w.WriteEndObject();
            w.WriteNumber("elapsedMs", Math.Round(Ms(tDone - t0)));
            w.WriteEndObject();
        }
        // The buffer is decoded once to a string, which is what Page returns.
        var raw = Encoding.UTF8.GetString(ms.WrittenSpan);
        // The trace's ms_total and ms_serialize use this later timestamp, so they include decoding
        // and can exceed the envelope's figures.
        var tDone2 = Stopwatch.GetTimestamp();
        Trace.TraceInformation(
            $"[Dralelor.Pipe] evt=read_walls_page walls={walked.Count} failed={failed.Count} types={typeBytes.Count} " +
            $"levels={allLevels.Count} bytes={ms.WrittenCount} more={(wallsShipped.NextCursor != null).ToString().ToLowerInvariant()} " +
            $"ms_total={Ms(tDone2 - t0):F0} ms_enumerate={Ms(tEnumerate):F0} ms_walls={Ms(wallsTicks):F0} " +
            $"ms_geometry={Ms(geometryTicks):F0} ms_types={Ms(typesTicks):F0} ms_serialize={Ms(tDone2 - tEmit):F0} " +
            $"measureAll={measureAll.ToString().ToLowerInvariant()} walls_derived={deriveOfWall} walls_measured={measureOfWall} " +
            $"ms_derived={Ms(deriveTicks):F0} ms_measured={Ms(measureTicks):F0} " +
            $"cuts_measured={cheap.CutsMeasured} self_checks={cheap.SelfChecks.Count} " +
            $"self_check_fallbacks={cheap.SelfChecks.Count(c => c.FellBack)} " +
            $"ms_solid={cuts.MeasureMs:F0} solid_measured={cuts.Measured} solid_reused={cuts.Reused} " +
            $"ms_per_wall_solid={(cuts.Measured == 0 ? 0.0 : cuts.MeasureMs / cuts.Measured):F2} " +
            $"ms_solid_fetch={Ms(geometryTimings.SolidFetchTicks):F0} ms_face_scan={Ms(geometryTimings.FaceScanTicks):F0} " +
            $"jamb_edges={geometryTimings.JambEdges} ms_family_solid={Ms(geometryTimings.FamilySolidTicks):F0} " +
            $"family_solids={geometryTimings.FamilySolids} " +
            $"ms_per_family_solid={(geometryTimings.FamilySolids == 0 ? 0.0 : Ms(geometryTimings.FamilySolidTicks) / geometryTimings.FamilySolids):F2}");
        return raw;
    }

    /// <summary>Elements added, modified and deleted since <paramref name="sinceVersion"/>, or a
    /// reset answer when the journal cannot answer from that version.</summary>
    internal static Dictionary<string, object> Changes(Document doc, long sinceVersion)
    {
        // The journal either answers with added, modified and deleted ids or gives a reset reason
        // with the current version.
        var answer = ChangeJournals.Since(doc, sinceVersion);

        if (answer.ResetReason is { } reason)
        {
            // Reported, not thrown: the caller has to see the new version to rebase from.
            Trace.TraceInformation(
                $"[Dralelor.Pipe] evt=read_changes reset={reason} since={sinceVersion} version={answer.Version}");
            return new Dictionary<string, object>
            {
                ["reset"] = true,
                ["reason"] = reason,
                ["version"] = answer.Version
            };
        }

        // Resolved two ways: by id against the live document, and — for what the journal says
        // is gone — by the tag it recorded.
        var seen = new List<(long Id, string Tag, int? Bic)>();
        // Live ids are looked up in the document. Deleted ids never are: they take the tag
        // recorded for them, or ("other", null) when none was recorded.
        List<Dictionary<string, object>> Resolve(IReadOnlyList<long> ids, bool live) =>
            ids.Select(id =>
            {
                var element = live ? doc.GetElement(new ElementId(id)) : null;
                string tag;
                int? bic;
                if (element == null)
                {
                    var recorded = ChangeJournals.SeenAs(doc, id);
                    (tag, bic) = recorded ?? ("other", null);
                }
                else (tag, bic) = TagOf(element);
                // Only live elements with a known tag are recorded as seen.
                if (live && tag != "other") seen.Add((id, tag, bic));
                var entry = new Dictionary<string, object>
                {
                    ["id"] = id, ["tag"] = tag, ["bic"] = bic!
                };
                // The current level of a live wall, or of a live opening's host.
                if (live && tag == "wall")
                    entry["levelId"] = element is null ? null! : LevelIdOf(doc, element, element as Wall)!;
                if (live && tag == "opening")
                {
                    // The host comes from a FamilyInstance or an Opening. Any other element gets
                    // null hostId and hostLevelId.
                    var host = element is FamilyInstance inst ? inst.Host
                        : element is Opening opening ? opening.Host
                        : null;
                    entry["hostId"] = host?.Id.Value!;
                    entry["hostLevelId"] = host is null ? null! : LevelIdOf(doc, host, host as Wall)!;
                }
                return entry;
            }).ToList();

        // Resolve is materialized eagerly, so the seen list is complete here. SeenMany runs after
        // all three lists, so deleted ids are read against tags recorded before this call.
        var added = Resolve(answer.Added, true);
        var modified = Resolve(answer.Modified, true);
        var deleted = Resolve(answer.Deleted, false);

        ChangeJournals.SeenMany(doc, seen);
        Trace.TraceInformation(
            $"[Dralelor.Pipe] evt=read_changes since={sinceVersion} version={answer.Version} " +
            $"added={added.Count} modified={modified.Count} deleted={deleted.Count}");
        return new Dictionary<string, object>
        {
            ["version"] = answer.Version,
            ["added"] = added,
            ["modified"] = modified,
            ["deleted"] = deleted
        };
    }

    private static string WallAssemblyWireApiVersion(ApplicationClass aApp)
        => WallAssemblyWire.ApiVersion(aApp.VersionNumber, aApp.SubVersionNumber);

    /// <summary>
    /// Walls take their base constraint parameter, other elements their LevelId. An id that does
    /// not resolve to a Level yields null.
    /// </summary>
    private static long? LevelIdOf(Document doc, Element element, Wall? wall)
    {
        var id = (wall != null
            ? wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)?.AsElementId()
            : element.LevelId);
        return id != null && doc.GetElement(id) is Level ? id.Value : null;
    }

    /// <summary>
    /// Builds one wall's entry as an object holding wall, geometry and sources.bodyExtent.
    /// bodyExtent falls back to "measured" when there is no view or no body source.
    /// </summary>
    private static byte[] Entry(JsonObject wall, WallGeometryResult geometry, WallCutView? view, JsonSerializerOptions opts)
    {
        // Written straight into its own buffer, so the wall's byte count is what the budget
        // charges.
        var ms = new ArrayBufferWriter<byte>(4096);
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WritePropertyName("wall");
            JsonSerializer.Serialize(w, wall, opts);
            w.WritePropertyName("geometry");
            // Geometry is serialized to a node and passed through WallPagePlan.Geometry before
            // writing. A non-object result throws, and Page's catch fails the wall.
            WallPagePlan.Geometry(JsonSerializer.SerializeToNode(geometry, opts) as JsonObject
                ?? throw new InvalidOperationException("query_wall_geometry's geometry did not serialize to an object."))
                .WriteTo(w);
            w.WriteStartObject("sources");
            w.WriteString("bodyExtent", view?.BodySource ?? "measured");
            w.WriteEndObject();
            w.WriteEndObject();
        }
        // ToArray copies the written span, so the returned bytes do not depend on the writer's
        // buffer.
        return ms.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Marks the wall seen, plus each opening whose insertId reads as a long. Openings are recorded
    /// with a null category.
    /// </summary>
    private static void Seen(List<(long Id, string Tag, int? Bic)> seen, JsonObject wallNode, long id)
    {
        seen.Add((id, "wall", (int)BuiltInCategory.OST_Walls));
        if (wallNode["openings"] is JsonArray openings)
            foreach (var insert in openings)
                if (insert?["insertId"] is JsonValue v && v.TryGetValue<long>(out var insertId))
                    seen.Add((insertId, "opening", null));
    }

    /// <summary>
    /// Derives the flags that WallPagePlan.Tag turns into a tag. The category code is null when the
    /// element has no category or an invalid one.
    /// </summary>
    private static (string Tag, int? Bic) TagOf(Element element)
    {
        var bic = element.Category?.BuiltInCategory;
        int? code = bic is null or BuiltInCategory.INVALID ? null : (int)bic.Value;
        var level = element is Level;
        var wallType = element is WallType;
        // Non-Wall elements in the walls category count as walls unless they are element types.
        var wall = element is Wall || (bic == BuiltInCategory.OST_Walls && element is not ElementType);
        var opening = element is Opening
                || (element is FamilyInstance && bic is BuiltInCategory.OST_Doors or BuiltInCategory.OST_Windows);
        return (WallPagePlan.Tag(level, wallType, wall, opening), code);
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds. At a frequency of 10,000,000, 25,000,000 ticks
    /// gives 2500 ms.
    /// </summary>
    private static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;
}
