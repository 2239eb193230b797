/*
 * Exercises document-level actions against real saved files. Each test saves projects into its own
 * temporary folder, and the most recently saved becomes the active document; then it sends list,
 * open, activate, new, save-as and close requests. Reads and refusals such as an existing
 * destination need no arming. Only the write sequence arms a connection, and it restores the
 * default template, gate mode and current connection in finally, because those are shared across
 * tests.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dralelor.RevitPlugin.LocalPipe;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>Through the pipe: list, open, activate, create, save-as and close documents.</summary>
    public class DocumentJobsTests : IDisposable
    {
        private readonly PipeHost host = PipeHost.Instance;
        /// <summary>
        /// A fresh folder per test instance, so repeated or parallel runs share no files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "dralelor-docs-" + Guid.NewGuid().ToString("N"));

        public DocumentJobsTests() => Directory.CreateDirectory(dir);

        public void Dispose()
        {
            // An IOException is swallowed so a file still held open does not fail the test at
            // teardown.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        /// <summary>A project saved under the test's folder, in front.</summary>
        private (Document Doc, string Path) Saved(string name, string extension = ".rvt")
        {
            // A six-character suffix keeps titles unique across tests sharing the one session.
            var doc = host.NewDocument(name + "-" + Guid.NewGuid().ToString("N")[..6]);
            var path = Path.Combine(dir, doc.Title + extension);
            RevitHost.SaveAs(doc, path);
            return (doc, path);
        }

        /// <summary>
        /// Paths compare case-insensitively, as Windows file paths do.
        /// </summary>
        private bool IsOpen(string path) => host.Read(() => RevitHost.Application.Documents.Cast<Document>()
            .Any(d => string.Equals(d.PathName, path, StringComparison.OrdinalIgnoreCase)));

        [Fact]
        public async Task ListDocuments_ShowsEachOpenDocumentAndWhichIsActive()
        {
            var (back, backPath) = Saved("Back");
            // Saved second, Front is the active document, so only it reports isActive.
            var (front, frontPath) = Saved("Front");

            var rows = (await host.SendAsync("list_documents"))["documents"]!.AsArray();

            Assert.False((bool)rows.Single(r => (string?)r!["path"] == backPath)!["isActive"]!);
            Assert.True((bool)rows.Single(r => (string?)r!["path"] == frontPath)!["isActive"]!);
        }

        [Fact]
        public async Task OpenDocuments_AdoptWhatIsOpenAndRefuseWhatCannotBeActivated()
        {
            var (back, backPath) = Saved("Back");
            var (front, frontPath) = Saved("Front");

            // open_document on a file that is already open adopts it, with no confirmation needed.
            var adopted = (await host.SendAsync("open_document", new { path = backPath }))["writeResult"]!;
            var alreadyActive = (await host.SendAsync("open_and_activate_document", new { path = frontPath }))["writeResult"]!;
            // Back is open but not active, and activating it is refused with
            // document_open_in_background.
            var inBackground = await host.SendAsync("open_and_activate_document", new { path = backPath });
            var missing = await host.SendAsync("open_and_activate_document", new { path = Path.Combine(dir, "none.rvt") });

            Assert.Equal("not_required", (string?)adopted["confirmOutcome"]);
            Assert.True((bool)adopted["alreadyOpen"]!);
            Assert.True((bool)alreadyActive["isActive"]!);
            Assert.Equal("document_open_in_background", (string?)inBackground["code"]);
            Assert.Contains("No file exists", (string?)missing["message"]);
            // None of these requests changes which document is active.
            Assert.Same(front, RevitHost.ActiveDocument);
        }

        [Fact]
        public async Task DocumentWrites_CreateSaveCloseOpenAndActivate()
        {
            var (back, backPath) = Saved("Back");
            // Saved as .rte and set as the default template, so new_document has a template to
            // start from.
            var (template, templatePath) = Saved("Template", ".rte");
            RevitHost.DefaultProjectTemplate = templatePath;
            var created = Path.Combine(dir, "Created.rvt");
            var copy = Path.Combine(dir, "Copy.rvt");
            var conn = host.Connect();
            try
            {
                await using var account = await host.ArmAutonomousAsync(conn);

                var made = (await host.SendAsync("new_document", new { saveAs = created }))["writeResult"]!;
                // save_as writes the active document, the one just created, to Copy.rvt, after
                // which that document's path is Copy.rvt.
                var saved = (await host.SendAsync("save_as", new { path = copy }))["writeResult"]!;
                // Closing the active document is refused, with a message that names it ACTIVE.
                var activeClose = await host.SendAsync("close_document", new { path = copy });
                var closed = (await host.SendAsync("close_document", new { path = backPath }))["writeResult"]!;
                // Reopened after its close, Back opens in the background and is not made active.
                var opened = (await host.SendAsync("open_document", new { path = backPath }))["writeResult"]!;
                var closedAgain = (await host.SendAsync("close_document", new { path = backPath }))["writeResult"]!;
                // After the save-as, no open document has the Created.rvt path, so this opens that
                // file and makes it active.
                var activated = (await host.SendAsync("open_and_activate_document", new { path = created }))["writeResult"]!;

                Assert.True((bool)made["autoApplied"]!);
                Assert.True((bool)made["isActive"]!);
                Assert.True(File.Exists(created));
                Assert.Equal(copy, (string?)saved["savedTo"]);
                Assert.True(File.Exists(copy));
                Assert.Contains("ACTIVE document", (string?)activeClose["message"]);
                Assert.True((bool)closed["closed"]!);
                Assert.True((bool)opened["opened"]!);
                Assert.False((bool)opened["isActive"]!);
                Assert.True((bool)closedAgain["closed"]!);
                Assert.False(IsOpen(backPath));
                Assert.True((bool)activated["isActive"]!);
                Assert.Equal(created, host.Read(() => RevitHost.ActiveDocument.PathName));
            }
            finally
            {
                // The template path, gate mode, registry entry and current connection are all
                // shared with later tests, so each is reset even when an assertion fails.
                RevitHost.DefaultProjectTemplate = null;
                WriteGate.SetMode(WriteMode.Confirm);
                PipeConnections.Unregister(conn.ConnId);
                PipeConnections.Current.Value = 0;
            }
        }

        [Fact]
        public async Task SaveAs_RefusesAnExistingFileBeforeRevitIsAsked()
        {
            var (doc, path) = Saved("Existing");

            // Saving over the document's own file is refused with path_exists, and the document
            // keeps its path.
            var reply = await host.SendAsync("save_as", new { path });

            Assert.Equal("path_exists", (string?)reply["code"]);
            Assert.Equal(path, host.Read(() => doc.PathName));
        }

        [Fact]
        public async Task NewDocument_RefusesASaveAsPathThatExists()
        {
            var saveAs = Path.Combine(dir, "Taken.rvt");
            // A file already sits at the target path, and its text must survive the refusal.
            File.WriteAllText(saveAs, "kept");
            int open = host.Read(() => RevitHost.Application.Documents.Cast<Document>().Count());

            var reply = await host.SendAsync("new_document", new { saveAs });

            Assert.Equal("path_exists", (string?)reply["code"]);
            Assert.Equal("kept", File.ReadAllText(saveAs));
            // No extra document is left open after the refusal.
            Assert.Equal(open, host.Read(() => RevitHost.Application.Documents.Cast<Document>().Count()));
        }
    }
}
