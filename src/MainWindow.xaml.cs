/*
 * Drives the main explorer window: a sidebar tree of favorites, local drives and remote
 * connections beside one or two folder-list pages, plus the app bar commands around them. On load
 * it restores layout settings, fills the tree, opens both pages at the local root folder,
 * refreshes the account state and later starts the background task runner. Tree clicks, clipboard
 * commands, search and sharing go to the active page, which the frame mouse and focus handlers
 * switch. The tree also acts as a drag source for reordering favorites and connections, and as a
 * drop target for adding favorites and moving or copying files. A WMI watcher rebuilds the tree
 * when volumes come and go.
 */
using Microsoft.Web.WebView2.Wpf;
using ModernWpf.Controls;
using ModernWpf.Controls.Primitives;
using Tallenia.About;
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.FileTransfer;
using Tallenia.FileTransfer.Sync;
using Tallenia.FileTransfer.Worker;
using Tallenia.FolderList;
using Tallenia.Players;
using Tallenia.Players.AudioPlayer;
using Tallenia.Properties;
using Tallenia.Purchase;
using Tallenia.Services;
using Tallenia.Settings;
using Tallenia.Utils;
using Tallenia.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Management;
using System.Diagnostics;
using Windows.Storage;
using Windows.ApplicationModel.DataTransfer;
using System.Windows.Interop;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Threading;
using ModernWpf;
using Windows.Web;
using GroupItem = Tallenia.DAO.Model.GroupItem;

namespace Tallenia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Private data-object formats used only inside this window's tree: the dragged Favorite or
        /// ServerInfo is stored under one of these keys, and DragOver and Drop test for them to
        /// tell a reorder drag from a file drag that carries FileTransferClipboard formats.
        /// </summary>
        private const string DATAOBJ_REORDER_FAVORITE = "DATAOBJ_REORDER_FAVORITE";
        private const string DATAOBJ_REORDER_SERVERINFO = "DATAOBJ_REORDER_SERVERINFO";

        /// <summary>
        /// Mouse position where the current left-button press began. The value (-1, -1) means no
        /// press is being tracked; MouseMove sets it on the first pressed move and resets it when
        /// the button is released.
        /// </summary>
        private Point dragStartedPosition = new Point(-1, -1);
        /// <summary>
        /// Sidebar and dual-panel state. SidebarButton_Click and DualPanelButton_Click flip these
        /// flags and resize the grid columns to match; the dual-panel flag is also loaded from and
        /// saved to settings.
        /// </summary>
        private bool isSidebarHidden;
        private bool isDualPanelMode;

        /// <summary>
        /// Both pages are created in MainWindow_Loaded and stay null until then, so handlers that
        /// dereference them rely on the window having loaded.
        /// </summary>
        private FolderListPage primaryFolderListPage;
        private FolderListPage secondaryFolderListPage;

        /// <summary>
        /// Tree item whose context menu was opened last; the context menu handlers for Edit, Share
        /// and Delete act on it.
        /// </summary>
        private GroupItem rightClickGroupItem;
        /// <summary>
        /// Adorner that follows the cursor while a tree item is dragged; GiveFeedback moves it and
        /// it is removed and cleared once DoDragDrop returns.
        /// </summary>
        private DraggableAdorner draggableAdorner;
        /// <summary>
        /// Set once the pointer moves more than 10 pixels from the press point with the left button
        /// held; cleared when a move arrives with the button released.
        /// </summary>
        private bool isDragDropStarted;
        /// <summary>
        /// Listens for volume arrival and removal so the local-drive group in the tree stays
        /// current; started in the constructor and stopped and disposed in Window_Closed.
        /// </summary>
        private ManagementEventWatcher watcherDeviceChanged;
        /// <summary>
        /// Guards the left-button-up handler so a release only opens a connection when the press
        /// also started on a tree item.
        /// </summary>
        private bool isMouseClickedOnItem;

        /// <summary>
        /// The window registers itself with the shared window manager first and removes itself in
        /// Window_Closed, so each open window is tracked for its own lifetime.
        /// </summary>
        public MainWindow()
        {
            WindowManager.SharedManager().AddWindow(this);

            try {
                // The UI culture is set before InitializeComponent so resource lookups during
                // component setup already use the saved language; an unknown culture name throws,
                // is logged, and the default culture stays in place.
                System.Globalization.CultureInfo.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo(Properties.Settings.Default.LanguageCultureString);
            } catch (Exception ex) {
                CommonUtil.LogDebug(ex);
            }

            InitializeComponent();

            watcherDeviceChanged = new ManagementEventWatcher();
            // Win32_VolumeChangeEvent EventType 2 is volume arrival and 3 is removal, so only plug
            // and unplug events reach the handler.
            WqlEventQuery query = new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 2 or EventType = 3");
            watcherDeviceChanged.EventArrived += (object? s, EventArrivedEventArgs e) => {
                // WMI raises EventArrived off the UI thread, and LoadConnectionsOnTreeView
                // replaces the tree's ItemsSource, so the reload is sent to the main thread.
                ThreadUtil.RunOnMainThread(async () => {
                    await LoadConnectionsOnTreeView();
                });
            };
            watcherDeviceChanged.Query = query;
            // The query must be assigned before Start, since the watcher subscribes with whatever
            // query it holds at that moment.
            watcherDeviceChanged.Start();
        }

        /// <summary>
        /// Chooses among three states: logged in and purchased hides the subscription button and
        /// shows the connection summary; logged in without purchase shows the button and hides the
        /// summary; logged out also changes the account label to the login text.
        /// </summary>
        public void RefreshAccountDisplay()
        {
            if (AccountUtil.HasLogin() == true) {
                AccountButton.Label = LocalizationUtil.GetString("account");
                if (PurchaseUtil.IsPurchased() == true) {
                    SubscriptionButton.Visibility = System.Windows.Visibility.Collapsed;
                    ConnectionSummary.Visibility = System.Windows.Visibility.Visible;
                } else {
                    SubscriptionButton.Visibility = System.Windows.Visibility.Visible;
                    ConnectionSummary.Visibility = System.Windows.Visibility.Collapsed;
                }
            } else {
                AccountButton.Label = LocalizationUtil.GetString("account_login");
                SubscriptionButton.Visibility = System.Windows.Visibility.Visible;
                ConnectionSummary.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Rebuilds the tree and then re-selects the item that was selected before, matched by
        /// FavoriteID or ServerID because the rebuilt tree holds new GroupItem objects. Being async
        /// void, callers continue before the reload finishes.
        /// </summary>
        public async void Reload()
        {
            // Captured before the reload, since setting a new ItemsSource discards the current
            // selection.
            GroupItem? selectedGroupItem = ConnectionTreeView.SelectedItem as GroupItem;

            await LoadConnectionsOnTreeView();

            if (selectedGroupItem != null) {
                List<GroupInfo>? groups = ConnectionTreeView.ItemsSource as List<GroupInfo>;
                if (groups != null) {
                    // Favorites are compared only with favorite items and servers only with server
                    // items, so a favorite and a server with equal numeric IDs never match each
                    // other.
                    foreach (GroupInfo gi in groups) {
                        foreach (GroupItem item in gi.Items) {
                            if (selectedGroupItem.Favorite != null && item.Favorite != null && selectedGroupItem.Favorite.FavoriteID == item.Favorite.FavoriteID) {
                                item.Selected = true;
                                // Leaves only the inner loop; the outer loop still scans the
                                // remaining groups, so each group can mark at most one matching
                                // item.
                                break;
                            }

                            if (selectedGroupItem.ServerInfo != null && item.ServerInfo != null && selectedGroupItem.ServerInfo.ServerID == item.ServerInfo.ServerID) {
                                item.Selected = true;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Load order matters: commands are bound first, layout settings applied, the tree filled,
        /// then both folder pages created, because later handlers dereference the pages. The
        /// background runner is started last.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            BindingCommands();

            // Only the IconAndText style shows labels; any other stored value falls back to
            // icon-only, and the matching menu item is checked so the menu reflects the setting.
            if (Properties.Settings.Default.AppBarStyle == (int)AppBarStyle.IconAndText) {
                CommandBar.DefaultLabelPosition = CommandBarDefaultLabelPosition.Bottom;
                IconAndTextMenuItem.IsChecked = true;
            } else {
                CommandBar.DefaultLabelPosition = CommandBarDefaultLabelPosition.Collapsed;
                IconOnlyMenuItem.IsChecked = true;
            }

            isDualPanelMode = Properties.Settings.Default.DualPanelMode;
            if (isDualPanelMode) {
                // Widening columns 3 and 4 to a 4-pixel strip and a 5-star column shows the second
                // panel; DualPanelButton_Click sets both to zero to hide it again.
                ContentGrid.ColumnDefinitions[3].Width = new GridLength(4, GridUnitType.Pixel);
                ContentGrid.ColumnDefinitions[4].Width = new GridLength(5, GridUnitType.Star);
                DualPanelButton.Label = LocalizationUtil.GetString("menu_single_panel");
            } else {
                DualPanelButton.Label = LocalizationUtil.GetString("menu_dual_panels");
            }

            // The tree is filled before the pages exist, so a volume event during this await
            // cannot reach the pages through this method.
            await LoadConnectionsOnTreeView();

            ServerInfoDAO dao = new ServerInfoDAO();
            ServerInfo localServerInfo = dao.GetLocalServerInfo();
            Metadata rootFolderMetadata = WrapperHelper.GetWrapper(localServerInfo).GetRootFolderMetadata();

            // Both pages open at the same local root folder and share its ServerInfo and Metadata
            // objects; only the primary page starts active, so commands go to it until the user
            // clicks or focuses the secondary frame.
            primaryFolderListPage = new FolderListPage(localServerInfo, rootFolderMetadata);
            primaryFolderListPage.Active = true;
            PrimaryFrame.Content = primaryFolderListPage;

            secondaryFolderListPage = new FolderListPage(localServerInfo, rootFolderMetadata);
            SecondaryFrame.Content = secondaryFolderListPage;

            // The account display is drawn from the current state first and the validation calls
            // are awaited afterwards.
            RefreshAccountDisplay();
            await AccountUtil.ValidateAccountStatus();
            await AccountUtil.checkAccountLink();

            SyncInfoDAO syncInfoDAO = new SyncInfoDAO();
            // Called on every window load, before the background runner is scheduled.
            syncInfoDAO.ResetBadSync();

            RunBackgroundWorker();

        }

        /// <summary>
        /// Saved bounds are restored only when a Top value other than 0.0 was stored, so a first
        /// run keeps the default placement; a saved maximized state takes precedence over the
        /// stored position and size. Any exception is ignored and the defaults remain.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            try {
                if (Properties.Settings.Default.Top != 0.0) {
                    if (Properties.Settings.Default.Maximized == true) {
                        this.WindowState = System.Windows.WindowState.Maximized;
                    } else {
                        this.Top = Properties.Settings.Default.Top;
                        this.Left = Properties.Settings.Default.Left;
                        this.Height = Properties.Settings.Default.Height;
                        this.Width = Properties.Settings.Default.Width;
                    }
                }
            } catch {

            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            try {
                // When the window closes maximized only the flag is written, so the last
                // normal-state bounds from an earlier session are kept for the next restore.
                if (this.WindowState == System.Windows.WindowState.Maximized) {
                    Properties.Settings.Default.Maximized = true;
                } else {
                    Properties.Settings.Default.Top = this.Top;
                    Properties.Settings.Default.Left = this.Left;
                    Properties.Settings.Default.Height = this.Height;
                    Properties.Settings.Default.Width = this.Width;
                    Properties.Settings.Default.Maximized = false;
                }

                Properties.Settings.Default.Save();
            } catch {

            }

            // The watcher is stopped and released after settings are saved and regardless of
            // whether saving failed, since that block swallows its exceptions.
            watcherDeviceChanged.Stop();
            watcherDeviceChanged.Dispose();
            WindowManager.SharedManager().RemoveWindow(this);
        }

        /// <summary>
        /// The task runner is not started directly; the start is handed to the dispatcher's Delay
        /// helper with 5000, so it runs after the window has finished loading.
        /// </summary>
        private void RunBackgroundWorker()
        {
            this.Dispatcher.Delay(5000, new Action(() =>
            {
                BackgroundWorker.SharedInstance().RunAndScheduleTasks();
            }));
        }

        private void ConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            MenuFlyout mf = (MenuFlyout)this.Resources["ConnectionAppBarFlyoutMenu"];
            mf.Placement = FlyoutPlacementMode.Bottom;
            mf.ShowAt((AppBarButton)sender);
        }

        /// <summary>
        /// Opens the new connection dialog modally, owned by this window so it stays above it.
        /// </summary>
        private void NewConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            NewServerConnection newServerConnectionDialog = new NewServerConnection();
            newServerConnectionDialog.Owner = this;

            // The opacity animation runs from 0 to 1 over 0.4 seconds and is started before
            // ShowDialog, which blocks until the dialog closes.
            DoubleAnimation fadeInAnimation = new DoubleAnimation();
            fadeInAnimation.From = 0;
            fadeInAnimation.To = 1;
            fadeInAnimation.Duration = new Duration(TimeSpan.FromSeconds(0.4));
            newServerConnectionDialog.BeginAnimation(UIElement.OpacityProperty, fadeInAnimation);

            newServerConnectionDialog.ShowDialog();
        }

        /// <summary>
        /// Manual sync is available only after purchase; otherwise the purchase window opens and
        /// nothing is synced.
        /// </summary>
        private void SyncConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            if (PurchaseUtil.IsPurchased() == false) {
                PurchaseUtil.ShowPurchaseWindow(this);
                return;
            }

            // The sync runs on a background thread and any exception it throws is discarded, so a
            // failed sync gives no feedback here.
            ThreadUtil.RunOnBackgroundThread(async () => {
                try {
                    await SyncConnectionService.RunSyncIgnoreSetting(true);
                } catch {
                }

            });
        }

        /// <summary>
        /// Toggles the second panel by resizing grid columns 3 and 4, updates the button label to
        /// name the other mode, and persists the new mode at once.
        /// </summary>
        private void DualPanelButton_Click(object sender, RoutedEventArgs e)
        {
            if (isDualPanelMode == true) {
                ContentGrid.ColumnDefinitions[3].Width = new GridLength(0, GridUnitType.Pixel);
                ContentGrid.ColumnDefinitions[4].Width = new GridLength(0, GridUnitType.Pixel);
                isDualPanelMode = false;
                DualPanelButton.Label = LocalizationUtil.GetString("menu_dual_panels");
                Properties.Settings.Default.DualPanelMode = isDualPanelMode;
                Properties.Settings.Default.Save();
            } else {
                ContentGrid.ColumnDefinitions[3].Width = new GridLength(4, GridUnitType.Pixel);
                ContentGrid.ColumnDefinitions[4].Width = new GridLength(5, GridUnitType.Star);
                isDualPanelMode = true;
                DualPanelButton.Label = LocalizationUtil.GetString("menu_single_panel");
                Properties.Settings.Default.DualPanelMode = isDualPanelMode;
                Properties.Settings.Default.Save();
            }

            // Both breadcrumb bars are rebuilt because the width available to each page changes
            // with the layout.
            primaryFolderListPage.BuildBreadCrumbNavigation();
            secondaryFolderListPage.BuildBreadCrumbNavigation();
        }

        /// <summary>
        /// Hides the sidebar by collapsing column 0 and its 4-pixel column 1 to zero width, and
        /// restores them to 200 and 4 pixels; this state is not saved.
        /// </summary>
        private void SidebarButton_Click(object sender, RoutedEventArgs e)
        {
            if (isSidebarHidden == true) {
                ContentGrid.ColumnDefinitions[0].Width = new GridLength(200, GridUnitType.Pixel);
                ContentGrid.ColumnDefinitions[1].Width = new GridLength(4, GridUnitType.Pixel);
                isSidebarHidden = false;
            } else {
                ContentGrid.ColumnDefinitions[0].Width = new GridLength(0, GridUnitType.Pixel);
                ContentGrid.ColumnDefinitions[1].Width = new GridLength(0, GridUnitType.Pixel);
                isSidebarHidden = true;
            }
        }

        private void SettingButton_Click(object sender, RoutedEventArgs e)
        {
            // The settings dialog receives a callback that reloads both pages, so changes made
            // there are reflected in both panels.
            AppGlobalSetting setting = new AppGlobalSetting(new Action(() => {
                primaryFolderListPage.LoadContents();
                secondaryFolderListPage.LoadContents();
            }));
            setting.Owner = this;
            setting.ShowDialog();
        }

        /// <summary>
        /// Uses the shared transfer window: shows it when hidden, otherwise only brings it to the
        /// front.
        /// </summary>
        private void FileTransferButton_Click(object sender, RoutedEventArgs e)
        {
            FileTransferWindow fileTransferWindow = FileTransferWindow.SharedInstance();
            if (fileTransferWindow.IsVisible == false) {
                fileTransferWindow.Show();
            } else {
                fileTransferWindow.Activate();
            }
        }

        /// <summary>
        /// Builds the three sidebar groups in a fixed order: favorites, local drives, remote
        /// connections. The favorites and connections groups appear only when they hold items; the
        /// local group is always added. It then updates the connection summary and always returns
        /// true.
        /// </summary>
        private async Task<bool> LoadConnectionsOnTreeView()
        {
            List<GroupItem> favGroupItems = new List<GroupItem>();
            FavoriteDAO favDAO = new FavoriteDAO();

            List<Favorite> favorites = favDAO.GetAllFavorites();
            foreach (Favorite fav in favorites) {
                favGroupItems.Add(new GroupItem(fav));
            }

            GroupInfo favGroup = new GroupInfo();
            favGroup.GroupID = GroupInfo.FAVORITES_GROUP_ID;
            favGroup.GroupName = Tallenia.Utils.LocalizationUtil.GetString("favorites");
            favGroup.Items = favGroupItems;

            ServerInfoDAO dao = new ServerInfoDAO();

            // Local drives are read asynchronously, unlike favorites and remote servers, which are
            // read synchronously.
            List<ServerInfo> localDriveServers = await dao.GetLocalDriveServerInfos();
            List<GroupItem> localGroupItems = new List<GroupItem>();
            foreach (ServerInfo si in localDriveServers) {
                localGroupItems.Add(new GroupItem(si));
            }

            GroupInfo localGroup = new GroupInfo();
            localGroup.GroupID = GroupInfo.LOCAL_GROUP_ID;
            localGroup.GroupName = Tallenia.Utils.LocalizationUtil.GetString("connection_list_local_group");
            localGroup.Items = localGroupItems;

            List<ServerInfo> remoteServers = dao.GetRemoteServerInfos();
            List<GroupItem> remoteGroupItems = new List<GroupItem>();
            foreach (ServerInfo si in remoteServers) {
                // Remote servers whose protocol is not supported are left out of the tree and of
                // the summary count.
                if (CommonUtil.IsSupportProtocol(si) == true) {
                    remoteGroupItems.Add(new GroupItem(si));
                }
            }

            GroupInfo connectionGroup = new GroupInfo();
            connectionGroup.GroupID = GroupInfo.CONNECTIONS_GROUP_ID;
            connectionGroup.GroupName = Tallenia.Utils.LocalizationUtil.GetString("serverlist_connections");
            connectionGroup.Items = remoteGroupItems;

            List<GroupInfo> groups = new List<GroupInfo>();
            // With no favorites the first group is the local one, so callers must not assume a
            // fixed index for any group.
            if (favGroupItems.Count > 0) {
                groups.Add(favGroup);
            }

            groups.Add(localGroup);

            if (remoteGroupItems.Count > 0) {
                groups.Add(connectionGroup);
            }

            ConnectionTreeView.ItemsSource = groups;

            // Counts above one use the plural label and zero or one use the singular label; for
            // example 3 servers give "3" followed by the connections text, 1 server "1" followed
            // by the connection text.
            int remoteConnCount = remoteGroupItems.Count;
            if (remoteConnCount > 1) {
                ConnectionSummary.Content = string.Format("{0} {1}", remoteConnCount, Tallenia.Utils.LocalizationUtil.GetString("serverlist_connections"));
            } else {
                ConnectionSummary.Content = string.Format("{0} {1}", remoteConnCount, Tallenia.Utils.LocalizationUtil.GetString("settings_header_section_title_connection"));
            }
            
            // The result is always true; the method is awaited only for its side effects.
            return await Task.FromResult<bool>(true);
        }

        /// <summary>
        /// Marks that the press began on a tree item; the matching button-up handler consumes this
        /// flag.
        /// </summary>
        private void ConnectionTreeViewItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isMouseClickedOnItem = true;
        }

        /// <summary>
        /// Opens the clicked sidebar item in a folder page when the release follows a press on a
        /// tree item; group headers do nothing.
        /// </summary>
        private void ConnectionTreeViewItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!isMouseClickedOnItem) {
                return;
            }

            isMouseClickedOnItem = false;

            TreeViewItem item = (TreeViewItem)sender;

            object data = item.DataContext;

            // Group header clicks are ignored.
            if (data is GroupInfo) {
            } else if (data is GroupItem) {
                GroupItem groupItem = (GroupItem)data;

                ServerInfo serverInfo = null;
                Metadata metadata = null;

                // A server item opens at the root folder its wrapper reports; when no wrapper is
                // found, metadata stays null and the click is ignored.
                if (groupItem.ServerInfo != null) {
                    serverInfo = groupItem.ServerInfo;

                    IWrapper wrapper = WrapperHelper.GetWrapper(serverInfo);
                    if (wrapper != null) {
                        metadata = wrapper.GetRootFolderMetadata();
                    }
                } else if (groupItem.Favorite != null) {
                    Favorite favorite = groupItem.Favorite;
                    metadata = favorite.Metadata;
                    serverInfo = ServerInfoDAO.GetServerInfoFromServerID(favorite.ServerID);
                }

                // Either value missing means there is nothing to open, so the page is left as it
                // was.
                if (serverInfo == null || metadata == null) {
                    return;
                }

                // In dual-panel mode the active page receives the folder; in single-panel mode it
                // always goes to the primary page. Loading comes before pushing onto the page's
                // navigation stack.
                if (isDualPanelMode == true) {
                    if (secondaryFolderListPage.Active == true) {
                        secondaryFolderListPage.LoadContents(serverInfo, metadata);
                        secondaryFolderListPage.PushNavItemIntoStack(serverInfo, metadata);

                    } else {
                        primaryFolderListPage.LoadContents(serverInfo, metadata);
                        primaryFolderListPage.PushNavItemIntoStack(serverInfo, metadata);
                    }
                } else {
                    primaryFolderListPage.LoadContents(serverInfo, metadata);
                    primaryFolderListPage.PushNavItemIntoStack(serverInfo, metadata);
                }
            }
        }

        /// <summary>
        /// Picks the context menu for the item under the pointer and remembers the item for the
        /// menu handlers. Favorites get the favorite menu; remote servers get the connection menu,
        /// with a Share entry when QR sharing supports their protocol. Local drives and group
        /// headers get no menu assigned here.
        /// </summary>
        private void ConnectionTreeViewItem_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem item = (TreeViewItem)sender;
            object data = item.DataContext;

            if (data is GroupItem) {
                rightClickGroupItem = (GroupItem)data;

                ContextMenu contextMenu = null;
                if (rightClickGroupItem.Favorite != null) {
                    contextMenu = this.Resources["FavoriteContextMenu"] as ContextMenu;

                } else if (rightClickGroupItem.ServerInfo != null && rightClickGroupItem.ServerInfo.ProtocolType != ProtocolType.Local) {
                    if (QrcodeShowWindow.IsSupportConnectionShareViaQRCode(rightClickGroupItem.ServerInfo.ProtocolType) == true) {
                        contextMenu = this.Resources["ConnectionContextMenuWithShare"] as ContextMenu;
                    } else {
                        contextMenu = this.Resources["ConnectionContextMenu"] as ContextMenu;
                    }
                }

                if (contextMenu != null) {
                    item.ContextMenu = contextMenu;
                }
            }
        }

        /// <summary>
        /// Opens the server settings editor for the remembered item; favorite items have no
        /// ServerInfo and are ignored.
        /// </summary>
        private void ConnectionContextMenu_Edit(object sender, RoutedEventArgs e)
        {
            if (rightClickGroupItem != null) {
                ServerInfo? serverInfo = rightClickGroupItem.ServerInfo;
                if (serverInfo != null) {
                    SettingUtils.ShowEditServerSettings(serverInfo, this);
                }
            }
        }

        /// <summary>
        /// Opens the QR code window in share mode for the server of the item last right-clicked,
        /// modally and owned by this window.
        /// </summary>
        private void ConnectionContextMenu_Share(object sender, RoutedEventArgs e)
        {
            
            QrcodeShowWindow shareWindow = new QrcodeShowWindow();
            shareWindow.Owner = this;
            shareWindow.qrcodeShowType = QrcodeShowWindow.QrcodeShowType.Share;
            ServerInfo? serverInfo = rightClickGroupItem.ServerInfo;
            shareWindow.connectionServerInfo = serverInfo;

            shareWindow.ShowDialog();
        }

        /// <summary>
        /// Deletes a remote connection after the user confirms with Yes. The server record is
        /// removed, a Google Drive wrapper is also logged out, a background sync runs, and the tree
        /// is reloaded.
        /// </summary>
        private void ConnectionContextMenu_Delete(object sender, RoutedEventArgs e)
        {
            if (rightClickGroupItem == null) {
                return;
            }

            ServerInfo? serverInfo = rightClickGroupItem.ServerInfo;
            if (serverInfo != null) {
                if (MessageBox.Show(String.Format(LocalizationUtil.GetString("server_remove_connection_message"), serverInfo.DisplayName), LocalizationUtil.GetString("detail_delete"), MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes) {
                    ServerInfoDAO dao = new ServerInfoDAO();
                    dao.DeleteServerInfo(serverInfo);

                    // Only Google Drive connections get an explicit logout when their record is
                    // deleted.
                    if (serverInfo.ProtocolType == ProtocolType.GoogleDrive) {
                        GoogleDriveWrapper googleDriveWrapper = new GoogleDriveWrapper(serverInfo);
                        googleDriveWrapper.Logout();
                    }

                    // The sync is started on a background thread and not awaited, and its
                    // exceptions are discarded; the tree reload does not wait for it.
                    ThreadUtil.RunOnBackgroundThread(async () => {
                        try {
                            await SyncConnectionService.RunSync();
                        } catch {
                        }
                    });

                    Reload();
                }
            }   
        }

        /// <summary>
        /// Removes the favorite behind the last right-clicked item and reloads the tree; server
        /// items have no Favorite and are ignored.
        /// </summary>
        private void FavoriteContextMenu_Delete(object sender, RoutedEventArgs e)
        {
            if (rightClickGroupItem != null) {
                Favorite? favorite = rightClickGroupItem.Favorite;
                if (favorite != null) {
                    FavoriteDAO favDao = new FavoriteDAO();
                    favDao.UnfavoriteItem(favorite);

                    Reload();
                }
            }
        }

        #region Bind Commands

        /// <summary>
        /// Attaches the window's routed commands to their handlers. Each call adds new bindings, so
        /// it is called once, from MainWindow_Loaded.
        /// </summary>
        private void BindingCommands()
        {
            CommandBinding listViewCommandBinding = new CommandBinding(Commands.ListViewCommand, ListViewCommand_Executed);
            this.CommandBindings.Add(listViewCommandBinding);

            CommandBinding gridViewCommandBinding = new CommandBinding(Commands.GridViewCommand, GridViewCommand_Executed);
            this.CommandBindings.Add(gridViewCommandBinding);

            CommandBinding refreshCommandBinding = new CommandBinding(Commands.RefreshCommand, RefreshCommand_Executed);
            this.CommandBindings.Add(refreshCommandBinding);

            CommandBinding copyCommandBinding = new CommandBinding(Commands.CopyCommand, CopyCommand_Executed);
            this.CommandBindings.Add(copyCommandBinding);

            CommandBinding cutCommandBinding = new CommandBinding(Commands.CutCommand, CutCommand_Executed);
            this.CommandBindings.Add(cutCommandBinding);

            CommandBinding pasteCommandBinding = new CommandBinding(Commands.PasteCommand, PasteCommand_Executed);
            this.CommandBindings.Add(pasteCommandBinding);
        }

        /// <summary>
        /// View mode changes apply to both pages so they stay in the same mode.
        /// </summary>
        private void ListViewCommand_Executed(object sender, RoutedEventArgs e)
        {
            primaryFolderListPage.SwitchToListView();
            secondaryFolderListPage.SwitchToListView();
        }

        private void GridViewCommand_Executed(object sender, RoutedEventArgs e)
        {
            primaryFolderListPage.SwitchToGridView();
            secondaryFolderListPage.SwitchToGridView();
        }

        /// <summary>
        /// Refresh, copy, cut and paste act only on the secondary page when it is active and on the
        /// primary page otherwise.
        /// </summary>
        private void RefreshCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (secondaryFolderListPage.Active == true) {
                secondaryFolderListPage.LoadContents();
            } else {
                primaryFolderListPage.LoadContents();
            }
        }

        private void CopyCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (secondaryFolderListPage.Active == true) {
                secondaryFolderListPage.CopyToClipboard();
            } else {
                primaryFolderListPage.CopyToClipboard();
            }
        }

        private void CutCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (secondaryFolderListPage.Active == true) {
                secondaryFolderListPage.CutToClipboard();
            } else {
                primaryFolderListPage.CutToClipboard();
            }
        }

        private void PasteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (secondaryFolderListPage.Active == true) {
                secondaryFolderListPage.PasteFromClipboard();
            } else {
                primaryFolderListPage.PasteFromClipboard();
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// The four frame handlers keep exactly one page active by setting one flag true and the
        /// other false on click or focus.
        /// </summary>
        private void PrimaryFrame_MouseDown(object sender, MouseButtonEventArgs e)
        {
            primaryFolderListPage.Active = true;
            secondaryFolderListPage.Active = false;
        }

        private void PrimaryFrame_GotFocus(object sender, RoutedEventArgs e)
        {
            primaryFolderListPage.Active = true;
            secondaryFolderListPage.Active = false;
        }

        private void SecondaryFrame_MouseDown(object sender, MouseButtonEventArgs e)
        {
            primaryFolderListPage.Active = false;
            secondaryFolderListPage.Active = true;
        }

        private void SecondaryFrame_GotFocus(object sender, RoutedEventArgs e)
        {
            primaryFolderListPage.Active = false;
            secondaryFolderListPage.Active = true;
        }

        /// <summary>
        /// Sort choices are forwarded with the same sender to both pages so both panels use the
        /// same sort type and order.
        /// </summary>
        private void SortByItem_Click(object sender, RoutedEventArgs e)
        {
            primaryFolderListPage.ContextMenu_SortByTypeItemClick(sender, e);
            secondaryFolderListPage.ContextMenu_SortByTypeItemClick(sender, e);
        }

        private void OrderByItem_Click(object sender, RoutedEventArgs e)
        {
            primaryFolderListPage.ContextMenu_SortByOrderItemClick(sender, e);
            secondaryFolderListPage.ContextMenu_SortByOrderItemClick(sender, e);
        }

        #endregion

        /// <summary>
        /// Every text change cancels pending thumbnail fetches. Clearing the box to an empty string
        /// ends the search and reloads the active page's normal contents; other text only runs a
        /// search on submit.
        /// </summary>
        private void SearchBox_TextChanged(ModernWpf.Controls.AutoSuggestBox sender, ModernWpf.Controls.AutoSuggestBoxTextChangedEventArgs args)
        {
            ThumbnailUtil.CancelFetchThumbnail();

            if ("".Equals(sender.Text)) {
                SearchUtil.StopSearching();

                FolderListPage activeFolderListPage = ActiveFolderList();
                if (activeFolderListPage != null) {
                    activeFolderListPage.LoadContents();
                }
            }
        }

        /// <summary>
        /// Returns the primary page unless it is inactive and the secondary is active, so when both
        /// flags are false the primary page is used.
        /// </summary>
        private FolderListPage ActiveFolderList()
        {
            FolderListPage folderListPage = primaryFolderListPage;
            if (primaryFolderListPage.Active == false && secondaryFolderListPage.Active == true) {
                folderListPage = secondaryFolderListPage;
            }

            return folderListPage;
        }

        private void SearchBox_SuggestionChosen(ModernWpf.Controls.AutoSuggestBox sender, ModernWpf.Controls.AutoSuggestBoxSuggestionChosenEventArgs args)
        {
        }

        /// <summary>
        /// Stops any running search first, then searches from the folder currently shown in the
        /// active page with the submitted text.
        /// </summary>
        private async void SearchBox_QuerySubmitted(ModernWpf.Controls.AutoSuggestBox sender, ModernWpf.Controls.AutoSuggestBoxQuerySubmittedEventArgs args)
        {
            SearchUtil.StopSearching();

            FolderListPage activeFolderListPage = ActiveFolderList();

            ServerInfo serverInfo = activeFolderListPage.ServerInfoForThisFolder;
            Metadata metadata = activeFolderListPage.MetadataForThisFolder;

            await SearchUtil.StartSearch(serverInfo, metadata, activeFolderListPage, args.QueryText);
        }

        /// <summary>
        /// The two menu items act as a pair: each sets the label position, persists the style and
        /// checks itself while unchecking the other.
        /// </summary>
        private void IconAndTextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            CommandBar.DefaultLabelPosition = CommandBarDefaultLabelPosition.Bottom;
            Properties.Settings.Default.AppBarStyle = (int)AppBarStyle.IconAndText;
            Properties.Settings.Default.Save();

            IconAndTextMenuItem.IsChecked = true;
            IconOnlyMenuItem.IsChecked = false;
        }

        private void IconOnlyMenuItem_Click(object sender, RoutedEventArgs e)
        {
            CommandBar.DefaultLabelPosition = CommandBarDefaultLabelPosition.Collapsed;
            Properties.Settings.Default.AppBarStyle = (int)AppBarStyle.IconOnly;
            Properties.Settings.Default.Save();

            IconAndTextMenuItem.IsChecked = false;
            IconOnlyMenuItem.IsChecked = true;
        }

        /// <summary>
        /// Shows or activates the shared audio player only while audio is playing; otherwise a
        /// message tells the user nothing is playing.
        /// </summary>
        private void NowPlayingButton_Click(object sender, RoutedEventArgs e)
        {
            if (NowPlaying.IsPlayingAudio() == true) {
                AudioPlayerWindow audioPlayerWindow = AudioPlayerWindow.SharedInstance();
                if (audioPlayerWindow.IsVisible == false) {
                    audioPlayerWindow.Show();
                } else {
                    audioPlayerWindow.Activate();
                }
            } else {
                MessageBox.Show(LocalizationUtil.GetString("now_playing_empty"), LocalizationUtil.GetString("audioplayer_now_playing"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Each new window is independent, with its own pages, its own volume watcher and its own
        /// registration with the window manager.
        /// </summary>
        private void NewWindow_Click(object sender, RoutedEventArgs e)
        {
            MainWindow mainWindow = new MainWindow();
            mainWindow.Show();
        }

        /// <summary>
        /// Opens PowerShell for the folder currently shown in the active page.
        /// </summary>
        private void PowerShell_Click(object sender, RoutedEventArgs e)
        {
            FolderListPage activeFolderListPage = ActiveFolderList();
            if (activeFolderListPage != null) {
                CommonUtil.OpenPowerShell(activeFolderListPage.ServerInfoForThisFolder, activeFolderListPage.MetadataForThisFolder);
            }
        }

        /// <summary>
        /// Sets the drag adorner's text and the item's highlight while something is dragged over a
        /// tree item; an empty string is used when no rule applies. Header hover highlights only
        /// the favorites group; reorder drags show a bottom line only on items of the same kind;
        /// file drags react only over favorites.
        /// </summary>
        private void ConnectionTreeViewItem_DragOver(object sender, DragEventArgs e)
        {
            TreeViewItem? item = sender as TreeViewItem;
            if (item == null) {
                return;
            }

            string desc = null;

            // Only the favorites header is highlighted and offered add-to-favorites; other group
            // headers get no highlight or text here.
            if (item.DataContext is GroupInfo) {
                GroupInfo groupInfo = item.DataContext as GroupInfo;
                if (groupInfo.GroupID.Equals(GroupInfo.FAVORITES_GROUP_ID)) {
                    SolidColorBrush mouseOverBrush = this.FindResource("MouseOverBGColorBrush") as SolidColorBrush;
                    if (mouseOverBrush != null) {
                        if (!item.Background.Equals(mouseOverBrush)) {
                            item.Background = mouseOverBrush;
                            item.BorderBrush = mouseOverBrush;
                        }
                    }

                    desc = LocalizationUtil.GetString("add_to_favorites");
                }
            } else if (item.DataContext is GroupItem) {
                GroupItem groupItem = item.DataContext as GroupItem;
                IDataObject data = e.Data;

                // The text is set for any item, but the bottom line appears only on favorites for
                // a favorite reorder and only on servers for a server reorder.
                if (data.GetDataPresent(DATAOBJ_REORDER_FAVORITE, false)) {
                    if (groupItem.Favorite != null) {
                        groupItem.BottomLineVisibility = System.Windows.Visibility.Visible;
                    }

                    desc = LocalizationUtil.GetString("folder_list_sort_to_here");
                } else if (data.GetDataPresent(DATAOBJ_REORDER_SERVERINFO, false)) {
                    if (groupItem.ServerInfo != null) {
                        groupItem.BottomLineVisibility = System.Windows.Visibility.Visible;
                    }

                    desc = LocalizationUtil.GetString("folder_list_sort_to_here");
                } else if (data.GetDataPresent(FileTransferClipboard.DATAOBJ_METADATAS, false)) {
                    ServerInfo serverInfo = data.GetData(FileTransferClipboard.DATAOBJ_SERVER_INFO) as ServerInfo;
                    List<Metadata> metadatas = data.GetData(FileTransferClipboard.DATAOBJ_METADATAS) as List<Metadata>;
                    bool isDir = false;
                    // Adding to favorites is offered only when exactly one item is dragged and it
                    // is a folder; several items or a single file never count as a folder here.
                    if (metadatas.Count == 1 && metadatas[0].IsDir) {
                        isDir = true;
                    }

                    if (groupItem.Favorite != null) {
                        Point point = e.GetPosition(item);
                        // The bottom zone is the last 10 pixels of the item: for an item 32 pixels
                        // high, Y = 25 gives 7 and counts as the line, Y = 15 gives 17 and counts
                        // as dropping into the item.
                        if (Math.Abs(item.ActualHeight - point.Y) < 10) {
                            // Drag to bottom line.
                            if (isDir) {
                                if (groupItem.BottomLineVisibility != System.Windows.Visibility.Visible) {
                                    groupItem.BottomLineVisibility = System.Windows.Visibility.Visible;
                                    item.ClearValue(Control.BackgroundProperty);
                                    item.ClearValue(Control.BorderBrushProperty);
                                }

                                desc = LocalizationUtil.GetString("add_to_favorites");
                            }
                        } else {
                            // Move/copy into the favorite item.
                            SolidColorBrush mouseOverBrush = this.FindResource("MouseOverBGColorBrush") as SolidColorBrush;
                            if (mouseOverBrush != null) {
                                if (!item.Background.Equals(mouseOverBrush)) {
                                    item.Background = mouseOverBrush;
                                    item.BorderBrush = mouseOverBrush;
                                    groupItem.BottomLineVisibility = System.Windows.Visibility.Hidden;
                                }
                            }

                            Metadata favoriteMetadata = groupItem.Favorite.Metadata;
                            // Same server means the drop moves the items into the favorite folder;
                            // a different server means they are copied. Drop uses the same
                            // ServerID comparison.
                            if (groupItem.Favorite.ServerID.Equals(serverInfo.ServerID)) {
                                desc = string.Format("{0} {1}", LocalizationUtil.GetString("localfolder_move"), favoriteMetadata.Name);
                            } else {
                                desc = string.Format("{0} {1}", LocalizationUtil.GetString("copy_to"), favoriteMetadata.Name);
                            }
                        }
                    }
                }
            }

            // A null text is turned into an empty string so the adorner always receives a string.
            if (desc == null) {
                desc = "";
            }

            DraggableAdorner.Description = desc;
            e.Handled = true;
        }

        /// <summary>
        /// Undoes whatever DragOver set on the item: the bottom line, the highlight brushes and the
        /// adorner text.
        /// </summary>
        private void ConnectionTreeViewItem_DragLeave(object sender, DragEventArgs e)
        {
            TreeViewItem? item = sender as TreeViewItem;
            if (item == null) {
                return;
            }

            GroupItem? groupItem = item.DataContext as GroupItem;
            if (groupItem != null) {
                groupItem.BottomLineVisibility = System.Windows.Visibility.Hidden;
            }

            item.ClearValue(Control.BackgroundProperty);
            item.ClearValue(Control.BorderBrushProperty);
            DraggableAdorner.Description = "";

            e.Handled = true;
        }

        /// <summary>
        /// Handles drops on the tree. On a group header a dragged folder becomes a favorite. On an
        /// item, the bottom zone of a favorite adds a folder favorite right after it, its inner
        /// zone moves or copies files into it, and reorder data moves a favorite or server just
        /// after the target.
        /// </summary>
        private void ConnectionTreeViewItem_Drop(object sender, DragEventArgs e)
        {
            TreeViewItem? item = sender as TreeViewItem;
            if (item == null) {
                return;
            }

            // The hover highlight is cleared first because no DragLeave follows a drop on the same
            // item.
            item.ClearValue(Control.BackgroundProperty);
            item.ClearValue(Control.BorderBrushProperty);

            IDataObject data = e.Data;

            // Any group header accepts this drop, not only the favorites header, and only the
            // first dragged item is considered; it becomes a folder favorite only if it is a
            // directory.
            if (item.DataContext is GroupInfo) {
                if (data.GetDataPresent(FileTransferClipboard.DATAOBJ_METADATAS, false)) {
                    ServerInfo serverInfo = data.GetData(FileTransferClipboard.DATAOBJ_SERVER_INFO) as ServerInfo;
                    List<Metadata> metadatas = data.GetData(FileTransferClipboard.DATAOBJ_METADATAS) as List<Metadata>;
                    if (metadatas.Count > 0) {
                        Metadata metadata = metadatas[0];
                        if (metadata.IsDir) {
                            Favorite favorite = new Favorite();
                            favorite.Metadata = metadata;
                            favorite.ServerID = serverInfo.ServerID;
                            favorite.ProtocolType = serverInfo.ProtocolType;
                            favorite.Type = FavoriteType.Folder;

                            FavoriteDAO favDAO = new FavoriteDAO();
                            favDAO.FavoriteItem(favorite, serverInfo);

                            Reload();
                        }
                    }
                }
            } else if (item.DataContext is GroupItem) {
                // The bottom line is hidden on the target before deciding, since DragOver may have
                // shown it.
                GroupItem clickedGroupItem = item.DataContext as GroupItem;
                clickedGroupItem.BottomLineVisibility = System.Windows.Visibility.Hidden;

                Point point = e.GetPosition(item);
                // The same 10-pixel bottom-zone test as in DragOver decides between inserting
                // after the favorite and dropping into it.
                double actualHeightDiff = Math.Abs(item.ActualHeight - point.Y);

                if (data.GetDataPresent(FileTransferClipboard.DATAOBJ_METADATAS, false)) {
                    ServerInfo serverInfo = data.GetData(FileTransferClipboard.DATAOBJ_SERVER_INFO) as ServerInfo;
                    List<Metadata> metadatas = data.GetData(FileTransferClipboard.DATAOBJ_METADATAS) as List<Metadata>;

                    if (actualHeightDiff < 10) {
                        if (clickedGroupItem.Favorite != null) {
                            // The new favorite takes the target's SortID plus one: dropping below
                            // a favorite with SortID 4 stores the new one with SortID 5. Only the
                            // first dragged item is used, and only if it is a folder.
                            long newSortID = clickedGroupItem.Favorite.SortID + 1;

                            if (metadatas.Count > 0) {
                                Metadata metadata = metadatas[0];
                                if (metadata.IsDir) {
                                    Favorite favorite = new Favorite();
                                    favorite.Metadata = metadata;
                                    favorite.ServerID = serverInfo.ServerID;
                                    favorite.ProtocolType = serverInfo.ProtocolType;
                                    favorite.Type = FavoriteType.Folder;
                                    favorite.SortID = newSortID;

                                    FavoriteDAO favDAO = new FavoriteDAO();
                                    favDAO.FavoriteItem(favorite, serverInfo);

                                    Reload();
                                }
                            }
                        }
                    } else {
                        if (clickedGroupItem.Favorite != null) {
                            // The favorite's server can be missing; the drop then ends early
                            // without marking the event handled.
                            ServerInfo favoriteServerInfo = ServerInfoDAO.GetServerInfoFromServerID(clickedGroupItem.Favorite.ServerID);
                            if (favoriteServerInfo == null) {
                                return;
                            }

                            Metadata favoriteMetadata = clickedGroupItem.Favorite.Metadata;
                            List<Metadata> newMetadatas = new List<Metadata>();
                            // On the same server, items that are the target folder or one of
                            // its parent folders are skipped; this covers dropping a folder onto
                            // itself or onto one of its subfolders.
                            foreach (Metadata metadata in metadatas) {
                                if (serverInfo.ServerID.Equals(favoriteServerInfo.ServerID)) {
                                    // Trailing separators are trimmed before building the prefix:
                                    // dragging "/a/b/" toward favorite "/a/b/c" gives prefix
                                    // "/a/b/", which matches, so the item is skipped; dragging
                                    // "/a/bc" gives "/a/bc/", which does not match "/a/b/c", so it
                                    // is kept.
                                    string itemPath = metadata.Path.TrimEnd('/', '\\');
                                    if (favoriteMetadata.Path == metadata.Path || favoriteMetadata.Path.StartsWith(itemPath + "/", StringComparison.Ordinal) || favoriteMetadata.Path.StartsWith(itemPath + "\\", StringComparison.Ordinal)) {
                                        continue;
                                    }
                                }

                                newMetadatas.Add(metadata);
                            }

                            // The transfer starts only if something remains after the skips; the
                            // source page's callback from the data object is passed along, and the
                            // transfer window is then shown.
                            if (newMetadatas.Count > 0) {
                                Action<bool> callback = data.GetData(FileTransferClipboard.DATAOBJ_CALLBACK) as Action<bool>;
                                FileTransferUtil.HandleInternalFileDrop(newMetadatas, serverInfo, callback, favoriteMetadata, favoriteServerInfo, null);
                                ShowFileTransferWindow();
                            }
                        }
                    }
                } else if (data.GetDataPresent(DATAOBJ_REORDER_FAVORITE, false)) {
                    // Moves the dragged favorite to just after the target by giving it the
                    // target's SortID plus one and saving that order; the data object holds the
                    // dragged Favorite under the reorder key.
                    if (clickedGroupItem.Favorite != null) {
                        long newSortID = clickedGroupItem.Favorite.SortID + 1;
                        Favorite favorite = data.GetData(DATAOBJ_REORDER_FAVORITE) as Favorite;
                        favorite.SortID = newSortID;

                        FavoriteDAO favDAO = new FavoriteDAO();
                        favDAO.SortFavoriteItem(favorite);

                        Reload();
                    }
                } else if (data.GetDataPresent(DATAOBJ_REORDER_SERVERINFO, false)) {
                    if (clickedGroupItem.ServerInfo != null) {
                        // Servers are reordered the same way, SortID plus one after the target;
                        // unlike favorites, a background sync is then started, not awaited and
                        // with its exceptions discarded.
                        int newSortID = clickedGroupItem.ServerInfo.SortID + 1;
                        ServerInfo serverInfo = data.GetData(DATAOBJ_REORDER_SERVERINFO) as ServerInfo;
                        serverInfo.SortID = newSortID;

                        ServerInfoDAO serverInfoDAO = new ServerInfoDAO();
                        serverInfoDAO.SortServerInfo(serverInfo);


                        ThreadUtil.RunOnBackgroundThread(async () => {
                            try {
                                await SyncConnectionService.RunSync();
                            } catch {
                            }
                        });

                        Reload();
                    }
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Starts a reorder drag from a tree item. The first pressed move records the start point;
        /// a later move more than 10 pixels away on either axis starts the drag, for example from
        /// (100, 100) to (100, 112). Releasing the button resets the start point and the flag.
        /// </summary>
        private void ConnectionTreeviewItem_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) {
                // The comparison with the (-1, -1) marker distinguishes the first pressed move
                // from later ones; the first only records the point and returns.
                if (dragStartedPosition.X == -1 && dragStartedPosition.Y == -1) {
                    dragStartedPosition = e.GetPosition(this);
                    return;
                } else {
                    Point endPosition = e.GetPosition(this);
                    double diffX = Math.Abs(endPosition.X - dragStartedPosition.X);
                    double diffY = Math.Abs(endPosition.Y - dragStartedPosition.Y);

                    if (diffX > 10 || diffY > 10) {
                        isDragDropStarted = true;
                    }
                }
            } else if (e.LeftButton == MouseButtonState.Released) {
                dragStartedPosition = new Point(-1, -1);
                isDragDropStarted = false;
            }

            // Group headers and local drives are never dragged: a header has no GroupItem, and
            // local servers return before any data object is made.
            if (isDragDropStarted) {
                TreeViewItem? treeViewItem = sender as TreeViewItem;
                if (treeViewItem == null) {
                    return;
                }

                GroupItem? groupItem = null;
                if (treeViewItem.DataContext is GroupItem) {
                    groupItem = treeViewItem.DataContext as GroupItem;
                }

                if (groupItem == null) {
                    return;
                }

                DataObject dataObject = null;
                if (groupItem.Favorite != null) {
                    dataObject = new DataObject();
                    dataObject.SetData(DATAOBJ_REORDER_FAVORITE, groupItem.Favorite, false);
                } else if (groupItem.ServerInfo != null) {
                    if (groupItem.ServerInfo.ProtocolType == ProtocolType.Local) {
                        return;
                    }

                    dataObject = new DataObject();
                    dataObject.SetData(DATAOBJ_REORDER_SERVERINFO, groupItem.ServerInfo, false);
                }

                if (dataObject != null) {
                    // The adorner is added to the tree's adorner layer before the drag begins and
                    // shows the item's icon; its thumbnail, text and item count are set through
                    // the DraggableAdorner type, with the count set to -1 for these drags.
                    AdornerLayer layer = AdornerLayer.GetAdornerLayer(ConnectionTreeView);
                    draggableAdorner = new DraggableAdorner(ConnectionTreeView);

                    layer.Add(draggableAdorner);

                    if (groupItem.Favorite != null) {
                        DraggableAdorner.Thumbnail = groupItem.Favorite.Icon;
                    } else if (groupItem.ServerInfo != null) {
                        DraggableAdorner.Thumbnail = groupItem.ServerInfo.Icon;
                    }

                    DraggableAdorner.NumberOfItems = -1;

                    // DoDragDrop blocks until the drop or cancel finishes, so the adorner is
                    // removed only after DragOver and Drop have run.
                    DragDrop.DoDragDrop(ConnectionTreeView, dataObject, DragDropEffects.Move);

                    if (draggableAdorner != null) {
                        layer.Remove(draggableAdorner);
                        draggableAdorner = null;
                    }
                }
            }
        }

        /// <summary>
        /// During a drag the adorner is moved to the cursor: the screen position is converted to
        /// tree view coordinates and the adorner is arranged there at its desired size.
        /// </summary>
        private void ConnectionTreeView_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            if (draggableAdorner != null) {
                Point mouseDraggingPoint = CursorUtil.GetCursorPosition();

                Point pt = ConnectionTreeView.PointFromScreen(mouseDraggingPoint);
                draggableAdorner.Arrange(new Rect(pt, draggableAdorner.DesiredSize));
                draggableAdorner.InvalidateVisual();
            }
        }

        /// <summary>
        /// Same show-or-activate logic as the file transfer button, used after a file drop on a
        /// favorite starts a transfer.
        /// </summary>
        private void ShowFileTransferWindow()
        {
            FileTransferWindow fileTransferWindow = FileTransferWindow.SharedInstance();
            if (fileTransferWindow.IsVisible == false) {
                fileTransferWindow.Show();
            } else {
                fileTransferWindow.Activate();
            }
        }

        /// <summary>
        /// Share helper for this window, created on first share by EnsureDataTransferManager and
        /// kept for the window's lifetime.
        /// </summary>
        private DataTransferManagerHelper dtmHelper;
        /// <summary>
        /// Creates the share helper lazily and only once, subscribing OnDataRequested a single
        /// time. It is bound to this window's handle, so each window shares its own items.
        /// </summary>
        private void EnsureDataTransferManager()
        {
            if (dtmHelper == null) {
                IntPtr hwnd = new WindowInteropHelper(this).Handle;

                dtmHelper = new DataTransferManagerHelper(hwnd);
                DataTransferManager dataTransferManager = dtmHelper.DataTransferManager;
                dataTransferManager.DataRequested += OnDataRequested;
            }
        }

        /// <summary>
        /// Items and title handed to the share UI; ShareButton_Click refills them before each share
        /// and OnDataRequested reads them when the system asks for data.
        /// </summary>
        private List<IStorageItem> filesToShare;
        private string shareTitle = "";
        
        /// <summary>
        /// Called by the share UI after ShowShareUI; it copies whatever the last share click
        /// collected into the request.
        /// </summary>
        private void OnDataRequested(DataTransferManager sender, DataRequestedEventArgs args)
        {
            DataPackage requestData = args.Request.Data;
            requestData.Properties.Title = shareTitle;
            requestData.SetStorageItems(filesToShare);
        }

        /// <summary>
        /// Shares the selected files of the active page through the Windows share UI. Folders make
        /// the whole share fail, local files are shared from their own path, and remote files are
        /// shared from the local cache, downloading first when the cache is out of date. Any
        /// exception is logged and the share is dropped.
        /// </summary>
        public async void ShareButton_Click(object sender, RoutedEventArgs e)
        {
            try {
                if (CommonUtil.IsWindows10OrLater() == false) {
                    CommonUtil.ShowError(LocalizationUtil.GetString("folder_list_share_file_requires_windows10_or_later"));
                    return;
                }

                FolderListPage activeFolderListPage = ActiveFolderList();

                ServerInfo serverInfo = activeFolderListPage.ServerInfoForThisFolder;
                List<Metadata> selectedMetadatas = activeFolderListPage.GetSelectedItems();
                // An empty or null selection shows an error and nothing is shared.
                if (selectedMetadatas == null || selectedMetadatas.Count <= 0) {
                    CommonUtil.ShowError(LocalizationUtil.GetString("folder_list_please_select_file_to_share"));
                    return;
                }

                ThumbnailUtil.CancelFetchThumbnail();

                // The list is created once and cleared on each click, so the previous share's
                // files never carry over.
                if (filesToShare == null) {
                    filesToShare = new List<IStorageItem>();
                }

                filesToShare.Clear();
                shareTitle = "";

                // All items are checked for folders before any file is resolved, so a single
                // folder in the selection stops the share with an error.
                foreach (Metadata metadata in selectedMetadatas) {
                    if (metadata.IsDir) {
                        CommonUtil.ShowError(LocalizationUtil.GetString("folderlist_cannot_share_folder"));
                        return;
                    }
                }

                foreach (Metadata metadata in selectedMetadatas) {
                    // Local files are shared from their own path, converted to Windows format; the
                    // title collects each name followed by two spaces, for example "a.txt  b.png
                    // ".
                    if (serverInfo.ProtocolType == ProtocolType.Local) {
                        StorageFile file = await StorageFile.GetFileFromPathAsync(PathUtil.ConvertToWindowsPathFormat(metadata.Path));
                        shareTitle += metadata.Name + "  ";
                        filesToShare.Add(file);
                        continue;
                    }

                    Metadata localCacheMetadata = metadata.LocalCacheMeta;
                    // Remote files are shared from their cache copy; when the cache is out of date
                    // the file is downloaded into it first with a progress dialog owned by this
                    // window.
                    if (CacheUtil.CheckCacheOutOfDate(metadata)) {
                        IWrapper wrapper = WrapperHelper.GetWrapper(serverInfo);
                        DownloadProgressDialog downloadProgressDialog = new DownloadProgressDialog(metadata, wrapper);
                        downloadProgressDialog.Owner = Window.GetWindow(this);
                        // The progress callback posts each update to the window's dispatcher, so
                        // the dialog is changed on the UI thread whichever thread reports
                        // progress.
                        Task<ResultType> downloadTask = wrapper.DownloadServerFileToLocalFileAsync(metadata, localCacheMetadata, delegate (long finished, long total)
                        {
                            this.Dispatcher.InvokeAsync(() => {
                                downloadProgressDialog.UpdateProgress(finished, total);
                            }, DispatcherPriority.Normal);
                        });

                        downloadProgressDialog.Show();

                        // The dialog is shown before awaiting the download so it appears while the
                        // download runs.
                        ResultType result = await downloadTask;
                        if (result.Success == false) {
                            if (result.Exception != null && result.Exception.Message != null) {
                                CommonUtil.ShowError(result.Exception.Message);
                            } else {
                                CommonUtil.ShowError(LocalizationUtil.GetString("err_download_failure"));
                            }

                            // A failed download removes the partial cache file and stops the whole
                            // share, so files collected earlier in this click are not shared
                            // either.
                            CommonUtil.DeleteFileQuietly(localCacheMetadata.Path);
                            return;
                        }

                        // A cancelled download leaves this file out but the loop continues with
                        // the remaining selection.
                        if (wrapper.IsCancellationRequested == false) {
                            StorageFile fileToShare = await StorageFile.GetFileFromPathAsync(PathUtil.ConvertToWindowsPathFormat(localCacheMetadata.Path));
                            shareTitle += metadata.Name + "  ";
                            filesToShare.Add(fileToShare);
                        }

                        downloadProgressDialog.Close();
                    } else {
                        StorageFile fileToShare = await StorageFile.GetFileFromPathAsync(PathUtil.ConvertToWindowsPathFormat(localCacheMetadata.Path));
                        shareTitle += metadata.Name + "  ";
                        filesToShare.Add(fileToShare);
                    }
                }

                // The share UI opens only when at least one file was collected; the share helper
                // is created on first use.
                if (filesToShare.Count > 0) {
                    EnsureDataTransferManager();
                    dtmHelper.ShowShareUI();
                }
            } catch (Exception ex) {
                CommonUtil.LogDebug(ex);
            }
        }

        /// <summary>
        /// Shows the account details window when logged in and the login window otherwise, modally.
        /// </summary>
        private void AccountButton_Click(object sender, RoutedEventArgs e)
        {
            Window win;

            if (AccountUtil.HasLogin() == true) {
                win = new AccountInfoWindow();
            } else {
                win = new LoginWindow();
            }

            win.ShowDialog();
        }

        private void SubscriptionButton_Click(object sender, RoutedEventArgs e)
        {
            PurchaseUtil.ShowPurchaseWindow(this);
        }

        private void UserGuideButton_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute is required for a URL to open in the default browser, since .NET
            // Core and later default it to false.
            ProcessStartInfo processStartInfo = new ProcessStartInfo(CommonUtil.GetWebsite() + "/tallenia/help/windows/index.html") { UseShellExecute = true };
            Process.Start(processStartInfo);
        }

        /// <summary>
        /// Opens the about window modally, owned by this window.
        /// </summary>
        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            AboutWindow about = new AboutWindow();
            about.Owner = this;
            about.ShowDialog();
        }
    }
}
