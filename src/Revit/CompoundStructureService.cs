using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Models;
using Revit.Async;

namespace Dralelor.RevitPlugin.Revit
{
    /// <summary>
    /// Compound structure operations: read/write wall type layer stacks.
    /// All Revit API calls MUST run on the Revit main thread.
    /// </summary>
    public static partial class CompoundStructureService
    {
        /// <summary>
        /// Name of the transaction, so one call shows up as a single entry in Revit's undo list
        /// under this label.
        /// </summary>
        internal const string UndoName = "Dralelor: Set Compound Structure";
        /// <summary>
        /// Upper bound on the request's layer count, checked before any Revit API call. A request
        /// with exactly 50 layers is accepted.
        /// </summary>
        private static readonly int MaxLayerCount = 50;

        /// <summary>
        /// Matched case-insensitively. Every name here needs a matching case in ParseFunction;
        /// otherwise a layer passes validation and then throws while the layers are being built.
        /// </summary>
        private static readonly HashSet<string> ValidFunctions = new(
            StringComparer.OrdinalIgnoreCase)
        {
            "Finish1", "Finish2", "Structure", "Insulation",
            "ThermalAirLayer", "Substrate", "MembraneLayer",
        };

        /// <summary>
        /// Replaces the entire compound structure of a wall type.
        /// Returns a <see cref="SetCompoundStructureResponse"/> with layer results
        /// and width verification.
        /// </summary>
        internal static SetCompoundStructureResponse SetLayers(
            Document doc,
            long wallTypeId,
            List<LayerDefinition> layers,
            string requestId,
            IReadOnlyList<MaterialResolutionPlan.Resolution> materials,
            CompoundStructurePlan.Shells shells = default)
        {
            // ── Pre-commit validation (fail fast before any API call) ──────

            if (layers.Count == 0)
            {
                return new SetCompoundStructureResponse(
                    requestId, false, "set_compound_structure_result", false,
                    Error: "At least one layer is required");
            }

            if (layers.Count > MaxLayerCount)
            {
                return new SetCompoundStructureResponse(
                    requestId, false, "set_compound_structure_result", false,
                    Error: $"Too many layers: {layers.Count} (maximum is {MaxLayerCount})");
            }

            // Ids that don't exist and elements that aren't wall types both get this same error.
            if (doc.GetElement(new ElementId(wallTypeId)) is not WallType wallType)
            {
                return new SetCompoundStructureResponse(
                    requestId, false, "set_compound_structure_result", false,
                    Error: $"WallType with ElementId {wallTypeId} not found");
            }

            // Only Basic walls carry an editable layer stack. Curtain and stacked walls stop here.
            if (wallType.Kind != WallKind.Basic)
            {
                return new SetCompoundStructureResponse(
                    requestId, false, "set_compound_structure_result", false,
                    Error: $"CompoundStructure only supported on Basic wall types, " +
                           $"but '{wallType.Name}' is {wallType.Kind}");
            }

            // Stops at the first invalid layer. The 0-based index i is passed so the message can
            // point to that layer.
            for (var i = 0; i < layers.Count; i++)
            {
                var layer = layers[i];
                var err = CompoundStructurePlan.LayerError(
                    i, layer.ThicknessFt, layer.Function, ValidFunctions);
                if (err != null)
                {
                    return new SetCompoundStructureResponse(
                        requestId, false, "set_compound_structure_result", false,
                        Error: err);
                }
            }

            // Shells are only validated/applied when the request asks for
            // them; the default request path never touches CompoundStructure
            // shell counts.
            if (shells.Any)
            {
                var shellError = CompoundStructurePlan.ShellError(layers.Count, shells);
                if (shellError != null)
                {
                    return new SetCompoundStructureResponse(
                        requestId, false, "set_compound_structure_result", false,
                        Error: shellError);
                }
            }

            // ResolveMaterials always returns one entry per layer; anything else
            // is a caller bug — fail loud instead of silently skipping material
            // assignment.
            if (materials.Count != layers.Count)
            {
                return new SetCompoundStructureResponse(
                    requestId, false, "set_compound_structure_result", false,
                    Error: $"{materials.Count} material resolutions for {layers.Count} layers");
            }

            var compoundLayers  = new List<CompoundStructureLayer>();
            var layerResults    = new List<LayerResult>();

            foreach (var (layer, index) in layers.Select((l, i) => (l, i)))
            {
                // Layer semantics are validated above; the throw is a defense-in-depth guard.
                var matFunc = ParseFunction(layer.Function);
                // The resolution at position index belongs to layer index.
                var res = materials[index];

                // A layer with no resolved material gets InvalidElementId and is written without a
                // material.
                compoundLayers.Add(new CompoundStructureLayer(
                    layer.ThicknessFt,
                    matFunc,
                    res.MaterialId.HasValue ? new ElementId(res.MaterialId.Value) : ElementId.InvalidElementId));

                // Per-layer results come from the request and the resolution plan. They are not
                // read back from Revit after the commit.
                layerResults.Add(LayerResultOf(index, layer, res));
            }

            // ── Transaction ───────────────────────────────────────────────

            // Fingerprint BEFORE the edit so it can be compared with the
            // structure read back after the commit.
            var structKeyBefore = KeyOf(wallType.GetCompoundStructure());

            // The failure options have to be set before Start() to apply to this transaction.
            using var transaction = new Transaction(doc, UndoName);
            var failOpts = transaction.GetFailureHandlingOptions();
            failOpts.SetFailuresPreprocessor(new BatchFailureHandler(null, false));
            // After a rollback, Revit clears the failure messages it posted, so a rejected
            // structure leaves none behind.
            failOpts.SetClearAfterRollback(true);
            transaction.SetFailureHandlingOptions(failOpts);

            transaction.Start();
            try
            {
                var cs = wallType.GetCompoundStructure();
                if (cs == null)
                {
                    // The transaction is already started, so it is rolled back before this early
                    // return.
                    transaction.RollBack();
                    return new SetCompoundStructureResponse(
                        requestId, false, "set_compound_structure_result", false,
                        Error: $"Cannot get CompoundStructure from wall type '{wallType.Name}'");
                }

                // Replaces the whole layer list. Layers that aren't in the request are removed.
                cs.SetLayers(compoundLayers);

                // Optional exterior/interior shell counts and the structural
                // layer index. Shell changes don't alter GetWidth()/total
                // thickness.
                if (shells.Any)
                {
                    // Runs after SetLayers because shell counts and the structural index refer to
                    // positions in the new stack. ShellError checked them against layers.Count.
                    ApplyShells(cs, shells);
                }

                wallType.SetCompoundStructure(cs);

                // Failure handling can still roll back during Commit, so the status is checked
                // afterwards instead of assuming success.
                transaction.Commit();

                // Check if rolled back (invalid structure)
                if (transaction.GetStatus() == TransactionStatus.RolledBack)
                {
                    return new SetCompoundStructureResponse(
                        requestId, false, "set_compound_structure_result", false,
                        Error: "Transaction was rolled back by Revit (invalid layer configuration)");
                }

                // ── Verify result ────────────────────────────────────────

                var readBack = wallType.GetCompoundStructure();
                // Reports a width of 0 if the structure can't be read back.
                var finalWidth = readBack?.GetWidth() ?? 0;
                var matResolved = layerResults.Count(r => r.MaterialResolved);

                Trace.TraceInformation(
                    $"[CompoundStructureService] Set {layers.Count} layers on '{wallType.Name}': " +
                    $"width={finalWidth:F4}ft, {matResolved}/{layers.Count} materials resolved");

                // These shell/index values aren't mirrored by the typed request
                // fields, so only report what this call actually wrote.
                return new SetCompoundStructureResponse(
                    requestId, structKeyBefore != null && structKeyBefore == KeyOf(readBack),
                    "set_compound_structure_result", true,
                    finalWidth, layerResults,
                    ExteriorShellCount: shells.Any ? readBack?.GetNumberOfShellLayers(ShellLayerType.Exterior) : null,
                    InteriorShellCount: shells.Any ? readBack?.GetNumberOfShellLayers(ShellLayerType.Interior) : null,
                    StructuralMaterialIndex: shells.Any ? readBack?.StructuralMaterialIndex : null);
            }
            catch (Exception ex)
            {
                // After Commit the status is no longer Started, so this avoids rolling back a
                // finished transaction.
                if (transaction.GetStatus() == TransactionStatus.Started)
                {
                    transaction.RollBack();
                }
                Trace.TraceError(
                    $"[CompoundStructureService] Failed to set CompoundStructure on '{wallType.Name}': {ex.Message}");
                return new SetCompoundStructureResponse(
                    requestId, false, "set_compound_structure_result", false,
                    Error: ex.Message);
            }
        }
    }
}
