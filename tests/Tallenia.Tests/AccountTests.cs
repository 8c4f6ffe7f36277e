/*
 * Each test writes a cached sign-in into the shared settings, runs one of the app's account checks
 * against the account-service process started on a fixed local port, and then reads back the paid
 * and signed-in state that the utilities report. The service runs only inside each using block;
 * the grace-period test starts none, so its calls find nothing listening. Because every test
 * rewrites the same SettingsInDB.Default values, the class joins the AppSettings collection, which
 * in xUnit keeps it from running in parallel with other classes of that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Tallenia.DAO;
using Tallenia.Purchase;
using Tallenia.Purchase.Response;
using Tallenia.Services;
using Tallenia.Utils;
using Xunit;

namespace Tallenia.Tests
{
    /// <summary>
    /// The account check, sign-in and connection sync against the account-service stand-in
    /// (stubs/AccountService, copied next to the tests), which refuses every sign-in and session.
    /// </summary>
    [Collection("AppSettings")]
    public class AccountTests
    {
        /// <summary>
        /// The same port goes to the service on its command line and to ServerProcess; the
        /// grace-period test relies on nothing listening on it.
        /// </summary>
        private const int Port = 18090;

        private static ServerProcess StartAccountService()
        {
            return new ServerProcess("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "AccountService.dll")}\" {Port}", Port);
        }

        /// <summary>
        /// The cached state a past sign-in left: a session and a paid level.
        /// </summary>
        private static void CacheSession(long memberLevel)
        {
            // Every test that calls CacheSession overwrites these five values, so values left by
            // an earlier test in the collection do not carry over.
            SettingsInDB.Default.TalleniaUseLocalServer = true;
            SettingsInDB.Default.TalleniaAccessToken = "cached-token";
            SettingsInDB.Default.TalleniaAccountId = 42;
            SettingsInDB.Default.TalleniaMemberLevel = memberLevel;
            // A validation time of now makes the cached level fresh; the grace-period test moves
            // it back afterwards.
            SettingsInDB.Default.TalleniaLastValidateTime = DateTime.Now;
        }

        [Fact]
        public async Task StartupCheckLeavesTheAppUnpaidAndSignedOut()
        {
            using (StartAccountService())
            {
                // A VIP level is cached, yet the service refuses the session, so the check returns
                // false and clears both the paid level and the sign-in.
                CacheSession(AccountUtil.MEMBER_LEVEL_VIP);
                Assert.False(await AccountUtil.ValidateAccountStatus());
                Assert.False(PurchaseUtil.IsPurchased());
                Assert.False(AccountUtil.HasLogin());
            }
        }

        [Fact]
        public async Task SignInIsRefused()
        {
            using (StartAccountService())
            {
                SettingsInDB.Default.TalleniaUseLocalServer = true;
                var form = new Dictionary<string, string>
                {
                    { "cred", "google-credential" },
                    { "host", NetworkUtil.GetHostName() },
                    { "viaapp", GlobalConst.TalleniaApp }
                };
                LoginResp resp = LoginResp.FromJson(await WebServiceUtil.SendRequest("/ws/googlelogin", form));
                Assert.False(resp.succ);
                // A refusal comes back as succ false with an error message and no access token.
                Assert.True(CommonUtil.IsNotEmpty(resp.errorMessage));
                Assert.True(CommonUtil.IsEmpty(resp.accessToken));
            }
        }

        [Fact]
        public async Task ConnectionSyncDoesNothingWhileUnpaid()
        {
            using (StartAccountService())
            {
                CacheSession(AccountUtil.MEMBER_LEVEL_FREE);
                // Starting from zero means the unchanged value asserted below shows that no
                // successful sync time was recorded.
                SettingsInDB.Default.ConnSyncSuccTickMillsec = 0;
                Assert.False(await SyncConnectionService.RunSyncIgnoreSetting(true));
                Assert.Equal(0, SettingsInDB.Default.ConnSyncSuccTickMillsec);
            }
        }

        [Fact]
        public async Task NetworkFailureKeepsTheCachedLevelOnlyWithinTheGracePeriod()
        {
            // No stand-in runs: nothing listens on its port.
            CacheSession(AccountUtil.MEMBER_LEVEL_VIP);
            // Nine days after the last good validation the check still fails, but the cached VIP
            // level and the sign-in are kept.
            SettingsInDB.Default.TalleniaLastValidateTime = DateTime.Now.AddDays(-9);
            Assert.False(await AccountUtil.ValidateAccountStatus());
            Assert.True(PurchaseUtil.IsPurchased());
            Assert.True(AccountUtil.HasLogin());

            // At eleven days both are cleared, so the grace limit lies somewhere between these two
            // ages.
            SettingsInDB.Default.TalleniaLastValidateTime = DateTime.Now.AddDays(-11);
            try
            {
                Assert.False(await AccountUtil.ValidateAccountStatus());
            }
            catch (FileNotFoundException)
            {
                // After the reset it refreshes the main windows, which needs WPF (not loadable here).
            }
            // These asserts sit outside the try, so they also show that the reset happened before
            // any exception was thrown.
            Assert.False(PurchaseUtil.IsPurchased());
            Assert.False(AccountUtil.HasLogin());
        }
    }
}
