/*
 * Shows a QR code in one of two modes, chosen by setting the public fields before the window
 * loads. In share mode, the chosen connection's details are serialized, base64-url encoded and
 * embedded in the code. In login mode, a fresh random token is embedded, and a timer then polls
 * the server with that token every five seconds. The poll closes the window and hands the response
 * to the callback once the server answers. Each QR image is rendered by the native library into a
 * temporary PNG on a background thread, then loaded and deleted on the UI thread.
 */
using Tallenia.DAO.Model;
using Tallenia.NativeLib;
using Tallenia.Purchase.Response;
using Tallenia.Services;
using Tallenia.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Tallenia.Purchase
{
    /// <summary>
    /// QrcodeShowWindow.xaml 的交互逻辑
    /// </summary>
    public partial class QrcodeShowWindow : Window
    {
        /// <summary>
        /// Selects which QR code Window_Loaded builds and whether the polling timer is started.
        /// </summary>
        public enum QrcodeShowType
        {
            Login,
            Share
        }

        public QrcodeShowType qrcodeShowType = QrcodeShowType.Login;
        public ServerInfo connectionServerInfo;
        public QrcodeLoginCallback callback = null;

        private string token;
        private System.Timers.Timer timer;

        /// <summary>
        /// Receives the server's login response after the window has closed.
        /// </summary>
        public delegate void QrcodeLoginCallback(LoginResp resp);

        public static bool IsSupportConnectionShareViaQRCode(ProtocolType proto)
        {
            switch (proto)
            {
                case ProtocolType.SMB:
                case ProtocolType.FTP:
                case ProtocolType.SFTP:
                case ProtocolType.WebDAV:
                case ProtocolType.OwnCloud:
                case ProtocolType.S3:
                case ProtocolType.Nfs:
                    return true;
                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Number of remaining polls; at five seconds per tick, 30 ticks gives the login code about
        /// 150 seconds before it expires.
        /// </summary>
        private int timeCount = 30;

        public QrcodeShowWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (qrcodeShowType == QrcodeShowType.Share)
            {
                // With no connection set, share mode leaves the window open with no QR image.
                if (connectionServerInfo == null)
                {
                    return;
                }
                this.notesTitle.Content = LocalizationUtil.GetString("share") + " " + connectionServerInfo.DisplayName;
                GenerateShareQrcode();
            }
            else if (qrcodeShowType == QrcodeShowType.Login)
            {
                GenerateLoginQrcode();
                // Only login mode starts the timer, so in share mode Closing and OnTimedEvent find
                // it null.
                timer = new System.Timers.Timer(5000);
                timer.Elapsed += OnTimedEvent;
                timer.AutoReset = true;
                timer.Enabled = true;
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Clearing the field also makes any tick already queued return early in OnTimedEvent.
            if (timer != null)
            {
                timer.Stop();
                timer = null;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread because the timer has no synchronizing object, so UI work
        /// is marshalled back with RunOnMainThread.
        /// </summary>
        public void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            if (timer == null)
            {
                return;
            }
            timeCount--;
            // The 30th tick reaches zero, shows the expiry error and closes the window.
            if (timeCount <= 0)
            {
                timer.Stop();
                timer = null;

                ThreadUtil.RunOnMainThread(() =>
                {
                    CommonUtil.ShowError(LocalizationUtil.GetString("account_qrcode_out_of_date"));
                    this.Close();
                });
            }
            else
            {
                // The host name is read on the timer thread and captured for the background
                // request.
                string hostname = NetworkUtil.GetHostName();

                ThreadUtil.RunOnBackgroundThread(async () =>
                {
                    try
                    {
                        // Sends the same token that GenerateLoginQrcode embedded in the code, so
                        // the server can match this window to the scan.
                        Dictionary<string, string> param = new()
                        {
                            { "token", token },
                            { "host", hostname },
                            { "viaapp", GlobalConst.TalleniaApp }
                        };

                        string json = await WebServiceUtil.SendRequest("/ws/chkqr", param);

                        LoginResp resp = LoginResp.FromJson(json);
                        // Any failure except error code 11050 is ignored, and the next tick polls
                        // again; success or 11050 ends polling and goes to the callback.
                        if (!resp.succ && resp.errorCode != 11050)
                        {
                            return;
                        }

                        ThreadUtil.RunOnMainThread(() => {

                            try
                            {
                                timer.Stop();
                                timer = null;

                                // The window closes before the callback runs, and any exception
                                // from stopping the timer, closing or the callback is swallowed.
                                this.Close();
                                if(callback != null)
                                {
                                    callback(resp);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        CommonUtil.LogError(ex);
                    }
                });

            }
        }

        private void GenerateLoginQrcode()
        {
            try
            {
                // Stored in the field because each later poll sends it.
                token = Guid.NewGuid().ToString();

                // The QR text carries the token, the app identifier and a 1/0 flag from
                // GlobalConst.CNPackage.
                string cnpackage = GlobalConst.CNPackage ? "1" : "0";
                string qrtext = "http://tallenia/qrcode?tk=" + token + "&from=" + GlobalConst.TalleniaApp + "&cn=" + cnpackage;

                // A random file name keeps concurrent renders apart; any existing file at that
                // path is deleted first.
                string qrname = System.IO.Path.GetRandomFileName() + ".png";
                string filepath = PathUtil.Combine(PathUtil.TempFolder, qrname);
                CommonUtil.DeleteFileQuietly(filepath);
                ThreadUtil.RunOnBackgroundThread(() =>
                {
                    NativeUtils.GenerateQrcode(filepath, qrtext);
                    // If the native call produced no file, login mode shows nothing and polling
                    // still proceeds.
                    if (System.IO.File.Exists(filepath))
                    {
                        ThreadUtil.RunOnMainThread(() =>
                        {
                            var bitmapImage = ImageUtil.LoadBitmapSource(filepath);
                            if (bitmapImage != null)
                                qrcode.Source = bitmapImage;
                            // The temp file is deleted once the image has been loaded, whether or
                            // not loading succeeded.
                            CommonUtil.DeleteFileQuietly(filepath);
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                CommonUtil.LogError(ex);
            }
        }

        private void GenerateShareQrcode()
        {
            try
            {
                // The connection is serialized to JSON and made URL-safe with base64-url so it can
                // sit in a query parameter.
                string jsonstring = SyncConnectionJson.JsonStringFromServerInfo(connectionServerInfo, 6234146L);
                string shareid = Base64ForURL.base64UrlEncode(jsonstring);

                string qrtext = "http://tallenia/conn?si=" + shareid;

                string qrname = System.IO.Path.GetRandomFileName() + ".png";
                string filepath = PathUtil.Combine(PathUtil.TempFolder, qrname);
                CommonUtil.DeleteFileQuietly(filepath);
                ThreadUtil.RunOnBackgroundThread(() =>
                {
                    NativeUtils.GenerateQrcode(filepath, qrtext);
                    if (System.IO.File.Exists(filepath))
                    {
                        ThreadUtil.RunOnMainThread(() =>
                        {
                            var bitmapImage = ImageUtil.LoadBitmapSource(filepath);
                                if (bitmapImage != null)
                                    qrcode.Source = bitmapImage;
                            CommonUtil.DeleteFileQuietly(filepath);
                        });
                    }
                    else
                    {
                        // Unlike login mode, a missing output file here is reported to the user.
                        CommonUtil.ShowError("Failed to generate QR code");
                    }
                });
            }
            catch (Exception ex)
            {
                CommonUtil.LogError(ex);
            }
        }
    }
}
