using Dralelor.RevitPlugin.Revit;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.Revit
{
    /// <summary>The cover choice RebarCoverService makes for footings, piles and column hosts.</summary>
    public class RebarCoverPlanTests
    {
        [Theory]
        [InlineData(5, true)]
        [InlineData(500, true)]
        [InlineData(4.9, false)]
        [InlineData(500.1, false)]
        [InlineData(double.NaN, false)]
        public void IsUsable_RangeIsInclusive(double mm, bool usable)
        {
            Assert.Equal(usable, RebarCoverPlan.IsUsable(mm));
        }

        [Fact]
        public void Matches_WithinHalfAMillimetre()
        {
            Assert.True(RebarCoverPlan.Matches(25 / 304.8, 25.4 / 304.8));
            Assert.False(RebarCoverPlan.Matches(25 / 304.8, 25.6 / 304.8));
        }

        [Fact]
        public void TypeName_DeduplicatesIgnoringCase()
        {
            Assert.Equal("Cover 12.5 mm", RebarCoverPlan.TypeName(12.5, Array.Empty<string>()));
            Assert.Equal("Cover 25 mm (2)", RebarCoverPlan.TypeName(25, new[] { "cover 25 mm" }));
            Assert.Equal("Cover 25 mm (3)", RebarCoverPlan.TypeName(25, new[] { "Cover 25 mm", "Cover 25 mm (2)" }));
        }
    }
}
