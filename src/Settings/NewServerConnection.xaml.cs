/*
 * Opens a picker of connection types and either shows a setting dialog for the chosen type or
 * starts that service's own login. ServerButton_Click reads the clicked button's Tag string to
 * choose a branch, after CanCreateConnection has checked the purchase state and the free
 * connection limit. Setting dialogs and login results both report back to the MainWindow that owns
 * this picker by calling Reload on it. Baidu and Aliyun logins complete through callbacks
 * (BaiduSessionUpdateHandler, AliyunSessionUpdateHandler) passed to the wrapper's ShowLoginUI.
 * Baidu's callback builds and saves the connection record itself and may start a background sync.
 */
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Purchase;
using Tallenia.Utils;
using Tallenia.Wrappers;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Tallenia.Settings
{
    /// <summary>
    /// Interaction logic for NewServerConnection.xaml
    /// </summary>
    public partial class NewServerConnection : Window
    {
        public NewServerConnection()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Holds the wrapper whose login UI was shown for the "BaiduPan" tag;
        /// BaiduSessionUpdateHandler sets it back to null once a successful login has been handled.
        /// </summary>
        private BaiduWrapper baiduWrapper;
        /// <summary>
        /// Holds the wrapper whose login UI was shown for the "Aliyun" tag; nothing in this class
        /// clears it.
        /// </summary>
        private AliyunWrapper aliyunWrapper;
        private void ShowSettingDialog(Window s)
        {
            // The dialog is owned by this picker's owner, not by the picker, so the setting
            // windows' own `Owner as MainWindow` cast finds the main window and can call Reload.
            s.Owner = this.Owner;
            // Blocks until the dialog closes; only then does ServerButton_Click go on to close the
            // picker.
            s.ShowDialog();
        }
        private async void ServerButton_Click(object sender, RoutedEventArgs e)
        {
            // When the limit is reached, the purchase window is shown and the method returns
            // before the Close at the end, so the picker stays open.
            if (!CanCreateConnection())
            {
                Purchase.PurchaseUtil.ShowPurchaseWindow(this);
                return;
            }
            Button b = sender as Button;
            if (b != null)
            {
                string tag = b.Tag as string;
                // Each tag string is matched exactly and case-sensitively; a tag that matches no
                // branch shows nothing, but the picker still closes.
                if (tag.Equals("macOS"))
                {
                    SmbSetting ss = new SmbSetting(IconType.Macos, null);
                    ShowSettingDialog(ss);
                }
                else if (tag.Equals("Windows"))
                {
                    SmbSetting ss = new SmbSetting(IconType.Windows, null);
                    ShowSettingDialog(ss);
                }
                else if (tag.Equals("Linux"))
                {
                    SmbSetting ss = new SmbSetting(IconType.Linux, null);
                    ShowSettingDialog(ss);
                }
                else if (tag.Equals("NAS"))
                {
                    SmbSetting ss = new SmbSetting(IconType.Nas, null);
                    ShowSettingDialog(ss);
                }
                else if (tag.Equals("Redfish"))
                {
                    SmbSetting ss = new SmbSetting(IconType.Redfish, null);
                    ShowSettingDialog(ss);
                }
                else if (tag.Equals("FTP"))
                {
                    FtpSetting ss = new FtpSetting(IconType.Ftp, null);
                    ShowSettingDialog(ss);
                }
                else if (tag.Equals("SFTP"))
                {
                    SftpSetting ss = new SftpSetting(IconType.Sftp, null);
                    ShowSettingDialog(ss);
                }
                else if (tag.Equals("WebDAV"))
                {
                    WebdavSetting ss = new WebdavSetting(IconType.Webdav, null);
                    ShowSettingDialog(ss);
                }
                else if (tag.Equals("ownCloud"))
                {
                    WebdavSetting ss = new WebdavSetting(IconType.Owncloud, null);
                    ShowSettingDialog(ss);
                }
                else if (tag.Equals("Dropbox"))
                {
                    ServerInfo si = new ServerInfo();
                    si.IconType = IconType.Dropbox;
                    si.ProtocolType = ProtocolType.Dropbox;
                    DropboxWrapper dw = new DropboxWrapper(si);
                    // For Dropbox, Google Drive and Box, a false result from Login shows an error
                    // and a true result reloads the main window; this code saves no record for
                    // them.
                    if (!await dw.Login())
                    {
                        CommonUtil.ShowError("Failed to login Dropbox.");
                    }
                    else
                    {
                        var mw = this.Owner as MainWindow;
                        if (mw != null)
                        {
                            mw.Reload();
                        }
                    }
                }
                else if (tag.Equals("GoogleDrive"))
                {
                    ServerInfo si = new ServerInfo();
                    si.IconType = IconType.GoogleDrive;
                    si.ProtocolType = ProtocolType.GoogleDrive;
                    GoogleDriveWrapper gw = new GoogleDriveWrapper(si);
                    if (!await gw.Login())
                    {
                        CommonUtil.ShowError("Failed to login.");
                    }
                    else
                    {
                        var mw = this.Owner as MainWindow;
                        if (mw != null)
                        {
                            mw.Reload();
                        }
                    }
                }
                else if (tag.Equals("OneDrive"))
                {
                    ServerInfo si = new ServerInfo();
                    si.IconType = IconType.OneDrive;
                    si.ProtocolType = ProtocolType.OneDrive;
                    OneDriveWrapper w = new OneDriveWrapper(si);
                    try
                    {
                        // A false result from the OneDrive login shows nothing; only an exception
                        // is reported, with its message shown through ThreadUtil.RunOnMainThread.
                        if (await w.Login())
                        {
                            var mw = this.Owner as MainWindow;
                            if (mw != null)
                            {
                                mw.Reload();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ThreadUtil.RunOnMainThread(new Action(delegate
                        {
                            CommonUtil.ShowError(ex.Message);
                        }));
                    }
                }
                else if (tag.Equals("Box"))
                {
                    ServerInfo si = new ServerInfo();
                    si.IconType = IconType.Box;
                    si.ProtocolType = ProtocolType.Box;
                    BoxWrapper bw = new BoxWrapper(si);
                    if (!await bw.Login())
                    {
                        CommonUtil.ShowError("Failed to login.");
                    }
                    else
                    {
                        var mw = this.Owner as MainWindow;
                        if (mw != null)
                        {
                            mw.Reload();
                        }
                    }
                }
                else if (tag.Equals("BaiduPan"))
                {
                    ServerInfo si = new ServerInfo();
                    si.IconType = IconType.Baidu;
                    si.ProtocolType = ProtocolType.Baidu;
                    baiduWrapper = new BaiduWrapper(si);
                    // Login finishes in BaiduSessionUpdateHandler, which receives the OAuth2
                    // session.
                    baiduWrapper.ShowLoginUI(BaiduSessionUpdateHandler);
                }
                else if (tag.Equals("S3"))
                {
                    // S3 needs a purchase even when CanCreateConnection allowed the click because
                    // the free count had not been reached.
                    if (!PurchaseUtil.IsPurchased())
                    {
                        PurchaseUtil.ShowPurchaseWindow(this);
                        return;
                    }
                    S3Setting ss = new S3Setting(IconType.S3, null);
                    ShowSettingDialog(ss);
                }
                else if (tag.Equals("NFS"))
                {
                    NfsSetting ss = new NfsSetting(IconType.Nfs, null);
                    ShowSettingDialog(ss);
                }
                else if (tag.Equals("Aliyun"))
                {
                    ServerInfo si = new ServerInfo();
                    si.IconType = IconType.Aliyun;
                    si.ProtocolType = ProtocolType.Aliyun;
                    aliyunWrapper = new AliyunWrapper(si);
                    aliyunWrapper.ShowLoginUI(AliyunSessionUpdateHandler);
                }
            }
            // Reached after every branch, including once an awaited cloud login has finished.
            this.Close();
        }
        /// <summary>
        /// Shows an error when login fails; on success it only reloads the main window through
        /// ThreadUtil.RunOnMainThread and does not store the session here.
        /// </summary>
        private void AliyunSessionUpdateHandler(bool succ, AliyunWrapper.AliyunOAuth2Session session)
        {
            if (!succ)
            {
                CommonUtil.ShowError("Failed to login Aliyun Drive.");
                return;
            }
            ThreadUtil.RunOnMainThread(new Action(delegate
            {
                var mw = this.Owner as MainWindow;
                if (mw != null)
                {
                    mw.Reload();
                }
            }));
        }
        /// <summary>
        /// Turns a Baidu session into a saved connection. Tokens and the expiry are written as
        /// properties, the record is saved, then the user name and VIP type are resolved through
        /// the wrapper built for the saved record; if a name comes back, the record is saved again
        /// with that name and a background sync starts. The main window is reloaded on every
        /// successful login, whether or not the name was resolved.
        /// </summary>
        private async void BaiduSessionUpdateHandler(bool succ, BaiduOAuth2Session session)
        {
            if (!succ)
            {
                CommonUtil.ShowError("Failed to login Baidu.");
                return;
            }
            ServerInfo si = new ServerInfo();
            si.IconType = IconType.Baidu;
            si.ProtocolType = ProtocolType.Baidu;
            // "Baidu" stays the display name when no user name can be resolved.
            si.DisplayName = "Baidu";
            si.SetPropValue(GlobalConst.BAIDU_ACCESS_TOKEN, session.AccessToken);
            si.SetPropValue(GlobalConst.BAIDU_REFRESH_TOKEN, session.RefreshToken);
            // The expiry is local time now plus session.ExpireTime seconds, stored as ticks; for
            // example ExpireTime 3600 stores the ticks for one hour from now.
            DateTime expireDate = DateTime.Now.AddSeconds(session.ExpireTime);
            si.SetPropValue(GlobalConst.BAIDU_EXPIRE_TIME, expireDate.Ticks.ToString());
            ServerInfoDAO sidao = new ServerInfoDAO();
            // The insert flag is true while ServerID is empty.
            sidao.SaveOrUpdateServerInfo(si, CommonUtil.IsEmpty(si.ServerID));
            BaiduWrapper w = WrapperHelper.GetWrapper(si) as BaiduWrapper;
            bool b = await w.ResolveUserNameAndVipTypeAsync(session);
            if (b && CommonUtil.IsNotEmpty(session.DisplayUserName))
            {
                si.DisplayName = session.DisplayUserName;
                si.SetPropValue(GlobalConst.BAIDU_VIP_TYPE, session.VipType.ToString());
                // The insert flag is checked again here rather than reused from the first save.
                sidao.SaveOrUpdateServerInfo(si, CommonUtil.IsEmpty(si.ServerID));
                ThreadUtil.RunOnBackgroundThread(new Action(async delegate
                {
                    try
                    {
                        // Any exception from the sync is caught and dropped, so a failed sync
                        // shows nothing to the user.
                        await Services.SyncConnectionService.RunSync();
                    }
                    catch { }
                }));
            }
            if (baiduWrapper != null)
            {
                baiduWrapper = null;
            }
            ThreadUtil.RunOnMainThread(new Action(delegate {
                var mw = this.Owner as MainWindow;
                if(mw != null)
                {
                    mw.Reload();
                }
            }));
        }
        /// <summary>
        /// Purchased copies may always add connections. Otherwise only saved remote connections
        /// whose protocol CommonUtil.IsSupportProtocol accepts are counted, and the limit depends
        /// on the account: logged in allows fewer than 3, logged out fewer than 2. For example, a
        /// logged-out user with 2 supported connections gets false, while the same user logged in
        /// gets true.
        /// </summary>
        private bool CanCreateConnection()
        {
            bool r = false;
            if(PurchaseUtil.IsPurchased())
            {
                r = true;
                return r;
            }
            ServerInfoDAO sidao = new ServerInfoDAO();
            List<ServerInfo> sis = new List<ServerInfo>();
            IEnumerable<ServerInfo> sisource = sidao.GetRemoteServerInfos();
            foreach(ServerInfo si in sisource)
            {
                if(CommonUtil.IsSupportProtocol(si))
                {
                    sis.Add(si);
                }
            }
            if (AccountUtil.HasLogin())
            {
                if (sis.Count < 3)
                {
                    r = true;
                }
            }
            else
            {
                if (sis.Count < 2)
                {
                    r = true;
                }
            }
            return r;
        }
    }
}
