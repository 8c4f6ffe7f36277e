/*
 * Form for creating or editing an S3 connection, where the access key is stored as UserName and
 * the secret key as Password. The constructor either loads an existing record into the boxes or
 * fills defaults for a new one taken from the XAML resources. Saving checks the required fields in
 * order, clears older bucket, host-link and region properties, stores the record, reloads the
 * owning MainWindow and starts a background sync.
 */
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Wrappers;
using Tallenia.Utils;
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

namespace Tallenia.Settings
{
    /// <summary>
    /// Interaction logic for S3Setting.xaml
    /// </summary>
    public partial class S3Setting : Window
    {
        private ServerInfo serverInfo;

        /// <summary>
        /// Private, so the window can only be built with an icon type and an optional existing
        /// record.
        /// </summary>
        private S3Setting()
        {
        }

        public S3Setting(IconType it, ServerInfo si)
        {
            InitializeComponent();
            serverInfo = (ServerInfo)Resources["serverInfo"];
            serverInfo.IconType = it;
            quickConnBtn.Visibility = Visibility.Hidden;
            Title = "S3";
            serverInfo.ProtocolType = ProtocolType.S3;
            // The IconType and ProtocolType set above go on the resource object, so an existing
            // record passed in keeps its own values.
            if (si != null)
            {
                quickConnBtn.Visibility = Visibility.Hidden;
                serverInfo = si;
                this.DataContext = serverInfo;
                dispTextBox.Text = serverInfo.DisplayName;
                hosturlTextBox.Text = serverInfo.Host;
                usernameTextBox.Text = serverInfo.UserName;
                passwdTextBox.Text = serverInfo.Password;
            }
            else
            {
                // New connections start with the name "S3" and the default Amazon S3 endpoint,
                // both editable before saving.
                dispTextBox.Text = "S3";
                hosturlTextBox.Text = "https://s3.amazonaws.com";
            }
            this.Icon = new BitmapImage(SettingUtils.IconTypeToResourceUri(it));
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void quickConnBtn_Click(object sender, RoutedEventArgs e)
        {
            serverInfo.IsQuickConnectServerInfo = true;
            saveBtn_Click(sender, e);
        }
        private void saveBtn_Click(object sender, RoutedEventArgs e)
        {
            ServerInfoDAO sidao = new ServerInfoDAO();
            serverInfo.Host = hosturlTextBox.Text;
            // Host, access key and secret key are checked in that order, and the first empty one
            // shows its error and stops without saving; the other fields keep any values already
            // copied from the boxes.
            if (CommonUtil.IsEmpty(serverInfo.Host))
            {
                CommonUtil.ShowError("Host is required");
                return;
            }
            serverInfo.UserName = usernameTextBox.Text;
            if (CommonUtil.IsEmpty(serverInfo.UserName))
            {
                CommonUtil.ShowError("Access Key is required");
                return;
            }
            serverInfo.Password = passwdTextBox.Text;
            if (CommonUtil.IsEmpty(serverInfo.Password))
            {
                CommonUtil.ShowError("Secret Key is required");
                return;
            }
            serverInfo.DisplayName = dispTextBox.Text;
            if (CommonUtil.IsEmpty(serverInfo.DisplayName))
            {
                // A blank display name is saved as "S3".
                serverInfo.DisplayName = "S3";
            }
            // 清理可能存在的历史属性
            serverInfo.RemovePropValue(GlobalConst.S3_BUCKET_NAME);
            serverInfo.RemovePropValue(GlobalConst.S3_HOST_LINK);
            serverInfo.RemovePropValue(GlobalConst.S3_REGION_NAME);
            // Removal happens before this save, so the stored record no longer has these three
            // properties.
            sidao.SaveOrUpdateServerInfo(serverInfo, CommonUtil.IsEmpty(serverInfo.ServerID));
            var mw = this.Owner as MainWindow;
            if (mw != null)
            {
                mw.Reload();
            }
            // Sync runs on a background thread and any exception from it is dropped.
            ThreadUtil.RunOnBackgroundThread(new Action(async delegate { try { await Services.SyncConnectionService.RunSync(); } catch { } }));
            Close();
        }
    }
}
