using System.Reflection;
using Dralelor.RevitPlugin.LocalPipe;
using Dralelor.RevitPlugin.Settings;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.UI
{
    /// <summary>The Agent Mode picker's rules: one row per agent session, and the target a chosen row resolves to.</summary>
    public class AutonomousPickerTests
    {
        private static readonly DateTime T0 = new(2026, 1, 5, 9, 0, 0, DateTimeKind.Utc);

        private static PipeConnectionInfo Conn(long id, uint pid, int minutes, string label, ClientDeclaredIdentity? declared = null) =>
            new(id, label, pid, "client.exe", T0.AddMinutes(minutes), declared);

        [Fact]
        public void ConnectionsOfOneSession_CollapseIntoOneRow_OldestFirst()
        {
            var live = new List<PipeConnectionInfo>
            {
                Conn(5, 200, 3, "later"),
                Conn(2, 100, 2, "cli #100"),
                Conn(3, 101, 1, "cli #101", new ClientDeclaredIdentity("cli", "Reviewer", "C:/work")),
                Conn(4, 0, 0, "closed"),
            };
            var rows = AutonomousPickerModel.Aggregate(live, pid => pid is 100 or 101 ? "session-a" : null);

            Assert.Equal(new[] { "closed", "cli #101", "later" }, rows.Select(r => r.Title));
            var session = rows[1];
            // The earliest connection is the arm target; the declaring one gives the title and workspace.
            Assert.Equal(3, session.ArmConnId);
            Assert.Equal(2, session.ConnectionCount);
            Assert.Equal(2, session.ProcessCount);
            Assert.Equal("Reviewer", session.DeclaredName);
            Assert.Equal("C:/work", session.Workspace);
            Assert.Equal(new uint[] { 100, 101 }, session.Pids);
            // A closed connection keys on its own id and still counts one process.
            Assert.Equal(1, rows[0].ProcessCount);
            Assert.Empty(rows[0].Pids!);
        }

        [Fact]
        public void NoClientsAndNoRelayCallers_OfferTheMachineWait()
        {
            Assert.Equal(ArmTarget.ArmPath.EmptyMachineDialog, ArmTarget.PathFor(0, 0));
            Assert.Equal(ArmTarget.ArmPath.Picker, ArmTarget.PathFor(1, 0));
            Assert.Equal(ArmTarget.ArmPath.Picker, ArmTarget.PathFor(0, 1));
        }

        [Fact]
        public void ChosenId_ResolvesToItsCurrentTarget_OrNothing()
        {
            var live = new List<PipeConnectionInfo> { Conn(7, 70, 0, "cli #70") };
            var seen = new List<RelayCallersSeen.Caller> { new("pairing-1", "Viewer", T0) };

            var pipe = ArmTarget.Resolve("7", live, seen)!;
            Assert.Equal((7L, (string?)null, false), (pipe.ConnId, pipe.GrantIdentity, pipe.IsUnboundGrant));

            var relay = ArmTarget.Resolve(ArmTarget.ForRelayCaller(seen[0]).PickerId, live, seen)!;
            Assert.Equal((0L, "relay:pairing-1"), (relay.ConnId, relay.GrantIdentity));

            var wait = ArmTarget.Resolve(ArmTarget.WaitRowId, live, seen)!;
            Assert.True(wait.IsUnboundGrant && wait.RelayOnlyWait);

            // Gone since the picker was shown, another lane's form, or no id at all.
            Assert.Null(ArmTarget.Resolve("8", live, seen));
            Assert.Null(ArmTarget.Resolve("relay:other", live, seen));
            Assert.Null(ArmTarget.Resolve("RELAY:pairing-1", live, seen));
            Assert.Null(ArmTarget.Resolve(" ", live, seen));
        }

        [Fact]
        public void PairingHorizons_AreDaysAndOnlyTheDefaultIsRecommended()
        {
            Assert.Equal(new[] { 0.5, 7d, 14d },
                PairingHorizons.All.Select(h => double.Parse(h.Id, System.Globalization.CultureInfo.InvariantCulture)));
            var remember = typeof(PairedClientStore).GetMethod("Remember", BindingFlags.Static | BindingFlags.NonPublic)!;
            double defaultDays = (double)remember.GetParameters().Single(p => p.Name == "horizonDays").DefaultValue!;
            Assert.Equal(defaultDays.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Assert.Single(PairingHorizons.All, h => h.Recommended).Id);
        }
    }

    /// <summary>Whether Autonomous may be chosen: the cached plan verdict decides, and an unpaid plan stays unpaid.</summary>
    [Collection("AutonomyEntitlement")]
    public class AutonomyEntitlementTests
    {
        private static readonly DateTime Now = new(2026, 1, 5, 12, 0, 0, DateTimeKind.Utc);

        [Theory]
        [InlineData(false, null)]
        [InlineData(true, null)]
        [InlineData(true, false)]
        public void WithoutAPaidVerdict_AutonomousIsUnavailable(bool signedIn, bool? verdict)
        {
            AutonomyEntitlement.SeedForTests(signedIn, verdict, verdict is null ? null : Now);
            var decision = AutonomyEntitlement.Decide(Now);
            Assert.False(decision.Available);
            Assert.False(string.IsNullOrWhiteSpace(decision.Reason));
        }

        [Fact]
        public void AFreshPaidVerdict_AllowsAutonomous()
        {
            AutonomyEntitlement.SeedForTests(true, true, Now.AddMinutes(-10));
            var decision = AutonomyEntitlement.Decide(Now);
            Assert.True(decision.Available);
            Assert.False(decision.Stale);
            AutonomyEntitlement.SeedForTests(false, null, null);
        }

        [Theory]
        [InlineData(2, true, true)]       // older than an hour: still allowed, re-check early
        [InlineData(11 * 24, true, true)] // three days of grace left: allowed, warned
        [InlineData(14 * 24, false, true)] // fourteen days offline: paused
        public void APaidVerdict_AgesIntoAPause(int hours, bool available, bool stale)
        {
            var decision = AutonomyEntitlementPolicy.Decide(
                new AutonomyEntitlementPolicy.Facts(false, true, true, TimeSpan.FromHours(hours)));
            Assert.Equal((available, stale), (decision.Available, decision.Stale));
        }
    }

    /// <summary>The side-role holds table the build embeds, and the shapes the parser refuses.</summary>
    public class ShippedSideHoldsTests
    {
        [Fact]
        public void EmbeddedTable_HoldsOneShippedHoldPerRole()
        {
            var shipped = ShippedSideHolds.Current;
            Assert.False(string.IsNullOrWhiteSpace(shipped.HoldsDigest));
            Assert.Equal(SideHoldSettings.Roles, shipped.Rows.Select(r => r.Role));
            Assert.All(shipped.Rows, r => Assert.Contains(r.Hold, SideHoldSettings.Strengths));
            // Only the read-only role cannot be overridden.
            Assert.Equal(SideHoldSettings.ReadOnlyRoles.OrderBy(r => r),
                shipped.Rows.Where(r => !r.Overridable).Select(r => r.Role));
            Assert.Equal("none", shipped.DefaultFor("unroomed"));
            Assert.Null(shipped.DefaultFor("not_a_role"));
        }

        [Theory]
        [InlineData("null")]
        [InlineData("{\"shippedHolds\":[]}")]
        [InlineData("{\"holdsDigest\":\"d\"}")]
        [InlineData("{\"holdsDigest\":\"d\",\"shippedHolds\":[{\"role\":\"generic_room\",\"hold\":\"soft\"}]}")]
        [InlineData("{\"holdsDigest\":\"d\",\"shippedHolds\":[null]}")]
        public void UnknownShapes_AreRefused(string json)
        {
            Assert.Throws<InvalidDataException>(() => ShippedSideHolds.Parse(System.Text.Encoding.UTF8.GetBytes(json)));
        }
    }
}
