using System.Collections.Generic;
using System.Linq;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// One helper for the `tagIds` / `tagIdsTruncated` report.
/// <para>
/// `tagIds`       — the new tag element ids, capped at <see cref="Cap"/>.
/// `tagIdsTruncated` — whether the real count was larger than the cap.
/// `taggedElementIds` — the element ids that were tagged, also capped at <see cref="Cap"/>.
/// `changedIds`   — all new tag element ids, uncapped.
/// </para>
/// </summary>
internal static class TagIdsReport
{
   public const int Cap = 100;

   public static void AddTo(Dictionary<string, object> result, IReadOnlyList<(long TagId, long ElementId)> created)
   {
      // tagIds and taggedElementIds take the same first Cap entries, so index i pairs a tag with
      // its element.
      result["tagIds"] = created.Take(Cap).Select(c => c.TagId).ToList();
      // With 150 created, both lists hold 100 ids, this is true, and changedIds holds all 150.
      result["tagIdsTruncated"] = created.Count > Cap;
      result["taggedElementIds"] = created.Take(Cap).Select(c => c.ElementId).ToList();
      result["changedIds"] = created.Select(c => c.TagId).ToList();
   }
}
