using Dralelor.RevitPlugin.Support;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.Support
{
    /// <summary>The speed switches' defaults and their override values.</summary>
    public class SpeedSwitchesTests
    {
        [Theory]
        [InlineData("batch_tx")]
        [InlineData("parts_batch")]
        [InlineData("divide_batch")]
        [InlineData("divide_premodal")]
        [InlineData("divide_gap_early")]
        [InlineData("divide_host_walls_only")]
        [InlineData("column_measure_cache")]
        [InlineData("premodal_family_memo")]
        [InlineData("batt_verify_defer")]
        [InlineData("beam_level_defer")]
        [InlineData("column_confirm_defer")]
        public void NamedLevers_DefaultOn(string lever)
        {
            Assert.True(SpeedSwitches.Defaults[lever]);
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
        [InlineData("maybe", true, true)]
        public void Override_OnlyNamedValuesChangeTheDefault(string? value, bool fallback, bool expected)
        {
            Assert.Equal(expected, SpeedSwitches.Resolve(value, fallback));
        }
    }
}
