/*
 * Shows and edits the settings of one sync pairing. If no SyncInfo has been set before the window
 * loads, only the picker button is visible. Picking a remote folder creates a two-way pairing with
 * a unique local folder, saves it, then fills the content view. The content shows status, last
 * sync time, connection, remote location, direction and auto-sync, and the direction and auto-sync
 * handlers write user edits back through SyncInfoDAO straight away. The sync button queues a
 * SyncTask, brings up the transfer window and closes this window after a delay.
 */
using Tallenia.DAO.Model;
using Tallenia.DAO;
using Tallenia.Pikcer;
using Tallenia.Utils;
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.IO;

namespace Tallenia.FileTransfer.Sync
{
    /// <summary>
    /// SyncSettingsWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SyncSettingsWindow : Window
    {
        /// <summary>
        /// Stays null until SetSyncInfo or the picker sets it; the handlers and Window_Closed check
        /// for null, but LoadContent and SyncButton_Click do not.
        /// </summary>
        private SyncInfo syncInfo;
        private SyncInfoDAO syncDao = new SyncInfoDAO();
        /// <summary>
        /// Set at the end of Window_Loaded so that control events raised while the loaded content
        /// is applied do not save anything. LoadContent calls made later by the picker run with it
        /// true, so values set there can reach the handlers and be saved again.
        /// </summary>
        private bool initialized = false;

        public SyncSettingsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only stores the value; content is filled from it in Window_Loaded, so a call made after
        /// loading does not refresh the view.
        /// </summary>
        public void SetSyncInfo(SyncInfo syncInfo)
        {
            this.syncInfo = syncInfo;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (syncInfo == null)
            {
                LocationPickerButton.Visibility = Visibility.Visible;
                ContentView.Visibility = Visibility.Hidden;
            }
            else
            {
                LoadContent();
            }

            initialized = true;
        }

        /// <summary>
        /// Whenever a pairing exists at close, its local folder is made to exist on disk. This
        /// covers a newly picked pairing, whose unique local path was only computed.
        /// CreateDirectory also creates any missing parent folders.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (syncInfo != null)
            {
                String path = syncInfo.localFolderMeta.Path;
                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }
            }
        }

        /// <summary>
        /// Needs syncInfo, its remoteServerInfo and both folder metas to be non-null.
        /// </summary>
        private void LoadContent()
        {
            ServerInfo info = syncInfo.remoteServerInfo;

            LocationPickerButton.Visibility = Visibility.Hidden;
            ContentView.Visibility = Visibility.Visible;
            SyncNameTextBlock.Text = syncInfo.localFolderMeta.Name;

            string statusIconName = null;
            // Success shows green, Failure and Cancelled show red, and Initialized shows yellow
            // with its own text. Any other status, such as Waiting or Running, shows yellow with
            // the syncing text.
            switch (syncInfo.status)
            {
                case SyncInfo.SyncStatus.Success:
                    statusIconName = "dot_green.png";
                    SyncStatusTextBlock.Text = LocalizationUtil.GetString("trans_state_completed");
                    break;
                case SyncInfo.SyncStatus.Failure:
                    statusIconName = "dot_red.png";
                    SyncStatusTextBlock.Text = LocalizationUtil.GetString("trans_state_failure");
                    break;
                case SyncInfo.SyncStatus.Cancelled:
                    statusIconName = "dot_red.png";
                    SyncStatusTextBlock.Text = LocalizationUtil.GetString("trans_state_cancelled");
                    break;
                case SyncInfo.SyncStatus.Initialized:
                    statusIconName = "dot_yellow.png";
                    SyncStatusTextBlock.Text = LocalizationUtil.GetString("Initialized");
                    break;
                default:
                    statusIconName = "dot_yellow.png";
                    SyncStatusTextBlock.Text = LocalizationUtil.GetString("sync_status_syncing");
                    break;
            }
            // A relative resource URI into the application's Resources/Images folder, built from
            // the chosen file name.
            Uri iconUri = new Uri("/Tallenia;component/Resources/Images/" + statusIconName, UriKind.RelativeOrAbsolute);
            SyncStatusImage.Source = new BitmapImage(iconUri);

            SyncTimeTextBlock.Text = DateTimeUtil.PrettyTime(syncInfo.lastSyncTime);

            ConnectionImage.Source = info.Icon;
            ConnectionNameTextBlock.Text = info.DisplayName;

            ProtocolType protocolType = info.ProtocolType;
            // For these three protocols the remote folder's name is displayed; for the others its
            // path is displayed.
            if (protocolType == ProtocolType.GoogleDrive || protocolType == ProtocolType.OneDrive || protocolType == ProtocolType.Box)
            {
                RemoteLocationTextBlock.Text = syncInfo.remoteFolderMeta.Name;
            }
            else
            {
                RemoteLocationTextBlock.Text = syncInfo.remoteFolderMeta.Path;
            }


            ShowSyncDirection();
            AutoSyncCheckBox.IsChecked = syncInfo.autoSync;
        }

        /// <summary>
        /// Index 0 means two-way and is used for any direction other than the two explicit ones; 1
        /// means remote to local and 2 means local to remote. SelectionChanged must keep the same
        /// mapping. The direction can be edited only while the status is Initialized; after that
        /// the combo box is disabled and the description label is shown.
        /// </summary>
        private void ShowSyncDirection()
        {
            switch (syncInfo.syncDirection)
            {
                case SyncInfo.SyncDirection.FromRemoteToLocal:
                    SyncDirectionComboBox.SelectedIndex = 1;
                    break;
                case SyncInfo.SyncDirection.FromLocalToRemote:
                    SyncDirectionComboBox.SelectedIndex = 2;
                    break;
                default: 
                    SyncDirectionComboBox.SelectedIndex = 0;
                    break;
            }

            if (syncInfo.status == SyncInfo.SyncStatus.Initialized)
            {
                SyncDirectionDescLabel.Visibility = Visibility.Hidden;
            }
            else
            {
                SyncDirectionComboBox.IsEnabled = false;
                SyncDirectionDescLabel.Visibility = Visibility.Visible;
            }
        }

        private void PickButton_Click(object sender, RoutedEventArgs e)
        {
            // The callback gets the chosen server and folder. The local path is built under the
            // sync base folder from the remote folder's name and made unique by GetUniqueNewFile.
            FolderPickerWindow folderPickerWindow = new FolderPickerWindow((ServerInfo si, Metadata m) =>
            {
                string localUniqueFolderPath = CommonUtil.GetUniqueNewFile(SyncUtil.GetSyncBaseFolderPath(), m.Name);
                ServerInfoDAO serverInfoDAO = new ServerInfoDAO();
                ServerInfo localServerInfo = serverInfoDAO.GetLocalServerInfo();

                SyncInfo syncInfo = new SyncInfo()
                {
                    syncDirection = SyncInfo.SyncDirection.TwoWays,
                    status = SyncInfo.SyncStatus.Initialized,
                    remoteServerInfo = si,
                    remoteFolderMeta = m,
                    localFolderMeta = Metadata.GenerateLocalMetadata(localUniqueFolderPath, true),
                    localServerInfo = localServerInfo
                };

                // The shared drive ID is stored as an extra property only when the picked folder
                // has one.
                if (m.SharedDriveID != null)
                {
                    syncInfo.SetPropValue("SHARE_DRIVE_ID", m.SharedDriveID);
                }
                // Saved before the field is set and the view is filled, so the handlers triggered
                // afterwards update a row that already exists.
                syncDao.SaveSyncInfo(syncInfo);

                // The lambda's local syncInfo hides the field, so "this." is needed to assign the
                // field.
                this.syncInfo = syncInfo;
                LoadContent();
            });
            // ShowDialog blocks until the picker closes; the callback may already have filled the
            // view by then.
            folderPickerWindow.ShowDialog();
        }

        /// <summary>
        /// Converts the combo box index back to a direction, using the reverse of ShowDialog's
        /// mapping in ShowSyncDirection, and saves it; any index other than 1 or 2 means two-way.
        /// </summary>
        private void SyncDirectionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!initialized || this.syncInfo == null) { return; }

            if (SyncDirectionComboBox.SelectedIndex == 1)
            {
                syncInfo.syncDirection = SyncInfo.SyncDirection.FromRemoteToLocal;
            }
            else if (SyncDirectionComboBox.SelectedIndex == 2)
            {
                syncInfo.syncDirection = SyncInfo.SyncDirection.FromLocalToRemote;
            }
            else
            {
                syncInfo.syncDirection = SyncInfo.SyncDirection.TwoWays;
            }
            syncDao.UpdateSyncInfo(syncInfo);
        }

        /// <summary>
        /// Both checkbox handlers read IsChecked rather than assuming a state, so either event
        /// stores the box's current value; a null (indeterminate) state counts as false.
        /// </summary>
        private void AutoSyncCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (!initialized || this.syncInfo == null) { return; }

            if (AutoSyncCheckBox.IsChecked == true) {
                syncInfo.autoSync = true;
            } else {
                syncInfo.autoSync = false;
            }

            syncDao.UpdateSyncInfo(syncInfo);
        }

        /// <summary>
        /// Same body as the Checked handler, so unchecking saves false through the same path.
        /// </summary>
        private void AutoSyncCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!initialized || this.syncInfo == null) { return; }

            if (AutoSyncCheckBox.IsChecked == true)
            {
                syncInfo.autoSync = true;
            }
            else
            {
                syncInfo.autoSync = false;
            }

            syncDao.UpdateSyncInfo(syncInfo);
        }

        /// <summary>
        /// Clicks are ignored while this pairing is already waiting or running, so a second task is
        /// not queued for it.
        /// </summary>
        private void SyncButton_Click(object sender, RoutedEventArgs e)
        {
            if (syncInfo.status == SyncInfo.SyncStatus.Waiting || syncInfo.status == SyncInfo.SyncStatus.Running)
            {
                return;
            }

            FileTransferTaskManager taskManager = FileTransferTaskManager.SharedInstance();
            SyncTask task = new SyncTask(syncInfo);
            taskManager.AddTask(task);

            FileTransferWindow fileTransferWindow = FileTransferWindow.SharedInstance();
            // Shows the shared transfer window if it is hidden, otherwise brings it to the front.
            if (!fileTransferWindow.IsVisible)
            {
                fileTransferWindow.Show();
            }
            else
            {
                fileTransferWindow.Activate();
            }

            DelayClose();
        }

        /// <summary>
        /// Closes the window through the dispatcher's Delay helper with a value of 1000 rather than
        /// immediately.
        /// </summary>
        public void DelayClose()
        {
            this.Dispatcher.Delay(1000, () =>
            {
                Close();
            });
        }
    }
}
