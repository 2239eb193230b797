using Dralelor.RevitPlugin.Support;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.Support
{
    /// <summary>The speed switches' defaults and their override values.</summary>
    public class SpeedSwitchesTests
    {
        [Fact]
        public void NamedLevers_DefaultOn()
        {
            foreach (var lever in new[]
            {
                "batch_tx", "parts_batch", "divide_batch", "divide_premodal", "divide_gap_early", "divide_host_walls_only",
                "column_measure_cache", "premodal_family_memo", "batt_verify_defer", "beam_level_defer", "column_confirm_defer",
            })
                Assert.True(SpeedSwitches.Defaults[lever], lever);
        }

        [Fact]
        public void DivideBatchByWall_And_UnknownLevers_DefaultOff()
        {
            Assert.False(SpeedSwitches.Defaults[SpeedSwitches.DivideBatchByWallLever]);
            Assert.False(SpeedSwitches.On("no_such_lever"));
        }

        [Theory]
        [InlineData(null, true, true)]
        [InlineData("", false, false)]
        [InlineData("0", true, false)]
        [InlineData(" OFF ", true, false)]
        [InlineData("on", false, true)]
        public void Override_OnlyNamedValuesChangeTheDefault(string? value, bool fallback, bool expected)
        {
            Assert.Equal(expected, SpeedSwitches.Resolve(value, fallback));
        }
    }
}
