using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.Revit;

/// <summary>
/// Shared parameter used to persist the DRALELOR element Id on Revit elements.
/// Stored as a project parameter bound to the categories we actually write to.
/// </summary>
public static class SharedParameterHelper
{
    // Deterministic GUIDs so the parameter identity is stable across machines.
    // Changing these would orphan every previously stamped element.
    private static readonly Guid SyncIdGuid = new("4A8B9F12-2E3C-4F8E-9A1B-0D3F8A6B7C21");
    private static readonly Guid OriginGuid = new("7C2E1F80-5B4D-4A2F-9E6B-8D1A3F5C2E74");
    private static readonly Guid TypeMarkGuid = new("8D3F2A91-6C5E-4B3F-8A7C-9E2F4A5C3D85");
    private static readonly Guid HostSyncIdGuid = new("A1C2D3E4-F5A6-4B7C-8D9E-AABBCCDD1122");
    private static readonly Guid PlanFingerprintGuid = new("B7D4E2F1-3A9C-4E8B-9F2D-1C4A6E8B0D73");
    private static readonly Guid AuditEntryGuid = new("C8E5F3A2-4B0D-4F9C-8E3A-2D5B7F1A4C92");
    private static readonly Guid OwnerRefGuid = new("E2A7C5D4-8F1B-4C6E-9D3A-5B8F2E4C7A16");
    private static readonly Guid BridgeCategoryGuid = new("BDD7CBAD-CD41-4F60-8411-DBE8065B659B");

    /// <summary>
    /// The element's DRALELOR identity.
    /// </summary>
    public const string SyncIdParameterName = "DRALELOR - Sync ID";
    public const string OriginParameterName = "DRALELOR - Origin";
    public const string TypeMarkParameterName = "DRALELOR - Type Mark";
    public const string HostSyncIdParameterName = "DRALELOR - Host Sync ID";
    public const string PlanFingerprintParameterName = "DRALELOR - Plan Fingerprint";
    public const string AuditEntryParameterName = "DRALELOR - Audit Entry";
    public const string OwnerRefParameterName = "DRALELOR - Owner Ref";

    private const string DefinitionGroupName = "Dralelor";

    /// <summary>Single source of truth: a new parameter is one entry here, nothing else to keep in step.</summary>
    private static readonly SharedParamDef[] AllParams =
    {
        new(SyncIdParameterName, SyncIdGuid, "DRALELOR element reference."),
        new(OriginParameterName, OriginGuid,
            "Which DRALELOR organization/project this Revit model was exported from and claimed."),
        new(TypeMarkParameterName, TypeMarkGuid, "DRALELOR annotation/type tag (visible in schedule Type → Tag column)."),
        new(HostSyncIdParameterName, HostSyncIdGuid,
            "Host element sync ID for native hosted windows and doors."),
        new(PlanFingerprintParameterName, PlanFingerprintGuid,
            "Hash of the plan that last wrote or cleaned this element; skip re-processing."),
        new(AuditEntryParameterName, AuditEntryGuid,
            "BIM element Id of the Alembic audit-trail entry that led to this element's creation or last update."),
        new(OwnerRefParameterName, OwnerRefGuid, "DRALELOR owner reference."),
    };

    // Per-document cache keys (see DocCacheKey).
    private static readonly HashSet<string> InitializedDocuments = new();
    private static readonly HashSet<string> FailedDocuments = new();
    private static readonly Dictionary<string, string> FailureReasons = new();

    // What to bind the DRALELOR shared parameters on. The source of truth is
    // DralelorCategoryPlan, and the enum names MUST match exactly.
    private static readonly BuiltInCategory[] BoundCategories = Enum
        .GetValues<BuiltInCategory>()
        .Where(c => DralelorCategoryPlan.PluginBound.Contains(c.ToString()))
        .ToArray();

    /// <summary>
    /// Same order and entries as AllParams, minus the descriptions.
    /// </summary>
    internal static readonly (string Name, Guid Guid)[] DirectShapeStampParams =
        AllParams.Select(p => (p.Name, p.Guid)).ToArray();

    /// <summary>
    /// Ensures the DRALELOR shared parameters exist in the document and are bound to
    /// the required categories the document has.
    /// Safe to call repeatedly; each document is handled once per session.
    /// </summary>
    public static void EnsureSharedParameters(Document doc)
    {
        Ensure(doc, Categories(widening: false));
    }

    /// <summary>
    /// Same as <see cref="EnsureSharedParameters"/>, over the widened category set.
    /// </summary>
    internal static void EnsureSharedParametersWidening(Document doc)
    {
        Ensure(doc, Categories(widening: true));
    }

    /// <summary>
    /// What to bind on, resolved into Revit <see cref="BuiltInCategory"/> values
    /// (see <see cref="DralelorCategoryPlan"/>).
    /// </summary>
    private static IReadOnlyList<BuiltInCategory> Categories(bool widening) => DralelorCategoryPlan
        .Required(BoundCategories.Select(c => c.ToString()).ToList(), DralelorCategoryPlan.Candidates, widening)
        .Select(n => Enum.Parse<BuiltInCategory>(n))
        .ToList();

    private static void Ensure(Document doc, IReadOnlyList<BuiltInCategory> required)
    {
        var cacheKey = DocCacheKey(doc);
        // The key ignores the category set, so once a document is cached here, a later call with
        // the widened set returns early too. A failed document is skipped just like a finished one
        // until ForgetDocument clears both sets.
        if (InitializedDocuments.Contains(cacheKey) || FailedDocuments.Contains(cacheKey))
            return;

        // ParameterExists needs both a definition and a binding, so a definition that exists but
        // is unbound counts as missing and is created again here.
        var missingDefs = AllParams.Where(p => !ParameterExists(doc, p.Guid)).ToList();

        if (missingDefs.Count == 0)
        {
            EnsureAllCategoriesBound(doc, required);
            InitializedDocuments.Add(cacheKey);
            Trace.TraceInformation(
                $"[SharedParameterHelper] All {AllParams.Length} {DefinitionGroupName} shared parameters verified");
            return;
        }

        // Save the current shared parameter file path before binding
        var app = doc.Application;
        var originalPath = app.SharedParametersFilename;

        // GetTempFileName creates a new empty file, so the group and its definitions are always
        // created from scratch and never meet an earlier group in the user's file.
        var tempPath = Path.GetTempFileName();
        try
        {
            // The user's active shared-parameter file MUST be restored, not left
            // pointing at a temp file.
            app.SharedParametersFilename = tempPath;

            var sharedParamsFile = app.OpenSharedParameterFile();
            var group = sharedParamsFile.Groups.Create(DefinitionGroupName);

            // One category set, holding only the required categories the document has, is shared
            // by every new binding. Parameters created here are therefore bound to the full set at
            // once.
            var categorySet = BuildCategorySet(doc, required);

            int createdCount = 0;
            var bindingFailures = new List<string>();
            foreach (var p in missingDefs)
            {
                // UserModifiable = false keeps users from editing the value in the UI. Visible
                // keeps it on the properties palette and in schedules.
                var creationOptions = new ExternalDefinitionCreationOptions(
                    p.Name,
                    SpecTypeId.String.Text)
                {
                    GUID = p.Guid,
                    Description = p.Description,
                    UserModifiable = false,
                    Visible = true
                };

                var def = group.Definitions.Create(creationOptions);

                var binding = app.Create.NewInstanceBinding(categorySet);

                // Insert reports a refusal by returning false rather than throwing, so refusals
                // are collected and logged without aborting the loop.
                if (doc.ParameterBindings.Insert(def, binding, GroupTypeId.IdentityData))
                {
                    createdCount++;
                }
                else
                {
                    bindingFailures.Add(p.Name);
                    Trace.TraceWarning(
                        $"[SharedParameterHelper] Binding for '{p.Name}' ({p.Guid}) was not " +
                        $"inserted — the GUID is most likely already bound in this document under a different name. Reads and writes go by GUID and are unaffected.");
                }
            }

            // Parameters that already existed may still lack some categories.
            if (missingDefs.Count < AllParams.Length)
                EnsureAllCategoriesBound(doc, required);

            // Mark as initialized even if binding some definitions failed — retrying on every
            // plan would spam the log and document transaction for the rest of the session.
            // Reads/writes go by GUID, so an un-inserted binding only affects naming, not correctness.
            InitializedDocuments.Add(cacheKey);
            var renamed = bindingFailures.Count == 0
                ? ""
                : $"; {bindingFailures.Count} already bound under another name ({string.Join(", ", bindingFailures)})";
            Trace.TraceInformation(
                $"[SharedParameterHelper] Ensured {AllParams.Length} {DefinitionGroupName} shared parameters " +
                $"(created {createdCount} of {missingDefs.Count} missing{renamed}) for {required.Count} categories");
        }
        catch (Exception ex)
        {
            // The reason is kept for the binding report.
            FailedDocuments.Add(cacheKey);
            // Only the latest reason per document is kept. ReadBindingReport shows it until
            // ForgetDocument removes it.
            FailureReasons[cacheKey] = ex.Message;
            Trace.TraceWarning(
                $"[SharedParameterHelper] Failed to create shared parameters: {ex.Message}. " +
                $"Sync IDs / origin / type marks will not be written to Revit elements. " +
                $"This document will not be retried for the rest of this session.");
        }
        finally
        {
            app.SharedParametersFilename = originalPath;

            // Delete the temp shared parameter file — it persists in the
            // system temp directory and accumulates over long sessions.
            try { File.Delete(tempPath); } catch { /* ignore cleanup failure */ }
        }
    }

    /// <summary>
    /// Drops the per-document cache entries so the next operation re-ensures the
    /// shared parameters.
    /// </summary>
    internal static void ForgetDocument(Document doc)
    {
        var key = DocCacheKey(doc);
        InitializedDocuments.Remove(key);
        FailedDocuments.Remove(key);
        FailureReasons.Remove(key);
    }

    /// <summary>
    /// What we would bind, versus what is actually bound on a model — per
    /// parameter, the required categories the document has but the binding lacks.
    ///
    /// Reads the model as it stands; binds nothing.
    /// </summary>
    public static DralelorBindingReport ReadBindingReport(Document doc)
    {
        // The report always uses the widened set, whichever Ensure variant ran.
        var required = Categories(widening: true);
        var requiredNames = required.Select(c => c.ToString()).ToList();

        var present = PresentCategories(doc, required);
        var available = present.Select(p => p.Item1.ToString()).ToList();

        // These are required categories this document does not have. Enum names are compared
        // ordinally.
        var unavailable = requiredNames.Except(available, StringComparer.Ordinal).ToList();

        // Index the document's existing bindings once, by definition Id.
        var bindings = new Dictionary<ElementId, Binding>();
        var bindingIterator = doc.ParameterBindings.ForwardIterator();
        while (bindingIterator.MoveNext())
        {
            // Only InternalDefinition keys are indexed. If one Id appeared twice, the later
            // binding would win.
            if (bindingIterator.Key is InternalDefinition def)
                bindings[def.Id] = (Binding)bindingIterator.Current;
        }

        var report = AllParams
            .Select(p =>
            {
                var def = FindDefinition(doc, p.Guid);
                // If there is no definition, every available category is listed as missing.
                if (def == null)
                    return new DralelorParameterState(p.Name, p.Guid.ToString(), false, false, false, available);

                // A definition with no element binding reports exists = true and neither binding
                // kind, with every available category missing.
                if (!bindings.TryGetValue(def.Id, out var binding) || binding is not ElementBinding element)
                    return new DralelorParameterState(p.Name, p.Guid.ToString(), true, false, false, available);

                // The same comparison runs for type bindings, so a type binding can report no
                // missing categories while the type flag shows it does not cover instances.
                var missing = present
                    .Where(c => !element.Categories.Contains(c.Item2))
                    .Select(c => c.Item1.ToString())
                    .ToList();

                return new DralelorParameterState(
                    p.Name, p.Guid.ToString(), true,
                    element is InstanceBinding, element is TypeBinding, missing);
            })
            .ToList();

        // The reason stays null unless this document failed in Ensure.
        FailureReasons.TryGetValue(DocCacheKey(doc), out var reason);
        return new DralelorBindingReport(report, requiredNames, unavailable, reason);
    }

    /// <summary>
    /// The binding verdict for the framing categories, read off the document.
    /// </summary>
    internal static HostFramingRead.Bound FramingBinding(Document doc)
    {
        // Each verdict rebuilds the whole report from the document.
        return BindingOn(ReadBindingReport(doc), HostFramingRead.FramingCategories);
    }

    /// <summary>
    /// The binding verdict for the layer categories, read off the document.
    /// </summary>
    internal static HostFramingRead.Bound LayerBinding(Document doc)
    {
        return BindingOn(ReadBindingReport(doc), HostFramingRead.LayerCategories);
    }

    /// <summary>
    /// Whether the per-piece parameters are instance-bound on the Generic Models
    /// category.
    /// </summary>
    internal static HostFramingRead.PieceBound PieceBinding(Document doc)
    {
        var bindings = new Dictionary<ElementId, Binding>();
        var bindingIterator = doc.ParameterBindings.ForwardIterator();
        while (bindingIterator.MoveNext())
        {
            if (bindingIterator.Key is InternalDefinition def)
                bindings[def.Id] = (Binding)bindingIterator.Current;
        }

        bool On(Guid guid)
        {
            var def = FindDefinition(doc, guid);
            return def is not null
                   && bindings.TryGetValue(def.Id, out var binding)
                   && binding is InstanceBinding ib
                   && ib.Categories.Contains(Category.GetCategory(doc, BuiltInCategory.OST_GenericModel));
        }

        return new HostFramingRead.PieceBound(
            On(InsulationBattPlacer.FillIdParam.Item2),
            On(InsulationBattPlacer.GenerationIdParam.Item2));
    }

    private static HostFramingRead.Bound BindingOn(
        DralelorBindingReport report, IReadOnlyList<string> categories)
    {
        // The report stores Guid.ToString() text, so GUIDs are matched as strings without regard
        // to case.
        bool On(Guid guid) => HostFramingRead.BoundOn(
            report.Parameters.FirstOrDefault(p => string.Equals(p.Guid, guid.ToString(), StringComparison.OrdinalIgnoreCase)),
            report.UnavailableCategories,
            categories);

        // Type mark, host sync ID and audit entry take no part in the verdict.
        return new HostFramingRead.Bound(On(SyncIdGuid), On(OriginGuid), On(PlanFingerprintGuid), On(OwnerRefGuid));
    }

    public static string? ReadSyncId(this Element element) => ReadStringParam(element, SyncIdGuid);

    public static string? ReadOrigin(this Element element) => ReadStringParam(element, OriginGuid);

    public static string? ReadTypeMark(Element element) => ReadStringParam(element, TypeMarkGuid);

    public static string? ReadHostSyncId(Element element) => ReadStringParam(element, HostSyncIdGuid);

    /// <summary>
    /// The semantic category id a bound bridge-category parameter carries, or null. The plugin
    /// reads it where another tool bound it; it binds none itself (not in AllParams).
    /// </summary>
    public static string? ReadBridgeCategory(Element element) => ReadStringParam(element, BridgeCategoryGuid);

    private static string? ReadStringParam(Element element, Guid guid)
    {
        var param = element.get_Parameter(guid);
        // No value, an empty string and whitespace all read back as null, so callers cannot tell a
        // cleared column from one that was never set.
        if (param == null || !param.HasValue)
            return null;
        var value = param.AsString();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Write <see cref="SyncIdParameterName"/> (the BIM element's Id) and
    /// <see cref="OriginParameterName"/> (the DRALELOR organization/project the model came
    /// from) on an element. No-op if the shared parameters could not be created.
    /// </summary>
    public static void WriteOriginAndSyncId(
        Element element,
        string bimElementId)
    {
        // With an empty id nothing is written, not even the origin.
        if (string.IsNullOrEmpty(bimElementId)) return;

        WriteStringParam(element, SyncIdGuid, bimElementId);

        // The span is recorded in both branches, so stamp.origin times the origin lookup alone and
        // never the write.
        var t = Support.Profile.Mark();
        var origin = CurrentOrigin(element.Document);
        if (origin is not null)
        {
            Support.Profile.Since("stamp.origin", t);
            WriteStringParam(element, OriginGuid, origin);
        }
        else
        {
            Support.Profile.Since("stamp.origin", t);
        }
    }

    /// <summary>
    /// Sets only <see cref="SyncIdParameterName"/> to the given opaque reference.
    /// </summary>
    public static void WriteSyncId(Element element, string elementRef)
        => WriteStringParam(element, SyncIdGuid, elementRef);

    public static void WriteOwnerRef(Element element, string ownerRef) =>
        WriteStringParam(element, OwnerRefGuid, ownerRef);

    public static string? ReadOwnerRef(this Element element) => ReadStringParam(element, OwnerRefGuid);

    /// <summary>
    /// Elements whose <see cref="OwnerRefParameterName"/> equals <paramref name="value"/>.
    /// Instances only.
    /// </summary>
    internal static IEnumerable<Element> WithOwnerRef(Document doc, string value) =>
        WithStringParam(doc, OwnerRefGuid, value);

    /// <summary>
    /// Elements whose <see cref="SyncIdParameterName"/> equals <paramref name="value"/>.
    /// Instances only, so a type of the same name cannot answer an identity question.
    /// </summary>
    internal static IEnumerable<Element> WithSyncId(Document doc, string value) =>
        WithStringParam(doc, SyncIdGuid, value);

    internal static IEnumerable<Wall> WallsWithSyncId(Document doc, string value)
    {
        var param = SharedParameterElement.Lookup(doc, SyncIdGuid);
        // Without a shared parameter element for the GUID there is nothing to match, so no
        // collector is built.
        if (param is null)
            return Enumerable.Empty<Wall>();

        return new FilteredElementCollector(doc)
            .OfClass(typeof(Wall))
            .WherePasses(new ElementParameterFilter(ParameterFilterRuleFactory.CreateEqualsRule(
                param.Id,
                value)))
            .Cast<Wall>();
    }

    internal static IEnumerable<Element> WithPlanFingerprint(this Document doc, string value) =>
        WithStringParam(doc, PlanFingerprintGuid, value);

    /// <summary>
    /// Instances carrying any DRALELOR sync ID value.
    /// </summary>
    internal static IEnumerable<Element> WithAnySyncId(Document doc)
    {
        var param = SharedParameterElement.Lookup(doc, SyncIdGuid);
        if (param is null)
            return Enumerable.Empty<Element>();

        // Type elements are excluded. The rule keeps only instances where the parameter has a
        // value.
        return new FilteredElementCollector(doc)
            .WhereElementIsNotElementType()
            .WherePasses(new ElementParameterFilter(ParameterFilterRuleFactory.CreateHasValueParameterRule(param.Id)));
    }

    private static IEnumerable<Element> WithStringParam(Document doc, Guid guid, string value)
    {
        var param = SharedParameterElement.Lookup(doc, guid);
        if (param is null)
            return Enumerable.Empty<Element>();

        return new FilteredElementCollector(doc)
            .WhereElementIsNotElementType()
            .WherePasses(new ElementParameterFilter(ParameterFilterRuleFactory.CreateEqualsRule(
                param.Id,
                value)));
    }

    /// <summary>
    /// Writes an DRALELOR string column on any element. Read-only and unbound targets
    /// are skipped.
    /// </summary>
    internal static void WriteText(Element element, Guid guid, string? value) =>
        WriteStringParam(element, guid, value);

    /// <summary>
    /// Reads the DRALELOR string column with the given GUID.
    /// </summary>
    internal static string? ReadText(this Element element, Guid guid) => ReadStringParam(element, guid);

    /// <summary>
    /// Binds the given shared parameters onto the Generic Models category where
    /// they are missing there.
    /// </summary>
    internal static (List<string> failed, List<(string, Guid)> missing) EnsureGenericModelBinding(
        Document doc, IReadOnlyList<(string Name, Guid Guid)> defs)
        => EnsureCategoryBinding(doc, defs, BuiltInCategory.OST_GenericModel);

    /// <summary>
    /// Binds the given shared parameters onto <paramref name="category"/>: an
    /// existing instance binding is widened, a missing definition is created and
    /// bound. Returns the failures and the parameters that were newly bound.
    /// </summary>
    internal static (List<string> failed, List<(string Name, Guid Guid)> missing) EnsureCategoryBinding(
        Document doc, IReadOnlyList<(string Name, Guid Guid)> defs, BuiltInCategory category)
    {
        var failed = new List<string>();
        var missing = new List<(string Name, Guid Guid)>();
        // GetCategory returns null when the document lacks the category. Every parameter is then
        // reported as failed and nothing is bound.
        var cat = Category.GetCategory(doc, category);
        if (cat is null)
        {
            // No silent success: every parameter is reported as failed.
            failed.AddRange(defs.Select(d => $"{d.Name} (the document has no {category} category)"));
            return (failed, missing);
        }

        var app = doc.Application;

        foreach (var (name, guid) in defs)
        {
            try
            {
                var def = FindDefinition(doc, guid);
                if (def is not null)
                {
                    CategorySet? existingCategories = null;
                    var isTypeBinding = false;
                    var bindingIterator = doc.ParameterBindings.ForwardIterator();
                    while (bindingIterator.MoveNext())
                    {
                        // The loop does not break, so the last matching binding wins. A type
                        // binding leaves existingCategories null and sets isTypeBinding.
                        if (bindingIterator.Key is InternalDefinition key && key.Id == def.Id)
                        {
                            existingCategories = (bindingIterator.Current as InstanceBinding)?.Categories;
                            isTypeBinding = bindingIterator.Current is TypeBinding;
                        }
                    }

                    if (isTypeBinding)
                    {
                        failed.Add($"{name} (bound as a type parameter; re-bind it as an instance parameter)");
                        continue;
                    }

                    // A parameter already bound on the category is reported in neither list.
                    if (existingCategories is not null && existingCategories.Contains(cat))
                        continue;

                    // Existing categories are copied first because the ReInsert below replaces the
                    // binding rather than adding to it.
                    var categories = app.Create.NewCategorySet();
                    if (existingCategories is not null)
                        foreach (Category existing in existingCategories)
                            categories.Insert(existing);
                    categories.Insert(cat);

                    var instanceBinding = app.Create.NewInstanceBinding(categories);
                    // A definition with no binding at all needs Insert. One that already has an
                    // instance binding needs ReInsert.
                    var reBound = existingCategories is null
                        ? doc.ParameterBindings.Insert(def, instanceBinding, GroupTypeId.IdentityData)
                        : doc.ParameterBindings.ReInsert(def, instanceBinding, GroupTypeId.IdentityData);

                    if (reBound)
                        missing.Add((name, guid));
                    else
                        failed.Add($"{name} (Revit refused the binding to {category})");
                    continue;
                }

                // The user's shared-parameter file is swapped to a new temp file for each missing
                // definition and restored in the finally block. No Description is set on these
                // definitions.
                var originalPath = app.SharedParametersFilename;
                var tempPath = Path.GetTempFileName();
                try
                {
                    app.SharedParametersFilename = tempPath;
                    var group = app.OpenSharedParameterFile().Groups.Create(DefinitionGroupName);
                    var creationOptions = new ExternalDefinitionCreationOptions(name, SpecTypeId.String.Text)
                    {
                        GUID = guid,
                        UserModifiable = false,
                        Visible = true
                    };
                    var newDef = group.Definitions.Create(creationOptions);

                    var categories = app.Create.NewCategorySet();
                    categories.Insert(cat);
                    var binding = app.Create.NewInstanceBinding(categories);
                    if (doc.ParameterBindings.Insert(newDef, binding, GroupTypeId.IdentityData))
                        missing.Add((name, guid));
                    else
                        failed.Add($"{name} (Revit refused the new definition's binding to {category})");
                }
                finally
                {
                    app.SharedParametersFilename = originalPath;
                    // Only IOException is swallowed while deleting the temp file.
                    try { File.Delete(tempPath); } catch (IOException) { }
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                Trace.TraceWarning(
                    $"[SharedParameterHelper] Could not bind '{name}' ({guid}) to {category}: {ex.Message}");
                failed.Add($"{name} ({ex.Message})");
            }
        }

        return (failed, missing);
    }

    public static void WriteOrigin(Element element, string origin)
        => WriteStringParam(element, OriginGuid, origin);

    /// <summary>
    /// The origin decision for a document: the pinned one when this thread has
    /// pinned one for it, otherwise resolved by <see cref="OriginRule"/> from the
    /// socket's organization and project and, only when needed, the document's
    /// stored pairing.
    /// </summary>
    internal static OriginRule.Decision OriginFor(Document doc)
    {
        // The pin is thread-static and matched by Document.Equals. A pin for another document, or
        // one set on another thread, is ignored here.
        if (_pinned is { } batch && batch.Doc.Equals(doc))
            return batch.Decision;

        var client = WebSocket.PluginWebSocketClient.Instance;
        var provisional = client.ConnectedOrganizationId;
        var currentProjectId = client.CurrentProjectId;
        // A batch counts as open only when an organization is connected and the document carries
        // the agent-opened mark.
        var batchOpen = !string.IsNullOrEmpty(provisional)
                        && LocalPipe.AgentOpenedDocuments.IsMarked(
                            LocalPipe.DocumentLifecycleService.AgentKey(doc));

        // The pair is read from the document ONLY when the answer depends on it.
        ProjectPairing? pairing = null;
        // The stored pairing is read only when OriginRule says the answer depends on it. The last
        // argument of Resolve is true only when the pairing was needed but could not be read.
        var missing = OriginRule.NeedsDocumentPairing(provisional, currentProjectId, batchOpen);
        var known = missing && ExtensibleStorageHelper.TryReadProjectPairing(doc, out pairing);

        return OriginRule.Resolve(
            provisional,
            currentProjectId,
            pairing?.OrganizationId,
            pairing?.ProjectId,
            batchOpen,
            missing && !known);
    }

    /// <summary>
    /// Pins an origin decision for one document, on this thread, for the length of
    /// the returned scope.
    /// </summary>
    internal static IDisposable PinOrigin(Document? doc, OriginRule.Decision? decision)
    {
        // With a null document or decision nothing is pinned, and disposing the result leaves any
        // outer pin as it is.
        if (doc is null || decision is not { } pinned) return NoPin.Instance;

        // Each pin saves the pin it replaces, so nested scopes must be disposed innermost first.
        // Disposing them out of order restores the wrong decision.
        var previous = _pinned;
        _pinned = (doc, pinned);
        return new Unpin(previous);
    }

    /// <summary>
    /// The DRALELOR origin to stamp on elements of <paramref name="doc"/>.
    /// </summary>
    public static string? CurrentOrigin(Document doc)
    {
        return OriginFor(doc).Origin;
    }

    /// <summary>
    /// The origin a verifier compares a read-back column against.
    /// </summary>
    internal static string? OriginComparand(Document doc)
    {
        return OriginFor(doc).Comparand(WebSocket.PluginWebSocketClient.Instance.CurrentProjectId);
    }

    /// <summary>
    /// Whether <paramref name="element"/>'s category belongs to the binding set —
    /// one of the bound categories, or an enabled candidate category that the
    /// identity binding already covers.
    /// </summary>
    public static bool IsInBindingSet(Element element)
    {
        var cat = element.Category;
        if (cat is null) return false;

        // Built-in category Ids equal the enum value, so the ElementId value is compared against
        // the enum cast to long.
        if (BoundCategories.Any(bic => cat.Id.Value == (long)bic)) return true;

        // A candidate category qualifies only when both SyncId and Origin are instance-bound on
        // it.
        return IsEnabledCandidate(element) && IdentityBindingCovers(element.Document, cat);
    }

    /// <summary>
    /// Whether the element's category is an enabled repair candidate.
    /// </summary>
    internal static bool IsEnabledCandidate(Element element)
    {
        var category = element.Category;
        return category is not null
               && DralelorCategoryPlan.IsEnabledCandidate(
                   DralelorCategoryPlan.Candidates, category.BuiltInCategory.ToString());
    }

    /// <summary>
    /// The identity binding (SyncId+Origin) is complete on the category.
    /// Reads back the document's bindings exactly like
    /// ReadBindingReport does; no mutation.
    ///
    /// Type-slot and missing bindings do NOT qualify (they do not cover the
    /// model's instances).
    /// </summary>
    private static bool IdentityBindingCovers(Document doc, Category category)
    {
        var identity = new List<(bool Exists, bool InstanceBound, bool CoversCategory)>();
        foreach (var guid in new[] { SyncIdGuid, OriginGuid })
        {
            var def = FindDefinition(doc, guid);
            if (def is null)
            {
                identity.Add((false, false, false));
                continue;
            }

            InstanceBinding? instance = null;
            var it = doc.ParameterBindings.ForwardIterator();
            while (it.MoveNext())
            {
                // As in EnsureCategoryBinding, the last matching binding wins, and a type binding
                // leaves instance null.
                if (it.Key is InternalDefinition key && key.Id == def.Id)
                    instance = it.Current as InstanceBinding;
            }

            identity.Add((true, instance is not null,
                          instance?.Categories.Contains(category) ?? false));
        }

        return DralelorCategoryPlan.IdentityCovered(identity);
    }

    public static void WriteTypeMark(Element element, string typeMark)
        => WriteStringParam(element, TypeMarkGuid, typeMark);

    public static void WriteHostSyncId(Element element, string hostSyncId)
        => WriteStringParam(element, HostSyncIdGuid, hostSyncId);

    public static void WritePlanFingerprint(Element element, string planFingerprint)
        => WriteStringParam(element, PlanFingerprintGuid, planFingerprint);

    public static string? ReadPlanFingerprint(this Element element)
        => ReadStringParam(element, PlanFingerprintGuid);

    public static void WriteAuditEntry(Element element, string auditEntry)
        => WriteStringParam(element, AuditEntryGuid, auditEntry);

    public static string? ReadAuditEntry(Element element)
        => ReadStringParam(element, AuditEntryGuid);

    /// <summary>
    /// Writes the DRALELOR shared parameter <paramref name="parameterName"/> on
    /// <paramref name="element"/> — and <b>clears</b> it when no value is set.
    ///
    /// This is <see cref="WriteStringParam"/> without the skip: that method is a
    /// no-op when there is nothing to write, which would keep a former value here.
    /// </summary>
    internal static void SetOrClear(Element element, string parameterName, string? value)
    {
        // The lookup is by display name, not GUID, and any name outside AllParams throws.
        var def = AllParams.FirstOrDefault(p => p.Name == parameterName)
                  ?? throw new ArgumentException($"'{parameterName}' is not a {DefinitionGroupName} parameter.", nameof(parameterName));
        var param = element.get_Parameter(def.Guid);
        if (param is not null && !param.IsReadOnly)
            param.Set(value ?? string.Empty);
    }

    /// <summary>
    /// Stamps the DRALELOR type mark on an instance: the label, or the type id when the
    /// label is blank. A caller without a type id stamps nothing.
    /// </summary>
    public static void StampTypedInstanceIdentity(Element instance, string? typeId, string label)
    {
        // Without a type id nothing is stamped, whatever the label.
        if (string.IsNullOrEmpty(typeId)) return;
        // A blank label falls back to the type id.
        WriteTypeMark(instance, string.IsNullOrWhiteSpace(label) ? typeId! : label);
    }

    /// <summary>
    /// Native Revit schedules and tags read the BuiltInParameter.ALL_MODEL_TYPE_MARK
    /// ("Type Mark"). The label is written only when the native field is blank,
    /// unless <paramref name="overwriteExisting"/> is set.
    ///
    /// Safe against read-only / non-existent native Type Mark parameters: those are
    /// logged and skipped.
    /// </summary>
    public static void StampNativeTypeMark(ElementType type, string? label, bool overwriteExisting)
    {
        // A blank label never clears the native Type Mark.
        if (string.IsNullOrWhiteSpace(label)) return;

        var nativeTypeMark = type.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
        if (nativeTypeMark is null || nativeTypeMark.IsReadOnly)
        {
            Trace.TraceWarning(
                $"[SharedParameterHelper] Could not stamp native Type Mark '{label}' on " +
                $"'{type.FamilyName} : {type.Name}' — parameter missing or read-only; continuing.");
            return;
        }

        var existing = nativeTypeMark.AsString();
        var blank = string.IsNullOrWhiteSpace(existing);
        // An existing native value is kept unless overwriteExisting is set. A blank one is always
        // filled.
        if (!overwriteExisting && !blank)
            return;

        nativeTypeMark.Set(label);
    }

    private static void WriteStringParam(Element element, Guid guid, string? value)
    {
        // Empty values are skipped, never written.
        if (string.IsNullOrEmpty(value))
            return;

        var t = Support.Profile.Mark();
        var param = element.get_Parameter(guid);
        Support.Profile.Since("stamp.lookup", t);
        t = Support.Profile.Mark();
        // A null parameter (not bound on this element's category) and a read-only one are both
        // skipped silently.
        if (param is not null && !param.IsReadOnly)
        {
            param.Set(value);
        }
        Support.Profile.Since("stamp.write", t);
    }

    private static InternalDefinition? FindDefinition(Document doc, Guid guid)
    {
        var param = SharedParameterElement.Lookup(doc, guid);
        return param?.GetDefinition();
    }

    /// <summary>
    /// Present means a definition exists and it has a binding of either kind in this document.
    /// </summary>
    private static bool ParameterExists(Document doc, Guid guid)
    {
        var definition = FindDefinition(doc, guid);
        if (definition == null)
            return false;

        var iterator = doc.ParameterBindings.ForwardIterator();
        while (iterator.MoveNext())
        {
            if (iterator.Key is InternalDefinition key && key.Id == definition.Id)
                return true;
        }

        return false;
    }

    private static CategorySet BuildCategorySet(Document doc, IReadOnlyList<BuiltInCategory> required)
    {
        var categories = new CategorySet();
        foreach (var (bic, cat) in PresentCategories(doc, required))
            categories.Insert(cat);
        return categories;
    }

    /// <summary>
    /// Categories the document does not have come back null from the indexer and are dropped.
    /// </summary>
    private static List<(BuiltInCategory, Category)> PresentCategories(
        Document doc, IEnumerable<BuiltInCategory> set)
        => set.Select(c => (Category: c, bic: doc.Settings.Categories[c]))
              .Where(x => x.bic != null)
              .Select(x => (x.Category, x.bic!))
              .ToList();

    /// <summary>
    /// Widening pass: adds every category of <paramref name="set"/> that the
    /// document has to the DRALELOR parameters' instance bindings where it is missing.
    /// Existing categories are kept; nothing is removed. Type bindings are left alone.
    /// </summary>
    private static void EnsureAllCategoriesBound(Document doc, IReadOnlyList<BuiltInCategory> set)
    {
        try
        {
            var ourIds = AllParams
                .Select(p => FindDefinition(doc, p.Guid)?.Id)
                .Where(id => id is not null)
                .ToHashSet()!;

            // The categories we want on the binding: those of the set this
            // document actually has.
            var desired = PresentCategories(doc, set).Select(x => x.Item2).ToList();

            // Plan first: only bindings that lack a desired category are rebound.
            var plans = new List<(Definition Definition, List<Category> Existing)>();
            var it = doc.ParameterBindings.ForwardIterator();
            while (it.MoveNext())
            {
                if (it.Key is not InternalDefinition key || !ourIds.Contains(key.Id))
                    continue;
                // Type bindings are skipped here, so their categories are never widened.
                if (it.Current is not InstanceBinding instance)
                    continue; // a type binding is not ours to repair

                var existing = new List<Category>();
                foreach (Category c in instance.Categories)
                    existing.Add(c);

                // Categories are compared by Id value. Only bindings that gain at least one
                // category are planned.
                var added = BindingUnion.Added(
                    existing.Select(c => c.Id.Value).ToList(),
                    desired.Select(c => c.Id.Value).ToList());

                if (added.Count > 0)
                    plans.Add((it.Key, existing));
            }

            // The rebinds run only after the iterator loop ends, so ReInsert never changes the
            // binding map while its iterator is still live.
            foreach (var (definition, existing) in plans)
            {
                // Existing comes before desired in the Concat, so when an Id appears in both lists
                // the dictionary keeps the Category object already on the binding.
                var byId = existing
                    .Concat(desired)
                    .GroupBy(c => c.Id.Value)
                    .ToDictionary(g => g.Key, g => g.First());
                var (union, added) = BindingUnion.Merge(
                    existing.Select(c => c.Id.Value).ToList(),
                    desired.Select(c => c.Id.Value).ToList());

                var newCategories = doc.Application.Create.NewCategorySet();
                foreach (var id in union)
                    newCategories.Insert(byId[id]);

                var newBinding = doc.Application.Create.NewInstanceBinding(newCategories);
                // ReInsert replaces the whole category set. That is why the union keeps every
                // existing category: leaving one out would unbind it. A false result is only
                // logged.
                var ok = doc.ParameterBindings.ReInsert(definition, newBinding, GroupTypeId.IdentityData);

                var delta = string.Join(", ", added.Select(id => byId[id].Name));
                Trace.TraceInformation(
                    $"[SharedParameterHelper] {(ok ? "Widened" : "Could not widen")} '{definition.Name}' " +
                    $"binding: added {added.Count} ({delta}), kept {existing.Count} already bound");
            }
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("[SharedParameterHelper] Failed to update category bindings: " + ex.Message);
        }
    }

    /// <summary>
    /// The origin decision pinned for one document on this thread by
    /// <see cref="PinOrigin"/>; <see cref="OriginFor"/> returns it for that document.
    /// </summary>
    [System.ThreadStatic]
    private static (object? Doc, OriginRule.Decision Decision)? _pinned;

    private sealed class Unpin(( object? Doc, OriginRule.Decision Decision)? previous) : IDisposable
    {
        public void Dispose() => _pinned = previous;
    }
    private sealed class NoPin : IDisposable
    {
        public static readonly NoPin Instance = new();
        public void Dispose() { }
    }

    private sealed record SharedParamDef(string Name, Guid Guid, string Description);

    /// <summary>
    /// Document-cache identity: <see cref="Document.CreationGUID"/> together with
    /// the document's path, so a document saved to a new path gets a new entry.
    /// </summary>
    internal static string DocCacheKey(Document doc) =>
        CacheKey(doc.CreationGUID, doc.PathName);

    internal static string CacheKey(Guid creationGuid, string? pathName) =>
        $"{creationGuid}|{pathName ?? ""}";
}
