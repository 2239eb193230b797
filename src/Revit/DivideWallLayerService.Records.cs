/*
 * Holds the records the wall-layer divide service passes between its steps. Run keeps one
 * qualified command's state, which is filled in as the divide moves from its pending start to the
 * parts found afterwards.
 */
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

internal static partial class DivideWallLayerService
{
    internal sealed partial record Found
    {
        /// <summary>
        /// Lets callers unpack a Found positionally into its seven values in this fixed order, so
        /// adding or reordering one means changing this signature and every caller that
        /// deconstructs it.
        /// </summary>
        public void Deconstruct(
            out Wall Wall, out IReadOnlyList<Part> Leaves, out IReadOnlyList<PartMaker> Makers,
            out IReadOnlyList<DivideWallLayerPlan.Joint> StoredOurs,
            out IReadOnlyDictionary<string, ElementId> CurveByJointId, out int ForeignJoints,
            out DivideWallLayerPlan.LayerFacts Actual)
        {
            Wall = this.Wall;
            Leaves = this.Leaves;
            Makers = this.Makers;
            StoredOurs = this.StoredOurs;
            CurveByJointId = this.CurveByJointId;
            ForeignJoints = this.ForeignJoints;
            Actual = this.Actual;
        }
    }

    private sealed record ReconcilePlan(
        DivideWallLayerPlan.JointDiff Diff, bool Recreate, DivideWallLayerPlan.Counts Counts);

    /// <summary>
    /// MadeIds and MadeMakerIds default to null, so a result that created nothing can leave them
    /// out.
    /// </summary>
    internal sealed record Applied(
        long ElementId, DivideWallLayerResult Result,
        IReadOnlyList<long>? MadeIds = null, IReadOnlyList<long>? MadeMakerIds = null);
    private sealed record Qualified(
        int Index, ElementCommand Cmd, DivideWallLayerRow Row, Wall Wall,
        DivideWallLayerPlan.LayerFacts Actual);

    /// <summary>
    /// Q is fixed at construction. Before starts as an empty set, and Pending and After stay null
    /// until a later step assigns them.
    /// </summary>
    private sealed class Run(Qualified q)
    {
        internal Qualified Q { get; } = q;
        internal PendingDivide? Pending { get; set; }
        internal HashSet<long> Before { get; set; } = new();
        internal Found? After { get; set; }
    }

    /// <summary>The state DivideStart hands DivideFinish.</summary>
    private sealed record PendingDivide(
        DivideWallLayerRow Row, Wall Wall, long LeafId, IReadOnlyList<DivideWallLayerPlan.Joint> Joints,
        ElementId? MakerId, HashSet<long> MakersBefore);
    private sealed record StampOutcome(
        int Stamped, List<DividePieceElement> Changed, List<DivideBoundaryExtent> Boundary,
        List<string> Kept);
}
