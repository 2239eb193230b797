using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Dralelor.RevitPlugin.Auth;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Logging;
using Dralelor.RevitPlugin.Models;
using Dralelor.RevitPlugin.Revit;
using Dralelor.RevitPlugin.Support;
using Dralelor.RevitPlugin.UI;
using Dralelor.RevitPlugin.Update;
using Dralelor.RevitPlugin.WebSocket;

namespace Dralelor.RevitPlugin
{
    /// <summary>
    /// Revit loads this as the add-in's external application. Its static state is shared between
    /// Revit event handlers on the API thread and socket callbacks that may run on other threads.
    /// </summary>
    public class App : IExternalApplication
    {
        private UIControlledApplication _uiApp = null!;
        private AgentEditMarker? _editMarker;

        // Registration handle of the loss-cause updater; released in OnShutdown.
        private LossCauseCapture.PartMakerDeletionAnchor? _lossCauseAnchor;

        // The document waiting for a project pairing when the project list arrives.
        private static Document? _unpairedDocument = null;

        // Dispatcher captured on the Revit API thread in OnStartup. Used
        // by event handlers that fire on background threads (WebSocket receive loop).
        private static Dispatcher? _uiDispatcher;

        // Dedup state for the last reported pairing / active document.
        private static volatile string? _lastReportedProjectId;
        /// <summary>
        /// Written from socket callbacks and read on the API thread, hence volatile. Together with
        /// the project id they are the last report ReportActiveProject compares against; clearing
        /// all four forces the next report.
        /// </summary>
        private static volatile string? _lastReportedDocumentTitle;
        private static volatile string? _lastReportedDocumentGuid;
        private static volatile string? _lastReportedDocumentKey;
        private static volatile ActiveDocumentSignal.Identity? _lastSentActiveDocument;

        /// <summary>
        /// Only ever set to true, so each dialog kind shows at most once while Revit runs.
        /// </summary>
        private static bool _softDialogShownThisSession;
        private static bool _mandatoryDialogShownThisSession;

        private static PipeServer? _pipeServer;
        private static System.Threading.Timer? _headlessDialFallback;

        /// <summary>
        /// Runs <paramref name="action"/> on the Revit API / UI thread. Returns false when
        /// there is no dispatcher (a defect) or the action threw, so a caller that must know
        /// whether its side effect happened can tell; the failure is logged, not swallowed.
        /// </summary>
        /// <param name="what">Short name used in the failure log.</param>
        /// <param name="action">The side effect to run on the UI thread.</param>
        /// <param name="blocking">False for UI updates (fire-and-forget).</param>
        private static bool OnUiThread(string what, System.Action action, bool blocking)
        {
            // Copied once so the check and the calls below use the same dispatcher. It stays null
            // until OnStartup captures it, so any call before then returns false and shows
            // nothing.
            var dispatcher = _uiDispatcher;
            if (dispatcher == null)
            {
                Trace.TraceError(
                    $"[Dralelor] Cannot show '{what}': no UI dispatcher is available. Nothing was " +
                    "displayed. This is a defect, not a user condition — report it.");
                return false;
            }

            try
            {
                // Already on the dispatcher's thread: the action runs inline instead of being
                // queued behind the current handler.
                if (dispatcher.CheckAccess())
                {
                    action();
                }
                else if (blocking)
                {
                    // Off the UI thread, blocking waits for the action to finish, while
                    // BeginInvoke only queues it. In that case true means "queued", and an
                    // exception the action throws later never reaches the catch below.
                    dispatcher.Invoke(action);
                }
                else
                {
                    dispatcher.BeginInvoke(action);
                }
                return true;
            }
            catch (Exception ex)
            {
                Trace.TraceError($"[Dralelor] '{what}' failed on the UI thread: {ex.Message}");
                return false;
            }
        }

        public Result OnStartup(UIControlledApplication application)
        {
            PluginLogger.Initialize();
            // Create-or-load the persisted one-token-per-INSTALL identity
            // BEFORE anything can emit telemetry, so the very first event already
            // carries the real install_id. A failure falls back to an EPHEMERAL id
            // and is recorded — never silently dropped and never an empty token.
            try
            {
                TelemetryContext.InstallId = ConnectionSettings.GetOrCreateInstallId();
            }
            catch (Exception ex)
            {
                TelemetryContext.InstallId = ConnectionSettings.EphemeralInstallId();
                Trace.TraceWarning(
                    $"[Dralelor] install_id init failed: {ex.Message} — using an ephemeral id for " +
                    "this session; it is unique but NOT stable across restarts.");
            }

            try
            {
                _uiApp = application;

                // Wire the Revit.Async dispatcher: it schedules work onto the Revit
                // API thread. This call must live here in OnStartup, where Revit
                // allows the external event it relies on to be registered.
                global::Revit.Async.RevitTask.Initialize(application);

                // Inject the plugin's token refresh into TokenRefresh.Provider.
                TokenRefresh.Provider = TokenRefresh.FromAccessTokenSourceAsync;

                // An AHEAD refresh on the same ladder — still a refresh, only
                // minted while the access token still has a useful lifetime.
                TokenRefresh.AheadProvider = TokenRefresh.AheadFromAccessTokenSourceAsync;

                // Load the durable write budget BEFORE any delegate can fire —
                // OnStartup subscribes Application.Idling just below.
                AutonomousBudgetStore.Load();

                // Subscribed before TryHeadlessConnect at the end of startup arms the dial, since
                // the dial fires only from an Idling event.
                application.Idling += OnRevitIdling;

                // The environment snapshot + telemetry base are Revit-version
                // facts known here and constant for the session.
                try
                {
                    var ca = application.ControlledApplication;
                    TelemetryContext.RevitVersion = ca.VersionNumber;
                    TelemetryContext.Os = System.Runtime.InteropServices
                        .RuntimeInformation.OSDescription +
                        "; uiCulture=" + System.Globalization.CultureInfo.CurrentUICulture.Name;

                    // Telemetry base. This adds a startup sync read on the UI thread.
                    var telemetrySettings = ConnectionSettings.Load();
                    // BEFORE the client initializes, so the first handshake
                    // already uses the provisioned policy.
                    DatumAutonomy.Set(telemetrySettings.DatumAutonomousOrDefault);
                    // The autonomy policy is set just above so the client's first handshake uses
                    // it. A failure anywhere in this block is logged and startup continues.
                    TelemetryClient.Instance.Initialize(
                        telemetrySettings.HttpBaseUrl,
                        telemetrySettings.TelemetryEnabled);

                    // One env_snapshot per session.
                    var snapshotFields = EnvironmentSnapshot.Capture(
                        ca.VersionNumber, ca.VersionBuild, ca.Language.ToString());
                    PluginLogger.LogEvent("env_snapshot", snapshotFields,
                        null, true, false, true);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceWarning(
                        "[Dralelor] env_snapshot/telemetry init failed: " + ex.Message);
                }

                // Load the icon library BEFORE any PushButtonData is
                // created, so every button picks up its glyph.
                IconLibrary.Initialize();

                string assemblyLocation = Assembly.GetExecutingAssembly().Location;
                // OnStartup runs on the Revit UI thread, so Dispatcher.CurrentDispatcher a few
                // lines below is that thread's dispatcher. An OnUiThread call made before that
                // capture returns false.
                var handles = RibbonBuilder.Build(application, assemblyLocation);

                // Attach the Connect/Disconnect button and apply the
                // initial "Disconnected" state.
                RibbonStatus.Attach(handles.Connect);

                // Capture the UI dispatcher for background-thread safe UI updates.
                _uiDispatcher = Dispatcher.CurrentDispatcher;

                // Set initial state to Disconnected
                RibbonStatus.SetState(RibbonState.Disconnected, null, null);

                // Subscribe to the theme change once, so icon-bearing
                // controls re-resolve their icons when the user flips the theme.
                IconLibrary.SubscribeThemeChanged(application);
                IconLibrary.ThemeChanged += RibbonStatus.RefreshIconsForTheme;

                // Attach the live Activity Mode buttons and start
                // tracking WriteGate changes.
                AgentModeStatus.Attach(handles.AgentMode);
                IconLibrary.ThemeChanged += AgentModeStatus.RefreshIconsForTheme;
                WriteGate.ModeChanged += AgentModeStatus.SetMode;

                // One seam turns a mode change into a wire message; leaving
                // OFF re-reports the active project.
                ModeSignal.Wire(
                    PluginWebSocketClient.Instance,
                    ReReportAfterLeavingOff);

                WireDocumentEvents(application);

                // Subscribe to all incoming WebSocket message
                // callbacks here, so the Ribbon connect button can go straight
                // to ConnectAsync.
                var ws = PluginWebSocketClient.Instance;
                ws.OnProjectsReceived += OnProjectsReceived;
                ws.OnProjectsReceived += OnProjectsCachePopulated;
                ws.OnConnected += OnWebSocketConnected;
                ws.OnConnected += OnConnectedRibbon;
                ws.OnProjectAck += OnProjectAckRibbon;
                ws.OnDisconnected += OnDisconnectedRibbon;
                ws.OnUpdateAvailable += OnUpdateAvailableRibbon;
                ws.OnAuthRefused += OnAuthRefusedRibbon;
                ws.OnReconnectExhausted += OnReconnectExhaustedRibbon;

                // One boundary decides the
                // Revit-startup writability policy.
                WriteGate.InitFromEnvironment();
                AutonomyEntitlement.HydrateFromSettings();
                AutonomyEntitlement.RefreshInBackground();
                AgentModeStatus.SetMode(WriteGate.Current());

                // The local agent pipe, when the environment asks for it.
                if (PipeListenerPolicy.ShouldStartFromEnvironment())
                {
                    try
                    {
                        // Pipe security problems must surface to the USER.
                        PipeServer.SecurityAlert += OnPipeSecurityAlert;
                        // SecurityAlert is subscribed before the server is built, so an alert
                        // raised by the constructor or Start is still shown. If startup fails, the
                        // handler is removed together with the server.
                        _pipeServer = new PipeServer(application.ControlledApplication.VersionNumber);
                        _pipeServer.Start();
                    }
                    catch (System.Exception ex)
                    {
                        // A failed pipe must never prevent the plugin from loading;
                        // the plugin remains usable without agent read access.
                        Trace.TraceWarning("[Dralelor] Pipe server failed to start: " + ex.Message);
                        PipeServer.SecurityAlert -= OnPipeSecurityAlert;
                        _pipeServer = null;
                    }
                }

                // The headless dial is armed here and fires on the first Idling.
                TryHeadlessConnect();

                Trace.TraceInformation("[Dralelor] Plugin loaded successfully");
                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                Trace.TraceError("[Dralelor] OnStartup failed: " + ex.Message);
                return Result.Failed;
            }
        }

        // Headless dial guarded behind DRALELOR_HEADLESS_CONNECT
        // env var; default = no-dial. Empty/unset → NoDial.
        private static void TryHeadlessConnect()
        {
            try
            {
                var rawMode = System.Environment.GetEnvironmentVariable("DRALELOR_HEADLESS_CONNECT");
                if (!HeadlessConnectPolicy.IsRequested(rawMode))
                {
                    return;
                }

                var settings = ConnectionSettings.Load();
                // A stored refresh token counts as a credential even when the access token is no
                // longer valid.
                var decision = HeadlessConnectPolicy.Decide(
                    rawMode,
                    settings.HasValidToken || settings.GetRefreshToken() != null,
                    settings.ServerUrl);

                var note = HeadlessConnectPolicy.BootLine(decision);
                if (note != null)
                {
                    Trace.TraceInformation(note);
                }

                if (decision != HeadlessConnectPolicy.Decision.Dial)
                {
                    return;
                }

                // Captured now so the dial line can report the delay until the first Idling and
                // whether the synchronization context changed.
                var sinceStartup = System.Diagnostics.Stopwatch.StartNew();
                var startupContext = SyncContextName();
                // The closure holds the settings object loaded now, so the dial uses this server
                // URL and transport, not a reload at Idling. The timer below has an infinite
                // period, so it ticks once, after IdlingCap.
                _headlessDial.Arm(trigger =>
                    DialHeadless(settings, trigger, sinceStartup, startupContext));

                // The dial waits for the first Idling event. If Revit never
                // idles within the cap, the pending dial is cancelled.
                _headlessDialFallback = new System.Threading.Timer(
                    _ => HeadlessIdlingCapTick(sinceStartup),
                    null,
                    HeadlessConnectPolicy.IdlingCap,
                    System.Threading.Timeout.InfiniteTimeSpan);
            }
            catch (System.Exception ex)
            {
                Trace.TraceError("[Dralelor] headless connect failed: " + ex.Message);
            }
        }

        // Runs on a ThreadPool thread when the idling cap elapses. Cancels a
        // dial that is still waiting and logs that Revit never idled; every failure is
        // caught here, since nothing observes exceptions on this thread.
        private static void HeadlessIdlingCapTick(
            System.Diagnostics.Stopwatch sinceStartup)
        {
            try
            {
                // Warns only when TryCancel reports that it took a pending dial; if the dial
                // already fired there is nothing to report.
                if (_headlessDial.TryCancel())
                {
                    Trace.TraceWarning(
                        HeadlessConnectPolicy.NeverIdledLine(sinceStartup.Elapsed));
                }
            }
            catch (System.Exception ex)
            {
                Trace.TraceError("[Dralelor] headless idling-cap tick failed: " + ex.Message);
            }
        }

        // The synchronization context in force where this runs; logged at
        // arm time and at dial time.
        private static string SyncContextName()
        {
            return System.Threading.SynchronizationContext.Current?.GetType().Name ?? "none";
        }

        // Dispatched to Revit idling, NOT opened from the load boundary.
        private static void DialHeadless(
            ConnectionSettings settings,
            string trigger,
            System.Diagnostics.Stopwatch sinceStartup,
            string startupContext)
        {
            try
            {
                // Release the idling-cap timer first: once the dial fires, the cap
                // has nothing left to cancel.
                _headlessDialFallback?.Dispose();
                _headlessDialFallback = null;

                Trace.TraceInformation(
                    HeadlessConnectPolicy.DialLine(
                        trigger, sinceStartup.Elapsed, startupContext, SyncContextName()));

                var client = PluginWebSocketClient.Instance;
                ClientWiring.EnsureWired(client);

                // Time-to-first-success only. We unhook on the first terminal outcome,
                // matching the headless one-shot contract.
                var sinceDial = System.Diagnostics.Stopwatch.StartNew();
                // Both handlers are declared null first so each lambda can unsubscribe itself by
                // name. A connect removes both. A first error removes only itself, so onConnected
                // stays hooked and still logs a later success.
                System.Action? onConnected = null;
                System.Action<string>? onFirstError = null;
                onConnected = () =>
                {
                    client.OnConnected -= onConnected;
                    client.OnError -= onFirstError;
                    Trace.TraceInformation(
                        HeadlessConnectPolicy.ConnectedLine(sinceDial.Elapsed));
                };
                onFirstError = slug =>
                {
                    client.OnError -= onFirstError;
                    Trace.TraceWarning(
                        HeadlessConnectPolicy.FirstFailureLine(slug, sinceDial.Elapsed));
                };
                client.OnConnected += onConnected;
                client.OnError += onFirstError;

                TelemetryContext.BeginAttempt();
                // ConnectAsync is not awaited, so the catch below sees only what throws before it
                // returns. A missing token is passed as an empty string; the dial still goes
                // ahead.
                client.ConnectAsync(settings.ServerUrl, settings.GetToken() ?? "", settings.PreferredTransport);
            }
            catch (System.Exception ex)
            {
                Trace.TraceError("[Dralelor] headless connect failed: " + ex.Message);
            }
        }

        // Release every subscription and singleton
        // resource the plugin holds, so nothing keeps plugin types alive after shutdown.
        public Result OnShutdown(UIControlledApplication application)
        {
            try
            {
                // Idling is unhooked first, so no idle tick can fire the dial while the rest is
                // being torn down.
                application.Idling -= OnRevitIdling;
                // Normally the dial has already fired and this is a safe no-op. If
                // Revit exited while it was still waiting, release the timer.
                _headlessDialFallback?.Dispose();
                _headlessDialFallback = null;

                application.ControlledApplication.DocumentOpened -= OnDocumentOpened;
                application.ViewActivated -= OnViewActivated;
                application.ControlledApplication.DocumentSaved -= OnDocumentSaved;
                application.ControlledApplication.DocumentSavedAs -= OnDocumentSavedAs;
                application.ControlledApplication.DocumentChanged -= OnDocumentChanged;
                application.ControlledApplication.FailuresProcessing -= LossCauseCapture.OnFailuresProcessing;

                // Unregister the loss-cause Updater after the
                // unsubscribes above.
                try
                {
                    LossCauseCapture.Unregister(_lossCauseAnchor);
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                {
                    Trace.TraceWarning(
                        "[Dralelor] loss cause capture unregister: " + ex.Message);
                }
                _lossCauseAnchor = null;

                // Release the agent edit marker.
                try
                {
                    AgentEditMarker.Unregister(_editMarker);
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                {
                    Trace.TraceWarning("[Dralelor] edit marker unregister: " + ex.Message);
                }
                _editMarker = null;

                application.ControlledApplication.DocumentClosing -= OnDocumentClosing;
                application.ControlledApplication.DocumentReloadedLatest -= OnDocumentReplacedUnderUs;
                application.ControlledApplication.DocumentSynchronizedWithCentral -= OnDocumentReplacedUnderUs;
                application.ControlledApplication.DocumentSavingAs -= OnDocumentSavingAs;
                application.ControlledApplication.DocumentClosed -= OnDocumentClosed;
                IconLibrary.ThemeChanged -= RibbonStatus.RefreshIconsForTheme;
                IconLibrary.UnsubscribeThemeChanged(application);
                IconLibrary.ThemeChanged -= AgentModeStatus.RefreshIconsForTheme;
                WriteGate.ModeChanged -= AgentModeStatus.SetMode;
                PluginWebSocketClient.Instance.OnUpdateAvailable -= OnUpdateAvailableRibbon;
                PluginWebSocketClient.Instance.OnAuthRefused -= OnAuthRefusedRibbon;
                PluginWebSocketClient.Instance.OnReconnectExhausted -= OnReconnectExhaustedRibbon;
                // Drop the pipe security alert subscription and the pipe.
                PipeServer.SecurityAlert -= OnPipeSecurityAlert;
                // The alert handler is removed just above, before the pipe is disposed, so
                // teardown of the pipe cannot raise a dialog.
                _pipeServer?.Dispose();
                _pipeServer = null;
                // Bounded client close.
                ShutdownDisconnect.Run(PluginWebSocketClient.Instance.DisconnectAsync, ShutdownDisconnect.Bound);
                // Dispose follows the bounded disconnect, so the close gets its bounded chance to
                // finish first.
                PluginWebSocketClient.Instance.Dispose();

                // Bounded final flush on host exit.
                Support.TelemetryClient.Instance.Shutdown();

                Trace.TraceInformation("[Dralelor] Plugin shutdown complete");
                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                Trace.TraceError("[Dralelor] OnShutdown failed: " + ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// The Revit half of OnStartup: document and view events and the two updaters. Kept apart
        /// from the WPF parts so that it runs where WPF does not.
        /// </summary>
        internal void WireDocumentEvents(UIControlledApplication application)
        {
            // Subscribe to DocumentOpened to detect paired documents.
            application.ControlledApplication.DocumentOpened += OnDocumentOpened;

            // View-based active-project tracking. Revit raises ViewActivated
            // whenever the active document/view changes, so this is the reliable
            // per-document activation signal.
            application.ViewActivated += OnViewActivated;

            // Hook from document activation paths into DocumentLifecycleService.
            DocumentLifecycleService.ActivatedDocumentReporter = doc =>
            {
                ReportActiveDocument(doc);
                // Family documents are still reported as the active document, but never as the
                // active project.
                if (!doc.IsFamilyDocument)
                {
                    ReportActiveProject(doc);
                }
            };

            // Subscribe to document lifecycle events for active document reporting.
            application.ControlledApplication.DocumentClosed += OnDocumentClosed;
            application.ControlledApplication.DocumentSaved += OnDocumentSaved;
            application.ControlledApplication.DocumentSavedAs += OnDocumentSavedAs;

            // Record committed changes into the change journal and the synced-element tracker.
            application.ControlledApplication.DocumentChanged += OnDocumentChanged;

            // Loss-cause capture at failures processing.
            application.ControlledApplication.FailuresProcessing +=
                LossCauseCapture.OnFailuresProcessing;

            // Register the loss-cause Updater. A registration failure
            // does not block the rest of plugin startup; the trace line
            // surfaces the gap.
            try
            {
                // Only these two exception types are absorbed, here and for the edit marker
                // below. Any other exception reaches the outer catch, and OnStartup returns
                // Failed.
                _lossCauseAnchor = LossCauseCapture.Register(application.ActiveAddInId);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                Trace.TraceWarning(
                    "[Dralelor] evt=loss_cause_capture updater registration " +
                    "failed, the event half still records: " + ex.Message);
            }
            catch (System.InvalidOperationException ex)
            {
                Trace.TraceWarning(
                    "[Dralelor] evt=loss_cause_capture updater registration " +
                    "failed, the event half still records: " + ex.Message);
            }

            // Mark every element an agent commits as an agent edit.
            try
            {
                _editMarker = AgentEditMarker.Register(application.ActiveAddInId);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                Trace.TraceWarning(
                    "[Dralelor] evt=edit_marker registration failed, user edits will " +
                    "not be marked: " + ex.Message);
            }
            catch (System.InvalidOperationException ex)
            {
                Trace.TraceWarning(
                    "[Dralelor] evt=edit_marker registration failed, user edits will " +
                    "not be marked: " + ex.Message);
            }

            application.ControlledApplication.DocumentClosing += OnDocumentClosing;

            // These write no Dralelor property — the document KEEPS its
            // guid, so the tracker (keyed on that guid) stays live.
            application.ControlledApplication.DocumentReloadedLatest += OnDocumentReplacedUnderUs;
            application.ControlledApplication.DocumentSynchronizedWithCentral += OnDocumentReplacedUnderUs;

            // Save As changes the document key; drop its framing scan first.
            application.ControlledApplication.DocumentSavingAs += OnDocumentSavingAs;
        }

        // ====================================================================
        // Revit IdlingEvent handler
        // ====================================================================

        // Stamps the API-thread pulse and fires the pending headless dial on the
        // first idling event.
        private static void OnRevitIdling(object? sender, IdlingEventArgs e)
        {
            // This runs on every idle tick, so it stays cheap. TryFire is only called while a dial
            // is armed.
            ApiThreadPulse.Stamp();

            if (_headlessDial.IsArmed)
            {
                _headlessDial.TryFire("first_idling");
            }

        }

        // The pipe security alert is shown inside Revit as a TaskDialog
        // rather than a modal Win32 MessageBox.
        private static void OnPipeSecurityAlert(string message)
        {
            // Non-blocking, so the thread raising the alert does not wait for the user to close
            // the dialog.
            try
            {
                // The alert can be raised on a background thread, so it is
                // marshalled via OnUiThread, which logs when no dispatcher exists.
                OnUiThread("pipe security alert", () =>
                {
                    try
                    {
                        var dialog = new TaskDialog("Agent channel disabled")
                        {
                            MainInstruction = "Axolotl BIM could not open its local agent channel",
                            MainContent = message,
                            CommonButtons = TaskDialogCommonButtons.Close,
                            TitleAutoPrefix = false
                        };
                        dialog.Show();
                    }
                    catch (System.Exception ex)
                    {
                        Trace.TraceWarning("[Dralelor] Pipe security dialog failed: " + ex.Message);
                    }
                }, blocking: false);
            }
            catch (System.Exception ex)
            {
                Trace.TraceWarning("[Dralelor] Could not surface pipe security alert: " + ex.Message);
            }
        }

        // ====================================================================
        // DocumentOpened handler
        // ====================================================================

        private void OnDocumentOpened(object? sender, DocumentOpenedEventArgs e)
        {
            // Drop any stale framing scan for the opened document.
            try { DropHostFramingScan(e.Document); }
            catch (System.Exception ex)
            {
                Trace.TraceWarning("[Dralelor] host framing scan drop on open: " + ex.Message);
            }

            // The scan drop above has its own try and runs before the family filter. A drop
            // failure does not stop the report, and family documents lose stale scans too.
            try
            {
                // Ignore family documents.
                var doc = e.Document;
                if (doc == null || doc.IsFamilyDocument)
                    return;

                ReportIfActive(sender, doc, "DocumentOpened");
            }
            catch (System.Exception ex)
            {
                Trace.TraceWarning("[Dralelor] OnDocumentOpened error: " + ex.Message);
            }
        }

        // ====================================================================
        // ViewActivated handler (active-project tracking)
        // ====================================================================

        private void OnViewActivated(object? sender, ViewActivatedEventArgs e)
        {
            try
            {
                var activatedDoc = e.Document;

                // The active document is reported before the family filter. A family document, or
                // null, still replaces the active document on the server; only project documents
                // go on to pairing.
                ReportActiveDocument(activatedDoc);
                if (activatedDoc == null || activatedDoc.IsFamilyDocument)
                    return;

                ReportActiveProject(activatedDoc);
            }
            catch (System.Exception ex)
            {
                Trace.TraceWarning("[Dralelor] OnViewActivated error: " + ex.Message);
            }
        }

        /// <summary>
        /// Keep the agent-edit mark on the document's current key.
        /// The mark is carried only when the save succeeded; failing to carry it
        /// understates "agent edit", it does not block the save.
        /// </summary>
        private static void LogRekey(
            string operation, RevitAPIPostDocEventArgs e)
        {
            var doc = e.Document;
            bool ok = e.Status == RevitAPIEventStatus.Succeeded;
            // A re-key is attempted only for a succeeded save; a failed save leaves the mark on
            // the old key.
            bool carried = ok && AgentOpenedDocuments.Rekey(
                DocumentLifecycleService.AgentKey(doc));
            Trace.TraceInformation(AgentOpenedDocuments.MarkLine(
                operation, doc?.Title, null,
                !ok ? "save not succeeded, unchanged"
                       : (carried ? "re-keyed" : "not marked")));
        }

        private void OnDocumentSaved(object? sender, DocumentSavedEventArgs e)
        {
            // Carry the mark before anything below can throw.
            try { LogRekey("save", e); }
            catch (System.Exception ex)
            {
                Trace.TraceWarning("[Dralelor] agent mark re-key on save: " + ex.Message);
            }

            try
            {
                var doc = e.Document;
                if (doc == null || doc.IsFamilyDocument) return;
                ReportIfActive(sender, doc, "DocumentSaved");
            }
            catch (System.Exception ex)
            {
                Trace.TraceWarning("[Dralelor] OnDocumentSaved error: " + ex.Message);
            }
        }

        // ====================================================================
        // DocumentClosed handler (clear active project on doc switch)
        // ====================================================================

        private void OnDocumentClosed(object? sender, DocumentClosedEventArgs e)
        {
            // The mark is by document id, and ids can be recycled, so a
            // completed close removes it; a close that did not succeed keeps it.
            try
            {
                // pruned is negative when nothing was noted at closing. Otherwise the outcome is
                // logged as removed or, for a close that did not succeed, kept.
                bool closed = e.Status == RevitAPIEventStatus.Succeeded;
                int pruned = AgentOpenedDocuments.Closed(e.DocumentId, closed);
                Trace.TraceInformation(AgentOpenedDocuments.MarkLine(
                    "closed", null, e.DocumentId,
                    pruned < 0 ? "nothing noted" : (closed ? $"removed {pruned}" : "close not succeeded, kept")));
            }
            catch (System.Exception ex)
            {
                Trace.TraceWarning("[Dralelor] agent mark drop on close: " + ex.Message);
            }

            try
            {
                if (sender is not Autodesk.Revit.ApplicationServices.Application revitApp)
                    return;

                // The closed document is gone by now, so the active one is re-read from the UI.
                // When none is left, null is reported as no active document.
                var uiApp = new UIApplication(revitApp);
                var activeDoc = uiApp.ActiveUIDocument?.Document;

                ReportActiveDocument(activeDoc);
            }
            catch (System.Exception ex)
            {
                Trace.TraceWarning("[Dralelor] OnDocumentClosed error: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends active_document_changed to the server if the WebSocket is connected.
        /// </summary>
        private static void ReportActiveDocument(Document? doc)
        {
            var ws = PluginWebSocketClient.Instance;
            if (!ws.IsConnected)
                return;
            // A null document becomes Identity.None and still goes through the dedupe and send. So
            // closing the last document reports that none is active.
            var identity = doc == null
                ? ActiveDocumentSignal.Identity.None
                : new ActiveDocumentSignal.Identity(
                    doc.CreationGUID.ToString(), DocumentKey.For(doc.PathName), doc.Title);
            // The identity is stored before the send, so a burst of ViewActivated events for one
            // document costs one message. A disconnect or leaving OFF resets it, so the next
            // connect sends again.
            if (!ActiveDocumentSignal.ShouldSend(_lastSentActiveDocument, identity))
            {
                return;
            }
            _lastSentActiveDocument = identity;
            // The settings promotion rides the SAME envelope as
            // this signal: one message, one socket write.
            JsonObject promotion = ProjectSettingsSignal.Message(
                identity,
                Revit.SideHoldSettingsStore.ReadForWire(doc),
                Revit.ProjectRoleStore.ReadForWire(doc));
            ws.SendActiveDocumentAndSettingsAsync(identity, promotion);
        }

        /// <summary>
        /// Push a settings change NOW, with no document edge.
        ///
        /// It deliberately does NOT coalesce the way
        /// <see cref="ReportActiveDocument"/> does: this one fires on a user edit,
        /// not once per active-document change.
        /// </summary>
        internal static void ReportProjectSettings(Document doc)
        {
            var ws = PluginWebSocketClient.Instance;
            if (!ws.IsConnected)
                return;
            var identity = new ActiveDocumentSignal.Identity(
                doc.CreationGUID.ToString(), DocumentKey.For(doc.PathName), doc.Title);
            ws.SendProjectSettingsChangedAsync(
                ProjectSettingsSignal.Message(
                    identity,
                    Revit.SideHoldSettingsStore.ReadForWire(doc),
                    Revit.ProjectRoleStore.ReadForWire(doc)));
        }

        // ====================================================================
        // Document replaced under us (reload latest / sync with central)
        // ====================================================================

        private void OnDocumentReplacedUnderUs(object? sender, RevitAPIPostDocEventArgs e)
        {
            // A wholesale replace changes the model's version, so every
            // scan keyed on the old one is dead; drop the cached scan too.
            DropHostFramingScan(e.Document);

            // Mark the synced version boundary in the change journal.
            try
            {
                var doc = e.Document;
                if (doc != null)
                {
                    ChangeJournals.MarkSynced(doc);
                }
            }
            catch (System.InvalidOperationException ex)
            {
                Trace.TraceWarning("[Dralelor] change journal sync mark failed: " + ex.Message);
            }
        }

        // Save As changes the document key; drop its framing scan first.
        private void OnDocumentSavingAs(object? sender, DocumentSavingAsEventArgs e)
        {
            DropHostFramingScan(e.Document);
        }

        /// <summary>Drop one document's framing scan, or all of them.</summary>
        private static void DropHostFramingScan(Document? doc)
        {
            try
            {
                // A null document gives no key to target, so every scan and memo is cleared. A
                // rescan costs time; a stale scan gives a wrong answer.
                if (doc == null)
                {
                    HostFramingScanCache.Shared.Clear();
                    // Cached per-document resolution facts go with the scans.
                    ResolutionMemo.Shared.Clear();
                    return;
                }

                // The scan cache and the resolution memo are invalidated with the same key, one
                // after the other.
                var key = HostFramingReader.CacheKey(doc);
                // Invalidate the cached resolution facts for this
                // document's key right beside the framing-scan invalidation.
                HostFramingScanCache.Shared.Invalidate(key);
                ResolutionMemo.Shared.Invalidate(key);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                // The document key may not be readable here. Clear ALL
                // scans and all resolution memos; a stale result is worse than a rescan.
                HostFramingScanCache.Shared.Clear();
                ResolutionMemo.Shared.Clear();
                Trace.TraceWarning("[Dralelor] host framing scan drop, cleared all: " + ex.Message);
            }
        }

        // ====================================================================
        // DocumentClosing handler (fires BEFORE Revit closes the document)
        // ====================================================================

        private void OnDocumentClosing(object? sender, DocumentClosingEventArgs e)
        {
            // Drop the document's framing scan while its key still exists.
            try { DropHostFramingScan(e.Document); }
            catch (System.Exception ex)
            {
                Trace.TraceWarning("[Dralelor] host framing scan drop on close: " + ex.Message);
            }

            // The document's journal dies with it.
            try
            {
                var doc = e.Document;
                if (doc != null) ChangeJournals.Forget(doc);
            }
            catch (System.Exception ex)
            {
                Trace.TraceWarning("[Dralelor] change journal drop on close: " + ex.Message);
            }

            // Drop the surrogate token for an unsaved document on close.
            try
            {
                var doc = e.Document;
                if (doc != null)
                    UnsavedDocumentTokens.Forget(doc);
            }
            catch (System.Exception ex)
            {
                Trace.TraceWarning("[Dralelor] unsaved document token drop on close: " + ex.Message);
            }

            // NoteClosing only ARMS the drop. Whether the close
            // completes is not decided until DocumentClosed, and a cancelled
            // close must keep the mark.
            try
            {
                // DocumentClosed carries only DocumentId, not the document. So the id is recorded
                // here, together with the key, while the document is still readable.
                var pending = AgentOpenedDocuments.NoteClosing(
                    e.DocumentId,
                    DocumentLifecycleService.AgentKey(e.Document));
                Trace.TraceInformation(AgentOpenedDocuments.MarkLine(
                    "closing", e.Document?.Title, e.DocumentId,
                    pending ? "noted" : "not marked"));
            }
            catch (System.Exception ex)
            {
                Trace.TraceWarning("[Dralelor] agent mark note on close: " + ex.Message);
            }

            try
            {
                // Drop the session-local loss-cause buffer for the closing document.
                var doc = e.Document;
                if (doc != null)
                {
                    // This also runs for family documents; only the grant end below skips them.
                    LossCauseCapture.Drop(doc);
                }

                // End any live change-authoring grant bound to the closing
                // document; it must not survive the document.
                var docClosing = e.Document;
                // The grant is matched by creation GUID and path key, the same pair the
                // active-project report sends.
                if (docClosing == null || docClosing.IsFamilyDocument) return;
                WriteGate.EndGrantIfDocumentClosing(
                    docClosing.CreationGUID.ToString(),
                    DocumentKey.For(docClosing.PathName));
            }
            catch (System.Exception ex)
            {
                Trace.TraceWarning("[Dralelor] OnDocumentClosing error: " + ex.Message);
            }
        }

        // ====================================================================
        // DocumentSavedAs handler (same logic as DocumentSaved)
        // ====================================================================

        private void OnDocumentSavedAs(object? sender, DocumentSavedAsEventArgs e)
        {
            // Save As gives the document a NEW key; carry the mark to it.
            try { LogRekey("save-as", e); }
            catch (System.Exception ex)
            {
                Trace.TraceWarning("[Dralelor] agent mark re-key on save-as: " + ex.Message);
            }

            try
            {
                var doc = e.Document;
                if (doc == null || doc.IsFamilyDocument) return;
                ReportIfActive(sender, doc, "DocumentSavedAs");
            }
            catch (System.Exception ex)
            {
                Trace.TraceWarning("[Dralelor] OnDocumentSavedAs error: " + ex.Message);
            }
        }

        // ====================================================================
        // Document events must not report every doc as active
        // ====================================================================

        /// <summary>
        /// The pairing is reported only for the document Revit currently
        /// shows — DocumentSaved/DocumentSavedAs/DocumentOpened fire for other
        /// documents as well, which must not become the session's active project.
        /// </summary>
        private static void ReportIfActive(object? sender, Document doc, string evt)
        {
            var revitApp = sender as Autodesk.Revit.ApplicationServices.Application;
            // Without a Revit Application as sender, the document counts as not active and nothing
            // is reported.
            bool isActive = revitApp != null
                && DocumentLifecycleService.IsActiveDoc(new UIApplication(revitApp), doc);
            // One named rule — see PairingReportPolicy.
            if (!Dralelor.RevitPlugin.WebSocket.PairingReportPolicy.ShouldReportFromDocumentEvent(
                    doc.IsFamilyDocument, isActive))
            {
                Trace.TraceInformation(
                    $"[Dralelor] {evt}: '{doc.Title}' is not the active document, so it is not reported " +
                    "as the active project (FER-129). It re-pairs when it becomes active.");
                return;
            }

            ReportActiveProject(doc);
        }

        // ====================================================================
        // DocumentChanged: change journal + synced element tracker
        // ====================================================================

        private void OnDocumentChanged(object? sender, DocumentChangedEventArgs e)
        {
            // A commit finished; the agent's own writes count too.
            ModelChange.OnCommitted();
            using (Profile.Span("handler.document_changed"))
            {
                // Record every commit into the document's change
                // journal. A journal failure must not take the tracker down.
                try
                {
                    // Ids are widened to long through ElementId.Value. The Selects are lazy, so
                    // they run only when Record enumerates them.
                    ChangeJournals.Record(
                        e.GetDocument(),
                        e.GetAddedElementIds().Select(id => (long)id.Value),
                        e.GetModifiedElementIds().Select(id => (long)id.Value),
                        e.GetDeletedElementIds().Select(id => (long)id.Value));
                }
                catch (System.Exception ex)
                {
                    Trace.TraceWarning("[Dralelor] change journal record: " + ex.Message);
                }

                using (Profile.Span("handler.synced_tracker"))
                {
                    try
                    {
                        SyncedElementTracker.OnDocumentChanged(e);
                    }
                    catch (System.Exception ex)
                    {
                        // A tracker failure is logged rather than silently swallowed.
                        Trace.TraceWarning("[Dralelor] OnDocumentChanged error: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Called when the WebSocket successfully connects. Re-reports the active
        /// document and, for a paired project document, <c>set_active_project</c>,
        /// so the server sees the current pairing state (idempotent; safe to call
        /// on every reconnect). No modal dialog is shown.
        /// </summary>
        private static void OnWebSocketConnected()
        {
            try
            {
                Trace.TraceInformation(
                    "[Dralelor] Connected — re-reporting the active project's pairing");

                // ReportActiveProject READS the current ProjectPairing
                // and sends set_active_project for a paired document; running it here
                // reconciles the server with reality after a reconnect.
                global::Revit.Async.RevitTask.RunAsync((Autodesk.Revit.UI.UIApplication uiApp) =>
                {
                    var doc = uiApp.ActiveUIDocument?.Document;
                    ReportActiveDocument(doc);
                    if (doc == null)
                    {
                        Trace.TraceWarning(
                            "[Dralelor] Re-pair skipped: no active document. " +
                            "The connection stays UNPAIRED: the web app's own commands " +
                            "refuse not_paired until a paired document is activated; " +
                            "relayed agent calls do not need a pairing (FER-940).");
                        return;
                    }

                    // Family documents are not reported as projects.
                    if (doc.IsFamilyDocument) {
                        Trace.TraceInformation(
                            $"[Dralelor] Re-pair skipped: '{doc.Title}' is a family document.");
                        return;
                    }

                    ReportActiveProject(doc);
                });
            }
            catch (System.Exception ex)
            {
                Trace.TraceWarning("[Dralelor] OnWebSocketConnected error: " + ex.Message);
            }
        }

        /// <summary>
        /// The plugin just left an OFF window. The dedupe caches are
        /// cleared, then the active document is re-resolved on the Revit API
        /// thread: a paired project document re-reports its project, and the
        /// active document is re-reported in every case.
        /// </summary>
        private static void ReReportAfterLeavingOff()
        {
            // Cleared before scheduling so the reports below are not skipped as unchanged from
            // before the OFF window.
            _lastReportedProjectId = null;
            _lastReportedDocumentTitle = null;
            _lastReportedDocumentGuid = null;
            _lastReportedDocumentKey = null;
            _lastSentActiveDocument = null;
            global::Revit.Async.RevitTask.RunAsync((Autodesk.Revit.UI.UIApplication uiApp) =>
            {
                var doc = uiApp.ActiveUIDocument?.Document;
                // Only a document with a stored pairing reports its project here, so an unpaired
                // one logs no picker line. The active document is reported in every case.
                if (doc is not null && !doc.IsFamilyDocument
                    && Revit.ExtensibleStorageHelper.ReadProjectPairing(doc) is not null)
                {
                    ReportActiveProject(doc);
                }

                ReportActiveDocument(doc);
            });
        }

        /// <summary>
        /// Updates the ribbon state when the connection opens, so the user sees
        /// the connection state from the plugin itself.
        /// </summary>
        private static void OnConnectedRibbon()
        {
            var ws = PluginWebSocketClient.Instance;
            // With no project yet the ribbon shows Unpaired; OnProjectAckRibbon switches it to
            // Paired when the server acknowledges one.
            var state = ws.CurrentProjectId == null ? RibbonState.ConnectedUnpaired : RibbonState.ConnectedPaired;
            // Holds the project's display name, falling back to the id while the project list is
            // not cached.
            var orgName = ws.CurrentProjectId != null
                ? ws.LookupProjectName(ws.CurrentProjectId) ?? ws.CurrentProjectId
                : null;
            // The token expiry and whether a refresh token exists are
            // known on disk, so the ribbon seeds its expiry treatment at connect.
            var settings = ConnectionSettings.Load();
            // The settings are read from disk on the connect callback's thread. Whether a refresh
            // token is stored changes the expiry treatment shown.
            RibbonStatus.SetTokenExpiry(TokenExpiryNotice.ShownExpiry(
                settings.TokenExpiresAt,
                !string.IsNullOrEmpty(settings.EncryptedRefreshToken)));
            RibbonStatus.SetState(state, ws.DisplayUser, orgName);
        }

        /// <summary>
        /// The server's acknowledgement moves the ribbon to Paired. The raw id is shown until the
        /// name can be looked up.
        /// </summary>
        private static void OnProjectAckRibbon(string projectId)
        {
            var ws = PluginWebSocketClient.Instance;
            var name = ws.LookupProjectName(projectId);
            RibbonStatus.SetState(RibbonState.ConnectedPaired, ws.DisplayUser, name ?? projectId);
        }

        private static void OnDisconnectedRibbon(string _reason)
        {
            // Clear dedup state on disconnect so the next successful
            // reconnect re-reports the active project even though pairing hasn't changed.
            _lastReportedProjectId = null;
            _lastReportedDocumentTitle = null;
            _lastReportedDocumentGuid = null;
            _lastReportedDocumentKey = null;
            // The active-document dedupe clears for the same reason.
            _lastSentActiveDocument = null;
            RibbonStatus.SetState(RibbonState.Disconnected, null, null);
        }

        // The disconnect cause decides how the ribbon is classed.
        private static void OnAuthRefusedRibbon(DisconnectCause cause)
        {
            RibbonStatus.SetDisconnectCause(cause);
        }

        private static void OnReconnectExhaustedRibbon()
        {
            RibbonStatus.SetDisconnectCause(PluginWebSocketClient.Instance.ExhaustedCause);
        }

        // The server reports a newer shipped build. The ribbon always shows
        // availability; the modal shows once per session for a recommended release
        // (snooze honoured) and once per process for a mandatory one.
        private static void OnUpdateAvailableRibbon(UpdateInfo info)
        {
            try
            {
                // Always expose availability via the ribbon button.
                RibbonStatus.SetUpdateAvailable(
                    true,
                    info.Severity,
                    info.LatestVersion);

                // Show exactly one modal per SESSION (Revit lifetime) for recommended.
                // Mandatory is a per-process guard (should not re-nag in the same session either).
                if (info.Severity == UpdateSeverity.Mandatory)
                {
                    // The flag is set before the dialog is scheduled, so a repeat notice cannot
                    // queue a second one. Mandatory skips the snooze check, and any other severity
                    // only updates the ribbon.
                    if (_mandatoryDialogShownThisSession) return;
                    _mandatoryDialogShownThisSession = true;

                    // The dialog is scheduled on the Revit API thread through Revit.Async, not
                    // shown from the socket callback.
                    global::Revit.Async.RevitTask.RunAsync(() => UpdateDialogs.ShowMandatory(info));
                }
                else if (info.Severity == UpdateSeverity.Recommended)
                {
                    // A snoozed or skipped version returns before the flag is set, so a later
                    // notice in this session is checked against the settings again.
                    if (_softDialogShownThisSession) return;
                    var settings = ConnectionSettings.Load();
                    if (!SnoozePolicy.ShouldPrompt(
                            info.LatestVersion,
                            settings.SkippedUpdateVersion,
                            settings.UpdateReminderSnoozedUntil,
                            settings.LastNotifiedVersion,
                            DateTime.UtcNow))
                    {
                        return;
                    }
                    _softDialogShownThisSession = true;
                    global::Revit.Async.RevitTask.RunAsync(() => UpdateDialogs.ShowSoft(info));
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("[Dralelor] OnUpdateAvailableRibbon error: " + ex.Message);
            }
        }

        // Helper: classify the active document as paired or unpaired
        // and report the paired project id to the server when paired. Unpaired docs
        // assert nothing and show no picker; the reason is logged.
        private static void ReportActiveProject(Document doc)
        {
            var ws = PluginWebSocketClient.Instance;
            // Nothing is sent or stored while disconnected, so the next connect's report is not
            // skipped as a duplicate.
            if (!ws.IsConnected)
                return;

            var pairing = ExtensibleStorageHelper.ReadProjectPairing(doc);
            if (pairing is null)
            {
                bool agentOpened = AgentOpenedDocuments.SuppressPicker(
                    DocumentLifecycleService.AgentKey(doc));
                bool headless = HeadlessConnectPolicy.IsRequested(
                    System.Environment.GetEnvironmentVariable("DRALELOR_HEADLESS_CONNECT"));
                // Every branch returns. An unpaired document sends nothing; only the log line
                // differs, by why no picker is shown.
                switch (AgentOpenedDocuments.DecidePicker(agentOpened, headless))
                {
                    case AgentOpenedDocuments.PickerGuard.AgentOpened:
                        Trace.TraceInformation(AgentOpenedDocuments.PickerSuppressedLine(doc.Title));
                        return;
                    case AgentOpenedDocuments.PickerGuard.Headless:
                        Trace.TraceWarning(HeadlessConnectPolicy.PickerSuppressedLine(doc.Title));
                        return;
                    default:
                        Trace.TraceInformation(
                            $"[Dralelor] No project pairing for '{doc.Title}'; no picker (pairing is not part of Axolotl BIM)");
                        return;
                }
            }

            // Dedup repeated reports of the same pairing for the same document
            // (DocumentOpened/ViewActivated fire in bursts). Timestamp intentionally
            // excluded so a deliberate re-pair (new ProjectId) is never swallowed.
            string docTitle = doc.Title;
            string docGuid = doc.CreationGUID.ToString();
            string docKey = DocumentKey.For(doc.PathName);
            // Skipping needs all four to match. Example: same project id on the same document
            // after a Save As to a new path gives a new docKey, so it is sent again. A new
            // ProjectId on an unchanged document is also never skipped.
            if (pairing.ProjectId == _lastReportedProjectId
                && docTitle == _lastReportedDocumentTitle
                && docGuid == _lastReportedDocumentGuid
                && docKey == _lastReportedDocumentKey)
            {
                Trace.TraceInformation(
                    $"[Dralelor] Pairing unchanged for '{docTitle}' — not re-reporting " +
                    $"(connection reports {(ws.CurrentProjectId == null ? "NO project — if this persists the socket is unpaired and the dedupe is wrong" : "a project")}).");
                return;
            }

            // These are written before the send. A send that then fails still counts as reported
            // until a disconnect or leaving OFF clears the four fields.
            _lastReportedProjectId = pairing.ProjectId;
            _lastReportedDocumentTitle = docTitle;
            _lastReportedDocumentGuid = docGuid;
            _lastReportedDocumentKey = docKey;

            ws.SendSetActiveProjectAsync(
                pairing.ProjectId,
                docTitle,
                docGuid,
                docKey);
            // Seeding happens only after a pairing is sent, so an unpaired or duplicate report
            // never seeds the tracker.
            Revit.SyncedElementTracker.Seed(doc);
            Trace.TraceInformation(
                $"[Dralelor] Reported active project: {pairing.ProjectId} (doc='{docTitle}', guid={docGuid})");
        }

        // ====================================================================
        // Project pairing
        // ====================================================================

        private static readonly Dralelor.RevitPlugin.Support.OneShot _headlessDial = new();

        /// <summary>
        /// When the project list arrives and a document is waiting for a
        /// pairing, shows the project picker and writes and reports the chosen pairing.
        /// </summary>
        private static void OnProjectsReceived(List<ProjectListItem> projects)
        {
            var doc = _unpairedDocument;
            // IsValidObject is false once the waiting document has been closed, so a list that
            // arrives after the close is ignored.
            if (doc == null || !doc.IsValidObject)
            {
                Trace.TraceInformation("[Dralelor] Projects received but no unpaired document to pair");
                return;
            }

            // An empty list returns before the field is cleared, so the document keeps waiting for
            // a later list.
            if (projects.Count == 0)
            {
                Trace.TraceWarning("[Dralelor] No projects available for pairing");
                return;
            }

            // The early returns above stay OUTSIDE this marshal. Blocking:
            // ShowDialog is a modal message pump that must own the UI thread until
            // the user answers.
            OnUiThread("project picker", () =>
            {
                var dialog = new ProjectPickerDialog(projects);
                bool? result = dialog.ShowDialog();

                // Cancel, closing the window, or OK with nothing selected all count as a skip, and
                // nothing is written.
                if (result == true && dialog.SelectedProject != null)
                {
                    var selectedProject = dialog.SelectedProject;
                    Trace.TraceInformation($"[Dralelor] User selected project: {selectedProject.Name} ({selectedProject.Id})");

                    // The model write goes back to the Revit API thread, because a Transaction
                    // cannot start from the dialog's callback. doc is the local captured above, so
                    // clearing the field afterwards does not affect it.
                    global::Revit.Async.RevitTask.RunAsync(() =>
                    {
                        using (var tx = new Autodesk.Revit.DB.Transaction(doc, "Dralelor: Pair Project"))
                        {
                            tx.Start();
                            try
                            {
                                // With no connected organisation, the pairing is written with an
                                // empty org id instead of failing.
                                var orgId = PluginWebSocketClient.Instance.ConnectedOrganizationId ?? "";
                                ExtensibleStorageHelper.WriteProjectPairing(doc, selectedProject.Id, orgId);
                                // The dedupe fields are set only after Commit. A write that throws
                                // rolls back before anything is sent, and ReportActiveProject
                                // still sees the previous values.
                                tx.Commit();

                                // Send fresh pairing to server
                                _lastReportedProjectId = selectedProject.Id;
                                _lastReportedDocumentTitle = doc.Title;
                                _lastReportedDocumentGuid = doc.CreationGUID.ToString();
                                _lastReportedDocumentKey = DocumentKey.For(doc.PathName);
                                PluginWebSocketClient.Instance.SendSetActiveProjectAsync(
                                    selectedProject.Id, doc.Title, _lastReportedDocumentGuid, _lastReportedDocumentKey);
                                SyncedElementTracker.Seed(doc);
                                Trace.TraceInformation("[Dralelor] Project paired and reported: " + selectedProject.Id);
                            }
                            catch (System.Exception ex)
                            {
                                tx.RollBack();
                                Trace.TraceError("[Dralelor] Failed to write project pairing: " + ex.Message);
                            }
                        }
                    });
                }
                else
                {
                    Trace.TraceInformation("[Dralelor] User skipped project pairing");
                }
            }, blocking: true);

            // This runs only after the blocking picker returns, whatever the outcome: paired,
            // skipped, or a failed marshal. So one project list answers at most one waiting
            // document.
            _unpairedDocument = null;
        }

        /// <summary>
        /// Once the project list is cached, refresh the ribbon label with
        /// the current project's name when it can now be resolved.
        /// </summary>
        private static void OnProjectsCachePopulated(List<ProjectListItem> _projects)
        {
            var ws = PluginWebSocketClient.Instance;
            var projectId = ws.CurrentProjectId;
            // The ribbon is relabelled only when the name can be looked up; otherwise it keeps its
            // current label.
            if (projectId != null && ws.LookupProjectName(projectId) != null)
            {
                OnProjectAckRibbon(projectId);
            }
        }
    }
}
