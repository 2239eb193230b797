// Does Revit's part for the add-in: reads Dralelor.addin, loads the add-in, starts the Revit stand-in,
// calls OnStartup, opens a document, pumps Idling and calls OnShutdown at exit.

using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Dralelor.Example
{
    internal static class Program
    {
        /// <summary>
        /// Returns 1 only when the manifest is missing. Every later failure is printed and the run
        /// goes on to exit with 0: the class is absent, OnStartup throws or does not succeed, or
        /// OnShutdown throws.
        /// </summary>
        private static int Main()
        {
            string baseDir = AppContext.BaseDirectory;
            // The manifest and the assembly it names are both looked up in the output directory,
            // so both must be copied there.
            string manifestPath = Path.Combine(baseDir, "Dralelor.addin");
            if (!File.Exists(manifestPath))
            {
                Console.Error.WriteLine($"No add-in manifest beside the example: {manifestPath}");
                return 1;
            }

            // The manifest names the assembly and the class Revit creates as the external application.
            XElement addIn = XDocument.Load(manifestPath).Root!.Elements("AddIn")
                .First(a => (string?)a.Attribute("Type") == "Application");
            string assemblyPath = Path.Combine(baseDir, (string)addIn.Element("Assembly")!);
            string fullClassName = (string)addIn.Element("FullClassName")!;
            Console.WriteLine($"Manifest: {(string?)addIn.Element("Name")} → {fullClassName} in {Path.GetFileName(assemblyPath)}");

            // A missing or malformed AddInId gives null, because TryParse fails, and the host
            // starts without an id.
            RevitHost.Start(Guid.TryParse((string?)addIn.Element("AddInId"), out Guid addInId) ? addInId : null);
            Console.WriteLine($"Revit stand-in started (version {RevitHost.Application.VersionNumber}).");

            IExternalApplication? app = CreateApplication(assemblyPath, fullClassName);
            // Because of the short-circuit, Startup runs only when an instance exists. The started
            // flag only changes the wording of a later OnShutdown failure.
            bool started = app != null && Startup(app);

            // The document is opened after OnStartup, so any handler that OnStartup registered
            // sees its DocumentOpened.
            Document document = OpenExampleDocument();
            Console.WriteLine($"Active document: '{document.Title}' ({document.PathName}), " +
                $"{new FilteredElementCollector(document).OfClass(typeof(Level)).GetElementCount()} level(s).");

            RevitHost.PumpIdling(3);
            Console.WriteLine("Idling raised 3 times.");
            ReportApiThread();

            // OnShutdown is still called after OnStartup has failed, as long as an instance was
            // created.
            if (app != null)
            {
                try
                {
                    Result result = RevitHost.Invoke(_ => app.OnShutdown(RevitHost.UIControlledApplication));
                    Console.WriteLine($"OnShutdown: {result}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"OnShutdown failed{(started ? "" : " (after a failed OnStartup)")}: {ex}");
                }
            }
            // Stop is reached on every path after the manifest check, including when OnShutdown
            // threw.
            RevitHost.Stop();
            Console.WriteLine("Revit stand-in stopped.");
            return 0;
        }

        /// <summary>Loads the assembly and creates the manifest's class as Revit does; null when it cannot.</summary>
        private static IExternalApplication? CreateApplication(string assemblyPath, string fullClassName)
        {
            try
            {
                Assembly assembly = Assembly.LoadFrom(assemblyPath);
                // GetType returns null instead of throwing when the class is not in the assembly,
                // which gives the message below.
                Type? type = assembly.GetType(fullClassName);
                if (type == null)
                {
                    Console.WriteLine($"{fullClassName} is not in {Path.GetFileName(assemblyPath)} (the add-in's App is not in the build yet).");
                    return null;
                }
                // Constructor failures arrive wrapped in TargetInvocationException. NeedsWpf walks
                // InnerException, so a missing WPF assembly is still recognised. An
                // InvalidCastException, for a class that is not an IExternalApplication, falls to
                // the general catch.
                return (IExternalApplication)Activator.CreateInstance(type)!;
            }
            catch (Exception ex) when (NeedsWpf(ex))
            {
                Console.WriteLine($"{fullClassName} needs WPF, which does not run on this machine: {ex}");
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Could not create {fullClassName}: {ex}");
                return null;
            }
        }

        /// <summary>Calls OnStartup on the API thread with the stand-in's UIControlledApplication, as Revit does.</summary>
        private static bool Startup(IExternalApplication app)
        {
            try
            {
                Result result = RevitHost.Invoke(_ => app.OnStartup(RevitHost.UIControlledApplication));
                Console.WriteLine($"OnStartup: {result}");
                // Failed or Cancelled both count as not started.
                return result == Result.Succeeded;
            }
            catch (Exception ex) when (NeedsWpf(ex))
            {
                Console.WriteLine($"App.OnStartup does not run at all: it refers to WPF types, which do not load on this machine: {ex}");
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"App.OnStartup failed: {ex}");
                return false;
            }
        }

        /// <summary>Makes a project, adds a level, saves it, closes it and opens it again (DocumentOpened).</summary>
        private static Document OpenExampleDocument()
        {
            string path = Path.Combine(Path.GetTempPath(), "dralelor-example", "Example.rvt");
            Document created = RevitHost.NewProjectDocument("Example");
            // Level.Create needs an open transaction, and the edit goes through Invoke so that it
            // runs on the API thread. The elevation is in Revit internal units, which are feet.
            RevitHost.Invoke(_ =>
            {
                using var transaction = new Transaction(created, "Example level");
                transaction.Start();
                Level.Create(created, 20.0).Name = "Example roof";
                transaction.Commit();
            });
            RevitHost.SaveAs(created, path);
            RevitHost.Close(created);
            // The result is the reopened document, not created, which has just been closed.
            return RevitHost.OpenDocument(path);
        }

        /// <summary>One round trip through Revit.Async, which works only once OnStartup has initialised it.</summary>
        private static void ReportApiThread()
        {
            try
            {
                // The call blocks until the API thread answers. With no active UI document the
                // title is null. Only InvalidOperationException is caught; any other exception
                // leaves Main.
                string? title = Revit.Async.RevitTask.RunAsync(uiApp => uiApp.ActiveUIDocument?.Document.Title).GetAwaiter().GetResult();
                Console.WriteLine($"RevitTask.RunAsync on the API thread saw the active document '{title}'.");
            }
            catch (InvalidOperationException ex)
            {
                Console.WriteLine($"RevitTask is not usable: {ex.Message}");
            }
        }

        /// <summary>Whether the failure is WPF's assemblies missing at run time.</summary>
        private static bool NeedsWpf(Exception ex)
        {
            // For example, a TargetInvocationException whose inner exception is a
            // FileNotFoundException for PresentationCore returns true on the second pass.
            for (Exception? e = ex; e != null; e = e.InnerException)
            {
                // Uses the file name or the type name when the exception carries one. When that
                // name is null, for instance a FileNotFoundException without a FileName, the
                // message is used.
                string text = (e as FileNotFoundException)?.FileName ?? (e as TypeLoadException)?.TypeName ?? e.Message;
                // The match is a case-sensitive substring test, so System.Windows.Forms also
                // counts.
                if (text.Contains("PresentationCore") || text.Contains("WindowsBase") || text.Contains("PresentationFramework")
                    || text.Contains("System.Xaml") || text.Contains("System.Windows"))
                    return true;
            }
            return false;
        }
    }
}
