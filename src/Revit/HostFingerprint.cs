using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Diagnostics = System.Diagnostics;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Invariant wall host fingerprint.
///
/// A deterministic SHA-256 content digest over quantized canonical inputs of a
/// straight wall: endpoints, base/top constraints, unconnected height, type,
/// flip state, compound structure, location line, inserts and joins. It proves
/// "these inputs are self-consistent", NOT that Revit originated the change.
/// The hash algorithm is pinned by the "hf2" version prefix.
/// </summary>
internal static class HostFingerprint {
  /// <summary>Version prefix = the hash algorithm/canonical-set selector, so a
  /// migration is detectable from the stamp alone.</summary>
  internal const string Version = "hf2";

  /// <summary>Quantization cell: 1/32" in feet. Stops float-repr noise from
  /// flipping the canonical digest. AwayFromZero, never banker's.</summary>
  internal const double QuantumFeet = 1.0 / 32.0 / 12.0;

  /// <summary>Freshness labels.</summary>
  internal const string Fresh = "fresh";
  internal const string Stale = "stale";
  internal const string Unknown = "unknown";

  // ====== pure canonical contract (no Revit API below this line) ================

  /// <summary>
  /// Canonical host inputs for an ordinary straight wall, in canonical order.
  /// Coordinates, offsets and heights are in Revit-internal FEET; level and
  /// type ids are -1 when absent.
  /// </summary>
  internal readonly record struct Inputs(
      // curve endpoints (Curve.GetEndPoint(0) / GetEndPoint(1))
      double X0, double Y0, double Z0,
      double X1, double Y1, double Z1,
      // base constraint level (WALL_BASE_CONSTRAINT) and WALL_BASE_OFFSET
      long BaseLevelId, double BaseOffsetFt,
      // top constraint level (WALL_HEIGHT_TYPE), WALL_TOP_OFFSET and
      // WALL_USER_HEIGHT_PARAM
      long TopLevelId, double TopOffsetFt, double UnconnectedHeightFt,
      long TypeId,
      bool Flipped = false,
      // StructureDigest of the wall type's compound structure
      string? Structure = "",
      // WALL_KEY_REF_PARAM
      int LocationLine = -1,
      // element UniqueIds of the hosted inserts and of the joins at each end
      IReadOnlyList<string>? Inserts = null,
      IReadOnlyList<string>? JoinsStart = null,
      IReadOnlyList<string>? JoinsEnd = null);

  /// <summary>One compound structure layer.</summary>
  internal readonly record struct StructureLayer(
      double WidthFt, int Function, long MaterialId, bool Structural);

  /// <summary>
  /// Structure token: one record per layer in the structure's own order
  /// (quantized width, function, material id, structural flag), followed by
  /// the core boundary indices and the shell layer counts, each interior then exterior.
  /// "none" when the wall type has no compound structure.
  /// </summary>
  internal static string StructureDigest(IReadOnlyList<StructureLayer>? layers,
      int coreInterior, int coreExterior, int shellInterior, int shellExterior) {
    // A null layer list gives "none". An empty list gives a token that starts with "|core", so the
    // two never collide.
    if (layers == null)
      return "none";

    // Widths are quantized like every other length. For example, a 0.5 ft layer becomes w192.
    var records = layers.Select(l => string.Create(CultureInfo.InvariantCulture,
        $"w{Quantize(l.WidthFt)}.f{l.Function}.m{l.MaterialId}.s{(l.Structural ? 1 : 0)}"));
    return string.Create(CultureInfo.InvariantCulture,
        $"{string.Join(";", records)}|core{coreInterior},{coreExterior}|shell{shellInterior},{shellExterior}");
  }

  /// <summary>
  /// Core fingerprint. Deterministic — identical inputs, same bytes, same
  /// digest. Lengths are quantized to the grid BEFORE hashing; insert and
  /// join id lists are sorted ordinally so their enumeration order does not
  /// matter.
  /// </summary>
  internal static string Compute(Inputs i) {
    // One quantum is 1/384 ft. For example, 10 ft gives 3840, and 1.5 quanta rounds to 2 while
    // -1.5 quanta rounds to -2.
    static string Q(double v) => Quantize(v).ToString(CultureInfo.InvariantCulture);
    var b = new StringBuilder();
    // Every field ends with '|', so a value can never run into the next field.
    foreach (var v in new[] { i.X0, i.Y0, i.Z0, i.X1, i.Y1, i.Z1 })
      b.Append(Q(v)).Append('|');
    b.Append(i.BaseLevelId.ToString(CultureInfo.InvariantCulture)).Append('|').Append(Q(i.BaseOffsetFt)).Append('|')
     .Append(i.TopLevelId.ToString(CultureInfo.InvariantCulture)).Append('|').Append(Q(i.TopOffsetFt)).Append('|')
     .Append(Q(i.UnconnectedHeightFt)).Append('|')
     .Append(i.TypeId.ToString(CultureInfo.InvariantCulture)).Append('|')
     .Append(i.Flipped ? '1' : '0').Append('|').Append(i.Structure).Append('|')
     .Append(i.LocationLine.ToString(CultureInfo.InvariantCulture)).Append('|')
     .Append(ListKey(i.Inserts)).Append('|').Append(ListKey(i.JoinsStart)).Append('|').Append(ListKey(i.JoinsEnd));
    // Only the first 12 of the 32 digest bytes are kept, so a stamp is always "hf2:" plus 24
    // lowercase hex characters, 28 characters in all. Changing the field order, separators or
    // truncation changes every digest and needs a new Version.
    byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(b.ToString()));
    return Version + ":" + Convert.ToHexString(digest, 0, 12).ToLowerInvariant();
  }

  /// <summary>Round-to-nearest quantum count, midpoints away from zero.</summary>
  private static long Quantize(double v) =>
    (long)Math.Round(v / QuantumFeet, MidpointRounding.AwayFromZero);

  /// <summary>Ordinally sorted, comma-joined id list; "" when absent.</summary>
  private static string ListKey(IReadOnlyList<string>? ids) =>
    ids != null ? string.Join(",", ids.OrderBy(x => x, StringComparer.Ordinal)) : "";

  /// <summary>Compact list token for the inputs line: "count:first 4 bytes of
  /// the SHA-256 of the ListKey".</summary>
  private static string ListDigest(IReadOnlyList<string>? ids) {
    // A null list and an empty list share one token, "0:" plus the hash of the empty key, just as
    // ListKey gives both "".
    string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ListKey(ids))), 0, 4).ToLowerInvariant();
    return (ids != null ? ids.Count : 0).ToString(CultureInfo.InvariantCulture) + ":" + hash;
  }

  /// <summary>Single trace line listing every input of a fingerprint.</summary>
  internal static string InputsLine(long wallId, Inputs i, string fingerprint) {
    // "R" logs the raw unquantized values, so the trace shows which input moved even when the
    // quantized digest did not.
    static string F(double v) => v.ToString("R", CultureInfo.InvariantCulture);
    return $"evt=host_fingerprint_inputs wall={wallId} fp={fingerprint} x0={F(i.X0)} y0={F(i.Y0)} z0={F(i.Z0)} x1={F(i.X1)} y1={F(i.Y1)} z1={F(i.Z1)} "
        + $"baseLevel={i.BaseLevelId} baseOffsetFt={F(i.BaseOffsetFt)} topLevel={i.TopLevelId} topOffsetFt={F(i.TopOffsetFt)} "
        + $"unconnectedHeightFt={F(i.UnconnectedHeightFt)} type={i.TypeId} "
        + $"flipped={(i.Flipped ? 1 : 0)} structure={(string.IsNullOrEmpty(i.Structure) ? "-" : i.Structure.Replace(' ', '_'))} locationLine={i.LocationLine} "
        + $"inserts={ListDigest(i.Inserts)} joinStart={ListDigest(i.JoinsStart)} joinEnd={ListDigest(i.JoinsEnd)}";
  }

  /// <summary>Freshness of a STORED stamp against a just-computed "now".
  /// Missing stamp, missing now and a prefix other than the current version
  /// are all unknown; an equal digest is fresh, any other is stale.</summary>
  internal static string Freshness(string? stored, string? now) {
    if (string.IsNullOrEmpty(stored) || string.IsNullOrEmpty(now))
      return Unknown;

    // A stamp from another version is reported unknown, not stale, because its digest was built
    // from a different canonical set.
    if (!stored!.StartsWith(Version + ":", StringComparison.Ordinal)
        || !now!.StartsWith(Version + ":", StringComparison.Ordinal))
      return Unknown;

    return string.Equals(stored, now, StringComparison.Ordinal) ? Fresh : Stale;
  }

  /// <summary>The stamp time as stored when it parses and is explicitly UTC
  /// ("Z" or "+00:00"); null otherwise.</summary>
  internal static string? StampTaken(string? stored) {
    if (string.IsNullOrWhiteSpace(stored))
      return null;

    if (!DateTimeOffset.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.None, out var taken))
      return null;

    // DateTimeOffset.TryParse treats a value with no offset as local time, which has offset zero
    // on a UTC machine. The suffix check rejects such values even then.
    if (taken.Offset != TimeSpan.Zero
        || (!stored.EndsWith('Z') && !stored.EndsWith("+00:00", StringComparison.Ordinal)))
      return null;

    // The accepted string is returned as given, not reformatted, so "Z" and "+00:00" stamps stay
    // distinct.
    return stored;
  }

  // ====== Revit binding =========================================================

  /// <summary>Fingerprint of a curve-based wall; "" when the wall has no
  /// location curve or the Revit API rejects a read.</summary>
  internal static string Of(Wall wall) {
    // A missing parameter or element id reads as -1, and a missing length reads as 0. Both still
    // hash deterministically.
    long ParamId(BuiltInParameter p) => wall.get_Parameter(p)?.AsElementId()?.Value ?? -1L;
    double Param(BuiltInParameter p) => wall.get_Parameter(p)?.AsDouble() ?? 0;

    try {
      var curveLocation = wall.Location as LocationCurve;
      var curve = curveLocation?.Curve;
      // Walls that are not curve-based have no fingerprint.
      if (curveLocation is null || curve is null)
        return "";

      var start = curve.GetEndPoint(0);
      var end = curve.GetEndPoint(1);
      var inputs = new Inputs(start.X, start.Y, start.Z, end.X, end.Y, end.Z,
          ParamId(BuiltInParameter.WALL_BASE_CONSTRAINT), Param(BuiltInParameter.WALL_BASE_OFFSET),
          ParamId(BuiltInParameter.WALL_HEIGHT_TYPE), Param(BuiltInParameter.WALL_TOP_OFFSET),
          Param(BuiltInParameter.WALL_USER_HEIGHT_PARAM),
          wall.GetTypeId()?.Value ?? -1L);

      var doc = wall.Document;
      var cs = wall.WallType?.GetCompoundStructure();

      // UniqueIds of the given elements, self excluded, unresolved ids dropped.
      List<string> UniqueIds(IEnumerable<ElementId> ids) =>
          ids.Where(id => id != wall.Id)
             .Select(id => doc.GetElement(id)?.UniqueId)
             .Where(u => !string.IsNullOrEmpty(u))
             .Select(u => u!)
             .ToList();

      // Elements joined at a LocationCurve end (0 = start, 1 = end).
      List<string> JoinIds(int joinEnd) {
        var ids = new List<ElementId>();
        // Index 0 is the curve start and 1 is the curve end, matching GetEndPoint.
        foreach (Element e in curveLocation.get_ElementsAtJoin(joinEnd))
          ids.Add(e.Id);
        return UniqueIds(ids);
      }

      // Only the layer at StructuralMaterialIndex is flagged structural. Layers keep the
      // structure's order because that order is part of the build-up.
      var structure = cs is null ? null : cs.GetLayers().Select((l, idx) =>
        new StructureLayer(l.Width, (int)l.Function,
            l.MaterialId?.Value ?? -1L, idx == cs.StructuralMaterialIndex)).ToList();
      var structureDigest = cs is null
          ? StructureDigest(null, -1, -1, -1, -1)
          : StructureDigest(structure,
              cs.GetCoreBoundaryLayerIndex(ShellLayerType.Interior), cs.GetCoreBoundaryLayerIndex(ShellLayerType.Exterior),
              cs.GetNumberOfShellLayers(ShellLayerType.Interior), cs.GetNumberOfShellLayers(ShellLayerType.Exterior));

      // Inputs is a readonly record struct, so the remaining fields are set through a copy made
      // with "with".
      inputs = inputs with {
        Flipped = wall.Flipped,
        Structure = structureDigest,
        LocationLine = wall.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM)?.AsInteger() ?? -1,
        Inserts = UniqueIds(wall.FindInserts(true, true, true, true)),
        JoinsStart = JoinIds(0),
        JoinsEnd = JoinIds(1)
      };
      var fingerprint = Compute(inputs);
      // The trace line is written on every successful compute, before the stamp is returned.
      Diagnostics.Trace.TraceInformation("[HostFingerprint] " + InputsLine(wall.Id.Value, inputs, fingerprint));
      return fingerprint;
    } catch (Autodesk.Revit.Exceptions.ApplicationException) {
      return "";
    } catch (InvalidOperationException) {
      return "";
    } catch (ArgumentException) {
      return "";
    }
  }
}
