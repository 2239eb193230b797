using System.Collections.Generic;
using System.Linq;

namespace Dralelor.RevitPlugin.LocalPipe;

internal static partial class AuditService
{
    // Spatial rule: rooms, areas and spaces that are unplaced (no location) or placed but not
    // enclosed (zero area). Counts are full totals; the id samples are capped at SampleCap.
    private static Dictionary<string, object?> SpatialProblems(Autodesk.Revit.DB.Document doc)
    {
        var rooms = Spatial<Autodesk.Revit.DB.Architecture.Room>(doc);
        var areas = Spatial<Autodesk.Revit.DB.Area>(doc);
        var spaces = Spatial<Autodesk.Revit.DB.Mechanical.Space>(doc);
        return new Dictionary<string, object?>
        {
            // Stored as int: ModelAudit unboxes it into issueCount.
            ["unplacedTotal"] = (int)rooms["unplaced"]! + (int)areas["unplaced"]! + (int)spaces["unplaced"]!,
            ["rooms"] = rooms,
            ["areas"] = areas,
            ["spaces"] = spaces,
        };
    }

    private static Dictionary<string, object?> Spatial<T>(Autodesk.Revit.DB.Document doc)
        where T : Autodesk.Revit.DB.SpatialElement
    {
        var unplaced = new List<long>();
        var notEnclosed = new List<long>();
        int unplacedCount = 0, notEnclosedCount = 0;
        foreach (var s in new Autodesk.Revit.DB.FilteredElementCollector(doc)
                     .OfClass(typeof(T)).Cast<T>())
        {
            if (s.Location is null)
            {
                unplacedCount++;
                if (unplaced.Count < SampleCap) unplaced.Add(s.Id.Value);
            }
            else if (s.Area <= 0)
            {
                notEnclosedCount++;
                if (notEnclosed.Count < SampleCap) notEnclosed.Add(s.Id.Value);
            }
        }
        return new Dictionary<string, object?>
        {
            ["unplaced"] = unplacedCount,
            ["notEnclosed"] = notEnclosedCount,
            ["unplacedSampleIds"] = unplaced,
            ["notEnclosedSampleIds"] = notEnclosed,
        };
    }
}
