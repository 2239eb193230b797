using System.Diagnostics;
using Autodesk.Revit.DB;
using System.Text.Json.Nodes;
using System.Linq;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Duplicates an existing family type (symbol or wall type) within a document,
/// optionally applying parameter overrides to the new type.
/// </summary>
public static class TypeDuplicator
{
    /// <summary>
    /// Duplicate a family type by ID, optionally setting parameter overrides on the new type.
    /// When a type with <paramref name="newTypeName"/> already exists it is returned instead.
    /// </summary>
    /// <param name="doc">The active Revit document.</param>
    /// <param name="sourceTypeId">ElementId of the source type (FamilySymbol or WallType).</param>
    /// <param name="newTypeName">Name for the duplicated type.</param>
    /// <param name="parameterOverrides">
    /// Optional dictionary of parameter name → value pairs to apply after duplication.
    /// Values are JsonNode (numbers, strings, booleans).
    /// </param>
    public static DuplicateTypeResult Duplicate(
        Document doc,
        long sourceTypeId,
        string newTypeName,
        JsonObject? parameterOverrides = null)
    {
        var sourceElement = doc.GetElement(new ElementId(sourceTypeId));
        if (sourceElement is null || sourceElement is not ElementType sourceType)
        {
            return new DuplicateTypeResult(
                Success: false,
                Error: $"Source type not found or not an ElementType (id: {sourceTypeId})");
        }

        // For a FamilySymbol the name search stays within its own family, so different families
        // may reuse a type name. Other types are searched document-wide by their exact runtime
        // class, such as WallType.
        var existing = sourceElement is FamilySymbol sourceSymbol
            ? sourceSymbol.Family.GetFamilySymbolIds()
                .Select(doc.GetElement)
                .OfType<ElementType>()
                .FirstOrDefault(t => t.Name == newTypeName)
            : new FilteredElementCollector(doc)
                .OfClass(sourceType.GetType())
                .Cast<ElementType>()
                .FirstOrDefault(t => t.Name == newTypeName);

        // On this path parameterOverrides are not applied. The existing type is returned
        // unchanged.
        if (existing is not null)
        {
            return new DuplicateTypeResult(
                Success: true,
                NewTypeId: existing.Id.Value,
                NewTypeName: existing.Name,
                AlreadyExisted: true);
        }

        // This opens its own transaction, so the caller must not already have one open on doc.
        using var txn = new Transaction(doc, "Dralelor: Duplicate Type");

        // Install the batch failure handler so recoverable failures raised while the type is
        // duplicated or its parameters are overridden are handled instead of aborting the transaction.
        var failureOptions = txn.GetFailureHandlingOptions();
        failureOptions.SetFailuresPreprocessor(new BatchFailureHandler());
        // Failures posted during a rolled-back transaction are discarded instead of being left for
        // display.
        failureOptions.SetClearAfterRollback(true);
        txn.SetFailureHandlingOptions(failureOptions);

        txn.Start();

        try
        {
            // Throws when the name cannot be used, and the catch below then rolls everything back.
            var duplicatedType = sourceType.Duplicate(newTypeName);

            if (parameterOverrides is not null)
            {
                foreach (var (paramName, paramValue) in parameterOverrides)
                {
                    var param = duplicatedType.LookupParameter(paramName);
                    if (param is null || param.IsReadOnly)
                    {
                        Trace.TraceWarning($"[TypeDuplicator] Parameter '{paramName}' not found or read-only on '{newTypeName}'");
                        continue;
                    }

                    // A value whose JSON type does not match the storage throws here. That aborts
                    // the whole duplication, not just this override.
                    SetParameterValue(param, paramValue);
                }
            }

            // Commit once and report failure when Revit rolled the transaction back.
            txn.Commit();
            // Commit can end as RolledBack, and in that case duplicatedType is not kept in the
            // document.
            if (txn.GetStatus() == TransactionStatus.RolledBack)
            {
                return new DuplicateTypeResult(
                    Success: false,
                    Error: "Transaction was rolled back by Revit failure handler");
            }
            Trace.TraceInformation($"[TypeDuplicator] Duplicated '{sourceType.Name}' → '{newTypeName}' (id: {duplicatedType.Id.Value})");
            return new DuplicateTypeResult(
                Success: true,
                NewTypeId: duplicatedType.Id.Value,
                NewTypeName: duplicatedType.Name);
        }
        catch (Exception ex)
        {
            // A transaction still started at this point is rolled back rather than left open.
            if (txn.GetStatus() == TransactionStatus.Started) txn.RollBack();
            Trace.TraceError($"[TypeDuplicator] Failed to duplicate type: {ex.Message}");
            return new DuplicateTypeResult(
                Success: false,
                Error: ex.Message);
        }
    }

    /// <summary>
    /// Sets a parameter value based on its storage type.
    /// Supports double, int, string, and ElementId storages.
    /// </summary>
    private static void SetParameterValue(Parameter param, JsonNode? value)
    {
        // A JSON null leaves the parameter at its duplicated value.
        if (value is null) return;

        switch (param.StorageType)
        {
            case StorageType.Double:
                // Set(double) takes Revit internal units, so a 300 mm width must be sent as about
                // 0.984 (feet).
                param.Set(value.GetValue<double>());
                break;
            case StorageType.Integer:
                // Yes/no parameters use Integer storage, so they take 0 or 1, or a JSON boolean.
                if (value is JsonValue boolValue && boolValue.TryGetValue<bool>(out var flag))
                    param.Set(flag ? 1 : 0);
                else
                    param.Set(value.GetValue<int>());
                break;
            case StorageType.String:
                param.Set(value.GetValue<string>());
                break;
            case StorageType.ElementId:
                // The value is the raw numeric element id, in the same form as the returned
                // TypeId.
                param.Set(new ElementId(value.GetValue<long>()));
                break;
            default:
                Trace.TraceWarning($"[TypeDuplicator] Unsupported storage type {param.StorageType} for parameter '{param.Definition.Name}'");
                break;
        }
    }
}
