/*
 * Edits only the display name of an existing cloud-backed server entry. On load the window shows
 * the current name. OK writes a non-empty name back through the DAO and refreshes the owning main
 * window. Unless the entry is Google Drive or OneDrive, it then starts a background sync before
 * closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Services;
using Tallenia.Utils;

namespace Tallenia.Settings
{
    public partial class CloudSetting : Window
    {
        private readonly ServerInfo serverInfo;

        public CloudSetting(ServerInfo si)
        {
            InitializeComponent();
            serverInfo = si;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Title = serverInfo.DisplayName;
            Icon = serverInfo.Icon;
            DisplayNameTextBox.Text = serverInfo.DisplayName;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            ServerInfoDAO dao = new ServerInfoDAO();
            string newName = DisplayNameTextBox.Text;
            // An empty name returns early, so nothing is saved and the window stays open.
            if (CommonUtil.IsEmpty(newName))
            {
                return;
            }

            serverInfo.DisplayName = newName;
            // The second argument is false here, while FtpSetting passes true only when the entry
            // has no ServerID yet.
            dao.SaveOrUpdateServerInfo(serverInfo, false);
            MainWindow mainWindow = Owner as MainWindow;
            if (mainWindow != null)
            {
                mainWindow.Reload();
            }

            if (ShouldSync())
            {
                ThreadUtil.RunOnBackgroundThread(async () =>
                {
                    // Sync failures are swallowed, so they never reach the UI thread.
                    try { await SyncConnectionService.RunSync(); } catch { }
                });
            }

            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Only Google Drive and OneDrive entries skip the sync; every other protocol type returns
        /// true.
        /// </summary>
        private bool ShouldSync()
        {
            bool should = true;
            if (serverInfo.ProtocolType == ProtocolType.GoogleDrive ||
                serverInfo.ProtocolType == ProtocolType.OneDrive)
            {
                should = false;
            }

            return should;
        }
    }
}
