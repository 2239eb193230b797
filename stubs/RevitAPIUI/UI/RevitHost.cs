// Stands in for Revit itself (not part of the Revit API) so that the add-in runs without Revit.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Revit.Async")]

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// The stand-in's model of Revit itself: what Revit does for an add-in, in one place. It starts
    /// the application (Application, ControlledApplication, UIControlledApplication, UIApplication),
    /// creates, opens, saves and closes documents in the stand-in's file form, makes one active,
    /// raises the document and UI events (DocumentOpened/Closing/Closed/Saved/SavedAs/SavingAs,
    /// SynchronizedWithCentral, ViewActivated, Idling) and runs the
    /// ONE API thread on which Revit.Async's RevitTask work and every event runs. Calls from other
    /// threads are carried to the API thread and waited for.
    /// </summary>
    public static class RevitHost
    {
        private static readonly object Gate = new object();
        private static ApiThread _thread;
        private static readonly List<TaskDialog> _dialogs = new List<TaskDialog>();

        public static Autodesk.Revit.ApplicationServices.Application Application { get; private set; }
        public static ControlledApplication ControlledApplication { get; private set; }
        public static UIControlledApplication UIControlledApplication { get; private set; }
        public static UIApplication UIApplication { get; private set; }
        public static bool IsRunning => _thread != null;

        /// <summary>Idling is raised when the API thread has had no work for this long; null raises it only through PumpIdling.</summary>
        public static TimeSpan? IdlingInterval { get; set; } = TimeSpan.FromMilliseconds(100);

        /// <summary>The answer every TaskDialog.Show gives while set; null lets the dialog's default button answer.</summary>
        public static TaskDialogResult? TaskDialogAnswer { get; set; }

        /// <summary>The task dialogs shown so far (title, instruction, content as the add-in set them).</summary>
        public static IReadOnlyList<TaskDialog> ShownTaskDialogs
        {
            get { lock (_dialogs) return _dialogs.ToList(); }
        }

        /// <summary>The project template Application.DefaultProjectTemplate names (a document file of the stand-in's form).</summary>
        public static string DefaultProjectTemplate
        {
            get => Application?.DefaultProjectTemplate;
            set => RequireApplication().DefaultProjectTemplate = value ?? string.Empty;
        }

        /// <summary>The folder Application.FamilyTemplatePath names.</summary>
        public static string FamilyTemplatePath
        {
            get => Application?.FamilyTemplatePath;
            set => RequireApplication().FamilyTemplatePath = value ?? string.Empty;
        }

        /// <summary>The library folders Application.GetLibraryPaths reports (name → folder); add to it to configure them.</summary>
        public static IDictionary<string, string> LibraryPaths => RequireApplication().LibraryPaths;

        /// <summary>The document in front, or null.</summary>
        public static Document ActiveDocument => Application?.ActiveDocument;

        /// <summary>Starts Revit: the application objects and the API thread. <paramref name="addInId"/> is the
        /// AddInId of the add-in's manifest (ActiveAddInId). Starting a running host does nothing.</summary>
        public static void Start(Guid? addInId = null)
        {
            lock (Gate)
            {
                if (_thread != null) return;
                var application = new Autodesk.Revit.ApplicationServices.Application();
                var controlled = new ControlledApplication();
                application.ControlledApplication = controlled;
                var uiApplication = new UIApplication(application);
                var uiControlled = new UIControlledApplication(controlled, new AddInId(addInId ?? new Guid("7c3b8f0e-5a51-4d3e-9f0a-2d6c1b9e4a10")));
                Application = application;
                ControlledApplication = controlled;
                UIApplication = uiApplication;
                UIControlledApplication = uiControlled;
                _thread = new ApiThread(uiApplication, uiControlled);
            }
        }

        /// <summary>Closes every document (as the user would) and ends the API thread.</summary>
        public static void Stop()
        {
            ApiThread thread;
            lock (Gate)
            {
                thread = _thread;
                if (thread == null) return;
            }
            try
            {
                Func<UIApplication, object> closeAll = _ =>
                {
                    Application.ActiveDocument = null;
                    foreach (Document document in Application.Documents.Cast<Document>().ToList())
                    {
                        if (document.ActiveTransaction != null) document.ActiveTransaction.RollBack();
                        Application.CloseDocument(document, saveModified: false, byUser: true);
                    }
                    return null;
                };
                // A thread stuck in add-in work does not hold up the stop for more than a few seconds.
                if (thread.IsCurrent) closeAll(UIApplication);
                else if (!thread.Post(closeAll).Wait(TimeSpan.FromSeconds(10)))
                    Trace.TraceWarning("[Revit stand-in] The API thread was busy; documents were left open at stop.");
            }
            finally
            {
                lock (Gate) _thread = null;
                thread.Stop();
                lock (_dialogs) _dialogs.Clear();
                TaskDialogAnswer = null;
            }
        }

        /// <summary>A new, unsaved project document, made active.</summary>
        public static Document NewProjectDocument(string title = null) => Invoke(_ =>
        {
            var document = Application.NewDocument(title, isFamily: false);
            Activate(document);
            return document;
        });

        /// <summary>A new, unsaved family document (not made active).</summary>
        public static Document NewFamilyDocument(string title = null) => Invoke(_ => Application.NewDocument(title, isFamily: true));

        /// <summary>Opens a saved document (DocumentOpened); <paramref name="activate"/> brings it to the front.</summary>
        public static Document OpenDocument(string path, bool activate = true) => Invoke(_ =>
        {
            var document = Application.OpenDocument(path, detach: false);
            if (activate) Activate(document);
            return document;
        });

        /// <summary>Saves to the document's own path (DocumentSaved).</summary>
        public static void Save(Document document) => Invoke(_ => Application.SaveDocument(document, null));

        /// <summary>Saves to a new path (DocumentSavingAs, DocumentSavedAs); the document takes that path and title.</summary>
        public static void SaveAs(Document document, string path) => Invoke(_ => Application.SaveDocument(document, path));

        /// <summary>Closes a document as the user does (DocumentClosing, DocumentClosed); the next open project comes to the front.</summary>
        public static void Close(Document document) => Invoke(_ =>
        {
            bool wasActive = ReferenceEquals(Application.ActiveDocument, document);
            Application.CloseDocument(document, saveModified: false, byUser: true);
            if (wasActive)
            {
                var next = Application.Documents.Cast<Document>().FirstOrDefault(d => !d.IsFamilyDocument);
                if (next != null) Activate(next);
            }
        });

        /// <summary>Brings a document to the front, showing its active view (ViewActivated when it has one).</summary>
        public static void Activate(Document document) => Invoke(_ =>
        {
            if (document == null || !document.IsValidObject)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The document is not open.");
            var previous = Application.ActiveDocument?.ActiveView;
            Application.ActiveDocument = document;
            if (document.ActiveView != null)
                UIControlledApplication.RaiseViewActivated(UIApplication, new ViewActivatedEventArgs(document, document.ActiveView, previous));
        });

        /// <summary>Shows a view of a document, bringing the document to the front (ViewActivated).</summary>
        public static void ShowView(Document document, View view) => Invoke(_ =>
        {
            var previous = Application.ActiveDocument?.ActiveView;
            document.ActiveView = view;
            Application.ActiveDocument = document;
            UIControlledApplication.RaiseViewActivated(UIApplication, new ViewActivatedEventArgs(document, view, previous));
        });

        /// <summary>Raises DocumentSynchronizedWithCentral for a workshared document.</summary>
        public static void SynchronizeWithCentral(Document document) =>
            Invoke(_ => ControlledApplication.Raise(Application, new DocumentSynchronizedWithCentralEventArgs { Document = document }));

        /// <summary>Loads a fabrication configuration into a document, as the user does from the MEP settings: one service holding one palette of the named buttons.</summary>
        public static void LoadFabricationService(Document document, string service, params string[] buttons) => Invoke(_ =>
        {
            var loaded = new FabricationService { Name = service, ServiceId = FabricationConfiguration.LoadFor(document).Services.Count + 1 };
            loaded.PaletteNames.Add(service);
            loaded.Buttons.Add(buttons.Select(b => new FabricationServiceButton { Name = b }).ToList());
            FabricationConfiguration.LoadFor(document).Services.Add(loaded);
        });

        /// <summary>Raises Idling <paramref name="times"/> times on the API thread, after the work already queued.</summary>
        public static void PumpIdling(int times = 1) => Invoke(_ =>
        {
            for (int i = 0; i < times; i++) UIControlledApplication.RaiseIdling(UIApplication);
        });

        /// <summary>Runs work on the API thread with the UIApplication and waits for it (inline when already there).</summary>
        public static void Invoke(Action<UIApplication> work) => Invoke<object>(app =>
        {
            work(app);
            return null;
        });

        /// <summary>Runs work on the API thread with the UIApplication and returns its result (inline when already there).</summary>
        public static T Invoke<T>(Func<UIApplication, T> work)
        {
            var thread = RequireThread();
            if (thread.IsCurrent) return work(UIApplication);
            try
            {
                return thread.Post(work).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException) when (!thread.IsAlive)
            {
                throw new InvalidOperationException("The Revit stand-in stopped before the work ran.");
            }
        }

        /// <summary>Queues work for the API thread (never inline); used by Revit.Async's RevitTask.</summary>
        internal static Task<T> Post<T>(UIControlledApplication application, Func<UIApplication, T> work)
        {
            var thread = RequireThread();
            if (!ReferenceEquals(application, UIControlledApplication))
                throw new InvalidOperationException("RevitTask was initialised with a UIControlledApplication that is not the running Revit stand-in's.");
            return thread.Post(work);
        }

        internal static TaskDialogResult? RecordDialog(TaskDialog dialog)
        {
            lock (_dialogs) _dialogs.Add(dialog);
            Trace.TraceInformation($"[Revit stand-in] TaskDialog '{dialog.Title}': {dialog.MainInstruction} {dialog.MainContent}");
            return TaskDialogAnswer;
        }

        private static Autodesk.Revit.ApplicationServices.Application RequireApplication() =>
            Application ?? throw new InvalidOperationException("The Revit stand-in is not running: call RevitHost.Start() first.");

        private static ApiThread RequireThread() =>
            _thread ?? throw new InvalidOperationException("The Revit stand-in is not running: call RevitHost.Start() first.");

        /// <summary>Revit's API thread: one work queue, run in order; Idling when there is nothing to do.</summary>
        private sealed class ApiThread
        {
            private readonly BlockingCollection<Action<bool>> _queue = new BlockingCollection<Action<bool>>();
            private readonly UIApplication _uiApplication;
            private readonly UIControlledApplication _uiControlled;
            private readonly Thread _thread;
            private readonly CancellationTokenSource _stop = new CancellationTokenSource();

            internal ApiThread(UIApplication uiApplication, UIControlledApplication uiControlled)
            {
                _uiApplication = uiApplication;
                _uiControlled = uiControlled;
                _thread = new Thread(Run) { IsBackground = true, Name = "Revit API thread (stand-in)" };
                if (OperatingSystem.IsWindows()) _thread.SetApartmentState(ApartmentState.STA);
                _thread.Start();
            }

            internal bool IsCurrent => Thread.CurrentThread == _thread;
            internal bool IsAlive => _thread.IsAlive && !_stop.IsCancellationRequested;

            internal Task<T> Post<T>(Func<UIApplication, T> work)
            {
                var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
                try
                {
                    _queue.Add(run =>
                    {
                        if (!run)
                        {
                            completion.TrySetCanceled();
                            return;
                        }
                        try
                        {
                            completion.TrySetResult(work(_uiApplication));
                        }
                        catch (Exception ex)
                        {
                            completion.TrySetException(ex);
                        }
                    });
                }
                catch (InvalidOperationException)
                {
                    completion.TrySetCanceled();
                }
                return completion.Task;
            }

            internal void Stop()
            {
                _queue.CompleteAdding();
                _stop.Cancel();
                if (!IsCurrent) _thread.Join(TimeSpan.FromSeconds(5));
            }

            private void Run()
            {
                var lastActivity = Stopwatch.StartNew();
                while (!_queue.IsCompleted)
                {
                    var interval = IdlingInterval;
                    int wait = interval.HasValue ? Math.Max(1, (int)Math.Min(50, interval.Value.TotalMilliseconds)) : 50;
                    Action<bool> work;
                    try
                    {
                        if (!_queue.TryTake(out work, wait, _stop.Token)) work = null;
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    if (work != null)
                    {
                        work(true);
                        lastActivity.Restart();
                        continue;
                    }
                    if (interval.HasValue && lastActivity.Elapsed >= interval.Value)
                    {
                        _uiControlled.RaiseIdling(_uiApplication);
                        lastActivity.Restart();
                    }
                }
                // Work still queued when Revit stops never runs: its tasks end cancelled.
                while (_queue.TryTake(out var left)) left(false);
            }
        }
    }
}
