using System.Collections.Generic;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Decides, per action, whether a write made while a design option is active goes ahead, goes ahead
/// with a warning, or is refused.
/// </summary>
internal static class ActiveDesignOptionPolicy
{
    /// <summary>
    /// Shared reasons, so each entry in `NotPlacingModelActions` says why the active option does
    /// not matter for that action.
    /// </summary>
    private const string Edits = "edits an existing element where it already lives";
    private const string Deletes = "deletes; creates nothing";
    private const string ViewsAndSheets = "views, sheets, schedules and filters are never in a design option";
    private const string TypesAndParameters = "types, materials and parameters are never in a design option";
    private const string Families = "a family or its types, never in a design option";
    private const string Datums = "levels and grids are always main-model elements";
    private const string Documents = "document lifecycle; places no element";

    // Actions that place at least one new element, so a write made while a design option is active
    // may land in that option instead of the main model.
    internal static readonly IReadOnlySet<string> PlacingActions = new HashSet<string>(System.StringComparer.Ordinal)
    {
        "create_batch", "create_footing", "create_pile", "place_family_instance",
        "place_in_host", "place_on_curve", "create_wall", "create_curtain_system",
        "create_floor", "create_ceiling", "create_room", "create_area_or_space",
        "create_room_separators", "create_opening_wall", "create_opening_host", "create_shaft",
        "create_direct_shape", "create_group", "create_detail_lines", "create_filled_region",
        "create_mep_curve", "connect_mep_fitting", "create_fabrication_part", "create_wire",
        "create_cxr_column_host", "bake_cxr_reinforcement", "create_assembly", "copy_elements",
        "mirror_elements", "split_wall", "tag_elements",
    };

    // Model actions that place nothing, each with the reason the active design option does not matter.
    internal static readonly IReadOnlyDictionary<string, string> NotPlacingModelActions =
        new Dictionary<string, string>(System.StringComparer.Ordinal)
    {
        ["write_set_param"] = Edits, ["write_set_params"] = Edits, ["write_change_type"] = Edits,
        ["write_move"] = Edits, ["rotate_element"] = Edits, ["flip_wall"] = Edits,
        ["write_delete"] = Deletes, ["write_delete_set"] = Deletes,
        ["purge_unused_docs"] = Deletes, ["cleanup_agent_artifacts"] = Deletes,
        ["rename_assembly"] = Edits,

        ["write_rename_sheets"] = ViewsAndSheets, ["set_sheet_identity"] = ViewsAndSheets,
        ["create_sheet"] = ViewsAndSheets, ["place_view_on_sheet"] = ViewsAndSheets,
        ["create_view_from_set"] = ViewsAndSheets, ["create_plan_views"] = ViewsAndSheets,
        ["build_assembly_sheet"] = ViewsAndSheets, ["reproduce_assembly_sheet"] = ViewsAndSheets,
        ["colorize_view"] = ViewsAndSheets, ["clear_view_overrides"] = ViewsAndSheets,
        ["set_view_scale"] = ViewsAndSheets, ["set_view_property"] = ViewsAndSheets,
        ["create_view_filter"] = ViewsAndSheets, ["remove_view_filter"] = ViewsAndSheets,
        ["materialize_selection_filter"] = ViewsAndSheets,
        ["create_schedule"] = ViewsAndSheets, ["add_schedule_field"] = ViewsAndSheets,
        ["remove_schedule_field"] = ViewsAndSheets, ["add_schedule_filter"] = ViewsAndSheets,
        ["clear_schedule_filters"] = ViewsAndSheets, ["add_schedule_sort_group"] = ViewsAndSheets,
        ["clear_schedule_sort_groups"] = ViewsAndSheets, ["set_schedule_itemized"] = ViewsAndSheets,
        ["set_schedule_field"] = ViewsAndSheets, ["add_combined_field"] = ViewsAndSheets,
        ["place_schedule_on_sheet"] = ViewsAndSheets,

        ["duplicate_type"] = TypesAndParameters, ["duplicate_material"] = TypesAndParameters,
        ["create_project_parameter"] = TypesAndParameters,
        ["create_global_parameter"] = TypesAndParameters,
        ["ensure_dralelor_parameters"] = TypesAndParameters,

        ["load_family"] = Families, ["edit_family"] = Families, ["new_family"] = Families,
        ["create_sweep"] = Families,

        ["create_level"] = Datums, ["create_levels"] = Datums, ["create_grid"] = Datums,

        ["open_document"] = Documents, ["open_and_activate_document"] = Documents,
        ["new_document"] = Documents, ["close_document"] = Documents, ["save_as"] = Documents,
    };

    /// <summary>
    /// `None` lets the write run unchanged, `Warn` runs it with a note, and `Refuse` stops it
    /// before anything is written.
    /// </summary>
    internal enum Verdict
    {
        None,
        Warn,
        Refuse,
    }

    // Autonomous refuses; Confirm and Off warn. With no active option or a non-placing action
    // there is no verdict.
    internal static Verdict Decide(bool optionActive, bool isPrimary, WriteMode mode, bool placesElements) =>
        optionActive && placesElements
            ? mode switch { WriteMode.Autonomous => Verdict.Refuse, WriteMode.Confirm or WriteMode.Off => Verdict.Warn, _ => Verdict.None }
            : Verdict.None;

    /// <summary>
    /// A null action, or one absent from `PlacingActions`, counts as not placing.
    /// `NotPlacingModelActions` plays no part in this check.
    /// </summary>
    internal static bool Places(string? action) => action is not null && PlacingActions.Contains(action);

    internal const string ReadFailedLine = "⚠ Revit's active design option could not be read, so " +
        "this write may go into a design option, not the main model. Check that the Design Options " +
        "toolbar shows Main Model.";

    /// <summary>
    /// What was read about the active design option. `Set` may be null when the set is unknown.
    /// </summary>
    internal readonly record struct ActiveOption(long Id, string? Name, string? Set, bool IsPrimary);

    // `ReadFailed` is its own answer, not a null `Option`: a read failure has to surface rather than
    // disappear like the main model does.
    internal readonly record struct OptionRead(ActiveOption? Option, bool ReadFailed)
    {
        /// <summary>
        /// No active option and no failure, so `Note` returns no note.
        /// </summary>
        internal static readonly OptionRead MainModel = new(null, false);
        /// <summary>
        /// The option could not be read. `Note` reports this whatever the verdict.
        /// </summary>
        internal static readonly OptionRead Failed = new(null, true);
    }

    internal static string WarnLine(ActiveOption o) =>
        $"⚠ Revit is editing design option {Named(o)}, so this write may go into that option, not the main " +
        "model. Switch to Main Model on the Design Options toolbar if that is not what you want.";

    // A `Warn` with a read option names it; otherwise a failed read still surfaces its own note.
    internal static (ActiveDesignOptionWire? Note, string? Line) Note(Verdict verdict, OptionRead read)
    {
        // Only a `Warn` with a read option gets the named note. A refusal carries its option
        // through `Refused` instead.
        if (verdict == Verdict.Warn && read.Option is { } o)
        {
            return (Wire(o), WarnLine(o));
        }
        // A failed read is reported even for `None`. Otherwise the reply gets no note at all.
        return read.ReadFailed ? (ReadFailedWire, ReadFailedLine) : ((ActiveDesignOptionWire?)null, null);
    }

    /// <summary>
    /// The identity fields are null, and only the last flag is set to mark the failed read.
    /// </summary>
    internal static readonly ActiveDesignOptionWire ReadFailedWire = new(null, null, null, null, true);

    internal static string RefuseMessage(ActiveDesignOptionPolicy.ActiveOption o) =>
        $"Revit is editing design option {Named(o)}, and an autonomous write would go into it. Switch to " +
        "Main Model on the Design Options toolbar, or run this write in confirm mode.";

    // The quoted name, the set when known, and whether it is the primary option.
    private static string Named(ActiveDesignOptionPolicy.ActiveOption o) =>
        $"'{o.Name}'" + (o.Set is null ? "" : $" (set '{o.Set}')") + (o.IsPrimary ? ", the primary option" : "");

    // The option identity `{id, name, set, isPrimary}` carried on the reply.
    internal static ActiveDesignOptionWire Wire(ActiveOption o) => new(o.Id, o.Name, o.Set, o.IsPrimary, null);

    // Carried on a completed write's reply, so the caller is told which option was active without a
    // false failure. `Refused` is the sibling on a typed error.
    internal static Dictionary<string, object?> WithActiveDesignOption(
        this Dictionary<string, object?> reply, ActiveDesignOptionWire? note)
    {
        // A null note leaves the reply untouched. The same dictionary is returned so calls can be
        // chained.
        if (note is not null) reply["activeDesignOption"] = note;
        return reply;
    }

    /// <summary>
    /// `modelChanged` is false because a refused write is never attempted.
    /// </summary>
    internal static Dictionary<string, object?> Refused(string requestId, ActiveOption o) => new()
    {
        ["type"] = "error_response", ["requestId"] = requestId,
        ["message"] = RefuseMessage(o),
        ["code"] = "active_design_option",
        ["activeDesignOption"] = Wire(o),
        ["modelChanged"] = false,
    };
}
