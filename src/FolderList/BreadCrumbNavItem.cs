/*
 * A single segment of a breadcrumb path bar, standing for one folder on one server. Clicking the
 * label, or choosing a subfolder from its drop-down menu, passes that folder to the callback given
 * by the owner. The drop-down menu is loaded from the server each time it opens, and holds only
 * subfolders ordered by name. Items dragged from the app's own file list, or files dropped from
 * outside the app, are queued as transfers into this folder, and the shared transfer window is
 * then brought forward. MeasureOverride records the measured width so the owner can lay out the
 * bar.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Tallenia.DAO.Model;
using Tallenia.FileTransfer;
using Tallenia.Utils;
using Tallenia.Wrappers;
using ModernWpf.Controls;

namespace Tallenia.FolderList
{
    public class NavItemObject
    {
        public ServerInfo ServerInfo { get; set; }
        public Metadata Metadata { get; set; }
        /// <summary>
        /// When true, the drop-down button is collapsed, so the last segment has no subfolder menu.
        /// </summary>
        public bool IsLastItem { get; set; }
    }

    public partial class BreadCrumbNavItem : UserControl
    {
        private ServerInfo serverInfo;
        private Metadata metadata;
        private Action<ServerInfo, Metadata> itemSelectedCallback;

        public BreadCrumbNavItem(NavItemObject itemObject, Action<ServerInfo, Metadata> callback)
        {
            InitializeComponent();
            serverInfo = itemObject.ServerInfo;
            metadata = itemObject.Metadata;

            NavItemButtonLabel.Content = metadata.Name;

            if (itemObject.IsLastItem)
            {
                NavItemDropDownButton.Visibility = Visibility.Collapsed;
            }

            itemSelectedCallback = callback;
        }

        /// <summary>
        /// Swaps between two theme brushes from the resources and toggles bold text, marking the
        /// segment that is current.
        /// </summary>
        public void Highlight(bool value)
        {
            if (value)
            {
                var boldTextForeground = this.FindResource("SecondaryTextColorBrush") as SolidColorBrush;
                NavItemButtonLabel.Foreground = boldTextForeground;
                NavItemButtonLabel.FontWeight = FontWeights.Bold;
            }
            else
            {
                var normalTextForeground = this.FindResource("PrimaryTextColorBrush") as SolidColorBrush;
                NavItemButtonLabel.Foreground = normalTextForeground;
                NavItemButtonLabel.FontWeight = FontWeights.Normal;
            }
        }

        public Metadata GetMetadata()
        {
            return metadata;
        }

        /// <summary>
        /// Written by MeasureOverride on each layout pass; it holds the last desired width, not the
        /// rendered width.
        /// </summary>
        public double ItemWidth
        {
            get;
            set;
        }

        /// <summary>
        /// Shows hover feedback during a drag; OnDragLeave and OnDrop both reset the background to
        /// transparent.
        /// </summary>
        protected override void OnDragEnter(DragEventArgs e)
        {
            var color = this.FindResource("MouseOverBGColorBrush") as SolidColorBrush;
            if (color != null)
            {
                NavItemButton.Background = color;
            }
        }

        protected override void OnDragLeave(DragEventArgs e)
        {
            NavItemButton.Background = Brushes.Transparent;
        }

        protected override void OnDrop(DragEventArgs e)
        {
            NavItemButton.Background = Brushes.Transparent;

            IDataObject dataObj = e.Data;
            bool taskAdded = false;

            // The internal format is checked first, so data carrying both formats is handled as an
            // internal move or copy.
            if (dataObj.GetDataPresent(FileTransferClipboard.DATAOBJ_METADATAS, false))
            {
                // Drag from internal file list to this item
                ServerInfo sourceServerInfo = dataObj.GetData(FileTransferClipboard.DATAOBJ_SERVER_INFO) as ServerInfo;
                var fromList = dataObj.GetData(FileTransferClipboard.DATAOBJ_METADATAS) as List<Metadata>;
                Action<bool> callback = dataObj.GetData(FileTransferClipboard.DATAOBJ_CALLBACK) as Action<bool>;
                // An empty list counts as no task, so the transfer window is not shown.
                if (fromList.Count > 0)
                {
                    FileTransferUtil.HandleInternalFileDrop(fromList, sourceServerInfo, callback, metadata, serverInfo, null);
                    taskAdded = true;
                }
            }
            else if (dataObj.GetDataPresent(DataFormats.FileDrop))
            {
                // Drag from external file list to this item
                string[] dragFileList = dataObj.GetData(DataFormats.FileDrop) as string[];
                if (dragFileList != null)
                {
                    FileTransferUtil.HandleExternalFileDrop(dragFileList, metadata, serverInfo, null);
                    taskAdded = true;
                }
            }

            // The shared transfer window is shown if hidden, or brought forward if already open,
            // only when a transfer was queued.
            if (taskAdded)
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
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var result = base.MeasureOverride(availableSize);
            ItemWidth = result.Width;
            return result;
        }

        private void NavItemButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            itemSelectedCallback(serverInfo, metadata);
        }

        /// <summary>
        /// Skips null entries and files, then orders the folders by Name using AlphanumComparator.
        /// </summary>
        private List<Metadata> FilterAndSortByName(List<Metadata> contents)
        {
            // Filter out files from list (we only want to show directories in this popup
            List<Metadata> tempDirList = new List<Metadata>();
            foreach (Metadata tempMetadata in contents)
            {
                if (tempMetadata == null)
                    continue;

                if (tempMetadata.IsDir)
                {
                    tempDirList.Add(tempMetadata);
                }
            }

            // Sort the list by name
            tempDirList.Sort((x, y) => AlphanumComparator.Compare(x.Name, y.Name));
            return tempDirList;
        }

        private async void NavItemDropDownButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing before the await stops old entries from showing during the load; if the
            // listing fails, the menu stays empty.
            NavItemMenu.Items.Clear();
            ResultType result = await WrapperHelper.GetWrapper(serverInfo).ContentsOfDirectoryAsync(metadata);
            if (!result.Success)
            {
                return;
            }
            List<Metadata> contents = (List<Metadata>)result.Data;
            List<Metadata> dirList = FilterAndSortByName(contents);
            foreach (Metadata tempMetadata in dirList)
            {
                MenuItem subMenuItem = new MenuItem();
                subMenuItem.Header = tempMetadata.Name;
                // Tag carries the folder's Metadata so SubMenuItem_Click can pass it to the
                // callback with this segment's server.
                subMenuItem.Tag = tempMetadata;
                subMenuItem.Icon = new Image()
                {
                    Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/folder_small.png"))
                };
                subMenuItem.Click += SubMenuItem_Click;
                NavItemMenu.Items.Add(subMenuItem);
            }
        }

        private void SubMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem tempMenuItem = (MenuItem)sender;
            if (tempMenuItem.Tag != null)
            {
                Metadata metadataTarget = (Metadata)tempMenuItem.Tag;
                itemSelectedCallback(serverInfo, metadataTarget);
            }
        }
    }
}
