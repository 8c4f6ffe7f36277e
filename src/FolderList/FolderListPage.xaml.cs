using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Exceptions;
using Tallenia.FileTransfer;
using Tallenia.FileTransfer.Sync;
using Tallenia.PhotoGallery;
using Tallenia.Players.AudioPlayer;
using Tallenia.Services;
using Tallenia.Utils;
using Tallenia.Wrappers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using static Tallenia.FileTransfer.FileTransferClipboard;

namespace Tallenia.FolderList
{
    /// <summary>
    /// One file panel of the main window: the breadcrumb bar over a list view and a grid view of
    /// the current folder. Loading, breadcrumb and error handling follow FolderPickerWindow.
    /// </summary>
    public partial class FolderListPage : Page
    {
        /// <summary>
        /// The setter copies items into the one existing collection, which both views and the
        /// sorted default view are bound to; assigning an empty collection clears the list.
        /// </summary>
        public ObservableCollection<Metadata> FolderContents
        {
            get
            {
                return _folderContents;
            }
            set
            {
                _folderContents.Clear();
                foreach (Metadata item in value)
                {
                    _folderContents.Add(item);
                }
            }
        }

        private ObservableCollection<Metadata> _folderContents = new ObservableCollection<Metadata>();

        private ServerInfo serverInfo;

        private Metadata folderMeta;

        private IWrapper wp;

        private bool active;

        private SortType sortType = SortType.Name;

        private SortOrder sortOrder = SortOrder.Ascending;

        private SortAdorner sortAdorner;

        private DraggableAdorner draggableAdorner;

        private Point dragStartPoint;

        private bool dragCandidate;

        private bool draggingFromHere;

        /// <summary>
        /// Bumped on every listing, so thumbnail jobs queued for an earlier listing are dropped.
        /// Read on the thumbnail worker thread.
        /// </summary>
        private volatile int loadGeneration;

        /// <summary>
        /// The reload handed to transfers (DATAOBJ_CALLBACK); it runs on the UI thread.
        /// </summary>
        private readonly Action<bool> reloadCallback;

        /// <summary>
        /// Cache copies being downloaded. Their watcher, left from an earlier open, must not upload
        /// the half-written file back.
        /// </summary>
        private static readonly HashSet<string> downloadingPaths = new HashSet<string>();

        public FolderListPage(ServerInfo serverInfo, Metadata folderMeta)
        {
            InitializeComponent();
            DataContext = this;
            reloadCallback = succeeded => LoadContents();
            LoadContents(serverInfo, folderMeta);
            PushNavItemIntoStack(serverInfo, folderMeta);
        }

        /// <summary>
        /// The panel that receives the window's commands; its current crumb is highlighted.
        /// </summary>
        public bool Active
        {
            get
            {
                return active;
            }
            set
            {
                active = value;
                BCNav.Highlight(value);
            }
        }

        public ServerInfo ServerInfoForThisFolder => serverInfo;

        public Metadata MetadataForThisFolder => folderMeta;

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            ApplySort();
        }

        #region loading
        /// <summary>
        /// Navigates to a folder: the old listing and its pending thumbnails are dropped, the
        /// breadcrumb is rebuilt and the folder is loaded.
        /// </summary>
        public void LoadContents(ServerInfo serverInfo, Metadata folderMeta)
        {
            this.serverInfo = serverInfo;
            this.folderMeta = folderMeta;

            ThumbnailUtil.CancelFetchThumbnail();
            FolderContents = new ObservableCollection<Metadata>();
            LoadContents();
            BuildBreadCrumbNavigation();
        }

        /// <summary>
        /// Reloads the current folder. A newer load cancels the previous wrapper, so an older await
        /// that finishes late returns at the cancellation check without touching FolderContents.
        /// </summary>
        public async void LoadContents()
        {
            if (wp != null)
            {
                wp.CancelOperation();
            }

            // Checks that the key file is set and exists before any wrapper is made for it.
            if (serverInfo.ProtocolType == ProtocolType.SFTP && serverInfo.SftpLoginType == SftpLoginType.Keyfile)
            {
                if (string.IsNullOrWhiteSpace(serverInfo.SftpKeyfilePath) || !System.IO.File.Exists(serverInfo.SftpKeyfilePath))
                {
                    CommonUtil.ShowError(LocalizationUtil.GetString("folder_list_wrong_private_key_or_password"));
                    return;
                }
            }

            IWrapper wrapper = WrapperHelper.GetWrapper(serverInfo);
            if (wrapper == null)
            {
                return;
            }
            wp = wrapper;
            ShowLoading();

            ResultType result = await wrapper.ContentsOfDirectoryAsync(folderMeta);

            HideLoading();

            if (wrapper.IsCancellationRequested)
            {
                return;
            }

            if (result.Success)
            {
                bool showHiddenFiles = Properties.Settings.Default.ShowHiddenFiles;
                loadGeneration++;
                FolderContents = new ObservableCollection<Metadata>(((List<Metadata>)result.Data).Where(item => showHiddenFiles || !item.IsHidden));
            }
            else if (result.Exception != null)
            {
                Exception ex = result.Exception;
                if (ex is UntrustCertificateException)
                {
                    string title = LocalizationUtil.GetString("serverfolder_untrusted_cert_title");
                    string message = LocalizationUtil.GetString("folderlist_untrusted_ssl_cert_message");
                    if (MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        // The bypass flag is set before the retry so the retry can use it.
                        serverInfo.SetPropValue(GlobalConst.BYPASS_UNTRUST_CERTIFICATE, "true");
                        LoadContents();
                        new ServerInfoDAO().UpdateServerInfo(serverInfo);
                    }
                }
                else if (ex is AuthenticateException)
                {
                    ShowLoginDialog();
                }
                else
                {
                    CommonUtil.ShowError(ex.Message);
                }
            }
        }

        private void ShowLoginDialog()
        {
            LoginDialog dialog = new LoginDialog(Window.GetWindow(this), serverInfo);
            bool? result = dialog.ShowDialog();
            if (result.HasValue && result.Value)
            {
                if (dialog.NeedRememberAccount())
                {
                    // Treated as a new record when ServerID is empty, otherwise as an update.
                    new ServerInfoDAO().SaveOrUpdateServerInfo(serverInfo, CommonUtil.IsEmpty(serverInfo.ServerID));
                }
                LoadContents();
            }
        }

        public void ShowLoading()
        {
            BusyIndicator.IsActive = true;
        }

        public void HideLoading()
        {
            BusyIndicator.IsActive = false;
        }
        #endregion

        #region breadcrumb navigation
        /// <summary>
        /// Rebuilds the crumbs for the current folder. Clicking the current crumb reloads it in
        /// place; any other crumb goes through LoadContents(si, m), which rebuilds them again.
        /// </summary>
        public void BuildBreadCrumbNavigation()
        {
            NavItemObject navItem = new NavItemObject()
            {
                ServerInfo = serverInfo,
                Metadata = folderMeta,
            };
            BCNav.Build(navItem, (si, m) =>
            {
                if (si == serverInfo && m == folderMeta)
                {
                    LoadContents();
                }
                else
                {
                    LoadContents(si, m);
                }
            });
            BCNav.Highlight(active);
        }

        public void PushNavItemIntoStack(ServerInfo si, Metadata m)
        {
            NavItemObject navItem = new NavItemObject()
            {
                ServerInfo = si,
                Metadata = m,
            };
            BCNav.PushIntoStack(navItem);
        }
        #endregion

        #region views and sorting
        public void SwitchToListView()
        {
            ContentListView.Visibility = Visibility.Visible;
            ContentGridView.Visibility = Visibility.Collapsed;
        }

        public void SwitchToGridView()
        {
            ContentGridView.Visibility = Visibility.Visible;
            ContentListView.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The selection of whichever view is shown.
        /// </summary>
        public List<Metadata> GetSelectedItems()
        {
            ListBox view = ContentListView.Visibility == Visibility.Visible ? ContentListView : ContentGridView;
            return view.SelectedItems.Cast<Metadata>().ToList();
        }

        /// <summary>
        /// The sender carries the SortType in its Tag (Name, DateModified, Type or Size).
        /// </summary>
        public void ContextMenu_SortByTypeItemClick(object sender, RoutedEventArgs e)
        {
            sortType = Enum.Parse<SortType>(((FrameworkElement)sender).Tag.ToString());
            ApplySort();
        }

        /// <summary>
        /// The sender carries the SortOrder in its Tag (Ascending or Descending).
        /// </summary>
        public void ContextMenu_SortByOrderItemClick(object sender, RoutedEventArgs e)
        {
            sortOrder = Enum.Parse<SortOrder>(((FrameworkElement)sender).Tag.ToString());
            ApplySort();
        }

        /// <summary>
        /// A click on the sorted column flips the order; a click on another column sorts by it,
        /// ascending.
        /// </summary>
        private void ColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader header = e.OriginalSource as GridViewColumnHeader;
            if (header == null || header.Tag == null)
            {
                return;
            }
            SortType type = Enum.Parse<SortType>((string)header.Tag);
            sortOrder = type == sortType && sortOrder == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
            sortType = type;
            ApplySort();
        }

        /// <summary>
        /// Sorts the shared default view, folders first, and moves the arrow to the sorted column.
        /// </summary>
        private void ApplySort()
        {
            ICollectionView view = CollectionViewSource.GetDefaultView(_folderContents);
            ListSortDirection direction = sortOrder == SortOrder.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            string property = sortType switch
            {
                SortType.DateModified => "LastModifiedTime",
                SortType.Type => "Type",
                SortType.Size => "FileSize",
                _ => "Name",
            };
            using (view.DeferRefresh())
            {
                view.SortDescriptions.Clear();
                view.SortDescriptions.Add(new SortDescription("IsDir", ListSortDirection.Descending));
                view.SortDescriptions.Add(new SortDescription(property, direction));
            }

            if (sortAdorner != null)
            {
                AdornerLayer.GetAdornerLayer(sortAdorner.AdornedElement)?.Remove(sortAdorner);
            }
            UIElement header = (UIElement)FindName(sortType + "Header");
            sortAdorner = new SortAdorner(header, sortOrder);
            AdornerLayer.GetAdornerLayer(header)?.Add(sortAdorner);
        }

        /// <summary>
        /// The binding shows the cached or default thumbnail at once; items that get a generated
        /// thumbnail are queued, and the image is set when it is ready (on the UI thread).
        /// </summary>
        private void Thumbnail_Loaded(object sender, RoutedEventArgs e)
        {
            Image image = (Image)sender;
            Metadata meta = image.DataContext as Metadata;
            if (meta == null || !ThumbnailUtil.ShouldGenerateThumbnail(meta))
            {
                return;
            }
            int generation = loadGeneration;
            ThumbnailUtil.Instance().FetchThumbnailWithGenerating(meta, m => generation == loadGeneration, img =>
            {
                if (img != null && image.DataContext == meta)
                {
                    image.Source = img;
                }
            });
        }
        #endregion

        #region opening
        private void View_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem item = ItemsControl.ContainerFromElement((ItemsControl)sender, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item != null && item.DataContext is Metadata meta)
            {
                OpenItem(meta);
            }
        }

        private void View_KeyDown(object sender, KeyEventArgs e)
        {
            List<Metadata> items = GetSelectedItems();
            if (e.Key == Key.Enter && items.Count > 0)
            {
                OpenItem(items[0]);
            }
            else if (e.Key == Key.Delete)
            {
                DeleteItems(items);
            }
            else if (e.Key == Key.F2)
            {
                Rename_Click(sender, e);
            }
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            List<Metadata> items = GetSelectedItems();
            if (items.Count > 0)
            {
                OpenItem(items[0]);
            }
        }

        /// <summary>
        /// A folder is navigated into; an image starts the slideshow over the folder's images and
        /// an audio file plays with the folder's audio files. Any other file is opened with the
        /// shell: a remote one from its cache copy, downloaded first when out of date and watched
        /// so that a saved edit is uploaded back.
        /// </summary>
        private async void OpenItem(Metadata meta)
        {
            if (meta.IsDir)
            {
                LoadContents(serverInfo, meta);
                PushNavItemIntoStack(serverInfo, meta);
                return;
            }
            if (FileTypeUtil.IsImage(meta.Name))
            {
                // StartPhotoMeta must be one of the PhotoContents objects.
                List<Metadata> photos = _folderContents.Where(m => !m.IsDir && FileTypeUtil.IsImage(m.Name)).ToList();
                new SlideshowWindow { ServerInfo = serverInfo, PhotoContents = photos, StartPhotoMeta = meta }.Show();
                return;
            }
            if (FileTypeUtil.IsAudio(meta.Name))
            {
                AudioPlayerWindow player = AudioPlayerWindow.SharedInstance();
                player.Play(serverInfo, _folderContents.Where(m => !m.IsDir && FileTypeUtil.IsAudio(m.Name)).ToList(), meta);
                if (!player.IsVisible)
                {
                    player.Show();
                }
                else
                {
                    player.Activate();
                }
                return;
            }

            Metadata localMeta = meta.LocalCacheMeta;
            if (serverInfo.ProtocolType != ProtocolType.Local)
            {
                if (CacheUtil.CheckCacheOutOfDate(meta))
                {
                    lock (downloadingPaths)
                    {
                        downloadingPaths.Add(localMeta.Path);
                    }
                    IWrapper wrapper = WrapperHelper.GetWrapper(serverInfo);
                    DownloadProgressDialog dialog = new DownloadProgressDialog(meta, wrapper);
                    dialog.Owner = Window.GetWindow(this);
                    Task<ResultType> downloadTask = wrapper.DownloadServerFileToLocalFileAsync(meta, localMeta, (finished, total) =>
                    {
                        Dispatcher.InvokeAsync(() => dialog.UpdateProgress(finished, total));
                    });
                    dialog.Show();
                    ResultType result = await downloadTask;
                    bool cancelled = wrapper.IsCancellationRequested;
                    dialog.Close();
                    // Late watcher events of the download are still ignored for a moment.
                    Dispatcher.Delay(2000, () =>
                    {
                        lock (downloadingPaths)
                        {
                            downloadingPaths.Remove(localMeta.Path);
                        }
                    });
                    if (!result.Success || cancelled)
                    {
                        if (!cancelled)
                        {
                            CommonUtil.ShowError(result.Exception?.Message ?? LocalizationUtil.GetString("err_download_failure"));
                        }
                        CommonUtil.DeleteFileQuietly(localMeta.Path);
                        return;
                    }
                }
                // A file opened from search results lies in its own folder, not the one shown.
                FileSystemMonitor.AddMonitorPath(localMeta.Path, meta, meta.Parent ?? folderMeta, serverInfo, UploadChangedFile);
            }
            try
            {
                Process.Start(new ProcessStartInfo(localMeta.Path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                CommonUtil.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Called on a watcher thread when an opened cache copy is written. It waits a second so
        /// that the editor has finished saving, then uploads the copy over the remote file.
        /// </summary>
        private static void UploadChangedFile(Metadata meta, Metadata remoteFolder, ServerInfo si)
        {
            Metadata localMeta = meta.LocalCacheMeta;
            lock (downloadingPaths)
            {
                if (downloadingPaths.Contains(localMeta.Path))
                {
                    return;
                }
            }
            Thread.Sleep(1000);
            ResultType result = WrapperHelper.GetWrapper(si).UploadLocalFileToServerFolderAsync(localMeta, remoteFolder, null).Result;
            if (result.Success)
            {
                ThumbnailUtil.RemoveThumbnailCache(meta);
            }
            else
            {
                CommonUtil.ShowError(result.Exception?.Message ?? LocalizationUtil.GetString("wrapper_unknown_error"));
            }
        }
        #endregion

        #region file commands
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadContents();
        }

        /// <summary>
        /// Runs one wrapper call with the busy ring shown, reports a failure and reloads.
        /// </summary>
        private async void RunAndReload(Func<IWrapper, Task<ResultType>> action)
        {
            ShowLoading();
            ResultType result = await action(WrapperHelper.GetWrapper(serverInfo));
            HideLoading();
            if (!result.Success)
            {
                CommonUtil.ShowError(result.Exception?.Message ?? LocalizationUtil.GetString("wrapper_unknown_error"));
            }
            LoadContents();
        }

        private void ShowNameDialog(object sender, string name, Action<string> okAction, List<Metadata> contents)
        {
            FileCreationDialog dialog = new FileCreationDialog((sender as MenuItem)?.Header as string ?? name, name, okAction, contents);
            dialog.Owner = Window.GetWindow(this);
            dialog.ShowDialog();
        }

        private void NewFolder_Click(object sender, RoutedEventArgs e)
        {
            ShowNameDialog(sender, "New Folder", name => RunAndReload(w => w.CreateFolderAsync(folderMeta, name)), _folderContents.ToList());
        }

        private void NewFile_Click(object sender, RoutedEventArgs e)
        {
            ShowNameDialog(sender, "New File.txt", name => RunAndReload(w => w.CreateBlankFileAsync(folderMeta, name)), _folderContents.ToList());
        }

        /// <summary>
        /// The new path keeps the old parent folder, as in BatchRenameDialog.
        /// </summary>
        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            List<Metadata> items = GetSelectedItems();
            if (items.Count != 1)
            {
                return;
            }
            Metadata item = items[0];
            ShowNameDialog(sender, item.Name, name =>
            {
                Metadata to = (Metadata)item.Clone();
                to.Name = name;
                to.Path = PathUtil.Combine(PathUtil.RemoveLastPathComponentUnix(item.Path), name);
                ThumbnailUtil.RemoveThumbnailCache(item);
                RunAndReload(w => w.RenameFileOrFolderAsync(item, to));
            }, _folderContents.Where(m => m != item).ToList());
        }

        private void BatchRename_Click(object sender, RoutedEventArgs e)
        {
            List<Metadata> items = GetSelectedItems();
            if (items.Count > 0)
            {
                new BatchRenameDialog(Window.GetWindow(this), serverInfo, items, this).ShowDialog();
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            DeleteItems(GetSelectedItems());
        }

        private void DeleteItems(List<Metadata> items)
        {
            if (items.Count == 0)
            {
                return;
            }
            string message = string.Format("{0} {1} {2}?", LocalizationUtil.GetString("detail_delete"), items.Count,
                LocalizationUtil.GetString(items.Count > 1 ? "photo_library_items" : "folder_item"));
            if (MessageBox.Show(message, LocalizationUtil.GetString("detail_delete"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            items.ForEach(ThumbnailUtil.RemoveThumbnailCache);
            RunAndReload(w => w.DeleteFileOrFoldersAsync(items));
        }

        private void Properties_Click(object sender, RoutedEventArgs e)
        {
            List<Metadata> items = GetSelectedItems();
            new InfoWindow { Owner = Window.GetWindow(this), Si = serverInfo, Meta = items.Count > 0 ? items[0] : folderMeta }.Show();
        }

        /// <summary>
        /// Favorites hold folders: the one selected folder, otherwise the current folder.
        /// </summary>
        private Metadata FavoriteTarget()
        {
            List<Metadata> items = GetSelectedItems();
            return items.Count == 1 && items[0].IsDir ? items[0] : folderMeta;
        }

        private bool IsSyncBaseFolder()
        {
            return serverInfo.ProtocolType == ProtocolType.Local && folderMeta.Path.Equals(SyncUtil.GetSyncBaseFolderPath());
        }

        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            bool favorited = new FavoriteDAO().IsFavoritedItem(serverInfo, FavoriteTarget());
            FavoriteMenuItem.Header = LocalizationUtil.GetString(favorited ? "remove_from_favorites" : "add_to_favorites");
            NewSyncMenuItem.Visibility = IsSyncBaseFolder() ? Visibility.Visible : Visibility.Collapsed;
            List<Metadata> items = GetSelectedItems();
            SyncSettingsMenuItem.Visibility = items.Count == 1 && items[0].SyncInfo != null ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Favorite_Click(object sender, RoutedEventArgs e)
        {
            Metadata target = FavoriteTarget();
            FavoriteDAO dao = new FavoriteDAO();
            Favorite favorite = new Favorite { Metadata = target, ServerID = serverInfo.ServerID, ProtocolType = serverInfo.ProtocolType, Type = FavoriteType.Folder };
            if (dao.IsFavoritedItem(serverInfo, target))
            {
                // The stored favorite carries the id its props are kept under.
                dao.UnfavoriteItem(dao.GetAllFavorites().Find(f => f.ServerID == serverInfo.ServerID && f.Metadata != null && f.Metadata.Path == target.Path) ?? favorite);
            }
            else
            {
                dao.FavoriteItem(favorite, serverInfo);
            }
            WindowManager.SharedManager().ReloadAllMainWindow();
        }

        private void NewSync_Click(object sender, RoutedEventArgs e)
        {
            ShowSyncSettings(null);
        }

        private void SyncSettings_Click(object sender, RoutedEventArgs e)
        {
            List<Metadata> items = GetSelectedItems();
            if (items.Count == 1 && items[0].SyncInfo != null)
            {
                ShowSyncSettings(items[0].SyncInfo);
            }
        }

        /// <summary>
        /// A null syncInfo sets up a new sync; the folder is reloaded when the window closes, so
        /// the new or changed sync folder shows its status.
        /// </summary>
        private void ShowSyncSettings(SyncInfo syncInfo)
        {
            SyncSettingsWindow window = new SyncSettingsWindow();
            window.Owner = Window.GetWindow(this);
            if (syncInfo != null)
            {
                window.SetSyncInfo(syncInfo);
            }
            window.Closed += (s, args) => LoadContents();
            window.Show();
        }
        #endregion

        #region clipboard, drag and drop
        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            CopyToClipboard();
        }

        private void Cut_Click(object sender, RoutedEventArgs e)
        {
            CutToClipboard();
        }

        private void Paste_Click(object sender, RoutedEventArgs e)
        {
            PasteFromClipboard();
        }

        public void CopyToClipboard()
        {
            SetClipboard(null);
        }

        public void CutToClipboard()
        {
            SetClipboard(DATAOBJ_CUT_ACTION_VALUE);
        }

        private void SetClipboard(string cutAction)
        {
            List<Metadata> items = GetSelectedItems();
            if (items.Count == 0)
            {
                return;
            }
            SetData(DATAOBJ_METADATAS, items);
            SetData(DATAOBJ_SERVER_INFO, serverInfo);
            SetData(DATAOBJ_CALLBACK, reloadCallback);
            SetData(DATAOBJ_CUT_ACTION, cutAction);
        }

        /// <summary>
        /// A cut moves the items here and a copy copies them, also on the same server; both
        /// panels are reloaded when the transfer ends.
        /// </summary>
        public void PasteFromClipboard()
        {
            List<Metadata> items = GetData(DATAOBJ_METADATAS) as List<Metadata>;
            ServerInfo sourceServerInfo = GetData(DATAOBJ_SERVER_INFO) as ServerInfo;
            if (items == null || sourceServerInfo == null)
            {
                return;
            }
            bool moveAction = DATAOBJ_CUT_ACTION_VALUE.Equals(GetData(DATAOBJ_CUT_ACTION));
            FileTransferUtil.HandleInternalFileDrop(items, sourceServerInfo, GetData(DATAOBJ_CALLBACK) as Action<bool>, folderMeta, serverInfo, reloadCallback, moveAction);
            ShowFileTransferWindow();
        }

        private static void ShowFileTransferWindow()
        {
            FileTransferWindow transferWindow = FileTransferWindow.SharedInstance();
            if (!transferWindow.IsVisible)
            {
                transferWindow.Show();
            }
            else
            {
                transferWindow.Activate();
            }
        }

        /// <summary>
        /// A drag may start only from an item, not from the scroll bar or empty space.
        /// </summary>
        private void View_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            dragStartPoint = e.GetPosition(null);
            dragCandidate = ItemsControl.ContainerFromElement((ItemsControl)sender, e.OriginalSource as DependencyObject) != null;
        }

        /// <summary>
        /// Drags the selection with the same data formats the sidebar and the breadcrumb read.
        /// DoDragDrop blocks until the drop, while GiveFeedback moves the adorner.
        /// </summary>
        private void View_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || !dragCandidate)
            {
                return;
            }
            Vector diff = e.GetPosition(null) - dragStartPoint;
            if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }
            dragCandidate = false;
            List<Metadata> items = GetSelectedItems();
            if (items.Count == 0)
            {
                return;
            }

            DataObject dataObject = new DataObject();
            dataObject.SetData(DATAOBJ_METADATAS, items);
            dataObject.SetData(DATAOBJ_SERVER_INFO, serverInfo);
            dataObject.SetData(DATAOBJ_CALLBACK, reloadCallback);

            UIElement view = (UIElement)sender;
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(view);
            draggableAdorner = new DraggableAdorner(view);
            DraggableAdorner.NumberOfItems = items.Count;
            DraggableAdorner.Thumbnail = items[0].Thumbnail;
            DraggableAdorner.Description = "";
            layer?.Add(draggableAdorner);

            draggingFromHere = true;
            DragDrop.DoDragDrop(view, dataObject, DragDropEffects.Copy | DragDropEffects.Move);
            draggingFromHere = false;

            layer?.Remove(draggableAdorner);
            draggableAdorner = null;
        }

        private void View_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            if (draggableAdorner != null)
            {
                Point pt = ((UIElement)sender).PointFromScreen(CursorUtil.GetCursorPosition());
                draggableAdorner.Arrange(new Rect(pt, draggableAdorner.DesiredSize));
                draggableAdorner.InvalidateVisual();
            }
        }

        /// <summary>
        /// Items are dropped into the folder under the cursor, or else into the current folder.
        /// </summary>
        private Metadata DropTarget(object sender, DragEventArgs e)
        {
            FrameworkElement item = ItemsControl.ContainerFromElement((ItemsControl)sender, e.OriginalSource as DependencyObject) as FrameworkElement;
            return item != null && item.DataContext is Metadata meta && meta.IsDir ? meta : folderMeta;
        }

        /// <summary>
        /// Dropping back into the folder a drag came from does nothing.
        /// </summary>
        private void View_DragOver(object sender, DragEventArgs e)
        {
            Metadata target = DropTarget(sender, e);
            string description = "";
            e.Effects = DragDropEffects.None;
            if (e.Data.GetDataPresent(DATAOBJ_METADATAS) && !(draggingFromHere && target == folderMeta))
            {
                ServerInfo sourceServerInfo = e.Data.GetData(DATAOBJ_SERVER_INFO) as ServerInfo;
                bool move = sourceServerInfo != null && sourceServerInfo.ServerID.Equals(serverInfo.ServerID);
                e.Effects = move ? DragDropEffects.Move : DragDropEffects.Copy;
                description = string.Format("{0} {1}", LocalizationUtil.GetString(move ? "localfolder_move" : "copy_to"), target.Name);
            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                description = string.Format("{0} {1}", LocalizationUtil.GetString("copy_to"), target.Name);
            }
            DraggableAdorner.Description = description;
            e.Handled = true;
        }

        /// <summary>
        /// An in-app drag moves on the same server and copies across servers; files from Explorer
        /// are copied. The dragged folder itself is never dropped into itself.
        /// </summary>
        private void View_Drop(object sender, DragEventArgs e)
        {
            Metadata target = DropTarget(sender, e);
            if (e.Data.GetDataPresent(DATAOBJ_METADATAS))
            {
                List<Metadata> items = (e.Data.GetData(DATAOBJ_METADATAS) as List<Metadata>).Where(m => m != target).ToList();
                if ((draggingFromHere && target == folderMeta) || items.Count == 0)
                {
                    return;
                }
                FileTransferUtil.HandleInternalFileDrop(items, e.Data.GetData(DATAOBJ_SERVER_INFO) as ServerInfo,
                    e.Data.GetData(DATAOBJ_CALLBACK) as Action<bool>, target, serverInfo, reloadCallback);
            }
            else if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            {
                FileTransferUtil.HandleExternalFileDrop(paths, target, serverInfo, reloadCallback);
            }
            else
            {
                return;
            }
            ShowFileTransferWindow();
            e.Handled = true;
        }
        #endregion
    }
}
