/*
 * Lets the user sign in through a third-party provider or a QR code and, on success, stores the
 * returned tokens and account details and closes. Provider sign-in starts a shared local callback
 * server that receives a credential, which the web service exchanges for a LoginResp; WeChat first
 * turns its code into user info. Every successful path calls SaveToken and then PostProcess, which
 * refreshes the account display, starts a background connection sync and closes the window. The
 * callbackServer field lets closing the window stop the server, and processingCred makes each
 * attempt handle only its first credential.
 */
using System;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using ModernWpf.Controls;
using Tallenia.Purchase.Response;
using Tallenia.Utils;
using Tallenia.Servers;
using Tallenia.DAO;
using Tallenia.Services;

namespace Tallenia.Purchase
{
    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>

    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Server started by the latest sign-in attempt, kept so Window_Closing can stop it. Null
        /// until an attempt starts and again after the window closes.
        /// </summary>
        private SignCallbackServer callbackServer;
        /// <summary>
        /// Credential or code already accepted in the current attempt. A non-null value makes later
        /// callbacks return early, and each button click resets it to null.
        /// </summary>
        private string processingCred;

        public LoginWindow()
        {
            InitializeComponent();
            // Google and WeChat sign-in depend on the package: the CN package hides Google and any
            // other package hides WeChat. The Apple button is not touched here.
            if (GlobalConst.CNPackage)
            {
                loginWithGoogle.Visibility = Visibility.Collapsed;
            }
            else
            {
                loginWithWechat.Visibility = Visibility.Collapsed;
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stopping the server keeps it from listening for callbacks after the window is gone.
            // Clearing the field makes a repeated Closing do nothing.
            if (callbackServer != null)
            {
                callbackServer.StopServer();
                callbackServer = null;
            }
        }

        /// <summary>
        /// Every sign-in path calls this once a response arrives. A non-empty errorMessage shows
        /// the error and leaves the window open; the QR path relies on this because it calls here
        /// even when succ is false.
        /// </summary>
        private void PostProcess(LoginResp resp)
        {
            if (CommonUtil.IsNotEmpty(resp.errorMessage))
            {
                AccountUtil.ShowError(resp);
                return;
            }
            AccountUtil.RefreshAccountDisplay();
            // The sync runs on a background thread and its exceptions are swallowed, so a sync
            // failure never delays closing or reaches the user.
            ThreadUtil.RunOnBackgroundThread(async () =>
            {
                try
                {
                    await SyncConnectionService.SignInSucc();
                }
                catch
                {
                }
            });
            Close();
        }

        /// <summary>
        /// Copies the tokens, their expiry times, the account id, membership level and expiry, and
        /// the email into SettingsInDB. It stamps the validation time with the local current time
        /// and resets AccountLinkCheckCount to zero.
        /// </summary>
        private void SaveToken(LoginResp resp)
        {
            SettingsInDB.Default.TalleniaAccessToken = resp.accessToken;
            SettingsInDB.Default.TalleniaAccessTokenExpireAt = resp.accessTokenExpiredAt;
            SettingsInDB.Default.TalleniaRefreshToken = resp.refreshToken;
            SettingsInDB.Default.TalleniaRefreshTokenExpireAt = resp.refreshTokenExpiredAt;
            SettingsInDB.Default.TalleniaAccountId = resp.uid;
            SettingsInDB.Default.TalleniaMemberExpiredAt = resp.expireAt;
            SettingsInDB.Default.TalleniaMemberLevel = resp.memberLevel;
            SettingsInDB.Default.TalleniaAccountEmail = resp.email;
            SettingsInDB.Default.TalleniaLastValidateTime = DateTime.Now;
            SettingsInDB.Default.AccountLinkCheckCount = 0;
        }

        /// <summary>
        /// Google and Apple sign-in both use this method. stype picks the kind of callback server,
        /// and wslink is the web service path that exchanges the credential for a LoginResp.
        /// </summary>
        private void thirdPartySignIn(SignCallbackServer.ServerType stype, string wslink)
        {
            try
            {
                BusyIndicator.IsActive = true;
                processingCred = null;
                callbackServer = SignCallbackServer.SharedCallbackServer(stype, SignCallbackServer.SignType.SignIn, async (string cred) =>
                {
                    try
                    {
                        // Only the first credential of an attempt is exchanged; later callbacks in
                        // the same attempt return here.
                        if (processingCred != null)
                        {
                            return;
                        }
                        processingCred = cred;
                        BusyIndicator.IsActive = true;
                        string hostName = NetworkUtil.GetHostName();
                        // The request body holds the credential, this machine's host name and the
                        // app identifier from GlobalConst.
                        var nvc = new System.Collections.Generic.Dictionary<string, string>
                    {
                        { "cred", cred },
                        { "host", hostName },
                        { "viaapp", GlobalConst.TalleniaApp }
                    };
                        LoginResp resp = LoginResp.FromJson(await WebServiceUtil.SendRequest(wslink, nvc));
                        // The window is raised before any error is shown or the window closes, so
                        // messages appear above other windows.
                        CommonUtil.BringWindowToFront(this);
                        if (!resp.succ)
                        {
                            AccountUtil.ShowError(resp);
                            return;
                        }
                        SaveToken(resp);
                        PostProcess(resp);
                    }
                    catch (Exception ex)
                    {
                        // Shows the inner exception's message when there is one and it is not
                        // blank; otherwise shows the outer message.
                        string s = ex.Message;
                        if (ex.InnerException != null && !string.IsNullOrWhiteSpace(ex.InnerException.Message))
                        {
                            s = ex.InnerException.Message;
                        }
                        CommonUtil.ShowError(s);
                    }
                    finally
                    {
                        BusyIndicator.IsActive = false;
                    }
                });
                callbackServer.StartServer();
            }
            catch (Exception ex)
            {
                CommonUtil.ShowError(ex.Message);
            }
            finally
            {
                // This finally clears the indicator as soon as the server has started, not when
                // sign-in ends. The callback sets it again when a credential arrives.
                BusyIndicator.IsActive = false;
            }
        }

        private void loginWithGoogle_Click(object sender, RoutedEventArgs e)
        {
            thirdPartySignIn(SignCallbackServer.ServerType.Google, "/ws/googlelogin");
        }

        private void loginWithApple_Click(object sender, RoutedEventArgs e)
        {
            thirdPartySignIn(SignCallbackServer.ServerType.Apple, "/ws/applelogin");
        }

        /// <summary>
        /// Same flow as thirdPartySignIn, except that the callback receives a WeChat code.
        /// WeixinLogin exchanges that code for user info before the web service call.
        /// </summary>
        private void loginWithWechat_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                BusyIndicator.IsActive = true;
                processingCred = null;
                callbackServer = SignCallbackServer.SharedCallbackServer(SignCallbackServer.ServerType.Wechat, SignCallbackServer.SignType.SignIn, async (string code) =>
                {
                    try
                    {
                        if (processingCred != null)
                        {
                            return;
                        }
                        processingCred = code;
                        BusyIndicator.IsActive = true;
                        WeixinLogin wl = new WeixinLogin();
                        WeixinLogin.UserInfo userInfo = await wl.FetchUserInfo(code);
                        // If the lookup fails with an empty error message, the method returns
                        // silently; the finally still clears the indicator.
                        if (!userInfo.success)
                        {
                            if (CommonUtil.IsNotEmpty(userInfo.error))
                            {
                                CommonUtil.ShowError(userInfo.error);
                            }
                            return;
                        }
                        string hostName = NetworkUtil.GetHostName();
                        // The unionid from the user info is sent under the key openid, along with
                        // the nickname, host name and app identifier.
                        var nvc = new System.Collections.Generic.Dictionary<string, string>
                    {
                        { "openid", userInfo.unionid },
                        { "nickname", userInfo.nickname },
                        { "host", hostName },
                        { "viaapp", GlobalConst.TalleniaApp }
                    };
                        var t = await WebServiceUtil.SendRequest("/ws/wxlogin", nvc);
                        LoginResp resp = LoginResp.FromJson(t);
                        CommonUtil.BringWindowToFront(this);
                        if (!resp.succ)
                        {
                            AccountUtil.ShowError(resp);
                            return;
                        }
                        SaveToken(resp);
                        PostProcess(resp);
                    }
                    catch (Exception ex)
                    {
                        string s = ex.Message;
                        if (ex.InnerException != null && !string.IsNullOrWhiteSpace(ex.InnerException.Message))
                        {
                            s = ex.InnerException.Message;
                        }
                        CommonUtil.ShowError(s);
                    }
                    finally
                    {
                        BusyIndicator.IsActive = false;
                    }
                });
                callbackServer.StartServer();
            }
            catch (Exception ex)
            {
                CommonUtil.ShowError(ex.Message);
            }
            finally
            {
                BusyIndicator.IsActive = false;
            }
        }
        
        /// <summary>
        /// The QR window performs the login exchange and hands back a LoginResp. Tokens are saved
        /// only on success, but PostProcess runs in both cases and shows the error for a failed
        /// response. The dialog's owner is this window's owner, not this window.
        /// </summary>
        private void loginWithQrcode_Click(object sender, RoutedEventArgs e)
        {
            QrcodeShowWindow qsw = new QrcodeShowWindow
            {
                Owner = this.Owner,
                callback = (LoginResp resp) =>
                {
                    try
                    {
                        BusyIndicator.IsActive = true;
                        if (resp.succ)
                        {
                            SaveToken(resp);
                        }
                        PostProcess(resp);
                    }
                    catch (Exception ex)
                    {
                        CommonUtil.LogDebug(ex);
                        CommonUtil.ShowError(ex.Message);
                    }
                    finally
                    {
                        BusyIndicator.IsActive = false;
                    }
                }
            };
            // ShowDialog blocks until the QR window closes; by then the callback may already have
            // closed this window through PostProcess.
            qsw.ShowDialog();
        }

        private void PrivacyButton_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute is required to open a URL in the default browser on .NET Core and
            // later, where it defaults to false.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(CommonUtil.GetWebsite() + "/tallenia/privacy.html") { UseShellExecute = true });
        }
    }
}
