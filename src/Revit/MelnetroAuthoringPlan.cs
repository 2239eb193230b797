/*
 * Turns detected levels, rooms and wall runs into a plan of levels, baselines, separator lines and
 * room placement points, plus notes for items kept with problems and failures for items dropped.
 * Build first indexes valid levels and room boundary rings, then reserves the face indexes that
 * runs state. It then walks runs and rooms in input order, resolving each to a level and recording
 * only the levels actually used. Run baselines and room ring edges both become separators, which
 * are deduplicated last. All working state is local to one Build call.
 */
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

public static class MelnetroAuthoringPlan
{
    /// <summary>
    /// Distance, in mm, that TryDeriveRoomPoint moves a placement point off a baseline midpoint
    /// when a room has no usable boundary.
    /// </summary>
    public const double RoomPointOffsetMm = 500.0;

    /// <summary>
    /// Failures drop the run or room from the plan; unresolved entries keep it and record why it is
    /// partial. Levels and rooms are indexed before runs are read, because runs resolve against
    /// both.
    /// </summary>
    public static MelnetroPlan Build(MelnetroDetections detections)
    {
        var unresolved = new List<MelnetroUnresolvedEntry>();
        var failures = new List<MelnetroFailure>();

        var levelsById = new Dictionary<string, MelnetroLevelSpec>(StringComparer.Ordinal);
        // Names are compared case-insensitively, matching the failure text: "Ground" and "ground"
        // count as one storey. A repeated id that has the same name is not a failure; the later
        // entry overwrites the earlier one in levelsById.
        var seenLevelNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < detections.Levels.Count; i++)
        {
            var level = detections.Levels[i];
            // Levels with a blank id or name are skipped silently, with no failure.
            if (string.IsNullOrWhiteSpace(level.Id) || string.IsNullOrWhiteSpace(level.Name))
            {
                continue;
            }

            // Example: levels[0] is id "L1" named "Ground" and levels[1] is id "L2" named
            // "ground". The second fails at "levels[1]", and only L1 can be referenced.
            if (seenLevelNames.TryGetValue(level.Name, out var existingId) && existingId != level.Id)
            {
                failures.Add(new MelnetroFailure(
                    $"levels[{i}]",
                    $"level '{level.Id}' has the same name '{level.Name}' as level '{existingId}'. "
                    + "Revit identifies levels by name, so these are one storey — give them distinct names or merge them upstream."));
                continue;
            }

            seenLevelNames[level.Name] = level.Id;
            levelsById[level.Id] = level;
        }

        // roomsById holds every room with a non-blank id. roomRings holds only rooms with at least
        // 3 normalized vertices. roomInteriors holds only those where an interior point was also
        // found.
        var roomsById = new Dictionary<string, MelnetroRoomSpec>(StringComparer.Ordinal);
        var roomInteriors = new Dictionary<string, (double X, double Y)>(StringComparer.Ordinal);
        var roomRings = new Dictionary<string, List<(double X, double Y)>>(StringComparer.Ordinal);
        foreach (var room in detections.Rooms)
        {
            if (string.IsNullOrWhiteSpace(room.Id))
            {
                continue;
            }

            roomsById[room.Id] = room;
            var ring = ReadRing(room.BoundaryMm);
            if (ring.Count < 3)
            {
                continue;
            }

            roomRings[room.Id] = ring;
            if (MelnetroPlanMath.TryInteriorPoint(ring, out var interior))
            {
                roomInteriors[room.Id] = interior;
            }
        }

        // Set only when exactly one valid level exists. Runs and rooms without a level_id fall
        // back to it.
        var soleLevel = levelsById.Count == 1 ? levelsById.Values.First() : null;
        // Keyed by name, case-insensitively. A level enters the plan only when a run or room
        // resolves to it.
        var levels = new Dictionary<string, PlannedLevel>(StringComparer.OrdinalIgnoreCase);
        var baselines = new List<PlannedBaseline>();
        var separators = new List<PlannedSeparator>();

        // Reserve every stated face index per room up front, so a run
        // without a stated face is given a slot no other run claims.
        var occupiedFaces = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);
        // Last index auto-assigned per room key. Runs without a room share the "" key.
        var nextFace = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var rr in detections.Runs)
        {
            // Stated indexes from every run are reserved, including runs that later fail.
            if (rr.FaceIndex is int of)
            {
                var key = rr.RoomId ?? "";
                if (!occupiedFaces.TryGetValue(key, out var set))
                {
                    occupiedFaces[key] = set = new HashSet<int>();
                }

                set.Add(of);
            }
        }

        for (var r = 0; r < detections.Runs.Count; r++)
        {
            var run = detections.Runs[r];
            // Anchor used in failures and as the run id: the run's own id, or its position when
            // the id is blank.
            var anchor = string.IsNullOrWhiteSpace(run.Id) ? $"runs[{r}]" : run.Id!;
            var level = ResolveLevel(run.LevelId, levelsById, soleLevel);
            if (level is null)
            {
                failures.Add(new MelnetroFailure(
                    anchor,
                    run.LevelId is null
                        ? "run has no level_id and the document declares more than one level"
                        : $"run references unknown level_id '{run.LevelId}'"));
                continue;
            }

            if (!TryReadSegment(run.BaselineMm, out var baseline, out var why))
            {
                failures.Add(new MelnetroFailure(anchor, $"baseline_mm unusable: {why}"));
                continue;
            }

            // A baseline under 1 mm is a failure. Its separator would also be dropped later by
            // DedupeSeparators.
            if (baseline.LengthMm < 1.0)
            {
                failures.Add(new MelnetroFailure(
                    anchor,
                    $"baseline is {baseline.LengthMm:F3} mm — below the 1 mm "
                    + "minimum Revit will draw"));
                continue;
            }

            // A declared length more than 1 mm off the endpoints is only noted. The run is still
            // planned from its endpoints.
            if (run.LengthMm is { } declared && Math.Abs(declared - baseline.LengthMm) > 1.0)
            {
                unresolved.Add(new MelnetroUnresolvedEntry
                {
                    Path = $"runs[{r}].length_mm",
                    Reason = $"declared {declared:F1} mm but baseline_mm endpoints measure {baseline.LengthMm:F1} mm; Revit's own length will be used",
                });
            }

            // An unknown room is only noted. The run's RoomId is still used below as the
            // face-index key and passed to the baseline.
            if (!string.IsNullOrWhiteSpace(run.RoomId) && !roomsById.ContainsKey(run.RoomId!))
            {
                unresolved.Add(new MelnetroUnresolvedEntry
                {
                    Path = $"runs[{r}].room_id",
                    Reason = $"references unknown room '{run.RoomId}'; the baseline is drawn but carries no room association",
                });
            }

            var roomKey = run.RoomId ?? "";
            if (!occupiedFaces.TryGetValue(roomKey, out var occupied))
            {
                occupiedFaces[roomKey] = occupied = new HashSet<int>();
            }

            int faceIndex;
            if (run.FaceIndex is int stated)
            {
                faceIndex = stated;
            }
            else
            {
                // Example: room A has stated faces {1, 2}. The first unstated run counts 1
                // (taken), 2 (taken), 3, so it gets 3; the next gets 4. Two runs that state the
                // same index both keep it.
                nextFace.TryGetValue(roomKey, out var faceCounter);
                do
                {
                    faceCounter++;
                } while (occupied.Contains(faceCounter));

                nextFace[roomKey] = faceCounter;
                faceIndex = faceCounter;
                occupied.Add(faceCounter);
            }

            // TryAdd keeps the elevation of the first run or room that names this level.
            levels.TryAdd(level.Name, new PlannedLevel(level.Name, level.ElevationMm));
            baselines.Add(new PlannedBaseline(
                anchor,
                run.RoomId,
                level.Name,
                baseline,
                ElevationOrder: r + 1,
                FaceIndex: faceIndex,
                RoomSideUnit: RoomSideOf(run, baseline, roomInteriors)));
            // Each run's baseline is also a separator, tagged "run:". Runs are added before rooms,
            // so these win over matching room edges in deduplication.
            separators.Add(new PlannedSeparator(
                "run:" + anchor, level.Name, baseline));
        }

        var plannedRooms = new List<PlannedRoom>();
        // Iterates every room again, including blank-id rooms skipped while indexing, so each gets
        // a planned entry or a failure.
        for (var r = 0; r < detections.Rooms.Count; r++)
        {
            var room = detections.Rooms[r];
            var anchor = string.IsNullOrWhiteSpace(room.Id) ? $"rooms[{r}]" : room.Id!;
            var level = ResolveLevel(room.LevelId, levelsById, soleLevel);
            if (level is null)
            {
                failures.Add(new MelnetroFailure(
                    anchor,
                    room.LevelId is null
                        ? "room has no level_id and the document declares more than one level"
                        : $"room references unknown level_id '{room.LevelId}'"));
                continue;
            }

            levels.TryAdd(level.Name, new PlannedLevel(level.Name, level.ElevationMm));

            var ring = ReadRing(room.BoundaryMm);
            double? pointX = null;
            double? pointY = null;
            IReadOnlyList<(double X, double Y)>? pointFallbacks = null;
            var hasBoundary = ring.Count >= 3;
            if (hasBoundary)
            {
                // Every ring edge becomes a separator tagged "room:", even if the room is not
                // placed below.
                foreach (var ((ax, ay), (bx, by)) in MelnetroPlanMath.RingEdges(ring))
                {
                    separators.Add(new PlannedSeparator("room:" + anchor, level.Name, new PlannedSegment(ax, ay, bx, by)));
                }

                // The interior comes from the indexing pass. A ring of 3 or more vertices without
                // one is treated as enclosing no area.
                if (room.Id is not null && roomInteriors.TryGetValue(room.Id, out var interior))
                {
                    // The placement point must also stay clear of the rings
                    // of the other rooms on the same level.
                    var others = new List<IReadOnlyList<(double X, double Y)>>();
                    foreach (var other in detections.Rooms)
                    {
                        if (string.IsNullOrWhiteSpace(other.Id)
                            || string.Equals(other.Id, room.Id, StringComparison.Ordinal))
                        {
                            continue;
                        }

                        // Compares raw level_id strings, with null treated as empty, rather than
                        // resolved levels. So a room with no level_id and one naming the sole
                        // level are not treated as the same level.
                        if (!string.Equals(other.LevelId ?? "", room.LevelId ?? "", StringComparison.Ordinal))
                        {
                            continue;
                        }

                        if (roomRings.TryGetValue(other.Id!, out var otherRing))
                        {
                            others.Add(otherRing);
                        }
                    }

                    // The first candidate becomes the point and the full list is kept as
                    // fallbacks. When none is returned, the interior point from the indexing pass
                    // is used, even though it ignores other rooms.
                    var candidates = MelnetroPlanMath.InteriorPointCandidatesAvoiding(ring, others, 6);
                    if (candidates.Count > 0)
                    {
                        pointX = candidates[0].x;
                        pointY = candidates[0].y;
                        pointFallbacks = candidates;
                    }
                    else
                    {
                        pointX = interior.X;
                        pointY = interior.Y;
                    }
                }
                else
                {
                    // Clearing hasBoundary with no point set leaves the room unplaced, while its
                    // edges stay in the separators.
                    hasBoundary = false;
                    unresolved.Add(new MelnetroUnresolvedEntry
                    {
                        Path = $"rooms[{r}].boundary_mm",
                        Reason = $"the {ring.Count}-vertex boundary encloses no area (collinear, "
                            + "self-crossing, or a sliver) — the separation lines are still drawn from it, but the room is NOT placed",
                    });
                }
            }
            else
            {
                // Only a boundary that had entries but too few usable vertices is noted. A null or
                // empty boundary adds no note here.
                if (room.BoundaryMm is { Count: > 0 })
                {
                    unresolved.Add(new MelnetroUnresolvedEntry
                    {
                        Path = $"rooms[{r}].boundary_mm",
                        Reason = $"only {ring.Count} usable vertices — need at least 3 to enclose; "
                            + "no separation lines drawn from this boundary",
                    });
                }

                // Uses only the first run whose RoomId matches ordinally. A blank room id yields
                // no run, so no point is derived.
                if (TryDeriveRoomPoint(detections.Runs.FirstOrDefault(rr => !string.IsNullOrWhiteSpace(room.Id) && string.Equals(rr.RoomId, room.Id, StringComparison.Ordinal)), out var px, out var py))
                {
                    pointX = px;
                    pointY = py;
                    unresolved.Add(new MelnetroUnresolvedEntry
                    {
                        Path = $"rooms[{r}]",
                        Reason = $"no boundary_mm; placement point derived {RoomPointOffsetMm:F0} mm off "
                            + "its run's baseline on the side opposite the centerline. The room will not enclose unless separators exist from another source.",
                    });
                }
                else
                {
                    unresolved.Add(new MelnetroUnresolvedEntry
                    {
                        Path = $"rooms[{r}]",
                        Reason = "no boundary_mm and no run with a centerline_mm to derive a side from — room NOT placed "
                            + "(placing it at a guessed point would silently mis-associate its baselines)",
                    });
                }
            }

            // Bounds are kept whenever the ring has 3 or more vertices, including rings judged to
            // enclose no area.
            RingBoundsMm? ringBounds = null;
            if (ring.Count >= 3)
            {
                ringBounds = new RingBoundsMm(
                    ring.Min(p => p.X),
                    ring.Min(p => p.Y),
                    ring.Max(p => p.X),
                    ring.Max(p => p.Y));
            }

            // Every room with a resolved level is added, even without a point. PointX/PointY stay
            // null when no placement was found.
            plannedRooms.Add(new PlannedRoom(anchor, room.Number, room.Name, level.Name, pointX, pointY, hasBoundary, pointFallbacks, ringBounds));
        }

        // Levels appear in the order they were first used by a run or room.
        return new MelnetroPlan(
            levels.Values.ToList(),
            baselines,
            DedupeSeparators(separators),
            plannedRooms,
            unresolved,
            failures);
    }

    /// <summary>
    /// Coordinates in mm. LengthMm is recomputed on each access.
    /// </summary>
    public readonly record struct PlannedSegment(double StartX, double StartY, double EndX, double EndY)
    {
        public double LengthMm => MelnetroPlanMath.Distance(StartX, StartY, EndX, EndY);
    }

    /// <summary>
    /// RoomSideUnit is null when RoomSideOf could not decide a side.
    /// </summary>
    public sealed record PlannedBaseline(
        string RunId,
        string? RoomId,
        string LevelName,
        PlannedSegment Segment,
        int ElevationOrder,
        int FaceIndex,
        (double X, double Y)? RoomSideUnit);

    public sealed record PlannedSeparator(
        string Source,
        string LevelName,
        PlannedSegment Segment);

    /// <summary>
    /// Drops separators shorter than 1 mm and any separator that matches
    /// one already kept on the same level (level names compared
    /// case-insensitively). The first occurrence wins.
    /// </summary>
    public static List<PlannedSeparator> DedupeSeparators(
        IReadOnlyList<PlannedSeparator> candidates)
    {
        // Each candidate is checked against every kept separator, so cost grows with the square of
        // the count. The Source tag plays no part in matching.
        var kept = new List<PlannedSeparator>();
        foreach (var candidate in candidates)
        {
            if (candidate.Segment.LengthMm < 1.0)
            {
                continue;
            }

            var duplicates = kept.Any(k =>
                string.Equals(k.LevelName, candidate.LevelName, StringComparison.OrdinalIgnoreCase) &&
                MelnetroPlanMath.SegmentsMatch(
                    k.Segment.StartX, k.Segment.StartY, k.Segment.EndX, k.Segment.EndY,
                    candidate.Segment.StartX, candidate.Segment.StartY, candidate.Segment.EndX, candidate.Segment.EndY,
                    1.0));
            if (!duplicates)
            {
                kept.Add(candidate);
            }
        }

        return kept;
    }

    /// <summary>
    /// Unit direction from the baseline toward the room side: away from the
    /// run's centerline when one is given, otherwise along the baseline
    /// normal toward the room's interior point. Null when neither decides.
    /// </summary>
    private static (double X, double Y)? RoomSideOf(
        MelnetroRunSpec run, PlannedSegment baseline,
        IReadOnlyDictionary<string, (double X, double Y)> roomInteriors)
    {
        // Baseline midpoint and direction vector. Both side tests measure from this midpoint.
        var mx = (baseline.StartX + baseline.EndX) / 2.0;
        var my = (baseline.StartY + baseline.EndY) / 2.0;
        var wx = baseline.EndX - baseline.StartX;
        var wy = baseline.EndY - baseline.StartY;
        var wair = Math.Sqrt((wx * wx) + (wy * wy));
        // A baseline under 1 mm has no usable direction.
        if (wair < 1.0)
        {
            return null;
        }

        // The baseline direction rotated a quarter turn counter-clockwise. For (0,0)→(1000,0), the
        // normal is (0,1).
        var normalX = -wy / wair;
        var normalY = wx / wair;
        if (TryReadSegment(run.CenterlineMm, out var axis, out _))
        {
            // Points from the centerline midpoint to the baseline midpoint and is not forced
            // perpendicular to the baseline. Example: baseline (0,0)→(1000,0) and centerline
            // (0,-100)→(1000,-100) give c = (0,100), which returns (0,1). Midpoints under 1 mm
            // apart fall through to the interior test.
            var cx = mx - ((axis.StartX + axis.EndX) / 2.0);
            var cy = my - ((axis.StartY + axis.EndY) / 2.0);
            var offset = Math.Sqrt((cx * cx) + (cy * cy));
            if (offset >= 1.0)
            {
                return (cx / offset, cy / offset);
            }
        }

        if (run.RoomId is { } roomId
            && roomInteriors.TryGetValue(roomId, out var interior))
        {
            // The sign of the interior point's offset along the normal picks the side. An interior
            // point within 1 mm of the baseline line decides nothing.
            var dot = ((interior.X - mx) * normalX)
                + ((interior.Y - my) * normalY);
            if (Math.Abs(dot) > 1.0)
            {
                return dot > 0 ? (normalX, normalY) : (-normalX, -normalY);
            }
        }

        return null;
    }

    private static MelnetroLevelSpec? ResolveLevel(
        string? levelId,
        IReadOnlyDictionary<string, MelnetroLevelSpec> levelsById,
        MelnetroLevelSpec? soleLevel)
    {
        // An explicit but unknown id resolves to null even when only one level exists. A blank id
        // uses soleLevel, which is null with zero or several levels.
        if (!string.IsNullOrWhiteSpace(levelId))
        {
            return levelsById.TryGetValue(levelId!, out var found) ? found : null;
        }

        return soleLevel;
    }

    /// <summary>
    /// Coordinates past the first two are ignored. why is empty on success and names the first
    /// problem found otherwise.
    /// </summary>
    private static bool TryReadSegment(
        MelnetroSegmentMm? seg, out PlannedSegment result, out string why)
    {
        result = default;
        if (seg is null)
        {
            why = "missing";
            return false;
        }

        if (seg.Start is not { Count: >= 2 })
        {
            why = "start is not an [x, y] pair";
            return false;
        }

        if (seg.End is not { Count: >= 2 })
        {
            why = "end is not an [x, y] pair";
            return false;
        }

        result = new PlannedSegment(seg.Start[0], seg.Start[1], seg.End[0], seg.End[1]);
        why = "";
        return true;
    }

    /// <summary>
    /// A null boundary gives an empty ring. Entries with fewer than 2 numbers are dropped silently
    /// before NormalizeRing is called with 1.0.
    /// </summary>
    private static List<(double X, double Y)> ReadRing(List<List<double>>? boundary)
    {
        var raw = new List<(double, double)>();
        if (boundary is null)
        {
            return raw;
        }

        foreach (var pair in boundary)
        {
            if (pair is { Count: >= 2 })
            {
                raw.Add((pair[0], pair[1]));
            }
        }

        return MelnetroPlanMath.NormalizeRing(raw, 1.0);
    }

    /// <summary>
    /// Needs both baseline and centerline. Example: baseline (0,0)→(1000,0) and centerline
    /// (0,-100)→(1000,-100) give midpoints (500,0) and (500,-100). That is a distance of 100, so
    /// the point is (500,500).
    /// </summary>
    private static bool TryDeriveRoomPoint(MelnetroRunSpec? run, out double x, out double y)
    {
        x = 0.0;
        y = 0.0;
        if (run is null)
        {
            return false;
        }

        if (!TryReadSegment(run.BaselineMm, out var baseline, out _))
        {
            return false;
        }

        if (!TryReadSegment(run.CenterlineMm, out var centerline, out _))
        {
            return false;
        }

        var baselineMidX = (baseline.StartX + baseline.EndX) / 2.0;
        var baselineMidY = (baseline.StartY + baseline.EndY) / 2.0;
        var centerlineMidX = (centerline.StartX + centerline.EndX) / 2.0;
        var centerlineMidY = (centerline.StartY + centerline.EndY) / 2.0;
        var dx = baselineMidX - centerlineMidX;
        var dy = baselineMidY - centerlineMidY;
        var distance = Math.Sqrt((dx * dx) + (dy * dy));
        if (distance < 1.0)
        {
            // Midpoints under 1 mm apart give no side to step toward.
            return false;
        }

        x = baselineMidX + (dx / distance * RoomPointOffsetMm);
        y = baselineMidY + (dy / distance * RoomPointOffsetMm);
        return true;
    }

    /// <summary>
    /// HasBoundary is true only when the ring had an interior point. FallbackPoints is set only
    /// when avoiding candidates were found.
    /// </summary>
    public sealed record PlannedRoom(
        string RoomId,
        string? Number,
        string? Name,
        string LevelName,
        double? PointX,
        double? PointY,
        bool HasBoundary,
        IReadOnlyList<(double X, double Y)>? FallbackPoints = null,
        RingBoundsMm? RingBounds = null);

    /// <summary>
    /// Axis-aligned bounds of a closed boundary ring in millimetres.
    /// </summary>
    public sealed record RingBoundsMm(
        double MinX, double MinY, double MaxX, double MaxY)
    {
        /// <summary>
        /// True when the short side of the bounds is below 276 mm.
        /// </summary>
        public bool BelowEnclosableMinimum =>
            Math.Min(MaxX - MinX, MaxY - MinY) < 276.0;
    }

    /// <summary>
    /// Level names are unique case-insensitively within one plan.
    /// </summary>
    public sealed record PlannedLevel(string Name, double ElevationMm);

    /// <summary>
    /// The result of Build. Failures list dropped items and Unresolved lists kept items with
    /// caveats.
    /// </summary>
    public sealed record MelnetroPlan(
        IReadOnlyList<PlannedLevel> Levels,
        IReadOnlyList<PlannedBaseline> Baselines,
        IReadOnlyList<PlannedSeparator> Separators,
        IReadOnlyList<PlannedRoom> Rooms,
        IReadOnlyList<MelnetroUnresolvedEntry> Unresolved,
        IReadOnlyList<MelnetroFailure> Failures);
}
