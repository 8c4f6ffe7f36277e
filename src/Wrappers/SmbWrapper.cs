/*
 * Runs the BaseWrapper operations against an SMB share through the native Conn library. The
 * constructor hands network settings to the native layer and keeps a Config built from the
 * ServerInfo. Each operation that touches the share opens a new Conn on a pool thread, using a
 * fresh copy of that Config. Native error results and thrown exceptions both become failed
 * ResultTypes. Transfers pass callbacks that stop on cancellation and reset the cancel timer per
 * step. Deleting a folder lists it level by level, deletes files as they are found, then removes
 * folders deepest-first. A blank file is created by uploading an empty cache file.
 */
using Tallenia.DAO.Model;
using Tallenia.Exceptions;
using Tallenia.NativeLib;
using Tallenia.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Tallenia.Wrappers
{
    class SmbWrapper : BaseWrapper
    {
        /// <summary>
        /// ListDir errors carrying this native code are reported as an AuthenticateException; every
        /// other ListDir error becomes a plain Exception.
        /// </summary>
        private const uint ACCESS_DENIED_ERROR_CODE = 65568;

        public SmbWrapper(ServerInfo si)
        {
            this.serverInfo = si;
            var networkDiscovery = Properties.Settings.Default.NetworkDiscovery;
            var lanString = NetworkUtil.LanIPString();
            // Passes the NetworkDiscovery setting and the LAN address string to the native layer
            // before any Conn is made by this wrapper.
            NativeUtils.SmbParams(networkDiscovery, lanString);
            nativecfg = new Config(si.UserName, si.Password, si.Host, si.Port, si.Path, "");
        }

        /// <summary>
        /// Builds a new Config on every read, so each Conn gets its own copy made from nativecfg's
        /// fields.
        /// </summary>
        private Config Config
        {
            get
            {
                return new Config(nativecfg.UserName, nativecfg.Password, nativecfg.Host, nativecfg.Port, nativecfg.KeyPath, "");
            }
        }

        /// <summary>
        /// The lambda assigns the captured rt, and its return statements leave only the lambda. The
        /// awaited rt is therefore the result. On success Data is a List&lt;Metadata&gt;. Each
        /// child's Path joins the folder path and the name, and its times are converted from Unix
        /// timestamps.
        /// </summary>
        public override async Task<ResultType> ContentsOfDirectoryAsync(Metadata folderMeta)
        {
            ResultType rt = new ResultType();

            await Task.Run(() => {
                try
                {
                    Conn conn = new Conn(Protocol.SMB, Config);
                    var res = conn.ListDir(folderMeta.Path);
                    if (res.IsError)
                    {
                        if (res.ErrorCode == ACCESS_DENIED_ERROR_CODE)
                        {
                            rt = new ResultType(false, new AuthenticateException(res.ErrorMessage));
                        }
                        else
                            rt = new ResultType(false, new Exception(res.ErrorMessage));
                        return;
                    }

                    // The capacity counts every native entry, including the ones skipped below.
                    List<Metadata> results = new List<Metadata>(res.FileMetaArrayValueLength);

                    if (!res.IsError)
                    {
                        for (int i = 0; i < res.FileMetaArrayValueLength; ++i)
                        {
                            var fm = res.GetFileMetaAt(i);
                            if (fm.Name.Equals(".") || fm.Name.Equals(".."))
                                continue;

                            // Names ending in "$" are left out unless ShowAdminShares is set. For
                            // example, "C$" and "IPC$" disappear from the list.
                            if (!serverInfo.ShowAdminShares && fm.Name.EndsWith("$"))
                            {
                                continue;
                            }

                            Metadata m = new Metadata();
                            m.Name = fm.Name;
                            m.CreationTime = CommonUtil.ConvertFromUnixTimestamp(fm.CreationTick);
                            m.LastModifiedTime = CommonUtil.ConvertFromUnixTimestamp(fm.ModificationTick);
                            m.IsDir = fm.IsDir;
                            m.FileSize = fm.FileSize;
                            m.Parent = folderMeta;
                            m.ProtocolType = ProtocolType.SMB;
                            m.ServerID = serverInfo.ServerID;
                            m.Path = PathUtil.Combine(folderMeta.Path, m.Name);
                            m.IsHidden = fm.IsHidden;
                            results.Add(m);
                        }
                    }

                    rt = new ResultType(true,results);
                }
                catch (Exception e)
                {
                    rt = new ResultType(false, e);
                    return;
                }
            });
            return rt;
        }

        /// <summary>
        /// Creates an empty local file at the item's cache path, then uploads it to parentFolder,
        /// so the remote file appears under newFileName.
        /// </summary>
        public override async Task<ResultType> CreateBlankFileAsync(Metadata parentFolder, string newFileName)
        {
            try
            {
                Metadata file = new Metadata();

                file.Parent = parentFolder;
                file.Path = PathUtil.Combine(parentFolder.Path, newFileName);
                file.Name = newFileName;
                file.ServerID = serverInfo.ServerID;

                // The cache path is worked out while Path still holds the remote path. Path is
                // then replaced with the cache path, so the upload reads the local file and takes
                // the remote name from Name.
                var cp = CacheUtil.CachePath(file, false);
                file.Path = cp;
                // Deleting first means any stale cached copy is replaced by an empty file.
                CommonUtil.DeleteFileQuietly(cp);
                System.IO.File.Create(cp).Close();

                // The blank file is made only if the upload succeeds; its result is returned. The
                // cache file is left behind only if an exception is thrown.
                ResultType rt = await UploadLocalFileToServerFolderAsync(file, parentFolder, null);

                CommonUtil.DeleteFileQuietly(cp);

                return rt;
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
                return new ResultType(false, e);
            }
        }

        /// <summary>
        /// The Metadata is built before the native call, outside the try. A failed result still
        /// carries it in Data, with the exception alongside.
        /// </summary>
        public override async Task<ResultType> CreateFolderAsync(Metadata parentFolder, string newFolderName)
        {
            ResultType rt = new ResultType();
            Metadata newFolderMeta = parentFolder.Clone() as Metadata;
            newFolderMeta.Parent = parentFolder;
            newFolderMeta.Name = newFolderName;
            newFolderMeta.Path = PathUtil.Combine(parentFolder.Path, newFolderName);
            await Task.Run(() => {
                try
                {
                    Conn conn = new Conn(Protocol.SMB, Config);
                    var r = conn.CreateRemoteFolder(newFolderMeta.Path);
                    if (r.IsError)
                    {
                        // Throwing here sends native errors through the same catch as other
                        // exceptions.
                        throw new GenericException(r.ErrorMessage);
                    }
                    rt = new ResultType(true, newFolderMeta);
                }
                catch (Exception e)
                {
                    rt = new ResultType(false, newFolderMeta,e);
                }
            });

            return rt;
        }

        /// <summary>
        /// Deletes items in order and stops at the first file or folder that fails.
        /// </summary>
        public override async Task<ResultType> DeleteFileOrFoldersAsync(List<Metadata> serverFileFolderList)
        {
            // An empty list returns this plain success. After a full run, rt is either this
            // starting value or the successful result of the last folder delete.
            ResultType rt = new ResultType();
            await Task.Run(async () => {
                try
                {
                    // One Conn serves every item, including the whole walk inside
                    // DeleteFolderImpl.
                    Conn conn = new Conn(Protocol.SMB, Config);
                    for (var i = 0; i < serverFileFolderList.Count; i++)
                    {
                        if (serverFileFolderList[i].IsDir)
                        {
                            // A failed folder delete stops the list, as a failed file delete does.
                            rt = await DeleteFolderImpl(conn, serverFileFolderList[i]);
                            if (!rt.Success)
                            {
                                return;
                            }
                        }
                        else
                        {
                            var r = conn.DeleteRemoteFile(serverFileFolderList[i].Path);
                            if (r.IsError)
                            {
                                rt = new ResultType(false, new GenericException(r.ErrorMessage));
                                return;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    rt = new ResultType(false, e);
                }
            });
            return rt;
        }

        /// <summary>
        /// The native call blocks on the pool thread until the transfer ends. The callback returns
        /// false to stop it when cancellation is requested, and otherwise reports progress and
        /// resets the cancel timer.
        /// </summary>
        public override async Task<ResultType> DownloadServerFileToLocalFileAsync(Metadata serverFile, Metadata localFile, ProgressCallback progress)
        {
            ResultType rt = new ResultType();
            await Task.Run(() => {
                try
                {
                    Conn conn = new Conn(Protocol.SMB, Config);
                    // The server file's size is passed as the expected length, converted to ulong.
                    var r = conn.DownloadFileToLocal(serverFile.Path, localFile.Path, (ulong)serverFile.FileSize, delegate (long finish, long total) {
                        if (IsCancellationRequested)
                        {
                            return false;
                        }
                        progress?.Invoke(finish, total);
                        ResetCancelTimer();
                        return true;
                    });
                    if (r.IsError)
                    {
                        rt = new ResultType(false, new GenericException(r.ErrorMessage));
                    }
                    else
                    {
                        // A cancellation that ends the transfer without a native error gives a
                        // failed result with no exception.
                        if (IsCancellationRequested)
                        {
                            rt = new ResultType(false);
                        }
                        else
                        {
                            // The local copy gets the server file's creation and modification
                            // times, but only on success.
                            CommonUtil.UpdateFileTimeStamp(localFile.Path, serverFile.CreationTime, serverFile.LastModifiedTime);
                            rt = new ResultType(true);
                        }
                    }
                }
                catch (Exception e)
                {
                    rt = new ResultType(false, e);
                }
            });
            return rt;
        }

        public override async Task<ResultType> LoadStreamableURLForFileAsync(Metadata meta)
        {
            ResultType rt = new ResultType();
            await Task.Run(() => {
                // The URL names no file; every call returns the same loopback address on the
                // player's HTTP port.
                var url = $"http://127.0.0.1:{GlobalConst.HTTP_SERVER_PORT_FOR_PLAYER}/stream";
                rt = new ResultType(true, url);
            });
            return rt;
        }

        public override async Task<ResultType> MoveFileOrFolderAsync(Metadata from, Metadata toParentFolder)
        {
            ResultType rt = new ResultType();
            await Task.Run(() => {
                try
                {
                    var conn = new Conn(Protocol.SMB, Config);
                    var to = PathUtil.Combine(toParentFolder.Path, from.Name);
                    // One native move call serves both files and folders. The destination keeps
                    // from.Name under toParentFolder.
                    var r = conn.MoveRemoteItem(from.Path, to);
                    if (r.IsError)
                    {
                        rt = new ResultType(false, new GenericException(r.ErrorMessage));
                        return;
                    }
                    rt = new ResultType(true);
                }
                catch(Exception e)
                {
                    rt = new ResultType(false, e);
                }
            });
            return rt;
        }

        public override async Task<ResultType> RenameFileOrFolderAsync(Metadata from, Metadata to)
        {
            ResultType rt = new ResultType();
            await Task.Run(() => {
                try
                {
                    var conn = new Conn(Protocol.SMB, Config);
                    // The parent is found by stripping the last component of from.Path as a
                    // Unix-style path, and only to.Name is read from the target.
                    var toPath = PathUtil.Combine(PathUtil.RemoveLastPathComponentUnix(from.Path), to.Name);
                    var r = conn.MoveRemoteItem(from.Path, toPath);
                    if (r.IsError)
                    {
                        rt = new ResultType(false, new GenericException(r.ErrorMessage));
                        return;
                    }
                    rt = new ResultType(true);
                }
                catch (Exception e)
                {
                    rt = new ResultType(false, e);
                }
            });
            return rt;
        }

        public override Task<ResultType> SearchContentsRecursiveAsync(Metadata startFolder, string searchKey, HashSet<string> ignoreFolders, ISearchHandler searchHandler)
        {
            return base.SearchContentsRecursiveAsync(startFolder, searchKey, ignoreFolders, searchHandler);
        }

        /// <summary>
        /// On success Data is a Metadata for the uploaded file: a clone of serverFolder with Name,
        /// Path, Parent and IsDir replaced. A cancellation that ends the transfer without a native
        /// error gives a failed result with no exception.
        /// </summary>
        public override async Task<ResultType> UploadLocalFileToServerFolderAsync(Metadata localFile, Metadata serverFolder, ProgressCallback progress)
        {
            ResultType rt = new ResultType();
            await Task.Run(() => {
                try
                {
                    var conn = new Conn(Protocol.SMB, Config);
                    string dest = PathUtil.Combine(serverFolder.Path, localFile.Name);
                    var r = conn.UploadFileFromLocal(dest, localFile.Path, delegate (long finish, long total) {
                        if (IsCancellationRequested)
                        {
                            return false;
                        }
                        progress?.Invoke(finish, total);
                        ResetCancelTimer();
                        return true;
                    });
                    if (r.IsError)
                    {
                        rt = new ResultType(false, new GenericException(r.ErrorMessage));
                    }
                    else
                    {
                        if (IsCancellationRequested)
                        {
                            rt = new ResultType(false);
                        }
                        else
                        {
                            // Copying the local file's timestamps to the remote file is best
                            // effort; any exception is logged and the upload still counts as
                            // successful.
                            try
                            {
                                var lastWriteTime = System.IO.File.GetLastWriteTime(localFile.Path);
                                var creationTime = System.IO.File.GetCreationTime(localFile.Path);
                                conn.UpdateRemoteTimeStamp(dest, CommonUtil.ConvertToUnixTimestamp(creationTime), CommonUtil.ConvertToUnixTimestamp(lastWriteTime));
                            }
                            catch (Exception e)
                            {
                                CommonUtil.LogDebug(e);
                            }

                            var uploaded = (serverFolder.Clone()) as Metadata;

                            uploaded.Name = localFile.Name;
                            uploaded.Path = dest;
                            uploaded.Parent = serverFolder;
                            uploaded.IsDir = false;
                            rt = new ResultType(true, uploaded);
                        }
                    }

                }
                catch (Exception e)
                {
                    rt = new ResultType(false, e);
                }
            });
            return rt;
        }

        public override IContentStreamReader GetContentStreamReader(Metadata metadata)
        {
            // The reader is given this wrapper as well as the file's Metadata.
            return new NativeLibStreamReader(this, metadata);
        }

        /// <summary>
        /// SMB servers make no thumbnails; they are made from the file's data instead.
        /// </summary>
        public override Task<ResultType> GetThumbnailBitmapAsync(Metadata serverFile, string saveToPath)
        {
            return Task.FromResult(new ResultType(false));
        }

        public override Metadata GetRootFolderMetadata()
        {
            var meta = new Metadata();
            meta.Name = serverInfo.DisplayName;
            // An empty path means the share root "/". A path starting with "/" or "\" is passed
            // through PathUtil.Combine as it is. Any other path is joined onto "/", for example
            // "share/docs" under "/".
            if (CommonUtil.IsEmpty(serverInfo.Path))
            {
                meta.Path = "/";
            }
            else
            {
                if (serverInfo.Path.StartsWith("/") || serverInfo.Path.StartsWith("\\"))
                {
                    meta.Path = PathUtil.Combine("", serverInfo.Path);
                }
                else
                {
                    meta.Path = PathUtil.Combine("/", serverInfo.Path);
                }
            }
            meta.IsDir = true;
            meta.ProtocolType = ProtocolType.SMB;
            meta.ServerID = serverInfo.ServerID;
            return meta;
        }

        /// <summary>
        /// The queue holds folders still to list, and the stack records every folder in the order
        /// found, so popping removes children before parents. For example, folder A holding B
        /// holding C is pushed A, B, C and deleted C, B, A. Files are deleted as soon as they are
        /// listed. A failed listing returns that listing's own result.
        /// </summary>
        private async Task<ResultType> DeleteFolderImpl(Conn conn, Metadata startFolder)
        {
            if (IsCancellationRequested)
            {
                // On cancellation partway through, folder removal still runs over whatever was
                // collected. The first failed listing or delete, or an exception, fails the result.
                return new ResultType(false);
            }
            try
            {
                Queue<Metadata> sq = new Queue<Metadata>();
                Stack<Metadata> folders = new Stack<Metadata>();

                sq.Enqueue(startFolder);
                folders.Push(startFolder);

                while (sq.Count > 0)
                {
                    if (IsCancellationRequested)
                    {
                        break;
                    }
                    var parentFolder = sq.Dequeue();
                    // Each level is listed through the same public listing, so it also skips "$"
                    // names. Any such entries stay behind and make their parent folder's delete
                    // fail.
                    ResultType rt = await ContentsOfDirectoryAsync(parentFolder);
                    if (rt.Success)
                    {
                        List<Metadata> children = rt.Data as List<Metadata>;
                        if (children != null)
                        {
                            foreach (var child in children)
                            {
                                if (IsCancellationRequested)
                                {
                                    break;
                                }
                                if (!child.Name.Equals(".") && !child.Name.Equals(".."))
                                {
                                    if (child.IsDir)
                                    {
                                        sq.Enqueue(child);
                                        folders.Push(child);
                                    }
                                    else
                                    {
                                        // Each file delete goes through the shared Conn. The first
                                        // error ends the walk, leaving any folders collected so
                                        // far undeleted.
                                        var r = conn.DeleteRemoteFile(child.Path);
                                        if (r.IsError)
                                        {
                                            return new ResultType(false, new GenericException(r.ErrorMessage));
                                        }
                                    }
                                }
                            }
                        }

                    }
                    else
                    {
                        return rt;
                    }
                }

                // Folders are removed only after the walk, when their listed files are gone. The
                // first failing folder delete stops removal of the rest.
                while (folders.Count > 0)
                {
                    var f = folders.Pop();
                    var r = conn.DeleteRemoteFolder(f.Path);
                    if (r.IsError)
                    {
                        return new ResultType(false, new GenericException(r.ErrorMessage));
                    }
                }
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
                return new ResultType(false, e);
            }

            return new ResultType(true);
        }
    }
}
