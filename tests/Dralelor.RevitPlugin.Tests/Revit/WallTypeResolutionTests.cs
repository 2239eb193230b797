using Dralelor.RevitPlugin.Revit;
using Xunit;
using static Dralelor.RevitPlugin.Revit.WallTypeResolution;

namespace Dralelor.RevitPlugin.Tests.Revit
{
    /// <summary>Wall-type name matching that create_wall and update_wall rest on.</summary>
    public class WallTypeResolutionTests
    {
        private static readonly string[] Basic = { "Generic - 200mm", "Generic - 300mm", "Exterior - Brick on CMU" };

        [Fact]
        public void Resolve_ExactNameWins_CaseOnlyWhenNotExactOnly()
        {
            Assert.Equal("Generic - 200mm", Resolve(Basic, "Generic - 200mm", true).Name);

            var strict = Resolve(Basic, "generic - 200MM", true);
            Assert.Null(strict.Name);
            Assert.Equal(new[] { "Generic - 200mm" }, strict.NearMisses);

            Assert.Equal("Generic - 200mm", Resolve(Basic, " generic - 200MM ", false).Name);
        }

        [Fact]
        public void Resolve_NearMissesAreCappedButCounted()
        {
            var names = Enumerable.Range(1, 7).Select(i => $"Generic - {i}00mm").ToList();
            var r = Resolve(names, "generic", true);
            Assert.Null(r.Name);
            Assert.Equal(NearMissCap, r.NearMisses.Count);
            Assert.Equal(7, r.NearMissTotal);
            Assert.Contains("near misses: Generic - 100mm", DeclineWhy("generic", r.NearMisses));
        }

        [Fact]
        public void Resolve_BlankOrUnrelatedRequestHasNoNearMisses()
        {
            Assert.Equal(0, Resolve(Basic, "  ", true).NearMissTotal);
            var r = Resolve(Basic, "Curtain", true);
            Assert.Empty(r.NearMisses);
            Assert.Contains("none comes close", DeclineWhy("Curtain", r.NearMisses));
        }

        private static readonly WallTypeName[] Kinds =
        {
            new("Basic Wall", "Generic - 200mm"),
            new("Basic Wall", "Storefront"),
            new("Curtain Wall", "Storefront"),
            new("Stacked Wall", "Exterior - Brick Over CMU"),
        };

        [Theory]
        [InlineData("Curtain Wall : Storefront", "Curtain Wall", "qualified")]
        [InlineData("Generic - 200mm", "Basic Wall", "exact")]
        [InlineData("exterior - brick over cmu", "Stacked Wall", "case")]
        public void ResolveAnyKind_Rungs(string requested, string family, string rung)
        {
            var r = ResolveAnyKind(Kinds, requested);
            Assert.Equal(family, r.Chosen?.FamilyName);
            Assert.Equal(rung, r.Rung);
            Assert.False(r.Ambiguous);
        }

        [Fact]
        public void ResolveAnyKind_SameNameInTwoFamiliesIsAmbiguous()
        {
            var r = ResolveAnyKind(Kinds, "Storefront");
            Assert.Null(r.Chosen);
            Assert.True(r.Ambiguous);
            Assert.Equal(new[] { "Basic Wall : Storefront", "Curtain Wall : Storefront" }, r.Candidates);
            Assert.Contains("'Family : Type'", DeclineWhyAnyKind("Storefront", r));
        }

        [Fact]
        public void ResolveAnyKind_NoMatchNamesQualifiedNearMisses()
        {
            var r = ResolveAnyKind(Kinds, "Generic");
            Assert.Null(r.Chosen);
            Assert.False(r.Ambiguous);
            Assert.Equal(new[] { "Basic Wall : Generic - 200mm" }, r.Candidates);
        }

        [Fact]
        public void ResolveDefault_TakesTheLoadedDefaultOrDeclinesNamingTheLoaded()
        {
            Assert.Equal(Kinds[1], ResolveDefault(Kinds, Kinds[1]).Chosen);

            var none = ResolveDefault(Kinds, null);
            Assert.Null(none.Chosen);
            Assert.Equal(4, none.CandidateTotal);
            Assert.Contains("Basic Wall : Generic - 200mm", DeclineWhyDefault(none));

            Assert.Contains("no wall types", DeclineWhyDefault(ResolveDefault(Array.Empty<WallTypeName>(), null)));
        }
    }
}
