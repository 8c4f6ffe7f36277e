/*
 * Lets the user create or edit an FTP server entry. The constructor fills the combo boxes and
 * radio buttons from an existing entry. For a new one, it instead starts a scan of port 21 whose
 * results fill a list the user can pick from. Change handlers copy each choice into serverInfo as
 * it is made. Save therefore only checks the host, fills defaults for display name and port,
 * stores the entry, reloads the owner window and starts a background sync. Save and cancel both
 * stop any running scan first.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Services;
using Tallenia.Utils;
using Tallenia.Utils.Discovery;

namespace Tallenia.Settings
{
    /// <summary>
    /// Interaction logic for FtpSetting.xaml
    /// </summary>
    public partial class FtpSetting : Window
    {
        /// <summary>
        /// Set only when scanFtp starts a scan and null otherwise, which is why save and cancel
        /// check it before calling Cancel.
        /// </summary>
        private PortDiscovery portDiscovery;
        /// <summary>
        /// A username equal to this marks an entry as a guest login, both when loading and when
        /// switching back to a normal login.
        /// </summary>
        private const string GUEST_USERNAME = "anonymous";
        private const string GUEST_PWD = "anonymous@email.com";

        private FtpSetting()
        {
        }

        /// <summary>
        /// The icon type sets the window icon and is stored on a new entry; si is null when adding
        /// a server and is the entry to edit otherwise.
        /// </summary>
        public FtpSetting(IconType it, ServerInfo si)
        {
            InitializeComponent();

            ftpEncodingComboBox.ItemsSource = EncodingUtil.GetEncodingDisplayNames();
            // Index 0 is the starting encoding for a new entry; an existing entry overrides it
            // below.
            ftpEncodingComboBox.SelectedIndex = 0;

            // These values go to the object held before si is checked; when si is given it
            // replaces that object, so they only shape a new entry.
            serverInfo.IconType = it;
            serverInfo.ProtocolType = ProtocolType.FTP;
            quickConnBtn.Visibility = Visibility.Visible;



            if (si != null)
            {
                // Quick connect is offered only for new entries.
                quickConnBtn.Visibility = Visibility.Collapsed;
                serverInfo = si;
                DataContext = serverInfo;
                // The password box is filled by hand because PasswordBox.Password does not take
                // part in the DataContext binding.
                passwdTextBox.Password = serverInfo.Password;

                ftpEncodingComboBox.SelectedIndex = EncodingUtil.GetIndexForName(si.ServerEncodingName);

                // FtpProtocal
                ftpProtocolComboBox.SelectedIndex = (int)si.FtpProtocolType;


                // TransMode
                if (si.FtpActiveMode)
                {
                    // Index 1 means active mode and index 0 means not active, matching
                    // transModeTextBox_SelectionChanged.
                    transModeComboBox.SelectedIndex = 1;
                }
                else
                {
                    transModeComboBox.SelectedIndex = 0;
                }
            }

            // Setting IsChecked fires the Checked handlers, which fill or clear the credential
            // fields; guest is selected only when the stored username is the guest one.
            if (si != null && GUEST_USERNAME.Equals(si.UserName))
            {
                normalRadioButton.IsChecked = false;
                guestRadioButton.IsChecked = true;
            }
            else
            {
                normalRadioButton.IsChecked = true;
                guestRadioButton.IsChecked = false;
            }

            // The network scan runs only when adding a server.
            if (si == null)
            {
                scanFtp();
            }

            Icon = new BitmapImage(SettingUtils.IconTypeToResourceUri(it));
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (portDiscovery != null)
            {
                portDiscovery.Cancel();
            }

            Close();
        }

        private void quickConnBtn_Click(object sender, RoutedEventArgs e)
        {
            // The entry is marked as quick-connect, then the normal save path runs, so the same
            // checks and defaults apply.
            serverInfo.IsQuickConnectServerInfo = true;
            saveBtn_Click(sender, e);
        }

        private void saveBtn_Click(object sender, RoutedEventArgs e)
        {
            if (portDiscovery != null)
            {
                portDiscovery.Cancel();
            }

            CommonUtil.ClearConnectionPool();

            ServerInfoDAO dao = new ServerInfoDAO();
            // Host is the only required field; without it an error is shown and the window stays
            // open without saving.
            if (CommonUtil.IsEmpty(serverInfo.Host))
            {
                CommonUtil.ShowError("Host is required");
                return;
            }

            if (CommonUtil.IsEmpty(serverInfo.DisplayName))
            {
                serverInfo.DisplayName = serverInfo.Host;
            }

            // A port of zero or below falls back to 21, the standard FTP control port.
            if (serverInfo.Port <= 0)
            {
                serverInfo.Port = 21;
            }

            // The second argument is true only when the entry has no ServerID yet.
            dao.SaveOrUpdateServerInfo(serverInfo, CommonUtil.IsEmpty(serverInfo.ServerID));

            MainWindow mainWindow = Owner as MainWindow;
            if (mainWindow != null)
            {
                mainWindow.Reload();
            }

            // The sync runs off the UI thread and any failure is swallowed, so Close runs right
            // away.
            ThreadUtil.RunOnBackgroundThread(async () =>
            {
                try { await SyncConnectionService.RunSync(); } catch { }
            });

            Close();
        }

        private void passwdTextBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            PasswordBox pwdBox = sender as PasswordBox;
            // Every change is copied into serverInfo because the password box has no binding.
            serverInfo.Password = pwdBox.Password;
        }

        private void guestRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Each control is checked for null before use, so the handler leaves alone any control
            // not yet created.
            if (usernameTextBox != null && passwdTextBox != null)
            {
                usernameTextBox.Text = GUEST_USERNAME;
                serverInfo.UserName = GUEST_USERNAME;

                passwdTextBox.Password = GUEST_PWD;
                serverInfo.Password = GUEST_PWD;
            }

            if (normalRadioButton != null)
            {
                normalRadioButton.IsChecked = false;
            }
        }

        private void normalRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Credentials are cleared only if they still hold the guest username, so a real
            // username the user typed is kept when switching to normal.
            if (usernameTextBox != null && passwdTextBox != null && GUEST_USERNAME.Equals(usernameTextBox.Text))
            {
                usernameTextBox.Text = "";
                serverInfo.UserName = "";

                passwdTextBox.Password = "";
                serverInfo.Password = "";
            }

            if (guestRadioButton != null)
            {
                guestRadioButton.IsChecked = false;
            }
        }

        private void ftpProtocolTextBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An empty AddedItems means the selection was cleared, so the stored protocol is left
            // unchanged.
            if (e.AddedItems.Count <= 0)
            {
                return;
            }

            ComboBox comboBox = sender as ComboBox;
            if (comboBox == null)
            {
                return;
            }

            // The index is cast straight to FtpProtocolType, so the item order in the box must
            // follow the enum values, as the constructor's reverse cast also assumes.
            serverInfo.FtpProtocolType = (FtpProtocolType)comboBox.SelectedIndex;
            // A custom port is kept, and only the default 21 (or none yet) is swapped. For example,
            // Implicit TLS on port 21 shows 990, and later choices leave 990 alone.
            if (serverInfo.Port != 21 && serverInfo.Port != 0)
            {
                return;
            }

            if (serverInfo.FtpProtocolType == FtpProtocolType.Plain)
            {
                portTextBox.Text = "21";
            }
            else if (serverInfo.FtpProtocolType == FtpProtocolType.ExplicitIfAvailable)
            {
                portTextBox.Text = "21";
            }
            else if (serverInfo.FtpProtocolType == FtpProtocolType.Explicit)
            {
                portTextBox.Text = "21";
            }
            else if (serverInfo.FtpProtocolType == FtpProtocolType.Implicit)
            {
                portTextBox.Text = "990";
            }
            // The port box updates the server only when it loses focus, which it never had here.
            portTextBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        private void ftpEncodingTextBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count <= 0)
            {
                return;
            }

            ComboBox comboBox = sender as ComboBox;
            if (comboBox == null)
            {
                return;
            }

            // The index maps through the same encoding list that filled the box in the
            // constructor.
            string encodingName = EncodingUtil.GetEncodingNameAt(comboBox.SelectedIndex);
            serverInfo.ServerEncodingName = encodingName;
        }

        private void transModeTextBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count <= 0)
            {
                return;
            }

            ComboBox comboBox = sender as ComboBox;
            if (comboBox == null)
            {
                return;
            }

            // Only index 0 turns active mode off; any other index turns it on.
            if (comboBox.SelectedIndex == 0)
            {
                serverInfo.FtpActiveMode = false;
            }
            else
            {
                serverInfo.FtpActiveMode = true;
            }
        }

        private void scanFtp()
        {
            // The user setting can switch discovery off, which leaves portDiscovery null.
            if (!Properties.Settings.Default.NetworkDiscovery)
            {
                return;
            }

            List<ushort> ports = new List<ushort> { 21 };
            portDiscovery = new PortDiscovery(serverInfo.IconType, ports);
            // Each callback merges its batch into the list already shown, with duplicates found
            // through DiscoveryInfo.Equals. For example, if the list holds A and B and a callback
            // brings B and C, the new list is A, B, C.
            portDiscovery.Discover(delegate (List<DiscoveryInfo> founds)
            {
                List<DiscoveryInfo> addedList = new List<DiscoveryInfo>();
                if (autoScanListBox.ItemsSource != null)
                {
                    List<DiscoveryInfo> fromList = autoScanListBox.ItemsSource as List<DiscoveryInfo>;
                    addedList.AddRange(fromList);
                }

                foreach (DiscoveryInfo newFound in founds)
                {
                    bool contains = false;
                    foreach (DiscoveryInfo dInfo in addedList)
                    {
                        if (dInfo.Equals(newFound))
                        {
                            contains = true;
                            break;
                        }
                    }

                    if (!contains)
                    {
                        addedList.Add(newFound);
                    }
                }

                // A new list is assigned instead of changing the old one, because a plain List
                // gives the ListBox no change notice.
                autoScanListBox.ItemsSource = addedList;
            });
        }

        private void autoScanListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count <= 0)
            {
                return;
            }

            DiscoveryInfo di = e.AddedItems[0] as DiscoveryInfo;
            if (di == null)
            {
                return;
            }

            // The boxes show the pick, and serverInfo is also set directly, because the port box
            // only pushes text to it when it loses focus.
            hostTextBox.Text = di.IP;
            dispTextBox.Text = di.ComputerName;
            portTextBox.Text = di.Port.ToString();
            serverInfo.DisplayName = di.ComputerName;
            // Without an IP, the computer name becomes the host.
            if (string.IsNullOrWhiteSpace(di.IP))
            {
                serverInfo.Host = di.ComputerName;
            }
            else
            {
                serverInfo.Host = di.IP;
            }
            serverInfo.Port = di.Port;
        }

        private void pathTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // A relative path gets a leading slash, so docs becomes /docs, while /docs, ~/docs and
            // an empty box stay as they are.
            if (!CommonUtil.IsEmpty(pathTextBox.Text) && !pathTextBox.Text.StartsWith("/") && !pathTextBox.Text.StartsWith("~"))
            {
                pathTextBox.Text = "/" + pathTextBox.Text;
            }
        }
    }
}
