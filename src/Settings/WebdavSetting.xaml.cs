/*
 * Window for adding or editing a WebDAV or ownCloud server entry. A combined URL box is kept in
 * sync, in both directions, with separate fields for scheme (radio buttons), host, port and path.
 * splitHostUrl parses the URL into the fields, and combineHostUrl rebuilds the URL from them. The
 * suppressTextChangedEvent flag stops each direction from triggering the other. Saving reads host,
 * port and path straight from the text boxes, stores the entry, reloads the owning MainWindow and
 * starts a background sync. A new entry also starts a discovery on ports 80 and 443.
 */
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Utils;
using Tallenia.Utils.Discovery;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Tallenia.Settings
{
	/// <summary>
	/// WebdavSetting.xaml 的交互逻辑
	/// </summary>
	public partial class WebdavSetting : Window
	{
		/// <summary>
		/// True while one side of the URL/field sync writes to the other, so the TextChanged and
		/// Checked events this causes do not write back and recurse.
		/// </summary>
		bool suppressTextChangedEvent = false;

		private WebdavSetting()
        {

        }

		public WebdavSetting(IconType it, ServerInfo si)
		{
			InitializeComponent();
			// IconType and ProtocolType are set on the initial serverInfo before it may be
			// replaced. An edited entry therefore keeps its own stored values.
			this.serverInfo.IconType = it;
			quickConnBtn.Visibility = Visibility.Visible;
			if (it == IconType.Owncloud)
			{
				Title = "Owncloud";
				this.serverInfo.ProtocolType = ProtocolType.OwnCloud;
			}
			else if (it == IconType.Webdav)
			{
				Title = "WebDAV";
				this.serverInfo.ProtocolType = ProtocolType.WebDAV;
			}
			if (si != null)
			{
				quickConnBtn.Visibility = Visibility.Collapsed;
				this.serverInfo = si;
				this.DataContext = serverInfo;
				passwdTextBox.Password = serverInfo.Password;
				// Checking a radio button raises its Checked handler. That handler may change the
				// port text (443 or empty becomes 80, and the reverse for https) and rebuilds the
				// URL.
				if (serverInfo.WebdavType == WebdavType.Http)
				{
					httpRadioButton.IsChecked = true;
				}
				else if (serverInfo.WebdavType == WebdavType.Https)
				{
					httpsRadioButton.IsChecked = true;
				}
			}
			if (si == null)
			{
				scanWebdav();
			}
			this.Icon = new BitmapImage(SettingUtils.IconTypeToResourceUri(it));
		}

		private void cancelBtn_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		private void quickConnBtn_Click(object sender, RoutedEventArgs e)
		{
			this.serverInfo.IsQuickConnectServerInfo = true;
			saveBtn_Click(sender, e);
		}

		private void saveBtn_Click(object sender, RoutedEventArgs e)
		{
			ServerInfoDAO serverInfoDAO = new ServerInfoDAO();
			// Host is read from the text box directly instead of relying on the binding.
			serverInfo.Host = hostTextBox.Text;
			if (CommonUtil.IsEmpty(serverInfo.Host))
			{
				CommonUtil.ShowError("Host is required");
				return;
			}
			if (CommonUtil.IsEmpty(serverInfo.DisplayName))
			{
				serverInfo.DisplayName = serverInfo.Host;
			}
			if (this.httpRadioButton.IsChecked == true)
			{
				this.serverInfo.WebdavType = WebdavType.Http;
			}
			else if (this.httpsRadioButton.IsChecked == true)
			{
				this.serverInfo.WebdavType = WebdavType.Https;
			}
			if (serverInfo.Port <= 0)
			{
				serverInfo.Port = 80;
			}
			// An empty port box means 443 for https and 80 otherwise. Any other text goes through
			// ushort.Parse, so "8080" becomes 8080. Text that is not a number, or is out of range
			// such as "70000", shows "Port is wrong" and keeps the window open.
			try
			{
				if (CommonUtil.IsEmpty(portTextBox.Text))
				{
					if (serverInfo.WebdavType == WebdavType.Https)
					{
						serverInfo.Port = 443;
					}
					else
					{
						serverInfo.Port = 80;
					}
				}
				else
				{
					serverInfo.Port = ushort.Parse(portTextBox.Text);
				}
			}
			catch
			{
				CommonUtil.ShowError("Port is wrong");
				return;
			}
			// A leading slash is added when missing, so "dav" becomes "/dav". An empty path leaves
			// serverInfo.Path as it was.
			string path = pathTextBox.Text;
			if (CommonUtil.IsNotEmpty(path))
			{
				if (!path.StartsWith("/"))
				{
					path = "/" + path;
				}
				serverInfo.Path = path;
			}
			// Inserts when ServerID is empty, otherwise updates. The sync below ignores all
			// exceptions.
			serverInfoDAO.SaveOrUpdateServerInfo(serverInfo, CommonUtil.IsEmpty(serverInfo.ServerID));
			MainWindow mainWindow = this.Owner as MainWindow;
			if (mainWindow != null)
			{
				mainWindow.Reload();
			}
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
			this.Close();
		}

		/// <summary>
		/// PasswordBox is not bindable, so the password is copied into serverInfo by hand.
		/// </summary>
		private void passwdTextBox_PasswordChanged(object sender, RoutedEventArgs e)
		{
			System.Windows.Controls.PasswordBox pwd = sender as System.Windows.Controls.PasswordBox;
			serverInfo.Password = pwd.Password;
		}

		private void hosturlTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			if (suppressTextChangedEvent)
			{
				return;
			}
			splitHostUrl();
		}

		private void splitHostUrl()
		{
			try
			{
				suppressTextChangedEvent = true;
				if (CommonUtil.IsEmpty(hosturlTextBox.Text))
				{
					return;
				}
				Uri uri = new Uri(hosturlTextBox.Text);
				if (uri.Scheme.ToLower().Equals("http"))
				{
					httpRadioButton.IsChecked = true;
					httpsRadioButton.IsChecked = false;
				}
				else if (uri.Scheme.ToLower().Equals("https"))
				{
					httpRadioButton.IsChecked = false;
					httpsRadioButton.IsChecked = true;
				}
				if (!CommonUtil.IsEmpty(uri.AbsolutePath))
				{
					pathTextBox.Text = uri.AbsolutePath;
				}
				if (!CommonUtil.IsEmpty(uri.Host))
				{
					hostTextBox.Text = uri.Host;
				}
				if (uri.Port > 0)
				{
					portTextBox.Text = uri.Port.ToString();
				}
			}
			catch (Exception ex)
			{
				CommonUtil.LogDebug(ex);
			}
			finally
			{
				suppressTextChangedEvent = false;
			}
		}

		private void combineHostUrl()
		{
			try
			{
				suppressTextChangedEvent = true;
				string url = "";
				if (httpRadioButton.IsChecked == true)
				{
					url += "http://";
				}
				else if (httpsRadioButton.IsChecked == true)
				{
					url += "https://";
				}
				url += hostTextBox.Text;
				if (!CommonUtil.IsEmpty(portTextBox.Text))
				{
					if (httpRadioButton.IsChecked != true || !portTextBox.Text.Equals("80"))
					{
						if (httpsRadioButton.IsChecked != true || !portTextBox.Text.Equals("443"))
						{
							url = url + ":" + portTextBox.Text;
						}
					}
				}
				if (!CommonUtil.IsEmpty(pathTextBox.Text))
				{
					if (!pathTextBox.Text.StartsWith("/"))
					{
						url = url + "/" + pathTextBox.Text;
					}
					else
					{
						url += pathTextBox.Text;
					}
				}
				hosturlTextBox.Text = url;
			}
			catch (Exception ex)
			{
				CommonUtil.LogDebug(ex);
			}
			finally
			{
				suppressTextChangedEvent = false;
			}
		}

		/// <summary>
		/// Returns early while controls are still being created during load. Under suppression, as
		/// during splitHostUrl, it only unchecks the other button. Otherwise it changes the port
		/// only when it is 443 or empty, so a custom port is kept.
		/// </summary>
		private void httpRadioButton_Checked(object sender, RoutedEventArgs e)
		{
			if (httpsRadioButton == null || httpRadioButton == null)
			{
				return;
			}
			httpsRadioButton.IsChecked = false;
			if (suppressTextChangedEvent)
			{
				return;
			}
			if (portTextBox.Text.Equals("443") || CommonUtil.IsEmpty(portTextBox.Text))
			{
				portTextBox.Text = "80";
			}
			combineHostUrl();
		}

		private void httpsRadioButton_Checked(object sender, RoutedEventArgs e)
		{
			if (httpsRadioButton == null || httpRadioButton == null)
			{
				return;
			}
			httpRadioButton.IsChecked = false;
			if (suppressTextChangedEvent)
			{
				return;
			}
			if (portTextBox.Text.Equals("80") || CommonUtil.IsEmpty(portTextBox.Text))
			{
				portTextBox.Text = "443";
			}
			combineHostUrl();
		}

		private void hostTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			if (suppressTextChangedEvent)
			{
				return;
			}
			combineHostUrl();
		}

		private void pathTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			if (suppressTextChangedEvent)
			{
				return;
			}
			combineHostUrl();
		}

		private void portTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			if (suppressTextChangedEvent)
			{
				return;
			}
			// An empty port is refilled with the scheme's default. That assignment runs this
			// handler again once, which then sees non-empty text and only rebuilds the URL.
			if (CommonUtil.IsEmpty(portTextBox.Text))
			{
				if (httpsRadioButton.IsChecked == true)
				{
					portTextBox.Text = "443";
				}
				else
				{
					portTextBox.Text = "80";
				}
			}
			combineHostUrl();
		}

		/// <summary>
		/// Only runs when the NetworkDiscovery setting is on. Results are merged into the shown
		/// list as in the SMB window: existing items stay, and new ones are added only if no listed
		/// item is Equal to them.
		/// </summary>
		private void scanWebdav()
		{
			if (!Properties.Settings.Default.NetworkDiscovery)
			{
				return;
			}
			PortDiscovery portDiscovery = new PortDiscovery(serverInfo.IconType, new System.Collections.Generic.List<ushort> { 80, 443 });
			portDiscovery.Discover((System.Collections.Generic.List<DiscoveryInfo> founds) =>
			{
				List<DiscoveryInfo> list = new List<DiscoveryInfo>();
				if (autoScanListBox.ItemsSource != null)
				{
					List<DiscoveryInfo> shown = autoScanListBox.ItemsSource as List<DiscoveryInfo>;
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
			});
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
			// Unlike the SMB window, the host is always the IP with no fallback to the computer
			// name. These text assignments also rebuild the URL.
			hostTextBox.Text = discoveryInfo.IP;
			dispTextBox.Text = discoveryInfo.ComputerName;
			portTextBox.Text = discoveryInfo.Port.ToString();
			serverInfo.DisplayName = discoveryInfo.ComputerName;
			serverInfo.Host = discoveryInfo.IP;
			serverInfo.Port = discoveryInfo.Port;
			// Port 80 or 443 selects the matching scheme. Any other port leaves the radio buttons
			// as they are.
			if (discoveryInfo.Port == 80)
			{
				httpRadioButton.IsChecked = true;
				httpsRadioButton.IsChecked = false;
				return;
			}
			if (discoveryInfo.Port == 443)
			{
				httpRadioButton.IsChecked = false;
				httpsRadioButton.IsChecked = true;
				return;
			}
		}
	}
}
