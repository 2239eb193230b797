using Dralelor.RevitPlugin.Support;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.Support
{
    /// <summary>With no profile bound, every static profile call records nothing.</summary>
    public class ProfileTests
    {
        [Fact]
        public void NoProfile_MarkIsZeroAndNothingIsRecorded()
        {
            using (Profile.Bind(null))
            {
                Assert.Null(Profile.Current);
                Assert.Equal(0, Profile.Mark());
                using (Profile.Span("failures.preprocess")) { }
                Profile.Since("failures.preprocess", 1);
                Profile.Count("joins.sampled");
                Profile.Commit("write", 1, 2, 0);
                Assert.Equal(0, Profile.TicksOf("failures.preprocess"));
                Assert.Equal(0, Profile.CommitHandlerTicks());
                Assert.False(Profile.ShouldSampleJoins());
            }
        }
    }
}
