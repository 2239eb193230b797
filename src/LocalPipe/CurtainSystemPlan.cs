using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Pure parse of a <c>create_curtain_system</c> request, kept free of any
/// Revit API type so it unit-tests without the host — the same seam as
/// <see cref="FamilyPlanePlan"/> / <see cref="FamilyHingeArrayPlan"/>.
/// </summary>
internal static class CurtainSystemPlan
{
    /// <summary>Categories a host may be, in parity with
    /// <c>AddCurtainSystemTool.ACCEPTED_CATEGORIES</c>.</summary>
    internal static readonly string[] AcceptedCategories = new[] { "Mass", "Generic Models" };

    /// <summary>The per-call face bound in parity with
    /// <c>AddCurtainSystemTool.MAX_FACES</c>: a call past it is an explicit
    /// <c>too_many</c> error.</summary>
    internal const int MaxFaces = 20;

    /// <summary>The permit arm the tool needs — one
    /// <c>existing_element_model_graph</c> / <c>mep_route_space_router</c>
    /// permit covers the whole batch.</summary>
    internal const string Arm = "curtain";

    /// <summary>
    /// Exact, case-sensitive match: "mass" or a null category is rejected.
    /// </summary>
    internal static bool IsAccepted(string? categoryName)
        => categoryName is not null && Array.IndexOf(AcceptedCategories, categoryName) >= 0;

    /// <summary>
    /// Parse the params shape: <c>curtainSystemType</c> (id or name), and
    /// the v3 <c>faces</c> array of homogeneous <c>{hostId, face, near?}</c>
    /// items scaled by <paramref name="factor"/>.
    /// </summary>
    internal static Parsed Parse(JsonNode node, double factor)
    {
        // A string is tried first, then an integer, so TypeRef is always text: "Basic " gives
        // "Basic" and 123 gives "123". A blank string fails both tries and counts as missing.
        string? typeRef = (node["curtainSystemType"] as JsonValue)?.TryGetValue<string>(out var typeName) == true && !string.IsNullOrWhiteSpace(typeName)
            ? typeName.Trim()
            : (node["curtainSystemType"] as JsonValue)?.TryGetValue<long>(out var typeId) == true
                ? typeId.ToString()
                : null;
        if (typeRef is null)
        {
            return Fail("curtainSystemType", "missing",
                "'curtainSystemType' (the curtain system type, by id or exact name) is required.");
        }

        if (node["faces"] is not JsonArray faces)
        {
            return Fail("faces", "missing", "'faces' must be an array of {hostId, face, near?}.");
        }
        if (faces.Count == 0)
        {
            return Fail("faces", "empty", "'faces' is empty: at least one face is required.");
        }
        // Checked before any item is read: 21 faces fails with the bound 20 and the count 21
        // carried on the failure.
        if (faces.Count > MaxFaces)
        {
            return new Parsed(null, null, new FamilyEditPlan.FlexArgFailure(
                "faces", "too_many",
                $"create_curtain_system accepts at most {MaxFaces} faces per call.",
                MaxFaces, faces.Count));
        }

        List<FaceItem> items = new(faces.Count);
        // The first bad item ends the parse, so a result never holds a partial face list.
        for (int i = 0; i < faces.Count; i++)
        {
            if (faces[i] is not JsonObject each)
            {
                return Fail($"faces[{i}]", "missing", $"faces[{i}] must be {{hostId, face, near?}}.");
            }
            string hostField = $"faces[{i}].hostId";
            // Absent and JSON null both give "missing", kept apart from a present value of the
            // wrong type below.
            if (each["hostId"] is null)
            {
                return Fail(hostField, "missing", hostField + " is required.");
            }
            // Read as a double so 12.0 passes while 12.5, NaN and infinity are rejected; the cast
            // to long then drops no fraction.
            if (each["hostId"] is not JsonValue hostValue
                || !hostValue.TryGetValue<double>(out var hostRaw)
                || double.IsNaN(hostRaw) || double.IsInfinity(hostRaw)
                || hostRaw != Math.Floor(hostRaw))
            {
                return Fail(hostField, "not_a_number", hostField + " must be an element id (an integer).");
            }

            var face = FaceHostPlan.ParseFaceSpec(each["face"], $"faces[{i}].face");
            if (face.Failure is not null)
            {
                return new Parsed(null, null, face.Failure);
            }

            FaceHostPlan.Vec? near = null;
            // A JSON null near is treated as absent, not as an error.
            if (each["near"] is JsonNode nearNode)
            {
                if (nearNode is not JsonObject nearObject)
                {
                    return Fail($"faces[{i}].near", "missing", $"faces[{i}].near must be {{x, y, z}}.");
                }
                var (value, failure) = FaceHostPlan.ReadVec(nearObject, $"faces[{i}].near");
                if (failure is not null)
                {
                    return new Parsed(null, null, failure);
                }
                // Only the point is scaled, never the face normal: with factor 2, an x of 1.5
                // becomes 3.0.
                near = new FaceHostPlan.Vec(
                    value!.Value.X * factor, value.Value.Y * factor, value.Value.Z * factor);
            }

            items.Add(new FaceItem((long)hostRaw, face.Role, face.Normal, near, face.Requested));
        }

        return new Parsed(typeRef, items, null);
    }

    private static Parsed Fail(string field, string reason, string message)
        => new(null, null, new FamilyEditPlan.FlexArgFailure(field, reason, message));

    internal sealed record FaceItem(
        long HostId,
        string Role,
        FaceHostPlan.Vec? Normal,
        FaceHostPlan.Vec? Near,
        object? Requested);

    /// <summary>The parse result: the type reference and <see cref="FaceItem"/>s,
    /// or the failure that stopped the parse.</summary>
    internal sealed record Parsed(
        string? TypeRef,
        List<FaceItem>? Faces,
        FamilyEditPlan.FlexArgFailure? Failure);
}
