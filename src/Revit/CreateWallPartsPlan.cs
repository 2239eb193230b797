using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// The pure half of <see cref="CreateWallPartsService" />: the per layer Part count.
/// No <c>Document</c>, no wire.
/// </summary>
internal static class CreateWallPartsPlan
{
    /// <summary>One <c>CreateWallPartsLayer</c> per layer the Parts fall in, in layer order, with
    /// its Part count.
    /// <para>
    /// Input is a value stream, it has one element per Part, holding the index of the layer that
    /// Part was classified into.
    /// </para>
    /// </summary>
    internal static List<CreateWallPartsLayer> LayerRows(IEnumerable<int> layerOfEachPart) =>
        layerOfEachPart
            .GroupBy(index => index)
            .OrderBy(g => g.Key)
            .Select(g => new CreateWallPartsLayer(g.Key, g.Count()))
            .ToList();
}
