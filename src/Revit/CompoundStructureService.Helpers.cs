using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;
using Revit.Async;

// Small domain helpers for CompoundStructureService, split to keep the service
// class within the function-length rule.
namespace Dralelor.RevitPlugin.Revit
{
    public static partial class CompoundStructureService
    {
        /// <summary>Fingerprint of a compound structure, compared before and after an edit.</summary>
        private static string? KeyOf(CompoundStructure? cs) =>
            cs != null
                ? CompoundStructurePlan.StructureKey(
                    Enumerable.Select(cs.GetLayers(),
                        l => (l.Width, (int)l.Function, l.MaterialId?.Value ?? -1L)),
                    cs.GetNumberOfShellLayers(ShellLayerType.Exterior),
                    cs.GetNumberOfShellLayers(ShellLayerType.Interior),
                    cs.StructuralMaterialIndex)
                : null;

        /// <summary>
        /// Applies the requested exterior/interior shell counts and structural
        /// material index onto the compound structure. The structural index is
        /// pre-checked with CanLayerBeStructuralMaterial. Any failure
        /// propagates to the caller's catch, which rolls back.
        /// </summary>
        private static void ApplyShells(CompoundStructure cs, CompoundStructurePlan.Shells shells)
        {
            // A count left null keeps the structure's existing value.
            if (shells.ExteriorShellCount is { } ext)
            {
                cs.SetNumberOfShellLayers(ShellLayerType.Exterior, ext);
            }

            if (shells.InteriorShellCount is { } inner)
            {
                cs.SetNumberOfShellLayers(ShellLayerType.Interior, inner);
            }

            if (shells.StructuralMaterialIndex is { } idx)
            {
                // Surface a refused structural layer as a domain error.
                if (!cs.CanLayerBeStructuralMaterial(idx))
                {
                    throw new InvalidOperationException(
                        $"Revit refuses layer {idx} as the structural material layer " +
                        $"(CanLayerBeStructuralMaterial is false); nothing was changed.");
                }
                // Reached only for an index that Revit accepts as structural.
                cs.StructuralMaterialIndex = idx;
            }
        }

        /// <summary>
        /// The set_compound_structure command a frame carries, or null when it cannot be read or
        /// carries no request id a reply could be about.
        /// </summary>
        internal static SetCompoundStructureCommand? TryParse(System.Text.Json.JsonElement root)
        {
            try
            {
                var cmd = System.Text.Json.JsonSerializer.Deserialize<SetCompoundStructureCommand>(root);
                return string.IsNullOrWhiteSpace(cmd?.RequestId) ? null : cmd;
            }
            catch (System.Text.Json.JsonException ex)
            {
                Trace.TraceWarning($"[CompoundStructureService] Unreadable set_compound_structure frame: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// A layer's result as the resolution plan decided it: the document's material (id, own
        /// name, how it matched) or none, with the reason.
        /// </summary>
        private static LayerResult LayerResultOf(
            int index, LayerDefinition layer, MaterialResolutionPlan.Resolution res) =>
            new(index,
                res.MaterialId.HasValue,
                res.MaterialName,
                res.MaterialId,
                res.MaterialId is long id
                    ? new ResolvedMaterial(id, res.MaterialName ?? "", res.MatchedBy ?? "")
                    : null,
                res.Reason);

        /// <summary>Count Wall instances referencing this WallType.</summary>
        internal static int CountWallsOfType(Document doc, long wallTypeId) =>
            new FilteredElementCollector(doc)
                .OfClass(typeof(Wall))
                .WhereElementIsNotElementType()
                .Count(e => e.GetTypeId().Value == wallTypeId);

        /// <summary>
        /// Fetches materials (one pass) and resolves each layer's request.
        /// Fuzzy matches are logged so a requested name is never silently swapped.
        /// </summary>
        internal static (IReadOnlyList<MaterialResolutionPlan.Resolution>? Resolutions, string? Error)
            ResolveMaterials(Document doc, IReadOnlyList<LayerDefinition> layers)
        {
            // Every material in the document is collected in one pass. Each layer is then resolved
            // against this list as Id and name candidates.
            var byId = new FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.Material))
                .Cast<Autodesk.Revit.DB.Material>()
                .Select(m => new MaterialResolutionPlan.Candidate(m.Id.Value, m.Name))
                .ToList();

            // Item1 holds the resolutions and Item2 the error; either one may be null.
            var result = MaterialResolutionPlan.ResolveAll(Requests(layers), byId);
            var resolutions = result.Item1;
            var error = result.Item2;
            if (resolutions != null)
            {
                // Position i is read as layer i, so resolutions must come back in layer order.
                foreach (var (r, i) in resolutions.Select((x, i) => (x, i)))
                {
                    // Only fuzzy matches are logged, showing the requested name next to the
                    // material actually chosen.
                    if (r.MatchedBy == "fuzzy")
                    {
                        Trace.TraceInformation(
                            $"[CompoundStructureService] layer {i}: fuzzy match '{layers[i].MaterialName}' -> " +
                            $"'{r.MaterialName}' (Id={r.MaterialId})");
                    }
                }
            }
            return (resolutions, error);
        }

        /// <summary>
        /// Projects each layer to its (declared material Id, material name) request.
        /// </summary>
        internal static IReadOnlyList<(long? declaredId, string? name)> Requests(IReadOnlyList<LayerDefinition> layers) =>
            Enumerable.ToList(Enumerable.Select(layers, l => (l.MaterialId, l.MaterialName)));

        /// <summary>
        /// Lower-cased so it matches the case-insensitive ValidFunctions check. ThermalAirLayer and
        /// Insulation map to the same assignment, so they can't be told apart once written.
        /// </summary>
        private static MaterialFunctionAssignment ParseFunction(string function) =>
            function.ToLowerInvariant() switch
            {
                "finish1" => MaterialFunctionAssignment.Finish1,
                "finish2" => MaterialFunctionAssignment.Finish2,
                "structure" => MaterialFunctionAssignment.Structure,
                "insulation" => MaterialFunctionAssignment.Insulation,
                "thermalairlayer" => MaterialFunctionAssignment.Insulation,
                "substrate" => MaterialFunctionAssignment.Substrate,
                "membranelayer" => MaterialFunctionAssignment.Membrane,
                _ => throw new ArgumentException($"Unrecognized layer function: '{function}'"),
            };
    }
}
