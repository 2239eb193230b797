using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Reads document Global Parameters for
/// <see cref="GlobalParametersPlan"/>.
///
/// <para>Reads only: no transaction is opened.</para>
/// </summary>
internal static class GlobalParametersReader
{
    internal static Dictionary<string, object?> Read(Document doc, GlobalParametersPlan.Request request)
    {
        // When global parameters are disabled, a names request gets every requested name back in
        // notFound, since none was looked up.
        if (!GlobalParametersManager.AreGlobalParametersAllowed(doc))
        {
            // No error: a project with global parameters disabled is a state,
            // not a failure.
            return GlobalParametersPlan.Result(
                allowed: false, rows: System.Array.Empty<GlobalParametersPlan.Row>(),
                notFound: request.Names?.ToList());
        }

        // The set gives one row for a name requested twice. A name that fails to resolve is added
        // to notFound once per mention.
        var ids = new HashSet<ElementId>();
        List<string>? notFound = null;
        if (request.Names == null)
        {
            foreach (ElementId id in GlobalParametersManager.GetAllGlobalParameters(doc))
            {
                ids.Add(id);
            }
        }
        else
        {
            notFound = new List<string>();
            foreach (string name in request.Names)
            {
                ElementId id = GlobalParametersManager.FindByName(doc, name);
                // InvalidElementId is the no-match answer from FindByName.
                if (id == ElementId.InvalidElementId)
                {
                    notFound.Add(name);
                }
                else
                {
                    ids.Add(id);
                }
            }
        }

        // This is lazy: elements are fetched only when Result enumerates the rows. OfType drops an
        // id whose element is not a GlobalParameter, so that name is neither a row nor in
        // notFound.
        IEnumerable<GlobalParametersPlan.Row> rows = ids
            .Select(id => doc.GetElement(id))
            .OfType<GlobalParameter>()
            .Select(gp => RowOf(doc, gp));
        return GlobalParametersPlan.Result(allowed: true, rows: rows, notFound: notFound);
    }

    private static GlobalParametersPlan.Row RowOf(Document doc, GlobalParameter gp)
    {
        InternalDefinition definition = gp.GetDefinition();
        ForgeTypeId spec = definition.GetDataType();
        return new GlobalParametersPlan.Row(
            Id: gp.Id.Value,
            Name: definition.Name,
            DataType: spec.TypeId,
            Formula: gp.GetFormula(),
            Value: ValueOf(doc, spec, gp.GetValue()));
    }

    /// <summary>
    /// Null for a ParameterValue the four-kind vocabulary has no name for: the
    /// row survives without a value rather than the verb failing.
    /// </summary>
    private static GlobalParametersPlan.Value? ValueOf(Document doc, ForgeTypeId spec, ParameterValue value)
    {
        return value switch
        {
            DoubleParameterValue d => DoubleValue(doc, spec, d.Value),
            IntegerParameterValue i => new GlobalParametersPlan.Value(GlobalParametersPlan.KindInteger, (long)i.Value, null, null),
            StringParameterValue s => new GlobalParametersPlan.Value(GlobalParametersPlan.KindText, s.Value, null, null),
            ElementIdParameterValue e => new GlobalParametersPlan.Value(
                GlobalParametersPlan.KindElementId, e.Value.Value, null, null),
            _ => null,
        };
    }

    /// <summary>
    /// <c>stored</c> carries the internal-unit value and always answers;
    /// <c>display</c>/<c>unit</c> the project-unit presentation, present only
    /// where the spec is <c>UnitUtils.IsMeasurableSpec</c> and the project units
    /// name a unit for it. A conversion that fails leaves the row without a
    /// display rather than a wrong one.
    /// </summary>
    private static GlobalParametersPlan.Value DoubleValue(Document doc, ForgeTypeId spec, double stored)
    {
        try
        {
            // Non-measurable specs skip conversion and fall through to the stored-only value.
            if (UnitUtils.IsMeasurableSpec(spec))
            {
                // Example: a length stored as 10.0 internal feet in a project formatted in
                // millimetres gives display 3048 and that unit's type id.
                ForgeTypeId unit = doc.GetUnits().GetFormatOptions(spec).GetUnitTypeId();
                if (unit != null && !unit.Empty())
                {
                    return new GlobalParametersPlan.Value(
                        GlobalParametersPlan.KindDouble, stored,
                        UnitUtils.ConvertFromInternalUnits(stored, unit), unit.TypeId);
                }
            }
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            // Not convertible: the row is reported without a display.
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            // Likewise.
        }

        // This is reached both for non-measurable specs and for failed conversions.
        return new GlobalParametersPlan.Value(GlobalParametersPlan.KindDouble, stored, null, null);
    }
}
