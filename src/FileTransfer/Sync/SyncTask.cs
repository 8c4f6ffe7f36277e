/*
 * Keeps a local folder and a remote folder in step, using a sync database that pairs each local
 * entry with its remote entry as they stood after the last sync. StartTransfer does the work on a
 * background task: it may probe whether the remote side can be written, then walks both trees
 * breadth-first through syncQueue, one folder pair at a time. For each entry, the pass compares
 * the current listings with the database records to decide whether to download, upload, delete or
 * only record. In two-way mode the remote-to-local pass runs first, then local-to-remote, then the
 * folder deletions both passes queued. Files travel through the temp folder, and CompleteTransfer
 * closes the database, sets the final state on the main thread and calls the completion handlers.
 */
using Tallenia.DAO.Model;
using Tallenia.Exceptions;
using Tallenia.Utils;
using Tallenia.Wrappers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace Tallenia.FileTransfer.Sync
{
    /// <summary>
    /// Sync task to sync files / folders from source to target.
    /// </summary>
    public class SyncTask : FileTransferTask
    {
        /// <summary>
        /// Appended to the temp copy's name during an upload. ContentsOfDirectory drops every entry
        /// whose name ends with it, so an upload that has not yet been renamed never shows up in a
        /// listing as a real file to sync.
        /// </summary>
        private const string FILENAME_SUFFIX_SYNCING = ".syncing";
        /// <summary>
        /// Name of the probe file that CheckSyncCondition writes and uploads. ContentsOfDirectory
        /// also filters it out, so a leftover probe on either side is never treated as user data.
        /// </summary>
        private const string SYNC_TEST_FILENAME = "test_1f36ebe4-a6a8-11e8-98d0-529269fb1459.txt";

        /// <summary>
        /// The sync job this task runs. Its status field is changed in place at start, on cancel
        /// and on completion, and is saved through syncInfoDAO.
        /// </summary>
        private SyncInfo syncInfo;

        /// <summary>
        /// sourceWrapper reads and deletes on the local side and targetWrapper works on the remote
        /// side. Both are resolved once in the constructor, and CancelTransfer cancels both.
        /// </summary>
        private IWrapper sourceWrapper, targetWrapper;
        /// <summary>
        /// DeleteLocalFolders refuses to delete this path, and CompleteTransfer shows its Name as
        /// the task title.
        /// </summary>
        private Metadata sourceMetadata;      // local folder metadata
        /// <summary>
        /// Time of the last progress refresh. UpdateProgress compares against it so the UI is
        /// refreshed at most once per second; it starts at construction time, so updates within a
        /// second of construction are skipped.
        /// </summary>
        private DateTime lastUpdateTime = DateTime.Now;

        // Queue to store sync items arranged in level order
        private Queue<SyncItem> syncQueue = new Queue<SyncItem>();

        // Temporarily save the deleted remote folders and local folders
        private List<Metadata> delRemoteFolders = new List<Metadata>();
        /// <summary>
        /// Both lists are filled during the passes and emptied only by DeleteFolders, which runs in
        /// two-way mode alone. Deletion waits until the walks are over so no queued SyncItem points
        /// into a folder that is already gone.
        /// </summary>
        private List<Metadata> delLocalFolders = new List<Metadata>();

        /// <summary>
        /// Saves syncInfo's status: once when StartTransfer begins and once in CompleteTransfer.
        /// </summary>
        private SyncInfoDAO syncInfoDAO = new SyncInfoDAO();

        /// <summary>
        /// These three are created on the background task in StartTransfer, not in the constructor,
        /// so they stay null until the run reaches that step. Both DAOs share the one
        /// SyncDBManager, which CompleteTransfer closes.
        /// </summary>
        private SyncLocalDAO syncLocalDAO;
        private SyncRemoteDAO syncRemoteDAO;
        private SyncDBManager syncDBManager;

        /// <summary>
        /// Each task gets a fresh GUID as its id. The local server and folder become the source,
        /// and the remote server and folder become the target.
        /// </summary>
        public SyncTask(SyncInfo syncInfo)
        {
            taskID = Guid.NewGuid().ToString();
            this.syncInfo = syncInfo;
            // From here on, "source" always means the local side and "target" the remote side;
            // every listing, transfer and delete below picks its wrapper by that rule.
            this.SourceServerInfo = syncInfo.localServerInfo;
            this.TargetServerInfo = syncInfo.remoteServerInfo;
            this.sourceMetadata = syncInfo.localFolderMeta;
            this.TargetFolderMeta = syncInfo.remoteFolderMeta;

            // The wrappers are looked up by server info once, so a task keeps the same wrapper
            // instances for its whole run.
            this.sourceWrapper = WrapperHelper.GetWrapper(this.SourceServerInfo);
            this.targetWrapper = WrapperHelper.GetWrapper(this.TargetServerInfo);
        }

        /// <summary>
        /// Returns the same object the task mutates, so a caller sees status changes as they
        /// happen.
        /// </summary>
        public SyncInfo GetSyncInfo()
        {
            return syncInfo;
        }

        /// <summary>
        /// State is set first so that each pass loop stops before its next entry and
        /// ContentsOfDirectory starts returning failures, which ends the queue walks. The status is
        /// saved later by CompleteTransfer, which keeps the Cancelled state no matter what result
        /// reaches it.
        /// </summary>
        public override void CancelTransfer()
        {
            this.State = FileTransferState.Cancelled;
            syncInfo.status = SyncInfo.SyncStatus.Cancelled;

            if (sourceWrapper != null)
            {
                // Asks each wrapper to abort its in-flight operation; a blocked .Result call in
                // the background task then returns with whatever result the wrapper gives.
                sourceWrapper.CancelOperation();
            }
            if (targetWrapper != null)
            {
                targetWrapper.CancelOperation();
            }
        }

        /// <summary>
        /// Marks the sync as running, then does all the work on a background task. Every exit path
        /// ends in CompleteTransfer, which also closes the sync DB opened here; an exception thrown
        /// on the way ends there as a failure.
        /// </summary>
        public override void StartTransfer()
        {
            // UpdateProgress measures speed from this moment, so it is set before any transfer
            // starts.
            this.StartTime = DateTime.Now;
            State = FileTransferState.Running;
            syncInfo.status = SyncInfo.SyncStatus.Running;
            // Status is saved as Running before the background work starts, so a reader of the
            // sync table sees the job as in progress during the whole run.
            syncInfoDAO.UpdateSyncStatus(syncInfo);

            // Everything below runs off the caller's thread, including the blocking .Result calls
            // on wrapper tasks; UI properties are changed only through ThreadUtil.RunOnMainThread.
            // If an exception escapes the lambda, the task faults and the continuation reports the
            // inner exception as a failure.
            Task.Run(() =>
            {
                // Starts as a failure and is overwritten by each step; only the end of a run that
                // is still Running turns it into success.
                ResultType result = new ResultType(false);

                string localFolderPath = syncInfo.localFolderMeta.Path;
                //Create folder if not exists
                if (!Directory.Exists(localFolderPath))
                {
                    // The local root must exist before the first pass lists it, otherwise the
                    // listing of the root would fail and the run would end at once.
                    Directory.CreateDirectory(localFolderPath);
                }

                // Prepare DBs & DAOs
                syncDBManager = new SyncDBManager(syncInfo);
                // Both DAOs go through the same manager, so the local and remote records they
                // write belong to one database that stays open until CompleteTransfer.
                syncLocalDAO = new SyncLocalDAO(syncDBManager);
                syncRemoteDAO = new SyncRemoteDAO(syncDBManager);

                // Check whether sync ability on remote server
                if (syncInfo.syncDirection == SyncInfo.SyncDirection.TwoWays
                    || syncInfo.syncDirection == SyncInfo.SyncDirection.FromLocalToRemote)
                {
                    // The probe runs only when the remote side will be written; a
                    // remote-to-local-only sync skips it. A failed probe ends the run before any
                    // file is touched.
                    result = CheckSyncCondition();
                    if (!result.Success)
                    {
                        CompleteTransfer(false, result.Exception);
                        return;
                    }
                }

                // Pairs the two configured roots. Every pass starts from this item, and child
                // items are derived from it folder by folder.
                SyncItem rootItem = new SyncItem(syncInfo.localFolderMeta, syncInfo.remoteFolderMeta);

                if (syncInfo.syncDirection == SyncInfo.SyncDirection.TwoWays)  // Both ways
                {
                    // Sync from remote to local
                    if (State == FileTransferState.Running)
                    {
                        // Breadth-first walk: each SyncFromRemoteToLocal call enqueues a child
                        // item for each subfolder it keeps, so the loop ends when no folder is
                        // left. With root holding folders A and B, and A holding C, the order is
                        // root, A, B, C.
                        syncQueue.Enqueue(rootItem);
                        while (syncQueue.Count > 0)
                        {
                            SyncItem item = syncQueue.Dequeue();
                            // A null item ends the walk early without an error.
                            if (item == null)
                            {
                                break;
                            }
                            // The first failing folder ends the whole run, and the folders still
                            // in the queue are not synced.
                            result = SyncFromRemoteToLocal(item);
                            if (!result.Success)
                            {
                                CompleteTransfer(false, result.Exception);
                                return;
                            }
                        }
                        // Drops anything left after a break on a null item, so the second pass
                        // starts from the root alone.
                        syncQueue.Clear();

                        // Sync from local to remote
                        if (State == FileTransferState.Running)
                        {
                            // The second pass walks the tree again from the root. Files the first
                            // pass downloaded are already in the database by now, so this pass
                            // sees their records as matching.
                            syncQueue.Enqueue(rootItem);
                            while (syncQueue.Count > 0)
                            {
                                SyncItem item = syncQueue.Dequeue();
                                if (item == null)
                                {
                                    break;
                                }
                                result = SyncFromLocalToRemote(item);
                                if (!result.Success)
                                {
                                    CompleteTransfer(false, result.Exception);
                                    return;
                                }
                            }
                        }

                        // Delete folders
                        if (State == FileTransferState.Running)
                        {
                            // Folder deletions come last, after both passes have finished reading
                            // the folders. The remote folders collected in the first pass are
                            // deleted before the local ones collected in the second.
                            result = DeleteFolders();
                            if (!result.Success)
                            {
                                CompleteTransfer(false, result.Exception);
                                return;
                            }
                        }
                    }
                }
                else if (syncInfo.syncDirection == SyncInfo.SyncDirection.FromRemoteToLocal)   // From remote to local
                {
                    // One-way remote to local: no probe, and DeleteFolders is not called, so
                    // folders collected in delRemoteFolders are not deleted in this mode.
                    if (State == FileTransferState.Running)
                    {
                        syncQueue.Enqueue(rootItem);
                        while (syncQueue.Count > 0)
                        {
                            SyncItem item = syncQueue.Dequeue();
                            if (item == null)
                            {
                                break;
                            }
                            result = SyncFromRemoteToLocal(item);
                            if (!result.Success)
                            {
                                CompleteTransfer(false, result.Exception);
                                return;
                            }
                        }
                    }
                }
                else if (syncInfo.syncDirection == SyncInfo.SyncDirection.FromLocalToRemote)   // From local to remote
                {
                    // Sync from local to remote
                    if (State == FileTransferState.Running)
                    {
                        // One-way local to remote: only the local-to-remote pass runs, and
                        // DeleteFolders is not called here either.
                        syncQueue.Enqueue(rootItem);
                        while (syncQueue.Count > 0)
                        {
                            SyncItem item = syncQueue.Dequeue();
                            if (item == null)
                            {
                                break;
                            }
                            result = SyncFromLocalToRemote(item);
                            if (!result.Success)
                            {
                                CompleteTransfer(false, result.Exception);
                                return;
                            }
                        }
                    }
                }

                // If the state is no longer Running here, the run was cancelled mid-walk. The
                // failure passed on is then shown as Cancelled, because CompleteTransfer checks
                // the state before the succeeded flag.
                if (State == FileTransferState.Running)
                {
                    result = new ResultType(true);
                }
                else
                {
                    result = new ResultType(false);
                }

                // A run that ends normally passes no exception, so the description shows the plain
                // completed or failed text.
                CompleteTransfer(result.Success, null);
            }).ContinueWith(t => CompleteTransfer(false, t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// NOT IMPLEMENTED!
        /// </summary>
        public override void ResumeTransfer()
        {
        }

        /// <summary>
        /// Syncs one folder pair by walking the remote listing. For each entry it looks up the
        /// database records and the local entry with the same name, then downloads, uploads,
        /// deletes or records. It returns the first failure and stops there. A cancel breaks the
        /// loop but still returns success, so the caller has to check State. Subfolders that stay
        /// paired are enqueued for the caller's loop.
        /// </summary>
        private ResultType SyncFromRemoteToLocal(SyncItem item)
        {
            ResultType result;

            // Each listing is filtered by ContentsOfDirectory and fails once the task is
            // cancelled. A failure is returned before any change is made in this folder.
            ResultType localResult = ContentsOfDirectory(sourceWrapper, item.localFolderMeta);
            if (!localResult.Success)
            {
                return localResult;
            }

            ResultType remoteResult = ContentsOfDirectory(targetWrapper, item.remoteFolderMeta);
            if (!remoteResult.Success)
            {
                return remoteResult;
            }

            // Starting from success means a folder with no remote entries, or a loop broken by
            // cancel, reports success.
            result = new ResultType(true);
            List<Metadata> localMetaList = localResult.Data as List<Metadata>;
            List<Metadata> remoteMetaList = remoteResult.Data as List<Metadata>;
            // "From remote to local" never writes to the remote side (it also skips the write
            // probe); local edits and deletions then stay local.
            bool writeRemote = syncInfo.syncDirection == SyncInfo.SyncDirection.TwoWays;

            // Iterate remote files and synchronize
            foreach (Metadata remoteMeta in remoteMetaList)
            {
                // Checked per entry, so a cancel takes effect between files. A transfer that is
                // already running is stopped only by the wrapper's CancelOperation.
                if (this.State != FileTransferState.Running)
                {
                    break;
                }

                // Skip remote entries whose names cannot be used as a single local file or folder name
                if (!IsPlainFileName(remoteMeta.Name))
                {
                    // A skipped entry is neither transferred nor recorded, so it is skipped again
                    // on every run.
                    CommonUtil.LogDebug("Skipped remote item with invalid name " + remoteMeta.Name);
                    continue;
                }

                // remoteMetaInSyncDB is this remote entry as last recorded, localMetaUnderRemote
                // is the current local entry with the same name in this folder, and
                // localMetaInSyncDB is the local record paired with this remote entry. Every
                // decision below compares current values with recorded ones to tell whether a side
                // changed, was added or was deleted since the last sync.
                Metadata remoteMetaInSyncDB = syncRemoteDAO.GetRemoteItemByRemoteMeta(remoteMeta);
                Metadata localMetaUnderRemote = GetMetadataByName(remoteMeta, localMetaList);
                Metadata localMetaInSyncDB = syncLocalDAO.GetLocalItemByRemoteMeta(remoteMeta);

                // Deal with folder
                if (remoteMeta.IsDir)
                {
                    // A folder the database does not know is new: create it locally if needed,
                    // record the pair, and descend into it.
                    if (remoteMetaInSyncDB == null)
                    {
                        // Remote folder doesn't exist in sync DB --> Add
                        if (localMetaUnderRemote == null)
                        {
                            string localFolderPath = Path.Combine(item.localFolderMeta.Path, remoteMeta.Name);
                            localMetaUnderRemote = new Metadata();
                            localMetaUnderRemote.Name = remoteMeta.Name;
                            localMetaUnderRemote.Path = localFolderPath;
                            localMetaUnderRemote.IsDir = true;
                            localMetaUnderRemote.Parent = item.localFolderMeta;
                            // The Exists check after CreateDirectory turns a folder that could not
                            // be made into a failure that ends this pass.
                            Directory.CreateDirectory(localFolderPath);
                            if (!Directory.Exists(localFolderPath))
                            {
                                GenericException exception = new GenericException("Failed to create local folder.");
                                result = new ResultType(false, exception);
                                break;
                            }
                        }

                        // Inside this branch remoteMetaInSyncDB is always null, so the remote
                        // record is always added here. The local record is added only when the
                        // database holds none for this remote entry.
                        if (remoteMetaInSyncDB == null)
                        {
                            syncRemoteDAO.AddRemoteItem(remoteMeta, localMetaUnderRemote);    // Add to remote sync DB
                        }
                        if (localMetaInSyncDB == null)
                        {
                            syncLocalDAO.AddLocalItem(localMetaUnderRemote, remoteMeta);      // Add to local sync DB
                        }
                    }
                    else
                    {
                        // The folder was synced before (there is a local record) but is now
                        // missing locally, so it was deleted locally since the last sync. It is
                        // queued for deletion on the remote side.
                        if (localMetaInSyncDB != null && localMetaUnderRemote == null)
                        {
                            // Since local folder lost, delete remote folder later
                            delRemoteFolders.Add(remoteMeta);
                        }
                        // With no local folder there is nothing to pair, so the folder is not
                        // descended into.
                        if (localMetaUnderRemote == null)
                        {
                            continue;
                        }
                    }

                    // localMetaUnderRemote is either the listed local folder or the one just built
                    // with Name, Path, IsDir and Parent set, so the child pass can list it.
                    SyncItem newSyncItem = new SyncItem(localMetaUnderRemote, remoteMeta);
                    syncQueue.Enqueue(newSyncItem);     // Add sub folders to queue
                }
                else    // Deal with file
                {
                    if (remoteMetaInSyncDB != null)       // Existed remote file
                    {
                        // True when the remote time matches the recorded one closely enough for
                        // SyncUtil.FuzzyCompareDate, meaning the remote file has not changed since
                        // the last sync.
                        if (SyncUtil.FuzzyCompareDate(remoteMeta.LastModifiedTime, remoteMetaInSyncDB.LastModifiedTime)) // Not changed
                        {
                            // Whether local file changed
                            if (localMetaUnderRemote != null && localMetaInSyncDB != null)
                            {
                                // Remote unchanged but local changed since its record, and two-way
                                // mode: upload over the remote. For example, a record of 10:00 and
                                // a current local time of 10:05 with an unchanged remote leads to
                                // an upload.
                                if (writeRemote && !SyncUtil.FuzzyCompareDate(localMetaUnderRemote.LastModifiedTime, localMetaInSyncDB.LastModifiedTime))
                                {
                                    result = UploadLocalFileToRemote(localMetaUnderRemote, remoteMeta, item.remoteFolderMeta, true);
                                    if (!result.Success)
                                    {
                                        break;
                                    }

                                    // Update sync DB
                                    ResultType listResult = ContentsOfDirectory(targetWrapper, item.remoteFolderMeta);
                                    if (!listResult.Success)
                                    {
                                        result = listResult;
                                        break;
                                    }
                                    // The folder is listed again because the upload left a new
                                    // remote entry whose size and time differ from remoteMeta.
                                    // Copying the fresh values into remoteMeta makes the stored
                                    // record match, so the next run sees this file as unchanged on
                                    // both sides.
                                    List<Metadata> remoteContentList = listResult.Data as List<Metadata>;
                                    Metadata remoteContent = this.GetMetadataByName(localMetaUnderRemote, remoteContentList);
                                    if (remoteContent != null)
                                    {
                                        remoteMeta.FileSize = remoteContent.FileSize;
                                        remoteMeta.LastModifiedTime = remoteContent.LastModifiedTime;
                                        // If the uploaded entry is not found by name, neither
                                        // record is updated, so the next run sees the local change
                                        // again and repeats the upload.
                                        syncLocalDAO.UpdateLocalItem(localMetaUnderRemote);
                                        syncRemoteDAO.UpdateRemoteItem(remoteMeta);
                                    }
                                }
                            }
                            else if (writeRemote && localMetaInSyncDB != null && localMetaUnderRemote == null)    // Local items are deleted => Delete also remote items
                            {
                                // The local copy existed at the last sync but is gone now, so in
                                // two-way mode the deletion is carried over to the remote side.
                                List<Metadata> toDelMetaList = new List<Metadata>();
                                toDelMetaList.Add(remoteMeta);
                                // The remote delete runs before the records are removed. If it
                                // fails, the pass stops and the records stay, so the next run
                                // compares the same way and tries the delete again.
                                result = targetWrapper.DeleteFileOrFoldersAsync(toDelMetaList).Result;
                                if (!result.Success)
                                {
                                    break;
                                }
                                // Delete from sync DB
                                syncRemoteDAO.DeleteRemoteItem(remoteMetaInSyncDB);
                                syncLocalDAO.DeleteLocalItem(localMetaInSyncDB);

                                CommonUtil.LogDebug("Deleted remote file " + remoteMeta.Name);
                            }
                        }
                        else    // Remote file changed
                        {
                            // Remote file changed since its record.
                            if (localMetaUnderRemote != null && localMetaInSyncDB != null)
                            {
                                // Only the remote side changed, so the remote copy is downloaded
                                // over the local file.
                                if (SyncUtil.FuzzyCompareDate(localMetaUnderRemote.LastModifiedTime, localMetaInSyncDB.LastModifiedTime))//Local file not changed
                                {
                                    // Download remote file
                                    result = DownloadRemoteFileToLocal(remoteMeta, item.localFolderMeta);
                                    if (!result.Success)
                                    {
                                        break;
                                    }

                                    // The local metadata takes the remote's time and size, so the
                                    // record written below matches the remote entry that was just
                                    // downloaded.
                                    localMetaUnderRemote.LastModifiedTime = remoteMeta.LastModifiedTime;
                                    localMetaUnderRemote.FileSize = remoteMeta.FileSize;
                                }
                                else if (writeRemote && localMetaUnderRemote.LastModifiedTime > remoteMeta.LastModifiedTime)//Local file changed and is newer
                                {
                                    // Both sides changed. In two-way mode a strictly newer local
                                    // time uploads over the remote. On a tie, an older local time
                                    // or one-way mode, nothing moves, but the records below are
                                    // still updated to the current values of both sides.
                                    result = UploadLocalFileToRemote(localMetaUnderRemote, remoteMeta, item.remoteFolderMeta, true);
                                    if (!result.Success)
                                    {
                                        break;
                                    }

                                    // The uploaded entry is found by name in a fresh listing so
                                    // the remote record below stores its real size and time.
                                    ResultType listResult = ContentsOfDirectory(targetWrapper, item.remoteFolderMeta);
                                    if (!listResult.Success)
                                    {
                                        result = listResult;
                                        break;
                                    }
                                    List<Metadata> remoteContentList = listResult.Data as List<Metadata>;
                                    Metadata remoteContent = this.GetMetadataByName(localMetaUnderRemote, remoteContentList);
                                    if (remoteContent != null)
                                    {
                                        remoteMeta.FileSize = remoteContent.FileSize;
                                        remoteMeta.LastModifiedTime = remoteContent.LastModifiedTime;
                                    }
                                }
                            }
                            else
                            {
                                // Download remote file
                                if (localMetaUnderRemote == null)
                                {
                                    // No local file or no local record: metadata is built for the
                                    // path the download will create, so there is a local entry to
                                    // record.
                                    localMetaUnderRemote = Metadata.GenerateLocalMetadata(Path.Combine(item.localFolderMeta.Path, remoteMeta.Name), false);
                                }

                                // The metadata is updated only when the download succeeded; a
                                // failure is caught by the check that follows.
                                result = DownloadRemoteFileToLocal(remoteMeta, item.localFolderMeta);
                                if (result.Success)
                                {
                                    localMetaUnderRemote.LastModifiedTime = remoteMeta.LastModifiedTime;
                                    localMetaUnderRemote.FileSize = remoteMeta.FileSize;
                                }
                            }

                            if (!result.Success)
                            {
                                break;
                            }

                            // The remote record now holds the current remote size and time, so
                            // this file compares as unchanged on the next run.
                            syncRemoteDAO.UpdateRemoteItem(remoteMeta);

                            // The local record is added when the remote file was known but its
                            // local partner was not, and updated otherwise.
                            if (localMetaInSyncDB == null)
                            {
                                syncLocalDAO.AddLocalItem(localMetaUnderRemote, remoteMeta);     // Add to local sync DB
                            }
                            else
                            {
                                syncLocalDAO.UpdateLocalItem(localMetaUnderRemote);
                            }
                        }
                    }
                    else    // New remote file
                    {
                        // A new remote file with a local file of the same name already in place.
                        if (localMetaUnderRemote != null)
                        {
                            // A file found on both sides but unknown to the DB is a first-time
                            // pairing. In two-way mode the later modification time wins. On a tie,
                            // or in one-way mode, the remote copy is downloaded.
                            if (writeRemote && localMetaUnderRemote.LastModifiedTime > remoteMeta.LastModifiedTime) //Local file is newer
                            {
                                result = UploadLocalFileToRemote(localMetaUnderRemote, remoteMeta, item.remoteFolderMeta, true);
                                if (result.Success)
                                {
                                    ResultType listResult = ContentsOfDirectory(targetWrapper, item.remoteFolderMeta);
                                    if (!listResult.Success)
                                    {
                                        result = listResult;
                                        break;
                                    }
                                    List<Metadata> remoteContentList = listResult.Data as List<Metadata>;
                                    Metadata remoteContent = this.GetMetadataByName(localMetaUnderRemote, remoteContentList);
                                    if (remoteContent != null)
                                    {
                                        remoteMeta.FileSize = remoteContent.FileSize;
                                        remoteMeta.LastModifiedTime = remoteContent.LastModifiedTime;
                                    }
                                }
                            }
                            else    // Remote file is not older
                            {
                                // The metadata is set before the result is checked, but the check
                                // below stops the pass before anything reaches the database.
                                result = DownloadRemoteFileToLocal(remoteMeta, item.localFolderMeta);

                                localMetaUnderRemote.LastModifiedTime = remoteMeta.LastModifiedTime;
                                localMetaUnderRemote.FileSize = remoteMeta.FileSize;
                            }
                        }
                        else
                        {
                            // Nothing local by this name: plain download, with metadata built for
                            // the destination path.
                            localMetaUnderRemote = Metadata.GenerateLocalMetadata(Path.Combine(item.localFolderMeta.Path, remoteMeta.Name), false);

                            result = DownloadRemoteFileToLocal(remoteMeta, item.localFolderMeta);
                            localMetaUnderRemote.LastModifiedTime = remoteMeta.LastModifiedTime;
                            localMetaUnderRemote.FileSize = remoteMeta.FileSize;
                        }

                        // A failure stops the pass before any record is written, so on the next
                        // run the file still counts as new.
                        if (!result.Success)
                        {
                            break;
                        }

                        // Add item to sync DB
                        syncRemoteDAO.AddRemoteItem(remoteMeta, localMetaUnderRemote);
                        // The remote record is always added here; the local record is updated if
                        // one already exists for this remote entry and added otherwise.
                        if (localMetaInSyncDB != null)
                        {
                            syncLocalDAO.UpdateLocalItem(localMetaUnderRemote);
                        }
                        else
                        {
                            syncLocalDAO.AddLocalItem(localMetaUnderRemote, remoteMeta);
                        }
                    }
                }
            }

            // On success the database now reflects every entry handled in this folder, and the
            // subfolders are waiting in syncQueue.
            return result;
        }

        /// <summary>
        /// Mirror of SyncFromRemoteToLocal that walks the local listing. Lookups are keyed by the
        /// local entry, and remote entries are found by name in the remote listing. It uploads new
        /// or changed local files, carries remote file deletions to the local side in two-way mode,
        /// and queues local folders whose remote partner vanished. A cancel breaks the loop with
        /// success, and the first failure ends it.
        /// </summary>
        private ResultType SyncFromLocalToRemote(SyncItem item)
        {
            ResultType result;

            ResultType localResult = ContentsOfDirectory(sourceWrapper, item.localFolderMeta);
            if (!localResult.Success)
            {
                return localResult;
            }

            ResultType remoteResult = ContentsOfDirectory(targetWrapper, item.remoteFolderMeta);
            if (!remoteResult.Success)
            {
                return remoteResult;
            }

            result = new ResultType(true);
            List<Metadata> localMetaList = localResult.Data as List<Metadata>;
            List<Metadata> remoteMetaList = remoteResult.Data as List<Metadata>;
            // "From local to remote" never writes to the local side; remote deletions then stay
            // remote and the local copy wins a first-time pairing.
            bool writeLocal = syncInfo.syncDirection == SyncInfo.SyncDirection.TwoWays;

            // Iterate local files and synchronize
            foreach (Metadata localMeta in localMetaList)
            {
                // Checked between entries, so a cancel stops the pass before the next local file.
                if (this.State != FileTransferState.Running)
                {
                    break;
                }

                // localMetaInSyncDB is this local entry as last recorded, remoteMetaInSyncDB is
                // the remote record paired with it, and remoteMetaUnderLocal is the current remote
                // entry with the same name.
                Metadata localMetaInSyncDB = syncLocalDAO.GetLocalItemByLocalMeta(localMeta);
                Metadata remoteMetaInSyncDB = syncRemoteDAO.GetRemoteItemByLocalMeta(localMeta);
                Metadata remoteMetaUnderLocal = GetMetadataByName(localMeta, remoteMetaList);

                // Deal with folder
                if (localMeta.IsDir)
                {
                    // A local folder the database does not know. The remote folder is created and
                    // the pair recorded only when no remote folder of that name exists. If one
                    // exists, nothing is recorded, but the folder is still descended into.
                    if (localMetaInSyncDB == null)
                    {
                        // Local folder doesn't exist in sync DB --> Add
                        if (remoteMetaUnderLocal == null)
                        {
                            // The call blocks until the folder exists; result.Data carries the new
                            // remote folder's metadata, which becomes the pair's remote side.
                            result = targetWrapper.CreateFolderAsync(item.remoteFolderMeta, localMeta.Name).Result;
                            if (!result.Success)
                            {
                                break;
                            }
                            remoteMetaUnderLocal = result.Data as Metadata;

                            // The remote record is checked separately, so a remote record left
                            // over from an earlier run is not added twice.
                            if (remoteMetaInSyncDB == null)
                            {
                                syncRemoteDAO.AddRemoteItem(remoteMetaUnderLocal, localMeta);    // Add to remote sync DB
                            }
                            if (localMetaInSyncDB == null)
                            {
                                syncLocalDAO.AddLocalItem(localMeta, remoteMetaUnderLocal);      // Add to local sync DB
                            }
                        }
                    }
                    else
                    {
                        // Known folder that vanished from the remote side: the local folder is
                        // queued for deletion, and the pass does not descend into it.
                        if (remoteMetaInSyncDB != null && remoteMetaUnderLocal == null)
                        {
                            // Since remote folder lost, delete local folder later
                            delLocalFolders.Add(localMeta);
                        }
                        if (remoteMetaUnderLocal == null)
                        {
                            continue;
                        }
                    }

                    SyncItem newSyncItem = new SyncItem(localMeta, remoteMetaUnderLocal);
                    syncQueue.Enqueue(newSyncItem);     // Add sub folders to queue
                }
                else    // Deal with file
                {
                    if (localMetaInSyncDB != null)       // Existed file
                    {
                        // The local file matches its record closely enough for
                        // SyncUtil.FuzzyCompareDate, so only remote-side changes matter here.
                        if (SyncUtil.FuzzyCompareDate(localMeta.LastModifiedTime, localMetaInSyncDB.LastModifiedTime)) // Not changed
                        {
                            // Whether remote file changed
                            if (remoteMetaInSyncDB != null)
                            {
                                // Remote file recorded but now missing, so it was deleted
                                // remotely. In two-way mode the local file and both records are
                                // removed. In one-way mode the local file and records stay as they
                                // are.
                                if (writeLocal && remoteMetaUnderLocal == null)
                                {
                                    // The check lets a file that disappeared after the listing was
                                    // taken pass without an error; the records are removed either
                                    // way.
                                    if (File.Exists(localMeta.Path))
                                    {
                                        File.Delete(localMeta.Path);
                                    }
                                    // Delete the corresponding sync info in DB
                                    syncLocalDAO.DeleteLocalItem(localMetaInSyncDB);
                                    syncRemoteDAO.DeleteRemoteItem(remoteMetaInSyncDB);

                                    CommonUtil.LogDebug("Deleted local file " + localMeta.Path);
                                }
                            }
                        }
                        else    // Local file changed
                        {
                            // The local file was edited after the remote copy was deleted, or, from
                            // local to remote, while the remote copy is still there. The edit wins
                            // and the file is uploaded again, not deleted.
                            if (remoteMetaInSyncDB != null && (remoteMetaUnderLocal == null || !writeLocal))   // Remote file deleted, or one-way --> Upload changed local file again
                            {
                                // Upload local file, over the remote copy if there is one
                                result = UploadLocalFileToRemote(localMeta, remoteMetaUnderLocal, item.remoteFolderMeta, remoteMetaUnderLocal != null);
                                // A failed upload stops the pass and leaves the records unchanged.
                                // When remoteMetaInSyncDB is null, or in two-way mode with the
                                // remote copy still present, this branch does nothing.
                                if (!result.Success)
                                {
                                    break;
                                }

                                // The folder is listed again because the upload produced a new
                                // remote entry; looking it up by name gives the size and time to
                                // record.
                                ResultType listResult = ContentsOfDirectory(targetWrapper, item.remoteFolderMeta);
                                if (!listResult.Success)
                                {
                                    result = listResult;
                                    break;
                                }
                                List<Metadata> remoteContentList = listResult.Data as List<Metadata>;
                                // remoteMetaUnderLocal now refers to the fresh entry, so the
                                // stored remote record matches what the remote side really holds.
                                remoteMetaUnderLocal = this.GetMetadataByName(localMeta, remoteContentList);
                                if (remoteMetaUnderLocal != null)
                                {
                                    syncLocalDAO.UpdateLocalItem(localMeta);
                                    syncRemoteDAO.UpdateRemoteItem(remoteMetaUnderLocal);
                                }
                            }
                        }
                    }
                    else    // New local file
                    {
                        // A new local file with a remote file of the same name already in place.
                        if (remoteMetaUnderLocal != null)
                        {
                            // On a first-time pairing the later modification time wins, and on a
                            // tie the remote copy is downloaded. This matches the rule in
                            // SyncFromRemoteToLocal. In one-way mode the local copy is uploaded.
                            if (!writeLocal || localMeta.LastModifiedTime > remoteMetaUnderLocal.LastModifiedTime)     // Upload local file
                            {
                                // The remote copy of that name is replaced: uploaded, old entry
                                // deleted, new entry renamed.
                                result = UploadLocalFileToRemote(localMeta, remoteMetaUnderLocal, item.remoteFolderMeta, true);
                            }
                            else    // Download remote file
                            {
                                // Two-way mode with a remote time equal to or later than the local
                                // one: the remote copy overwrites the local file.
                                result = DownloadRemoteFileToLocal(remoteMetaUnderLocal, item.localFolderMeta);
                            }
                        }
                        else
                        {
                            // Upload local file
                            result = UploadLocalFileToRemote(localMeta, null, item.remoteFolderMeta, false);
                        }

                        // A failure stops the pass with no records written, so the file is still
                        // new on the next run.
                        if (!result.Success)
                        {
                            break;
                        }

                        // The remote folder is listed again even after a download, so the remote
                        // record below always uses what the remote side holds now.
                        ResultType listResult = ContentsOfDirectory(targetWrapper, item.remoteFolderMeta);
                        if (!listResult.Success)
                        {
                            result = listResult;
                            break;
                        }
                        List<Metadata> remoteContentList = listResult.Data as List<Metadata>;
                        // If the entry is not found, neither record is written and the file is
                        // treated as new again on the next run.
                        remoteMetaUnderLocal = this.GetMetadataByName(localMeta, remoteContentList);
                        if (remoteMetaUnderLocal != null)
                        {
                            // Update sync info to DB
                            if (remoteMetaInSyncDB != null)
                            {
                                syncRemoteDAO.UpdateRemoteItem(remoteMetaUnderLocal);
                            }
                            else
                            {
                                syncRemoteDAO.AddRemoteItem(remoteMetaUnderLocal, localMeta);
                            }
                            // The local record is added with localMeta as listed at the start of
                            // this folder's pass.
                            syncLocalDAO.AddLocalItem(localMeta, remoteMetaUnderLocal);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Downloads into the temp folder under the remote name, then replaces the destination: any
        /// existing file is deleted and the temp file is moved into place. For a remote
        /// "report.txt" and a local folder "Docs", the file lands as temp/report.txt first and ends
        /// up as Docs/report.txt. Any error in the replace step becomes a failed result.
        /// </summary>
        private ResultType DownloadRemoteFileToLocal(Metadata remoteMeta, Metadata localFolderMeta)
        {
            CommonUtil.LogDebug(string.Format("Downloading filepath {0}", remoteMeta.Path));

            // The name is joined onto folder paths below. Rejecting names with separators or "."
            // and ".." makes each joined path name an entry directly inside its folder.
            if (!IsPlainFileName(remoteMeta.Name))
            {
                return new ResultType(false, new GenericException("Invalid file name: " + remoteMeta.Name));
            }

            // Title is a UI-bound property, so it is set on the main thread; the download itself
            // does not wait for this.
            ThreadUtil.RunOnMainThread(() =>
            {
                Title = LocalizationUtil.GetString("sync_status_syncing") + " " + remoteMeta.Name;
            });

            // The temp path depends only on the file name, so each download reuses the same temp
            // location for that name.
            string localTempFilePath = System.IO.Path.Combine(PathUtil.TempFolder, remoteMeta.Name);

            // Generate local metadata
            Metadata localFileMeta = Metadata.GenerateLocalMetadata(localTempFilePath, false);
            // Blocks until the wrapper finishes. The callback passes bytes done and total size to
            // UpdateProgress, which throttles the UI updates.
            ResultType result = targetWrapper.DownloadServerFileToLocalFileAsync(remoteMeta, localFileMeta, (long finished, long fileSize) =>
            {
                UpdateProgress(finished, fileSize);
            }).Result;
            if (result.Success)
            {
                string newPath = System.IO.Path.Combine(localFolderMeta.Path, remoteMeta.Name);
                try
                {
                    // The existing file is deleted first because File.Move without an overwrite
                    // flag fails when the destination exists.
                    if (File.Exists(newPath))
                    {
                        File.Delete(newPath);
                    }
                    File.Move(localTempFilePath, newPath);
                }
                catch (Exception ex)
                {
                    result = new ResultType(false, ex);
                }
            }

            return result;
        }

        /// <summary>
        /// Copies the local file to the temp folder under a name ending in the syncing suffix,
        /// uploads that copy into the remote folder, deletes the old remote copy when overwriting,
        /// and renames the uploaded entry to the local file's name. Uploading under the temp name
        /// means a listing by ContentsOfDirectory shows no half-uploaded file under the real name.
        /// </summary>
        private ResultType UploadLocalFileToRemote(Metadata localFileMeta, Metadata remoteFileMeta, Metadata remoteFolderMeta, bool overwrite)
        {
            ResultType result = null;

            CommonUtil.LogDebug(string.Format("Uploading file {0}", localFileMeta.Path));

            ThreadUtil.RunOnMainThread(() =>
            {
                Title = LocalizationUtil.GetString("sync_status_syncing") + " " + localFileMeta.Name;
            });

            // For a local "notes.txt" the temp copy is notes.txt.syncing, a name
            // ContentsOfDirectory filters out.
            string syncingFileName = localFileMeta.Name + FILENAME_SUFFIX_SYNCING;
            string syncingFilePath = System.IO.Path.Combine(PathUtil.TempFolder, syncingFileName);

            // Generate uploaded local metadata
            Metadata localUploadFileMeta = Metadata.GenerateLocalMetadata(syncingFilePath, false);

            // Copy file with lock to temp folder
            try
            {
                // A copy left behind by an earlier upload is removed first, since File.Copy
                // without an overwrite flag fails when the target exists.
                if (File.Exists(syncingFilePath))
                {
                    File.Delete(syncingFilePath);
                }
                // The upload reads this copy, not the user's file, so a copy failure ends the
                // upload before anything reaches the remote side.
                File.Copy(localFileMeta.Path, syncingFilePath);
            }
            catch (Exception ex)
            {
                result = new ResultType(false, ex);
                return result;
            }

            // Upload file
            result = targetWrapper.UploadLocalFileToServerFolderAsync(localUploadFileMeta, remoteFolderMeta, (long finished, long fileSize) =>
            {
                            UpdateProgress(finished, fileSize);
            }).Result;
            if (result.Success)
            {
                // The old remote copy is deleted before the rename so the uploaded entry can take
                // its name. The delete result is discarded, and the rename result decides success.
                if (overwrite && remoteFileMeta != null)
                {
                    List<Metadata> toDelMetaList = new List<Metadata>();
                    toDelMetaList.Add(remoteFileMeta);
                    _ = targetWrapper.DeleteFileOrFoldersAsync(toDelMetaList).Result;
                }

                // result.Data from the upload is the uploaded remote entry. Renaming it to
                // localFileMeta's name gives it the real name, and the rename result is what this
                // method returns.
                Metadata remoteUploadFileMeta = result.Data as Metadata;
                // Rename remote file
                result = targetWrapper.RenameFileOrFolderAsync(remoteUploadFileMeta, localFileMeta).Result;
            }

            return result;
        }

        /// <summary>
        /// Runs after both passes in two-way mode. Remote folders are deleted before local ones,
        /// and the first failure ends the method and the run.
        /// </summary>
        private ResultType DeleteFolders()
        {
            ResultType result = new ResultType(true);

            // Delete remote folders
            foreach (Metadata remoteFolder in delRemoteFolders)
            {
                result = DeleteRemoteFolders(remoteFolder);
                if (!result.Success)
                {
                    break;
                }
            }
            if (!result.Success)
            {
                return result;
            }

            // Delete local folders
            foreach (Metadata localFolder in delLocalFolders)
            {
                result = DeleteLocalFolders(localFolder);
                if (!result.Success)
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Deletes a remote folder depth-first. Files are removed one at a time together with their
        /// records, subfolders through a recursive call, then the folder itself and its records.
        /// The target root is refused with a plain failure, which ends DeleteFolders. If the
        /// listing fails, nothing is deleted and the initial success is returned. Results of the
        /// recursive calls are not checked.
        /// </summary>
        private ResultType DeleteRemoteFolders(Metadata remoteFolderMeta)
        {
            ResultType result = new ResultType(true);

            // Don't delete target remote folder
            if (remoteFolderMeta.Path.Equals(TargetFolderMeta.Path))
            {
                result = new ResultType(false);
                return result;
            }

            ResultType contentsResult = ContentsOfDirectory(targetWrapper, remoteFolderMeta);
            if (contentsResult.Success)
            {
                List<Metadata> remoteMetaList = (List<Metadata>)contentsResult.Data;
                // delete sub folders or files
                foreach (Metadata meta in remoteMetaList)
                {
                    if (meta.IsDir)
                    {
                        DeleteRemoteFolders(meta);
                    }
                    else
                    {
                        CommonUtil.LogDebug("Delete remote file " + meta.Name);

                        List<Metadata> toDelMetaList = new List<Metadata>();
                        toDelMetaList.Add(meta);
                        // Each file is deleted on its own so its records can be removed right
                        // after its own delete succeeds.
                        result = targetWrapper.DeleteFileOrFoldersAsync(toDelMetaList).Result;
                        if (!result.Success)
                        {
                            break;
                        }

                        // Records are looked up by the remote entry as listed now, so entries
                        // never recorded are simply skipped.
                        Metadata remoteMetaInSyncDB = syncRemoteDAO.GetRemoteItemByRemoteMeta(meta);
                        if (remoteMetaInSyncDB != null)
                        {
                            syncRemoteDAO.DeleteRemoteItem(remoteMetaInSyncDB);
                        }
                        Metadata localMetaInSyncDB = syncLocalDAO.GetLocalItemByRemoteMeta(meta);
                        if (localMetaInSyncDB != null)
                        {
                            syncLocalDAO.DeleteLocalItem(localMetaInSyncDB);
                        }
                    }
                }

                CommonUtil.LogDebug("Delete remote file " + remoteFolderMeta.Name);

                // Delete current folder
                List<Metadata> toDelFolders = new List<Metadata>();
                toDelFolders.Add(remoteFolderMeta);
                // The folder's own records are removed only when its delete succeeds, so a failed
                // delete leaves them for the next run to find.
                result = targetWrapper.DeleteFileOrFoldersAsync(toDelFolders).Result;

                if (result.Success)
                {
                    Metadata remoteMetaInSyncDB = syncRemoteDAO.GetRemoteItemByRemoteMeta(remoteFolderMeta);
                    if (remoteMetaInSyncDB != null)
                    {
                        syncRemoteDAO.DeleteRemoteItem(remoteMetaInSyncDB);
                    }

                    Metadata localMetaInSyncDB = syncLocalDAO.GetLocalItemByRemoteMeta(remoteFolderMeta);
                    if (localMetaInSyncDB != null)
                    {
                        syncLocalDAO.DeleteLocalItem(localMetaInSyncDB);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Local counterpart of DeleteRemoteFolders: it uses sourceWrapper and looks records up by
        /// the local entry. The local source root is refused with a plain failure, and a failed
        /// listing returns success without deleting anything.
        /// </summary>
        private ResultType DeleteLocalFolders(Metadata localFolderMeta)
        {
            ResultType result = new ResultType(true);

            // Don't delete local source folder
            if (localFolderMeta.Path.Equals(sourceMetadata.Path))
            {
                result = new ResultType(false);
                return result;
            }

            ResultType contentsResult = ContentsOfDirectory(sourceWrapper, localFolderMeta);
            if (contentsResult.Success)
            {
                List<Metadata> metaList = (List<Metadata>)contentsResult.Data;
                // delete sub folders or files
                foreach (Metadata meta in metaList)
                {
                    if (meta.IsDir)
                    {
                        DeleteLocalFolders(meta);
                    }
                    else
                    {
                        CommonUtil.LogDebug("Delete local file " + meta.Name);

                        List<Metadata> toDelMetaList = new List<Metadata>();
                        toDelMetaList.Add(meta);
                        // Local files are deleted through the wrapper, one per call, with their
                        // records removed right after each success.
                        result = sourceWrapper.DeleteFileOrFoldersAsync(toDelMetaList).Result;
                        if (!result.Success)
                        {
                            break;
                        }

                        Metadata remoteMetaInSyncDB = syncRemoteDAO.GetRemoteItemByLocalMeta(meta);
                        if (remoteMetaInSyncDB != null)
                        {
                            syncRemoteDAO.DeleteRemoteItem(remoteMetaInSyncDB);
                        }
                        Metadata localMetaInSyncDB = syncLocalDAO.GetLocalItemByLocalMeta(meta);
                        if (localMetaInSyncDB != null)
                        {
                            syncLocalDAO.DeleteLocalItem(localMetaInSyncDB);
                        }
                    }
                }

                CommonUtil.LogDebug("Delete remote file " + localFolderMeta.Name);

                // Delete current folder
                List<Metadata> toDelFolders = new List<Metadata>();
                toDelFolders.Add(localFolderMeta);
                // The folder's records are removed only after the folder delete succeeds.
                result = sourceWrapper.DeleteFileOrFoldersAsync(toDelFolders).Result;

                if (result.Success)
                {
                    Metadata remoteMetaInSyncDB = syncRemoteDAO.GetRemoteItemByLocalMeta(localFolderMeta);
                    if (remoteMetaInSyncDB != null)
                    {
                        syncRemoteDAO.DeleteRemoteItem(remoteMetaInSyncDB);
                    }

                    Metadata localMetaInSyncDB = syncLocalDAO.GetLocalItemByLocalMeta(localFolderMeta);
                    if (localMetaInSyncDB != null)
                    {
                        syncLocalDAO.DeleteLocalItem(localMetaInSyncDB);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Accepts a name only if it can stand as one entry in a folder: "a.txt" passes, while "",
        /// ".", "..", and "sub/x" fail, since '/' is among the invalid file name characters.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name != "."
                && name != ".."
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Linear scan returning the first entry with an equal name, or null when none matches. The
        /// match is exact and case-sensitive, so "Report.txt" and "report.txt" do not pair.
        /// </summary>
        private Metadata GetMetadataByName(Metadata metadata, List<Metadata> metadataList)
        {
            Metadata existedSyncMeta = null;
            foreach (Metadata meta in metadataList)
            {
                if (meta.Name.Equals(metadata.Name))
                {
                    existedSyncMeta = meta;
                    break;
                }
            }

            return existedSyncMeta;
        }

        /// <summary>
        /// Proves the remote root can be listed and written. It writes a probe file in the temp
        /// folder, uploads it, lists the root again and deletes the probe if found. A failed first
        /// listing or upload returns that failure. A probe missing after a successful upload yields
        /// a GenericException. If the second listing fails, the upload's success is returned.
        /// </summary>
        private ResultType CheckSyncCondition()
        {
            ResultType result = ContentsOfDirectory(targetWrapper, TargetFolderMeta);
            if (!result.Success)
            {
                return result;
            }

            //Generate testing file in lock to temp folder
            string filePath = Path.Combine(PathUtil.TempFolder, SYNC_TEST_FILENAME);
            // The probe is written fresh on every check, replacing any earlier copy in the temp
            // folder.
            using (StreamWriter sw = new StreamWriter(filePath))
            {
                sw.WriteLine("Testing file sync ability...");
            }
            Metadata localMeta = Metadata.GenerateLocalMetadata(filePath, false);
            result = targetWrapper.UploadLocalFileToServerFolderAsync(localMeta, TargetFolderMeta, null).Result;
            if (result.Success)
            {
                // Check upload result
                ResultType getFilesResult = targetWrapper.ContentsOfDirectoryAsync(TargetFolderMeta).Result;
                // The wrapper is called directly here, not through ContentsOfDirectory, because
                // that method filters the probe name out and the probe could never be found.
                if (getFilesResult.Success)
                {
                    List<Metadata> remoteMetaList = getFilesResult.Data as List<Metadata>;
                    Metadata uploadedMeta = null;
                    foreach (Metadata meta in remoteMetaList)
                    {
                        if (SYNC_TEST_FILENAME.Equals(meta.Name))
                        {
                            uploadedMeta = meta;
                            break;
                        }
                    }
                    if (uploadedMeta != null)
                    {
                        // Delete uploaded file
                        List<Metadata> toDelMetaList = new List<Metadata>();
                        toDelMetaList.Add(uploadedMeta);
                        // The probe is found by exact name, and only that one entry is passed to
                        // the delete.
                        targetWrapper.DeleteFileOrFoldersAsync(toDelMetaList);
                    }
                    else
                    {
                        GenericException exception = new GenericException("Sync ability check: Failed to upload file!");
                        result = new ResultType(false, exception);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Lists a folder through the given wrapper and drops syncing temp names, the probe file
        /// and the sync database file. The entries a.txt, a.txt.syncing and the database file leave
        /// only a.txt. Once the task is cancelled it returns a failure with no exception without
        /// calling the wrapper, which is how a cancel ends the passes.
        /// </summary>
        private ResultType ContentsOfDirectory(IWrapper wrapper, Metadata meta)
        {
            ResultType result = new ResultType(false);
            if (this.State != FileTransferState.Cancelled)
            {
                List<Metadata> filteredMetadataList = new List<Metadata>();

                // Blocks on the wrapper call; a failed listing is passed back unchanged so the
                // caller sees the wrapper's exception.
                ResultType getFilesResult = wrapper.ContentsOfDirectoryAsync(meta).Result;
                if (getFilesResult.Success)
                {
                    List<Metadata> metadataList = getFilesResult.Data as List<Metadata>;
                    foreach (Metadata m in metadataList)
                    {
                        if (!m.Name.EndsWith(FILENAME_SUFFIX_SYNCING) && !m.Name.Equals(SYNC_TEST_FILENAME) && !m.Name.Equals(SyncUtil.SYNC_DB_NAME))
                        {
                            filteredMetadataList.Add(m);
                        }
                    }

                    result = new ResultType(true, filteredMetadataList);
                }
                else
                {
                    result = getFilesResult;
                }
            }

            return result;
        }

        /// <summary>
        /// Turns byte counts into speed, ETA and percent, at most once per second. Speed is
        /// finished bytes over seconds since StartTime. With 5,000,000 bytes after 10 s the speed
        /// is 500,000 B/s; for a 20,000,000-byte file the ETA is 15,000,000 / 500,000 = 30 s, shown
        /// as "30s". Above 60 s the minutes-and-seconds format is used.
        /// </summary>
        private void UpdateProgress(long finishedBytes, long fileSize)
        {
            DateTime currentTime = DateTime.Now;
            // Calls within a second of the last refresh return early, so a fast stream of
            // callbacks does not flood the main thread.
            if ((currentTime - lastUpdateTime).TotalSeconds < 1)
            {
                return;
            }
            lastUpdateTime = currentTime;

            // currentTime is captured before the hop to the main thread, so the speed uses the
            // moment of the callback, not the moment the UI runs it.
            ThreadUtil.RunOnMainThread(() =>
            {
                var deltaTime = (currentTime - StartTime);

                long eta = 0;
                long speed = (long)(finishedBytes / deltaTime.TotalSeconds);
                // A speed of zero leaves the ETA at 0 and avoids dividing by zero.
                if (speed > 0)
                {
                    eta = (fileSize - finishedBytes) / speed;
                }

                var speedStr = CommonUtil.PrettySize(speed);
                var etaTp = TimeSpan.FromSeconds(eta);
                if (etaTp.TotalSeconds > 60)
                {
                    Description = string.Format("{0}/s, {1}: {2}m{3}s", speedStr, LocalizationUtil.GetString("trans_eta"), etaTp.Minutes, etaTp.Seconds);
                }
                else
                {
                    Description = string.Format("{0}/s, {1}: {2}s", speedStr, LocalizationUtil.GetString("trans_eta"), etaTp.Seconds);
                }

                // For example, 5,000,000 of 20,000,000 bytes gives 25.
                Progress = (double)finishedBytes / fileSize * 100;
            });
        }

        /// <summary>
        /// Final step of every run. The database is closed on the calling thread, then the main
        /// thread sets the final state and description, saves the status and calls the completion
        /// handlers. A Cancelled state wins over the succeeded flag and the exception. Otherwise
        /// succeeded picks Completed or Failure, and the exception message, if any, is added to the
        /// failure text.
        /// </summary>
        private void CompleteTransfer(bool succeeded, Exception exception)
        {
            // Close sync DB! It is not open yet when the run failed before opening it.
            syncDBManager?.CloseDB();

            ThreadUtil.RunOnMainThread(() =>
            {
                // The progress bar is hidden and the title set back to the local folder name,
                // whatever the outcome.
                ProgressBarVisibility = Visibility.Hidden;
                Title = sourceMetadata.Name;

                if (State == FileTransferState.Cancelled)
                {
                    syncInfo.status = SyncInfo.SyncStatus.Cancelled;
                    Description = LocalizationUtil.GetString("trans_state_cancelled");
                }
                else
                {
                    if (succeeded)
                    {
                        State = FileTransferState.Completed;
                        syncInfo.status = SyncInfo.SyncStatus.Success;
                        Description = LocalizationUtil.GetString("trans_state_completed");
                    }
                    else
                    {
                        State = FileTransferState.Failure;
                        syncInfo.status = SyncInfo.SyncStatus.Failure;
                        if (exception != null)
                        {
                            Description = string.Format("{0}: {1}", LocalizationUtil.GetString("trans_state_failure"), exception.Message);
                        }
                        else
                        {
                            Description = LocalizationUtil.GetString("trans_state_failure");
                        }
                    }
                }

                // Saved after the status is set in each branch, so the stored status is the final
                // one.
                syncInfoDAO.UpdateSyncStatus(syncInfo);

                // Each registered handler gets the succeeded flag after the status is saved, even
                // when the run was cancelled.
                foreach (Action<bool> handler in completionHandlers)
                {
                    handler(succeeded);
                }
            });
        }
    }
}
