/*
 * Runs sign-in against the stub server set up by TestEnvironment, then checks that the stored
 * tokens work. Each test builds its own environment. Dispose closes the database first and then
 * disposes the environment, which deletes the temporary folder tree. The server check opens the
 * database on the temporary storage and expects exactly one account, named after the single Team
 * folder that the environment serves.
 */
using Norvinix.API;
using Norvinix.Util;
using System;
using Xunit;

namespace Norvinix.Tests
{
    /// <summary>
    /// Sign-in through the stand-in sign-in service and browser, and the token refresh.
    /// </summary>
    public class OpenIDTests : IDisposable
    {
        private TestEnvironment env;

        public void Dispose()
        {
            DbAPI.Instance.CloseDB();
            // env is still null if the TestEnvironment constructor threw.
            env?.Dispose();
        }

        /// <summary>A call the file server answers only for a valid access token.</summary>
        private void AssertServerAcceptsToken()
        {
            Assert.True(DbAPI.Instance.OpenDB(env.Storage, true));
            var account = Assert.Single(new APIClient().GetUniqueUserAccounts());
            Assert.Equal("Team", account.RemoteName);
        }

        [Fact]
        public void LoginStoresTokensTheServerAccepts()
        {
            env = new TestEnvironment();
            var user = LocalConfiguration.Settings.UserAccount;

            Assert.True(OpenID.Login().Result);

            Assert.NotEqual("", user.AccessToken);
            Assert.NotEqual("", user.RefreshToken);
            // ValidUntil holds UTC ticks; with the default 900-second lifetime it must fall
            // between 14 and 16 minutes from now.
            Assert.InRange(new DateTime(user.ValidUntil, DateTimeKind.Utc), DateTime.UtcNow.AddMinutes(14), DateTime.UtcNow.AddMinutes(16));
            Assert.True(OpenID.isTokenValid());
            Assert.Equal(user.AccessToken, OpenID.GetAccessToken());
            AssertServerAcceptsToken();
        }

        [Fact]
        public void StaleTokenIsRefreshed()
        {
            env = new TestEnvironment(tokenLifetimeSeconds: 60);
            var user = LocalConfiguration.Settings.UserAccount;
            Assert.True(OpenID.Login().Result);
            string oldAccess = user.AccessToken, oldRefresh = user.RefreshToken;
            // The test relies on a 60-second token reading as invalid straight after login, so
            // GetAccessToken below has to refresh it.
            Assert.False(OpenID.isTokenValid());

            string access = OpenID.GetAccessToken();

            Assert.NotEqual("", access);
            Assert.NotEqual(oldAccess, access);
            Assert.Equal(access, user.AccessToken);
            Assert.NotEqual("", user.RefreshToken);
            // A refresh must rotate both tokens and write them back into the shared user account.
            Assert.NotEqual(oldRefresh, user.RefreshToken);
            AssertServerAcceptsToken();
        }
    }
}
