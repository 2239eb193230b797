using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Two independent extensible-storage schemas live on a Part, each under its own GUID, so writing
/// one stamp never replaces the other.
/// </summary>
internal static class PartLayerStampStorage
{
    internal const string SchemaName = "Dralelor_PartLayerStamp";

    /// <summary>
    /// The shaft-reinforcement hand-off's second channel (layered steel): the
    /// placed part's own fingerprint (Storage.cs) stamped UPON the part as a
    /// string entity. ExportService grounds cx-r hosts by FINGERPRINT, and
    /// since the layered-slab export the Part's own fingerprint is its shaft
    /// PLACEMENT id (shaft:t..:K/N) while the reinforcement that must land on
    /// it names the PLAN id's fingerprint — so the placement pass stamps the
    /// part's original fingerprint here, and ExportService consults this
    /// stamp AFTER a real model-direct match and before path two. Guarded
    /// the SchemaName shape: read-space reinforcement is unchanged.
    /// </summary>
    internal static readonly System.Guid HostFingerprintSchemaGuid
        = new("4cd76d2a-062c-4938-aee6-07aa8cc0eee6");

    internal const string HostFingerprintSchemaName = "Dralelor_PartHostFingerprint";
    private const string FieldFingerprint = "Fingerprint";

    private static Schema HostFingerprintSchema()
    {
        // Reuse a schema already registered in the session rather than building a second
        // definition for the same GUID.
        var existing = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(HostFingerprintSchemaGuid);
        if (existing is not null) return existing;
        var b = new SchemaBuilder(HostFingerprintSchemaGuid);
        b.SetSchemaName(HostFingerprintSchemaName);
        b.SetReadAccessLevel(AccessLevel.Public);
        b.SetWriteAccessLevel(AccessLevel.Public);
        b.AddSimpleField(FieldFingerprint, typeof(string));
        return b.Finish();
    }

    internal static void WriteHostFingerprint(Part part, string fingerprint)
    {
        // A null or empty fingerprint writes nothing, so any stamp already on the part stays as it
        // was.
        if (string.IsNullOrEmpty(fingerprint)) return;
        var e = new Entity(HostFingerprintSchema());
        e.Set(FieldFingerprint, fingerprint);
        // SetEntity replaces an existing entity of the same schema, so stamping again overwrites
        // rather than accumulates.
        part.SetEntity(e);
    }

    internal static string? ReadHostFingerprint(Part part)
    {
        // Reading never registers the schema; if nothing has defined it yet, no part can carry the
        // stamp.
        var schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(HostFingerprintSchemaGuid);
        if (schema is null) return null;
        var e = part.GetEntity(schema);
        // An invalid entity means this part was never stamped.
        return !e.IsValid() ? null : e.Get<string>(FieldFingerprint);
    }

    internal static readonly System.Guid SchemaGuid
        = new("6575de8b-25c5-443a-b776-c7956f754747");

    private const string FieldLayerIndex = "LayerIndex";
    private const string FieldPlanId = "PlanId";
    private const string FieldPieceId = "PieceId";
    private const string FieldTakenUtc = "TakenUtc";

    /// <summary>
    /// These names are also the stored field names, and the prefix picks the spec: "Area…" is area,
    /// "Volume…" is volume, everything else is length. A GUID's field list is fixed once the schema
    /// exists, so adding or renaming a field needs a new GUID.
    /// </summary>
    private static readonly string[] DoubleFields = ["UMin", "UMax", "VMin", "VMax", "AreaSqFt", "VolumeCuFt"];

    private static Schema Schema()
    {
        var existing = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaGuid);
        if (existing is not null) return existing;

        var b = new SchemaBuilder(SchemaGuid);
        b.SetSchemaName(SchemaName);
        b.SetReadAccessLevel(AccessLevel.Public);
        b.SetWriteAccessLevel(AccessLevel.Public);
        b.AddSimpleField(FieldLayerIndex, typeof(int));
        b.AddSimpleField(FieldPlanId, typeof(string));
        b.AddSimpleField(FieldPieceId, typeof(string));
        b.AddSimpleField(FieldTakenUtc, typeof(string));
        // Each double field needs a spec, because Set and Get with a unit require one that matches
        // it.
        foreach (var name in DoubleFields)
            b.AddSimpleField(name, typeof(double)).SetSpec(
                name.StartsWith("Area", System.StringComparison.Ordinal) ? SpecTypeId.Area
                : name.StartsWith("Volume", System.StringComparison.Ordinal) ? SpecTypeId.Volume
                : SpecTypeId.Length);

        return b.Finish();
    }

    internal static void Write(Part part, PartLayerStamp.Snapshot snapshot)
    {
        var e = new Entity(Schema());
        e.Set(FieldLayerIndex, snapshot.LayerIndex);
        e.Set(FieldPlanId, snapshot.PlanId);
        e.Set(FieldPieceId, snapshot.PieceId);
        e.Set(FieldTakenUtc, snapshot.TakenUtc);
        // The unit passed must match the field's spec: feet for the length fields, square feet for
        // area, cubic feet for volume.
        e.Set("UMin", snapshot.UMin, UnitTypeId.Feet);
        e.Set("UMax", snapshot.UMax, UnitTypeId.Feet);
        e.Set("VMin", snapshot.VMin, UnitTypeId.Feet);
        e.Set("VMax", snapshot.VMax, UnitTypeId.Feet);
        e.Set("AreaSqFt", snapshot.AreaSqFt, UnitTypeId.SquareFeet);
        e.Set("VolumeCuFt", snapshot.VolumeCuFt, UnitTypeId.CubicFeet);
        part.SetEntity(e);
    }

    /// <summary>Null when the part carries no stamp on this Revit version.</summary>
    internal static PartLayerStamp.Snapshot? Read(Part part)
    {
        var schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaGuid);
        if (schema is null) return null;
        var e = part.GetEntity(schema);
        // Arguments follow the Snapshot's positional order; reordering the record silently swaps
        // values.
        return !e.IsValid() ? null : new PartLayerStamp.Snapshot(
            e.Get<int>(FieldLayerIndex),
            e.Get<string>(FieldPlanId),
            e.Get<string>(FieldPieceId),
            e.Get<string>(FieldTakenUtc),
            e.Get<double>("UMin", UnitTypeId.Feet),
            e.Get<double>("UMax", UnitTypeId.Feet),
            e.Get<double>("VMin", UnitTypeId.Feet),
            e.Get<double>("VMax", UnitTypeId.Feet),
            e.Get<double>("AreaSqFt", UnitTypeId.SquareFeet),
            e.Get<double>("VolumeCuFt", UnitTypeId.CubicFeet));
    }
}
