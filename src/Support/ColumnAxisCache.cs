using Autodesk.Revit.DB;
using static Dralelor.RevitPlugin.Revit.SectionRectangle;

namespace Dralelor.RevitPlugin.Support;

/// Builds a family's principal axis as measured once via an instance, so every later instance of
/// that family type uses it instead of re-measuring its depth and width.
///
/// A column's depth and width come from its section property; its placement angle from the
/// instance; the principal axis is oriented from those. The section's magnitude is a property of
/// the family type — identical on every instance, tilted or rotated alike — but its orientation
/// carries the instance angle; recording it without that angle would bake one instance's
/// rotation into every later one. Once a principal axis is recorded, an instance measures
/// nothing — its depth and width come from the axis. The recording stores the section's principal axis relative
/// to the instance's rotation, i.e. predicted = stored + instanceDeg; unrotated instances and
/// legacy entries with instanceDeg=0 are unchanged. The dict still holds the measured rectangle, but with
/// its orientation re-oriented to the bare placement.
internal sealed class ColumnAxisCache
{
    /// <summary>
    /// One process-wide instance serves every open document, which is why all state below is keyed
    /// per document.
    /// </summary>
    internal static ColumnAxisCache Shared { get; } = new();

    /// Per-document state. symbolId values are NOT unique across documents (observed
    /// on a teams Revit 2025 box: a graph column family at this same id in a different project),
    /// so the cache is keyed per document-creation-GUID + normalised path.
    private sealed class PerDocument
    {
        /// Principal axis as a project-INVARIANT relative orientation (measured −
        /// instance rotation), mod 180. The section magnitude belongs to the family type; the axis is
        /// only valid relative to the instance it was measured on, hence the storage convention above.
        public readonly Dictionary<long, Section> Sections = new();
        /// (symbolId, session pack stamp) → decided type-driven. Markers are
        /// per-session strings; another Revit session on the same box overwriting them must re-decide.
        /// stamp null = the family's markers are unreadable (a foreign revision read in another session),
        /// which is distinct from every real stamp.
        public readonly Dictionary<(long symbolId, int? packStamp), bool> TypeDriven = new();
        /// User-driven families never cache (the edit-adopted axis is handled elsewhere).
        public readonly HashSet<long> Dropped = new();
    }

    /// The cache is static for the process, so it must never hold one document's symbolIds
    /// against another. Keys are normalised so the same file can't look new under casing or
    /// trailing-separator variance alone.
    private readonly Dictionary<string, PerDocument> _documents =
        new(StringComparer.Ordinal);

    /// A stable per-document identity — GUID plus normalised identifying info,
    /// so two documents owning the same symbolId never share an entry. Null-safe GUID; the
    /// location is normalised, not canonicalised.
    internal static string DocumentKeyOf(string? creationGuid, string pathKey) =>
        $"{creationGuid}|{pathKey}";

    /// The cached rectangle for this family type, positioned for `instanceDeg` (non-null) — or null. For "Sec z" columns this is a
    /// first-instance heuristic that can be wrong for a later placement at another angle; the FALLBACK
    /// verifier re-measures any prediction that gets the section wrong and recovers the
    /// instance, so a wrong guess here costs a fallback, not a bad apply.
    internal Section? Predict(string document, long symbolId, double instanceDeg)
    {
        // A document with no entry, or a type never recorded or since dropped, predicts nothing.
        // TryGetValue never creates an entry here, so queries do not grow the map.
        if (!_documents.TryGetValue(document, out var doc)
            || !doc.Sections.TryGetValue(symbolId, out var stored)) return null;
        var predicted = stored;
        // Record stores only sections that have an axis, so the stored axis is always set. For
        // example, a stored 30 placed at 170 gives 200, which folds to 20.
        predicted.PrincipalAxisDeg = Mod180(stored.PrincipalAxisDeg!.Value + instanceDeg);
        return predicted;
    }

    internal void Record(string document, long symbolId, Section measured, double instanceDeg)
    {
        // Sections without a measured axis are never stored, which is what lets Predict read the
        // axis without a null check.
        if (measured.PrincipalAxisDeg is not { } raw) return; // nothing worth caching
        var doc = Of(document);
        // Nothing in this class removes from Dropped, so once a type is dropped, later
        // measurements are ignored for as long as the document entry lives.
        if (doc.Dropped.Contains(symbolId)) return;
        var stored = measured; // same struct, orientation s re-stamped project-invariant
        // A measured 50 on an instance at 20 stores 30, and Predict adds the instance angle back.
        stored.PrincipalAxisDeg = Mod180(raw - instanceDeg);
        doc.Sections[symbolId] = stored;
    }

    internal void Drop(string document, long symbolId)
    {
        var doc = Of(document);
        // Removing the entry stops further predictions, and the Dropped mark keeps a later Record
        // from bringing it back.
        doc.Sections.Remove(symbolId);
        doc.Dropped.Add(symbolId);
    }

    /// Whether this family type's section is section-driven — decided ONCE per family type and
    /// pack stamp; `decide` runs only on the first query for that pair. A section-driven type puts
    /// its marked value on the symbol and measures the rectangle once; a user-driven type caches
    /// nothing and measures every instance.
    internal bool TypeDriven(string document, long symbolId, int? packStamp, Func<bool> decide)
    {
        var doc = Of(document);
        // A new pack stamp is a new key and re-decides, and a null stamp is its own key. A false
        // answer is cached too. If decide throws, nothing is stored, so the next query asks again.
        if (!doc.TypeDriven.TryGetValue((symbolId, packStamp), out var decided))
            doc.TypeDriven[(symbolId, packStamp)] = decided = decide();
        return decided;
    }

    /// The principal axis an instance is really at, given the axis predicted for it and the
    /// section measured after applying. Instances of one family type rotated in their own
    /// `Rotate()` calls carry arbitrarily different angles, so the verifier
    /// must read each placement's own answer — comparing it to the predicted axis is what
    /// exposes a stale one, which no earlier placement can reveal.
    internal static double AxisBefore(double afterDeg, double appliedDeg) => Mod180(afterDeg - appliedDeg);

    /// <summary>
    /// In degrees, compared against the wrapped mod-180 distance.
    /// </summary>
    internal const double HitToleranceDeg = 0.01;

    /// A prediction is usable when the section, re-measured at the actual placement, matches what
    /// was predicted — respecting the width/depth assignment wherever the rectangle's shape pins it
    /// (a square one can't tell). Mod-180 principal axes are the same orientation, so `a` vs `a+90` is
    /// a HIT when the aspect is ambiguous but a MISS when depth≠width. The caller then uses the
    /// measurement the verify step already did — no extra roundtrip.
    internal static bool IsHit(double predictedDeg, double? originalDeg,
                               bool? predictedAligned, bool? originalAligned)
    {
        // With no re-measured axis, or differing alignment flags, the prediction misses. Two null
        // flags count as equal and fall through to the angle check.
        if (originalDeg is not { } a || predictedAligned != originalAligned) return false;
        var d = Mod180(a - predictedDeg);
        // Taking the shorter way round handles wrap, so 179.995 predicted against 0.002 measured
        // is 0.007 apart, which is a hit.
        return Math.Min(d, 180 - d) <= HitToleranceDeg;
    }

    /// The first writable, non-text, non-built-in instance parameter that is not bound by the
    /// project — the one that could drive the section — or null when there is none.
    internal static string? SectionDriver(IEnumerable<InstanceParameter> parameters, IReadOnlySet<long> projectBound) =>
        SectionDriver(parameters, projectBound, "", null, out _);

    /// As above, but shared parameters proven not to drive the section for this family and pack
    /// version are skipped and collected in `allowlisted`.
    internal static string? SectionDriver(IEnumerable<InstanceParameter> parameters, IReadOnlySet<long> projectBound,
                                          string family, int? packVersion, out List<string> allowlisted,
                                          IReadOnlyList<ProvenSection>? proven = null)
    {
        // Allowlisted is always non-null, even when the first parameter is returned.
        allowlisted = new List<string>();
        foreach (var parameter in parameters)
        {
            if (parameter.ReadOnly || parameter.Text || parameter.BuiltIn || projectBound.Contains(parameter.Id))
                continue;
            // Only a shared parameter with a known pack version can be exempted, and only when
            // family, version and GUID all match. The short overload passes no version, so it
            // never exempts.
            if (parameter.Shared is { } guid && packVersion is { } version
                && (proven ?? ProvenNotSectionDrivers).Contains(new ProvenSection(family, version, guid)))
            {
                allowlisted.Add(parameter.Name);
                continue;
            }
            // The first candidate in enumeration order wins. Allowlisted then holds only the
            // exemptions met before it.
            return parameter.Name;
        }
        return null;
    }

    /// <summary>
    /// Creates the entry on first use, for writers and for TypeDriven.
    /// </summary>
    private PerDocument Of(string document)
    {
        if (!_documents.TryGetValue(document, out var doc))
            _documents[document] = doc = new PerDocument();
        return doc;
    }

    internal static readonly IReadOnlyList<ProvenSection> ProvenNotSectionDrivers =
        [ new ProvenSection("DRALELOR_Timber-Stud", 5, new Guid("d11eab2c-9c68-4387-8013-d1ece50017af")) ];

    /// One instance parameter as seen by the section-driver check.
    internal readonly record struct InstanceParameter(string Name, bool ReadOnly, bool Text, bool BuiltIn, long Id,
                                                      Guid? Shared = null);

    /// An automatic parameter on a DIFFERENT (older) pack revision that the pack before this one
    /// proved is NOT a section value. 3.5.5 shipped one parameter under 3.5.4's publisher-dev,
    /// stamping it on its studs, then removed it — but studs already in the user's project kept
    /// their copy. Exempting the parameter from EVERY version would make a genuine section-driven
    /// family look user-driven forever; exempting it for one
    /// revision of one family proves what it exists to prove. A value change — the 3.5.5 alu
    /// boundary box was active from baked :A8 — disqualifies regardless: these are meta inputs
    /// only (dimensions/sectiondepth/sectionwidth never enter this list).
    internal readonly record struct ProvenSection(string Family, int PackVersion, Guid Parameter);
}
