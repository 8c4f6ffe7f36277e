/*
 * Handles file-browser operations on the machine's own disks through BaseWrapper's overrides. Most
 * Task-returning operations catch exceptions into a failed ResultType. Listing the virtual "/"
 * path gives one entry per logical drive that answers in time. Any other folder gives its
 * subfolders and then its files, and subfolders of the sync base folder also carry their stored
 * sync record. Create, delete, move and rename run System.IO calls on a pool thread. Copies,
 * downloads and uploads go through LocalFileCopy, with the cancel token taken before the cancel
 * timer is reset for good. LocalStreamReader serves positioned reads of one file.
 */
using Tallenia.DAO.Model;
using Tallenia.FileTransfer.Sync;
using Tallenia.NativeLib;
using Tallenia.Utils;
using Tallenia.Wrappers.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Tallenia.Wrappers
{
    class LocalWrapper : BaseWrapper
    {
        /// <summary>
        /// A virtual path with no real folder behind it. ContentsOfDirectoryAsync lists the drives
        /// for it, and GetRootFolderMetadata falls back to it when no drive root path is set.
        /// </summary>
        private const string ROOT = "/";
        public LocalWrapper(ServerInfo si)
        {
            // The stored ServerInfo supplies the ServerID stamped on every Metadata built here,
            // and the root's display name.
            this.serverInfo = si;
        }

        /// <summary>
        /// On success, Data holds a List&lt;Metadata&gt; with folders first and then files, each
        /// with Parent set to folderMeta. A folder that does not exist gives success with an empty
        /// list, not a failure. Errors such as denied access are caught into a failed result that
        /// carries the exception.
        /// </summary>
        public override async Task<ResultType> ContentsOfDirectoryAsync(Metadata folderMeta)
        {
            return await Task.Run(async () => {
                List<Metadata> metadatas = new List<Metadata>();

                try
                {
                    // string.Equals is exact and ordinal, so only the exact text "/" selects the
                    // drive list.
                    if (folderMeta.Path.Equals(ROOT))
                    {
                        var drives = await GetLogicalDrives();
                        foreach (var d in drives)
                        {
                            d.Parent = folderMeta;
                            metadatas.Add(d);
                        }
                    }
                    else
                    {
                        string path = folderMeta.Path;
                        bool isSyncFolder = false;
                        string syncBaseFolderPath = SyncUtil.GetSyncBaseFolderPath();
                        // The check runs before the backslash is added below, so the path must
                        // match the sync base folder path exactly as given, case and trailing
                        // separator included.
                        if (path.Equals(syncBaseFolderPath))
                        {
                            isSyncFolder = true;
                        }

                        // The trailing separator matters for drive paths. For example, "C:" alone
                        // names the current directory on drive C, while "C:\" names the drive's
                        // root.
                        if (!path.EndsWith("\\"))
                        {
                            path = path + "\\";
                        }

                        DirectoryInfo directoryInfo = new DirectoryInfo(path);
                        if (directoryInfo.Exists)
                        {
                            FileSystemInfo[] directorySystemInfos = directoryInfo.GetDirectories();
                            // One DAO instance serves every lookup in the loop, and it is queried
                            // only when listing the sync base folder.
                            SyncInfoDAO syncInfoDAO = new SyncInfoDAO();
                            foreach (FileSystemInfo fsi in directorySystemInfos)
                            {
                                Metadata meta = ComposeMetadata(fsi);
                                // Hidden is tested as one bit of the attribute mask. For example,
                                // Directory|Hidden gives true and Directory alone gives false.
                                meta.IsHidden = (fsi.Attributes & FileAttributes.Hidden) != 0;
                                meta.Parent = folderMeta;
                                if (isSyncFolder)
                                {
                                    // The sync record is matched by the subfolder's name alone,
                                    // not by its full path.
                                    var syncInfo = syncInfoDAO.GetSyncInfoByName(meta.Name);
                                    meta.SyncInfo = syncInfo;
                                }
                                metadatas.Add(meta);
                            }

                            FileSystemInfo[] fileSystemInfos = directoryInfo.GetFiles();
                            foreach (FileSystemInfo fsi in fileSystemInfos)
                            {
                                // The sync database file is skipped by exact name in every folder
                                // listed, not only in the sync base folder.
                                if (fsi.Name.Equals(SyncUtil.SYNC_DB_NAME))
                                {
                                    continue;
                                }
                                Metadata meta = ComposeMetadata(fsi);
                                meta.IsHidden = (fsi.Attributes & FileAttributes.Hidden) != 0;
                                meta.Parent = folderMeta;
                                metadatas.Add(meta);
                            }
                        }
                    }

                    return new ResultType(true, metadatas);
                }
                catch (Exception e)
                {
                    return new ResultType(false, e);
                }
            });
        }

        /// <summary>
        /// File.Create makes a zero-length file, truncating one that already exists. Close releases
        /// the handle at once so the file can be opened later. The result carries no Metadata.
        /// </summary>
        public override async Task<ResultType> CreateBlankFileAsync(Metadata parentFolder, string newFileName)
        {
            try
            {
                // The path is combined inside the try, so a bad name also ends in a failed result
                // rather than an exception.
                string cp = PathUtil.Combine(parentFolder.Path, newFileName);
                await Task.Run(() => {
                    System.IO.File.Create(cp).Close();
                });

                return new ResultType(true);
            }
            catch (Exception e)
            {
                return new ResultType(false, e);
            }
        }

        /// <summary>
        /// The new folder's Metadata starts as a clone of the parent, with Parent, Name and Path
        /// replaced, so every other field comes from the parent's clone. Directory.CreateDirectory
        /// also succeeds when the folder already exists. The Metadata is returned only on success.
        /// </summary>
        public override async Task<ResultType> CreateFolderAsync(Metadata parentFolder, string newFolderName)
        {
            return await Task.Run(() => {
                ResultType rt;
                try
                {
                    string newFolderPath = System.IO.Path.Combine(parentFolder.Path, newFolderName);
                    Metadata newFolderMeta = parentFolder.Clone() as Metadata;
                    newFolderMeta.Parent = parentFolder;

                    newFolderMeta.Name = newFolderName;
                    newFolderMeta.Path = newFolderPath;

                    System.IO.Directory.CreateDirectory(newFolderPath);

                    rt = new ResultType(true, newFolderMeta);

                }
                catch (Exception e)
                {
                    rt = new ResultType(false, e);
                }
                return rt;
            });
        }

        /// <summary>
        /// Items are deleted in list order, and folders are deleted with all their contents. The
        /// first exception ends the loop, so earlier items stay deleted and later ones are left.
        /// The failed result carries only that exception. File.Delete on a missing file does not
        /// throw, but Directory.Delete on a missing folder does.
        /// </summary>
        public override async Task<ResultType> DeleteFileOrFoldersAsync(List<Metadata> fileList)
        {
            return await Task.Run(() => {
                ResultType rt;
                try
                {
                    foreach (var f in fileList)
                    {
                        if (f.IsDir)
                        {
                            System.IO.Directory.Delete(f.Path, true);
                        }
                        else
                        {
                            System.IO.File.Delete(f.Path);
                        }
                    }
                    rt = new ResultType(true);

                }
                catch (Exception e)
                {
                    rt = new ResultType(false, e);
                }
                return rt;
            });
        }

        /// <summary>
        /// Here the "server" file is itself a local path, so a download is a plain local copy. The
        /// copy task is returned without being awaited.
        /// </summary>
        public override Task<ResultType> DownloadServerFileToLocalFileAsync(Metadata serverFile, Metadata localFile, ProgressCallback progress)
        {
            // Local copies are never timed out. Only the cancel token can stop them. The token is
            // taken first: that creates the source, which the reset then acts on.
            CancellationToken token = CancelToken;
            ResetCancelTimerForever();
            return LocalFileCopy.CopyAsync(serverFile.Path, localFile.Path, token, progress);
        }

        /// <summary>
        /// LocalDriveRootPath is used when it holds any non-whitespace text. Otherwise the path is
        /// ROOT, so an empty or blank setting such as "  " opens the drive list.
        /// </summary>
        public override Metadata GetRootFolderMetadata()
        {
            var meta = new Metadata();
            meta.Name = serverInfo.DisplayName;
            if (string.IsNullOrWhiteSpace(serverInfo.LocalDriveRootPath))
            {
                meta.Path = ROOT;
            }
            else
            {
                meta.Path = serverInfo.LocalDriveRootPath;
            }
            meta.IsDir = true;
            meta.ProtocolType = ProtocolType.Local;
            meta.ServerID = serverInfo.ServerID;
            return meta;
        }

        /// <summary>
        /// The copy keeps the source's Name inside the target folder. Token and timer are handled
        /// in the same order as in the download.
        /// </summary>
        public override async Task<ResultType> CopyFileAsync(Metadata from, Metadata toParentFolder, ProgressCallback progress)
        {
            var toPath = System.IO.Path.Combine(toParentFolder.Path, from.Name);
            CancellationToken token = CancelToken;
            ResetCancelTimerForever();
            return await LocalFileCopy.CopyAsync(from.Path, toPath, token, progress);
        }

        public override async Task<ResultType> MoveFileOrFolderAsync(Metadata from, Metadata toParentFolder)
        {
            return await Task.Run(() => {
                // The result starts as success, and only the catch replaces it.
                ResultType rt = new ResultType(true);
                string toPath = System.IO.Path.Combine(toParentFolder.Path, from.Name);
                try
                {
                    // The folder or file move is chosen by IsDir. Neither call overwrites an
                    // existing destination; that case throws and becomes a failed result.
                    if (from.IsDir)
                    {
                        System.IO.Directory.Move(from.Path, toPath);
                    }
                    else
                    {
                        System.IO.File.Move(from.Path, toPath);
                    }
                }
                catch (Exception e)
                {
                    rt = new ResultType(false, e);
                }
                return rt;
            });
        }

        /// <summary>
        /// Only to.Name is read from the target Metadata. The new path is the source's own
        /// directory plus that name, for example "C:\a\b.txt" renamed to "c.txt" becomes
        /// "C:\a\c.txt".
        /// </summary>
        public override async Task<ResultType> RenameFileOrFolderAsync(Metadata from, Metadata to)
        {
            return await Task.Run(() => {
                ResultType rt;
                try
                {
                    // GetDirectoryName returns null for a root path such as "C:\". Combine then
                    // throws, and the catch reports a failed result.
                    string toPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(from.Path), to.Name);
                    if (from.IsDir)
                    {
                        System.IO.Directory.Move(from.Path, toPath);
                    }
                    else
                    {
                        System.IO.File.Move(from.Path, toPath);
                    }
                    rt = new ResultType(true);
                }
                catch (Exception e)
                {
                    rt = new ResultType(false, e);
                }
                return rt;

            });
        }

        public override Task<ResultType> SearchContentsRecursiveAsync(Metadata startFolder, string searchKey, HashSet<string> ignoreFolders, ISearchHandler searchHandler)
        {
            return base.SearchContentsRecursiveAsync(startFolder, searchKey, ignoreFolders, searchHandler);
        }

        public override Task<ResultType> UploadLocalFileToServerFolderAsync(Metadata localFile, Metadata serverFolder, ProgressCallback progress)
        {
            CancellationToken token = CancelToken;
            ResetCancelTimerForever();
            var to = System.IO.Path.Combine(serverFolder.Path, localFile.Name);
            // The copied file's Metadata goes back in Data, as the other wrappers' uploads give it.
            return LocalFileCopy.CopyAsync(localFile.Path, to, token, progress).ContinueWith(t => t.Result.Success ? new ResultType(true, Metadata.GenerateLocalMetadata(to, false)) : t.Result);
        }

        /// <summary>
        /// Each call makes a new reader. Its FileStream stays open until the caller calls Close.
        /// </summary>
        public override IContentStreamReader GetContentStreamReader(Metadata metadata)
        {
            return new LocalStreamReader(metadata.Path);
        }

        /// <summary>
        /// A local file needs no server: the player can open its path directly.
        /// </summary>
        public override Task<ResultType> LoadStreamableURLForFileAsync(Metadata meta)
        {
            // Data carries the plain file path as a string, and the task is already complete.
            return Task.FromResult(new ResultType(true, meta.Path));
        }

        /// <summary>
        /// Only cloud protocols make thumbnails on the server; local ones are made from the file.
        /// </summary>
        public override Task<ResultType> GetThumbnailBitmapAsync(Metadata serverFile, string saveToPath)
        {
            return Task.FromResult(new ResultType(false));
        }


        /// <summary>
        /// Builds a Metadata from either kind of FileSystemInfo, using local-time timestamps.
        /// FileSize is set only for files, so folders keep Metadata's default. Parent and IsHidden
        /// are left for the caller to set.
        /// </summary>
        private Metadata ComposeMetadata(FileSystemInfo fsi)
        {
            Metadata meta = new Metadata();
            meta.Name = fsi.Name;
            meta.Path = fsi.FullName;
            meta.LastModifiedTime = fsi.LastWriteTime;
            meta.CreationTime = fsi.CreationTime;
            if (fsi is DirectoryInfo)
            {
                meta.IsDir = true;
            }
            else
            {
                meta.IsDir = false;
            }
            meta.ProtocolType = ProtocolType.Local;
            meta.ServerID = serverInfo.ServerID;
            if (fsi is FileInfo)
            {
                var fi = (FileInfo)fsi;
                meta.FileSize = fi.Length;
            }

            return meta;
        }

        /// <summary>
        /// Reading DriveInfo.IsReady can block on slow or disconnected drives, so it runs on a pool
        /// thread and is raced against a timer.
        /// </summary>
        private async Task<bool> IsReadyNonblock(DriveInfo di)
        {
            var readyTask = Task.Run(() => {
                return di.IsReady;
            });
            var task = await Task.WhenAny(readyTask, Task.Delay(300)); //Wait for the read operation for 300ms. If the drive takes longer than this, we assume the drive isn't ready at all.
            // The probe that lost the race is not cancelled. It runs on, and its result is
            // dropped.
            if (task != readyTask)
                return false;

            return await readyTask;
        }

        /// <summary>
        /// Builds one Metadata per logical drive, skipping empty names, drives that don't answer in
        /// time, and drives whose queries throw. Each such exception is logged and drops only that
        /// drive. The display name is the volume label, or a fallback by drive type, followed by
        /// the drive name in brackets. For example, an unlabelled fixed drive "D:\" becomes "Local
        /// Disk(D:\)".
        /// </summary>
        private async Task<List<Metadata>> GetLogicalDrives()
        {
            return await Task.Run(async () => {
                 List<Metadata> results = new List<Metadata>();
                string[] logicalDrives = Environment.GetLogicalDrives();
                foreach (var d in logicalDrives)
                {
                    if (!string.IsNullOrEmpty(d))
                    {
                        try
                        {
                            DriveInfo driveInfo = new DriveInfo(d);
                            var isReady = await IsReadyNonblock(driveInfo);
                            if (!isReady)
                                continue;

                            // AvailableFreeSpace can throw for a drive that cannot be queried, and
                            // the catch below then leaves that drive out of the list.
                            var freeSpace = driveInfo.AvailableFreeSpace;
                            string label = driveInfo.VolumeLabel;
                            if (string.IsNullOrEmpty(label))
                            {
                                DriveType dt = driveInfo.DriveType;
                                switch (dt)
                                {
                                    case DriveType.Fixed:
                                        label = "Local Disk";
                                        break;
                                    case DriveType.Removable:
                                        label = "Removable Disk";
                                        break;
                                    case DriveType.CDRom:
                                        label = "DVD Drive";
                                        break;
                                    case DriveType.Network:
                                        label = "Network";
                                        break;
                                    default:
                                        // For other drive types the label is the drive name
                                        // itself, so the entry shows it twice, for example
                                        // "Z:\(Z:\)".
                                        label = driveInfo.Name == null ? "" : driveInfo.Name;
                                        break;
                                }
                            }

                            Metadata m = new Metadata();
                            m.Name = label + "(" + driveInfo.Name + ")";
                            m.Path = d;
                            m.ProtocolType = ProtocolType.Local;
                            m.ServerID = serverInfo.ServerID;
                            m.IsDir = true;
                            DirectoryInfo dti = new DirectoryInfo(d);
                            m.CreationTime = dti.CreationTime;
                            // LastModifiedTime holds the root folder's last access time, not its
                            // last write time.
                            m.LastModifiedTime = dti.LastAccessTime;

                            results.Add(m);
                        }
                        catch (Exception e)
                        {
                            CommonUtil.LogDebug(e);
                        }     

                    }
                }
                return results;
            });
        }
    }

    /// <summary>
    /// Reads a local file at any position through one FileStream, opened on first read.
    /// </summary>
    class LocalStreamReader : IContentStreamReader
    {
        private readonly string path;
        /// <summary>
        /// Opened on the first read and reused by later reads. Close and any read error dispose it
        /// and set it back to null.
        /// </summary>
        private FileStream fs;

        public LocalStreamReader(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Reads the size from the file system on each call, apart from the open stream.
        /// FileInfo.Length throws if the file is missing.
        /// </summary>
        public long ContentLength()
        {
            return new FileInfo(path).Length;
        }

        /// <summary>
        /// Returns an empty array at end of file and null on error.
        /// </summary>
        public byte[] ReadSomeData(long fromPos, long maxReadCount)
        {
            try
            {
                if (fs == null)
                {
                    // FileShare.ReadWrite lets other processes keep the file open for writing
                    // while this reader has it.
                    fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                }
                fs.Seek(fromPos, SeekOrigin.Begin);
                // The buffer is sized to maxReadCount and then trimmed to the bytes actually read.
                // For example, asking for 4096 bytes 10 bytes before the end returns a 10-byte
                // array, and at the end it returns an empty one.
                byte[] buffer = new byte[maxReadCount];
                int len = fs.Read(buffer, 0, buffer.Length);
                if (len != buffer.Length)
                {
                    Array.Resize(ref buffer, len);
                }
                return buffer;
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
                // Closing on error means the next call reopens the file rather than reusing a
                // stream in an unknown state.
                Close();
                return null;
            }
        }

        /// <summary>
        /// Calling it again does nothing. A later ReadSomeData reopens the file.
        /// </summary>
        public void Close()
        {
            if (fs != null)
            {
                fs.Dispose();
                fs = null;
            }
        }
    }
}
