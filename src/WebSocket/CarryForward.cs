namespace Dralelor.RevitPlugin.WebSocket;

/// <summary>
/// Action names of the carry-forward pseudo-rows of a batch reply: rows that make no model element
/// and so carry no provenance stamp.
/// </summary>
internal static class CarryForward
{
    /// <summary>A row carried forward from a prior apply.</summary>
    internal const string Action = "carry_forward";

    /// <summary>A carried-forward row whose element was removed.</summary>
    internal const string RemovedAction = "carry_forward_removed";

    /// <summary>A carried-forward row the classifier alone desisted from.</summary>
    internal const string ClassifierOnlyDesistedAction = "carry_forward_classifier_desisted";
}
