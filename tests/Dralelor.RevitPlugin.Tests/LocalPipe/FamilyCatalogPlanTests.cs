/*
 * Checks the pure path, search and limit rules of FamilyCatalogPlan with fixed strings, so no
 * Revit document or pipe is involved. The rules covered are word matching against file name or
 * folder, backup and bounded-path checks, choosing the deepest containing root, limit clamping and
 * type-catalog parsing.
 */
using Dralelor.RevitPlugin.LocalPipe;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.LocalPipe
{
    /// <summary>The catalog search rules behind search_family_catalog and load_family's libraryRef.</summary>
    public class FamilyCatalogPlanTests
    {
        /// <summary>
        /// Every query word must appear in the file name or folder. "single window" fails because
        /// "window" is absent, while category "door" is found in folder "Doors". A whitespace-only
        /// query and category match any file.
        /// </summary>
        [Theory]
        [InlineData("single door", null, "Door-Single-Flush.rfa", "Doors/Interior", true)]
        [InlineData("single window", null, "Door-Single-Flush.rfa", "Doors/Interior", false)]
        [InlineData(null, "door", "Flush.rfa", "Doors", true)]
        [InlineData(null, "window", "Flush.rfa", "Doors", false)]
        [InlineData("  ", " ", "Anything.rfa", "", true)]
        public void Matches_EveryWordInNameOrFolder(string? query, string? category, string file, string folder, bool expected)
        {
            Assert.Equal(expected, FamilyCatalogPlan.Matches(query, category, file, folder));
        }

        [Fact]
        public void Files_BackupsAndBoundedReferences()
        {
            // A dotted four-digit suffix such as ".0001" before the extension marks a backup, but
            // "Door 2001.rfa" with a space is an ordinary family.
            Assert.True(FamilyCatalogPlan.IsBackupFile("Door.0001.rfa"));
            Assert.False(FamilyCatalogPlan.IsBackupFile("Door 2001.rfa"));
            Assert.True(FamilyCatalogPlan.RelativeIsBounded("Doors/Interior/D1.rfa"));
            // References that climb out with "..", rooted paths and drive-relative paths like
            // "C:x.rfa" are all rejected as unbounded.
            Assert.False(FamilyCatalogPlan.RelativeIsBounded("Doors/../../etc/x.rfa"));
            Assert.False(FamilyCatalogPlan.RelativeIsBounded("/abs/x.rfa"));
            Assert.False(FamilyCatalogPlan.RelativeIsBounded("C:x.rfa"));
            Assert.Equal("Doors/D1.rfa", FamilyCatalogPlan.RelativePath("/lib", "/lib/Doors/D1.rfa"));
        }

        [Fact]
        public void Roots_DeepestContainingRootWins()
        {
            // "/library" shares the text prefix "/lib" but is a different folder. The empty entry
            // must simply be skipped.
            var roots = new[] { "/lib", "", "/lib/Doors", "/library" };
            // "/lib/Doors/D1.rfa" lies under both index 0 and index 2, and the deeper index 2
            // wins. "/lib/Windows" lies only under index 0.
            Assert.Equal(2, FamilyCatalogPlan.RootIndexFor(roots, "/lib/Doors/D1.rfa"));
            Assert.Equal(0, FamilyCatalogPlan.RootIndexFor(roots, "/lib/Windows"));
            Assert.Null(FamilyCatalogPlan.RootIndexFor(roots, "/other/x.rfa"));
            Assert.False(FamilyCatalogPlan.IsUnder("/lib", "/library/x.rfa"));
            // Canonical resolves ".." and drops the trailing slash, and blank input gives null.
            Assert.Equal("/lib/Doors", FamilyCatalogPlan.Canonical("/lib/Windows/../Doors/"));
            Assert.Null(FamilyCatalogPlan.Canonical("  "));
        }

        [Fact]
        public void LimitAndTypeCatalog()
        {
            // Limit returns the clamped value plus whether it was capped. Null gives the default
            // with no flag, 0 is raised to 1 with no flag, and MaxLimit + 1 becomes MaxLimit with
            // the flag set.
            Assert.Equal((FamilyCatalogPlan.DefaultLimit, false), FamilyCatalogPlan.Limit(null));
            Assert.Equal((1, false), FamilyCatalogPlan.Limit(0));
            Assert.Equal((FamilyCatalogPlan.MaxLimit, true), FamilyCatalogPlan.Limit(FamilyCatalogPlan.MaxLimit + 1));
            // The header row, which starts with a comma, and blank lines are skipped. A quoted
            // first field keeps its embedded comma, and input with no lines gives null rather than
            // an empty list.
            var types = FamilyCatalogPlan.ParseCatalogTypes(new[]
            {
                ",Width##LENGTH##MILLIMETERS,Height##LENGTH##MILLIMETERS",
                "\"900 x 2100, flush\",900,2100",
                "",
                "1000 x 2100,1000,2100",
            });
            Assert.Equal(new[] { "900 x 2100, flush", "1000 x 2100" }, types);
            Assert.Null(FamilyCatalogPlan.ParseCatalogTypes(Array.Empty<string>()));
        }
    }
}
