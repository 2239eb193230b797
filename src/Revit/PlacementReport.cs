using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Everything a command keeps about the placement it made,
/// without changing a single placement.
/// It stamps the plan fingerprint and audit entry onto the new element, and reads
/// back the family name, the size, and the fingerprint for the reply.
///
/// Each step is best-effort and tells the truth when it can't finish: a stamp that
/// doesn't take is logged, and the reply then reports that nothing was stamped
/// rather than the command failing — the element is placed either way.
/// </summary>
public static class PlacementReport
{
    /// <summary>The placed family, read off the element the command created — never the plan.</summary>
    public readonly record struct FamilyFacts(string FamilyName, string FamilySource);

    /// <summary>
    /// Reads the family the placement actually used: a <see cref="FamilyInstance" />'s
    /// symbol, or the element's type. Empty strings mean the family could not be read —
    /// the command never guesses one.
    /// </summary>
    public static FamilyFacts Describe(Document doc, Element element)
    {
        // Any exception while reading the family is logged and becomes the not-read answer below;
        // it never reaches the command.
        try
        {
            // A family instance is read through its symbol. Any other element, such as a system
            // family, is read through its type element.
            if (element is FamilyInstance fi && fi.Symbol is { } symbol)
            {
                return Facts(symbol.FamilyName, symbol.Name);
            }

            // Elements with no type give InvalidElementId here, and that falls through to the
            // not-read answer.
            var typeId = element.GetTypeId();
            if (typeId != null && typeId != ElementId.InvalidElementId &&
                doc.GetElement(typeId) is ElementType type)
            {
                return Facts(type.FamilyName, type.Name);
            }
        }
        catch (Exception ex)
        {
            // A family named from a guess is worse than no family, and a failure
            // here must not cost the placement it is reporting on — so the reply
            // says "never read" instead of fabricating one.
            System.Diagnostics.Trace.TraceWarning(
                $"[PlacementReport] Could not read the family off element {element.Id.Value}: {ex.Message}. " +
                "The reply reports no family rather than a guessed one.");
        }

        // This is reached when neither a symbol nor a type element was found, or when reading
        // threw. The default value is the not-read answer.
        return default;
    }

    /// <summary>
    /// Stamps the Plan_Fingerprint onto a placed element and, when a fingerprint
    /// was given, its audit entry too.
    /// A stamp that doesn't take is logged rather than rethrown, and the
    /// reply then reports that nothing was stamped — the element stands either
    /// way.
    /// </summary>
    public static void Stamp(Element element, string planFingerprint, string? auditEntry = null)
    {
        // The fingerprint has its own try, so a failed fingerprint write does not stop the audit
        // entry below.
        try
        {
            SharedParameterHelper.WritePlanFingerprint(element, planFingerprint);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"[PlacementReport] Could not stamp the plan fingerprint on element {element.Id.Value}: {ex.Message}. " +
                "The reply will report no fingerprint.");
        }

        // This gates on the fingerprint that was passed in, not on whether it landed. A null or
        // empty fingerprint skips the audit entry even when one was given.
        if (!string.IsNullOrEmpty(planFingerprint))
        {
            // auditEntry may be null here and is passed on as it is.
            StampAuditEntry(element, auditEntry);
        }
    }

    /// <summary>
    /// Stamps the Audit Entry onto an element. A stamp that doesn't take is
    /// logged, like the fingerprint's, and the reply then reports the gap.
    /// </summary>
    public static void StampAuditEntry(Element element, string? auditEntry)
    {
        try
        {
            SharedParameterHelper.WriteAuditEntry(element, auditEntry);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"[PlacementReport] Could not stamp the audit entry on element {element.Id.Value}: {ex.Message}. " +
                "The reply will name the gap.");
        }
    }

    /// <summary>
    /// Stamps the element's identity — its Sync ID and its Origin.
    /// A stamp that does not take is logged rather than rethrown, and the reply
    /// then reports that nothing was stamped — the element stands either way.
    /// </summary>
    public static void StampIdentity(Element element, string elementRef, string origin)
    {
        // Each stamp has its own try, so a failed Sync ID still lets the Origin be written.
        try
        {
            SharedParameterHelper.WriteSyncId(element, elementRef);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"[PlacementReport] Could not stamp the Sync ID on element {element.Id.Value}: {ex.Message}. " +
                "The reply will say syncIdStamped: false.");
        }

        try
        {
            SharedParameterHelper.WriteOrigin(element, origin);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"[PlacementReport] Could not stamp the Origin on element {element.Id.Value}: {ex.Message}. " +
                "The reply will say originStamped: false.");
        }
    }

    /// <summary>
    /// The element's Sync ID, or null when it has none or it
    /// cannot be read.
    /// </summary>
    public static string? ReadSyncId(Element element)
    {
        try
        {
            // A null from a failed read looks the same to the caller as an element with no Sync
            // ID.
            return SharedParameterHelper.ReadSyncId(element);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"[PlacementReport] Could not read the Sync ID off element {element.Id.Value}: {ex.Message}.");
            return null;
        }
    }

    /// <summary>The element's Origin, or null when it has none.</summary>
    public static string? ReadOrigin(Element element)
    {
        try
        {
            return SharedParameterHelper.ReadOrigin(element);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"[PlacementReport] Could not read the Origin off element {element.Id.Value}: {ex.Message}.");
            return null;
        }
    }

    /// <summary>
    /// The Audit_Entry already on an element, or null when it has none or it
    /// cannot be read.
    /// </summary>
    public static string? ReadAuditEntry(Element element)
    {
        try
        {
            return SharedParameterHelper.ReadAuditEntry(element);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"[PlacementReport] Could not read the audit entry off element {element.Id.Value}: {ex.Message}. " +
                "The reply names the gap.");
            return null;
        }
    }

    /// <summary>
    /// The Plan_Fingerprint on an element, or null when it has none.
    ///
    /// For reading an element that is <i>not</i> the one the command placed.
    /// </summary>
    public static string? ReadFingerprint(Element element)
    {
        try
        {
            return SharedParameterHelper.ReadPlanFingerprint(element);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"[PlacementReport] Could not read the plan fingerprint off element {element.Id.Value}: {ex.Message}. " +
                "The reply reports no fingerprint.");
            return null;
        }
    }

    /// <summary>
    /// The display name combines family and type, but the source is classified from the family name
    /// alone.
    /// </summary>
    private static FamilyFacts Facts(string familyName, string typeName)
    {
        return new FamilyFacts(
            PlacementProvenance.FormatFamilyName(familyName, typeName),
            PlacementProvenance.ClassifySource(familyName));
    }
}
