namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// The batched preflight's verdict, as one value of a small vocabulary.
///
/// These are the literal "preflight" values a consumer branches on.
/// </summary>
public static class PreflightVerdict
{
    public const string Clean = "clean";

    public const string StaleDocumentState = "stale_document_state";

    public const string ExcessiveSyncIdRehoming = "excessive_sync_id_rehoming";

    /// <summary>Decides the verdict from the preflight scan's three counts and the batch size.</summary>
    public static string Decide(int updateCount, int staleCount, int rehomingCount, int batchSize)
    {
        // Stale when at least half the updates are stale, e.g. 3 of 6. It is checked first, so it
        // wins over rehoming. With zero updates it never trips.
        if (updateCount > 0 && staleCount * 2 >= updateCount)
        {
            return StaleDocumentState;
        }

        // Trips when rehomings exceed 5% of the batch: in a batch of 40, 3 trips it and 2 do not.
        // An empty batch never trips.
        if (batchSize > 0 && rehomingCount * 20 > batchSize)
        {
            return ExcessiveSyncIdRehoming;
        }

        return Clean;
    }
}
