using Tallenia.DAO.Model;
using Tallenia.NativeLib;
using Tallenia.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Tallenia.Wrappers
{
    /// <summary>
    /// The base wrapper that all cloud wrappers extends
    /// </summary>
    public abstract class BaseWrapper : IWrapper
    {
        /// <summary>
        /// The server info saved in database, to be assigned in construct
        /// </summary>
        public ServerInfo serverInfo;
        /// <summary>
        /// The native configuration for example uWP account token, to be assigned in construct
        /// </summary>
        public Config nativecfg;
        /// <summary>
        /// cancelTokenSource
        /// </summary>
        private CancellationTokenSource cancelTokenSource;
        private bool cancelTimerDisabled;
        /// <summary>
        /// Get the meta data of root folder
        /// </summary>
        /// <returns>metadata</returns>
        public abstract Metadata GetRootFolderMetadata();
        /// <summary>
        /// Get the reader of a http stream, just after the cloud give away a http link
        /// </summary>
        /// <param name="metadata">Metadata</param>
        /// <returns>StreamReader</returns>
        public abstract IContentStreamReader GetContentStreamReader(Metadata metadata);
        /// <summary>
        /// Load a streamable URL for a file
        /// </summary>
        /// <param name="meta">metadata</param>
        /// <returns>ResultType</returns>
        public abstract Task<ResultType> LoadStreamableURLForFileAsync(Metadata meta);
        /// <summary>
        /// Async all subfolders and files of a folder
        /// </summary>
        /// <param name="folderMeta">metadata</param>
        /// <returns>ResultType that Data is a list of new Metadata</returns>
        public abstract Task<ResultType> ContentsOfDirectoryAsync(Metadata folderMeta);
        /// <summary>
        /// Create a blank file
        /// </summary>
        /// <param name="parentFolder">parent folder</param>
        /// <param name="newFileName">new file name</param>
        /// <returns>ResultType</returns>
        public abstract Task<ResultType> CreateBlankFileAsync(Metadata parentFolder, string newFileName);
        /// <summary>
        /// Download the server file to a local file
        /// </summary>
        /// <param name="serverFile">file to download</param>
        /// <param name="localFile">local file to save</param>
        /// <returns>ResultType</returns>
        public abstract Task<ResultType> DownloadServerFileToLocalFileAsync(Metadata serverFile, Metadata localFile, ProgressCallback progress);
        /// <summary>
        /// Upload local file to the server file
        /// </summary>
        /// <param name="localFile">file in local</param>
        /// <param name="serverFolder">folder in server</param>
        /// <returns>ResultType</returns>
        public abstract Task<ResultType> UploadLocalFileToServerFolderAsync(Metadata localFile, Metadata serverFolder, ProgressCallback progress);
        /// <summary>
        /// Create a folder
        /// </summary>
        /// <param name="parentFolder">parent folder</param>
        /// <param name="newFolderName">new folder name</param>
        /// <returns>ResultType</returns>
        public abstract Task<ResultType> CreateFolderAsync(Metadata parentFolder, string newFolderName);
        /// <summary>
        /// Delete some files in a folder, Data return new folder meta
        /// </summary>
        /// <param name="serverFileFolderList">file folder list</param>
        /// <returns>ResultType new folder meta</returns>
        public abstract Task<ResultType> DeleteFileOrFoldersAsync(List<Metadata> serverFileFolderList);
        /// <summary>
        /// Move file or folder to a target folder
        /// </summary>
        /// <param name="from">the source file or folder</param>
        /// <param name="toParentFolder">to folder</param>
        /// <returns>ResultType</returns>
        public abstract Task<ResultType> MoveFileOrFolderAsync(Metadata from, Metadata toParentFolder);
        /// <summary>
        /// Rename file or folder
        /// </summary>
        /// <param name="from">the source file or folder</param>
        /// <param name="to">the target file or folder</param>
        /// <returns>ResultType</returns>
        public abstract Task<ResultType> RenameFileOrFolderAsync(Metadata from, Metadata to);
        /// <summary>
        /// Generate thumbnail image and save to the target path
        /// </summary>
        /// <param name="serverFile">the source file</param>
        /// <param name="saveToPath">the local saved path</param>
        /// <returns>ResultType</returns>
        public abstract Task<ResultType> GetThumbnailBitmapAsync(Metadata serverFile, string saveToPath);
        /// <summary>
        /// Created lazily with a 100 s auto-cancel; once cancelled it stays cancelled until a new
        /// source is assigned through the setter.
        /// </summary>
        public CancellationTokenSource CancellationTokenSource
        {
            get
            {
                if (cancelTokenSource == null)
                {
                    cancelTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(100));
                }
                return cancelTokenSource;
            }
            set
            {
                cancelTokenSource = value;
            }
        }
        /// <summary>
        /// Delay cancellation in 100 s
        /// </summary>
        public void ResetCancelTimer()
        {
            // Only restarts the timer on an existing source; it does not create one, so before
            // first use this does nothing. Once disabled, the timer stays off.
            if (cancelTokenSource != null && !cancelTimerDisabled)
            {
                cancelTokenSource.CancelAfter(TimeSpan.FromSeconds(100));
            }
        }
        /// <summary>
        /// Disable the cancellation timer
        /// </summary>
        public void ResetCancelTimerForever()
        {
            cancelTimerDisabled = true;
            CancellationTokenSource.CancelAfter(Timeout.Infinite);
        }
        /// <summary>
        /// Set cancellation
        /// </summary>
        public virtual void CancelOperation()
        {
            // Touching the property creates a source if none exists, so cancelling always has
            // something to act on.
            CancellationTokenSource.Cancel();
        }
        /// <summary>
        /// Get the cancel token
        /// </summary>
        public CancellationToken CancelToken
        {
            get
            {
                return CancellationTokenSource.Token;
            }
        }
        /// <summary>
        /// Is cancellation requested
        /// </summary>
        public bool IsCancellationRequested
        {
            get
            {
                return CancellationTokenSource.Token.IsCancellationRequested;
            }
        }
        /// <summary>
        /// Recursively search files and folders. IGNORED honour to the CancelToken, as it is controlled manually by user
        /// </summary>
        /// <param name="startFolder">start folder</param>
        /// <param name="searchKey">the key to search</param>
        /// <param name="ignoreFolders">folders to ignore</param>
        /// <param name="searchHandler">search callback</param>
        /// <returns>ResultType</returns>
        public virtual async Task<ResultType> SearchContentsRecursiveAsync(Metadata startFolder, string searchKey, HashSet<string> ignoreFolders, ISearchHandler searchHandler)
        {
            // Search switches off the 100 s timeout because a long recursive walk is stopped by
            // the user through the handler, not by time.
            ResetCancelTimerForever();
            // Breadth-first walk: a folder's direct children are all listed before any deeper
            // folder is opened.
            Queue<Metadata> q = new Queue<Metadata>();
            q.Enqueue(startFolder);
            while (q.Count > 0)
            {
                // Checked before each folder listing so a cancel takes effect without waiting for
                // another network call.
                if (IsCancellationRequested || searchHandler.ShouldCancelSearch())
                {
                    break;
                }
                Metadata fMeta = q.Dequeue();
                ResultType ret = await ContentsOfDirectoryAsync(fMeta);
                // A folder whose listing fails is skipped silently and the search goes on; the
                // method still returns success.
                if (ret.Success)
                {
                    List<Metadata> metas = ret.Data as List<Metadata>;
                    List<Metadata> finds = new List<Metadata>();
                    if (metas != null)
                    {
                        foreach (Metadata meta in metas)
                        {
                            // Breaking here leaves the rest of this folder unchecked, but items
                            // already matched in it are still reported below.
                            if (IsCancellationRequested || searchHandler.ShouldCancelSearch())
                            {
                                break;
                            }
                            // Ignored folders are matched by exact path and only stop descent; the
                            // folder itself can still be reported by the filter.
                            if (meta.IsDir && !ignoreFolders.Contains(meta.Path))
                            {
                                q.Enqueue(meta);
                            }
                            Metadata foundItem = searchHandler.FilterMetadata(meta);
                            if (foundItem != null)
                            {
                                finds.Add(foundItem);
                            }
                        }
                    }
                    // The handler is called once per listed folder, and only when that folder gave
                    // at least one match.
                    if (finds.Count > 0)
                    {
                        await searchHandler.FoundItemsAsync(finds);
                    }
                }
            }
            return new ResultType(true);
        }
        /// <summary>
        /// Copy file means download the file to local since local is always accessible.
        /// And then upload it to the target folder
        /// </summary>
        /// <param name="fromFileMeta">from file metadata</param>
        /// <param name="toFolderMeta">to folder metadata</param>
        /// <param name="progress">progress bar callback</param>
        /// <returns></returns>
        public virtual async Task<ResultType> CopyFileAsync(Metadata fromFileMeta, Metadata toFolderMeta, ProgressCallback progress)
        {
            return await Task.Run(
                () =>
                {
                    // The temp copy is keyed only by file name, so two copies of files with the
                    // same name share this path and an older leftover is deleted first.
                    string localSavedPath = Path.Combine(PathUtil.TempFolder, fromFileMeta.Name);
                    if (File.Exists(localSavedPath))
                    {
                        File.Delete(localSavedPath);
                    }
                    // Progress covers download plus upload as one bar: a 50 byte file reports
                    // against 100, and the upload part is offset by 50.
                    long totalBytes = fromFileMeta.FileSize * 2;
                    ResultType ret;
                    Metadata tempMeta = Metadata.GenerateLocalMetadata(localSavedPath, false);
                    ret =
                    DownloadServerFileToLocalFileAsync(fromFileMeta, tempMeta, (long finished, long fileSize) =>
                    {
                        progress(finished, totalBytes);
                    }).Result;
                    // A cancel during download turns the result into failure even if the download
                    // itself reported success, and the upload is skipped.
                    if (IsCancellationRequested)
                    {
                        ret = new ResultType(false);
                    }
                    else
                    {
                        if (ret.Success)
                        {
                            ret = UploadLocalFileToServerFolderAsync(tempMeta, toFolderMeta,
                                (long finished, long fileSize) =>
                                {
                                    progress(fromFileMeta.FileSize + finished, totalBytes);
                                }).Result;
                        }
                    }
                    return ret;
                }
            );
        }
    }
}
