/*
 * Turns the document's active design option into an OptionRead for the write gate. Family
 * documents and an absent or invalid option id read as the main model. An id that resolves to no
 * DesignOption still reports that id. Otherwise the read carries the option's name, its option
 * set's name and its primary flag. Any exception other than out-of-memory, stack-overflow or
 * access-violation is traced and returned as the failed read.
 */
using System.Diagnostics;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.LocalPipe;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Reads the document's active design option for the write gate. A read that
/// throws is reported as failed rather than as the main model.
/// </summary>
internal static class ActiveDesignOptionReader
{
    internal static ActiveDesignOptionPolicy.OptionRead Read(Document doc)
    {
        try
        {
            if (doc.IsFamilyDocument) return ActiveDesignOptionPolicy.OptionRead.MainModel;
            var optionId = DesignOption.GetActiveDesignOptionId(doc);
            if (optionId is null || optionId == ElementId.InvalidElementId)
            {
                return ActiveDesignOptionPolicy.OptionRead.MainModel;
            }
            // An id whose element is missing or is not a DesignOption keeps the id, with a
            // placeholder name and no set.
            if (doc.GetElement(optionId) is not DesignOption option)
            {
                return new ActiveDesignOptionPolicy.OptionRead(
                    new ActiveDesignOptionPolicy.ActiveOption(optionId.Value, "(unnamed)", null, false), false);
            }
            var setId = option.get_Parameter(BuiltInParameter.OPTION_SET_ID)?.AsElementId();
            // A missing or invalid set id, a set element without a name, or an empty name all
            // leave the set name null.
            var setName = setId is null || setId == ElementId.InvalidElementId
                ? null
                : doc.GetElement(setId)?.Name;
            return new ActiveDesignOptionPolicy.OptionRead(
                new ActiveDesignOptionPolicy.ActiveOption(
                    optionId.Value,
                    option.Name,
                    string.IsNullOrEmpty(setName) ? null : setName,
                    option.IsPrimary),
                false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException
                                       and not StackOverflowException
                                       and not AccessViolationException)
        {
            Trace.TraceWarning("[Dralelor.WriteGate] active design option unreadable; the write proceeds and says readFailed: " + ex.Message);
            return ActiveDesignOptionPolicy.OptionRead.Failed;
        }
    }
}
