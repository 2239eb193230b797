using System;
using System.Collections.Generic;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Maps a Revit exception to a small, stable set of failure codes, by the full
/// type names found anywhere in its exception graph.
/// </summary>
internal static class RevitFailureClassifier
{
    private const string RevitNs = "Autodesk.Revit.Exceptions.";

    /// <summary>
    /// Matches exact full type names as strings, so a subclass of a listed exception maps to null.
    /// </summary>
    internal static string? CodeForExceptionType(string exceptionTypeFullName) => exceptionTypeFullName switch
    {
        // Calling doc.Create.* outside a Transaction makes Revit itself throw this, synchronously,
        // before anything reaches IFailuresPreprocessor.
        RevitNs + "ModificationOutsideTransactionException" => "plugin_transaction_bug",
        RevitNs + "InvalidObjectException" => "element_invalid",
        "Dralelor.RevitPlugin.Revit.TransactionRolledBackException" => "transaction_rolled_back",
        _ => null,
    };

    internal static string? Classify(Exception ex)
    {
        // The first mapped name wins, outermost first, so a mapped outer type takes precedence
        // over a mapped inner cause.
        foreach (var typeName in TypeNamesIn(ex))
        {
            var code = CodeForExceptionType(typeName);
            if (code != null) return code;
        }
        return null;
    }

    /// <summary>
    /// Ordered outermost-first, every type name from the whole exception graph.
    /// AggregateException recurses into every inner exception, not just InnerException.
    /// </summary>
    internal static IEnumerable<string> TypeNamesIn(Exception ex) => WalkTypeNames(ex);

    private static IEnumerable<string> WalkTypeNames(Exception? ex)
    {
        while (ex != null)
        {
            if (ex.GetType().FullName is { } name) yield return name;
            if (ex is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                    foreach (var nested in WalkTypeNames(inner)) yield return nested;
                // Stops here because an AggregateException's InnerException is the first of
                // InnerExceptions, which was already walked; continuing would list it twice.
                yield break;
            }
            ex = ex.InnerException;
        }
    }
}
