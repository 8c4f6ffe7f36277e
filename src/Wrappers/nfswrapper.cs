/*
 * Implements the BaseWrapper file operations for one NFS server on top of the native Conn API. The
 * constructor stores serverInfo and builds nativecfg, and every operation then opens a fresh Conn
 * from a copy of that config. Each blocking native call runs inside Task.Run. A native Result
 * error is turned into a failed ResultType instead of an exception. Transfers route progress
 * through a handler that checks IsCancellationRequested and calls ResetCancelTimer.
 * CreateBlankFileAsync works by uploading an empty cached file, and a folder delete lists each
 * level through ContentsOfDirectoryAsync before removing anything.
 */
using Tallenia.NativeLib;
using Tallenia.DAO.Model;
using Tallenia.Exceptions;
using Tallenia.Utils;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Tallenia.Wrappers
{
    /// <summary>
    /// serverInfo supplies ServerID, DisplayName and Path for the metadata this class builds, and
    /// nativecfg holds the connection settings; both are set only in the constructor.
    /// </summary>
    public class NfsWrapper: BaseWrapper
    {
        /// <summary>
        /// Copies the user name, password, host and port from si into nativecfg.
        /// </summary>
        public NfsWrapper(ServerInfo si)
        {
            this.serverInfo = si;
            // The domain is always empty for NFS.
            this.nativecfg = new Config(si.UserName, si.Password, si.Host, si.Port, "");
        }

        /// <summary>
        /// Builds a new Config from nativecfg's fields on every read, so each Conn gets its own
        /// object rather than nativecfg itself.
        /// </summary>
        private Config Config
        {
            get { return new Config(nativecfg.UserName, nativecfg.Password, nativecfg.Host, nativecfg.Port, nativecfg.Domain); }
        }


        /// <summary>
        /// The list is filled inside the worker lambda and handed out through the captured
        /// resultType after the await. On a native error the message is wrapped in a plain
        /// Exception, and on success Data holds a List&lt;Metadata&gt;.
        /// </summary>
        public override async Task<ResultType> ContentsOfDirectoryAsync(Metadata folderMeta)
        {
            ResultType resultType = new ResultType();
            await Task.Run(() =>
            {
                try
                {
                    Conn conn = new Conn(Protocol.NFS, Config);
                    Result result = conn.ListDir(folderMeta.Path);
                    if (result.IsError)
                    {
                        resultType = new ResultType(false, new Exception(result.ErrorMessage));
                        return;
                    }

                    // The capacity comes from the native count, which still includes any "." and
                    // ".." entries skipped below.
                    List<Metadata> metaList = new List<Metadata>(result.FileMetaArrayValueLength);
                    if (false == result.IsError)
                    {
                        int len = result.FileMetaArrayValueLength;
                        for (int i = 0; i < len; ++i)
                        {
                            FileMeta fm = result.GetFileMetaAt(i);
                            if (fm.Name.Equals(".") || fm.Name.Equals("..")) continue;
                            Metadata mn = new Metadata();
                            mn.Name = fm.Name;
                            // The native entries carry Unix timestamps, which are converted to
                            // DateTime here.
                            mn.CreationTime = CommonUtil.ConvertFromUnixTimestamp(fm.CreationTick);
                            mn.LastModifiedTime = CommonUtil.ConvertFromUnixTimestamp(fm.ModificationTick);
                            mn.IsDir = fm.IsDir;
                            mn.FileSize = fm.FileSize;
                            // Each child links back to folderMeta and takes its ServerID from
                            // serverInfo, so later calls can be routed to this server.
                            mn.Parent = folderMeta;
                            mn.ProtocolType = ProtocolType.Nfs;
                            mn.ServerID = serverInfo.ServerID;
                            mn.Path = fm.Path;
                            mn.IsHidden = fm.IsHidden;
                            metaList.Add(mn);
                        }
                    }
                    resultType = new ResultType(true, metaList);
                }
                catch (Exception e)
                {
                    resultType = new ResultType(false, e);
                }
            });
            return resultType;
        }

        /// <summary>
        /// Creates an empty local file and uploads it into parentFolder. The upload names the
        /// remote file after uploadFileTempMeta.Name and reads from its Path, which is why Name is
        /// newFileName and Path ends up local.
        /// </summary>
        public override async Task<ResultType> CreateBlankFileAsync(Metadata parentFolder, string newFileName)
        {
            try
            {
                Metadata uploadFileTempMeta = new Metadata();
                uploadFileTempMeta.Parent = parentFolder;
                uploadFileTempMeta.Path = PathUtil.Combine(parentFolder.Path, newFileName);
                uploadFileTempMeta.Name = newFileName;
                uploadFileTempMeta.ServerID = this.serverInfo.ServerID;

                // The cache path is computed while Path still holds the server-side path; only
                // afterwards is Path replaced by the local cache file.
                string filePath = CacheUtil.CachePath(uploadFileTempMeta, false);
                uploadFileTempMeta.Path = filePath;
                // Deleting any leftover first and then Create(...).Close() leaves a zero-byte
                // file, and closing the stream releases the handle so the upload can open it.
                CommonUtil.DeleteFileQuietly(filePath);
                System.IO.File.Create(filePath).Close();

                // A null progress callback is allowed, since the upload invokes it with ?. The
                // blank file is made only if the upload succeeds; its result is returned.
                ResultType rt = await this.UploadLocalFileToServerFolderAsync(uploadFileTempMeta, parentFolder, null);

                // The cached file is removed whatever the upload returned; an exception from the
                // local file steps skips this and is logged below.
                CommonUtil.DeleteFileQuietly(filePath);

                return rt;
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
                return new ResultType(false, e);
            }
        }

        /// <summary>
        /// The new folder's metadata is a clone of the parent, so ServerID, ProtocolType and IsDir
        /// carry over, and only Name, Path and Parent are replaced.
        /// </summary>
        public override async Task<ResultType> CreateFolderAsync(Metadata parentFolder, string newFolderName)
        {
            ResultType resultType = new ResultType();
            Metadata newFolderMeta = parentFolder.Clone() as Metadata;
            newFolderMeta.Parent = parentFolder;
            newFolderMeta.Name = newFolderName;
            newFolderMeta.Path = PathUtil.Combine(parentFolder.Path, newFolderName);
            await Task.Run(() =>
            {
                try
                {
                    Conn conn = new Conn(Protocol.NFS, Config);
                    Result result = conn.CreateRemoteFolder(newFolderMeta.Path);
                    if (result.IsError)
                    {
                        // The native error is thrown so that it reaches the same catch, and both
                        // failure paths return newFolderMeta together with the exception.
                        throw new GenericException(result.ErrorMessage);
                    }
                    resultType = new ResultType(true, newFolderMeta);
                }
                catch (Exception e)
                {
                    resultType = new ResultType(false, newFolderMeta, e);
                }
            });
            return resultType;
        }

        /// <summary>
        /// Deletes items in list order and stops at the first file or folder that fails.
        /// An empty list returns the default ResultType.
        /// </summary>
        public override async Task<ResultType> DeleteFileOrFoldersAsync(List<Metadata> serverFileFolderList)
        {
            ResultType resultType = new ResultType();
            // Task.Run unwraps the async lambda's task, so the outer await covers the whole loop,
            // including each awaited DeleteFolderImpl. The single conn is shared by file deletes
            // and folder deletes.
            await Task.Run( async () =>
            {
                try
                {
                    Conn conn = new Conn(Protocol.NFS, Config);

                    for (int i = 0; i < serverFileFolderList.Count; ++i)
                    {
                        // A file delete that succeeds leaves resultType unchanged. On overall
                        // success the value returned is therefore the last folder's result, or the
                        // default when no folder was in the list.
                        if (serverFileFolderList[i].IsDir)
                        {
                            resultType = await DeleteFolderImpl(conn, serverFileFolderList[i]);
                            if (!resultType.Success)
                            {
                                return;
                            }
                        }
                        else
                        {
                            Result result = conn.DeleteRemoteFile(serverFileFolderList[i].Path);
                            if (result.IsError)
                            {
                                resultType = new ResultType(false, new GenericException(result.ErrorMessage));
                                return;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    resultType = new ResultType(false, e);
                }
            });
            return resultType;
        }

        /// <summary>
        /// The file size from serverFile is cast to ulong and passed to the native download
        /// together with the local target path.
        /// </summary>
        public override async Task<ResultType> DownloadServerFileToLocalFileAsync(Metadata serverFile, Metadata localFile, ProgressCallback progress)
        {
            ResultType resultType = new ResultType();
            await Task.Run(() =>
            {
                try
                {
                    Conn conn = new Conn(Protocol.NFS, Config);
                    Result result = conn.DownloadFileToLocal(serverFile.Path, localFile.Path, (ulong)serverFile.FileSize, new ProgressHandler((long progressValue, long progressTotal)=>
                    {
                        // Returning false reports cancellation to the native transfer. Otherwise
                        // progress is forwarded, if a callback was given, and the cancel timer is
                        // reset on every tick.
                        if (this.IsCancellationRequested)
                        {
                            return false;
                        }
                        progress?.Invoke(progressValue, progressTotal);
                        ResetCancelTimer();
                        return true;
                    }));

                    if (result.IsError == true)
                    {
                        resultType = new ResultType(false, new GenericException(result.ErrorMessage));
                        return;
                    }
                    // Cancellation is checked again after the call, so a transfer stopped by the
                    // handler fails with no exception even when the native result shows no error.
                    if (this.IsCancellationRequested)
                    {
                        resultType = new ResultType(false);
                        return;
                    }
                    // The server's creation and modification times are written to the local file
                    // only after a complete, uncancelled download.
                    CommonUtil.UpdateFileTimeStamp(localFile.Path, serverFile.CreationTime, serverFile.LastModifiedTime);
                    resultType = new ResultType(true);
                }
                catch (Exception e)
                {
                    resultType = new ResultType(false, e);
                }
            });
            return resultType;
        }

        /// <summary>
        /// Builds the root from serverInfo: its Name is the display name, and its Path is "" when
        /// serverInfo.Path is empty, otherwise PathUtil.Combine of "" and that path. The root has
        /// no Parent.
        /// </summary>
        public override Metadata GetRootFolderMetadata()
        {
            Metadata rootMeta = new Metadata();
            rootMeta.Name = serverInfo.DisplayName;
            if (CommonUtil.IsEmpty(serverInfo.Path))
            {
                rootMeta.Path = "";
            }
            else
            {
                rootMeta.Path = PathUtil.Combine("", serverInfo.Path);
            }
            rootMeta.IsDir = true;
            rootMeta.ProtocolType = ProtocolType.Nfs;
            rootMeta.ServerID = serverInfo.ServerID;

            return rootMeta;
        }

        public override async Task<ResultType> LoadStreamableURLForFileAsync(Metadata meta)
        {
            ResultType resultType = new ResultType();
            await Task.Run(() =>
            {
                // Always succeeds with a loopback http address on the player port, with the fixed
                // path segment nfs.
                string remoteURL = string.Format("http://127.0.0.1:{0}/{1}", 
                    GlobalConst.HTTP_SERVER_PORT_FOR_PLAYER, "nfs");
                resultType = new ResultType(true, remoteURL);
            });
            return resultType;
        }

        public override async Task<ResultType> MoveFileOrFolderAsync(Metadata from, Metadata toParentFolder)
        {
            ResultType resultType = new ResultType();
            await Task.Run(() =>
            {
                try
                {
                    Conn conn = new Conn(Protocol.NFS, Config);
                    // The item keeps its own name, which is joined onto the destination folder's
                    // path.
                    string to = PathUtil.Combine(toParentFolder.Path, from.Name);
                    Result result = conn.MoveRemoteItem(from.Path, to);
                    if (result.IsError)
                    {
                        resultType = new ResultType(false, new GenericException(result.ErrorMessage));
                        return;
                    }
                    resultType = new ResultType(true);
                }
                catch (Exception e)
                {
                    resultType = new ResultType(false, e);
                }
            });
            return resultType;
        }

        public override async Task<ResultType> RenameFileOrFolderAsync(Metadata from, Metadata to)
        {
            ResultType resultType = new ResultType();
            await Task.Run(() =>
            {
                try
                {
                    Conn conn = new Conn(Protocol.NFS, Config);
                    // Only to.Name is used: it replaces the last component of from.Path. The
                    // rename goes through the same MoveRemoteItem call as a move.
                    string toPath = PathUtil.Combine(PathUtil.RemoveLastPathComponentUnix(from.Path), to.Name);
                    Result result = conn.MoveRemoteItem(from.Path, toPath);

                    if (result.IsError)
                    {
                        resultType = new ResultType(false, new GenericException(result.ErrorMessage));
                        return;
                    }
                    resultType = new ResultType(true);
                }
                catch (Exception e)
                {
                    resultType = new ResultType(false, e);
                }
            });
            return resultType;
        }

        public override Task<ResultType> SearchContentsRecursiveAsync(Metadata startFolder, string searchKey, HashSet<string> ignoreFolders, ISearchHandler searchHandler)
        {
            return base.SearchContentsRecursiveAsync(startFolder, searchKey, ignoreFolders, searchHandler);
        }

        public override async Task<ResultType> UploadLocalFileToServerFolderAsync(Metadata localFile, Metadata serverFolder, ProgressCallback progress)
        {
            ResultType resultType = new ResultType();
            await Task.Run(() =>
            {
                try
                {
                    Conn conn = new Conn(Protocol.NFS, Config);
                    // The remote file is named after localFile.Name inside serverFolder.Path.
                    string toPath = PathUtil.Combine(serverFolder.Path, localFile.Name);
                    Result result = conn.UploadFileFromLocal(toPath, localFile.Path, new ProgressHandler((long progressValue, long progressTotal)=>
                    {
                        if (this.IsCancellationRequested)
                        {
                            return false;
                        }
                        progress?.Invoke(progressValue, progressTotal);
                        ResetCancelTimer();
                        return true;
                    }));
                    if (result.IsError == true)
                    {
                        resultType = new ResultType(false, new GenericException(result.ErrorMessage));
                        return;
                    }

                    if (this.IsCancellationRequested)
                    {
                        resultType = new ResultType(false);
                        return;
                    }

                    // Copying the local creation and last-write times to the remote file is best
                    // effort; a failure here is only logged and the upload still succeeds.
                    try
                    {
                        DateTime lastModifiedDateTime = System.IO.File.GetLastWriteTime(localFile.Path);
                        DateTime creationDateTime = System.IO.File.GetCreationTime(localFile.Path);
                        long creationTick = CommonUtil.ConvertToUnixTimestamp(creationDateTime);
                        long lastModificationTick = CommonUtil.ConvertToUnixTimestamp(lastModifiedDateTime);
                        conn.UpdateRemoteTimeStamp(toPath, creationTick, lastModificationTick);
                    }
                    catch (Exception e)
                    {
                        CommonUtil.LogDebug(e);
                    }

                    // The returned metadata is a clone of serverFolder with Name, Path, Parent and
                    // IsDir overwritten for the new file.
                    Metadata newFileMeta = serverFolder.Clone() as Metadata;
                    newFileMeta.Name = localFile.Name;
                    newFileMeta.Path = toPath;
                    newFileMeta.Parent = serverFolder;
                    newFileMeta.IsDir = false;

                    resultType = new ResultType(true, newFileMeta);
                }
                catch (Exception e)
                {
                    resultType = new ResultType(false, e);
                }
            });
            return resultType;
        }

        public override IContentStreamReader GetContentStreamReader(Metadata metadata)
        {
            // The reader is given this wrapper together with the file's metadata.
            return new NativeLibStreamReader(this, metadata);
        }

        /// <summary>
        /// NFS servers make no thumbnails; they are made from the file's data instead.
        /// </summary>
        public override Task<ResultType> GetThumbnailBitmapAsync(Metadata serverFile, string saveToPath)
        {
            // Resolves at once with a failed result that carries no exception.
            return Task.FromResult(new ResultType(false));
        }

        /// <summary>
        /// Walks the tree breadth-first. Files are deleted as they are found. Every folder is
        /// pushed onto a stack, so popping deletes the deepest folders first, after they are
        /// emptied. The first failed listing or delete, or an exception, fails the result.
        /// </summary>
        private async Task<ResultType> DeleteFolderImpl(Conn conn, Metadata startFolder)
        {
            // A cancellation requested before the walk starts fails without touching the server.
            if (this.IsCancellationRequested)
            {
                return new ResultType(false);
            }

            try
            {
                Queue<Metadata> q = new Queue<Metadata>();
                Stack<Metadata> folders = new Stack<Metadata>();
                q.Enqueue(startFolder);
                folders.Push(startFolder);

                while (q.Count > 0)
                {
                    // Cancellation only breaks out of the walk; the stack loop below still tries
                    // to delete the folders found so far.
                    if (this.IsCancellationRequested)
                    {
                        break;
                    }

                    Metadata folder = q.Dequeue();

                    // Each listing goes through ContentsOfDirectoryAsync, which opens its own
                    // Conn, while all deletes use the conn passed in.
                    ResultType result = await this.ContentsOfDirectoryAsync(folder);
                    if (result.Success)
                    {
                        // A Data value that is not a List<Metadata> is treated as an empty folder.
                        List<Metadata> contents = result.Data as List<Metadata>;

                        if (contents != null)
                        {
                            foreach (var item in contents)
                            {
                                if (this.IsCancellationRequested)
                                {
                                    break;
                                }

                                if (".".Equals(item.Name) || "..".Equals(item.Name))
                                {
                                    continue;
                                }

                                if (item.IsDir)
                                {
                                    q.Enqueue(item);
                                    folders.Push(item);
                                }
                                else
                                {
                                    Result r = conn.DeleteRemoteFile(item.Path);
                                    if (r.IsError)
                                    {
                                        return new ResultType(false, new GenericException(r.ErrorMessage));
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // A failed listing is returned unchanged. Files already deleted stay
                        // deleted, and no folder has been removed yet.
                        return result;
                    }
                }

                // delete all sub folders
                while (folders.Count > 0)
                {
                    // Example: A holds file f and folder B, and B holds C. The walk deletes f and
                    // pushes A, B and C in that order, so the pops delete C, then B, then A.
                    Metadata folder = folders.Pop();
                    Result r = conn.DeleteRemoteFolder(folder.Path);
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
