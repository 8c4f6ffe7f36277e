/*
 * Runs one content search at a time against a server and streams the matches into a
 * FolderListPage. StartSearch builds an instance, which cancels and replaces the static current
 * search. StartSearchAsync then clears the page, shows the loading indicator and passes this
 * object to the wrapper's SearchContentsRecursiveAsync as its ISearchHandler. The wrapper calls
 * FilterMetadata to test names, FoundItemsAsync to deliver batches and ShouldCancelSearch to poll,
 * and all three check one CancellationTokenSource.
 */
using Tallenia.DAO.Model;
using Tallenia.FolderList;
using Tallenia.Wrappers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Tallenia.Utils
{
    public class SearchUtil : ISearchHandler
    {
        /// <summary>
        /// The single active search, replaced by each new instance and cleared only by
        /// StopSearching.
        /// </summary>
        static private SearchUtil _currentSearching = null;
        private CancellationTokenSource cancelSearchTokenSource;
        private ObservableCollection<Metadata> searchResults = new ObservableCollection<Metadata>();
        private ServerInfo serverInfo;
        private Metadata startFolderMeta;
        private FolderListPage folderList;
        private IWrapper wp;
        private string key;

        private SearchUtil()
        {
        }

        public static void StopSearching()
        {
            if (_currentSearching != null)
            {
                _currentSearching.Cancel();
                _currentSearching = null;
            }
        }

        public static SearchUtil CurrentSearching()
        {
            return _currentSearching;
        }

        public static async Task<bool> StartSearch(ServerInfo si, Metadata meta, FolderListPage folderList, String searchKey)
        {
            SearchUtil su = new SearchUtil(si, meta, folderList, searchKey);
            return await su.StartSearchAsync();
        }

        /// <summary>
        /// Cancelling the previous search here also hides the loading indicator on its page before
        /// this search shows its own.
        /// </summary>
        public SearchUtil(ServerInfo si, Metadata meta, FolderListPage folderList, String searchKey)
        {
            cancelSearchTokenSource = new CancellationTokenSource();

            serverInfo = si;
            startFolderMeta = meta;
            this.folderList = folderList;
            key = searchKey;
            if(_currentSearching != null)
            {
                _currentSearching.Cancel();
            }
            _currentSearching = this;
        }

        /// <summary>
        /// Hides the loading indicator, signals the token the handler methods check, and asks the
        /// wrapper to abort. The abort applies only once StartSearchAsync has fetched the wrapper.
        /// </summary>
        public void Cancel()
        {
            folderList.HideLoading();
            cancelSearchTokenSource.Cancel();
            if (wp != null)
            {
                wp.CancelOperation();
            }
        }

        public async Task<bool> StartSearchAsync()
        {
            if (cancelSearchTokenSource.IsCancellationRequested)
            {
                return false;
            }

            try
            {
                //clear folder content
                folderList.FolderContents = new ObservableCollection<Metadata>();
                folderList.ShowLoading();

                wp = WrapperHelper.GetWrapper(serverInfo.ServerID);
                // A fresh set for each search, handed to the wrapper for its recursive walk.
                HashSet<String> visitedFolders = new HashSet<string>();

                await wp.SearchContentsRecursiveAsync(startFolderMeta, key, visitedFolders, this);

                folderList.HideLoading();
                return true;
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
                folderList.HideLoading();
                return false;
            }
        }

        public async Task<bool> FoundItemsAsync(List<Metadata> items)
        {
            if (cancelSearchTokenSource.IsCancellationRequested)
            {
                return false;
            }
            try
            {
                // The loading indicator goes away with the first non-empty batch that lands in an
                // empty list.
                if (folderList.ContentListView.Items.Count <= 0 && items.Count > 0)
                {
                    folderList.HideLoading();
                }
                foreach (var item in items)
                {
                    if(folderList.ContentListView.Visibility == Visibility.Visible)
                    {
                        folderList.FolderContents.Add(item);
                    } else
                    {
                        folderList.FolderContents.Add(item);
                    }
                }
                // The 250 ms pause spaces out batches, and a cancellation made during it is caught
                // by the check after it.
                await Task.Delay(250);
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
            }
            if (cancelSearchTokenSource.IsCancellationRequested)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Case-insensitive substring match on the name. It returns the item to keep it and null to
        /// drop it, including items with no name.
        /// </summary>
        public Metadata FilterMetadata(Metadata metadata)
        {
            if (metadata != null && metadata.Name != null && metadata.Name.ToLower().Contains(key.ToLower()))
            {
                return metadata;
            }
            return null;
        }

        public bool ShouldCancelSearch()
        {
            if (cancelSearchTokenSource.IsCancellationRequested)
            {
                return true;
            }
            return false;
        }
    }
}
