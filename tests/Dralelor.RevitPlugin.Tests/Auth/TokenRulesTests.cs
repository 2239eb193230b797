/*
 * Checks the token rules that the relay connect and re-auth rest on, each called directly against
 * the fixed clock Now. AccessTokenSource.Decide chooses between reusing, refreshing and signing
 * in. TokenRefresh hands out a fresh token through static provider hooks. ReauthSchedule reads a
 * JWT's expiry and times renewals from it, and SignInPolicy decides which refusals end a sign-in.
 */
using System.Text;
using Dralelor.RevitPlugin.Auth;
using Xunit;

namespace Dralelor.RevitPlugin.Tests.Auth
{
    /// <summary>The token rules the relay connect and re-auth rest on.</summary>
    public class TokenRulesTests
    {
        /// <summary>
        /// The rules take the current time as an argument, so passing this fixed UTC instant makes
        /// every result independent of when the tests run.
        /// </summary>
        private static readonly DateTime Now = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Wraps the payload between a fixed header and a fixed signature segment, encoding it
        /// base64url style: padding trimmed, '+' turned to '-' and '/' to '_'. Only the middle
        /// segment is read.
        /// </summary>
        private static string Jwt(string payloadJson) =>
            "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payloadJson)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

        /// <summary>
        /// With 60 seconds left the stored token is reused. With 30 seconds left it counts as near
        /// expiry, so it is refreshed when a refresh token exists and otherwise needs a sign-in.
        /// </summary>
        [Theory]
        [InlineData(60, true, "UseStored")]
        [InlineData(30, true, "Refresh")]
        [InlineData(30, false, "SignIn")]
        public void Decide_ReusesAFreshTokenAndRefreshesNearExpiry(int secondsLeft, bool hasRefresh, string expected)
        {
            Assert.Equal(expected, AccessTokenSource.Decide(true, Now.AddSeconds(secondsLeft), hasRefresh, Now).ToString());
        }

        [Fact]
        public void Decide_NoExpiryOrAheadLeadForcesARefresh()
        {
            Assert.Equal(AccessTokenSource.Need.Refresh, AccessTokenSource.Decide(true, null, true, Now));
            // Passing ReauthSchedule.Lead widens the margin, so a token with four minutes left
            // already falls inside it and is refreshed.
            Assert.Equal(AccessTokenSource.Need.Refresh,
                AccessTokenSource.Decide(true, Now.AddMinutes(4), true, Now, ReauthSchedule.Lead));
        }

        [Fact]
        public async Task TokenRefresh_PresentsTheSuppliedTokenAsFreshElseItsOwn()
        {
            // Provider and AheadProvider are static and shared by every test, so they are saved
            // here and restored in finally.
            var saved = (TokenRefresh.Provider, TokenRefresh.AheadProvider);
            try
            {
                TokenRefresh.Provider = null;
                TokenRefresh.AheadProvider = null;
                // With no provider the supplied token comes back unchanged and flagged as not
                // fresh, and AheadAsync yields null.
                Assert.Equal(("old", false), await TokenRefresh.FreshAsync("old", default));
                Assert.Equal("old", await TokenRefresh.FreshOrAsync("old", default));
                Assert.Null(await TokenRefresh.AheadAsync(ReauthSchedule.Lead, default));

                TokenRefresh.Provider = (_, _) => Task.FromResult(new FreshToken("new", false));
                Assert.Equal(("new", true), await TokenRefresh.FreshAsync("old", default));
                Assert.Equal("new", await TokenRefresh.FreshOrAsync("old", default));

                // FreshToken.SignIn means the provider has no token to give, so the caller keeps
                // its own and the flag stays false.
                TokenRefresh.Provider = (_, _) => Task.FromResult(FreshToken.SignIn);
                Assert.Equal(("old", false), await TokenRefresh.FreshAsync("old", default));
                Assert.Equal("old", await TokenRefresh.FreshOrAsync("old", default));
            }
            finally
            {
                (TokenRefresh.Provider, TokenRefresh.AheadProvider) = saved;
            }
        }

        [Fact]
        public void JwtExpiry_ReadsExpAndIgnoresAnythingElse()
        {
            // exp is written in Unix seconds, so reading it back must land exactly on Now.
            var exp = new DateTimeOffset(Now).ToUnixTimeSeconds();
            Assert.Equal(Now, ReauthSchedule.JwtExpiry(Jwt("{\"sub\":\"u1\",\"exp\":" + exp + "}")));
            Assert.Null(ReauthSchedule.JwtExpiry(Jwt("{\"sub\":\"u1\"}")));
            Assert.Null(ReauthSchedule.JwtExpiry("not-a-jwt"));
            Assert.Null(ReauthSchedule.JwtExpiry(null));
        }

        [Fact]
        public void Reauth_FallsDueLeadBeforeExpiry()
        {
            // A token with an hour left falls due one hour minus Lead from now.
            Assert.Equal(TimeSpan.FromHours(1) - ReauthSchedule.Lead,
                ReauthSchedule.DueIn(Now.AddHours(1), Now));
            // A token that lives shorter than the lead still waits a step, so renewals never spin.
            Assert.Equal(ReauthSchedule.Step, ReauthSchedule.DueIn(Now.AddMinutes(1), Now));
            Assert.Null(ReauthSchedule.DueIn(null, Now));

            // A retry a Step away is still offered with three minutes left, but none with ten
            // seconds left or with no known expiry.
            Assert.Equal(ReauthSchedule.Step, ReauthSchedule.RetryIn(Now.AddMinutes(3), Now));
            Assert.Null(ReauthSchedule.RetryIn(Now.AddSeconds(10), Now));
            Assert.Null(ReauthSchedule.RetryIn(null, Now));
        }

        /// <summary>
        /// Only invalid_token and token_expired end a sign-in, and only when the refused token had
        /// just been supplied fresh. Other codes, a missing code and an old token left unrenewed
        /// all keep it.
        /// </summary>
        [Theory]
        [InlineData("invalid_token", true, true)]
        [InlineData("token_expired", true, true)]
        [InlineData("token_expired", false, false)]
        [InlineData("plugin_version_rejected", true, false)]
        [InlineData("server_error", true, false)]
        [InlineData(null, true, false)]
        public void EndsSignIn_OnlyWhenAJustSuppliedTokenIsRefused(string? code, bool presentedFresh, bool ends)
        {
            Assert.Equal(ends, SignInPolicy.EndsSignIn(new AuthRefusal(code, presentedFresh)));
        }
    }
}
