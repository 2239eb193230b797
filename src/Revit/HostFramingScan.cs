using System;
using System.Collections.Generic;
using System.Linq;
using HostRead = Dralelor.RevitPlugin.Revit.HostFramingRead;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// One pass over the live host's framing elements: the carriers and the member and piece
/// enumerations, held together so they describe the same model state.
/// </summary>
/// <remarks>
/// <para>Every field is a primitive, a string or a host-read value, so this type holds no
/// reference to a Revit object once returned. The projection into local coordinates is a pure
/// function supplied by the caller.</para>
/// </remarks>
internal sealed record HostFramingScan(
    IReadOnlyList<HostRead.Carrier> Carriers,
    IReadOnlyList<HostFramingScan.ScanMember> Members,
    IReadOnlyList<HostFramingScan.ScanMember> LayerMembers,
    IReadOnlyList<HostFramingScan.ScanPiece> Pieces)
{
    /// <summary>
    /// Project every captured world point into the live host's local frame through
    /// <paramref name="toLocal"/>. Members get both ends projected; pieces get their centre
    /// projected.
    /// </summary>
    internal (List<HostRead.Member> Members, List<HostRead.Member> LayerMembers, List<HostRead.Piece> Pieces)
        Project(Func<HostRead.World, HostFramingEnvelope.Local> toLocal)
        => (Members.Select(m => new HostRead.Member(
                m.ElementId, m.UniqueId, m.Category, m.FamilyName, m.FamilyType,
                m.Start, m.End, toLocal(m.Start), toLocal(m.End), m.SyncId, m.Origin, m.PlanFingerprint,
                m.OwnerRef, m.OffsetFromLevelFt, m.LevelUniqueId)).ToList(),
            LayerMembers.Select(m => new HostRead.Member(
                m.ElementId, m.UniqueId, m.Category, m.FamilyName, m.FamilyType,
                m.Start, m.End, toLocal(m.Start), toLocal(m.End), m.SyncId, m.Origin, m.PlanFingerprint,
                m.OwnerRef, m.OffsetFromLevelFt, m.LevelUniqueId)).ToList(),
            Pieces.Select(p => new HostRead.Piece(
                p.ElementId, p.UniqueId, p.Category, p.Kind, p.Label, p.MaterialName,
                p.BoxMin, p.BoxMax, toLocal(p.Centre), p.SyncId, p.Origin, p.PlanFingerprint,
                p.OwnerRef, p.FillId, p.GenerationId)).ToList());

    /// <summary>An enumerated member row with its start and end in world coordinates.</summary>
    /// <param name="OffsetFromLevelFt">The element's offset from its level where it has one,
    /// else <c>null</c>.</param>
    internal sealed record ScanMember(
        long ElementId, string UniqueId, string Category, string FamilyName, string FamilyType,
        HostRead.World Start, HostRead.World End, string SyncId, string Origin,
        string PlanFingerprint, string OwnerRef,
        double? OffsetFromLevelFt = null, string? LevelUniqueId = null);

    /// <summary>An accepted panel piece with its bounding box and centre in world
    /// coordinates.</summary>
    internal sealed record ScanPiece(
        long ElementId, string UniqueId, string Category, string Kind, string Label,
        string MaterialName, HostRead.World BoxMin, HostRead.World BoxMax, HostRead.World Centre,
        string SyncId, string Origin, string PlanFingerprint, string OwnerRef,
        string? FillId, string? GenerationId);
}
