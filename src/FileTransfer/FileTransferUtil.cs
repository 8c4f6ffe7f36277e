/*
 * Turns drops and pastes into queued transfer tasks. An internal drop becomes a MoveTask when
 * moveAction is set, or in the shorter overload when source and target share a ServerID; otherwise
 * it becomes a CopyTask. A move reports to both the target and source callbacks and clears the
 * in-app clipboard, while a copy reports only to the target callback. An external drop of local
 * paths builds Metadata for each path that still exists and queues one CopyTask from the local
 * server. GetUniqueFileName picks a name that does not clash with a folder listing.
 */
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Utils;
using System;
using System.Collections.Generic;
using System.IO;

namespace Tallenia.FileTransfer
{
    public class FileTransferUtil
    {
        public static void HandleInternalFileDrop(List<Metadata> sourceItems, ServerInfo sourceServerInfo, Action<bool> sourceCallback, Metadata targetFolderMeta, ServerInfo targetServerInfo, Action<bool> targetCallback) {
            //if the source and target are in same server, set it as move action. e.g. cut and paste
            bool moveAction = false;
            if (sourceServerInfo.ServerID.Equals(targetServerInfo.ServerID)) {
                moveAction = true;
            }
            HandleInternalFileDrop(sourceItems, sourceServerInfo, sourceCallback, targetFolderMeta, targetServerInfo, targetCallback, moveAction);
        }

        /// <summary>
        /// Either callback may be null and is checked before use. Each task goes to the shared
        /// manager, which starts it when a slot is free, so callbacks run only when the task
        /// invokes its completion handlers.
        /// </summary>
        public static void HandleInternalFileDrop(List<Metadata> sourceItems, ServerInfo sourceServerInfo, Action<bool> sourceCallback, Metadata targetFolderMeta, ServerInfo targetServerInfo, Action<bool> targetCallback, bool moveAction)
        {
            FileTransferTaskManager taskManager = FileTransferTaskManager.SharedInstance();
            if (moveAction)
            {
                MoveTask moveTask = new MoveTask(sourceServerInfo, targetServerInfo, sourceItems, targetFolderMeta);
                Action<bool> moveTaskCompletionAction = (bool succeeded) =>
                {
                    // The target is told first, then the source, both with the same success flag.
                    if (targetCallback != null)
                    {
                        targetCallback(succeeded);
                    }
                    if (sourceCallback != null)
                    {
                        sourceCallback(succeeded);
                    }
                };
                moveTask.AddCompletionHandler(moveTaskCompletionAction);
                taskManager.AddTask(moveTask);
                // Cleared as soon as the move is queued, not when it finishes, so a later GetData
                // on any key returns null.
                FileTransferClipboard.Clear();
            }
            else
            {
                CopyTask copyTask = new CopyTask(sourceServerInfo, targetServerInfo, sourceItems, targetFolderMeta);
                Action<bool> copyTaskCompletionAction = (bool succeeded) =>
                {
                    if (targetCallback != null)
                    {
                        targetCallback(succeeded);
                    }
                };
                copyTask.AddCompletionHandler(copyTaskCompletionAction);
                taskManager.AddTask(copyTask);
            }
        }

        /// <summary>
        /// Builds one Metadata per usable path and queues a single CopyTask for all of them. If no
        /// path passes the filter, nothing is queued and targetCallback is never called.
        /// </summary>
        public static void HandleExternalFileDrop(string[] filepaths, Metadata targetFolderMeta, ServerInfo targetServerInfo, Action<bool> targetCallback)
        {
            List<Metadata> srcMetaDatas = new List<Metadata>();
            foreach (string path in filepaths)
            {
                // A path equal to the target folder path is skipped, and so is one that no longer
                // exists.
                if (!path.Equals(targetFolderMeta.Path) && (File.Exists(path) || Directory.Exists(path)))
                {
                    //if drop to same directory, ignore
                    Metadata metaData = new Metadata();
                    // The Directory flag separates folders from files. Both kinds get name, path,
                    // dates and the local server and protocol, but only files get a FileSize,
                    // taken from FileInfo.Length.
                    FileAttributes attributes = File.GetAttributes(path);
                    //if source is folder
                    if ((attributes & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        DirectoryInfo dirInfo = new DirectoryInfo(path);
                        metaData.Name = dirInfo.Name;
                        metaData.Path = path;
                        metaData.IsDir = true;
                        metaData.ServerID = ServerInfo.LocalServerID;
                        metaData.ProtocolType = ProtocolType.Local;
                        metaData.LastModifiedTime = dirInfo.LastWriteTime;
                        metaData.CreationTime = dirInfo.CreationTime;
                    }
                    //if source is file
                    else
                    {
                        FileInfo fileInfo = new FileInfo(path);
                        metaData.Name = fileInfo.Name;
                        metaData.Path = path;
                        metaData.IsDir = false;
                        metaData.ServerID = ServerInfo.LocalServerID;
                        metaData.ProtocolType = ProtocolType.Local;
                        metaData.FileSize = fileInfo.Length;
                        metaData.LastModifiedTime = fileInfo.LastWriteTime;
                        metaData.CreationTime = fileInfo.CreationTime;
                    }

                    srcMetaDatas.Add(metaData);
                }
            }

            if (srcMetaDatas.Count > 0)
            {
                FileTransferTaskManager taskManager = FileTransferTaskManager.SharedInstance();
                // The source ServerInfo comes from GetLocalServerInfo, matching the LocalServerID
                // set on every item above.
                CopyTask copyTask = new CopyTask(new ServerInfoDAO().GetLocalServerInfo(), targetServerInfo, srcMetaDatas, targetFolderMeta);
                Action<bool> copyTaskCompletionAction = (bool succeeded) =>
                {
                    if (targetCallback != null)
                    {
                        targetCallback(succeeded);
                    }
                };
                copyTask.AddCompletionHandler(copyTaskCompletionAction);
                taskManager.AddTask(copyTask);
            }
        }

        /// <summary>
        /// Adds "-N" before the extension until no name in contents matches, e.g. "a.txt" becomes
        /// "a-1.txt", then "a-2.txt" if that is taken too; a name without an extension, or one
        /// that is all extension such as ".bashrc", gets it at the end. The match is case-sensitive.
        /// </summary>
        public static string GetUniqueFileName(List<Metadata> contents, string originalFileName)
        {
            // An empty contents list returns originalFileName unchanged after a single pass.
            string fileName = PathUtil.GetFileBaseName(originalFileName);
            string fileExt = PathUtil.GetExtension(originalFileName);
            string newFileName = originalFileName;
            // Counts passes, not clashes: it is already 1 during the first scan, so the first
            // rename gets the suffix -1.
            int retryCounter = 0;
            bool fileNameExisted;
            // Example with contents "a.txt" and "a-1.txt": pass 1 matches "a.txt" and tries
            // "a-1.txt", pass 2 matches that and tries "a-2.txt", and pass 3 finds no match, so
            // the loop ends. Every pass rescans the whole list.
            do
            {
                retryCounter++;
                fileNameExisted = false;
                foreach (Metadata temp in contents)
                {
                    if (temp.Name.Equals(newFileName))
                    {
                        fileNameExisted = true;
                        // Both forms build from the original base or full name, so suffixes
                        // replace each other instead of piling up: "README" becomes "README-1",
                        // then "README-2", never "README-1-1".
                        newFileName = fileName.Length > 0 && fileExt.Length > 0
                            ? string.Format("{0}-{1}.{2}", fileName, retryCounter, fileExt)
                            : string.Format("{0}-{1}", originalFileName, retryCounter);
                        break;
                    }
                }
            }
            while (fileNameExisted);

            return newFileName;
        }
    }
}
