/*
 * Checks the document policy functions directly: which open-and-activate plan follows from seven
 * facts about the target file and the session, the save-as and new-document destination rules with
 * their wire codes, and how a new document's reply merges its measured activation or the reason it
 * was kept open.
 */
using Dralelor.RevitPlugin.LocalPipe;
using Xunit;
using Plan = Dralelor.RevitPlugin.LocalPipe.DocumentLifecyclePolicy.OpenAndActivatePlan;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>The decisions the document jobs (open, activate, new, save-as) rest on.</summary>
    public class DocumentLifecyclePolicyTests
    {
        // The plan is passed as its number: the enum is internal to the add-in.
        [Theory]
        // detach, open, active, openDetached, detachedCopyOpen, fileExists, central
        [InlineData(false, true, true, false, false, true, false, (int)Plan.AlreadyActive)]
        [InlineData(false, true, false, false, false, false, false, (int)Plan.OpenInBackground)]
        [InlineData(true, true, true, false, false, true, false, (int)Plan.AttachedButDetachRequested)]
        [InlineData(true, false, false, false, true, true, true, (int)Plan.DetachedCopyAlreadyOpen)]
        [InlineData(false, false, false, false, false, true, true, (int)Plan.WorksharedCentralWithoutDetach)]
        [InlineData(true, false, false, false, false, true, true, (int)Plan.Open)]
        [InlineData(false, false, false, false, false, false, false, (int)Plan.FileMissing)]
        public void OpenAndActivate_Plans(bool detach, bool open, bool active, bool openDetached, bool copyOpen, bool exists, bool central, int expected)
        {
            // Across the rows: an open document decides first, active or in the background, even
            // when the file is reported missing; a detach request for a document open attached
            // gets its own plan; an open detached copy is reported; a workshared central without
            // detach gets its own plan, but with detach it is opened; nothing open and no file
            // gives FileMissing.
            Assert.Equal((Plan)expected, DocumentLifecyclePolicy.PlanOpenAndActivate(detach, open, active, openDetached, copyOpen, exists, central));
        }

        [Fact]
        public void SaveAs_DestinationContract()
        {
            var rooted = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "new.rvt");
            // A rooted .rvt path passes while no file is there and is refused once one is.
            Assert.Equal(DocumentLifecyclePolicy.SaveAsRefusal.None, DocumentLifecyclePolicy.ValidateSaveAs(rooted, false));
            Assert.Equal(DocumentLifecyclePolicy.SaveAsRefusal.PathExists, DocumentLifecyclePolicy.ValidateSaveAs(rooted, true));
            // A bare file name is not absolute, so a new document refuses it.
            Assert.Equal(DocumentLifecyclePolicy.SaveAsRefusal.NotAbsolute, DocumentLifecyclePolicy.ValidateNewDocument("new.rvt", false));
            // Appending .rfa makes .rfa the last extension, so the path is no longer an .rvt path.
            Assert.Equal(DocumentLifecyclePolicy.SaveAsRefusal.NotAnRvtPath, DocumentLifecyclePolicy.ValidateSaveAs(rooted + ".rfa", false));
            // PathExists maps to the same path_exists code the pipe returns in its replies.
            Assert.Equal("path_exists", DocumentLifecyclePolicy.SaveAsRefusalCode(DocumentLifecyclePolicy.SaveAsRefusal.PathExists));
        }

        [Fact]
        public void NewDocument_ReportsActivationAsMeasured()
        {
            // A failed save is itself the reason; after a successful save, with the second flag
            // false, there is no reason.
            Assert.Equal("the save did not succeed", DocumentLifecyclePolicy.NewDocumentNotClosedReason(false, false));
            Assert.Null(DocumentLifecyclePolicy.NewDocumentNotClosedReason(true, false));

            // With a measured activation, isActive and title are taken from it and a note is
            // added.
            var active = DocumentLifecyclePolicy.MergeNewDocumentActivation("/p/new.rvt", "new", false,
                new() { ["isActive"] = true, ["title"] = "new.rvt", ["opened"] = true, ["path"] = "/p/new.rvt" }, null);
            Assert.Equal(true, active["isActive"]);
            Assert.Equal("new.rvt", active["title"]);
            Assert.True(active.ContainsKey("note"));

            // With no activation but a reason, isActive is false and the reason is carried into
            // the result.
            var kept = DocumentLifecyclePolicy.MergeNewDocumentActivation("/p/new.rvt", "new", false, null, "Revit refused to close it");
            Assert.Equal(false, kept["isActive"]);
            Assert.Contains("Revit refused to close it", (string)kept["reason"]!);
        }
    }
}
