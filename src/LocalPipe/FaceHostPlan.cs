using System.Text.Json.Nodes;
using FamilyEditPlan = Dralelor.RevitPlugin.LocalPipe.FamilyEditPlan;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Pure plan behind <c>insert_instance.host.face</c>. It reads the
/// host argument, which is <c>host.hostId</c> plus a face spec. Given the host's planar faces, it
/// resolves that face.
/// <para>
/// <b>Role form</b> takes a face role word (<c>exterior | interior | top | bottom</c>) and picks the
/// planar face that carries that role.
/// </para>
/// <para>
/// <b>Normal form</b> matches the faces whose unit normal is within 1° of the requested one.
/// When several match and a point is given, the face whose plane lies nearest the point wins. If no
/// face matches, the result carries the host's available normals, or its roles under the role form.
/// </para>
/// <para>
/// The class also holds the pure geometry. The face-hosted <c>point</c> is projected onto
/// the chosen plane. An in-plane <c>direction</c> is derived from the requested one, or else from
/// the host's along, then +X, then +Y.
/// </para>
/// <para>
/// Kept Document-free: the caller supplies each host's planar-face inventory (normal, origin and
/// role per face). This class picks the face, projects the point and derives the direction as pure
/// math, so it can be unit-tested offline.
/// </para>
/// </summary>
internal static class FaceHostPlan
{
    /// <summary>Off-plane distance limit for the face-hosted point, feet.</summary>
    internal const double MaxOffPlaneFt = 1.0;

    /// <summary>Face-normal tolerance for a normal-form match, degrees.</summary>
    internal const double NormalToleranceDeg = 1.0;

    /// <summary>
    /// Cap on the available-normals list carried in a no-match payload. It is enough for the worker
    /// to see what is there without flooding on a many-faced host.
    /// </summary>
    internal const int MaxAvailableNormals = 12;

    /// <summary>
    /// Reads the insert argument:
    /// <list type="bullet">
    ///   <item><c>host.hostId</c> — required, a whole element id.</item>
    ///   <item><c>host.face</c> — required; either a role word (<c>"exterior"|"interior"|"top"|"bottom"</c>,
    ///   case-insensitive) or <c>{normal:{x,y,z}}</c>.</item>
    ///   <item><c>point</c> — required <c>{x,y,z}</c>, scaled by <paramref name="factor"/>.</item>
    ///   <item><c>direction</c> — optional <c>{x,y,z}</c>, normalized.</item>
    /// </list>
    /// A missing field, a non-finite number or a zero-length <c>direction</c> is a failure.
    /// </summary>
    internal static Parsed Parse(JsonNode node, double factor)
    {
        // host {hostId, face} — required (face via role OR {normal}).
        if (node["host"] is not JsonObject host)
            return Fail("host", "missing", "'host' must be an object {hostId, face}.");

        // Checked apart from the number test so an absent id reports "missing" rather than
        // "not_a_number".
        if (host["hostId"] is null)
            return Fail("host.hostId", "missing", "host.hostId is required (the element to place on).");
        // 12.0 passes and 12.5 fails; the cast to long below relies on this whole-number check.
        if (!TryNumber(host["hostId"], out var hostIdDbl) || hostIdDbl % 1 != 0)
            return Fail("host.hostId", "not_a_number", "host.hostId must be an element id (an integer).");

        var faceArg = ParseFaceSpec(host["face"], "host.face");
        if (faceArg.Failure is not null)
            return new Parsed(null, faceArg.Failure);
        var role = faceArg.Role;
        var normal = faceArg.Normal;
        var requested = faceArg.Requested;

        if (node["point"] is not JsonObject pt)
            return Fail("point", "missing", "'point' {x, y, z} is required on the host arm.");
        var (point, pErr) = ReadVec(pt, "point");
        if (pErr is not null) return new Parsed(null, pErr);
        // Only the point is scaled; the direction is normalized, so a unit factor would not change
        // it.
        var p = new Vec(point!.Value.X * factor, point.Value.Y * factor, point.Value.Z * factor);

        Vec? dir = null;
        // A JSON null here reads as C# null, so "direction": null counts as absent.
        if (node["direction"] is { } dj)
        {
            if (dj is not JsonObject dObj)
                return Fail("direction", "missing", "'direction' must be {x, y, z}.");
            var (d, dErr) = ReadVec(dObj, "direction");
            if (dErr is not null) return new Parsed(null, dErr);
            if (d!.Value.Length <= 0) return Fail("direction", "empty", "'direction' has zero length.");
            dir = d.Value.Unit();
        }

        return new Parsed(new Request((long)hostIdDbl, role, normal, p, dir, requested), null);
    }

    /// <summary>
    /// Reads a face spec. It is either a role word, which is trimmed and lower-cased, or
    /// <c>{normal: {x, y, z}}</c>, whose normal is normalized. <see cref="FaceSpec.Requested"/>
    /// keeps the wire value for the error payload. A missing spec, an object without a
    /// <c>normal</c> object, a bad component, a zero-length normal or any other shape is a failure.
    /// </summary>
    internal static FaceSpec ParseFaceSpec(JsonNode? face, string field)
    {
        FaceSpec Bad(string f, string reason, string message) => new(null, null, null,
            new FamilyEditPlan.FlexArgFailure(f, reason, message));

        switch (face)
        {
            case null:
                return Bad(field, "missing",
                    field + " is required: a role word (exterior | interior | top | bottom) or {normal: {x, y, z}}.");
            // a role word: resolved later against each candidate's role
            case JsonValue role when role.TryGetValue<string>(out var roleText) && !string.IsNullOrWhiteSpace(roleText):
                // Requested keeps the untrimmed original text, so the error payload echoes what
                // was sent.
                return new FaceSpec(roleText.Trim().ToLowerInvariant(), null, roleText, null);
            // {normal: {x, y, z}}
            case JsonObject faceObj:
                if (faceObj["normal"] is not JsonObject nObj)
                    return Bad(field + ".normal", "missing", field + " as an object needs 'normal': {x, y, z}.");
                var (n, nErr) = ReadVec(nObj, field + ".normal");
                if (nErr is not null) return new FaceSpec(null, null, null, nErr);
                if (n!.Value.Length <= 0)
                    return Bad(field + ".normal", "empty", field + ".normal has zero length.");
                return new FaceSpec(null, n.Value.Unit(),
                    new Dictionary<string, double> { ["x"] = n.Value.X, ["y"] = n.Value.Y, ["z"] = n.Value.Z }, null);
            default:
                return Bad(field, "missing",
                    field + " must be a role word or {normal: {x, y, z}}.");
        }
    }

    /// <summary>A plain 3D vector (native feet).</summary>
    internal readonly record struct Vec(double X, double Y, double Z)
    {
        internal double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        internal double Dot(Vec o) => X * o.X + Y * o.Y + Z * o.Z;

        internal Vec Minus(Vec o) => new(X - o.X, Y - o.Y, Z - o.Z);

        internal Vec Times(double k) => new(X * k, Y * k, Z * k);

        /// <summary>
        /// A zero vector is returned unchanged instead of dividing by zero into NaN components.
        /// </summary>
        internal Vec Unit() => Length <= 0 ? this : Times(1 / Length);
    }

    /// <summary>A host's planar face for face resolution. It holds the role (nullable), the plane
    /// origin and the outward normal, in native feet.</summary>
    internal sealed record Candidate(string? Role, Vec Origin, Vec Normal);

    internal sealed record Request(long HostId, string? Role, Vec? Normal, Vec Point, Vec? Direction, object? Requested);

    internal sealed record Parsed(Request? Request, FamilyEditPlan.FlexArgFailure? Failure);

    /// <summary>The resolved face, or null together with the host's available normals or roles.</summary>
    internal sealed record Resolution(Candidate? Face, IReadOnlyList<object>? Available);

    /// <summary>Either the role form ({face:"top"|…}) or the normal form ({face:{normal}}) is set.
    /// <see cref="Requested"/> is the wire value for the error payload.</summary>
    internal readonly record struct FaceSpec(string? Role, Vec? Normal, object? Requested, FamilyEditPlan.FlexArgFailure? Failure);

    /// <summary>
    /// Resolves a candidate face.
    /// <para>
    /// Under the role form, the pick is the first candidate that carries exactly that role word.
    /// </para>
    /// <para>
    /// Under the normal form, the candidates whose unit normal lies within
    /// <see cref="NormalToleranceDeg"/> of the requested one are collected. A single match is the
    /// pick. With several matches and a <paramref name="near"/> point, the one whose plane is
    /// nearest that point is the pick.
    /// </para>
    /// <para>
    /// With no pick, the result carries the available normals or roles.
    /// </para>
    /// </summary>
    internal static Resolution ResolveForCurtain(
        string? role, Vec? normal, Vec? near, IReadOnlyList<Candidate> candidates)
    {
        Candidate? pick = null;
        // role-keyed: the candidate carrying this exact role word.
        if (role is not null)
            pick = candidates.FirstOrDefault(c => string.Equals(c.Role, role, StringComparison.Ordinal));
        else if (normal is { } wanted)
        {
            // cos(1°) ≈ 0.99985, so a dot product at or above it means the angle is at most 1°.
            // The wanted normal is already unit from ParseFaceSpec.
            var cosLimit = Math.Cos(NormalToleranceDeg * Math.PI / 180.0);
            // A candidate with a zero normal stays zero after Unit(), gives a dot of 0 and never
            // matches.
            var normalMatches = candidates.Where(c => wanted.Dot(c.Normal.Unit()) >= cosLimit).ToList();
            // Several matches with no near point leave pick null, so the caller gets the available
            // normals instead of an arbitrary face.
            if (normalMatches.Count == 1) pick = normalMatches[0];
            else if (normalMatches.Count > 1 && near is { } point)
                pick = normalMatches.OrderBy(c => OffPlane(point, c)).First();
        }
        // With neither role nor normal set, pick stays null and the normals are listed.
        return pick is null
            ? new Resolution(null, Available(normalForm: normal is not null, candidates))
            : new Resolution(pick, null);
    }

    /// <summary>
    /// Resolves the face a host request names among the host's candidates: the role form or the
    /// normal form, with the request's point breaking a tie between parallel faces.
    /// </summary>
    internal static Resolution Resolve(Request request, IReadOnlyList<Candidate> candidates) =>
        ResolveForCurtain(request.Role, request.Normal, request.Point, candidates);

    /// <summary>Distance from <paramref name="point"/> to the candidate's plane (ft).</summary>
    internal static double OffPlane(Vec point, Candidate c) => Math.Abs(point.Minus(c.Origin).Dot(c.Normal.Unit()));

    /// <summary>
    /// The point projected onto the candidate's plane along its normal.
    /// </summary>
    internal static Vec Project(Vec point, Candidate c)
    {
        var n = c.Normal.Unit();
        // Example: point (3,4,5), origin (0,0,0), normal (0,0,2) gives n = (0,0,1), a signed
        // distance of 5 and the projection (3,4,0).
        return point.Minus(n.Times(point.Minus(c.Origin).Dot(n)));
    }

    /// <summary>
    /// The unit <c>direction</c> projected onto the plane. The requested direction is used if one
    /// is given. Otherwise the host's along is tried, then +X, then +Y, each projected onto the
    /// face. The result is null when the chosen vector has no in-plane part.
    /// </summary>
    internal static Vec? InPlaneDirection(Vec? requested, Vec? hostAlong, Vec faceNormal)
    {
        var n = faceNormal.Unit();
        // A requested direction parallel to the normal yields null; it does not fall back to the
        // host's along or the axes.
        if (requested is { } r) return InPlane(r, n);
        // Example: on a face with normal (1,0,0) and no along, +X has no in-plane part, so the
        // result is (0,1,0).
        foreach (var candidate in new Vec?[] { hostAlong, new Vec(1, 0, 0), new Vec(0, 1, 0) })
        {
            if (candidate is not { } c) continue;
            if (InPlane(c, n) is { } d) return d;
        }
        return null;
    }

    static Vec? InPlane(Vec v, Vec unitNormal)
    {
        var d = v.Minus(unitNormal.Times(v.Dot(unitNormal)));
        // Below 1e-6 the vector is treated as parallel to the normal, so no unstable direction is
        // normalized.
        return d.Length < 1e-6 ? null : d.Unit();
    }

    /// <summary>
    /// The host's available normals or roles. Under the normal form, the normals are rounded,
    /// deduped, sorted and capped. Under the role form, when any candidate carries a role, the
    /// distinct roles are returned in the order exterior, interior, top, bottom.
    /// </summary>
    static IReadOnlyList<object> Available(bool normalForm, IReadOnlyList<Candidate> candidates)
    {
        // The role form lists roles only when some candidate has one; otherwise, and always under
        // the normal form, the normals are listed.
        if (!normalForm && candidates.Any(c => c.Role is not null))
        {
            string[] order = ["exterior", "interior", "top", "bottom"];
            // A role outside the list gets index -1 and sorts ahead of the known ones; OrderBy is
            // stable, so such roles keep their first-seen order.
            return candidates.Where(c => c.Role is not null).Select(c => c.Role!).Distinct().Cast<object>()
                .OrderBy(r => Array.IndexOf(order, r)).ToList();
        }
        return candidates
            .Select(c => c.Normal.Unit())
            .Select(n => (X: Math.Round(n.X, 3) + 0.0, Y: Math.Round(n.Y, 3) + 0.0, Z: Math.Round(n.Z, 3) + 0.0))
            .Distinct()
            .OrderBy(n => n.X).ThenBy(n => n.Y).ThenBy(n => n.Z)
            .Take(MaxAvailableNormals)
            .Select(n => (object)new Dictionary<string, double> { ["x"] = n.X, ["y"] = n.Y, ["z"] = n.Z })
            .ToList();
    }

    static bool TryNumber(JsonNode? node, out double value)
    {
        value = 0;
        // A numeric string such as "5" fails TryGetValue<double>, and non-finite values are
        // rejected.
        return node is JsonValue v && v.TryGetValue<double>(out value) && double.IsFinite(value);
    }

    internal static (Vec? Vec, FamilyEditPlan.FlexArgFailure? Error) ReadVec(JsonObject o, string field)
    {
        var xyz = new double[3];
        string[] comps = ["x", "y", "z"];
        for (var i = 0; i < 3; i++)
        {
            // A component that is absent or JSON null reports "missing"; any other non-number
            // reports "not_a_number".
            if (!TryNumber(o[comps[i]], out xyz[i]))
                return (null, new FamilyEditPlan.FlexArgFailure($"{field}.{comps[i]}",
                    o[comps[i]] is null ? "missing" : "not_a_number",
                    $"{field}.{comps[i]} must be a number."));
        }
        return (new Vec(xyz[0], xyz[1], xyz[2]), null);
    }

    static Parsed Fail(string field, string reason, string message) =>
        new(null, new FamilyEditPlan.FlexArgFailure(field, reason, message));
}
