/*
 * Window for adding or editing an SMB server entry, with a Redfish variant that uses port 20445 in
 * place of 445. An existing ServerInfo pre-fills the form and becomes the DataContext. A new entry
 * starts a background network discovery, and its results fill a list that the user can pick from.
 * Saving checks the host, fills in a default display name and port, stores the entry through
 * ServerInfoDAO, reloads the owning MainWindow and starts a background sync. The guest and normal
 * radio buttons swap the credentials between the fixed guest pair and blank fields.
 */
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Utils;
using Tallenia.Utils.Discovery;
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Tallenia.Settings
{
	/// <summary>
	/// SmbSetting.xaml 的交互逻辑
	/// </summary>
	public partial class SmbSetting : Window
	{
		/// <summary>
		/// Filled in by the guest radio button, and also used in the constructor to recognise an
		/// existing entry as a guest login.
		/// </summary>
		private const string GUEST_USERNAME = "guest";
		private const string GUEST_PWD = "guest";
		/// <summary>
		/// Set only by scanSmb, which creates at most one of the two: portdis for Redfish, smbdis
		/// otherwise. Both stay null when editing an entry or when discovery is disabled.
		/// </summary>
		PortDiscovery portdis = null;
		SmbDiscovery smbdis = null;

		private SmbSetting()
        {

        }

		public SmbSetting(IconType it, ServerInfo si)
		{
			InitializeComponent();
			// For Redfish the port box always shows 20445. A new entry also gets the "redfish"
			// username and port on serverInfo.
			if (it == IconType.Redfish)
			{
				portTextBox.Text = "20445";
				notesText.Visibility = Visibility.Visible;
				if (si == null)
				{
					usernameTextBox.Text = "redfish";
					serverInfo.UserName = "redfish";
					serverInfo.Port = 20445;
				}
			}
			quickConnBtn.Visibility = Visibility.Visible;
			// When editing, the passed object replaces serverInfo. IconType is assigned after this
			// replacement, so the stored entry takes the icon type passed in.
			if (si != null)
			{
				quickConnBtn.Visibility = Visibility.Collapsed;
				this.serverInfo = si;
				this.DataContext = serverInfo;
				// Setting Password raises PasswordChanged, which copies the value back into
				// serverInfo.
				passwdTextBox.Password = serverInfo.Password;
			}
			serverInfo.IconType = it;
			if (si == null)
			{
				serverInfo.ProtocolType = ProtocolType.SMB;
			}
			// Guest mode is recognised only by the username "guest". Setting IsChecked raises the
			// Checked handlers, which rewrite or clear the credentials.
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
			if (si == null)
			{
				scanSmb();
			}
			this.Icon = new BitmapImage(SettingUtils.IconTypeToResourceUri(it));
		}

		private void cancelBtn_Click(object sender, RoutedEventArgs e)
		{
			if(portdis != null)
            {
				portdis.Cancel();
            }
			if(smbdis != null)
            {
				smbdis.Cancel();
            }
			Close();
		}

		private void quickConnBtn_Click(object sender, RoutedEventArgs e)
		{
			serverInfo.IsQuickConnectServerInfo = true;
			saveBtn_Click(sender, e);
		}

		private void saveBtn_Click(object sender, RoutedEventArgs e)
		{
			if (portdis != null)
			{
				portdis.Cancel();
			}
			if (smbdis != null)
			{
				smbdis.Cancel();
			}
			// Discovery is cancelled before validation, so the list stops changing even if the
			// host check keeps the window open.
			CommonUtil.ClearConnectionPool();
			ServerInfoDAO serverInfoDAO = new ServerInfoDAO();
			if (CommonUtil.IsEmpty(serverInfo.Host))
			{
				CommonUtil.ShowError("Host is required");
				return;
			}
			if (CommonUtil.IsEmpty(serverInfo.DisplayName))
			{
				serverInfo.DisplayName = serverInfo.Host;
			}
			// A port of zero or less falls back to the protocol default: 20445 for Redfish,
			// otherwise 445.
			if (serverInfo.Port <= 0)
			{
				if (serverInfo.IconType == IconType.Redfish)
				{
					serverInfo.Port = 20445;
				}
				else
				{
					serverInfo.Port = 445;
				}
			}
			// The second argument is true when ServerID is empty, meaning the entry is inserted
			// rather than updated.
			serverInfoDAO.SaveOrUpdateServerInfo(serverInfo, CommonUtil.IsEmpty(serverInfo.ServerID));
			MainWindow mainWindow = Owner as MainWindow;
			if (mainWindow != null)
			{
				mainWindow.Reload();
			}
			// The sync is fire-and-forget and swallows every exception, so the window closes no
			// matter how the sync ends.
			ThreadUtil.RunOnBackgroundThread(async () =>
			{
				try
				{
					await Services.SyncConnectionService.RunSync();
				}
				catch
				{
				}
			});
			Close();
		}

		/// <summary>
		/// The password of a PasswordBox is not a bindable dependency property, so it is copied
		/// into serverInfo by hand.
		/// </summary>
		private void passwdTextBox_PasswordChanged(object sender, RoutedEventArgs e)
		{
			System.Windows.Controls.PasswordBox pwd = sender as System.Windows.Controls.PasswordBox;
			serverInfo.Password = pwd.Password;
		}

		/// <summary>
		/// The null checks cover the event firing while the XAML is still loading, before later
		/// controls exist.
		/// </summary>
		private void guestRadioButton_Checked(object sender, RoutedEventArgs e)
		{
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
			// Credentials are cleared only if they still hold the guest username, so a typed
			// username survives the switch.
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

		/// <summary>
		/// Does nothing when the NetworkDiscovery setting is off. Redfish probes port 20445 only;
		/// everything else uses SMB discovery.
		/// </summary>
		private void scanSmb()
		{
			if (!Properties.Settings.Default.NetworkDiscovery)
			{
				return;
			}
			if (serverInfo.IconType == IconType.Redfish)
			{
				portdis = new PortDiscovery(serverInfo.IconType, new System.Collections.Generic.List<ushort> { 20445 });
				portdis.Discover((System.Collections.Generic.List<DiscoveryInfo> founds) =>
				{
					ShowDiscoveryResult(founds);
				});
				return;
			}
			smbdis = new SmbDiscovery(serverInfo.IconType);
			smbdis.Discover((System.Collections.Generic.List<DiscoveryInfo> founds) =>
			{
				ShowDiscoveryResult(founds);
			});
		}

		/// <summary>
		/// Merges new results into the list already shown. For example, shown [A,B] and found [B,C]
		/// give [A,B,C]. Duplicates within one batch are also dropped, because the list grows while
		/// it is checked. Assigning a new List makes the ListBox refresh.
		/// </summary>
		private void ShowDiscoveryResult(System.Collections.Generic.List<DiscoveryInfo> founds)
		{
			System.Collections.Generic.List<DiscoveryInfo> list = new System.Collections.Generic.List<DiscoveryInfo>();
			if (autoScanListBox.ItemsSource != null)
			{
				System.Collections.Generic.List<DiscoveryInfo> shown = autoScanListBox.ItemsSource as System.Collections.Generic.List<DiscoveryInfo>;
				list.AddRange(shown);
			}
			foreach (DiscoveryInfo discoveryInfo in founds)
			{
				bool alreadyListed = false;
				foreach (DiscoveryInfo di in list)
				{
					if (di.Equals(discoveryInfo))
					{
						alreadyListed = true;
						break;
					}
				}
				if (!alreadyListed)
				{
					list.Add(discoveryInfo);
				}
			}
			autoScanListBox.ItemsSource = list;
		}

		private void autoScanListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			if (e.AddedItems.Count <= 0)
			{
				return;
			}
			DiscoveryInfo discoveryInfo = e.AddedItems[0] as DiscoveryInfo;
			if (discoveryInfo == null)
			{
				return;
			}
			// The text boxes show the computer name, but serverInfo.Host prefers the IP and falls
			// back to the name only when the IP is blank.
			hostTextBox.Text = discoveryInfo.ComputerName;
			dispTextBox.Text = discoveryInfo.ComputerName;
			portTextBox.Text = discoveryInfo.Port.ToString();
			serverInfo.DisplayName = discoveryInfo.ComputerName;
			if (string.IsNullOrWhiteSpace(discoveryInfo.IP))
			{
				serverInfo.Host = discoveryInfo.ComputerName;
			}
			else
			{
				serverInfo.Host = discoveryInfo.IP;
			}
			serverInfo.Port = discoveryInfo.Port;
		}
	}
}
