/*
 * Lets the user create or edit an SFTP server entry that logs in with either a password or a key
 * file. For a new entry, the constructor keeps the ServerInfo declared as a XAML resource and
 * starts a port-22 network scan whose hits fill a pick list; for an edit, it switches to the
 * record passed in. Control events copy values into serverInfo as the user works. saveBtn_Click
 * validates, fills in defaults, saves through ServerInfoDAO, reloads the owning MainWindow and
 * starts a background sync before closing.
 */
using Microsoft.Win32;
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Utils;
using Tallenia.Utils.Discovery;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;

namespace Tallenia.Settings
{
    public partial class SftpSetting : Window
    {
        /// <summary>
        /// Set only when scanSftp starts a scan. It stays null for edits or when network discovery
        /// is off, which is why cancel and save check it first.
        /// </summary>
        private PortDiscovery portDiscovery;
        /// <summary>
        /// Every handler writes into this record: the XAML resource instance for a new server, or
        /// the caller's own object when editing. For an edit, changes therefore land in that object
        /// at once, before any save.
        /// </summary>
        internal ServerInfo serverInfo;
        private SftpSetting()
        {
        }
        public SftpSetting(IconType it, ServerInfo si)
        {
            this.InitializeComponent();
            // This is assigned only after InitializeComponent, so serverInfo is still null while
            // the components load; the radio button handlers guard against that.
            this.serverInfo = (ServerInfo)this.Resources["serverInfo"];

            this.keypathContainer.Visibility = Visibility.Collapsed;
            this.keypathText.Visibility = Visibility.Collapsed;

            this.serverInfo.IconType = it;
            this.serverInfo.ProtocolType = ProtocolType.SFTP;

            this.sftpEncodingComboBox.ItemsSource = EncodingUtil.GetEncodingDisplayNames();
            // Setting the index fires sftpEncodingTextBox_SelectionChanged, which writes the first
            // encoding name into the new record. For an edit, the index is set again below from
            // si, and that change writes the matching name into si.
            this.sftpEncodingComboBox.SelectedIndex = 0;
            // Quick connect is offered for a new server only.
            this.quickConnBtn.Visibility = Visibility.Visible;
            if (si != null)
            {
                this.quickConnBtn.Visibility = Visibility.Collapsed;
                this.serverInfo = si;
                this.DataContext = this.serverInfo;
                // PasswordBox offers no bindable Password, so the value is copied in by hand here,
                // and passwdTextBox_PasswordChanged copies each change back into serverInfo.
                this.passwdTextBox.Password = this.serverInfo.Password;
                this.sftpEncodingComboBox.SelectedIndex = EncodingUtil.GetIndexForName(si.ServerEncodingName);
                // Checking keyfileRadioButton raises its Checked handler, which shows the key path
                // row and relabels the password field. Checking normalRadioButton instead clears
                // SftpKeyfilePath on si through its own handler.
                if (this.serverInfo.SftpLoginType == SftpLoginType.Keyfile)
                {
                    this.normalRadioButton.IsChecked = false;
                    this.keyfileRadioButton.IsChecked = true;

                    this.keypathTextBox.Text = this.serverInfo.SftpKeyfilePath;
                }
                else
                {
                    this.keyfileRadioButton.IsChecked = false;
                    this.normalRadioButton.IsChecked = true;

                    this.keypathTextBox.Text = "";
                }
            }
            if(si==null)
            {
                scanSftp();
            }
            
            this.Icon = new System.Windows.Media.Imaging.BitmapImage(SettingUtils.IconTypeToResourceUri(it));
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            if(portDiscovery!=null)
            {
                portDiscovery.Cancel();
            }
            Close();
        }
        private void quickConnBtn_Click(object sender, RoutedEventArgs e)
        {
            this.serverInfo.IsQuickConnectServerInfo = true;
            this.saveBtn_Click(sender, e);
        }
        /// <summary>
        /// Checks run in order: host first, then the key file. A failed check shows an error and
        /// returns with the window still open, but by then discovery has already been cancelled and
        /// the connection pool cleared.
        /// </summary>
        private void saveBtn_Click(object sender, RoutedEventArgs e)
        {
            if (portDiscovery != null)
            {
                portDiscovery.Cancel();
            }
            CommonUtil.ClearConnectionPool();

            ServerInfoDAO serverInfoDAO = new ServerInfoDAO();
            if (CommonUtil.IsEmpty(serverInfo.Host))
            {
                CommonUtil.ShowError("Host is required");
                return;
            }
            if(this.keyfileRadioButton.IsChecked==true)
            {
                string keyPath = this.keypathTextBox.Text;
                if(!File.Exists(keyPath))
                {
                    CommonUtil.ShowError("Key File Path is not correct");
                    return;
                }
                // Rejects key files larger than 10 * 1024 * 1024 = 10,485,760 bytes; a file of
                // exactly that size passes.
                if(new FileInfo(keyPath).Length>10*1024*1024)
                {
                    CommonUtil.ShowError("Key File is too large");
                    return;
                }
                serverInfo.SftpLoginType = SftpLoginType.Keyfile;
                serverInfo.SftpKeyfilePath = keyPath;
            }
            else
            {
                serverInfo.SftpLoginType = SftpLoginType.Normal;
                serverInfo.SftpKeyfilePath ="";
            }
            if (CommonUtil.IsEmpty(serverInfo.DisplayName))
            {
                serverInfo.DisplayName = serverInfo.Host;
            }
            // Zero or negative ports become 22, so a form left at 0 saves as port 22.
            if (serverInfo.Port <= 0)
            {
                serverInfo.Port = 22;
            }
            serverInfoDAO.SaveOrUpdateServerInfo(serverInfo, CommonUtil.IsEmpty(serverInfo.ServerID));
            MainWindow parent = this.Owner as MainWindow;
            if (parent != null)
            {
                parent.Reload();
            }
            
            // The sync runs on a background thread, and any exception it throws is caught and
            // dropped, so the window closes without waiting for it.
            ThreadUtil.RunOnBackgroundThread(async () =>
            {
                try
                {
                    await  Tallenia.Services.SyncConnectionService.RunSync();
                }
                catch 
                {
                }
            });
            this.Close();
        }
        private void passwdTextBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.PasswordBox passwdBox = sender as System.Windows.Controls.PasswordBox;
            serverInfo.Password = passwdBox.Password;
        }
        private void sftpEncodingTextBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count <= 0)
            {
                return;
            }
            System.Windows.Controls.ComboBox comboBox = sender as System.Windows.Controls.ComboBox;
            if (comboBox == null)
            {
                return;
            }
            // The combo box lists display names, and EncodingUtil maps the selected position back
            // to an encoding name, so the list order and EncodingUtil's order must agree.
            string encodeName = EncodingUtil.GetEncodingNameAt(comboBox.SelectedIndex);
            this.serverInfo.ServerEncodingName = encodeName;
        }
        /// <summary>
        /// The null checks let this run while InitializeComponent is still building the window,
        /// when a radio button checked in markup can raise Checked before later named elements and
        /// serverInfo are assigned.
        /// </summary>
        private void normalRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (this.keyfileRadioButton != null)
            {
                this.keyfileRadioButton.IsChecked = false;
            }
            if (this.serverInfo != null)
            {
                this.serverInfo.SftpKeyfilePath = "";
            }
            if (this.passwdText != null)
            {
                this.passwdText.Text = "Password";
            }
            if (this.keypathText != null)
            {
                this.keypathText.Visibility = Visibility.Collapsed;
            }
            if (this.keypathContainer != null)
            {
                this.keypathContainer.Visibility = Visibility.Collapsed;
            }
        }

        private void keyfileRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (this.normalRadioButton != null)
            {
                this.normalRadioButton.IsChecked = false;
            }
            if (this.passwdText != null)
            {
                this.passwdText.Text = "Key Password";
            }
            if (this.keypathText != null)
            {
                this.keypathText.Visibility = Visibility.Visible;
            }
            if (this.keypathContainer != null)
            {
                this.keypathContainer.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Does nothing when the NetworkDiscovery setting is off. Otherwise it probes port 22 for
        /// the window's icon kind, and the callback merges each batch into a fresh list. For
        /// example, existing [A, B] plus found [B, C] gives [A, B, C], with duplicates decided by
        /// DiscoveryInfo.Equals.
        /// </summary>
        private void scanSftp()
        {
            if (!Properties.Settings.Default.NetworkDiscovery)
            {
                return;
            }
            this.portDiscovery = new PortDiscovery(this.serverInfo.IconType, new List<ushort>() {22 });
            this.portDiscovery.Discover((List<DiscoveryInfo> founds) =>
            {
                List<DiscoveryInfo> existsFounds = new List<DiscoveryInfo>();
                if (this.autoScanListBox.ItemsSource != null)
                {
                    List<DiscoveryInfo> existsFoundsTmp = this.autoScanListBox.ItemsSource as List<DiscoveryInfo>;
                    existsFounds.AddRange(existsFoundsTmp);
                }

                foreach (DiscoveryInfo discoveredInfo in founds)
                {
                    bool foundInExistsItems = false;
                    foreach (DiscoveryInfo item in existsFounds)
                    {
                        if (item.Equals(discoveredInfo))
                        {
                            foundInExistsItems = true;
                            break;
                        }
                    }
                    if (!foundInExistsItems)
                    {
                        existsFounds.Add(discoveredInfo);
                    }
                }

                // A new List is assigned because a plain List raises no change notifications, so
                // only replacing ItemsSource makes the list box show the merged items.
                this.autoScanListBox.ItemsSource = existsFounds;
            });
        }
        private void autoScanListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count <= 0)
            {
                return;
            }
            DiscoveryInfo discovered = e.AddedItems[0] as DiscoveryInfo;
            if (discovered == null)
            {
                return;
            }
            // The host box always shows the IP, but serverInfo.Host falls back to the computer
            // name when the IP is blank, so a hit without an IP is saved under its computer name.
            this.hostTextBox.Text = discovered.IP;
            this.dispTextBox.Text = discovered.ComputerName;
            this.portTextBox.Text = discovered.Port.ToString();
            this.serverInfo.DisplayName = discovered.ComputerName;
            if (string.IsNullOrWhiteSpace(discovered.IP))
            {
                this.serverInfo.Host = discovered.ComputerName;
            }
            else
            {
                this.serverInfo.Host = discovered.IP;
            }
            this.serverInfo.Port = discovered.Port;
        }

        /// <summary>
        /// This only fills the text box; the chosen path is checked for existence and size when the
        /// user saves.
        /// </summary>
        private void browseButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            if(fileDialog.ShowDialog()==true)
            {
                this.keypathTextBox.Text = fileDialog.FileName;
            }
        }

        /// <summary>
        /// Makes a non-empty remote path absolute: data/backup becomes /data/backup, while empty
        /// text and paths starting with / or ~ stay as they are.
        /// </summary>
        private void pathTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!CommonUtil.IsEmpty(pathTextBox.Text) && !pathTextBox.Text.StartsWith("/")
    && !pathTextBox.Text.StartsWith("~"))
            {
                pathTextBox.Text = "/" + pathTextBox.Text;
            }
        }
    }
}
