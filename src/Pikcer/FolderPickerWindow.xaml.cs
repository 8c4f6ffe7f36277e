/*
 * A WPF window for choosing a folder on a local drive or a saved server connection. On load it
 * fills a tree with a local-drives group and a group of connections whose protocol is supported.
 * Picking a tree entry or double-clicking a listed folder stores the current server and folder,
 * loads that folder's subfolders in the background, and rebuilds the breadcrumb bar. Those two
 * fields, plus the wrapper of the latest load, are the state every handler shares. The Pick button
 * passes the current server and the selected folder to the constructor's callback and closes the
 * window.
 */
using Microsoft.Win32.SafeHandles;
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Exceptions;
using Tallenia.FolderList;
using Tallenia.Utils;
using Tallenia.Wrappers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms.VisualStyles;
using System.Windows.Input;
using GroupItem = Tallenia.DAO.Model.GroupItem;

namespace Tallenia.Pikcer
{
    /// <summary>
    /// FolderPickerWindow.xaml 的交互逻辑
    /// </summary>
    public partial class FolderPickerWindow : Window
  {
    /// <summary>
    /// The setter copies items into the one backing collection rather than replacing it, so the
    /// ListView bound to this property keeps observing the same instance; assigning an empty
    /// collection just clears the list.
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

    /// <summary>
    /// Wrapper of the most recent load; used to cancel it when a newer load starts and to tell
    /// whether a finished load is still the current one.
    /// </summary>
    private IWrapper wp;

    /// <summary>
    /// Receives the current server and the picked folder; invoked only from PickButton_Click.
    /// </summary>
    private Action<ServerInfo, Metadata> callback;
    public FolderPickerWindow(Action<ServerInfo, Metadata> callback)
    {
      InitializeComponent();
      this.callback = callback;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
      // Binding the list to this window exposes FolderContents to the XAML.
      ContentListView.DataContext = this;
      await LoadConnectionsOnTreeView();
    } 
       
    /// <summary>
    /// 异步加载服务器文件夹
    /// </summary>
    /// <returns></returns>
    private async Task<bool> LoadConnectionsOnTreeView()
    {
      ServerInfoDAO dao = new ServerInfoDAO();
      List<ServerInfo> localDriveServers = await dao.GetLocalDriveServerInfos();

      List<GroupItem> localDriveGroupItems = new List<GroupItem>();
      foreach (ServerInfo si in localDriveServers)
      {
        localDriveGroupItems.Add(new GroupItem(si));
      }
      // 创建本地磁盘分组
      GroupInfo localDrivesGroup = new GroupInfo();
      localDrivesGroup.GroupID = GroupInfo.LOCAL_GROUP_ID;
      localDrivesGroup.GroupName = LocalizationUtil.GetString("connection_list_local_group");
      localDrivesGroup.Items = localDriveGroupItems;

      List<GroupItem> remoteServerGroupItems = new List<GroupItem>();
      // Remote connections whose protocol CommonUtil.IsSupportProtocol rejects are left out of the
      // tree.
      List<ServerInfo> remoteServers = dao.GetRemoteServerInfos();
      foreach (ServerInfo si in remoteServers)
      {
        if (!CommonUtil.IsSupportProtocol(si))
        {
          continue;
        }
        remoteServerGroupItems.Add(new GroupItem(si));
      }
      GroupInfo remoteServerGroup = new GroupInfo();
      remoteServerGroup.GroupID = GroupInfo.CONNECTIONS_GROUP_ID;
      remoteServerGroup.GroupName = LocalizationUtil.GetString("serverlist_connections");
      remoteServerGroup.Items = remoteServerGroupItems;

      // 显示分组到界面
      List<GroupInfo> groups = new List<GroupInfo>();
      groups.Add(localDrivesGroup);
      groups.Add(remoteServerGroup);
      ConnectionTreeView.ItemsSource = groups;

      // Always returns true; nothing here reports failure through the result.
      return true;
    }

        

    private void ConnectionTreeView_ItemClick(object sender, MouseButtonEventArgs e)
    {
      var origItem = sender as TreeViewItem;
      if (origItem == null)
      {
        return;
      }

      var dataContext = origItem.DataContext;
      // 跳过分组的Click，只允许二级及以下节点响应Click
      if (dataContext is GroupInfo)
      {
        return;
      }
      // Only GroupItem nodes go on; a node is either a server connection or a favorite folder.
      if (!(dataContext is GroupItem groupItem))
      {
        return;
      }

      ServerInfo serverInfo = null;
      Metadata rootDirMeta = null;
      // 是服务器连接条目
      if (groupItem.ServerInfo != null)
      {
        serverInfo = groupItem.ServerInfo;
        IWrapper wrapper = WrapperHelper.GetWrapper(serverInfo);
        if (wrapper != null)
        {
          rootDirMeta = wrapper.GetRootFolderMetadata();
        }
      }
      else if (groupItem.Favorite != null)
      {
        Favorite favorite = groupItem.Favorite;
        rootDirMeta = favorite.Metadata;
        serverInfo = ServerInfoDAO.GetServerInfoFromServerID(favorite.ServerID);
      }
      // If the wrapper or the favorite's server lookup yields nothing, the click changes nothing.
      if (serverInfo == null || rootDirMeta == null)
      {
        return;
      }

      this.LoadContents(serverInfo, rootDirMeta);

      // 重置导航条目内容集合，并添加根目录条目
      BuildBreadCrumbNavigation();
      // LoadContents has just stored these fields, so this pushes the chosen root as the first
      // breadcrumb entry.
      if (this.serverInfo != null && this.folderMeta != null)
      {
        PushNavItemIntoStack(this.serverInfo, this.folderMeta);
      }
    }

    private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      ListViewItem item = sender as ListViewItem;
      // 如果是双击文件夹，那么ListView展示该文件夹内容
      if (item == null)
      {
        return;
      }

      // Stays on the current server and descends into the double-clicked folder.
      Metadata contentDirMeta = item.DataContext as Metadata;
      LoadContents(serverInfo, contentDirMeta);

      BuildBreadCrumbNavigation();
      PushNavItemIntoStack(serverInfo, contentDirMeta);
    }

    private void LoadContents(ServerInfo serverInfo, Metadata folderMeta)
    {
      this.serverInfo = serverInfo;
      this.folderMeta = folderMeta;

      // Clears the list at once, before the new contents arrive.
      FolderContents = new ObservableCollection<Metadata>();
      // The real load runs after a 100 ms pause and is marshalled back to the UI thread by
      // Dispatcher.Invoke, so the breadcrumb below is rebuilt before any contents are fetched.
      Task.Run(() =>
      {
        // 界面显示Loading图标，防止相邻两次异步事件短时间运行导致界面闪烁
        System.Threading.Thread.Sleep(100);
        Dispatcher.Invoke(() =>
        {
          LoadContents();
        });
      });
      BuildBreadCrumbNavigation();
    }

    /// <summary>
    /// 异步加载Directory信息展示在界面
    /// </summary>
    private async void LoadContents()
    {
      if (wp != null)
      {
        // Cancels the previous load so that, when its await resumes, the cancellation check below
        // discards its result.
        wp.CancelOperation();
      }

      // A keyfile SFTP login with a blank or missing key path stops here with an error, before any
      // wrapper is made.
      if (serverInfo.ProtocolType == ProtocolType.SFTP && serverInfo.SftpLoginType == SftpLoginType.Keyfile)
      {
        // 在加载目录之前，先进行Keyfile校验，防止软件崩溃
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

      // An older load that finishes late leaves the indicator to the newer one still running.
      if (wp == wrapper)
      {
        HideLoading();
      }

      // A cancelled load drops its result, so a slow earlier folder cannot overwrite the list of a
      // newer one.
      if (wrapper.IsCancellationRequested)
      {
        // LoadContents被取消，放弃接下来的一切数据处理
        return;
      }

      if (result.Success)
      {
        // 请求成功
        List<Metadata> contents = (List<Metadata>)result.Data;
        ObservableCollection<Metadata> items = new ObservableCollection<Metadata>();

        bool showHiddenFiles = Properties.Settings.Default.ShowHiddenFiles;
        // Only directories are kept; hidden entries are kept only when the ShowHiddenFiles setting
        // is on.
        foreach (Metadata item in contents)
        {
          // 跳过隐藏文件或文件夹
          if (showHiddenFiles || !item.IsHidden)
          {
            if (item.IsDir)
            {
              items.Add(item);
            }
          }
        }
        // 刷新界面数据
        FolderContents = items;
      }
      else if (result.Exception != null)
      {
        // 请求远程服务器发生错误
        Exception ex = result.Exception;
        bool updateServerInfo = false;
        if (ex is UntrustCertificateException)
        {
          string title = LocalizationUtil.GetString("serverfolder_untrusted_cert_title");
          string message = LocalizationUtil.GetString("folderlist_untrusted_ssl_cert_message");
          // On Yes the connection is marked to bypass the certificate check and reloaded; the
          // reload returns at its first await, so the server is saved to the database while the
          // load is still running.
          if (MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
          {
            serverInfo.SetPropValue(GlobalConst.BYPASS_UNTRUST_CERTIFICATE, "true");
            updateServerInfo = true;
            // 重新加载目录信息
            LoadContents();
          }
        }
        else if (ex is AuthenticateException)
        {
          // 弹出对话框，引导用户编辑账号密码
          ShowLoginDialog();
        }
        else
        {
          ShowException(ex);
        }
        // Only the certificate branch sets this flag; a failed result with no exception shows
        // nothing.
        if (updateServerInfo)
        {
          // 修改数据同步到数据库连接表
          ServerInfoDAO dao = new ServerInfoDAO();
          dao.UpdateServerInfo(serverInfo);
        }
      }
    }

    /// <summary>
    /// 弹出异常提示
    /// </summary>
    /// <param name="e"></param>
    private void ShowException(Exception e)
    {
      CommonUtil.ShowError(e.Message);
    }

    /// <summary>
    /// 弹出账号验证对话框
    /// </summary>
    private void ShowLoginDialog()
    {
      // A modal dialog for the current server; on OK the server is saved only if the user chose to
      // remember the account, and the folder is then reloaded either way.
      LoginDialog dialog = new LoginDialog(Window.GetWindow(this), serverInfo);
      bool? result = dialog.ShowDialog();
      if (result.HasValue && result.Value)
      {
        if (dialog.NeedRememberAccount())
        {
          ServerInfoDAO dao = new ServerInfoDAO();
          // The second argument is true when the server has no ID yet.
          dao.SaveOrUpdateServerInfo(serverInfo, CommonUtil.IsEmpty(serverInfo.ServerID));
        }
        LoadContents();
      }
    }

    #region breadcrumb navigation
    /// <summary>
    /// 根据serverinfo, metaData数据重构导航栏
    /// </summary>
    private void BuildBreadCrumbNavigation()
    {
      NavItemObject navItem = new NavItemObject()
      {
        ServerInfo = serverInfo,
        Metadata = folderMeta,
      };
      // The breadcrumb callback compares references: clicking the entry for the current server and
      // folder reloads in place, and any other entry navigates there through LoadContents(si, m).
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
    }

    /// <summary>
    /// 将指定资料项压入Breadcrumb栈中
    /// </summary>
    /// <param name="si"></param>
    /// <param name="m"></param>
    private void PushNavItemIntoStack(ServerInfo si, Metadata m)
    {
      NavItemObject navItem = new NavItemObject()
      {
        ServerInfo = si,
        Metadata = m,
      };
      // Adds the entry to the navigation stack that Build rebuilds from.
      BCNav.PushIntoStack(navItem);
    }   

    #endregion

    private void ShowLoading()
    {
      BusyIndicator.IsActive = true;
    }

    private void HideLoading()
    {
      BusyIndicator.IsActive = false;
    }
 

    private void PickButton_Click(object sender, RoutedEventArgs e)
    {
      object selectedItem = ContentListView.SelectedItem;
      // With nothing selected, the user is asked to pick a folder and the window stays open.
      if (selectedItem != null && selectedItem is Metadata)
      {
        // 选中了一项Content，这时候返回选中项目
        var metadata = selectedItem as Metadata;
        // The server is the one being browsed, not necessarily the one first clicked in the tree.
        callback.Invoke(serverInfo, metadata);
        this.Close();
      } else
      {
        // 如果没选中任何项目，那么提示提示
        CommonUtil.ShowInfo(LocalizationUtil.GetString("pick_a_folder"));
      }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
      // Closes without calling the callback, so the caller gets no result.
      this.Close();
    }
  }
}
