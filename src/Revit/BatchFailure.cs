using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// The per-element failure → taxonomy-coded failure detail translation, with the
/// family-establishment verdict a first-class input (precedence: marker code →
/// family declined → classifier). Per-element by construction: one element's
/// failure leaves its siblings untouched.
/// </summary>
internal static class BatchFailure
{
    internal static FailureDetail From(
        int index, ElementCommand elem, Exception ex)
    {
        var family = FamilyDeclinedException.Unwrap(ex);
        var marker = BatchElementException.Unwrap(ex);
        // Precedence: a marker's code, then "family_declined", then the classifier. The family is
        // unwrapped even when a marker exists, so its fields are still reported.
        var code = marker?.Code ?? (family is null ? null : "family_declined")
                   ?? RevitFailureClassifier.Classify(ex);
        // Candidates are passed only when non-empty. When a family verdict exists, the loaded flag
        // comes from its near-miss even if that value is null.
        return new FailureDetail(index, elem.Action, ex.Message, code,
            elem.BimElementId, elem.Label,
            family?.FamilyRequested ?? marker?.FamilyRequested,
            family?.Kind, family is null ? null : "declined",
            family?.NearMiss?.Candidates is { Count: > 0 } candidates ? candidates : null,
            family?.NearMiss?.Total,
            family is not null ? family.NearMiss?.RequestedFamilyIsLoaded
            : marker?.FamilyRequestedIsLoaded, marker?.Detail);
    }
}
