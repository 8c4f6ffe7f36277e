/*
 * Shows the signed-in account's details and lets the user sign out, upgrade, manage devices,
 * delete the account, and link or unlink Google, Apple or WeChat sign-in. LoadAccountInfo fetches
 * the account from the web service and fills the labels and buttons. It also caches the reply in
 * accountInfoResp and mirrors key fields into SettingsInDB. The action handlers read that cached
 * reply to choose between connect and disconnect or to decide whether a password check is needed,
 * and they call LoadAccountInfo again after a change succeeds. Linking starts a SignCallbackServer
 * whose callback posts the received credential to the service; the server is kept in
 * callbackServer so closing the window stops it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ModernWpf.Controls;
using Tallenia.DAO;
using Tallenia.Exceptions;
using Tallenia.Utils;

namespace Tallenia.Purchase
{
    public partial class AccountInfoWindow : Window
    {
        /// <summary>
        /// Last reply from LoadAccountInfo, stored even when it is null or unsuccessful. The
        /// device, delete and connect handlers read its withoutPasswd and connected flags, so their
        /// choices follow the most recent load.
        /// </summary>
        private Response.AccountInfoResp accountInfoResp;
        /// <summary>
        /// Callback server from the latest connect attempt. Each new attempt replaces it, and
        /// Window_Closing stops whatever is held here and clears the field.
        /// </summary>
        private Servers.SignCallbackServer callbackServer;

        /// <summary>
        /// Third-party authorization code being processed, used to ignore duplicated callbacks with the same code.
        /// </summary>
        private string processingCred;

        /// <summary>
        /// init window
        /// </summary>
        public AccountInfoWindow()
        {
            InitializeComponent();
            BusyIndicator.IsActive = false;
            // The labels start empty, so a member level that matches none of the constants in
            // LoadAccountInfo leaves the level label blank.
            emailLabel.Text = "";
            memberExpireLabel.Content = "";
            memberLevelLabel.Content = "";
            // The China package shows WeChat linking and hides Google; other packages do the
            // reverse. Apple linking is shown in both.
            if(GlobalConst.CNPackage)
            {
                googleConnectLabel.Visibility = Visibility.Collapsed;
                googleConnectButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                wechatConnectLabel.Visibility = Visibility.Collapsed;
                wechatConnectButton.Visibility = Visibility.Collapsed;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The account is fetched each time the window loads. LoadAccountInfo is async void, so
            // this handler returns before the reply arrives.
            LoadAccountInfo();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stops a pending link callback server so it does not outlive the window.
            if(callbackServer != null)
            {
                callbackServer.StopServer();
                callbackServer = null;
            }
        }

        /// <summary>
        /// request and update display
        /// </summary>
        private async void LoadAccountInfo()
        {
            // Each load shows the busy indicator until the finally block, whether the request
            // succeeds, fails or throws.
            BusyIndicator.IsActive = true;
            try
            {
                var resp = Response.AccountInfoResp.FromJson(
                    await WebServiceUtil.SendRequest("/ws/loadaccountinfo",
                        new Dictionary<string, string>
                        {
                            {"uid", AccountUtil.AccountId().ToString()}
                        }));

                // Cached before the success check, so a failed load leaves a null or unsuccessful
                // reply here for the other handlers.
                accountInfoResp = resp;
                // A missing or unsuccessful reply shows an error and closes the window instead of
                // filling the display.
                if(resp == null || !resp.succ)
                {
                    CommonUtil.ShowError("Failed to retrieve account information, please try again later.");
                    Close();
                    return;
                }
                long memberLevel = resp.memberLevel;

                // set data
                emailLabel.Text = resp.email;
                // A non-empty display name wins over the email in both branches; the email is
                // shown only when dispName is empty.
                if (resp.email.EndsWith("@wx") && CommonUtil.IsNotEmpty(resp.dispName))
                {
                    emailLabel.Text = resp.dispName;
                }
                else if(CommonUtil.IsNotEmpty(resp.dispName))
                {
                    emailLabel.Text = resp.dispName;
                }
                else
                {
                    emailLabel.Text = resp.email;
                }
                // Free and trial accounts get the upgrade button, while VIP and lifetime accounts
                // hide it. A level that matches none of the four constants changes neither the
                // label nor the button.
                if(resp.memberLevel == AccountUtil.MEMBER_LEVEL_FREE)
                {
                    memberLevelLabel.Content = LocalizationUtil.GetString("account_level_free");
                    memberUpgradeButton.Visibility = Visibility.Visible;
                }
                else if(resp.memberLevel == AccountUtil.MEMBER_LEVEL_TRIAL)
                {
                    memberLevelLabel.Content = LocalizationUtil.GetString("pro_name") + " (" + LocalizationUtil.GetString("account_level_trial") + ")";
                    memberUpgradeButton.Visibility = Visibility.Visible;
                }
                else if(resp.memberLevel == AccountUtil.MEMBER_LEVEL_VIP)
                {
                    memberLevelLabel.Content = LocalizationUtil.GetString("pro_name") + " (" + LocalizationUtil.GetString("account_level_vip") + ")";
                    memberUpgradeButton.Visibility = Visibility.Hidden;
                }
                else if(resp.memberLevel == AccountUtil.MEMBER_LEVEL_LIFETIME)
                {
                    memberLevelLabel.Content = LocalizationUtil.GetString("pro_name") + " (" + LocalizationUtil.GetString("account_level_lifetime") + ")";
                    memberUpgradeButton.Visibility = Visibility.Hidden;
                }

                // Lifetime members show no date. For other members expireAt is converted with
                // DateTimeUtil: a date at or after now reads as expiring and an earlier one as
                // expired. A value of zero or less shows dashes.
                if(resp.memberLevel == AccountUtil.MEMBER_LEVEL_LIFETIME)
                {
                    memberExpireLabel.Content = LocalizationUtil.GetString("account_nerver_expires");
                }
                else
                {
                    long expireAt = resp.expireAt;
                    if(expireAt > 0)
                    {
                        string expireAtDisp;
                        var expireAtDate = DateTimeUtil.DateTimeFromJavaTick(expireAt);
                        var now = DateTime.Now;
                        if(expireAtDate.CompareTo(now) >= 0)
                        {
                            expireAtDisp = String.Format(LocalizationUtil.GetString("account_pro_expires"), expireAtDate.ToString("d"));

                        }
                        else
                        {
                            expireAtDisp = String.Format(LocalizationUtil.GetString("account_pro_expired"), expireAtDate.ToString("d"));
                        }
                        memberExpireLabel.Content = expireAtDisp;
                    }
                    else
                    {
                        memberExpireLabel.Content = "----";
                    }
                }

                // Each link button takes its caption from the reply flags; the same flags later
                // decide connect or disconnect in the click handlers.
                if(resp.connectedGoogle)
                {
                    googleConnectButton.Content = LocalizationUtil.GetString("account_disconnect");
                }
                else
                {
                    googleConnectButton.Content = LocalizationUtil.GetString("account_connect");
                }

                if(resp.connectedApple)
                {
                    appleConnectButton.Content = LocalizationUtil.GetString("account_disconnect");
                }
                else
                {
                    appleConnectButton.Content = LocalizationUtil.GetString("account_connect");
                }

                if(resp.connectedWeixin)
                {
                    wechatConnectButton.Content = LocalizationUtil.GetString("account_disconnect");
                }
                else
                {
                    wechatConnectButton.Content = LocalizationUtil.GetString("account_connect");
                }

                // refresh local file
                SettingsInDB.Default.TalleniaMemberLevel = memberLevel;
                SettingsInDB.Default.TalleniaMemberExpiredAt = resp.expireAt;
                SettingsInDB.Default.TalleniaAccountEmail = resp.email;
                // Refreshing TalleniaLastValidateTime here also restarts the ten-day limit that
                // ValidateAccountStatus applies when its request throws.
                SettingsInDB.Default.TalleniaLastValidateTime = DateTime.Now;
            }
            catch(AccessDeniedException ex)
            {
                // On AccessDeniedException the local login state is cleared and the main windows
                // are refreshed; this window itself stays open.
                CommonUtil.LogDebug(ex);
                CommonUtil.ShowError(ex.Message);
                AccountUtil.ResetLoginPref();
                AccountUtil.RefreshAccountDisplay();
            }
            catch(Exception ex)
            {
                // Other errors are shown but leave the stored login untouched.
                CommonUtil.LogDebug(ex);
                CommonUtil.ShowError(ex.Message);
            }
            finally
            {
                BusyIndicator.IsActive = false;
            }
        }

        private async void logoutButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens unless the user answers Yes.
            MessageBoxResult result = MessageBox.Show(LocalizationUtil.GetString("account_signout_message"), LocalizationUtil.GetString("account_logout"), MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // show progress bar
                    BusyIndicator.IsActive = true;

                    // request logout
                    var retStr = await WebServiceUtil.SendRequest("/ws/logout",
                        new Dictionary<string, string>
                        {
                            {"accessToken", AccountUtil.AccessToken()}
                        });
                }
                catch(Exception ex)
                {
                    // A failed logout request is only logged, because the finally block still
                    // signs out locally.
                    CommonUtil.LogDebug(ex);
                }
                finally
                {
                    // Runs on success and failure alike, so the local session is cleared whenever
                    // the user has confirmed.
                    CommonUtil.LogDebug("User logout succ");

                    // clean Tallenia login info
                    AccountUtil.ResetLoginPref();

                    // refresh mainwindow AccountLabel & AccountImage
                    AccountUtil.RefreshAccountDisplay();

                    Close();
                    BusyIndicator.IsActive = false;
                }
            }
        }
        private void memberUpgradeButton_Click(object sender, RoutedEventArgs e)
        {
            // This window closes first, and the purchase dialog is then shown modally, so this
            // handler returns only after that dialog is dismissed.
            this.Close();

            var pwindow = new PurchaseWindow();
            pwindow.ShowDialog();
        }

        private void manageDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Accounts with a password must pass VerifyPasswordWindow first; accounts with
                // withoutPasswd set skip the check. Cancelling or failing verification ends the
                // handler.
                if(!accountInfoResp.withoutPasswd)
                {
                    var presidow = new VerifyPasswordWindow();
                    // used for MessageBox parent
                    presidow.Owner = this.Owner;
                    presidow.ShowDialog();
                    if(!presidow.VerifySucc)
                    {
                        return;
                    }
                }
                var dwindow = new ManageDeviceWindow();
                dwindow.Owner = this.Owner;
                dwindow.ShowDialog();

                // If the device dialog left no stored login, the main windows are refreshed and
                // this window closes.
                if(!AccountUtil.HasLogin())
                {
                    // refresh mainwindow AccountLabel & AccountImage
                    AccountUtil.RefreshAccountDisplay();
                    Close();
                }
            }
            catch(Exception ex)
            {
                CommonUtil.LogDebug(ex);
                CommonUtil.ShowError(ex.Message);
                // Any failure closes the window after the error is shown.
                Close();
            }
        }

        private async void deleteAccountButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same password gate as in device management.
                if(!accountInfoResp.withoutPasswd)
                {
                    var presidow = new VerifyPasswordWindow();
                    presidow.Owner = this.Owner;
                    presidow.ShowDialog();
                    if(!presidow.VerifySucc)
                    {
                        return;
                    }
                }

                var pwindow = new DeleteAccountPromptWindow();
                pwindow.Owner = this.Owner;
                pwindow.ShowDialog();
                // Deletion needs a second, explicit confirmation from DeleteAccountPromptWindow,
                // whose delete button unlocks only after its countdown.
                if(!pwindow.ConfirmedDeleteAccount)
                {
                    return;
                }

                // show progress bar
                BusyIndicator.IsActive = true;

                // request
                var resp = Response.SimpleResp.FromJson(await WebServiceUtil.SendRequest("/ws/deleteaccount",
                    new Dictionary<string, string>
                    {
                        {"uid", AccountUtil.AccountId().ToString() }
                    }));

                // The server's errorMessage is preferred. A null reply or a missing message falls
                // back to a fixed text, and the window stays open.
                if(resp == null || !resp.succ)
                {
                    if(resp?.errorMessage != null)
                    {
                        CommonUtil.ShowError(resp.errorMessage);
                    }
                    else
                    {
                        CommonUtil.ShowError("Failed to delete account");
                    }
                    return;
                }

                // logout
                AccountUtil.ResetLoginPref();
                // After a successful delete, the local login is cleared and the main windows are
                // refreshed before this window closes.
                AccountUtil.RefreshAccountDisplay();

                Close();
            }
            catch(Exception ex)
            {
                CommonUtil.LogDebug(ex);
                CommonUtil.ShowError(ex.Message);
                Close();
            }
            finally
            {
                BusyIndicator.IsActive = false;
            }
        }

        /// <summary>
        /// Shared link and unlink flow for Google and Apple. stype picks which cached connected
        /// flag to read and which callback server to start. wsConnect receives the credential, and
        /// wsDisconnect is used when the account is already linked.
        /// </summary>
        private async Task thirdPartyConnectAction(Servers.SignCallbackServer.ServerType stype, string wsConnect, string wsDisconnect)
        {
            try
            {
                // show progress bar
                BusyIndicator.IsActive = true;

                // Any other server type leaves isConnected false and so always takes the connect
                // path.
                bool isConnected = false;
                if(stype == Servers.SignCallbackServer.ServerType.Google)
                {
                    isConnected = accountInfoResp.connectedGoogle;
                }
                else if(stype == Servers.SignCallbackServer.ServerType.Apple)
                {
                    isConnected = accountInfoResp.connectedApple;
                }

                if(isConnected)
                {
                    await ConfirmAndDisconnection(wsDisconnect);
                }
                else 
                {
                    // Cleared before each new attempt so that the first credential from this
                    // server is accepted. The callback then sets it, and later callbacks are
                    // dropped until the next click.
                    processingCred = null;
                    // The callback runs when the third-party sign-in hands back a credential,
                    // after this method has returned. It posts the account id, credential, host
                    // name and app id to wsConnect.
                    callbackServer = Servers.SignCallbackServer.SharedCallbackServer(stype, Servers.SignCallbackServer.SignType.SignIn, async (cred) => {
                        try {
                            if(processingCred != null)
                            {
                                // ignore re-entry
                                return;
                            }

                            processingCred = cred;
                            BusyIndicator.IsActive = true;

                            var hostName = NetworkUtil.GetHostName();
                            var formDict = new Dictionary<string, string>
                            {
                                {"uid", AccountUtil.AccountId().ToString()},
                                {"cred", cred},
                                {"host", hostName},
                                {"viaapp", GlobalConst.TalleniaApp}
                            };

                            var lr = Response.LoginResp.FromJson(await WebServiceUtil.SendRequest(wsConnect
                                    , formDict));

                            // The window is raised before the result is reported, whether that
                            // result is success or an error.
                            CommonUtil.BringWindowToFront(this);
                            if(!lr.succ)
                            {
                                CommonUtil.ShowError(lr.errorMessage);
                                return;
                            }
                            // On success the account is reloaded so the captions and the cached
                            // connected flags reflect the new link.
                            LoadAccountInfo();
                        }
                        catch(Exception e)
                        {
                            string msg = e.Message;
                            // An inner exception's message, when present and not blank, replaces
                            // the outer one.
                            if(e.InnerException != null && !String.IsNullOrWhiteSpace(e.InnerException.Message))
                            {
                                msg = e.InnerException.Message;
                            }
                            CommonUtil.ShowError(msg);
                        }
                        finally
                        {
                            // Hides the indicator that the callback turned on at its start.
                            BusyIndicator.IsActive = false;
                        }
                    });
                    // The finally below runs as soon as StartServer returns; the callback turns
                    // the busy indicator on again when a credential arrives.
                    callbackServer.StartServer();
                }
            }
            catch(Exception ex)
            {
                CommonUtil.LogDebug(ex);
                CommonUtil.ShowError(ex.Message);
            }
            finally
            {
                BusyIndicator.IsActive = false;
            }
        }

        private async void googleConnectButton_Click(object sender, RoutedEventArgs e)
        {
            await thirdPartyConnectAction(Servers.SignCallbackServer.ServerType.Google, "/ws/connectgoogle", "/ws/disconnectgoogle");
        }

        private async void appleConnectButton_Click(object sender, RoutedEventArgs e)
        {
            await thirdPartyConnectAction(Servers.SignCallbackServer.ServerType.Apple, "/ws/connectapple", "/ws/disconnectapple");
        }

        /// <summary>
        /// WeChat uses its own flow. The callback code is first exchanged for user info by
        /// WeixinLogin, and then the unionid and nickname, not the code, are sent to /ws/connectwx.
        /// </summary>
        private async void wechatConnectButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // show progress bar
                BusyIndicator.IsActive = true;

                if(accountInfoResp.connectedWeixin)
                {
                    // DISCONNECT WEIXIN
                    await ConfirmAndDisconnection("/ws/disconnectwx");
                }
                else 
                {
                    processingCred = null;
                    callbackServer = Servers.SignCallbackServer.SharedCallbackServer(Servers.SignCallbackServer.ServerType.Wechat, Servers.SignCallbackServer.SignType.SignIn, async (code) => {
                        try
                        {
                            if(processingCred != null)
                            {
                                // ignore re-entry
                                return;
                            }

                            processingCred = code;
                            BusyIndicator.IsActive = true;
                            var wx = new WeixinLogin();
                            var userInfo = await wx.FetchUserInfo(code);
                            // A failed lookup aborts, showing a message only when the user info
                            // carries error text.
                            if(!userInfo.success)
                            {
                                if(CommonUtil.IsNotEmpty(userInfo.error))
                                {
                                    CommonUtil.ShowError(userInfo.error);
                                }
                                // abort
                                return;
                            }

                            // connect wechat
                            var hostName = NetworkUtil.GetHostName();
                            // The openid field carries the unionid taken from the user info.
                            var formDict = new Dictionary<string, string>
                                {
                                    {"uid", AccountUtil.AccountId().ToString()},
                                    {"openid", userInfo.unionid},
                                    {"nickname", userInfo.nickname},
                                    {"host", hostName},
                                    {"viaapp", GlobalConst.TalleniaApp}
                                };
                                var lr = Response.LoginResp.FromJson(await WebServiceUtil.SendRequest("/ws/connectwx"
                                        , formDict));

                                CommonUtil.BringWindowToFront(this);
                                if(!lr.succ)
                                {
                                    CommonUtil.ShowError(lr.errorMessage);
                                    return;
                                }
                                LoadAccountInfo();
                        }
                        catch(Exception ex)
                        {
                            string msg = ex.Message;
                            if(ex.InnerException != null && !String.IsNullOrWhiteSpace(ex.InnerException.Message))
                            {
                                msg = ex.InnerException.Message;
                            }
                            CommonUtil.ShowError(msg);
                        }
                        finally
                        {
                            BusyIndicator.IsActive = false;
                        }
                    });
                    callbackServer.StartServer();
                }
            }
            catch(Exception ex)
            {
                CommonUtil.LogDebug(ex);
                CommonUtil.ShowError(ex.Message);
            }
            finally
            {
                BusyIndicator.IsActive = false;
            }
        }

        private async Task ConfirmAndDisconnection(string wsDisconnect)
        {
            // The message is the localized format string with the localized app name filled in;
            // only Yes goes on to the disconnect request.
            MessageBoxResult msgResult = MessageBox.Show(String.Format(LocalizationUtil.GetString("account_disconnect_msg"), LocalizationUtil.GetString("Tallenia")), LocalizationUtil.GetString("account_disconnect"), MessageBoxButton.YesNo, MessageBoxImage.Information);
            if(msgResult == MessageBoxResult.Yes)
            {
                await DisconnectAccounnt(wsDisconnect);
            }
        }

        private async Task DisconnectAccounnt(string wsDisconnect)
        {
            var res = Response.SimpleResp.FromJson(await WebServiceUtil.SendRequest(wsDisconnect, new Dictionary<string, string>{{"uid", AccountUtil.AccountId().ToString()}}));
            // A null reply counts as an error through hasError, and AccountUtil.ShowError maps
            // known error codes to localized text.
            if(AccountUtil.hasError(res))
            {
                AccountUtil.ShowError(res);
            }
            else {
                // LoadAccountInfo is async void and is not awaited, so the caller's finally can
                // hide the indicator while the reload continues.
                LoadAccountInfo();
            }
        }
    }
}
