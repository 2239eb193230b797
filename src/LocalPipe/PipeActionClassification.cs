namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// What each catalogue action does, how far it reaches and which document it addresses, for the
/// capabilities document (<see cref="PipeActionCatalogue.Describe"/>). Derived from the action's
/// catalogue entry, with the named exceptions below.
/// </summary>
internal static class PipeActionClassification
{
    /// <summary>What an action does.</summary>
    internal enum Effect
    {
        /// <summary>Answers about the pipe or the plugin; changes nothing.</summary>
        None,
        /// <summary>Reads a model, a file or Revit's state.</summary>
        Read,
        /// <summary>Changes the plugin's own state (sets, prefixes, the client's identity), never a model.</summary>
        Session,
        /// <summary>Changes what Revit shows or asks the user, not the model.</summary>
        View,
        /// <summary>Changes a model, a document or a file; goes through the write gate.</summary>
        Write,
    }

    /// <summary>How far an action reaches.</summary>
    internal enum Reach
    {
        /// <summary>Answered by the plugin without the Revit API.</summary>
        Plugin,
        /// <summary>Acts within one document.</summary>
        Document,
        /// <summary>Acts on the Revit application: its documents, windows or thread.</summary>
        Application,
        /// <summary>Reads or writes files beyond the open documents.</summary>
        FileSystem,
    }

    /// <summary>Which document an action addresses.</summary>
    internal enum DocScope
    {
        /// <summary>No document.</summary>
        None,
        /// <summary>The document the targeting arguments name, the active one by default.</summary>
        Target,
        /// <summary>The active document only.</summary>
        Active,
        /// <summary>A document or family file named by its path.</summary>
        File,
        /// <summary>Every open document.</summary>
        All,
    }

    /// <summary>One action's classification.</summary>
    internal sealed record Classification(Effect Effect, Reach Reach, DocScope DocScope);

    /// <summary>Envelope actions that change the plugin's own state.</summary>
    private static readonly HashSet<string> SessionActions = new(StringComparer.Ordinal)
    {
        "client_hello", "set_naming_prefix", "set_create", "set_from_selection", "set_combine", "set_filter", "set_delete",
    };

    /// <summary>Reads that change only what Revit shows, or ask the user.</summary>
    private static readonly HashSet<string> ViewActions = new(StringComparer.Ordinal) { "activate_view", "confirm" };

    /// <summary>Actions answered without the Revit API thread.</summary>
    private static readonly HashSet<string> PluginActions = new(StringComparer.Ordinal)
    {
        "get_capabilities", "echo", "probe", "client_hello", "get_mode", "set_naming_prefix", "bench_categories",
    };

    /// <summary>Actions that act on the application rather than one document.</summary>
    private static readonly HashSet<string> ApplicationActions = new(StringComparer.Ordinal)
    {
        "echo_marshal", "hello_revit", "confirm", "list_documents", "preflight_update_targets",
    };

    /// <summary>Actions that read or write files beyond the open documents.</summary>
    private static readonly HashSet<string> FileSystemActions = new(StringComparer.Ordinal)
    {
        "list_bundled_families", "open_document", "open_and_activate_document", "new_document", "close_document", "save_as",
        "capture_view", "capture_set", "render_view", "export_txn_probe", "export_schedule",
        "list_family_libraries", "inspect_family_file", "search_family_catalog", "load_family",
        "inspect_family", "flex_family_param", "edit_family", "create_sweep", "new_family",
    };

    /// <summary>Document scopes that the targeting group does not show.</summary>
    private static readonly Dictionary<string, DocScope> ScopeExceptions = new(StringComparer.Ordinal)
    {
        ["hello_revit"] = DocScope.Active,
        ["list_documents"] = DocScope.All,
        ["preflight_update_targets"] = DocScope.All,
        ["open_document"] = DocScope.File,
        ["open_and_activate_document"] = DocScope.File,
        ["close_document"] = DocScope.File,
        ["list_family_libraries"] = DocScope.File,
        ["inspect_family_file"] = DocScope.File,
        ["new_family"] = DocScope.File,
        ["create_footing"] = DocScope.Target,
        ["create_pile"] = DocScope.Target,
    };

    private static readonly Lazy<Dictionary<string, Classification>> ByAction = new(() =>
        PipeActionCatalogue.All.ToDictionary(a => a.Action, Classify, StringComparer.Ordinal));

    /// <summary>The classification of a catalogue action.</summary>
    /// <exception cref="ArgumentException">An action the catalogue does not declare.</exception>
    internal static Classification Of(string action) =>
        ByAction.Value.TryGetValue(action, out var c)
            ? c
            : throw new ArgumentException($"'{action}' is not a pipe catalogue action.", nameof(action));

    private static Classification Classify(PipeActionCatalogue.PipeActionSpec spec)
    {
        var effect = spec.Mutates ? Effect.Write
            : SessionActions.Contains(spec.Action) ? Effect.Session
            : ViewActions.Contains(spec.Action) ? Effect.View
            : spec.Surface == PipeActionCatalogue.SurfaceEnvelope && spec.Action != "list_bundled_families" ? Effect.None
            : Effect.Read;
        var reach = PluginActions.Contains(spec.Action) ? Reach.Plugin
            : FileSystemActions.Contains(spec.Action) ? Reach.FileSystem
            : ApplicationActions.Contains(spec.Action) ? Reach.Application
            : Reach.Document;
        var docScope = ScopeExceptions.TryGetValue(spec.Action, out var s) ? s
            : spec.Parameters.Contains("targetDocPath") ? DocScope.Target
            : DocScope.None;
        return new Classification(effect, reach, docScope);
    }

    /// <summary>The wire value: snake_case.</summary>
    internal static string Wire(Effect value) => Snake(value.ToString());

    /// <summary>The wire value: snake_case.</summary>
    internal static string Wire(Reach value) => Snake(value.ToString());

    /// <summary>The wire value: snake_case.</summary>
    internal static string Wire(DocScope value) => Snake(value.ToString());

    private static string Snake(string name) =>
        string.Concat(name.Select((ch, i) => char.IsUpper(ch) ? (i > 0 ? "_" : "") + char.ToLowerInvariant(ch) : ch.ToString()));
}
