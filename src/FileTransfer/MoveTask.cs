/*
 * Moves or copies a selection of files and folders into a target folder, on the same server or
 * another one, as a queued transfer task. StartTransfer runs on a worker thread. It checks the
 * request, walks every selected folder recursively, creates the matching target folders and
 * gathers one node per file, flagging any name clash. Clashes go to the shared conflict dialog,
 * which calls back into ResumeTransfer; without clashes ResumeTransfer is called at once.
 * ResumeTransfer applies each node's resolution, then either moves each file on the server or
 * copies it through TransferFile with an integrity check, and deletes the moved sources when
 * nothing was skipped. CompleteTransfer writes the outcome to the task's bound properties on the
 * UI thread and calls the completion handlers.
 */
using Tallenia.DAO.Model;
using Tallenia.Exceptions;
using Tallenia.Utils;
using Tallenia.Wrappers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Tallenia.FileTransfer
{
    /// <summary>
    /// A move between two servers is done as a copy followed by deleting the sources. A move on one
    /// server uses the server's own move for each file.
    /// </summary>
    class MoveTask : FileTransferTask
    {
        /// <summary>
        /// Built once in the constructor and used for every listing, transfer and delete;
        /// CancelTransfer cancels the operation running on either wrapper.
        /// </summary>
        private IWrapper sourceWrapper;
        private IWrapper targetWrapper;
        /// <summary>
        /// UpdateProgress skips callbacks less than one second after this time. It starts at
        /// construction time, so the first refresh comes at least a second after the task was made.
        /// </summary>
        private DateTime lastUpdateTime = DateTime.Now;
        /// <summary>
        /// Sum from CalculateTotalBytes as files are gathered; a cross-server file sent through the
        /// temp folder counts twice. It is the 100% mark for Progress and the base of the ETA.
        /// </summary>
        private long totalBytes;
        /// <summary>
        /// Raised by TransferFile after each download or upload; UpdateProgress adds the current
        /// file's bytes on top of it.
        /// </summary>
        private long totalFinishedBytes;
        /// <summary>
        /// Flat list of file nodes for the copy path, filled in ResumeTransfer and
        /// CollectCopyingNodes and consumed in order by CrossCopy.
        /// </summary>
        private List<FileTransferNode> copyingNodes = new List<FileTransferNode>();
        /// <summary>
        /// Set when any conflict was resolved with Skip. The skipped file stays at the source, so
        /// no source is deleted at the end.
        /// </summary>
        private bool resolveWithSkip;
        /// <summary>
        /// Set by CopyTask: every file is copied, also on the same server, and no source is
        /// deleted.
        /// </summary>
        private readonly bool copyOnly;
        /// <summary>
        /// Set when a source folder can't be listed while the nodes are gathered.
        /// </summary>
        private Exception walkException;

        /// <summary>
        /// Creates a move; the copy variant is reached through the protected constructor.
        /// </summary>
        public MoveTask(ServerInfo sourceServerInfo, ServerInfo targetServerInfo, List<Metadata> sourceMetadatas, Metadata targetFolderMeta)
            : this(sourceServerInfo, targetServerInfo, sourceMetadatas, targetFolderMeta, false)
        {
        }

        /// <summary>
        /// Only builds the wrappers and reads the selection; all listing and transfer work waits
        /// for StartTransfer.
        /// </summary>
        protected MoveTask(ServerInfo sourceServerInfo, ServerInfo targetServerInfo, List<Metadata> sourceMetadatas, Metadata targetFolderMeta, bool copyOnly)
        {
            this.copyOnly = copyOnly;
            taskID = Guid.NewGuid().ToString();

            SourceServerInfo = sourceServerInfo;
            TargetServerInfo = targetServerInfo;
            SourceMetas = sourceMetadatas;
            TargetFolderMeta = targetFolderMeta;

            sourceWrapper = WrapperHelper.GetWrapper(SourceServerInfo);
            targetWrapper = WrapperHelper.GetWrapper(TargetServerInfo);
            // One side waits while the other transfers, so neither may time out during the task.
            (sourceWrapper as BaseWrapper)?.ResetCancelTimerForever();
            (targetWrapper as BaseWrapper)?.ResetCancelTimerForever();

            // The first selected item supplies the thumbnail and the name in the title; with an
            // empty selection both stay unset.
            if (SourceMetas.Count > 0)
            {
                Metadata metadata = SourceMetas.First();
                Thumbnail = metadata.Thumbnail;
                Title = GetTaskTitle(metadata);
            }
        }
        public override void StartTransfer()
        {
            // State is set on the calling thread before the work starts, so a queue that checks
            // for Running sees this task as busy at once. StartTime is also the base of the speed
            // in UpdateProgress.
            State = FileTransferState.Running;
            StartTime = DateTime.Now;

            // Every server call below blocks on .Result, so the whole walk runs off the calling
            // thread.
            Task.Run(() =>
            {
                // A failed check ends the task before anything on the servers is listed or
                // changed.
                ResultType result = PreCheck();
                if (!result.Success)
                {
                    CompleteTransfer(result.Success, result.Exception);
                    return;
                }

                List<Metadata> contentsInTargetMetas = null;
                // The target folder is listed once up front, and its entries decide which
                // top-level files clash by name. A failed or non-list result fails the task.
                ResultType contentsResult = targetWrapper.ContentsOfDirectoryAsync(TargetFolderMeta).Result;
                if (contentsResult.Success)
                {
                    contentsInTargetMetas = contentsResult.Data as List<Metadata>;
                }
                if (contentsInTargetMetas == null)
                {
                    CompleteTransfer(false, contentsResult.Exception);
                    return;
                }

                // A folder is recreated in the target and walked, so its contents merge into an
                // existing folder of the same name. A file becomes one node directly.
                foreach (Metadata sourceMeta in SourceMetas)
                {
                    if (sourceMeta.IsDir)
                    {
                        FileTransferNode node = new FileTransferNode();
                        node.Source = sourceMeta;
                        node.TargetParent = TargetFolderMeta;

                        // Create folder in target
                        ResultType createFolderResult = targetWrapper.CreateFolderAsync(node.TargetParent, sourceMeta.Name).Result;

                        // The target parent is listed again after the create so that the folder's
                        // server metadata is used; a failed listing gives an empty list here.
                        List<Metadata> contentsInNewFolder = targetWrapper.ContentsOfDirectoryAsync(node.TargetParent).Result.Data as List<Metadata> ?? new List<Metadata>();

                        // Find the created folder in the target parent
                        Metadata targetFileMeta = null;
                        foreach (Metadata meta in contentsInNewFolder)
                        {
                            if (meta.IsDir)
                            {
                                // Only a folder with exactly the same name, compared
                                // case-sensitively, is taken; a file with that name is passed
                                // over.
                                if (meta.Name != null && meta.Name.Equals(sourceMeta.Name))
                                {
                                    targetFileMeta = meta;
                                    break;
                                }
                            }
                        }

                        // If the created folder can't be found again, for example because the
                        // listing failed, ContentsOfDirectory fails the task.
                        node.Target = targetFileMeta;
                        ContentsOfDirectory(node);
                    }
                    else
                    {
                        FileTransferNode node = new FileTransferNode();
                        node.Source = sourceMeta;
                        node.TargetParent = TargetFolderMeta;
                        node.Target = ComposeTargetMetadata(sourceMeta, node.TargetParent);
                        // Example: a source "a.txt" beside a target entry "a.txt" marks the node,
                        // which later sends the task to the conflict dialog.
                        node.FileNameExistedInDestination = IsConflict(sourceMeta, contentsInTargetMetas);
                        // Only files add to the total; folders carry no size here.
                        CalculateTotalBytes(sourceMeta);
                        nodes.Add(node);
                    }
                }

                // The walk does not stop at the first failed listing. The error is checked only
                // once all selected items have been gathered, before anything is moved or deleted.
                if (walkException != null)
                {
                    CompleteTransfer(false, walkException);
                    return;
                }

                // Either shows the conflict dialog or goes straight to ResumeTransfer.
                ResolveConflictAndStartTransfer();
            });
        }

        /// <summary>
        /// Called by ResolveConflictAndStartTransfer when there is no clash, or by the conflict
        /// dialog once a resolution is set on each clashing node.
        /// </summary>
        public override void ResumeTransfer()
        {
            Task.Run(() =>
            {
                ResultType result = new ResultType(true);

                // A copy takes the cross-server path on the same server too, where TransferFile
                // copies each file on the server.
                bool isCrossTransfer;
                if (SourceServerInfo.ServerID.Equals(TargetServerInfo.ServerID) && !copyOnly)
                {
                    isCrossTransfer = false;
                }
                else
                {
                    isCrossTransfer = true;
                }

                // Nodes are handled in the order they were gathered. A cancel is checked before
                // each node, and the first failure stops the loop.
                foreach (FileTransferNode node in nodes)
                {
                    if (State == FileTransferState.Cancelled)
                    {
                        result = new ResultType(false);
                        break;
                    }

                    if (node.FileNameExistedInDestination)
                    {
                        if (node.ResolveType == ConflictResolveType.KeepBoth)
                        {
                            // A fresh listing of the node's own target folder is read, so names
                            // taken since the walk are avoided too.
                            ResultType contentsResult = targetWrapper.ContentsOfDirectoryAsync(node.TargetParent).Result;
                            if (contentsResult.Success)
                            {
                                string newName = FileTransferUtil.GetUniqueFileName(contentsResult.Data as List<Metadata>, node.Source.Name);
                                // The target's name and path take the free name found in the fresh
                                // listing.
                                node.Target.Name = newName;
                                node.Target.Path = Path.Combine(node.TargetParent.Path, newName);

                                // The source name changes as well, because the temp file in
                                // TransferFile and the name match in FileIntegrityCheck both read
                                // Source.Name.
                                node.Source.Name = newName;
                            }
                            else
                            {
                                // Without a fresh listing no free name is known, and the old one
                                // would replace the file the user chose to keep.
                                result = contentsResult;
                                break;
                            }
                        }
                        else if (node.ResolveType == ConflictResolveType.Overwrite)
                        {
                            // The clashing target entry and its cached thumbnail are removed
                            // before the file is moved or copied in. Only the first entry with
                            // that name is deleted, and the delete result is discarded.
                            ResultType contentsResult = targetWrapper.ContentsOfDirectoryAsync(node.TargetParent).Result;
                            if (contentsResult.Success)
                            {
                                foreach (Metadata meta in contentsResult.Data as List<Metadata>)
                                {
                                    if (meta.Name.Equals(node.Source.Name))
                                    {
                                        List<Metadata> metadatasToDelete = new List<Metadata>();
                                        metadatasToDelete.Add(meta);
                                        _ = targetWrapper.DeleteFileOrFoldersAsync(metadatasToDelete).Result;
                                        ThumbnailUtil.RemoveThumbnailCache(meta);
                                        break;
                                    }
                                }
                            }
                        }
                        else if (node.ResolveType == ConflictResolveType.Skip)
                        {
                            // The node is left out entirely, and the flag keeps the sources from
                            // being deleted at the end.
                            resolveWithSkip = true;
                            continue;
                        }
                    }

                    // On the copy path, nodes are only collected here. Copying happens in
                    // CrossCopy after the loop, so a failure while collecting stops before any
                    // byte moves.
                    if (isCrossTransfer)
                    {
                        // Download the file to local and upload it to the server folder

                        if (node.Source.IsDir)
                        {
                            // A folder node gets its target folder created under Target.Name, and
                            // its contents are collected recursively.
                            ResultType createFolderResult = targetWrapper.CreateFolderAsync(node.TargetParent, node.Target.Name).Result;
                            if (createFolderResult.Success)
                            {
                                result = CollectCopyingNodes(node);
                            }
                            else
                            {
                                result = createFolderResult;
                                break;
                            }
                        }
                        else
                        {
                            copyingNodes.Add(node);
                        }
                    }
                    else
                    {
                        // On one server each file is moved by the server into its target folder,
                        // which StartTransfer already created; the emptied source folders are
                        // deleted afterwards.
                        result = targetWrapper.MoveFileOrFolderAsync(node.Source, node.TargetParent).Result;
                        if (!result.Success)
                        {
                            break;
                        }
                    }
                }

                // Skipped when collecting failed or the task was cancelled meanwhile.
                if (isCrossTransfer && result.Success && State == FileTransferState.Running)
                {
                    result = CrossCopy(copyingNodes);
                }

                // Sources are deleted only for a move that succeeded fully with nothing skipped.
                if (!copyOnly && !resolveWithSkip && result.Success)
                {
                    // On one server the files have already left the source, so only the selected
                    // folders, which still hold their emptied subfolders, are deleted. Between
                    // servers every selected item is deleted after the copy.
                    if (SourceServerInfo.ServerID.Equals(TargetServerInfo.ServerID))
                    {
                        List<Metadata> metadatasToDelete = new List<Metadata>();
                        foreach (Metadata meta in SourceMetas)
                        {
                            if (meta.IsDir)
                            {
                                metadatasToDelete.Add(meta);
                            }
                        }

                        if (metadatasToDelete.Count > 0)
                        {
                            // The delete result is discarded; the task's outcome rests on the
                            // transfer alone.
                            _ = sourceWrapper.DeleteFileOrFoldersAsync(metadatasToDelete).Result;
                        }
                    }
                    else
                    {
                        _ = sourceWrapper.DeleteFileOrFoldersAsync(SourceMetas).Result;
                    }
                }
                // A task no longer Running, such as a cancelled one, ends as a failure without a
                // message, and CompleteTransfer keeps the Cancelled state.
                if (State == FileTransferState.Running)
                {
                    if (result == null)
                    {
                        GenericException genericException = new GenericException(LocalizationUtil.GetString("wrapper_unknown_error"));
                        result = new ResultType(false, genericException);
                    }
                    CompleteTransfer(result.Success, result.Exception);
                }
                else
                {
                    CompleteTransfer(false, null);
                }
            });
        }

        /// <summary>
        /// Only flags the state and cancels the wrappers' current operations. The worker loops see
        /// the flag at their next check.
        /// </summary>
        public override void CancelTransfer()
        {
            State = FileTransferState.Cancelled;
            if (sourceWrapper != null)
            {
                sourceWrapper.CancelOperation();
            }
            if (targetWrapper != null)
            {
                targetWrapper.CancelOperation();
            }
        }

        /// <summary>
        /// Refuses a request with a missing server, selection or target. On one server it also
        /// refuses moving an item into the folder that already holds it, into the item itself, or
        /// into a folder below it.
        /// </summary>
        private ResultType PreCheck()
        {
            ResultType result = new ResultType(true);
            if (SourceServerInfo == null || TargetServerInfo == null || SourceMetas == null || TargetFolderMeta == null)
            {
                result = new ResultType(false, new GenericException("Missing Parameters!"));
                return result;
            }

            bool isCrossTransfer;
            // Paths on two different servers can't clash, so only a same-server request is
            // checked; this applies to a copy as well.
            if (SourceServerInfo.ServerID.Equals(TargetServerInfo.ServerID))
            {
                isCrossTransfer = false;
            }
            else
            {
                isCrossTransfer = true;
            }

            if (!isCrossTransfer)
            {
                foreach (Metadata sourceMeta in SourceMetas)
                {
                    // Example: "/docs/a.txt" with parent "/docs" and target "/docs" would move the
                    // file onto itself.
                    if (sourceMeta.Parent != null && sourceMeta.Parent.Path.Equals(TargetFolderMeta.Path))
                    {
                        result = new ResultType(false, new GenericException(LocalizationUtil.GetString("trans_error_copy_move_to_itself")));
                        break;
                    }

                    // Only the source itself and the folders below it are refused; a sibling such
                    // as "/ab" beside "/a" is not.
                    if (sourceMeta.Path.Equals(TargetFolderMeta.Path) || TargetFolderMeta.Path.Replace('\\', '/').StartsWith(sourceMeta.Path.Replace('\\', '/').TrimEnd('/') + "/"))
                    {
                        // Example: source "/a" and target "/a/b" give "/a/b".StartsWith("/a/"), so
                        // the request is refused. Backslashes are turned into slashes first, so
                        // "\a\b" is compared the same way.
                        result = new ResultType(false, new GenericException(LocalizationUtil.GetString("trans_error_copy_move_to_itself")));
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The dialog is a shared instance and is shown modally on the UI thread; a task with a
        /// conflict while it is open joins its list. The task goes on only when the dialog calls
        /// back into ResumeTransfer.
        /// </summary>
        private void ResolveConflictAndStartTransfer()
        {
            // One clashing node is enough to involve the dialog for the whole task.
            bool hasConflict = false;
            foreach (FileTransferNode node in nodes)
            {
                if (node.FileNameExistedInDestination)
                {
                    hasConflict = true;
                    break;
                }
            }

            if (hasConflict)
            {
                System.Threading.Thread.Sleep(500);
                ThreadUtil.RunOnMainThread(() =>
                {
                    ConflictResolverDialog dialog = ConflictResolverDialog.SharedInstance();
                    dialog.AddConflictTask(this);
                    if (!dialog.IsVisible)
                    {
                        dialog.ShowDialog();
                    }
                });
            }
            else
            {
                ResumeTransfer();
            }
        }

        /// <summary>
        /// Builds the verb, the item count and a noun, then the given item's name. The count is the
        /// number of selected items even when TransferFile passes the file being copied.
        /// </summary>
        private string GetTaskTitle(Metadata metadata)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(LocalizationUtil.GetString(copyOnly ? "ft_copying" : "ft_moving")).Append(" ");
            sb.Append(SourceMetas.Count).Append(" ");
            // The plural key is used only above one item; an empty selection also takes the
            // singular key.
            if (SourceMetas.Count > 1)
            {
                sb.Append(LocalizationUtil.GetString("photo_library_items"));
            }
            else
            {
                sb.Append(LocalizationUtil.GetString("folder_item"));
            }
            if (metadata != null)
            {
                sb.Append(": ");
                sb.Append(metadata.Name);
            }
            return sb.ToString();
        }

        /// <summary>
        /// A clash is an exact, case-sensitive name match against one folder listing. Size and type
        /// are not compared, so a folder with the same name also counts.
        /// </summary>
        private bool IsConflict(Metadata sourceMeta, List<Metadata> contentsInFolder)
        {
            bool result = false;

            foreach (var meta in contentsInFolder)
            {
                if (sourceMeta.Name.Equals(meta.Name))
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Copies the collected files one by one and checks each against the target listing right
        /// after. It stops at the first failure, and a cancel is checked both between copying and
        /// checking and after each check.
        /// </summary>
        private ResultType CrossCopy(List<FileTransferNode> allNodes)
        {
            // With every conflict skipped there is nothing to copy, and the task succeeds.
            ResultType result = new ResultType(true);

            foreach (var node in allNodes)
            {
                result = TransferFile(node);
                if (!result.Success)
                {
                    break;
                }

                if (State == FileTransferState.Cancelled)
                {
                    result = new ResultType(false);
                    break;
                }

                result = IntegrityCheck(node);
                if (!result.Success)
                {
                    break;
                }

                if (State == FileTransferState.Cancelled)
                {
                    result = new ResultType(false);
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Recreates a source folder's tree under node.Target for the copy path: each subfolder is
        /// created and entered, and each file becomes a copy node that adds to the total. The first
        /// failed listing or create stops the recursion and is returned.
        /// </summary>
        private ResultType CollectCopyingNodes(FileTransferNode node)
        {
            if (State == FileTransferState.Cancelled)
            {
                return new ResultType(false);
            }

            ResultType result = new ResultType(true);

            ResultType contentsResult = sourceWrapper.ContentsOfDirectoryAsync(node.Source).Result;
            if (contentsResult.Success)
            {
                List<Metadata> metas = contentsResult.Data as List<Metadata>;
                if (metas != null)
                {
                    foreach (var meta in metas)
                    {
                        FileTransferNode childnode = new FileTransferNode();
                        if (meta.IsDir)
                        {
                            childnode.Source = meta;
                            childnode.TargetParent = node.Target;

                            ResultType createFolderResult = targetWrapper.CreateFolderAsync(childnode.TargetParent, meta.Name).Result;

                            if (createFolderResult.Success)
                            {
                                // The created folder's metadata from the create result becomes the
                                // target parent for its children.
                                childnode.Target = createFolderResult.Data as Metadata;

                                result = CollectCopyingNodes(childnode);
                                if (!result.Success)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                result = createFolderResult;
                                break;
                            }
                        }
                        else
                        {
                            childnode.Source = meta;
                            childnode.TargetParent = node.Target;
                            childnode.Target = ComposeTargetMetadata(childnode.Source, childnode.TargetParent);

                            CalculateTotalBytes(meta);

                            copyingNodes.Add(childnode);
                        }
                    }
                }
            }
            else
            {
                result = contentsResult;
            }

            return result;
        }

        // Iterate all of the folders and their sub-contents
        private void ContentsOfDirectory(FileTransferNode node)
        {
            // Walks the tree for StartTransfer. It lists a source folder and its target
            // counterpart, creates each subfolder in the target and recurses, and adds each file
            // as a node with its clash flag. A cancel stops the walk quietly.
            if (State == FileTransferState.Cancelled)
            {
                return;
            }

            ResultType contentsResult = sourceWrapper.ContentsOfDirectoryAsync(node.Source).Result;
            // A target folder that could not be made or listed fails the task like a source listing.
            List<Metadata> contentsInTargetMetas = node.Target == null ? null : targetWrapper.ContentsOfDirectoryAsync(node.Target).Result.Data as List<Metadata>;
            if (contentsInTargetMetas == null)
            {
                // Failures are recorded in walkException rather than returned; a later failure
                // replaces an earlier one, and the walk goes on with the other folders.
                walkException = new GenericException(node.Source.Name + " isn't moved correctly.");
                return;
            }

            if (contentsResult.Success)
            {
                List<Metadata> metas = contentsResult.Data as List<Metadata>;
                if (metas != null)
                {
                    foreach (var meta in metas)
                    {
                        FileTransferNode childnode = new FileTransferNode();
                        if (meta.IsDir)
                        {
                            childnode.Source = meta;
                            childnode.TargetParent = node.Target;
                            ResultType createFolderResult = targetWrapper.CreateFolderAsync(childnode.TargetParent, meta.Name).Result;
                            // A folder that already exists in the target is taken from its listing.
                            childnode.Target = createFolderResult.Data as Metadata ?? contentsInTargetMetas.Find(m => m.IsDir && m.Name == meta.Name);

                            // A child whose folder was neither created nor found has a null
                            // Target, so the recursive call records a failure for it.
                            ContentsOfDirectory(childnode);
                        }
                        else
                        {
                            childnode.Source = meta;
                            childnode.TargetParent = node.Target;
                            childnode.Target = ComposeTargetMetadata(childnode.Source, childnode.TargetParent);
                            // Clashes inside a folder are checked against that target folder's
                            // listing, taken at the start of this call.
                            childnode.FileNameExistedInDestination = IsConflict(childnode.Source, contentsInTargetMetas);

                            CalculateTotalBytes(meta);

                            nodes.Add(childnode);
                        }
                    }
                }
            }
            else
            {
                // A failed listing ends the task once the walk is over, before anything is moved:
                // a source folder that was not fully listed must not be deleted.
                walkException = contentsResult.Exception ?? new GenericException(LocalizationUtil.GetString("wrapper_unknown_error"));
            }
        }

        /// <summary>
        /// The target-side metadata is a copy of the source, moved to the target server and
        /// protocol, with its path placed under the parent folder.
        /// </summary>
        private Metadata ComposeTargetMetadata(Metadata metadata, Metadata parentFolderMeta)
        {
            Metadata target;

            target = (Metadata)metadata.Clone();
            target.ServerID = TargetFolderMeta.ServerID;
            target.ProtocolType = TargetFolderMeta.ProtocolType;
            target.IsDir = metadata.IsDir;
            if (target.ProtocolType == ProtocolType.WebDAV
                || target.ProtocolType == ProtocolType.OwnCloud)
            {
                // For WebDAV and OwnCloud targets the name is percent-encoded in the path only,
                // and Name keeps the plain form. Example: "a b.txt" under "/docs" gives a path
                // ending in "a%20b.txt".
                string encodedName = Uri.EscapeDataString(metadata.Name);
                target.Path = PathUtil.Combine(parentFolderMeta.Path, encodedName);
            }
            else
            {
                target.Path = PathUtil.Combine(parentFolderMeta.Path, metadata.Name);
            }

            return target;
        }

        /// <summary>
        /// Adds one file's size so that totalBytes matches what TransferFile later adds to
        /// totalFinishedBytes.
        /// </summary>
        private void CalculateTotalBytes(Metadata metadata)
        {
            // A copy between two remote servers goes through a temporary local file, so each byte
            // is moved twice. A 10 MB file adds 20 MB to the total. A copy on one server moves it once.
            if (SourceServerInfo.ProtocolType != ProtocolType.Local && TargetServerInfo.ProtocolType != ProtocolType.Local
                && !SourceServerInfo.ServerID.Equals(TargetServerInfo.ServerID))
            {
                totalBytes += 2 * metadata.FileSize;
            }
            else
            {
                totalBytes += metadata.FileSize;
            }
        }

        /// <summary>
        /// The branch depends on the protocol pair: server to local, local to server, within one
        /// server, or between two servers through the temp folder. For the first three, the path
        /// from local to local included, the size is added once; through the temp folder, twice.
        /// </summary>
        private ResultType TransferFile(FileTransferNode node)
        {
            ResultType result = null;

            // The title names the file being copied. It is a bound property, so it is set on the
            // UI thread.
            ThreadUtil.RunOnMainThread(() =>
            {
                Title = GetTaskTitle(node.Source);
            });

            if (SourceServerInfo.ProtocolType != ProtocolType.Local && TargetServerInfo.ProtocolType == ProtocolType.Local)
            {
                // Download from server to local
                result = sourceWrapper.DownloadServerFileToLocalFileAsync(node.Source, node.Target, (finished, fileSize) =>
                {
                    UpdateProgress(finished);
                }).Result;

                // The full size is added once the call returns, whatever its result; callbacks
                // during the call report the current file's bytes on top of the earlier total.
                totalFinishedBytes += node.Source.FileSize;
            }
            else if (SourceServerInfo.ProtocolType == ProtocolType.Local && TargetServerInfo.ProtocolType != ProtocolType.Local)
            {
                // Upload from local to server
                result = targetWrapper.UploadLocalFileToServerFolderAsync(node.Source, node.TargetParent, (finished, fileSize) =>
                {
                    UpdateProgress(finished);
                }).Result;

                totalFinishedBytes += node.Source.FileSize;
            }
            else if (SourceServerInfo.ServerID.Equals(TargetServerInfo.ServerID))
            {
                // Upload between same server
                result = targetWrapper.CopyFileAsync(node.Source, node.TargetParent, (finished, fileSize) =>
                {
                    UpdateProgress(finished);
                }).Result;

                totalFinishedBytes += node.Source.FileSize;
            }
            else
            {
                // Download from server A to local, then upload from local to server B
                string localPath = Path.Combine(PathUtil.TempFolder, node.Source.Name);
                // Path.Combine returns the name itself when the name is rooted, and ".." parts can
                // climb out of the folder. A name that resolves outside the temp folder is refused
                // before any file is written.
                if (!IsPathInsideFolder(PathUtil.TempFolder, localPath))
                {
                    GenericException nameException = new GenericException(node.Source.Name + " isn't a valid file name.");
                    return new ResultType(false, nameException);
                }
                // A leftover temp file with the same name is removed before the download writes
                // it.
                if (File.Exists(localPath))
                {
                    File.Delete(localPath);
                }
                Metadata localMetadata = Metadata.GenerateLocalMetadata(localPath, false);

                result = sourceWrapper.DownloadServerFileToLocalFileAsync(node.Source, localMetadata, (finished, fileSize) =>
                {
                    UpdateProgress(finished);
                }).Result;

                // The size is added after the download and again after the upload, matching the
                // doubled share in totalBytes.
                totalFinishedBytes += node.Source.FileSize;

                // The upload runs only if the download succeeded and the task was not cancelled
                // meanwhile.
                if (result.Success && State == FileTransferState.Running)
                {
                    result = targetWrapper.UploadLocalFileToServerFolderAsync(localMetadata, node.TargetParent, (finished, fileSize) =>
                    {
                        UpdateProgress(finished);
                    }).Result;
                }

                totalFinishedBytes += node.Source.FileSize;
            }

            // A call that gave no result is turned into a generic failure so that callers can read
            // Success.
            if (result == null)
            {
                GenericException genericException = new GenericException(LocalizationUtil.GetString("wrapper_unknown_error"));
                result = new ResultType(false, genericException);
            }

            return result;
        }

        /// <summary>
        /// Resolves both paths to full form and tests whether the path starts with the folder plus
        /// a separator. The separator keeps "C:\Temp2\x" from passing as inside "C:\Temp". Case is
        /// ignored, an empty folder means the current directory, and any resolution error counts as
        /// outside.
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string path)
        {
            try
            {
                string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
                if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    baseFull += Path.DirectorySeparatorChar;
                }
                string full = Path.GetFullPath(path);
                return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A folder node compares whole listings; a file node looks the file up in its target
        /// parent.
        /// </summary>
        private ResultType IntegrityCheck(FileTransferNode node)
        {
            if (node.Source.IsDir)
            {
                return FolderIntegrityCheck(node.Source, node.Target);
            }
            return FileIntegrityCheck(node.Source, node.Target, node.TargetParent);
        }

        /// <summary>
        /// Compares each source entry with the target listing by name, and files also by size;
        /// subfolders with matching names are compared recursively. A failed listing returns that
        /// listing's result, and an entry without a match fails with its name in the message.
        /// </summary>
        private ResultType FolderIntegrityCheck(Metadata sourceFolderMeta, Metadata targetFolderMeta)
        {
            ResultType result = new ResultType(false);

            ResultType sourceContentResult = sourceWrapper.ContentsOfDirectoryAsync(sourceFolderMeta).Result;
            List<Metadata> sourceContents = null;
            if (sourceContentResult.Success)
            {
                sourceContents = sourceContentResult.Data as List<Metadata>;
            }
            else
            {
                result = sourceContentResult;
            }

            ResultType targetContentResult = targetWrapper.ContentsOfDirectoryAsync(targetFolderMeta).Result;
            List<Metadata> targetContents = null;
            if (targetContentResult.Success)
            {
                targetContents = targetContentResult.Data as List<Metadata>;
            }
            else
            {
                result = targetContentResult;
            }

            if (sourceContents != null && targetContents != null)
            {
                foreach (var sourceMeta in sourceContents)
                {
                    bool sourceMetaMatched = false;

                    foreach (var targetMeta in targetContents)
                    {
                        if (sourceMeta.IsDir && targetMeta.IsDir)
                        {
                            if (!sourceMeta.Name.Equals(targetMeta.Name))
                            {
                                continue;
                            }

                            sourceMetaMatched = true;
                            result = new ResultType(true);

                            FolderIntegrityCheck(sourceMeta, targetMeta);

                            break;
                        }
                        else
                        {
                            // Example: a 100-byte source "a.txt" matches only a target "a.txt" of
                            // 100 bytes; a 99-byte target gives the "isn't moved correctly"
                            // failure.
                            if (sourceMeta.Name.Equals(targetMeta.Name) && sourceMeta.FileSize == targetMeta.FileSize)
                            {
                                sourceMetaMatched = true;
                                result = new ResultType(true);

                                break;
                            }
                        }
                    }

                    if (!sourceMetaMatched)
                    {
                        GenericException exception = new GenericException(sourceMeta.Name + " isn't moved correctly.");
                        result = new ResultType(false, exception);
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Finds the copied file by name and size in a fresh listing of its target folder. A
        /// missing match or a failed listing fails with the file's name in the message.
        /// </summary>
        private ResultType FileIntegrityCheck(Metadata sourceFileMeta, Metadata targetFileMeta, Metadata targetParentMeta)
        {
            ResultType result = new ResultType(false);
            bool success = false;

            ResultType targetContentResult = targetWrapper.ContentsOfDirectoryAsync(targetParentMeta).Result;
            List<Metadata> targetContents = null;
            if (targetContentResult.Success)
            {
                targetContents = targetContentResult.Data as List<Metadata>;
            }
            else
            {
                result = targetContentResult;
            }

            if (targetContents != null)
            {
                foreach (var targetMeta in targetContents)
                {
                    if (sourceFileMeta.Name.Equals(targetMeta.Name) && sourceFileMeta.FileSize == targetMeta.FileSize)
                    {
                        success = true;
                        result = new ResultType(true);

                        break;
                    }
                }
            }

            if (!success)
            {
                GenericException exception = new GenericException(sourceFileMeta.Name + " isn't moved correctly.");
                result = new ResultType(false, exception);
            }

            return result;
        }

        /// <summary>
        /// finishedBytes is the current file's progress from a transfer callback; calls are dropped
        /// unless a second has passed since the last refresh.
        /// </summary>
        private void UpdateProgress(long finishedBytes)
        {
            DateTime nowTime = DateTime.Now;
            if ((nowTime - lastUpdateTime).TotalSeconds < 1.0d)
            {
                return;
            }
            lastUpdateTime = nowTime;

            // Speed is total bytes over the time since StartTime, and the ETA is the remaining
            // bytes at that speed, in whole seconds. Example: totalBytes 20,000,000 with
            // 15,000,000 done after 10 s gives 1,500,000 B/s, an ETA of 3 s and Progress 75.
            ThreadUtil.RunOnMainThread(() =>
            {
                var total = totalFinishedBytes + finishedBytes;
                var timespan = nowTime - StartTime;
                long estimatedSeconds = 0;
                long speed = (long)(total / timespan.TotalSeconds);
                if (speed > 0)
                {
                    estimatedSeconds = (totalBytes - total) / speed;
                }
                var prettySpeed = CommonUtil.PrettySize(speed);

                var eta = TimeSpan.FromSeconds(estimatedSeconds);
                // Above a minute the ETA is shown as minutes and seconds, otherwise as seconds.
                if (eta.TotalSeconds > 60)
                {
                    Description = string.Format("{0}/s, {1}: {2}m{3}s", prettySpeed, LocalizationUtil.GetString("trans_eta"), eta.Minutes, eta.Seconds);
                }
                else
                {
                    Description = string.Format("{0}/s, {1}: {2}s", prettySpeed, LocalizationUtil.GetString("trans_eta"), eta.Seconds);
                }

                Progress = (double)total / totalBytes * 100;
            });
        }

        /// <summary>
        /// Final step of the task, run on the UI thread. It hides the progress bar, sets a summary
        /// title, settles State and Description, then runs every completion handler with the
        /// outcome.
        /// </summary>
        private void CompleteTransfer(bool succeeded, Exception exception)
        {
            ThreadUtil.RunOnMainThread(() =>
            {
                ProgressBarVisibility = Visibility.Hidden;

                var sb = new System.Text.StringBuilder();
                // Only a success gets the verb in the title; a failure shows just the count and
                // the noun.
                if (succeeded)
                {
                    sb.Append(LocalizationUtil.GetString(copyOnly ? "ft_copied" : "ft_moved")).Append(" ");
                }
                sb.Append(SourceMetas.Count).Append(" ");
                if (SourceMetas.Count > 1)
                {
                    sb.Append(LocalizationUtil.GetString("photo_library_items"));
                }
                else
                {
                    sb.Append(LocalizationUtil.GetString("folder_item"));
                }
                Title = sb.ToString();

                // A cancelled task keeps Cancelled as its state, while the handlers receive false.
                if (State == FileTransferState.Cancelled)
                {
                    Description = LocalizationUtil.GetString("trans_state_cancelled");
                }
                else if (succeeded)
                {
                    State = FileTransferState.Completed;
                    Description = LocalizationUtil.GetString("trans_state_completed");
                }
                else
                {
                    State = FileTransferState.Failure;
                    if (exception != null)
                    {
                        Description = string.Format("{0}: {1}", LocalizationUtil.GetString("trans_state_failure"), exception.Message);
                    }
                    else
                    {
                        Description = LocalizationUtil.GetString("trans_state_failure");
                    }
                }

                // Handlers run after State is final; the handler added by
                // BackgroundWorker.RunNextTask starts the next waiting task.
                foreach (Action<bool> handler in completionHandlers)
                {
                    handler.Invoke(succeeded);
                }
            });
        }
    }
}
