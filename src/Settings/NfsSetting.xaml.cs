/*
 * Form for creating or editing an NFS connection: the constructor fills the host, path and
 * display-name boxes, and saving copies them back into a ServerInfo and stores it. A new
 * connection uses the ServerInfo from the window's XAML resources; an existing one replaces it and
 * becomes the DataContext. After saving, the owning MainWindow reloads and a background sync
 * starts.
 */
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Utils;
using Tallenia.Wrappers;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Tallenia.Settings
{
    /// <summary>
    /// Interaction logic for NfsSetting.xaml
    /// </summary>
    public partial class NfsSetting : Window
    {
        private ServerInfo serverInfo;

        /// <summary>
        /// Private, so the window can only be built with an icon type and an optional existing
        /// record.
        /// </summary>
        private NfsSetting()
        {
        }

        public NfsSetting(IconType it, ServerInfo si)
        {
            InitializeComponent();
            serverInfo = (ServerInfo)Resources["serverInfo"];
            serverInfo.IconType = it;
            quickConnBtn.Visibility = Visibility.Hidden;
            Title = "NFS";
            serverInfo.ProtocolType = ProtocolType.Nfs;
            // The IconType and ProtocolType set above go on the resource object, so they apply
            // only when no existing record is passed.
            if (si != null)
            {
                quickConnBtn.Visibility = Visibility.Hidden;
                serverInfo = si;
                this.DataContext = serverInfo;
                dispTextBox.Text = serverInfo.DisplayName;
                hostTextBox.Text = serverInfo.Host;
                pathTextBox.Text = serverInfo.Path;
            }
            else
            {
                dispTextBox.Text = "";
                hostTextBox.Text = "";
                pathTextBox.Text = "";
            }
            this.Icon = new BitmapImage(SettingUtils.IconTypeToResourceUri(it));
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void quickConnBtn_Click(object sender, RoutedEventArgs e)
        {
            // Quick connect marks the record and then goes through the same validation and save as
            // the save button.
            serverInfo.IsQuickConnectServerInfo = true;
            saveBtn_Click(sender, e);
        }
        private void saveBtn_Click(object sender, RoutedEventArgs e)
        {
            ServerInfoDAO sidao = new ServerInfoDAO();
            serverInfo.Host = hostTextBox.Text;
            // Host is the only required field.
            if (CommonUtil.IsEmpty(serverInfo.Host))
            {
                CommonUtil.ShowError("Host is required");
                return;
            }
            serverInfo.Path = pathTextBox.Text;
            if (CommonUtil.IsEmpty(serverInfo.Path))
            {
                serverInfo.Path = "";
            }
            serverInfo.DisplayName = dispTextBox.Text;
            if (CommonUtil.IsEmpty(serverInfo.DisplayName))
            {
                // An empty name falls back to the host, so host "nas01" with a blank name is saved
                // as "nas01".
                serverInfo.DisplayName = serverInfo.Host;
            }
            sidao.SaveOrUpdateServerInfo(serverInfo, CommonUtil.IsEmpty(serverInfo.ServerID));
            var mw = this.Owner as MainWindow;
            if (mw != null)
            {
                mw.Reload();
            }
            // Sync errors are caught and dropped.
            ThreadUtil.RunOnBackgroundThread(new Action(async delegate{ try { await Services.SyncConnectionService.RunSync(); } catch { } }));
            Close();
        }
    }
}
