/*
 * Validates a JSON request to create extruded direct shapes and builds the replies the command
 * sends back. Parse walks the request once, gathering each malformed argument into one list
 * instead of stopping at the first, and yields either a Request of Items or the failures. The
 * geometry helpers judge each item's outline and extrusion vector using Newell normals, a
 * planarity check against the centroid and a 2D self-intersection test in the profile plane. They
 * can also reorder the outline so it faces along the extrusion. The remaining static methods turn
 * counts, ids and material facts into dictionaries for dry-run, applied and rejected replies.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dralelor.RevitPlugin.Revit;

namespace Dralelor.RevitPlugin.LocalPipe;

internal static class DirectShapePlan
{
    /// <summary>
    /// Command name, woven into reply summaries and error messages.
    /// </summary>
    internal const string Verb = "create_direct_shape";
    /// <summary>
    /// Largest item count one call may create; OverCap tests strictly greater, so exactly 500
    /// passes.
    /// </summary>
    internal const int Cap = 500;
    /// <summary>
    /// Upper bound on entries listed in argument, geometry and material failure replies; the rest
    /// are counted, not listed.
    /// </summary>
    internal const int Listed = 20;
    /// <summary>
    /// Upper bound on ids or syncIds sampled in a reply, with a flag marking that more existed.
    /// </summary>
    internal const int ReplaceSample = 50;
    /// <summary>
    /// Largest distance a distinct point may sit off the plane through the centroid, measured along
    /// the unit normal, before the profile counts as not planar.
    /// </summary>
    internal const double PlanarityToleranceFt = 1e-06;
    /// <summary>
    /// Serves both as the shortest extrusion length and as the smallest cosine between extrusion
    /// and profile normal that GeometryReason accepts.
    /// </summary>
    internal const double MinExtrusionFt = 1e-06;
    /// <summary>
    /// Geometry reasons returned by GeometryReason and reported per item.
    /// </summary>
    internal const string TooFewPoints = "too_few_points";
    internal const string NotPlanar = "not_planar";
    internal const string SelfIntersecting = "self_intersecting";
    internal const string ZeroExtrusion = "zero_extrusion";
    internal const string ExtrusionInPlane = "extrusion_in_plane";
    /// <summary>
    /// Error codes and reasons placed in error payloads.
    /// </summary>
    internal const string HostStampsInvalid = "host_stamps_invalid";
    internal const string OwnerRefRequired = "owner_ref_required";
    internal const string ReplaceNotOurs = "replace_not_ours";
    internal const string SyncIdExists = "sync_id_exists";
    internal const string HostNotFound = "host_not_found";
    internal const string HostHasNoSyncId = "host_has_no_sync_id";
    internal const string HostSyncIdShared = "host_sync_id_shared";

    /// <summary>
    /// Runs every top-level check even after a failure, so one reply can name all problems. Returns
    /// a Request only when nothing failed; a missing ownerRef is reported through the flag only
    /// when there are no other failures, because those take precedence.
    /// </summary>
    internal static Parsed Parse(JsonNode node)
    {
        var failing = new List<Dictionary<string, object?>>();

        // Local collector shared with ParseItem as a delegate; index and bimElementId are added
        // only when known, so top-level failures carry just a reason.
        void Fail(string reason, int? index = null, string? bimElementId = null)
        {
            var entry = new Dictionary<string, object?>();
            if (index is { } i) entry["index"] = i;
            if (bimElementId is not null) entry["bimElementId"] = bimElementId;
            entry["reason"] = reason;
            failing.Add(entry);
        }

        // Str yields null for any non-string value, so a numeric kind fails exactly like a missing
        // one.
        var kind = Str(node["kind"]);
        if (string.IsNullOrWhiteSpace(kind))
        {
            Fail("kind is required and must be a non-empty string");
        }

        var generationId = Str(node["generationId"]);
        if (string.IsNullOrWhiteSpace(generationId))
        {
            Fail("generationId is required and must be a non-empty string");
        }

        var planFingerprint = Str(node["planFingerprint"]);
        if (string.IsNullOrWhiteSpace(planFingerprint))
        {
            Fail("planFingerprint is required and must be a non-empty string");
        }

        // JSON null reads as a null node, so an explicit null behaves as absent and leaves dryRun
        // false.
        var dryRun = false;
        var rawDryRun = node["dryRun"];
        if (rawDryRun is not null)
        {
            if (rawDryRun is JsonValue v && v.TryGetValue<bool>(out var b)) dryRun = b;
            else Fail("dryRun must be a boolean");
        }

        var scopeHosts = new List<string>();
        var rawScope = node["replaceScope"];
        if (rawScope is not null)
        {
            // A non-object scope and a missing or non-array hosts field fail with the same
            // message.
            if (rawScope is not JsonObject scopeObj || scopeObj["hosts"] is not JsonArray hostArr)
            {
                Fail("replaceScope must be {hosts: [elementRef, ...]}");
            }
            else
            {
                foreach (var h in hostArr)
                {
                    var hs = Str(h);
                    if (string.IsNullOrWhiteSpace(hs))
                    {
                        Fail("replaceScope.hosts entries must be non-empty strings");
                        continue;
                    }

                    // Keeps first-seen order while dropping repeats; ["h1","h2","h1"] yields
                    // ["h1","h2"].
                    if (!scopeHosts.Contains(hs, StringComparer.Ordinal)) scopeHosts.Add(hs);
                }
            }
        }

        var items = new List<Item>();
        var ownerRefMissing = false;
        if (node["items"] is not JsonArray itemArr || itemArr.Count == 0)
        {
            Fail("items is required and must be a non-empty array");
        }
        else
        {
            // Maps each bimElementId to the index that first used it, so a repeat can name the
            // earlier item.
            var seen = new Dictionary<string, int>(StringComparer.Ordinal);
            for (var i = 0; i < itemArr.Count; i++)
            {
                // A null array element reaches ParseItem as null and fails its object check.
                var item = ParseItem(itemArr[i]!, i, seen, Fail, out var missing);
                ownerRefMissing |= missing;
                if (item is not null) items.Add(item);
            }
        }

        // Failures win over the ownerRef flag; with 30 failures the reply lists 20 and reports
        // FailingCount 30.
        if (failing.Count > 0)
        {
            return new Parsed(null, failing.Take(Listed).ToList(), failing.Count, false);
        }

        // Every item passed its checks but at least one lacks a non-empty ownerRef; this is
        // signalled by the flag rather than as an argument-shape failure.
        if (ownerRefMissing)
        {
            return new Parsed(null, [], 0, true);
        }

        return new Parsed(
            new Request(kind!, generationId!, planFingerprint!, dryRun, scopeHosts, items),
            [],
            0,
            false);
    }

    /// <summary>
    /// Checks every field even after one fails, so each problem in the item is recorded. Returns
    /// null for any invalid item, or for a valid one without ownerRef, setting the out flag only in
    /// the latter case.
    /// </summary>
    private static Item? ParseItem(
        JsonNode node,
        int index,
        Dictionary<string, int> seen,
        Action<string, int?, string?> fail,
        out bool ownerRefMissing)
    {
        ownerRefMissing = false;
        if (node is not JsonObject obj)
        {
            fail("the item must be an object", index, null);
            return null;
        }

        var valid = true;

        var bimElementId = Str(obj["bimElementId"]);
        if (string.IsNullOrWhiteSpace(bimElementId))
        {
            fail("bimElementId is required and must be a non-empty string", index, null);
            valid = false;
        }
        else if (seen.TryGetValue(bimElementId, out var earlier))
        {
            // Only the first occurrence is stored in seen, so a third copy still points at the
            // first item.
            fail($"bimElementId repeats item {earlier}", index, bimElementId);
            valid = false;
        }
        else
        {
            seen[bimElementId] = index;
        }

        var fillId = Str(obj["fillId"]);
        if (string.IsNullOrWhiteSpace(fillId))
        {
            fail("fillId is required and must be a non-empty string", index, bimElementId);
            valid = false;
        }

        var materialName = Str(obj["materialName"]);
        if (string.IsNullOrWhiteSpace(materialName))
        {
            fail("materialName is required and must be a non-empty string", index, bimElementId);
            valid = false;
        }

        // Label is absent or a string, never null.
        string? label = null;
        // ContainsKey is used because indexing cannot tell an explicit null from an absent key;
        // "label": null therefore fails while an absent label stays null.
        if (obj.ContainsKey("label"))
        {
            label = Str(obj["label"]);
            if (label is null)
            {
                fail("label must be a string when present (absent, never null)", index, bimElementId);
                valid = false;
            }
        }

        // OwnerRef is absent or a non-null string.
        string? ownerRef = null;
        var rawOwnerRef = obj["ownerRef"];
        // Absent and explicit null both give a null node here and are both treated as missing,
        // which later sets ownerRefMissing rather than failing.
        if (rawOwnerRef is not null)
        {
            ownerRef = Str(rawOwnerRef);
            if (ownerRef is null)
            {
                fail("ownerRef must be a string", index, bimElementId);
                valid = false;
            }
        }

        var profile = new List<Point>();
        if (obj["profile"] is not JsonArray profileArr)
        {
            fail("profile is required and must be an array of {x, y, z}", index, bimElementId);
            valid = false;
        }
        else
        {
            // Stops at the first bad point, so a profile adds at most one failure however many
            // points are wrong.
            foreach (var pn in profileArr)
            {
                if (Pt(pn) is { } p) profile.Add(p);
                else { fail("profile points must be {x, y, z} finite numbers", index, bimElementId); valid = false; break; }
            }
        }

        Point? extrusion = Pt(obj["extrusion"]);
        if (extrusion is null)
        {
            fail("extrusion is required and must be {x, y, z} finite numbers", index, bimElementId);
            valid = false;
        }

        // Reached with valid true only when every other field passed, so an invalid item never
        // raises the ownerRef flag.
        if (valid && string.IsNullOrWhiteSpace(ownerRef))
        {
            ownerRefMissing = true;
            return null;
        }

        return valid
            ? new Item(bimElementId!, fillId!, label, ownerRef, materialName!, profile, extrusion!.Value)
            : null;
    }

    /// <summary>
    /// Yields text only for JSON string values; numbers, booleans, objects and arrays give null.
    /// </summary>
    private static string? Str(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static Point? Pt(JsonNode? n)
    {
        if (n is not JsonObject obj) return null;
        // All three coordinates must be finite numbers; one missing or non-finite component
        // rejects the whole point.
        return Num(obj["x"]) is { } x && Num(obj["y"]) is { } y && Num(obj["z"]) is { } z
            ? new Point(x, y, z)
            : null;
    }

    /// <summary>
    /// Rejects NaN and infinities even when the value reads as a double.
    /// </summary>
    private static double? Num(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<double>(out var d) && double.IsFinite(d) ? d : null;

    internal static string? GeometryReason(Item item) =>
        GeometryReason(item.Profile, item.Extrusion);

    /// <summary>
    /// Whether <see cref="Oriented"/> reverses the outline so that its Newell
    /// normal agrees in sense with the extrusion.
    /// </summary>
    internal static bool WillReverse(IReadOnlyList<Point> profile, Point extrusion) =>
        Dot(Newell(Distinct(profile)), extrusion) < 0;

    /// <summary>
    /// The distinct points of the outline, walked so its Newell normal agrees
    /// in sense with the extrusion.
    /// </summary>
    internal static IReadOnlyList<Point> Oriented(IReadOnlyList<Point> profile, Point extrusion)
    {
        // Reversing the distinct points flips the sign of the Newell normal, so afterwards its dot
        // product with the extrusion is not negative. For the unit square walked counterclockwise
        // in the XY plane the normal is (0,0,2), so an extrusion of (0,0,-1) reverses the walk and
        // (0,0,1) keeps it.
        var clean = Distinct(profile);
        return Dot(Newell(clean), extrusion) < 0
            ? clean.AsEnumerable().Reverse().ToList()
            : clean;
    }

    /// <summary>
    /// Why a profile and extrusion cannot be built:
    /// too few distinct points, a zero or degenerate extrusion, non-planar
    /// points, a self-intersecting polygon, or an extrusion lying in the
    /// profile's own plane. Null means the geometry constructs.
    /// </summary>
    internal static string? GeometryReason(IReadOnlyList<Point> profile, Point extrusion)
    {
        // Checks run in a fixed order, so an input with several defects reports only the first:
        // point count, extrusion length, degenerate area, planarity, self-intersection, then
        // extrusion direction.
        var pts = Distinct(profile);
        if (pts.Count < 3) return TooFewPoints;

        var extrusionLength = Length(extrusion);
        if (extrusionLength < MinExtrusionFt) return ZeroExtrusion;

        // Newell's vector has length twice the polygon's area; the unit square gives (0,0,2) and
        // area2 of 2.
        var normal = Newell(pts);
        var area2 = Length(normal);
        // A near-zero Newell vector comes from collinear points or from loops whose signed areas
        // cancel, as in a figure-eight. The largest fan cross product then supplies a plane, and
        // only if that also vanishes are the points treated as collinear.
        if (area2 < 1e-12)
        {
            normal = LargestCross(pts);
            area2 = Length(normal);
            if (area2 < 1e-12) return TooFewPoints;
        }

        // Divides by the length, so unit has length one and dot products with it give signed
        // distances along the normal.
        var unit = new Point(normal.X / area2, normal.Y / area2, normal.Z / area2);
        var centroid = Centroid(pts);
        foreach (var p in pts)
        {
            var d = p.X - centroid.X;
            var e = p.Y - centroid.Y;
            var f = p.Z - centroid.Z;
            if (Math.Abs(Dot(unit, new Point(d, e, f))) > PlanarityToleranceFt) return NotPlanar;
        }

        // unit may come from LargestCross here, so self-intersection is tested in whichever plane
        // was found.
        if (SelfIntersects(pts, unit)) return SelfIntersecting;

        // An extrusion with no component along the profile's normal lies in
        // the sketch plane; the sketch has no height to carry it along.
        var along = Math.Abs(Dot(unit, extrusion));
        // The ratio is the cosine of the angle between extrusion and normal; an extrusion of
        // (1,0,1e-7) over an XY profile gives about 1e-7 and is rejected.
        return along / extrusionLength < MinExtrusionFt ? ExtrusionInPlane : null;
    }

    /// <summary>
    /// Drops consecutive near-equal points and a closing point that repeats the first; [A,A,B,C,A]
    /// becomes [A,B,C]. Non-adjacent repeats are kept.
    /// </summary>
    internal static List<Point> Distinct(IReadOnlyList<Point> profile)
    {
        var pts = new List<Point>();
        foreach (var p in profile)
        {
            if (pts.Count == 0 || !Same(pts[^1], p)) pts.Add(p);
        }

        // The Count > 1 guard keeps a single point from being compared with itself and removed.
        if (pts.Count > 1 && Same(pts[0], pts[^1])) pts.RemoveAt(pts.Count - 1);
        return pts;
    }

    /// <summary>
    /// Tolerance of 1e-9 on the Euclidean distance, far tighter than the planarity tolerance.
    /// </summary>
    internal static bool Same(Point a, Point b) =>
        Length(new Point(a.X - b.X, a.Y - b.Y, a.Z - b.Z)) < 1e-9;

    /// <summary>
    /// Sums over every edge including the closing one from the last point back to the first; a
    /// counterclockwise outline seen from +Z gives a positive Z component.
    /// </summary>
    internal static Point Newell(IReadOnlyList<Point> pts)
    {
        double x = 0, y = 0, z = 0;
        for (var i = 0; i < pts.Count; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % pts.Count];
            x += (a.Y - b.Y) * (a.Z + b.Z);
            y += (a.Z - b.Z) * (a.X + b.X);
            z += (a.X - b.X) * (a.Y + b.Y);
        }

        return new Point(x, y, z);
    }

    /// <summary>
    /// Fans from the first point and returns the longest cross product over all point pairs. It
    /// returns the zero vector when there are fewer than three points or all are collinear.
    /// </summary>
    internal static Point LargestCross(IReadOnlyList<Point> pts)
    {
        var best = new Point(0, 0, 0);
        var bestMagnitude = 0.0;
        for (var i = 1; i < pts.Count; i++)
        {
            for (var j = i + 1; j < pts.Count; j++)
            {
                var cross = Cross(
                    new Point(pts[i].X - pts[0].X, pts[i].Y - pts[0].Y, pts[i].Z - pts[0].Z),
                    new Point(pts[j].X - pts[0].X, pts[j].Y - pts[0].Y, pts[j].Z - pts[0].Z));
                var magnitude = Length(cross);
                if (magnitude > bestMagnitude)
                {
                    best = cross;
                    bestMagnitude = magnitude;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Mean of the vertices, not the area centroid; it lies in the plane whenever the points do,
    /// which is all the planarity test needs.
    /// </summary>
    internal static Point Centroid(IReadOnlyList<Point> pts) => new(
        pts.Average(p => p.X),
        pts.Average(p => p.Y),
        pts.Average(p => p.Z));

    internal static double Dot(Point a, Point b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    internal static double Length(Point a) => Math.Sqrt(Dot(a, a));

    internal static Point Cross(Point a, Point b) => new(
        a.Y * b.Z - a.Z * b.Y,
        a.Z * b.X - a.X * b.Z,
        a.X * b.Y - a.Y * b.X);

    /// <summary>
    /// True when two non-adjacent boundary edges of the polygon touch. Adjacent
    /// edges meet at their shared vertex by construction and are skipped.
    /// </summary>
    internal static bool SelfIntersects(IReadOnlyList<Point> pts, Point unit)
    {
        // A triangle has no pair of non-adjacent edges, so it cannot self-intersect.
        if (pts.Count < 4) return false;

        // Two orthogonal directions spanning the profile plane.
        var helper = Math.Abs(unit.X) < 0.9 ? new Point(1, 0, 0) : new Point(0, 1, 0);
        // The helper is X, or Y once |unit.X| reaches 0.9, so it is never near-parallel to unit
        // and uLen stays well above zero.
        var uRaw = Cross(unit, helper);
        var uLen = Length(uRaw);
        var u = new Point(uRaw.X / uLen, uRaw.Y / uLen, uRaw.Z / uLen);
        var v = Cross(unit, u);

        // Projects each point onto (u, v), dropping its component along the normal; the 2D outline
        // keeps the polygon's shape up to rotation.
        var flat = pts.Select(p => (x: Dot(p, u), y: Dot(p, v))).ToList();
        var n = flat.Count;
        for (var i = 0; i < n; i++)
        {
            for (var j = i + 1; j < n; j++)
            {
                // Edge i runs from point i to point i+1 and edge n-1 closes back to point 0;
                // neighbouring edges share a vertex and would always touch, so they are skipped.
                if (j == i + 1) continue;
                if (i == 0 && j == n - 1) continue;
                if (SegmentsTouch(flat[i], flat[(i + 1) % n], flat[j], flat[(j + 1) % n])) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Twice the signed area of triangle p, q, r: positive when r lies left of the directed line p
    /// to q, negative to the right, near zero when collinear.
    /// </summary>
    internal static double Cross2(
        (double x, double y) p,
        (double x, double y) q,
        (double x, double y) r) =>
        (q.x - p.x) * (r.y - p.y) - (q.y - p.y) * (r.x - p.x);

    /// <summary>
    /// Whether r lies within the box spanned by p and q, widened by 1e-9; together with near-zero
    /// Cross2 this places r on segment pq.
    /// </summary>
    internal static bool OnBox(
        (double x, double y) p,
        (double x, double y) q,
        (double x, double y) r) =>
        r.x >= Math.Min(p.x, q.x) - 1e-9 && r.x <= Math.Max(p.x, q.x) + 1e-9 &&
        r.y >= Math.Min(p.y, q.y) - 1e-9 && r.y <= Math.Max(p.y, q.y) + 1e-9;

    /// <summary>
    /// Closed-segment intersection test in two dimensions, with a small
    /// tolerance.
    /// </summary>
    internal static bool SegmentsTouch(
        (double x, double y) a,
        (double x, double y) b,
        (double x, double y) c,
        (double x, double y) d)
    {
        // A proper crossing needs c and d strictly on opposite sides of ab, and a and b strictly
        // on opposite sides of cd. The four later checks catch touching or overlapping ends where
        // one orientation is near zero.
        const double eps = 1e-9;
        var d1 = Cross2(a, b, c);
        var d2 = Cross2(a, b, d);
        var d3 = Cross2(c, d, a);
        var d4 = Cross2(c, d, b);
        if (((d1 > eps && d2 < -eps) || (d1 < -eps && d2 > eps)) &&
            ((d3 > eps && d4 < -eps) || (d3 < -eps && d4 > eps))) return true;
        if (Math.Abs(d1) <= eps && OnBox(a, b, c)) return true;
        if (Math.Abs(d2) <= eps && OnBox(a, b, d)) return true;
        if (Math.Abs(d3) <= eps && OnBox(c, d, a)) return true;
        return Math.Abs(d4) <= eps && OnBox(c, d, b);
    }

    /// <summary>
    /// The items whose geometry cannot be built, each named with its reason.
    /// </summary>
    internal static List<(string BimElementId, string Reason)> GeometryFailures(IEnumerable<Item> items) =>
        items.Select(i => (BimElementId: i.BimElementId, Reason: GeometryReason(i)))
            .Where(f => f.Reason is not null)
            .Select(f => (f.BimElementId, f.Reason!))
            .ToList();

    internal static bool OverCap(int count) => count > Cap;

    /// <summary>
    /// Base for rejection replies, each stating that nothing changed.
    /// </summary>
    private static Dictionary<string, object?> Rejected(string code, string summary) => new()
    {
        ["confirmed"] = false,
        ["changed"] = 0,
        ["rejected"] = code,
        ["summary"] = summary,
    };

    internal static Dictionary<string, object?> ArgumentShape(
        IReadOnlyList<Dictionary<string, object?>> failing, int failingCount)
    {
        // failing may be the capped list from Parse while failingCount holds the full total, so
        // the summary can give a larger count than the list.
        var reply = Rejected(
            "argument_shape",
            $"{failingCount} argument(s) are malformed; nothing was changed.");
        reply["failingCount"] = failingCount;
        reply["failing"] = failing.ToList();
        return reply;
    }

    internal static Dictionary<string, object?> TooMany(int count)
    {
        var reply = Rejected(
            "too_many_targets",
            $"{count} items is more than the {Cap} one {Verb} may create; nothing was changed. Split the call.");
        reply["count"] = count;
        reply["cap"] = Cap;
        return reply;
    }

    internal static Dictionary<string, object?> InvalidGeometry(
        IReadOnlyList<(string BimElementId, string Reason)> failures)
    {
        var reply = Rejected(
            "invalid_geometry",
            $"{failures.Count} item(s) have geometry Revit cannot build; nothing was changed.");
        // Lists the first 20 failures; with 25 failures itemsOmitted is 5, and the key is absent
        // when nothing was omitted.
        reply["items"] = failures.Take(Listed)
            .Select(f => new Dictionary<string, object?>
            {
                ["bimElementId"] = f.BimElementId,
                ["reason"] = f.Reason,
            })
            .ToList();
        if (failures.Count > Listed) reply["itemsOmitted"] = failures.Count - Listed;
        return reply;
    }

    internal static Dictionary<string, object?> MaterialNotFound(IReadOnlyList<Item> missing)
    {
        var reply = Rejected(
            "material_not_found",
            $"{missing.Count} item(s) name a material this document does not hold; nothing was changed.");
        // Each missing material name appears once, in ordinal order, even when many items share
        // it.
        reply["materials"] = missing.Select(i => i.MaterialName).Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal).ToList();
        reply["items"] = missing.Take(Listed)
            .Select(i => new Dictionary<string, object?>
            {
                ["bimElementId"] = i.BimElementId,
                ["materialName"] = i.MaterialName,
            })
            .ToList();
        if (missing.Count > Listed) reply["itemsOmitted"] = missing.Count - Listed;
        return reply;
    }

    internal static Dictionary<string, object?> ErrorPayload(
        string requestId,
        string code,
        string message,
        string? reason = null,
        IReadOnlyList<long>? notOursIds = null)
    {
        var payload = new Dictionary<string, object?>
        {
            ["type"] = "error_response",
            ["requestId"] = requestId,
            ["message"] = message,
            ["code"] = code,
        };
        if (reason is not null) payload["reason"] = reason;
        // Ids are deduplicated and sorted ascending; a null or empty list leaves the key out.
        if (notOursIds is { Count: > 0 }) payload["notOursIds"] = notOursIds.Distinct().Order().ToList();
        return payload;
    }

    /// <summary>
    /// The wanted syncIds that existing shapes already hold, ordered and
    /// capped; shapes this call replaces are left out, so a replaced shape is
    /// not reported against itself.
    /// </summary>
    internal static (List<string> Named, bool Truncated) Duplicates(
        IEnumerable<string> wanted,
        IEnumerable<FramingIdentityGuard.Stamped> existing,
        IReadOnlyCollection<long> replaceIds,
        string origin)
    {
        // Replaced shapes are excluded so that a replace re-creating the same syncIds is not
        // blocked by the shapes it deletes.
        var want = wanted.ToHashSet(StringComparer.Ordinal);
        var replaced = replaceIds.ToHashSet();
        var named = existing
            .Where(s => want.Contains(s.SyncId))
            .Where(s => !replaced.Contains(s.Id))
            // A shape stamped by another origin is ignored, not conflicting.
            .Where(s => s.Origin is null || string.Equals(s.Origin, origin, StringComparison.Ordinal))
            .Select(s => s.SyncId)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();
        // With 60 conflicting syncIds the result holds the first 50 in ordinal order and Truncated
        // is true.
        return (named.Take(ReplaceSample).ToList(), named.Count > ReplaceSample);
    }

    internal static Dictionary<string, object?> SyncIdExistsPayload(
        string requestId, IReadOnlyList<string> named, bool truncated)
    {
        // When truncated the count shows a trailing plus, as in "50+".
        var payload = ErrorPayload(
            requestId,
            SyncIdExists,
            $"{Verb}: {named.Count}{(truncated ? "+" : "")} bimElementId(s) already exist in this project and the " +
            "replaceScope would not delete them. Nothing was created.");
        payload["existingBimElementIds"] = named;
        payload["existingTruncated"] = truncated;
        return payload;
    }

    /// <summary>
    /// Uses the host-stamps code with an ownerRef reason, so this case is told apart from other
    /// stamp problems by its reason.
    /// </summary>
    internal static Dictionary<string, object?> OwnerRefRequiredPayload(string requestId) =>
        ErrorPayload(
            requestId,
            HostStampsInvalid,
            $"{Verb}: every item needs a non-empty ownerRef; nothing was changed.",
            reason: OwnerRefRequired);

    internal static Dictionary<string, object?> ReplaceNotOursPayload(
        string requestId, string kind, IReadOnlyList<long> notOurs) =>
        ErrorPayload(
            requestId,
            ReplaceNotOurs,
            $"{notOurs.Count} existing '{kind}' shape(s) under the scoped hosts were not created by Axolotl BIM in this " +
            "project. Nothing was deleted or created: a person removes or claims them first.",
            notOursIds: notOurs);

    /// <summary>
    /// Names of materials lacking a surface pattern, in ordinal order, duplicates kept.
    /// </summary>
    internal static List<string> WithoutPattern(IEnumerable<MaterialFact> materials)
    {
        return materials.Where(m => !m.HasSurfacePattern)
            .Select(m => m.Name)
            .Order(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Empty when nothing is replaced, so the summary then mentions only creation.
    /// </summary>
    private static string Where(string kind, int replaced, int hosts) =>
        replaced <= 0 ? "" : $" and replace {replaced} existing {kind} shape(s) on {hosts} host(s)";

    /// <summary>
    /// Summary("wall", 3, 2, 1) gives "Create 3 direct shape(s) in Generic Models and replace 2
    /// existing wall shape(s) on 1 host(s)."
    /// </summary>
    internal static string Summary(string kind, int create, int replace, int hosts) =>
        $"Create {create} direct shape(s) in Generic Models{Where(kind, replace, hosts)}.";

    private static string DoneSummary(string kind, int created, int replaced, int hosts) =>
        $"Created {created} direct shape(s) in Generic Models" +
        (replaced > 0 ? $" and replaced {replaced} existing {kind} shape(s) on {hosts} host(s)" : "") + ".";

    internal static Dictionary<string, object?> DryRunReply(
        Request request,
        IReadOnlyList<MaterialFact> materials,
        IReadOnlyList<long> replaceIds,
        bool trialSkipped = false,
        object? wouldBind = null)
    {
        // Ids are sorted ascending before sampling, so the sampled 50 are the smallest.
        var ordered = replaceIds.Order().ToList();
        // Summary always starts with "Create", so lowering its first letter yields "Would create
        // ..." below.
        var summary = Summary(request.Kind, request.Items.Count, ordered.Count, request.ScopeHosts.Count);
        var reply = new Dictionary<string, object?>
        {
            ["confirmed"] = false,
            ["dryRun"] = true,
            ["changed"] = 0,
            ["destructive"] = ordered.Count > 0,
            ["itemCount"] = request.Items.Count,
            ["wouldCreate"] = request.Items.Count,
            ["wouldReplace"] = ordered.Count,
            ["replaceIds"] = ordered.Take(ReplaceSample).ToList(),
            ["replaceIdsTruncated"] = ordered.Count > ReplaceSample,
            ["materials"] = materials.OrderBy(m => m.Name, StringComparer.Ordinal).Select(m => new Dictionary<string, object?>
            {
                ["name"] = m.Name,
                ["materialId"] = m.MaterialId,
                ["hasSurfacePattern"] = m.HasSurfacePattern,
            }).ToList(),
            ["materialsWithoutPattern"] = WithoutPattern(materials),
            ["summary"] = "Would " + char.ToLowerInvariant(summary[0]) + summary[1..],
        };
        // Optional keys appear only when set, so their absence means false or nothing to report.
        if (trialSkipped) reply["trialSkipped"] = true;
        if (wouldBind is not null) reply["wouldBind"] = wouldBind;
        return reply;
    }

    internal static Dictionary<string, object?> AppliedReply(
        Request request,
        IReadOnlyDictionary<string, long> shapes,
        IReadOnlyList<long> replacedIds,
        IReadOnlyList<MaterialFact> materials,
        string transactionName,
        IReadOnlyList<(string Name, Guid Guid)>? bindingsAdded = null)
    {
        var replaced = replacedIds.Order().ToList();
        // changed counts created plus replaced elements, so creating 3 and replacing 2 gives 5.
        var reply = new Dictionary<string, object?>
        {
            ["changed"] = shapes.Count + replaced.Count,
            ["destructive"] = replaced.Count > 0,
            ["created"] = shapes.Count,
            ["replaced"] = replaced.Count,
            ["replacedIds"] = replaced,
            ["shapes"] = shapes.ToDictionary(kv => kv.Key, kv => (object?)kv.Value),
            ["materialsWithoutPattern"] = WithoutPattern(materials),
        };
        reply["transactionName"] = transactionName;
        // Null when no bindings were added, leaving the key out of the reply.
        var bindings = Bindings(bindingsAdded);
        if (bindings is not null) reply["bindingsAdded"] = bindings;
        // hosts here is the scope host count from the request.
        reply["summary"] = DoneSummary(request.Kind, shapes.Count, replaced.Count, request.ScopeHosts.Count);
        return reply;
    }

    /// <summary>
    /// Each added binding is reported against the Generic Models category only.
    /// </summary>
    internal static List<Dictionary<string, object?>>? Bindings(
        IReadOnlyList<(string Name, Guid Guid)>? added) =>
        added is { Count: > 0 }
            ? added.Select(a => new Dictionary<string, object?>
            {
                ["name"] = a.Name,
                ["guid"] = a.Guid.ToString(),
                ["categories"] = new[] { "Generic Models" },
            }).ToList()
            : null;

    /// <summary>
    /// Transaction name carrying the created count.
    /// </summary>
    internal static string TransactionName(int count) => $"Dralelor: Create direct shapes ({count})";

    /// <summary>
    /// Record equality compares coordinates exactly; tolerant comparison goes through Same.
    /// </summary>
    internal readonly record struct Point(double X, double Y, double Z);

    internal sealed record Item(
        string BimElementId,
        string FillId,
        string? Label,
        string? OwnerRef,
        string MaterialName,
        IReadOnlyList<Point> Profile,
        Point Extrusion);

    internal sealed record Request(
        string Kind,
        string GenerationId,
        string PlanFingerprint,
        bool DryRun,
        IReadOnlyList<string> ScopeHosts,
        IReadOnlyList<Item> Items);

    /// <summary>
    /// Request is null whenever Failing is non-empty or OwnerRefMissing is true; Failing holds at
    /// most Listed entries while FailingCount is the full total.
    /// </summary>
    internal sealed record Parsed(
        Request? Request,
        IReadOnlyList<Dictionary<string, object?>> Failing,
        int FailingCount,
        bool OwnerRefMissing);

    internal sealed record MaterialFact(string Name, long MaterialId, bool HasSurfacePattern);
}
