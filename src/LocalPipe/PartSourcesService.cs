using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

// The Revit half of read_part_sources: for each id, the source elements of the part.
internal static class PartSourcesService
{
    /// <summary>
    /// One row per part with its source element ids (and each source's category), plus the ids that
    /// are not parts of this document.
    /// </summary>
    internal static Dictionary<string, object?> Read(Document doc, IReadOnlyList<long> partIds)
    {
        var parts = new List<Dictionary<string, object?>>(partIds.Count);
        var notParts = new List<long>();
        foreach (var id in partIds)
        {
            if (doc.GetElement(new ElementId(id)) is not Part part)
            {
                notParts.Add(id);
                continue;
            }
            var sources = part.GetSourceElementIds()
                .Select(link => link.HostElementId)
                .Where(sourceId => sourceId != null)
                .Select(sourceId => new Dictionary<string, object?>
                {
                    ["elementId"] = sourceId.Value,
                    ["category"] = doc.GetElement(sourceId)?.Category?.Name,
                })
                .ToList();
            parts.Add(new Dictionary<string, object?>
            {
                ["partId"] = id,
                ["excluded"] = part.Excluded,
                ["sources"] = sources,
            });
        }
        return new Dictionary<string, object?> { ["parts"] = parts, ["notParts"] = notParts };
    }
}
