/*
 * Static helpers for the locally stored account session: membership level constants, readers and a
 * reset for the login fields in SettingsInDB, reply checks with error messages, and a refresh of
 * every open main window. ValidateAccountStatus confirms the stored token with the web service and
 * updates the cached membership fields. It clears the session on rejection, or when a request
 * throws more than ten days after the last recorded validation. checkAccountLink counts its calls
 * and, after the first few, suggests linking a third-party sign-in.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using Tallenia.DAO;
using Tallenia.Utils;

namespace Tallenia.Purchase
{
    public class AccountUtil
    {
        public const long MEMBER_LEVEL_FREE = 0;
        public const long MEMBER_LEVEL_TRIAL = 1;
        public const long MEMBER_LEVEL_VIP = 2;
        /// <summary>
        /// AccountInfoWindow labels only these four levels; value 5 is the lifetime level.
        /// </summary>
        public const long MEMBER_LEVEL_LIFETIME = 5;

        /// <summary>
        /// Runs before the first use of any AccountUtil member and stores a new GUID as the device
        /// id only when none is saved; an existing id is kept.
        /// </summary>
        static AccountUtil()
        {
            if(String.IsNullOrEmpty(SettingsInDB.Default.TalleniaDeviceId))
            {
                CommonUtil.LogDebug("Generate unique Device ID");
                SettingsInDB.Default.TalleniaDeviceId = Guid.NewGuid().ToString();
            }
        }

        public static bool hasError(Response.SimpleResp resp)
        {
            // A null reply is treated as a failure.
            if(resp == null)
            {
                return true;
            }
            return !(resp.succ);
        }

        public static void ShowError(Response.SimpleResp resp)
        {
            string msg = "Operation failed.";
            // Known error codes are mapped to localized text only when the reply also has an
            // errorMessage; a null reply or a null message shows the generic text.
            if(resp != null && resp.errorMessage != null)
            {
                if(resp.errorCode == 11050)
                {
                    msg = LocalizationUtil.GetString("account_failed_login_too_many_devices"); // "You can sign in on up to 5 computers. Please go to the account management screen to sign out of some computers. "
                }
                else if(resp.errorCode == 11040)
                {
                    msg = LocalizationUtil.GetString("account_mark_deletion"); // "Account has been marked for deletion, please check your email inbox and confirm deleteing the account"
                }
                else if(resp.errorCode == 11030)
                {
                    msg = LocalizationUtil.GetString("account_locked"); // "Your account has been locked, please contact us for the reason"
                }
                else if(resp.errorCode == 11060)
                {
                    msg = LocalizationUtil.GetString("server_error_11060");
                }
                else
                {
                    msg = resp.errorMessage;
                }
            }
            CommonUtil.ShowError(msg);
        }

        public static void RefreshAccountDisplay()
        {
            // Every open MainWindow is refreshed and brought to the front; other windows are
            // skipped.
            var oWindows = Utils.WindowManager.SharedManager().Windows();
            foreach(var win in oWindows)
            {
                if(win != null && win is MainWindow)
                {
                    var mw = win as MainWindow;
                    mw.RefreshAccountDisplay();
                    CommonUtil.BringWindowToFront(mw);
                }
            }
        }

        public static bool HasLogin()
        {
            // Logged in means a non-empty access token and a positive account id; token expiry is
            // not checked here.
            if(!String.IsNullOrEmpty(SettingsInDB.Default.TalleniaAccessToken)
                && SettingsInDB.Default.TalleniaAccountId > 0)
            {
                return true;
            }
            return false;
        }
        public static bool IsChinaEnvironment()
        {
            return GlobalConst.CNPackage ? true : false;
        }
        /**
         * Clean up the Tallenia login preferences locally
         */
        public static void ResetLoginPref()
        {
            // Clears the stored session fields and sets the member level to the free value.
            // TalleniaLastValidateTime is set to now, which also restarts the ten-day limit.
            SettingsInDB.Default.TalleniaAccountId = 0;
            SettingsInDB.Default.TalleniaAccessToken = "";
            SettingsInDB.Default.TalleniaAccessTokenExpireAt = 0;
            SettingsInDB.Default.TalleniaRefreshToken = "";
            SettingsInDB.Default.TalleniaRefreshTokenExpireAt = 0;
            SettingsInDB.Default.TalleniaMemberLevel = 0L;
            SettingsInDB.Default.TalleniaMemberExpiredAt = 0;
            SettingsInDB.Default.TalleniaAccountEmail = "";
            SettingsInDB.Default.TalleniaLastValidateTime = DateTime.Now;
        }
        public static string AccessToken()
        {
            return SettingsInDB.Default.TalleniaAccessToken;
        }

        public static long AccountId()
        {
            return SettingsInDB.Default.TalleniaAccountId;
        }

        public static long MemberLevel()
        {
            return SettingsInDB.Default.TalleniaMemberLevel;
        }

        public static bool IsValidePassword(string pwd) 
        {
            // Accepts 6 to 20 characters of any kind except line breaks; a null pwd makes
            // Regex.IsMatch throw.
            return System.Text.RegularExpressions.Regex.IsMatch(pwd, @"^.{6,20}$");
        }

        public static async Task<bool> ValidateAccountStatus()
        {
            var accessToken = AccessToken();
            var uid = AccountId();
            // Without stored credentials, no request is made.
            if(String.IsNullOrEmpty(accessToken) || uid <= 0)
            {
                return false;
            }

            try
            {
                var formDict = new Dictionary<string, string>
                {
                    {"uid", uid.ToString()},
                    {"acctoken", AccessToken()}
                };
                var resp = Response.SimpleResp.FromJson(await WebServiceUtil.SendRequest("/ws/validate"
                    , formDict));

                // The reply fields are stored before succ is checked, and on failure
                // ResetLoginPref then overwrites them.
                int memberLevel = resp.memberLevel;

                // refresh to local file
                SettingsInDB.Default.TalleniaMemberLevel = memberLevel;
                SettingsInDB.Default.TalleniaMemberExpiredAt = resp.expireAt;
                SettingsInDB.Default.TalleniaAccountEmail = resp.email;
                SettingsInDB.Default.TalleniaLastValidateTime = DateTime.Now;

                if(!resp.succ)
                {
                    ResetLoginPref();
                    return false;
                }
                else
                {
                    // refrsh account info label
                    RefreshAccountDisplay();
                }
                return true;
            }
            catch(Exception e)
            {
                CommonUtil.LogDebug(e);
                // ignore network error, but need to check if last success time is too long ago
                if((DateTime.Now - SettingsInDB.Default.TalleniaLastValidateTime).TotalDays > 10.0)
                {
                    // Example: the last validation was 11 days ago and the request throws, so 11 >
                    // 10.0 and the session is cleared. At 9 days the session is kept and only
                    // false is returned.
                    ResetLoginPref();
                    RefreshAccountDisplay();
                }
                return false;
            }
        }

        public static async Task checkAccountLink()
        {
            if(!HasLogin())
            {
                return;
            }
            // The counter persists in settings. Calls that see counts 0 to 5 only increment it,
            // calls that see 6 to 19 query the server, and from 20 on nothing runs. A completed
            // check sets it to 20 so the check is not repeated.
            long checkCount = SettingsInDB.Default.AccountLinkCheckCount;
            if(checkCount >= 20)
            {
                return;
            }
            SettingsInDB.Default.AccountLinkCheckCount = checkCount + 1;
            if(checkCount <= 5) // first logins, skip to see if the user will disconnect the third party account 
            {
                return;
            }
            try 
            {
                var resp = Response.AccountInfoResp.FromJson(await WebServiceUtil.SendRequest("/ws/loadaccountinfo"
                    , new Dictionary<string, string> { {"uid", AccountId().ToString()} }));

                // A failed reply or an exception leaves the counter below 20, so a later call
                // tries again until the count reaches 20.
                if(resp == null || !resp.succ)
                {
                    return;
                }
                // The prompt appears only when none of the three providers is linked; choosing OK
                // opens AccountInfoWindow modally.
                if(!resp.connectedGoogle && !resp.connectedApple && !resp.connectedWeixin)
                {
                    if(MessageBox.Show(LocalizationUtil.GetString("account_recommend_connect_third_party_account"), LocalizationUtil.GetString("info"), MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                    {
                        var aiWindow = new AccountInfoWindow();
                        aiWindow.ShowDialog();
                    }
                }
                SettingsInDB.Default.AccountLinkCheckCount = 20;
            }
            catch(Exception)
            {

            }
        }
    }
}
