// Stands in for the Revit.Async library so that the add-in builds and runs without it.

using System;
using System.Threading.Tasks;
using Autodesk.Revit.UI;

namespace Revit.Async
{
    /// <summary>
    /// Runs work on Revit's API thread and hands back its result as a task. Work is queued, never
    /// run inline on the caller, and runs in order with the UIApplication; the task ends with the
    /// work's result or exception.
    /// </summary>
    public static class RevitTask
    {
        private static UIControlledApplication _application;

        public static void Initialize(UIControlledApplication application) =>
            _application = application ?? throw new ArgumentNullException(nameof(application));

        public static Task RunAsync(Action action) => RunAsync(_ => action());

        public static Task RunAsync(Action<UIApplication> action) => RunAsync<object>(app => { action(app); return null; });

        public static Task<TResult> RunAsync<TResult>(Func<TResult> function) => RunAsync(_ => function());

        public static Task<TResult> RunAsync<TResult>(Func<UIApplication, TResult> function)
        {
            var application = _application
                ?? throw new InvalidOperationException(
                    "RevitTask.RunAsync was called before RevitTask.Initialize(UIControlledApplication): the add-in's startup must initialise Revit.Async first.");
            return RevitHost.Post(application, function);
        }
    }
}
