/*
 * Reads and writes the parameters of one Revit element picked by its numeric id. GetParameters
 * lists every parameter that has a value, first from the element and then from its type, each
 * rendered as a display string with its storage type, read-only flag and group label.
 * SetParameters writes named values from a JSON object inside one transaction, records each
 * parameter's stored value before and after the write, and commits even when some names fail.
 * InstanceCountIfType counts the placed elements whose type id equals the given id.
 */
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.LocalPipe;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Revit;

public static class ParameterService
{
    public static GetParametersResult GetParameters(Document doc, long elementId)
    {
        var element = doc.GetElement(new ElementId(elementId));
        if (element == null)
        {
            // On failure the id, category and list are null and only the message is set.
            return new GetParametersResult(false, null, null, null, $"Element not found (id: {elementId})");
        }

        var parameters = new List<ParameterInfo>();

        // Instance parameters
        foreach (Parameter p in element.Parameters)
        {
            // Parameters without a value are left out, so an empty field never appears in the
            // list.
            if (p.HasValue)
            {
                parameters.Add(new ParameterInfo(
                    p.Definition.Name,
                    GetParameterValueAsString(p),
                    p.StorageType.ToString(),
                    p.IsReadOnly,
                    IsInstance: true,
                    GroupName: LabelUtils.GetLabelForGroup(p.Definition.GetGroupTypeId())));
            }
        }

        // Type parameters
        var typeId = element.GetTypeId();
        // An element with no type reports only its instance parameters; type entries always follow
        // instance entries, and a name may appear in both.
        if (typeId != ElementId.InvalidElementId)
        {
            var type = doc.GetElement(typeId);
            if (type != null)
            {
                foreach (Parameter p in type.Parameters)
                {
                    if (p.HasValue)
                    {
                        parameters.Add(new ParameterInfo(
                            p.Definition.Name,
                            GetParameterValueAsString(p),
                            p.StorageType.ToString(),
                            p.IsReadOnly,
                            IsInstance: false,
                            GroupName: LabelUtils.GetLabelForGroup(p.Definition.GetGroupTypeId())));
                    }
                }
            }
        }

        // An element with no category is reported as "Unknown".
        return new GetParametersResult(true, elementId, element.Category?.Name ?? "Unknown", parameters, null);
    }

    // How many placed instances of an element type the document holds; null when the id is not a type.
    internal static int? InstanceCountIfType(Document doc, long elementId)
    {
        // Any id that is not an ElementType gives null, while a type with no placed instances
        // gives 0. The count scans every non-type element in the document.
        if (doc.GetElement(new ElementId(elementId)) is not ElementType) return null;
        return new FilteredElementCollector(doc)
            .WhereElementIsNotElementType()
            .Count(e => e.GetTypeId().Value == elementId);
    }

    public static SetParametersResult SetParameters(Document doc, long elementId, JsonObject parameterValues)
    {
        var element = doc.GetElement(new ElementId(elementId));
        if (element == null)
        {
            return new SetParametersResult(false, 0, null, $"Element not found (id: {elementId})", 0);
        }

        using var txn = new Transaction(doc, "Dralelor: Set Parameters");
        var failureHandling = txn.GetFailureHandlingOptions();
        // Failure handling is configured before Start so that it governs this transaction's
        // commit.
        failureHandling.SetFailuresPreprocessor(new BatchFailureHandler(null, false));
        failureHandling.SetClearAfterRollback(true);
        txn.SetFailureHandlingOptions(failureHandling);

        txn.Start();

        // One entry per write, with the stored value before and after it.
        var entries = new List<NoOpWrites.ParamSet>();
        var errors = new List<string>();

        try
        {
            foreach (var kvp in parameterValues)
            {
                // The name is looked up on the element itself, so parameters that GetParameters
                // lists from the type cannot be written through this path.
                var param = element.LookupParameter(kvp.Key);
                if (param == null)
                {
                    errors.Add($"Parameter '{kvp.Key}' not found");
                    continue;
                }
                if (param.IsReadOnly)
                {
                    errors.Add($"Parameter '{kvp.Key}' is read-only");
                    continue;
                }

                // A failure on one name, such as a JSON string sent to a Double parameter, adds an
                // error and the loop moves on; the remaining writes are still committed.
                try
                {
                    var before = StoredValue(param);
                    SetParameterValue(param, kvp.Value);
                    entries.Add(new NoOpWrites.ParamSet(entries.Count, true, before, StoredValue(param)));
                }
                catch (Exception ex)
                {
                    errors.Add($"Failed to set '{kvp.Key}': {ex.Message}");
                }
            }

            // Only writes that changed the stored value count as set; the others are reported in
            // the separate already-held count.
            var (changed, alreadyHeld, _) = NoOpWrites.Tally(entries);
            var set = changed.Count;

            txn.Commit();

            // The failure handler can roll back during Commit, and in that case every write is
            // lost and the result reports zero.
            if (txn.GetStatus() == TransactionStatus.RolledBack)
            {
                return new SetParametersResult(false, 0, null, "Transaction was rolled back by Revit failure handler", 0);
            }

            Trace.TraceInformation($"[ParameterService] Set {set} parameters on element {elementId} ({alreadyHeld.Count} already held the value)");
            // The error list is null rather than empty when every name succeeded.
            return new SetParametersResult(true, set, errors.Count > 0 ? errors : null, null, alreadyHeld.Count);
        }
        catch (Exception ex)
        {
            // RollBack is called only while the transaction is still open, because a commit that
            // has already ended cannot be rolled back.
            if (txn.GetStatus() == TransactionStatus.Started)
            {
                txn.RollBack();
            }
            return new SetParametersResult(false, 0, null, ex.Message, 0);
        }
    }

    /// <summary>
    /// Doubles use "G" in the current culture, and ElementId values show the raw id number.
    /// </summary>
    private static string GetParameterValueAsString(Parameter param) => param.StorageType switch
    {
        StorageType.String => param.AsString() ?? "",
        StorageType.Integer => param.AsInteger().ToString(),
        StorageType.Double => param.AsDouble().ToString("G"),
        StorageType.ElementId => param.AsElementId().Value.ToString(),
        _ => ""
    };

    // A value's stored form, not its display string.
    static object? StoredValue(Parameter param) => param.StorageType switch
    {
        StorageType.String => param.AsString(),
        StorageType.Integer => param.AsInteger(),
        StorageType.Double => param.AsDouble(),
        StorageType.ElementId => param.AsElementId().Value,
        _ => null
    };

    /// <summary>
    /// A JSON null skips the write, so the caller records identical before and after values.
    /// GetValue throws when the JSON kind does not match, and the caller catches that.
    /// </summary>
    private static void SetParameterValue(Parameter param, JsonNode? value)
    {
        if (value == null) return;

        switch (param.StorageType)
        {
            case StorageType.Double:
                param.Set(value.GetValue<double>());
                break;
            case StorageType.Integer:
                var digit = value.GetValue<int>();
                // A Yes/No parameter accepts only digits that YesNoValue approves; any other digit
                // throws, and the caller turns that into a per-name error.
                if (BenchWriteService.IsYesNo(param) && !YesNoValue.IsValid(digit))
                {
                    throw new ArgumentException(YesNoValue.Refusal(
                        param.Definition?.Name ?? "?",
                        digit.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                }
                param.Set(digit);
                break;
            case StorageType.String:
                param.Set(value.GetValue<string>());
                break;
            case StorageType.ElementId:
                param.Set(new ElementId(value.GetValue<long>()));
                break;
        }
    }
}

/// <summary>
/// Serialized with camelCase JSON property names.
/// </summary>
public record ParameterInfo(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("value")] string Value,
    [property: JsonPropertyName("storageType")] string StorageType,
    [property: JsonPropertyName("isReadOnly")] bool IsReadOnly,
    [property: JsonPropertyName("isInstance")] bool IsInstance,
    [property: JsonPropertyName("groupName")] string GroupName
);
