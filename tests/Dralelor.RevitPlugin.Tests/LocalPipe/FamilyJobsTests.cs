/*
 * Drives the family commands end to end through the shared PipeHost. Each test instance gets its
 * own temp folder holding copies of two bundled families, registered in RevitHost.LibraryPaths
 * under a random name and removed again in Dispose. Write commands run inside Armed, which arms an
 * Autonomous account and afterwards puts back Confirm mode and clears connection state, so later
 * tests start gated. Revit-side state is read or changed only through host.Read. The refusal tests
 * check an error code or message, and where a file is involved they also check that it was not
 * created or changed.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Revit;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>
    /// Through the pipe: family libraries, catalog search, reading, loading, listing, inspecting,
    /// flexing and editing families, sweeps and new families; the bundled placeholder files serve as
    /// the library's content.
    /// </summary>
    public class FamilyJobsTests : IDisposable
    {
        /// <summary>
        /// Names of bundled family files, reused both as the copied library content and as the
        /// family names expected once loaded.
        /// </summary>
        private const string Pile = "DRALELOR_Pile-Round";
        private const string Column = "DRALELOR_Column-Concrete-Rect";

        private readonly PipeHost host = PipeHost.Instance;
        /// <summary>
        /// A GUID folder per test instance keeps concurrent runs from sharing or deleting each
        /// other's files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "dralelor-families-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// LibraryPaths is shared state, so a random suffix keeps this library's key distinct from
        /// any other entry.
        /// </summary>
        private readonly string libraryName = "Test library " + Guid.NewGuid().ToString("N")[..6];
        private readonly string library;

        public FamilyJobsTests()
        {
            library = Path.Combine(dir, "Library");
            Directory.CreateDirectory(Path.Combine(library, "Structural"));
            foreach (var name in new[] { Pile, Column })
                File.Copy(Path.Combine(FamilyEnsurer.BundleFamiliesDir()!, name + ".rfa"), Path.Combine(library, "Structural", name + ".rfa"));
            host.Read(() => RevitHost.LibraryPaths[libraryName] = library);
        }

        public void Dispose()
        {
            host.Read(() => RevitHost.LibraryPaths.Remove(libraryName));
            // Deletion failures are ignored, so a file still held open cannot fail an otherwise
            // passing test.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        private string PilePath => Path.Combine(library, "Structural", Pile + ".rfa");

        /// <summary>
        /// Gives the first family in the document with exactly this name, or null when none is
        /// loaded.
        /// </summary>
        private Family? Loaded(Document doc, string name) => host.Read(() =>
            new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == name));

        /// <summary>
        /// Reads the parameter from the family's first type in Revit internal units. It throws if
        /// the family is not loaded or the parameter is missing.
        /// </summary>
        private double TypeValue(Document doc, string family, string parameter) => host.Read(() =>
        {
            var symbol = (FamilySymbol)doc.GetElement(Loaded(doc, family)!.GetFamilySymbolIds().First());
            return symbol.LookupParameter(parameter).AsDouble();
        });

        /// <summary>Runs writes as an armed Autonomous client, then puts the gate back.</summary>
        private async Task Armed(Func<Task> work)
        {
            // The connection is opened outside the try so the finally block can always unregister
            // it.
            var conn = host.Connect();
            try
            {
                await using var account = await host.ArmAutonomousAsync(conn);
                await work();
            }
            finally
            {
                // This runs whether or not the work fails, after the account has been disposed at
                // the end of the try block. It restores Confirm mode, drops the connection and
                // resets the current-connection marker to 0.
                WriteGate.SetMode(WriteMode.Confirm);
                PipeConnections.Unregister(conn.ConnId);
                PipeConnections.Current.Value = 0;
            }
        }

        [Fact]
        public async Task Libraries_AreListedSearchedAndReadWithoutLoading()
        {
            var doc = host.NewDocument();

            // These three commands only read, so they run without Armed.
            var libraries = (await host.SendAsync("list_family_libraries"))["libraries"]!.AsArray();
            var search = await host.SendAsync("search_family_catalog", new { query = "pile", roots = new[] { library } });
            var inspect = (await host.SendAsync("inspect_family_file", new { path = PilePath }))["inspect"]!;

            Assert.Contains(libraries, l => (string?)l!["name"] == libraryName && (bool)l["exists"]!);
            var row = Assert.Single(search["results"]!.AsArray())!;
            Assert.Equal("Structural/" + Pile + ".rfa", (string?)row["relativePath"]);
            // The expected count of 2 matches this library's content of one folder holding the two
            // copied files.
            Assert.Equal(2, (int)search["entriesVisited"]!);
            Assert.Equal(Pile, (string?)inspect["familyName"]);
            Assert.Equal("450 Dia", (string?)inspect["types"]![0]!["name"]);
            // Inspecting a file must not load that family into the open document.
            Assert.Null(Loaded(doc, Pile));
        }

        [Fact]
        public async Task LoadFamily_ByPathLibraryRefAndBundledName_ThenListsAndTypes()
        {
            var doc = host.NewDocument();
            JsonObject? byPath = null, byRef = null, bundled = null, twice = null;

            await Armed(async () =>
            {
                byPath = await host.SendAsync("load_family", new { path = PilePath });
                // libraryRef names a root by its position among the LibraryPaths keys, plus a path
                // relative to that root.
                var rootIndex = host.Read(() => RevitHost.LibraryPaths.Keys.ToList().IndexOf(libraryName));
                byRef = await host.SendAsync("load_family", new { libraryRef = new { rootIndex, relativePath = "Structural/" + Column + ".rfa" } });
                bundled = await host.SendAsync("load_family", new { bundled = "DRALELOR_Footing-Rect" });
                // A second load with overwriteExisting false is expected to answer with an
                // "already loaded" message.
                twice = await host.SendAsync("load_family", new { path = PilePath, overwriteExisting = false });
            });
            // Pile is loaded but never placed, so its instance count is 0.
            var listed = (await host.SendAsync("list_loaded_families", new { category = "OST_StructuralFoundation", includeInstanceCount = true }))["families"]!;
            // A category that matches nothing gives an empty list and offers availableCategories
            // instead.
            var unmatched = (await host.SendAsync("list_loaded_families", new { category = "window" }))["families"]!;
            var types = (await host.SendAsync("get_family_types", new { family = Pile }))["family"]!;

            Assert.True((bool)byPath!["writeResult"]!["loaded"]!);
            Assert.Equal(Column, (string?)byRef!["writeResult"]!["familyName"]);
            Assert.Equal("DRALELOR_Footing-Rect", (string?)bundled!["writeResult"]!["bundled"]);
            Assert.Contains("already loaded", (string?)twice!["message"]);
            Assert.NotNull(Loaded(doc, Pile));
            Assert.NotNull(Loaded(doc, Column));
            Assert.Contains(listed["families"]!.AsArray(), f => (string?)f!["name"] == Pile && (int)f["instanceCount"]! == 0);
            Assert.Empty(unmatched["families"]!.AsArray());
            Assert.NotEmpty(unmatched["availableCategories"]!.AsArray());
            Assert.Equal("450 Dia", (string?)types["types"]![0]!["name"]);
        }

        [Fact]
        public async Task LoadedFamily_IsInspectedFlexedAndEdited()
        {
            var doc = host.NewDocument();
            JsonObject? edited = null;

            await Armed(async () =>
            {
                await host.SendAsync("load_family", new { path = PilePath });
                var before = TypeValue(doc, Pile, "Diameter");
                var inspected = (await host.SendAsync("inspect_family", new { family = Pile, includeTypeValues = true }))["family"]!;
                var flexed = (await host.SendAsync("flex_family_param", new
                {
                    family = Pile,
                    steps = new[] { new { param = "Diameter", values = new[] { 600.0, 900.0 } }, new { param = "Length", values = new[] { 9000.0 } } },
                }))["flex"]!;

                Assert.Contains(inspected["parameters"]!.AsArray(), p => (string?)p!["name"] == "Diameter");
                // Every parameter is expected to carry a positive id, and no two parameters may
                // share one.
                var parameterIds = inspected["parameters"]!.AsArray().Select(p => (long)p!["id"]!).ToList();
                Assert.All(parameterIds, id => Assert.True(id > 0, $"parameter id {id}"));
                Assert.Equal(parameterIds.Count, parameterIds.Distinct().Count());
                Assert.All(flexed["steps"]![0]!["values"]!.AsArray(), v => Assert.True((bool)v!["ok"]!));
                // The single Length value is expected to report an empty "changed" object.
                Assert.Empty(flexed["steps"]![1]!["values"]![0]!["changed"]!.AsObject());
                Assert.Equal(before, TypeValue(doc, Pile, "Diameter"));

                edited = await host.SendAsync("edit_family", new
                {
                    family = Pile,
                    edits = new object[]
                    {
                        new { op = "add_param", name = "Cover", spec = "length", group = "dimensions" },
                        new { op = "set_value", param = "Diameter", value = 600 },
                    },
                });
            });

            // After the edit, the family is reloaded into the open document.
            Assert.Equal(doc.Title, (string?)edited!["writeResult"]!["reloadedInto"]);
            // The edit's value of 600 is stored in feet, so 600 / 304.8 ≈ 1.968504 is compared to
            // six decimals.
            Assert.Equal(600 / 304.8, TypeValue(doc, Pile, "Diameter"), 6);
            Assert.NotNull(host.Read(() => ((FamilySymbol)doc.GetElement(Loaded(doc, Pile)!.GetFamilySymbolIds().First())).LookupParameter("Cover")));
        }

        [Fact]
        public async Task NewFamily_TakesAnExtrusionANestedFamilyAndASweep()
        {
            host.NewDocument();
            // Builds a template folder laid out as "English/Generic Model.rft" whose template has
            // a level named "Ref. Level". new_family later finds "Generic Model" there once
            // FamilyTemplatePath points at the folder.
            var templates = Path.Combine(dir, "Templates");
            var template = RevitHost.NewFamilyDocument("Generic Model");
            host.Build(template, () => Level.Create(template, 0).Name = "Ref. Level");
            RevitHost.SaveAs(template, Path.Combine(templates, "English", "Generic Model.rft"));
            RevitHost.Close(template);
            // Saves a blank family with the given type names and returns its path.
            // "Profile-Square" supplies the "100 x 100" profile used by the sweep, and the two
            // Knob types let the test check that a named type is chosen.
            string FamilyFile(string name, params string[] types)
            {
                var family = RevitHost.NewFamilyDocument(name);
                host.Build(family, () => types.Select(family.FamilyManager.NewType).ToList());
                var path = Path.Combine(dir, name + ".rfa");
                RevitHost.SaveAs(family, path);
                RevitHost.Close(family);
                return path;
            }
            var profilePath = FamilyFile("Profile-Square", "100 x 100");
            var knobPath = FamilyFile("Knob", "Small", "Large");
            var made = Path.Combine(dir, "Made.rfa");
            JsonObject? created = null, authored = null, swept = null, missingProfile = null;

            try
            {
                // The template path is set for this test only and cleared in the finally block so
                // other tests see no template folder.
                host.Read(() => RevitHost.FamilyTemplatePath = templates);
                await Armed(async () =>
                {
                    created = await host.SendAsync("new_family", new { template = "Generic Model", saveAs = made });
                    authored = await host.SendAsync("edit_family", new
                    {
                        path = made,
                        save = true,
                        edits = new object[]
                        {
                            new { op = "add_extrusion", profile = new { rectangle = new { width = 100, depth = 100 } }, height = 50 },
                            new { op = "add_nested_family", file = PilePath, nested = Pile + " : 450 Dia", location = new { x = 10 }, rotationDeg = 90 },
                            new { op = "add_nested_family", file = profilePath, place = false },
                            new { op = "add_nested_family", file = knobPath, nested = "Knob : Large", location = new { x = 20 } },
                        },
                    });
                    // The sweep path is a single straight line of length 1000 along X.
                    var path = new { curves = new[] { new { type = "line", start = new { x = 0, y = 0, z = 0 }, end = new { x = 1000, y = 0, z = 0 } } } };
                    swept = await host.SendAsync("create_sweep", new { path = made, save = true, sweepPath = path, profile = new { name = "100 x 100" } });
                    missingProfile = await host.SendAsync("create_sweep", new { path = made, save = true, sweepPath = path, profile = new { name = "None" } });
                });
            }
            finally
            {
                host.Read(() => RevitHost.FamilyTemplatePath = null);
            }

            Assert.True((bool)created!["writeResult"]!["created"]!);
            var applied = authored!["writeResult"]!["applied"]!.AsArray();
            Assert.Equal(new[] { "add_extrusion", "add_nested_family", "add_nested_family", "add_nested_family" }, applied.Select(a => (string?)a!["op"]));
            Assert.Equal(Pile + " : 450 Dia", (string?)applied[1]!["type"]);
            Assert.Equal("Knob : Large", (string?)applied[3]!["type"]);
            Assert.Equal("create_sweep", (string?)swept!["writeResult"]!["applied"]![0]!["op"]);
            Assert.Equal("family_unreadable", (string?)missingProfile!["code"]);
            // The saved file is reopened without activating it, to prove the edits were written to
            // disk, and it is closed in the finally block.
            var saved = RevitHost.OpenDocument(made, activate: false);
            try
            {
                Assert.Equal(1, host.Read(() => new FilteredElementCollector(saved).OfClass(typeof(Extrusion)).GetElementCount()));
                Assert.Equal(1, host.Read(() => new FilteredElementCollector(saved).OfClass(typeof(Sweep)).GetElementCount()));
                Assert.NotNull(Loaded(saved, Pile));
                // Only one Knob instance may exist, and it must use the Large type rather than the
                // family's first type.
                Assert.Equal("Large", host.Read(() => new FilteredElementCollector(saved).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Single(i => i.Symbol.FamilyName == "Knob").Symbol.Name));
            }
            finally
            {
                RevitHost.Close(saved);
            }
        }

        [Fact]
        public void FamilyLoader_LoadsOnceAndBlamesAMissingFileOnTheBundle()
        {
            var doc = host.NewDocument();

            // Calls FamilyLoader directly rather than through the pipe. The second load of the
            // same file must report AlreadyLoaded with the same FamilyId.
            var first = host.Read(() => FamilyLoader.Load(doc, Pile, PilePath, BundledFamilies.PackVersion));
            var again = host.Read(() => FamilyLoader.Load(doc, Pile, PilePath, BundledFamilies.PackVersion));
            // A path to a file that does not exist fails with the blame placed on the bundle
            // scope.
            var missing = host.Read(() => FamilyLoader.Load(doc, "Nothing", Path.Combine(dir, "Nothing.rfa")));

            Assert.True(first.Success && !first.AlreadyLoaded);
            Assert.Equal(BundledFamilies.PackVersion, first.PackVersion);
            Assert.True(again.Success && again.AlreadyLoaded);
            Assert.Equal(first.FamilyId, again.FamilyId);
            Assert.False(missing.Success);
            Assert.Equal(LoadFailureScope.Bundle, missing.FailureScope);
        }

        /// <summary>The reply is an error naming the mistake.</summary>
        private static void AssertError(JsonObject reply, string fragment)
        {
            // Refusals come back as an error_response whose message contains the given text.
            Assert.Equal("error_response", (string?)reply["type"]);
            Assert.Contains(fragment, (string?)reply["message"]);
        }

        [Fact]
        public async Task SearchFamilyCatalog_RefusesEmptyRoots()
        {
            // An empty roots list is refused, and the reply names "roots" as the offending
            // argument.
            var reply = await host.SendAsync("search_family_catalog", new { query = "pile", roots = Array.Empty<string>() });

            Assert.Equal("argument_not_allowed", (string?)reply["code"]);
            Assert.Equal("roots", (string?)reply["arg"]);
        }

        [Fact]
        public async Task InspectFamilyFile_RefusesAFileThatIsNotAFamily()
        {
            // notes.txt is never created, and it is refused for not being a .rfa file.
            var reply = await host.SendAsync("inspect_family_file", new { path = Path.Combine(dir, "notes.txt") });

            AssertError(reply, "is not a Revit loadable-family file (.rfa)");
        }

        [Fact]
        public async Task GetFamilyTypes_RefusesAMissingFamilyName()
        {
            var reply = await host.SendAsync("get_family_types", new { family = "" });

            AssertError(reply, "requires 'family'");
        }

        [Fact]
        public async Task InspectFamily_RefusesAFamilyTheProjectLacks()
        {
            host.NewDocument();

            var reply = await host.SendAsync("inspect_family", new { family = "No Such Family" });

            AssertError(reply, "No loaded family is named 'No Such Family'");
        }

        [Fact]
        public async Task FlexFamilyParam_RefusesMissingSteps()
        {
            var reply = await host.SendAsync("flex_family_param", new { path = PilePath });

            Assert.Equal("argument_shape", (string?)reply["code"]);
            Assert.Equal("steps", (string?)reply["field"]);
        }

        [Fact]
        public async Task EditFamily_RefusesAnUnknownOp()
        {
            // Capturing the file contents first lets the test prove that a rejected edit with save
            // = true leaves the file untouched.
            var before = File.ReadAllText(PilePath);

            var reply = await host.SendAsync("edit_family", new { path = PilePath, save = true, edits = new object[] { new { op = "explode" } } });

            AssertError(reply, "unknown op 'explode'");
            Assert.Equal(before, File.ReadAllText(PilePath));
        }

        [Fact]
        public async Task NewFamily_RefusesAMissingTemplate()
        {
            var saveAs = Path.Combine(dir, "Never.rfa");

            // Without a template the command is refused, and the saveAs path must not appear.
            var reply = await host.SendAsync("new_family", new { saveAs });

            AssertError(reply, "new_family requires 'template'");
            Assert.False(File.Exists(saveAs));
        }
    }
}
