using Dralelor.RevitPlugin.Settings;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.Revit
{
    /// <summary>Reading the side holds a project stores (SideHoldSettingsStore keeps this text).</summary>
    public class SideHoldSettingsTests
    {
        [Fact]
        public void StoredText_RoundTrips()
        {
            var settings = new SideHoldSettings("d1",
                new Dictionary<string, string> { ["corridor_egress"] = "hard", ["dwelling_unit"] = "soft" },
                "finish");
            var read = SideHoldSettings.Deserialize(SideHoldSettings.Serialize(settings));
            Assert.NotNull(read);
            Assert.Equal("d1", read!.HoldsDigest);
            Assert.Equal("hard", read.Holds["corridor_egress"]);
            Assert.Equal("finish", read.DimensionConvention);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("not json")]
        [InlineData("[]")]
        [InlineData("{\"sideRoleHoldOverrides\":{\"holdsDigest\":\"d\",\"holds\":{}}}")]
        [InlineData("{\"sideRoleHoldOverrides\":{\"holdsDigest\":\"d\",\"holds\":{\"generic_room\":1}},\"dimensionConvention\":null}")]
        public void UnreadableText_ReadsAsNull(string? json)
        {
            Assert.Null(SideHoldSettings.Deserialize(json));
        }

        [Fact]
        public void NullConvention_IsKeptAndNoSettingsIsAnEmptyObject()
        {
            var read = SideHoldSettings.Deserialize(
                "{\"sideRoleHoldOverrides\":{\"holdsDigest\":\"d\",\"holds\":{}},\"dimensionConvention\":null}");
            Assert.NotNull(read);
            Assert.Null(read!.DimensionConvention);
            Assert.Empty(read.Holds);
            Assert.Equal("{}", SideHoldSettings.Serialize(null));
        }
    }
}
