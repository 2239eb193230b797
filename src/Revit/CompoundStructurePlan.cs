using System;
using System.Collections.Generic;
using System.Linq;
using Dralelor.RevitPlugin.LocalPipe;

namespace Dralelor.RevitPlugin.Revit
{
    /// Pure, engine-free checks for editing a wall type's compound structure.
    internal static class CompoundStructurePlan
    {
        /// A wall type used by more than one wall is refused: editing its layers would change every
        /// wall of that type.
        internal static Gate Classify(string typeName, int wallsOfType)
        {
            // Zero or one wall passes with no refusal. The kind is still Destructive and the count
            // is carried along.
            if (wallsOfType <= 1)
                return new Gate(null, WriteKind.Destructive, wallsOfType);

            return new Gate(
                $"Wall type '{typeName ?? "?"}' is used by {wallsOfType} walls. Editing its layers would change " +
                "all of them, and a shared type is never edited in place: duplicate the type and edit the copy.",
                WriteKind.Destructive, wallsOfType);
        }

        /// Same-structure key. Shell cuts participate: two walls that agree on their layers but cut the
        /// shells differently get different keys.
        internal static string StructureKey(
            IEnumerable<(double Thickness, int Function, long MaterialId)> layers,
            int exteriorShells, int interiorShells, int structuralIndex)
        {
            return FormattableString.Invariant($"{string.Join(";",
                layers.Select(l => $"{Math.Round(l.Thickness, 7)}.{l.Function}.{l.MaterialId}"))}|shell{exteriorShells},{interiorShells}|struct{structuralIndex}");
        }

        internal static string LayerError(
            int index,
            double thicknessFt,
            string function,
            IReadOnlySet<string> validFunctions)
        {
            // A membrane layer may be zero-wide; every other layer must be thicker than zero.
            bool membrane = string.Equals(function, "MembraneLayer", StringComparison.OrdinalIgnoreCase);

            // A membrane may be exactly 0 but not negative.
            if (membrane ? thicknessFt < 0 : thicknessFt <= 0)
                return $"Layer {index} has invalid thickness: {thicknessFt} ft (must be " +
                    (membrane ? ">= 0 for a membrane)" : "> 0)");

            // Whether a function is valid depends on the set's own comparer, not on the
            // case-insensitive membrane test.
            if (!validFunctions.Contains(function))
                return $"Layer {index} has invalid function: '{function}'. " +
                    $"Valid values: {string.Join(", ", validFunctions)}";

            return null;
        }

        internal readonly record struct Gate(string Refusal, WriteKind Kind, int AffectedCount);

        /// Pure shell-cut half of the gate.
        internal readonly record struct Shells(
            int? ExteriorShellCount, int? InteriorShellCount, int? StructuralMaterialIndex)
        {
            /// Whether the request sent any of the three; none sent is no shell change.
            internal bool Any =>
                ExteriorShellCount.HasValue || InteriorShellCount.HasValue || StructuralMaterialIndex.HasValue;
        }

        internal static string ShellError(int layerCount, Shells shells)
        {
            // Missing counts count as zero shells.
            int exterior = shells.ExteriorShellCount ?? 0;
            int interior = shells.InteriorShellCount ?? 0;
            if (exterior < 0)
                return $"exteriorShellCount must be >= 0 (got {exterior}).";
            if (interior < 0)
                return $"interiorShellCount must be >= 0 (got {interior}).";
            // At least one core layer must remain. For example, 3 layers allow at most 2 shell
            // layers, and 0 layers fail for any counts.
            if (exterior + interior > layerCount - 1)
                return $"exteriorShellCount {exterior} + interiorShellCount {interior} leave no core layer in {layerCount} " +
                    $"layer{(layerCount == 1 ? "" : "s")}: the shells may hold at most {layerCount - 1}.";
            // A null index skips both index checks.
            if (shells.StructuralMaterialIndex is int structural &&
                (structural < 0 || structural >= layerCount))
                return $"structuralMaterialIndex {structural} names no layer: there are {layerCount} (0..{layerCount - 1}).";
            // Only a core layer may define the structural material.
            if (shells.StructuralMaterialIndex is int structuralIndex &&
                (structuralIndex < exterior || structuralIndex > layerCount - 1 - interior))
                return $"structuralMaterialIndex {structuralIndex} is a shell layer: only a core layer " +
                    $"({exterior}..{layerCount - 1 - interior}) may define the structural material.";
            return null;
        }
    }
}
