using System.Text.Json.Nodes;
using System.Globalization;
using System.Collections.Generic;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// The wire contract of read_wall_assembly: the exact field set of a wall
/// and of its type, the exact field set of a layer, and the machine reasons
/// a value is absent.
///
/// Pure and Revit-free, so tests cover it and the plugin builds it. The set
/// is total: every field is written exactly once, as a value, or as null
/// plus a named reason under its Unavailable key. A reader tells an unread
/// value from an empty one only if absence carries its cause, which is
/// the whole point of this contract.
/// </summary>
internal static class WallAssemblyWire
{
    /// <summary>
    /// Every reason below must also be listed in Reasons, because Unread throws on any string that
    /// set does not hold. A new reason needs both entries.
    /// </summary>
    internal const string ApiVersionGate = "api_version_gate";
    internal const string NotRead = "not_read";
    internal const string NotMeasured = "not_measured";
    internal const string NoCompoundStructure = "no_compound_structure";
    internal const string BaseLevelUnresolved = "base_level_unresolved";
    internal const string HeightParameterMissing = "height_parameter_missing";
    internal const string HeightNotPositive = "height_not_positive";

    /// <summary>
    /// The reason an answer carries only the wall's type and no wall
    /// record.
    /// </summary>
    internal const string TypeOnly = "type_only";

    /// <summary>
    /// Revit's WallKind.Stacked discriminant. A stacked wall's defining
    /// surface is its members.
    /// </summary>
    internal const int StackedKindCode = (int)Autodesk.Revit.DB.WallKind.Stacked;

    /// <summary>
    /// TypeOnly is deliberately absent. It is written directly as wallUnavailable by
    /// TypeOnlyAssembly, and Unread would throw if it were passed there.
    /// </summary>
    internal static readonly IReadOnlySet<string> Reasons = new HashSet<string>(StringComparer.Ordinal)
    {
        ApiVersionGate,
        NotRead,
        NotMeasured,
        NoCompoundStructure,
        BaseLevelUnresolved,
        HeightParameterMissing,
        HeightNotPositive,
    };

    /// <summary>
    /// The Wall's fields, in the one order the tool commits to.
    /// </summary>
    internal static readonly IReadOnlyList<string> WallFields =
    [
        // Identity
        "elementId",
        "uniqueId",
        "typeId",

        // The reference curve, in feet.
        "curveKind",
        "curveStartWorld",
        "curveEndWorld",
        "locationLineCode",
        "locationLineOffsetFt",
        "orientation",
        "flipped",
        "crossSection",
        "structuralUsageCode",
        "isStructural",

        // The vertical surface
        "baseLevelUniqueId",
        "baseOffsetFt",
        "baseLevelElevationFt",
        "topLevelUniqueId",
        "topOffsetFt",
        "unconnectedHeightFt",
        "baseLevelName",
        "topLevelName",
        "topLevelElevationFt",
        "heightFt",
        "topIsAttached",
        "baseIsAttached",

        // The width of the body.
        "bodyExtentWFt",

        // Joins and grouping
        "joinedAtStart",
        "joinedAtEnd",
        "joinAllowedStart",
        "joinAllowedEnd",
        "groupId",
        "groupInEdit",
        "designOptionId",
        "isLinked",
        "stackedOwnerId",
        "stackedMemberIds",
        "phaseCreated",
        "phaseDemolished",
        "roomBounding",
        "hostedInsertIds",
        "openings",
        "roomBoundaries",
    ];

    /// <summary>
    /// The WallType's fields, in the one order the tool commits to.
    /// </summary>
    internal static readonly IReadOnlyList<string> WallTypeFields =
    [
        // Identity
        "apiVersion",
        "typeId",
        "typeUniqueId",
        "typeName",
        "kindCode",
        "functionCode",

        // The compound structure. Empty for a type that has none.
        "layers",
        "firstCoreIndex",
        "lastCoreIndex",
        "exteriorShellCount",
        "interiorShellCount",
        "endCapCode",
        "openingWrappingCode",
        "structuralMaterialIndex",
        "variableLayerIndex",
        "isVerticallyCompound",
        "isVerticallyHomogeneous",
        "regionCount",
        "sweepRevealCount",

        // The whole assembly.
        "widthFt",
        "fireRatingText",

        // Documentation metadata.
        "assemblyCode",
        "classificationCode",
    ];

    /// <summary>
    /// One CompoundStructureLayer's fields, in the one order the tool
    /// commits to.
    /// </summary>
    internal static readonly IReadOnlyList<string> LayerFields =
    [
        "index",
        "functionCode",
        "widthFt",

        // What the layer is made of.
        "materialId",
        "materialName",
        "materialClass",
        "structuralAssetClass",
        "participatesInWrapping",
        "layerPriority",
        "isStructuralMaterial",
    ];

    /// <summary>
    /// One hosted opening's fields, in the one order the tool commits to.
    /// </summary>
    internal static readonly IReadOnlyList<string> OpeningFields =
    [
        "insertId",
        "uniqueId",
        "openingType",
        "declaredUFt",
        "declaredVFt",
        "cutMeasured",
        "cutUFt",
        "cutVFt",
        "cutWFt",
        "hostWallId",
    ];

    /// <summary>
    /// The Wall's fields that may be null with no reason: the top level's
    /// fields, which an unconnected surface has none of, and the phase a
    /// wall that was never demolished has none of.
    /// </summary>
    internal static readonly IReadOnlySet<string> WallEmptyAllowed = new HashSet<string>(StringComparer.Ordinal)
    {
        "topLevelUniqueId",
        "topOffsetFt",
        "phaseDemolished",
        "topLevelName",
        "topLevelElevationFt",
    };

    /// <summary>
    /// The WallType's fields that may be null with no reason: the core
    /// indices of a structure that has no core, and the documentation
    /// fields where the type holds an empty value.
    /// </summary>
    internal static readonly IReadOnlySet<string> WallTypeEmptyAllowed = new HashSet<string>(StringComparer.Ordinal)
    {
        "firstCoreIndex",
        "lastCoreIndex",
        "fireRatingText",
        "assemblyCode",
        "classificationCode",
    };

    /// <summary>
    /// A layer's material fields, which are null with no reason for a
    /// layer that has no material.
    /// </summary>
    internal static readonly IReadOnlySet<string> LayerEmptyAllowed = new HashSet<string>(StringComparer.Ordinal)
    {
        "materialId",
        "materialName",
        "materialClass",
        "structuralAssetClass",
    };

    /// <summary>
    /// An opening's cut fields, which are null with no reason where the
    /// cut was not measured.
    /// </summary>
    internal static readonly IReadOnlySet<string> OpeningEmptyAllowed = new HashSet<string>(StringComparer.Ordinal)
    {
        "cutMeasured",
        "cutUFt",
        "cutVFt",
        "cutWFt",
    };

    /// <summary>
    /// The cross sections a wall's crossSection may carry. A value outside
    /// these reads as not_read.
    /// </summary>
    internal static readonly IReadOnlySet<string> CrossSections = new HashSet<string>(StringComparer.Ordinal)
    {
        "Vertical",
        "SingleSlanted",
        "Tapered",
    };

    /// <summary>
    /// Builds the assembly object from the wall and its type.
    /// </summary>
    internal static JsonObject Assembly(JsonObject wall, JsonObject wallType) =>
        new()
        {
            [nameof(wall)] = wall,
            [nameof(wallType)] = wallType,
        };

    /// <summary>
    /// The answer for a wall whose reading holds no instance record: the
    /// type's own record, and the named reason the wall is not present.
    /// </summary>
    internal static JsonObject TypeOnlyAssembly(JsonObject wallType) =>
        new()
        {
            ["wall"] = null,
            ["wallUnavailable"] = TypeOnly,
            [nameof(wallType)] = wallType,
        };

    /// <summary>
    /// What a type with no compound structure states: no layers, and each
    /// structure field carries no_compound_structure rather than a value.
    /// </summary>
    internal static void WithoutCompoundStructure(Obj type)
    {
        // layers is a value, not a reason: the empty array is how a structureless type answers. A
        // null here would make Finish throw, since layers is not in WallTypeEmptyAllowed.
        type.Set("layers", new JsonArray());

        // Only the structure fields and widthFt are covered. Identity, fireRatingText and the
        // documentation codes must still be set by the caller, or Finish throws for them.
        foreach (var field in new[]
        {
            "firstCoreIndex",
            "lastCoreIndex",
            "exteriorShellCount",
            "interiorShellCount",
            "endCapCode",
            "openingWrappingCode",
            "structuralMaterialIndex",
            "variableLayerIndex",
            "isVerticallyCompound",
            "isVerticallyHomogeneous",
            "regionCount",
            "sweepRevealCount",
            "widthFt",
        })
        {
            // Unread drops any value set earlier, so calling this after the structure fields were
            // filled still leaves each under no_compound_structure.
            type.Unread(field, NoCompoundStructure);
        }
    }

    /// <summary>
    /// The wall's height, in feet. A surface whose height cannot be taken
    /// reports null and states why, rather than completing itself with a
    /// number that says nothing about the model.
    /// </summary>
    /// <returns>
    /// The height, or a null height and the reason there is none: a value
    /// the height is built from is missing (height_parameter_missing), or
    /// the height is non-finite or not positive (height_not_positive).
    /// </returns>
    internal static (double? HeightFt, string? HeightUnavailable) Height(
        bool topConnected,
        double? topElevationFt,
        double? topOffsetFt,
        double? baseElevationFt,
        double? baseOffsetFt,
        double? unconnectedHeightFt)
    {
        // A connected surface is the difference between its top and its
        // base. An unconnected one has no top level, so its height is the
        // unconnected height it serves.
        var height = topConnected
            ? topElevationFt + topOffsetFt - (baseElevationFt + baseOffsetFt)
            : unconnectedHeightFt;

        // The arithmetic is lifted over nullable doubles, so any one null operand makes height
        // null. On a connected surface, missing any of the four inputs lands here. On an
        // unconnected one, only a missing unconnected height does.
        if (height is null)
        {
            return (null, HeightParameterMissing);
        }

        // NaN, infinities, zero and negatives all fall to height_not_positive. For example, top 10
        // + 0 minus (base 12 + 0) gives -2, which is rejected. Top 10 + 2 minus (0 + 1) gives 11,
        // which is served.
        return double.IsFinite(height.Value) && height > 0
            ? (height, null)
            : (null, HeightNotPositive);
    }

    /// <summary>A point in world feet.</summary>
    internal static JsonObject Point(double x, double y, double z) =>
        new()
        {
            ["xFt"] = x,
            ["yFt"] = y,
            ["zFt"] = z,
        };

    /// <summary>A vector in the world.</summary>
    internal static JsonObject Vector(double x, double y, double z) =>
        new()
        {
            ["x"] = x,
            ["y"] = y,
            ["z"] = z,
        };

    /// <summary>
    /// A pair of feet, lower first, whatever order they were given in.
    /// </summary>
    internal static JsonArray Extent(double a, double b) => new() { Math.Min(a, b), Math.Max(a, b) };

    /// <summary>
    /// Element ids, as the integers Revit carries them.
    /// </summary>
    internal static JsonArray Ids(IEnumerable<long> ids) =>
        new(ids.Select(i => (JsonNode?)i).ToArray());

    /// <summary>
    /// Maps a Revit Curve's managed type name to the wall's curve kind: a
    /// line, an arc, an ellipse, or other.
    /// </summary>
    internal static string CurveKind(string curveTypeName) => curveTypeName switch
    {
        "Line" => "line",
        "Arc" => "arc",
        "Ellipse" => "ellipse",
        _ => "other",
    };

    /// <summary>
    /// The served API version: the sub version number where it extends
    /// the version number, the version number otherwise.
    /// </summary>
    internal static string ApiVersion(string versionNumber, string subVersionNumber) =>
        string.IsNullOrWhiteSpace(subVersionNumber) || !subVersionNumber.StartsWith(versionNumber, StringComparison.Ordinal) || subVersionNumber.Length <= versionNumber.Length
            ? versionNumber
            : subVersionNumber;

    /// <summary>
    /// The year a served apiVersion names, for choosing a parameter name.
    /// Zero when the form reads no leading year.
    /// </summary>
    internal static int Major(string apiVersion)
    {
        // "2025.1" reads as 2025. Text with no numeric leading segment, including the empty
        // string, gives 0. Zero then selects the pre-2026 parameter names, and HasLayerPriority
        // returns false.
        var year = apiVersion.Split('.')[0];
        // The invariant culture keeps the parse independent of the host machine's regional
        // settings.
        return int.TryParse(year, NumberStyles.Integer, CultureInfo.InvariantCulture, out var major) ? major : 0;
    }

    /// <summary>
    /// The assembly code parameter's name for a host year: the old name
    /// before 2026, the new one from 2026.
    /// </summary>
    internal static string AssemblyCodeParam(string apiVersion) =>
        Major(apiVersion) < 2026 ? "UNIFORMAT_CODE" : "ASSEMBLY_CODE";

    /// <summary>
    /// The classification parameter's name for a host year: the old name
    /// before 2026, the new one from 2026.
    /// </summary>
    internal static string ClassificationCodeParam(string apiVersion) =>
        Major(apiVersion) < 2026 ? "OMNICLASS_CODE" : "CLASSIFICATION_CODE";

    /// <summary>
    /// A text parameter: the matched parameter's string value, null under
    /// a reason when Revit does not hold the parameter at all, and null
    /// under no reason when it holds an empty string, which on this wire
    /// means empty.
    /// </summary>
    internal static Obj TextParameter(Obj o, string field, bool present, string? text) =>
        present
            ? o.Set(field, string.IsNullOrEmpty(text) ? null : text)
            : o.Unread(field, NotRead);

    /// <summary>
    /// A stacked wall reports its member ids, or not_read when it holds
    /// none. A wall of any other kind reports the empty list.
    /// </summary>
    internal static Obj StackedMemberIds(Obj wall, int kindCode, IReadOnlyCollection<long>? memberIds) =>
        kindCode == StackedKindCode
            ? memberIds is { Count: > 0 }
                ? wall.Set("stackedMemberIds", Ids(memberIds))
                : wall.Unread("stackedMemberIds", NotRead)
            : wall.Set("stackedMemberIds", new JsonArray());

    /// <summary>
    /// A wall's hosted openings, in the order they were read.
    /// </summary>
    /// <returns>
    /// The openings, or a null list and the reason there are none: the
    /// reading that reported them did not run at all.
    /// </returns>
    internal static Obj Openings(Obj wall, IReadOnlyList<OpeningRead>? reads)
    {
        // null means the opening reading never ran and is reported as not_read. An empty list is a
        // real answer and becomes an empty array below.
        if (reads is null)
        {
            return wall.Unread("openings", NotRead);
        }

        var array = new JsonArray();
        // Output order is the input order. Opening calls Finish, so one malformed opening throws
        // for the whole wall.
        foreach (var read in reads)
        {
            array.Add(Opening(read));
        }

        return wall.Set("openings", array);
    }

    /// <summary>
    /// One hosted opening's object: its identity and type, the declared
    /// extents or the reason they are absent, the measured cut where it
    /// was measured, and the host wall.
    /// </summary>
    internal static JsonObject Opening(OpeningRead read)
    {
        var o = new Obj()
            .Set("insertId", read.InsertId)
            .Set("uniqueId", read.UniqueId)
            .Set("openingType", read.OpeningType);

        // Both declared extents must be present to be served. If either is missing, both go unread
        // under the same reason, so U and V never disagree.
        if (read.DeclaredU is { } declaredU && read.DeclaredV is { } declaredV)
        {
            o.Set("declaredUFt", Extent(declaredU.Min, declaredU.Max))
                .Set("declaredVFt", Extent(declaredV.Min, declaredV.Max));
        }
        else
        {
            // A supplied reason must be one of Reasons, or Unread throws. Without one, the extents
            // default to not_measured.
            var reason = read.DeclaredUnavailable ?? NotMeasured;
            o.Unread("declaredUFt", reason).Unread("declaredVFt", reason);
        }

        // A cut is served only with both the flag true and extents present. Extent orders each
        // pair, so start and end may arrive either way round.
        if (read.CutMeasured == true && read.Cut is { } cut)
        {
            o.Set("cutMeasured", true)
                .Set("cutUFt", Extent(cut.UStart, cut.UEnd))
                .Set("cutVFt", Extent(cut.VStart, cut.VEnd))
                .Set("cutWFt", Extent(cut.WStart, cut.WEnd));
        }
        else
        {
            // An unknown measurement state stays null, and any other unserved cut reports false.
            // The cut extents are null with no reason, which OpeningEmptyAllowed permits.
            o.Set("cutMeasured", read.CutMeasured is null ? null : false)
                .Set("cutUFt", null)
                .Set("cutVFt", null)
                .Set("cutWFt", null);
        }

        // hostWallId may not be a bare null, since it is not in OpeningEmptyAllowed, so absence
        // must carry not_read.
        if (read.HostWallId is { } host)
        {
            o.Set("hostWallId", host);
        }
        else
        {
            o.Unread("hostWallId", NotRead);
        }

        return o.Finish(OpeningFields, OpeningEmptyAllowed);
    }

    /// <summary>
    /// The opening's type by its category: door first, then window, then
    /// a generic void for a wall opening, and null for anything else.
    /// </summary>
    internal static string? OpeningType(bool isDoor, bool isWindow, bool isWallOpening)
    {
        // Door is checked first, so an element flagged as both door and window reports as a door.
        if (isDoor)
        {
            return "door";
        }
        if (isWindow)
        {
            return "window";
        }
        // A null here is written as openingType without a reason. Because openingType is not in
        // OpeningEmptyAllowed, Opening's Finish throws for such an insert.
        return isWallOpening ? "generic_void" : null;
    }

    /// <summary>
    /// crossSection is served verbatim when it is one of the known cross
    /// sections, and unread under not_read otherwise.
    /// </summary>
    internal static Obj CrossSection(Obj o, string? memberName) =>
        memberName is not null && CrossSections.Contains(memberName)
            ? o.Set("crossSection", memberName)
            : o.Unread("crossSection", NotRead);

    /// <summary>
    /// One layer's material class and structural asset class: null for a
    /// layer with no material, not_read where the material was not found,
    /// and the structural asset's class, null where there is no asset and
    /// not_read where its class was not read.
    /// </summary>
    internal static Obj LayerMaterial(
        Obj layer,
        bool hasMaterial,
        bool materialFound,
        string? materialClass,
        bool hasStructuralAsset,
        string? structuralAssetClass)
    {
        // No material at all is an explicit empty answer, allowed by LayerEmptyAllowed. It is not
        // a failed read.
        if (!hasMaterial)
        {
            return layer.Set("materialClass", null)
                .Set("structuralAssetClass", null);
        }

        // The layer names a material that could not be found, so both classes are unknown rather
        // than empty.
        if (!materialFound)
        {
            return layer.Unread("materialClass", NotRead)
                .Unread("structuralAssetClass", NotRead);
        }

        // materialClass may be null here without a reason, which LayerEmptyAllowed permits.
        layer.Set("materialClass", materialClass);
        // A found material with no structural asset answers null, meaning none.
        if (!hasStructuralAsset)
        {
            return layer.Set("structuralAssetClass", null);
        }

        // The asset exists but its class was not read, so not_read keeps this apart from the
        // no-asset null above.
        return structuralAssetClass is null
            ? layer.Unread("structuralAssetClass", NotRead)
            : layer.Set("structuralAssetClass", structuralAssetClass);
    }

    /// <summary>
    /// Whether a host reports a layer priority: 2026 and later.
    /// </summary>
    internal static bool HasLayerPriority(string apiVersion) => Major(apiVersion) >= 2026;

    /// <summary>
    /// One object of the wire, held while it is being built so that a
    /// field is never left implicit.
    ///
    /// A field is set with its value, or with the reason its value is
    /// absent, and <see cref="Finish"/> refuses to write an object in which
    /// a field is missing, unexpected, or null without being allowed to be.
    /// </summary>
    internal sealed class Obj
    {
        /// <summary>
        /// A name lives in at most one of these two dictionaries, because Set and Unread each
        /// remove it from the other. The last call for a name wins.
        /// </summary>
        private readonly Dictionary<string, JsonNode?> _values = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _reasons = new(StringComparer.Ordinal);

        /// <summary>
        /// Sets the field's value, clearing any reason set before.
        /// </summary>
        internal Obj Set(string name, JsonNode? value)
        {
            _reasons.Remove(name);
            _values[name] = value;
            return this;
        }

        /// <summary>
        /// Sets the field's reason for being absent, clearing any value set
        /// before.
        /// </summary>
        internal Obj Unread(string name, string reason)
        {
            // Checking here makes a misspelt reason fail at the call that wrote it, not later in
            // Finish.
            if (!WallAssemblyWire.Reasons.Contains(reason))
            {
                throw new ArgumentException($"'{reason}' is not a read_wall_assembly reason", nameof(reason));
            }

            _values.Remove(name);
            _reasons[name] = reason;
            return this;
        }

        /// <summary>
        /// The object to send: each name as its value, or as null under its
        /// Unavailable sibling's reason. Anything built with a field
        /// missing, unexpected, or unexplained is a bug and throws.
        /// </summary>
        internal JsonObject Finish(IReadOnlyList<string> order, IReadOnlySet<string> emptyAllowed)
        {
            // Stray names are reported before any missing field, so an unexpected key is named
            // even when required fields are also absent.
            var stray = _values.Keys.Concat(_reasons.Keys).Where(k => !order.Contains(k)).ToList();
            if (stray.Count > 0)
            {
                throw new InvalidOperationException(
                    $"read_wall_assembly: unexpected field(s) {string.Join(", ", stray)}");
            }

            // Keys are emitted in the order of the given list, not in the order they were set.
            var result = new JsonObject();
            foreach (var name in order)
            {
                if (_reasons.TryGetValue(name, out var reason))
                {
                    result[name] = null;
                    // The sibling key is the field name plus "Unavailable", for example heightFt
                    // becomes heightFtUnavailable. It is written immediately after its null field.
                    result[name + "Unavailable"] = reason;
                    continue;
                }

                // A field that was neither set nor marked unread is a construction error, never a
                // silent omission.
                if (!_values.TryGetValue(name, out var value))
                {
                    throw new InvalidOperationException($"read_wall_assembly: '{name}' was never read or marked unread");
                }

                // A null with no reason reads as an explicit answer
                // downstream, so it is allowed only where the field may
                // be empty.
                if (value is null && !emptyAllowed.Contains(name))
                {
                    throw new InvalidOperationException(
                        $"read_wall_assembly: '{name}' is null with no reason, and Revit does not hold it as empty");
                }

                // Non-null values are attached to this result as their parent. A System.Text.Json
                // node can have only one parent, so a second Finish on the same Obj throws for
                // those values.
                result[name] = value;
            }

            return result;
        }
    }

    /// <summary>
    /// One hosted opening's raw readings, before wire shaping.
    /// </summary>
    internal sealed record OpeningRead(
        long InsertId,
        string UniqueId,
        string? OpeningType,
        (double Min, double Max)? DeclaredU,
        (double Min, double Max)? DeclaredV,
        string? DeclaredUnavailable,
        bool? CutMeasured,
        OpeningExtents.Extent? Cut,
        long? HostWallId);
}
