/*
 * Shows the current location as a row of clickable folder crumbs and keeps back/forward history
 * for a folder browser. Build turns the location into crumbs: it splits the path for path-based
 * protocols, and walks the Metadata.Parent chain for the others. The crumbs and every menu route a
 * selection to the one callback passed to Build. The two SizeChanged handlers move crumbs that
 * don't fit into the collapsed-button menu, starting with those nearest the root. Two stacks hold
 * history: the top of backwardStack is the current location, and PushIntoStack must be called for
 * each new navigation so that Back and Forward work.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.IO;
using Tallenia.Wrappers;
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Utils;

namespace Tallenia.FolderList
{
    /// <summary>
    /// Interaction logic for BreadCrumbNav.xaml
    /// </summary>
    public partial class BreadCrumbNav : UserControl
    {
        private const String ROOT_PATH = "/";

        /// <summary>
        /// Current server and folder, set by Build and reused by the refresh button and the
        /// collapsed menu.
        /// </summary>
        private ServerInfo serverInfo = null;
        private Metadata metadata = null;
        /// <summary>
        /// History stacks whose top entries are the current location (backward) and the most
        /// recently undone one (forward).
        /// </summary>
        private Stack<NavItemObject> backwardStack = new Stack<NavItemObject>();
        private Stack<NavItemObject> forwardStack = new Stack<NavItemObject>();
        private Action<ServerInfo, Metadata> itemSelectedCallback = null;

        public BreadCrumbNav()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clears the previous crumbs and the collapsed menu first, so calling Build again for each
        /// location doesn't pile up items; the callback is stored and also handed to every crumb.
        /// </summary>
        public void Build(NavItemObject itemObject, Action<ServerInfo, Metadata> callback)
        {
            this.serverInfo = itemObject.ServerInfo;
            this.metadata = itemObject.Metadata;
            this.itemSelectedCallback = callback;
            ConnectionButtonImage.Source = this.serverInfo.Icon;
            ConnectionButtonLabel.Content = this.serverInfo.DisplayName;
            CollapsedButton.Visibility = System.Windows.Visibility.Hidden;
            CollapsedButtonMenu.Items.Clear();
            NavStackPanel.Children.Clear();
            if (serverInfo.ProtocolType == ProtocolType.Local
                || serverInfo.ProtocolType == ProtocolType.SMB
                || serverInfo.ProtocolType == ProtocolType.FTP
                || serverInfo.ProtocolType == ProtocolType.SFTP
                || serverInfo.ProtocolType == ProtocolType.WebDAV
                || serverInfo.ProtocolType == ProtocolType.OwnCloud
                || serverInfo.ProtocolType == ProtocolType.S3
                || serverInfo.ProtocolType == ProtocolType.Nfs)
            {
                //Path example->local:{"/break down"}; SMB:{"share1", "video", "study"}; FTP:{"/share1"}
                Char sep;
                // Local paths use the platform separator; every other listed protocol uses '/'.
                if (serverInfo.ProtocolType == ProtocolType.Local)
                {
                    sep = System.IO.Path.DirectorySeparatorChar;
                }
                else
                {
                    sep = '/';
                }
                // Empty pieces from leading, doubled or trailing separators are dropped, so a path
                // that is empty or made only of separators produces no crumbs at all.
                String[] parts = metadata.Path.Split(sep);
                List<String> paths = new List<string>();
                foreach (String part in parts)
                {
                    if (CommonUtil.IsNotEmpty(part))
                    {
                        paths.Add(part);
                    }
                }
                if (paths.Count > 0)
                {
                    String first = paths[0];
                    // A root crumb "/" is put first unless the path already starts with it; e.g.
                    // SMB "share1/video/study" becomes {"/", "share1", "video", "study"}.
                    if (!ROOT_PATH.Equals(first))
                    {
                        paths.Insert(0, ROOT_PATH);
                    }
                }
                String path = null;
                int index = 0;
                // Each crumb's Path is the cumulative path up to that segment: the first segment
                // as is, and every later one joined to the previous path with PathUtil.Combine.
                foreach (String segment in paths)
                {
                    if (path == null)
                    {
                        path = segment;
                    }
                    else
                    {
                        if (serverInfo.ProtocolType == ProtocolType.Local)
                        {
                            // For Local, the segment after the root "/" replaces it rather than
                            // being joined to it, so "C:\Users" gives crumbs "/", "C:" and then
                            // the Windows-formatted combination of "C:" and "Users".
                            if (path.Equals(ROOT_PATH))
                            {
                                path = segment;
                            }
                            else
                            {
                                path = PathUtil.ConvertToWindowsPathFormat(PathUtil.Combine(path, segment));
                            }
                        }
                        else
                        {
                            path = PathUtil.Combine(path, segment);
                        }
                    }
                    Metadata m = new Metadata
                    {
                        Name = segment,
                        Path = path,
                        ProtocolType = serverInfo.ProtocolType,
                        IsDir = true
                    };
                    NavItemObject item = new NavItemObject
                    {
                        ServerInfo = serverInfo,
                        Metadata = m
                    };
                    // Only the final segment, the folder being shown, is marked as the last item.
                    if (index >= paths.Count - 1)
                    {
                        item.IsLastItem = true;
                    }
                    else
                    {
                        item.IsLastItem = false;
                    }
                    BreadCrumbNavItem bci = new BreadCrumbNavItem(item, callback);
                    NavStackPanel.Children.Add(bci);
                    index++;
                }
            }//end if protocol type is path based
            else
            {
                // Non-path protocols rebuild the trail from the parent links: starting at the
                // current folder and inserting each ancestor at index 0 leaves the root leftmost
                // and the current folder last.
                Metadata lastMeta = metadata;
                while (lastMeta != null)
                {
                    NavItemObject item = new NavItemObject
                    {
                        ServerInfo = serverInfo,
                        Metadata = lastMeta
                    };
                    if (lastMeta == metadata)
                    {
                        item.IsLastItem = true;
                    }
                    else
                    {
                        item.IsLastItem = false;
                    }
                    BreadCrumbNavItem bci = new BreadCrumbNavItem(item, callback);
                    NavStackPanel.Children.Insert(0, bci);
                    lastMeta = lastMeta.Parent;
                }
            }
        }//end build breadcrumbnav

        /// <summary>
        /// Records a new navigation; like browser history, any forward entries are discarded
        /// because they no longer follow from the new location.
        /// </summary>
        public void PushIntoStack(NavItemObject itemObject)
        {
            backwardStack.Push(itemObject);
            forwardStack.Clear();
        }

        public void Highlight(bool value)
        {
            UIElementCollection children = NavStackPanel.Children;
            if (children.Count > 0)
            {
                // The last crumb is always the current folder, so only it is highlighted.
                BreadCrumbNavItem bci = (BreadCrumbNavItem)children[children.Count - 1];

                bci.Highlight(value);
            }
        }

        private void BreadCrumbNav_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!e.WidthChanged)
            {
                return;
            }
            // Space for crumbs is the new control width minus the connection button and a fixed
            // 130.
            double width = e.NewSize.Width - ConnectionButton.ActualWidth - 130;
            ResizeBreadCrumbNav(width);
        }

        private void NavStackPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!e.WidthChanged)
            {
                return;
            }
            // Same space as in BreadCrumbNav_SizeChanged, measured from the control's current
            // width, because here the crumb panel itself changed size.
            double width = this.ActualWidth - ConnectionButton.ActualWidth - 130;
            ResizeBreadCrumbNav(width);
        }

        private void ResizeBreadCrumbNav(double totalWidth)
        {
            if (totalWidth < 0)
            {
                totalWidth = 0;
            }
            double width = 0;
            UIElementCollection children = NavStackPanel.Children;

            // Walks from the current folder toward the root, adding up crumb widths; once the sum
            // exceeds the space, that crumb and every earlier one are hidden. E.g. space 300 with
            // widths 120, 100, 90 from the end gives sums 120, 220, 310, so the third crumb from
            // the end collapses.
            for (int i = children.Count - 1; i >= 0; i--)
            {
                BreadCrumbNavItem bci = (BreadCrumbNavItem)children[i];
                width += bci.ItemWidth;
                if (width > totalWidth)
                {//hide this bci
                    // The visibility check stops a crumb that is already collapsed from being
                    // added to the menu a second time on later resizes.
                    if (bci.Visibility == System.Windows.Visibility.Visible)
                    {
                        bci.Visibility = System.Windows.Visibility.Hidden;
                        CollapsedButton.Visibility = System.Windows.Visibility.Visible;
                        AddCollapsedMenuItem(bci);
                    }
                }
                else
                {//show this bci
                    if (bci.Visibility == System.Windows.Visibility.Hidden)
                    {
                        bci.Visibility = System.Windows.Visibility.Visible;
                        RemoveCollapsedMenuItem(bci);
                        // The overflow button stays visible only while at least one crumb is
                        // collapsed.
                        if (CollapsedButtonMenu.Items.Count == 0)
                        {
                            CollapsedButton.Visibility = System.Windows.Visibility.Hidden;
                        }
                    }
                }
            }
            return;
        }

        private void AddCollapsedMenuItem(BreadCrumbNavItem collapsedItem)
        {
            // The crumb's Metadata goes into Tag, so a click can navigate to it and
            // RemoveCollapsedMenuItem can find this entry again.
            Metadata metadata = collapsedItem.GetMetadata();
            MenuItem menuItem = new MenuItem();
            menuItem.Header = metadata.Name;
            menuItem.Tag = metadata;
            menuItem.Icon = new Image
            {
                Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/folder_small.png"))
            };
            menuItem.Click += CollapsedMenuItem_Click;
            CollapsedButtonMenu.Items.Add(menuItem);
        }

        private void RemoveCollapsedMenuItem(BreadCrumbNavItem collapsedItem)
        {
            Metadata metadata = collapsedItem.GetMetadata();
            foreach (MenuItem menuItem in CollapsedButtonMenu.Items)
            {
                // Stops right after the removal so the enumeration doesn't continue over the
                // changed item collection.
                if (menuItem.Tag == metadata)
                {
                    CollapsedButtonMenu.Items.Remove(menuItem);
                    break;
                }
            }
        }

        private void RefreshButton_Click(Object sender, RoutedEventArgs e)
        {
            // Re-sends the current location to the callback to reload it; history is not touched.
            itemSelectedCallback(serverInfo, this.metadata);
        }

        private MenuItem GenConnMenuItem(ServerInfo si)
        {
            MenuItem item = new MenuItem { Header = si.DisplayName };
            item.Icon = new Image
            {
                Source = si.Icon
            };
            item.Tag = si;
            item.Click += ConnectionMenuItem_Click;
            return item;
        }

        private void ConnectionButtonMenu_Opened(object sender, object e)
        {
            // The server list is rebuilt from ServerInfoDAO each time the menu opens, so it
            // reflects servers added or removed since, and only servers with a supported protocol
            // are listed.
            ConnectionButtonMenu.Items.Clear();
            ServerInfoDAO sidao = new ServerInfoDAO();
            ICollection c = sidao.GetServerInfos();
            foreach (ServerInfo si in c)
            {
                if(CommonUtil.IsSupportProtocol(si))
                {
                    MenuItem item = GenConnMenuItem(si);
                    ConnectionButtonMenu.Items.Add(item);
                }
            }
        }//end method

        public void ConnectionMenuItem_Click(Object sender, RoutedEventArgs e)
        {
            MenuItem item = (MenuItem)sender;

            if (item.Tag != null)
            {
                ServerInfo server = (ServerInfo)item.Tag;
                // Switching servers opens that server's root folder, and the switch is pushed into
                // history, which clears the forward stack.
                IWrapper w = WrapperHelper.GetWrapper(server);
                Metadata meta = w.GetRootFolderMetadata();
                itemSelectedCallback(server, meta);

                NavItemObject itemObject = new NavItemObject
                {
                    ServerInfo = server,
                    Metadata = meta
                };
                PushIntoStack(itemObject);
            }//end if item tag != null
        }//end method

        private void CollapsedMenuItem_Click(Object sender, RoutedEventArgs e)
        {
            MenuItem item = (MenuItem)sender;

            if (item.Tag != null)
            {
                // Navigates to a collapsed ancestor on the current server; unlike a server switch,
                // nothing is pushed into history here.
                Metadata meta = (Metadata)item.Tag;

                itemSelectedCallback(serverInfo, meta);
            }//end if item tag != null
        }

        private void BackwardButton_Click(Object sender, RoutedEventArgs e)
        {
            // At least two entries are needed because the top is the current location; going back
            // needs an earlier one beneath it.
            if (backwardStack.Count <= 1)
            {
                return;
            }

            try
            {
                // The current entry moves to the forward stack and the new top is shown without
                // being popped, so it stays the current location.
                NavItemObject curObject = backwardStack.Pop();
                forwardStack.Push(curObject);
                NavItemObject lastObject = backwardStack.Peek();
                itemSelectedCallback(lastObject.ServerInfo, lastObject.Metadata);
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
            }
        }

        private void ForwardButton_Click(Object sender, RoutedEventArgs e)
        {
            if (forwardStack.Count <= 0)
            {
                return;
            }
            try
            {
                // The forward entry returns to the backward stack, becoming the current location
                // again.
                NavItemObject nextObject = this.forwardStack.Pop();
                this.backwardStack.Push(nextObject);
                itemSelectedCallback(nextObject.ServerInfo, nextObject.Metadata);
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
            }
        }
    }
}
