using System;
using System.Collections.Generic;
using System.Linq;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Pure (Revit-API-free) decision tables and geometry math for the foundation
/// placement path.
/// </summary>
public static class FoundationRoleResolution
{
    // ---------------------------------------------------------------
    // Role routing.
    // ---------------------------------------------------------------

    /// <summary>Routing target for a foundation-placement element.</summary>
    public enum FoundationKind
    {
        /// <summary>Isolated pad/pile elements scan for Foundation-category families.</summary>
        IsolatedBlock = 0,

        /// <summary>Monolithic foundation slabs.</summary>
        FoundationSlab = 1,

        /// <summary>Continuous strip footings.</summary>
        StripFooting = 2
    }

    /// <summary>Result of resolving a footing's structural role.</summary>
    public readonly record struct FoundationDecision(
        FoundationKind Kind,
        string NormalizedRole,
        string? Error,
        bool CustomOutline = false);

    /// <summary>
    /// Map a normalized <c>structural_role</c> to the foundation placement
    /// path. Unknown roles fall back to IsolatedBlock and carry an error
    /// message.
    /// </summary>
    public static FoundationDecision Resolve(string role)
    {
        // Null or blank input becomes "" and takes the default branch. The error quotes the raw
        // role, not the normalized one.
        var normalized = (role ?? "").Trim().ToLowerInvariant();
        switch (normalized)
        {
            case "pad":
            case "pile_cap":
                return new FoundationDecision(FoundationKind.IsolatedBlock, normalized, null);
            case "core_base":
                return new FoundationDecision(FoundationKind.FoundationSlab, normalized, null);
            case "strip_footing":
            case "strip": // PMX-schema alias
                // The alias is rewritten so downstream code sees a single spelling. The other
                // cases pass the normalized input through.
                return new FoundationDecision(FoundationKind.StripFooting, "strip_footing", null);
            default:
                // Unknown role falls back to the isolated-block scan path.
                // The error string lets the caller log the surprise.
                return new FoundationDecision(
                    FoundationKind.IsolatedBlock,
                    normalized,
                    $"Unknown footing structural_role '{role}' (expected pad / strip_footing / pile_cap / core_base)");
        }
    }

    /// <summary>
    /// Role resolution with the custom-outline override: an isolated-block body
    /// with a type pick and footprint contours but no width/length extents is
    /// routed as a foundation slab.
    /// </summary>
    public static FoundationDecision Resolve(
        string role,
        bool hasFootprintContours,
        bool hasWidthFt,
        bool hasLengthFt,
        bool hasTypeId)
    {
        var baseDecision = Resolve(role);
        // Only an error-free resolution is rerouted, so unknown roles that fell back to
        // IsolatedBlock never become slabs. Width and length must both be absent: either one
        // present keeps the isolated-block path. The `with` copy keeps NormalizedRole and the null
        // Error.
        if (baseDecision.Error == null &&
            baseDecision.Kind == FoundationKind.IsolatedBlock &&
            hasTypeId &&
            hasFootprintContours &&
            !hasWidthFt && !hasLengthFt)
        {
            // Custom slab outline with a type pick but no width/length extents —
            // route as foundation slab so the extents come from the polygon.
            return baseDecision with
            {
                Kind = FoundationKind.FoundationSlab,
                CustomOutline = true
            };
        }
        return baseDecision;
    }

    /// <summary>True when the outer (first) ring has ≥3 points (closed-slab minimum).</summary>
    public static bool HasUsableFootprintRing(List<List<Point3D>> contours)
    {
        // Only the outer ring is checked; holes are not validated here.
        return contours != null && contours.Count > 0 && contours[0].Count >= 3;
    }

    /// <summary>
    /// XY bounding box of a polygon plus the mean Z of its vertices.
    /// </summary>
    public readonly record struct PlanBBox(
        double WidthFt,
        double LengthFt,
        double CenterX,
        double CenterY,
        double MeanZ);

    /// <summary>
    /// Example: (0,0),(4,0),(4,2),(0,2) gives width 4, length 2 and center (2,1). A single point
    /// gives zero extents. MeanZ is a plain vertex average, so a repeated closing vertex is
    /// weighted twice.
    /// </summary>
    public static PlanBBox BoundingBox(IReadOnlyList<Point3D> points)
    {
        if (points == null || points.Count == 0)
        {
            throw new ArgumentException("Cannot compute bounding box of an empty polygon");
        }
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;
        double zSum = 0;
        foreach (var p in points)
        {
            if (p.X < minX) minX = p.X;
            if (p.X > maxX) maxX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.Y > maxY) maxY = p.Y;
            zSum += p.Z;
        }
        return new PlanBBox(
            WidthFt: maxX - minX,
            LengthFt: maxY - minY,
            CenterX: (minX + maxX) / 2.0,
            CenterY: (minY + maxY) / 2.0,
            MeanZ: zSum / points.Count);
    }

    // ---------------------------------------------------------------
    // Family-name classification.
    // ---------------------------------------------------------------

    private static string NormalizeName(string name)
    {
        // Separators are stripped so "Pile-Cap", "pile_cap" and "Pile Cap" all become "pilecap".
        // Accents are kept, which is why the hint lists carry both accented and plain spellings.
        return (name ?? "").ToLowerInvariant()
            .Replace("-", "")
            .Replace("_", "")
            .Replace(" ", "");
    }

    /// <summary>
    /// Name hints marking a pile-cap or rectangular footing family.
    /// </summary>
    private static readonly string[] PileCapHints = new[] { "pilecap", "encepado", "cabezal" };
    private static readonly string[] RectangularHints = new[] { "rectangular", "square", "footing", "zapata" };
    private static readonly string[] CircularHints = new[] { "circular", "round", "bored", "caisson", "pilote" };

    public static bool NameSuggestsCircular(string familyName)
    {
        var normalized = NormalizeName(familyName);
        // "Rectangular Pile Cap" matches both keyword groups; the more specific
        // pile-cap vocabulary wins and forces a rectangular reading.
        if (PileCapHints.Any(normalized.Contains))
            return false;
        // Any remaining "pile" substring counts as circular, including steel pile names. Callers
        // that need concrete piles exclude steel separately.
        if (normalized.Contains("pile")) return true;
        return CircularHints.Any(normalized.Contains);
    }

    public static bool NameSuggestsRectangular(string familyName)
    {
        var normalized = NormalizeName(familyName);
        return PileCapHints.Concat(RectangularHints).Any(normalized.Contains);
    }

    /// <summary>
    /// Steel vocabulary: a family whose name advertises steel is never
    /// classified as a concrete pile.
    /// </summary>
    private static readonly string[] SteelHints = new[] { "steel", "acero" };

    /// <summary>Concrete pile vocabulary.</summary>
    private static readonly string[] ConcretePileHints = new[]
    {
        "concrete", "hormigon", "hormigón", "concreto", "bored",
        "perforado", "barrenado", "caisson", "drilled", "pilote",
    };

    public static bool NameSuggestsSteel(string familyName)
    {
        var normalized = NormalizeName(familyName);
        return SteelHints.Any(normalized.Contains);
    }

    /// <summary>
    /// True when the name carries concrete-pile vocabulary and no steel vocabulary.
    /// </summary>
    public static bool NameSuggestsConcretePile(string familyName)
    {
        // Steel wins over concrete, so "Steel Concrete Pile" returns false.
        if (NameSuggestsSteel(familyName))
            return false;
        var normalized = NormalizeName(familyName);
        // Any concrete word matches even without pile vocabulary, e.g. "Concrete Footing" returns
        // true.
        return ConcretePileHints.Any(normalized.Contains);
    }

    private static readonly string[] FoundationFolderHints = new[]
    {
        "foundation", "cimentacion", "cimentación", "cimiento", "fundacion", "fundación",
    };

    /// <summary>
    /// True when a folder name suggests its contents are foundation (or pile)
    /// families.
    /// </summary>
    public static bool NameSuggestsFoundationFolder(string folderName)
    {
        var normalized = NormalizeName(folderName);
        return FoundationFolderHints.Any(normalized.Contains);
    }

    public static bool IsConcretePileFamilyFileName(string fileName)
    {
        // Uses the circular vocabulary, not ConcretePileHints. A bare "Pile" file name qualifies,
        // while pile-cap names never do.
        return NameSuggestsCircular(fileName) && !NameSuggestsSteel(fileName);
    }

    /// <summary>Calc-geometry diameter parameter names (ambiguous <c>b</c> last).</summary>
    public static readonly string[] AmbiguousPileDiameterCandidates =
        { "D", "d", "Diámetro", "Diametro", "b" };

    /// <summary>
    /// May the ambiguous <c>b</c> param supply a round footing diameter? Only
    /// when the name suggests a circular family and not a rectangular one.
    /// </summary>
    public static bool AllowsAmbiguousPileDiameter(string familyName)
    {
        // Example: "Round Footing" hits both "round" and "footing" and is rejected. "Bored Pile"
        // is accepted.
        return NameSuggestsCircular(familyName) && !NameSuggestsRectangular(familyName);
    }

    public static readonly string[] WidthParamCandidates = { "Width", "b", "B" };
    public static readonly string[] LengthParamCandidates = { "Length", "l", "L" };
    public static readonly string[] ThicknessParamCandidates =
        { "Thickness", "Foundation Thickness", "h", "H", "d", "D", "T" };

    // ---------------------------------------------------------------
    // Footprint geometry.
    // ---------------------------------------------------------------

    /// <summary>
    /// Build the four-corner rectangle of a square/rectangular footing pad
    /// centered at the supplied XY, anchored at Z=<paramref name="z"/>.
    /// CCW in plan.
    /// </summary>
    public static List<Point3D> BuildCenteredRectangle(
        double centerX,
        double centerY,
        double z,
        double widthFt,
        double lengthFt)
    {
        // Defend against negative and zero extents so malformed input can't
        // produce degenerate geometry.
        if (widthFt <= 0 || lengthFt <= 0)
        {
            throw new ArgumentException(
                $"Rectangle extents must be positive (got {widthFt:F4} × {lengthFt:F4} ft)");
        }
        // Example: center (10,5), width 2, length 3 gives (9,3.5), (11,3.5), (11,6.5), (9,6.5).
        var halfW = widthFt / 2.0;
        var halfL = lengthFt / 2.0;
        return new List<Point3D>
        {
            new Point3D(centerX - halfW, centerY - halfL, z),
            new Point3D(centerX + halfW, centerY - halfL, z),
            new Point3D(centerX + halfW, centerY + halfL, z),
            new Point3D(centerX - halfW, centerY + halfL, z)
        };
    }

    /// <summary>
    /// Score a foundation-scan family for the requested structural role.
    ///   pile_cap: reward pile-cap keywords, penalize pad keywords
    ///   any other role: reward pad keywords, penalize pile-cap keywords
    /// </summary>
    public static int ScoreFoundationFamily(string familyName, string normalizedRole)
    {
        // Unlike the classifiers above, this matches the raw name case-insensitively without
        // stripping separators. "Pile Cap" therefore hits "pile" and "cap" rather than "pilecap".
        var name = familyName ?? "";
        bool hasPadHints =
            PadKeywords.Any(k => name.Contains(k, StringComparison.OrdinalIgnoreCase));
        bool hasPileCapHints =
            PileCapKeywords.Any(k => name.Contains(k, StringComparison.OrdinalIgnoreCase));

        int score = 0;
        // normalizedRole must be the lowercase form from Resolve; "Pile_Cap" would score as pad.
        // Example: "Pile Cap Footing" scores 2-1 = 1 for pile_cap and 2-2 = 0 for any other role.
        if (normalizedRole == "pile_cap")
        {
            if (hasPileCapHints) score += 2;
            if (hasPadHints) score -= 1;
        }
        else
        {
            // Any other role scores as pad.
            if (hasPadHints) score += 2;
            if (hasPileCapHints) score -= 2;
        }
        return score;
    }

    private static readonly string[] PadKeywords =
        { "footing", "isolated", "spread", "zapata", "aislada", "isolada" };
    private static readonly string[] PileCapKeywords =
        { "pile", "cap", "pilecap", "encepado", "cabezal" };

    /// <summary>
    /// Expand a strip footing's centerline (P1→P2) by ±widthFt/2 perpendicular
    /// to the centerline direction, producing a 4-corner rectangle suitable
    /// for a floor-based slab outline.
    ///
    /// <para>The perpendicular is the +90° CCW rotation of the centerline
    /// direction. Z is forced flat to <paramref name="p1"/>.Z.</para>
    /// </summary>
    public static List<Point3D> BuildStripRectangle(Point3D p1, Point3D p2, double widthFt)
    {
        // Negative or zero width would flip or collapse the strip rectangle.
        if (widthFt <= 0)
        {
            throw new ArgumentException(
                $"Strip footing width must be positive (got {widthFt:F4} ft)");
        }
        double dx = p2.X - p1.X;
        double dy = p2.Y - p1.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // The length ignores Z, so a centerline that differs only in height throws here. The 0.01
        // ft floor keeps the unit-vector division away from zero.
        if (len < 0.01)
        {
            throw new ArgumentException(
                $"Strip footing centerline too short: length={len:F4} ft");
        }
        double ux = dx / len;
        double uy = dy / len;
        // Perpendicular: +90° CCW rotation of the unit direction.
        double px = -uy;
        double py = ux;
        double halfW = widthFt / 2.0;
        // The Z of p2 is dropped, so a sloped centerline yields a flat rectangle at the p1 height.
        double zOut = p1.Z;

        return new List<Point3D>
        {
            new Point3D(p1.X + px * halfW, p1.Y + py * halfW, zOut),
            new Point3D(p2.X + px * halfW, p2.Y + py * halfW, zOut),
            new Point3D(p2.X - px * halfW, p2.Y - py * halfW, zOut),
            new Point3D(p1.X - px * halfW, p1.Y - py * halfW, zOut)
        };
    }

    /// <summary>
    /// Flatten a polygon by overriding each vertex's Z with
    /// <paramref name="z"/>. Returns a new list to avoid mutating caller data.
    /// </summary>
    public static List<Point3D> FlattenToZ(IReadOnlyList<Point3D> points, double z)
    {
        if (points == null || points.Count == 0)
        {
            throw new ArgumentException("Cannot flatten an empty polygon");
        }
        return points.Select(p => new Point3D(p.X, p.Y, z)).ToList();
    }

    /// <summary>
    /// Diagnostic-friendly summary of a footprint for error messages +
    /// observability. Returns a compact string like
    /// <c>"outer ring of 4 points + 1 hole(s)"</c> or
    /// <c>"no footprint rings"</c> for empty input.
    /// </summary>
    public static string DescribeFootprint(List<List<Point3D>>? contours)
    {
        if (contours == null || contours.Count == 0) return "no footprint rings";
        // The count is taken as stored, so a ring that repeats its first vertex reports one extra
        // point.
        var outerDesc = $"outer ring of {contours[0].Count} points";
        return contours.Count > 1
            ? $"{outerDesc} + {contours.Count - 1} hole(s)"
            : outerDesc;
    }

    // ---------------------------------------------------------------
    // Level + offset datum.
    // ---------------------------------------------------------------

    /// <summary>
    /// Vertical datum for a foundation slab. The first value is
    /// <c>level + zOffset − thickness</c>; the second subtracts
    /// <paramref name="measuredSoffitFt"/> from it. All inputs are in feet.
    /// </summary>
    public static (double SlabTopZFt, double SoffitZFt) FoundationSlabDatum(
        double levelElevationFt, double? zOffsetFt, double thicknessFt,
        double measuredSoffitFt)
    {
        // Example: level 10, offset -1, thickness 2 gives 7. A measured soffit of 0.5 then gives
        // 6.5. A null offset counts as 0.
        double slabTopZFt = levelElevationFt + (zOffsetFt ?? 0) - thicknessFt;
        return (slabTopZFt, slabTopZFt - measuredSoffitFt);
    }

    /// <summary>
    /// The slab thickness that makes floor span ≡ declared footing depth.
    /// Prefers the authored thickness; falls back to the authored depth,
    /// then the measured span.
    /// </summary>
    public static double ContractThicknessFt(
        double? thicknessFt, double? depthFt, double measuredSpanFt)
    {
        // Only null falls through, so an authored thickness of 0 wins over depth.
        return thicknessFt ?? depthFt ?? measuredSpanFt;
    }

    /// <summary>
    /// Polygon centroid via the shoelace formula, with Z = mean(vertices.Z).
    /// Used to compute the slab translation that puts the footprint centroid
    /// at a known target; on non-rectangular footprints the bbox center and
    /// the area centroid differ.
    /// </summary>
    public static Point3D PolygonCentroid(IReadOnlyList<Point3D> points)
    {
        if (points == null || points.Count == 0)
        {
            throw new ArgumentException("Cannot compute centroid of an empty polygon");
        }
        int n = points.Count;
        // Z is the plain vertex mean, not area-weighted.
        double zAvg = points.Average(p => p.Z);

        double area2 = 0; // signed area × 2 (shoelace)
        double cx = 0, cy = 0;
        for (int i = 0; i < n; i++)
        {
            var a = points[i];
            // The modulo wrap closes the ring. A repeated closing vertex adds a zero cross term,
            // so area and centroid are unaffected, but it is counted twice in zAvg and in the
            // vertex-average fallback.
            var b = points[(i + 1) % n];
            double cross = a.X * b.Y - b.X * a.Y;
            area2 += cross;
            cx += (a.X + b.X) * cross;
            cy += (a.Y + b.Y) * cross;
        }
        area2 /= 2.0;
        // Both windings work because the sign of area2 cancels against cx and cy. Example: square
        // (0,0),(2,0),(2,2),(0,2) gives area 4 and centroid (24/24, 24/24) = (1,1). Rings with
        // fewer than three points also have zero area and end up here.
        if (Math.Abs(area2) < 1e-12)
        {
            // Degenerate polygon (collinear vertices) — fall back to the vertex
            // average so the caller still gets a usable translation.
            double bx = points.Average(p => p.X);
            double by = points.Average(p => p.Y);
            return new Point3D(bx, by, zAvg);
        }
        return new Point3D(cx / (6 * area2), cy / (6 * area2), zAvg);
    }

    // ---------------------------------------------------------------
    // Two-level footing slab: depth verification.
    // ---------------------------------------------------------------

    /// Tolerance (ft) within which the re-measured min(XY span) is treated as
    /// having "reached" the contracted depth.
    public const double TwoLevelDepthVerifyTolFt = 0.51;

    /// <summary>
    /// True when the re-measured min(XY span) shows the FloorType-default slab
    /// actually contracted to the declared depth.
    ///
    /// <para><paramref name="spanBeforeFt"/> / <paramref name="spanAfterFt"/> are
    /// the min(XY span) of the floor measured before and after sizing. A null
    /// <paramref name="spanAfterFt"/> (measurement failed) returns true — better
    /// to not cry wolf on an unreadable geometry.</para>
    ///
    /// <para>Verified when EITHER the post-sizing span reached
    /// <paramref name="depthFt"/> within
    /// <see cref="TwoLevelDepthVerifyTolFt"/>, OR the span changed and moved
    /// closer to the declared depth than it was before.</para>
    /// </summary>
    public static bool TwoLevelDepthVerified(double? spanBeforeFt, double? spanAfterFt, double depthFt)
    {
        // A missing before reading is handled below; only a missing after reading short-circuits.
        if (spanAfterFt is null) return true; // unreadable geometry — do not false-flag
        double after = spanAfterFt.Value;
        // Example: depth 3, before 5, after 4 misses the tolerance (|4-3| = 1). The span changed
        // and 1 < 2, so this returns true. An after value of 3.4 passes right here.
        if (Math.Abs(after - depthFt) <= TwoLevelDepthVerifyTolFt) return true;
        if (spanBeforeFt is { } before)
        {
            // Did the sizing measurably change the span?
            bool changed = Math.Abs(after - before) > 1e-6;
            if (changed)
            {
                // Changed and moved closer to the declared depth counts as verified.
                return Math.Abs(after - depthFt) < Math.Abs(before - depthFt);
            }
        }
        // Reached when there is no before reading and the tolerance was missed, or when the span
        // moved less than 1e-6, or when it moved away from the depth.
        return false;
    }

    // ---------------------------------------------------------------
    // Two-level footing slab: same-named body disambiguation.
    // ---------------------------------------------------------------

    /// <summary>
    /// Split the candidate ids of a same-named delete+insert into the FRESH
    /// one (the newest) and the stale priors. Throws on an empty candidate set.
    /// </summary>
    public static (long newest, List<long> prior) PartitionNewestById(
        IReadOnlyList<long> elementIds)
    {
        if (elementIds == null || elementIds.Count == 0)
        {
            throw new ArgumentException("elementIds must be non-empty", nameof(elementIds));
        }
        // Assumes the most recently inserted element has the largest id. Every copy of that id is
        // excluded from prior, so duplicates never appear there.
        long newest = elementIds.Max();
        return (newest, elementIds.Where(id => id != newest).ToList());
    }

    // ---------------------------------------------------------------
    // Sub-body rebase.
    // ---------------------------------------------------------------

    /// <summary>
    /// Sync-id bodies to clear on a foundation element: the base slab (any
    /// present id equal to <paramref name="baseSyncId"/>) and the prefixed
    /// bodies (ids starting with <paramref name="zonePrefix"/>).
    /// </summary>
    /// <remarks>
    /// <paramref name="keepSyncIds"/> are never in the result.
    /// </remarks>
    public static List<string> BodiesToClear(
        IEnumerable<string> presentSyncIds,
        string baseSyncId,
        string zonePrefix,
        IEnumerable<string> keepSyncIds)
    {
        if (string.IsNullOrEmpty(baseSyncId))
        {
            throw new ArgumentException("baseSyncId must be non-empty", nameof(baseSyncId));
        }
        if (string.IsNullOrEmpty(zonePrefix))
        {
            throw new ArgumentException("zonePrefix must be non-empty", nameof(zonePrefix));
        }
        // Ordinal, case-sensitive matching. Keep takes precedence over both the base id and the
        // prefix. Output preserves input order and drops duplicates.
        var keep = new HashSet<string>(keepSyncIds, StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var clears = new List<string>();
        foreach (var sid in presentSyncIds)
        {
            if (keep.Contains(sid)) continue;
            // The base id is cleared even when it does not start with zonePrefix.
            if (sid != baseSyncId && !sid.StartsWith(zonePrefix, StringComparison.Ordinal)) continue;
            if (seen.Add(sid)) clears.Add(sid);
        }
        return clears;
    }

    // ---------------------------------------------------------------
    // Catalog-sizing type materialization — dedicated floor-type decision
    // tables.
    // ---------------------------------------------------------------

    /// <summary>Result of choosing a fresh slab's floor type on the KEEP path.</summary>
    public readonly record struct SlabTypeNameDecision(
        string Name,
        bool Dedicated,
        string? FallbackReason);

    /// <summary>
    /// Name of the dedicated floor type to mint for a fresh KEEP_EXISTING
    /// slab. Prefer the requested name when free; an occupied/blank requested
    /// name falls back to the derived name, which carries the base type's
    /// name, the thickness and, when known, the concrete material.
    /// </summary>
    public static SlabTypeNameDecision ChooseSizedSlabTypeName(
        string requestedTypeName,
        string baseTypeName,
        int thicknessMm,
        string? fcMaterialName,
        bool requestedNameTaken)
    {
        // Built on every path. Only a null material is omitted, so an empty name still yields ",
        // )". Example: "Slab", 250, "C30" gives "Slab (250mm, C30)".
        string derived = fcMaterialName != null
            ? $"{baseTypeName} ({thicknessMm}mm, {fcMaterialName})"
            : $"{baseTypeName} ({thicknessMm}mm)";
        string requested = requestedTypeName?.Trim();
        // Blank or whitespace-only requests fall back silently with no reason. Only a taken name
        // produces a FallbackReason.
        if (string.IsNullOrEmpty(requested))
        {
            return new SlabTypeNameDecision(derived, false, null);
        }
        if (requestedNameTaken)
        {
            return new SlabTypeNameDecision(
                derived,
                false,
                $"a floor type named '{requested}' already exists and is not this element's sized type, so the duplicate would collide");
        }
        // The only path that reports Dedicated = true.
        return new SlabTypeNameDecision(requested, true, null);
    }

    /// <summary>
    /// Type-mark eligibility of a sized slab. Returns
    /// <c>(NameDedicatedType, OwnsType)</c>: the instance names a dedicated
    /// type when it is dedicated and carries a non-blank label;
    /// <paramref name="ownsType"/> is passed through unchanged.
    /// </summary>
    public static (bool NameDedicatedType, bool OwnsType) SlabTypeMarkEligibility(
        bool dedicated,
        bool ownsType,
        string label)
    {
        // ownsType is not combined with the other flags, so a shared type can still report a
        // dedicated name.
        return (dedicated && !string.IsNullOrWhiteSpace(label), ownsType);
    }

    /// <summary>
    /// Diagnostic rendering of a sized slab's floor-type thickness.
    /// Renders the actual readings: <c>180mm (requested 100mm — sizing
    /// failed, see warning above)</c>, <c>180mm</c>,
    /// <c>180mm (FloorType default — none requested)</c>, or
    /// <c>UNREADABLE (requested …)</c>.
    /// </summary>
    public static string DescribeSlabThickness(int? requestedMm, int? actualMm)
    {
        if (!actualMm.HasValue)
        {
            return requestedMm.HasValue
                ? $"UNREADABLE (requested {requestedMm.Value}mm)"
                : "UNREADABLE";
        }
        int actual = actualMm.Value;
        if (!requestedMm.HasValue)
        {
            return $"{actual}mm (FloorType default — none requested)";
        }
        // Example: requested 100, actual 180 renders the sizing-failed text. Equal values render
        // only the number.
        return requestedMm.Value != actual
            ? $"{actual}mm (requested {requestedMm.Value}mm — sizing failed, see warning above)"
            : $"{actual}mm";
    }

    /// <summary>
    /// True when the sized slab type can be resized in place: it has a single
    /// layer and is not vertically compound. Multi-layer or vertically
    /// compound assemblies must fail loudly rather than be half-set.
    /// </summary>
    public static bool CanResizeSlabLayerInPlace(int layerCount, bool isVerticallyCompound)
    {
        // A layer count of 0 also fails.
        return layerCount == 1 && !isVerticallyCompound;
    }
}
