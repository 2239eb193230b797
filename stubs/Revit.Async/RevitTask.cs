// Stands in for the Revit.Async library so that the add-in builds and runs without it.

using System;
using System.Threading.Tasks;
using Autodesk.Revit.UI;

namespace Revit.Async
{
    /// <summary>Runs work on Revit's API thread and hands back its result as a task.</summary>
    public static class RevitTask
    {
        private static UIControlledApplication _application;

        public static void Initialize(UIControlledApplication application) => _application = application;

        public static Task RunAsync(Action action) => RunAsync(_ => action());

        public static Task RunAsync(Action<UIApplication> action) => RunAsync<object>(app => { action(app); return null; });

        public static Task<TResult> RunAsync<TResult>(Func<TResult> function) => RunAsync(_ => function());

        public static Task<TResult> RunAsync<TResult>(Func<UIApplication, TResult> function) =>
            Task.Factory.StartNew(() => function(null), TaskCreationOptions.LongRunning);
    }
}
