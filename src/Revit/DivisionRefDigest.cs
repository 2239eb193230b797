using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Order-insensitive signature of the guide straight lines a writer laid over a user's solid.
/// It also provides the comparisons used to tell whether those lines moved.
/// </summary>
/// <remarks>
/// Coordinates are rounded to whole quanta (1/32 inch, in feet) before they are hashed. The
/// digest is an identity check, not a security control.
/// </remarks>
internal static class DivisionRefDigest
{
  /// <summary>The quantum, in feet: 1/32 inch.</summary>
  internal const double QuantumFt = 1.0 / 32.0 / 12.0;

  /// <summary>Roundoff allowance, in feet, far below a quantum.</summary>
  internal const double NoEditNoiseFt = 1e-6;

  /// <summary>
  /// Start point U0,V0,W0 and end point U1,V1,W1, in feet.
  /// </summary>
  internal readonly record struct Seg(double U0, double V0, double W0, double U1, double V1, double W1);

  /// <summary>
  /// Compares two uid-keyed segment sets. The result holds the largest deviation over the uids
  /// present in both, the number of uids matched, and the sorted uids found on only one side.
  /// </summary>
  internal static Comparison MaxDeviation(
    IReadOnlyDictionary<long, Seg> before,
    IReadOnlyDictionary<long, Seg> now)
  {
    // With no shared uid the maximum stays 0, so Matched must be read to tell that apart from no
    // movement.
    var max = 0.0;
    var matched = 0;
    foreach (var (uid, prior) in before)
    {
      if (!now.TryGetValue(uid, out var after)) continue;
      matched++;
      // A guide is the same straight line whichever way its ends run, so the lesser of the
      // two arrangements is taken.
      var reversed = new Seg(after.U1, after.V1, after.W1, after.U0, after.V0, after.W0);
      // Deviation is a per-coordinate maximum, not a Euclidean distance.
      max = Math.Max(max, Math.Min(Deviation(prior, after), Deviation(prior, reversed)));
    }

    // Sorted so the listing does not depend on dictionary enumeration order.
    var onlyBefore = before.Keys.Where(k => !now.ContainsKey(k)).OrderBy(k => k).ToList();
    var onlyNow = now.Keys.Where(k => !before.ContainsKey(k)).OrderBy(k => k).ToList();
    return new Comparison(max, matched, onlyBefore, onlyNow);
  }

  internal sealed record Comparison(
    double MaxDeviationFt,
    int Matched,
    IReadOnlyList<long> OnlyBefore,
    IReadOnlyList<long> OnlyNow);

  /// <summary>Largest absolute difference between corresponding coordinates of two segments, in feet.</summary>
  internal static double Deviation(Seg a, Seg b) =>
    new[]
    {
      Math.Abs(a.U0 - b.U0), Math.Abs(a.V0 - b.V0), Math.Abs(a.W0 - b.W0),
      Math.Abs(a.U1 - b.U1), Math.Abs(a.V1 - b.V1), Math.Abs(a.W1 - b.W1),
    }.Max();

  /// <summary>Whether a deviation exceeds one quantum.</summary>
  internal static bool Moved(double deviationFt) => deviationFt > QuantumFt;

  /// <summary>Rounds a coordinate to whole quanta, with midpoints rounded away from zero.</summary>
  internal static long Quantize(double feet) => (long)Math.Round(feet / QuantumFt, MidpointRounding.AwayFromZero);

  /// <summary>
  /// Canonical comparable form of a set of guide curves. It is quantized and undirected, with
  /// each pair of endpoints ordered, and it is sorted ordinally.
  /// </summary>
  internal static string Canonical(IEnumerable<Seg> curves)
  {
    // Sorting makes the form independent of input order. Duplicate lines are kept, and each
    // appears.
    var items = curves.Select(c =>
    {
      // A quantum is 1/384 ft, so 1.0 ft becomes 384 and half a quantum, 1/768 ft, becomes 1.
      var a = (Quantize(c.U0), Quantize(c.V0), Quantize(c.W0));
      var b = (Quantize(c.U1), Quantize(c.V1), Quantize(c.W1));
      // Tuples compare item by item, so both directions of a line give the same ordered pair.
      if (a.CompareTo(b) > 0) (a, b) = (b, a);
      return string.Create(CultureInfo.InvariantCulture, $"{a.Item1},{a.Item2},{a.Item3}-{b.Item1},{b.Item2},{b.Item3}");
    }).OrderBy(s => s, StringComparer.Ordinal).ToList();
    return string.Join(";", items);
  }

  /// <summary>
  /// The most ids listed in a capped listing. The total count is always shown alongside.
  /// </summary>
  internal const int MaxIdsPerKind = 50;

  internal static string CappedListing(IReadOnlyList<string> described)
  {
    var shown = string.Join(",", described.Take(MaxIdsPerKind));
    // For 53 entries the result is "53[" plus the first 50 ids and ",+3 more]".
    var cap = described.Count > MaxIdsPerKind ? $",+{described.Count - MaxIdsPerKind} more" : "";
    return string.Create(CultureInfo.InvariantCulture, $"{described.Count}[{shown}{cap}]");
  }

  /// <summary>
  /// Short hex digest, only ever compared for equality. It holds the count and the first four
  /// bytes of the SHA256 of the canonical form. An empty set gives <c>n=0:-</c>.
  /// </summary>
  internal static string Of(IEnumerable<Seg> curves)
  {
    var list = curves.ToList();
    if (list.Count == 0) return "n=0:-";
    // The count is of input segments, duplicates included. Four bytes give eight lowercase hex
    // digits.
    var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Canonical(list)));
    return string.Create(CultureInfo.InvariantCulture, $"n={list.Count}:{Convert.ToHexString(hash, 0, 4).ToLowerInvariant()}");
  }
}
