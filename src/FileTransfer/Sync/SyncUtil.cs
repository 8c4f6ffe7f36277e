/*
 * Builds local sync folder paths under a "Synced" folder inside the home folder, creating that
 * base folder whenever it is missing, and compares two timestamps with less than one second of
 * tolerance.
 */
using System;
using System.IO;
using Tallenia.Utils;

namespace Tallenia.FileTransfer.Sync
{
    public class SyncUtil
    {
        public static string GetSyncBaseFolderPath()
        {
            string syncPath = Path.Combine(PathUtil.HomeFolderPath(), "Synced");
            if (!Directory.Exists(syncPath))
            {
                // CreateDirectory also creates any missing parent folders. The check runs on every
                // call, so a base folder deleted between calls is created again.
                Directory.CreateDirectory(syncPath);
            }
            return syncPath;
        }

        public static string GetSyncFolderPath(string folderName)
        {
            // Path.Combine returns folderName alone when folderName is a rooted path, so the
            // result is then not under the sync base folder.
            return Path.Combine(GetSyncBaseFolderPath(), folderName);
        }

        /// <summary>
        /// Google Drive API同样的文件的第二次返回的时间与第一次返回的时间错开秒以下的时间,但是错开不会超过秒以下的值
        /// </summary>
        public static bool FuzzyCompareDate(DateTime firstDate, DateTime secondDate)
        {
            // The comparison is strict and uses raw ticks, ignoring DateTimeKind. A difference of
            // 0.9 seconds gives true, and a difference of exactly 1 second gives false.
            if (Math.Abs(firstDate.Ticks - secondDate.Ticks) < TimeSpan.TicksPerSecond)
            {
                return true;
            }
            return false;
        }
        public static string SYNC_DB_NAME = ".sync_db";
        /// <summary>
        /// GetSyncBaseFolderPath uses its own "Synced" literal, not this field, so changing one
        /// does not change the other.
        /// </summary>
        public static string SYNC_BASE_FOLDER_NAME = "Synced";
    }
}
