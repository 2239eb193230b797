using Dralelor.RevitPlugin.LocalPipe;

using Point = Dralelor.RevitPlugin.LocalPipe.DirectShapePlan.Point;

namespace Dralelor.RevitPlugin.Revit;

// Revit-free logic behind the layer-outline placement: validating the request
// and its geometry, and building the extrusion frame. Nothing here touches the
// Revit API.
internal static class WallLayerOutlinePlan
{
    // Hole defects, reported beside the shared geometry reasons.
    internal const string HoleOutsideOutline = "hole_outside_outline";
    internal const string HoleCrossesOutline = "hole_crosses_outline";
    internal const string HoleCrossesHole = "hole_crosses_hole";

    // Characters a wall type name may not carry: Revit's own \:{}[]|;<>?`~
    internal const string ProhibitedNameChars = "\\:{}[]|;<>?`~";

    // The face normal, at unit length: Newell's sum over the loop, with the
    // largest cross product as the fallback when that sum vanishes.
    // `<returns>`: the unit normal, or `null` when the loop is degenerate.
    internal static Point? Normal(IReadOnlyList<Point> loop)
    {
        var pts = DirectShapePlan.Distinct(loop);
        // Fewer than three distinct corners carry no area.
        if (pts.Count < 3) return null;
        var direction = DirectShapePlan.Newell(pts);
        var length = DirectShapePlan.Length(direction);
        if (length < 1e-12)
        {
            direction = DirectShapePlan.LargestCross(pts);
            length = DirectShapePlan.Length(direction);
            // The Newell sum and every cross product vanish only when the distinct corners are
            // collinear.
            if (length < 1e-12) return null;
        }
        return new Point(direction.X / length, direction.Y / length, direction.Z / length);
    }

    // Every containment rule: the outline planar, with real area and depth;
    // each hole planar, not crossing itself or the outline, inside the outline,
    // and apart from every other hole. A non-null return is the violated rule's
    // name, and [Build] may not be asked for.
    //
    // `<param name="outline">`: the enclosure's corners.
    // `<param name="holes">`: every enclosed loop.
    // `<param name="depthFt">`: the piece's layer depth, feet.
    // `<returns>`: the violated rule's name, or null.
    internal static string? GeometryReason(IReadOnlyList<Point> outline, IReadOnlyList<IReadOnlyList<Point>>? holes, double depthFt)
    {
        var pts = DirectShapePlan.Distinct(outline);
        if (pts.Count < 3) return "too_few_points";
        // Negated so that NaN also fails: NaN >= 1e-6 is false, so a NaN depth reads as
        // zero_extrusion, just like a negative or tiny depth.
        if (!(depthFt >= 1e-6)) return "zero_extrusion";
        var normal = Normal(pts);
        // Three distinct corners with no normal are collinear, which falls under the same
        // too_few_points reason.
        if (normal is not Point n) return "too_few_points";
        var extrusion = new Point(n.X * depthFt, n.Y * depthFt, n.Z * depthFt);
        var outlineReason = DirectShapePlan.GeometryReason(outline, extrusion);
        if (outlineReason is not null) return outlineReason;
        // Without holes, the outline checks alone decide the geometry.
        if (holes is null || holes.Count == 0) return null;

        var (u, v) = Basis(n);
        var origin = DirectShapePlan.Centroid(pts);
        var enclosure = Flatten(pts, u, v);
        var settled = new List<List<(double, double)>>();
        foreach (var hole in holes)
        {
            var hpts = DirectShapePlan.Distinct(hole);
            if (hpts.Count < 3 || Normal(hpts) is not Point) return "too_few_points";
            // Each hole corner must lie within 1e-6 ft of the outline's plane, taken through the
            // outline's centroid.
            if (hpts.Any(p => Math.Abs(DirectShapePlan.Dot(n, Sub(p, origin))) > 1e-6))
                return "not_planar";
            var h = Flatten(hpts, u, v);
            // A hole that crosses itself is reported before its relation to the outline.
            if (SelfTouches(h)) return "self_intersecting";
            if (EdgesTouch(h, enclosure)) return HoleCrossesOutline;
            // Once no hole edge meets the outline, the hole's corners are either all inside or all
            // outside, so testing its first corner settles the whole hole.
            if (!Inside(h[0], enclosure)) return HoleOutsideOutline;
            // Each hole is checked only against the ones already accepted, so every pair is
            // compared once. Testing each first corner against the other loop catches nesting in
            // either direction.
            foreach (var s in settled)
                if (EdgesTouch(h, s) || Inside(h[0], s) || Inside(s[0], h))
                    return HoleCrossesHole;
            settled.Add(h);
        }
        return null;
    }

    // The extrusion frame: the outline shifted to the back face and oriented
    // along the depth, the holes wound against it.
    // `<returns>`: the outline, the holes and the extrusion vector.
    internal static Frame Build(IReadOnlyList<Point> outline, IReadOnlyList<IReadOnlyList<Point>>? holes, double depthFt)
    {
        // No plane, no piece: this is a failure, never a silent substitution.
        if (Normal(outline) is not Point n)
            throw new ArgumentException("the outline has no plane", nameof(outline));
        // The outline lies on the layer's mid-plane, so the profile moves back half the depth and
        // the full-depth extrusion ends half a depth in front. With depth 0.5 and n = (0,0,1),
        // back is (0,0,-0.25) and the piece spans -0.25 to +0.25.
        var back = new Point(-n.X * depthFt / 2, -n.Y * depthFt / 2, -n.Z * depthFt / 2);
        var extrusion = new Point(n.X * depthFt, n.Y * depthFt, n.Z * depthFt);
        // Each hole is oriented the same way as the outline, then walked
        // backwards so it winds against it.
        var curve = Shifted(outline, back);
        // Null holes become an empty list, so Frame.Holes is never null.
        var loops = (holes ?? Array.Empty<IReadOnlyList<Point>>())
            .Select(h => (IReadOnlyList<Point>)DirectShapePlan.Oriented(Shifted(h, back), extrusion).Reverse().ToList())
            .ToList();
        // Build throws only when there is no normal. It assumes GeometryReason has already
        // returned null for the same input.
        return new Frame(DirectShapePlan.Oriented(curve, extrusion), loops, extrusion);
    }

    // What is wrong with a placement request.
    // `<param name="outline">`: the enclosure's corners.
    // `<param name="materialName">`: the material, by its name in the model.
    // `<param name="depthFt">`: the piece's depth, feet.
    // `<param name="bimElementId">`: the piece's Sync ID.
    // `<param name="materialFromFamilyType">`: the layer type to take the material from.
    // `<returns>`: what is wrong with the request, or null when nothing is.
    internal static string? RequestProblem(IReadOnlyList<Point>? outline, string? materialName, double? depthFt, string? bimElementId, string? materialFromFamilyType = null)
    {
        // Requirements are checked in this order and only the first one missing is reported.
        if (string.IsNullOrWhiteSpace(bimElementId)) return "requires 'bimElementId' (the piece's Sync ID)";
        if (outline is null || outline.Count == 0) return "requires 'outline' (world feet, the layer's mid-plane)";
        var materialProblem = MaterialProblem(materialName, materialFromFamilyType);
        if (materialProblem is not null) return materialProblem;
        if (depthFt is null) return "requires 'depthFt'";
        return null;
    }

    // Exactly one of the two sources of the piece's material, neither blank.
    internal static string? MaterialProblem(string? materialName, string? materialFromFamilyType)
    {
        // Blank values are rejected before the exactly-one rule, so a blank name beside a layer
        // type reports "blank", not "both".
        if (materialName is not null && string.IsNullOrWhiteSpace(materialName))
        {
            return "'materialName' must not be blank";
        }
        if (materialFromFamilyType is not null && string.IsNullOrWhiteSpace(materialFromFamilyType))
        {
            return "'materialFromFamilyType' must not be blank";
        }
        var name = materialName is not null;
        var type = materialFromFamilyType is not null;
        if (name && type)
        {
            return "takes exactly one of 'materialName' | 'materialFromFamilyType', not both";
        }
        if (!name && !type)
        {
            return "requires exactly one of 'materialName' | 'materialFromFamilyType'";
        }
        return null;
    }

    // The material NAME the request resolves to.
    // `<param name="materialName">`: The material's own name.
    // `<param name="materialFromFamilyType">`: The bundled layer type whose default material is meant.
    // `<param name="declined">`: True when the layer type is not bundled.
    // `<returns>`: The name, or null when the type was declined.
    internal static string? MaterialNameFor(string? materialName, string? materialFromFamilyType, out bool declined)
    {
        declined = false;
        if (materialName is not null)
        {
            return materialName;
        }
        // MaterialProblem has already left exactly one source non-null, so declined means the
        // layer type is not a key of the bundled map.
        if (materialFromFamilyType is not null && BundledFamilies.LayerTypeDefaultMaterials.TryGetValue(materialFromFamilyType, out var defaultMaterial))
        {
            return defaultMaterial;
        }
        declined = true;
        return null;
    }

    // Looks the material up by name; when it is missing and the name came from
    // a bundled layer type, ensures the family is in the model and looks again.
    // `<param name="name">`: The material's name.
    // `<param name="nameFromPackType">`: True when the name answers a bundled layer type.
    // `<param name="lookup">`: Finds the material instance the name names.
    // `<param name="ensureFamily">`: True when the family the type hosts ended up in the model.
    // `<returns>`: False when the material could not be found.
    internal static bool TryFindMaterial<T>(string name, bool nameFromPackType, Func<string, T?> lookup, Func<bool> ensureFamily, out T found)
        where T : class
    {
        found = lookup(name);
        // A miss on a name the caller gave is final. Only a name taken from a bundled layer type
        // triggers ensureFamily and a second lookup.
        if (found is not null || !nameFromPackType)
        {
            return found is not null;
        }
        if (!ensureFamily())
        {
            return false;
        }
        found = lookup(name);
        return found is not null;
    }

    // The family half of a `Family:Type` name, trimmed. Null when nothing
    // precedes the colon or there is none.
    internal static string? FamilyHalf(string familyType)
    {
        var split = familyType.IndexOf(':');
        // -1 (no colon) and 0 (leading colon) both give null. "Brick:Standard" gives "Brick",
        // while " :X" gives an empty string, because the trim happens after the check.
        return split <= 0 ? null : familyType[..split].Trim();
    }

    // The refusal for a layer type the bundled pack does not carry, listing
    // the ones it does.
    internal static string NotAPackLayerTypeMessage(string familyType) =>
        $"'{familyType}' is not a layer type the bundled pack carries " +
        $"({string.Join(", ", BundledFamilies.LayerTypeDefaultMaterials.Keys.Select(k => $"'{k}'"))}). " +
        "Nothing is substituted: pass 'materialName' to state the material instead.";

    // Prose naming a geometry reason, for a refusal.
    //
    // `<param name="reason">`: A reason [GeometryReason] returns.
    // `<returns>`: A phrase for the defect.
    internal static string ReasonProse(string reason) => reason switch
    {
        "too_few_points" => "the outline has fewer than three distinct, non-collinear points",
        "zero_extrusion" => "the layer depth is zero or too small to extrude",
        "not_planar" => "a loop is not planar",
        "self_intersecting" => "a loop crosses itself",
        HoleOutsideOutline => "a hole lies outside the outline",
        HoleCrossesOutline => "a hole edge meets the outline",
        HoleCrossesHole => "two holes meet, or one lies inside the other",
        _ => reason,
    };

    // `<param name="reason">`: The violated rule's name.
    // `<param name="bimElementId">`: The Sync ID the rule's subject carries.
    // `<returns>`: The prose a refusal carries.
    internal static string InvalidGeometryMessage(string reason, string bimElementId) =>
        $"invalid geometry: {ReasonProse(reason)} ('{bimElementId}'). Nothing was placed.";

    // FLAT — `{"reason": "code"}`, a map rather than a bare string.
    //
    // `<param name="reason">`: The violated rule's name.
    // `<returns>`: The dictionary the JSON is built from.
    internal static Dictionary<string, object?> InvalidGeometryDetail(string reason) =>
        new() { ["reason"] = reason };

    // `<param name="materialName">`: The material's name.
    // `<returns>`: The prose a refusal carries.
    internal static string MaterialNotFoundMessage(string materialName) =>
        $"material not found: '{materialName}'";

    // FLAT — `{"materialName": "name"}`.
    //
    // `<param name="materialName">`: The material's name.
    // `<returns>`: The dictionary the JSON is built from.
    internal static Dictionary<string, object?> MaterialNotFoundDetail(string materialName) =>
        new() { ["materialName"] = materialName };

    // A shape name carries none of Revit's prohibited symbols: each of them,
    // and each control character, becomes a space, and runs of spaces collapse
    // to one with none left at either end.
    //
    // `<param name="label">`: The caller's name.
    // `<returns>`: The name Revit accepts.
    internal static string SanitizeShapeName(string label) =>
        string.Join(' ', new string([.. label.Select(c => ProhibitedNameChars.Contains(c) || char.IsControl(c) ? ' ' : c)])
                .Split(' ', StringSplitOptions.RemoveEmptyEntries));

    // An orthonormal basis of the plane with the given unit normal, for 2D work.
    private static (Point U, Point V) Basis(Point unit)
    {
        // The helper axis is kept away from the normal. When |X| < 0.9 the cross product with the
        // X axis has length at least sqrt(1 - 0.81) ≈ 0.44. Otherwise |Y| ≤ sqrt(0.19) and the
        // cross product with the Y axis has length at least 0.9, so u never has length near zero.
        var axis = Math.Abs(unit.X) < 0.9 ? new Point(1, 0, 0) : new Point(0, 1, 0);
        var u = DirectShapePlan.Cross(unit, axis);
        var length = DirectShapePlan.Length(u);
        u = new Point(u.X / length, u.Y / length, u.Z / length);
        // n and u are unit length and perpendicular, so their cross product is already unit length
        // and needs no normalising.
        return (u, DirectShapePlan.Cross(unit, u));
    }

    /// <summary>
    /// Projects onto the plane's basis and drops the normal component. Only relative positions
    /// matter to the tests that follow.
    /// </summary>
    private static List<(double X, double Y)> Flatten(IReadOnlyList<Point> pts, Point u, Point v) =>
        pts.Select(p => (DirectShapePlan.Dot(p, u), DirectShapePlan.Dot(p, v))).ToList();

    private static Point Sub(Point a, Point b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    // The loop's distinct corners, moved by the offset.
    private static List<Point> Shifted(IReadOnlyList<Point> loop, Point offset) =>
        DirectShapePlan.Distinct(loop).Select(p => new Point(p.X + offset.X, p.Y + offset.Y, p.Z + offset.Z)).ToList();

    // Whether a loop's own edges touch, one pair at a time, skipping the pairs
    // of neighbouring edges that share a corner.
    private static bool SelfTouches(List<(double X, double Y)> loop)
    {
        var count = loop.Count;
        // A triangle's three edges are all neighbours: nothing to compare.
        if (count < 4) return false;
        for (var i = 0; i < count; i++)
            for (var j = i + 1; j < count; j++)
            {
                // Neighbouring edges meet at their shared corner by design.
                if (j == i + 1) continue;
                // The last edge wraps round to corner 0, so it neighbours edge 0.
                if (i == 0 && j == count - 1) continue;
                if (DirectShapePlan.SegmentsTouch(loop[i], loop[(i + 1) % count], loop[j], loop[(j + 1) % count])) return true;
            }
        return false;
    }

    private static bool EdgesTouch(List<(double X, double Y)> a, List<(double X, double Y)> b)
    {
        for (var i = 0; i < a.Count; i++)
            for (var j = 0; j < b.Count; j++)
            {
                // Indices wrap so both loops are closed, and every pair of edges is tested, about
                // a.Count × b.Count tests.
                if (DirectShapePlan.SegmentsTouch(a[i], a[(i + 1) % a.Count], b[j], b[(j + 1) % b.Count]))
                {
                    return true;
                }
            }
        return false;
    }

    private static bool Inside((double X, double Y) p, List<(double X, double Y)> loop)
    {
        var inside = false;
        // j trails i, starting at the last corner, so the closing edge back to corner 0 is
        // included.
        for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
        {
            var (xi, yi) = loop[i];
            var (xj, yj) = loop[j];
            // Even-odd ray cast. The division only runs when yi and yj fall on opposite sides of
            // p.Y, so they differ and yj - yi is never zero.
            if (yi > p.Y != yj > p.Y && p.X < (xj - xi) * (p.Y - yi) / (yj - yi) + xi) inside = !inside;
        }
        return inside;
    }

    internal sealed record Frame(IReadOnlyList<Point> Outline, IReadOnlyList<IReadOnlyList<Point>> Holes, Point Extrusion);
}
