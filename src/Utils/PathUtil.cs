/*
 * Resolves the app's local folders and handles path strings for local and remote servers. The
 * folder properties build paths under the local app data or temp directory, named by
 * GetAppDirName, and create the directory on every access, so callers can write into the result
 * straight away. The string helpers normalise separators first and mostly return forward-slash
 * paths. RemoveLastPathComponentWindows and the SMB branch of PathForDisplay produce backslash
 * forms instead.
 */
using Tallenia.DAO.Model;
using System;
using System.IO;
using System.Windows;
using Syroot.Windows.IO;

namespace Tallenia.Utils
{
    internal class PathUtil
    {
        private const string TALLENIA = "Tallenia";
        private const string TALLENIA_CN = "Tallenia-CN";

        private static string AppDataFolder()
        {
            // The folder name depends on GlobalConst.CNPackage, so the two packages keep separate
            // data.
            string appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), GetAppDirName());
            if (!Directory.Exists(appDataFolder))
            {
                Directory.CreateDirectory(appDataFolder);
            }
            return appDataFolder;
        }

        public static void ClearCacheAndTempData()
        {
            // CacheFolder lies inside TempFolder. Each getter recreates its folder just before the
            // delete, and the first exception silently skips the rest.
            try
            {
                Directory.Delete(CacheFolder, true);
                Directory.Delete(TempFolder, true);
            }
            catch { }
        }

        public static string DownloadFolderPath()
        {
            return new KnownFolder(KnownFolderType.Downloads).Path;
        }

        public static string DesktopFolderPath()
        {
            return new KnownFolder(KnownFolderType.Desktop).Path;
        }

        public static string DocumentsFolderPath()
        {
            return new KnownFolder(KnownFolderType.Documents).Path;
        }

        public static string PicturesFolderPath()
        {
            return new KnownFolder(KnownFolderType.Pictures).Path;
        }

        public static string HomeFolderPath()
        {
            // The home folder is taken to be the parent of the Downloads known folder.
            return RemoveLastPathComponentWindows(new KnownFolder(KnownFolderType.Downloads).Path);
        }

        public static string TempFolder
        {
            get
            {
                string tempFolder = Path.Combine(Path.GetTempPath(), GetAppDirName());
                if (!Directory.Exists(tempFolder))
                {
                    Directory.CreateDirectory(tempFolder);
                }
                return tempFolder;
            }
        }

        public static string DatabaseFilePath
        {
            get
            {
                string dbFolder = Path.Combine(AppDataFolder(), "db");
                if (!Directory.Exists(dbFolder))
                {
                    Directory.CreateDirectory(dbFolder);
                }
                return Path.Combine(dbFolder, GlobalConst.DB_FILE_NAME);
            }
        }

        /// <summary>
        /// The cache sits under TempFolder, while ThumbnailCacheFolder below sits in app data, so
        /// ClearCacheAndTempData doesn't remove thumbnails.
        /// </summary>
        public static string CacheFolder
        {
            get
            {
                string cacheFolder = Path.Combine(TempFolder, "cache");
                if (!Directory.Exists(cacheFolder))
                {
                    Directory.CreateDirectory(cacheFolder);
                }
                return cacheFolder;
            }
        }

        public static string ThumbnailCacheFolder
        {
            get
            {
                string cacheFolder = Path.Combine(AppDataFolder(), "thumb");
                if (!Directory.Exists(cacheFolder))
                {
                    Directory.CreateDirectory(cacheFolder);
                }
                return cacheFolder;
            }
        }

        /// <summary>
        /// Token folders are kept per cloud service under app data, and ClearCacheAndTempData
        /// leaves them alone too.
        /// </summary>
        public static string GDriveTokenFolder
        {
            get
            {
                string tokenFolder = Path.Combine(AppDataFolder(), "gdrive_tokens");
                if (!Directory.Exists(tokenFolder))
                {
                    Directory.CreateDirectory(tokenFolder);
                }
                return tokenFolder;
            }
        }

        public static string OneDriveTokenFolder
        {
            get
            {
                string tokenFolder = Path.Combine(AppDataFolder(), "onedrive_tokens");
                if (!Directory.Exists(tokenFolder))
                {
                    Directory.CreateDirectory(tokenFolder);
                }
                return tokenFolder;
            }
        }

        /// <summary>
        /// Returns the name without its last extension: a.tar.gz gives a.tar. A name with no dot,
        /// or one ending in a dot, is returned whole. A leading dot counts as the extension, so
        /// .bashrc gives an empty base name. Null gives an empty string.
        /// </summary>
        public static string GetFileBaseName(string path)
        {
            if (path == null)
            {
                return "";
            }
            string name = GetLastPathComponent(path);
            int lastIndex = name.LastIndexOf('.');
            if (lastIndex >= 0 && lastIndex < name.Length - 1)
            {
                return name.Substring(0, lastIndex);
            }
            return name;
        }

        /// <summary>
        /// Returns the text after the last dot of the last component, without the dot. It is empty
        /// for null, for a name with no dot and for a trailing dot; .bashrc gives bashrc.
        /// </summary>
        public static string GetExtension(string path)
        {
            if (path == null)
            {
                return "";
            }
            string name = GetLastPathComponent(path);
            int lastIndex = name.LastIndexOf('.');
            if (lastIndex >= 0 && lastIndex < name.Length - 1)
            {
                return name.Substring(lastIndex + 1);
            }
            return "";
        }

        /// <summary>
        /// Works on slash-normalised text and returns it in that form. / and a drive root like C:/
        /// come back unchanged, and a single trailing slash is dropped, so a/b/ gives b. A path
        /// with no slash is returned whole.
        /// </summary>
        public static string GetLastPathComponent(string path)
        {
            string normPath = path.Replace('\\', '/');
            if (normPath.Equals("/"))
            {
                return normPath;
            }

            /**C:/ is root folder of windows, while share folder is "/Username/Home"*/
            if (normPath.Length == 3 && normPath.EndsWith(":/"))
            {
                return normPath;
            }

            /**aa/ --> aa*/
            if (normPath.EndsWith("/"))
            {
                normPath = normPath.Substring(0, normPath.Length - 1);
            }
            int lastIndex = normPath.LastIndexOf('/');
            if (lastIndex >= 0 && lastIndex < normPath.Length - 1)
            {
                return normPath.Substring(lastIndex + 1);
            }
            else
            {
                return normPath;
            }
        }

        /// <summary>
        /// Joins with one slash between parent and component: / and x give /x, a/ and /b give a/b,
        /// and a and b give a/b. An empty parent returns the component unchanged. A whitespace-only
        /// parent does the same when the component doesn't start with a slash.
        /// </summary>
        public static string Combine(string parent, string comp)
        {
            string normParent = parent.Replace('\\', '/');
            string normComp = comp.Replace('\\', '/');
            if(normParent.Equals("/"))
            {
                if (normComp.StartsWith("/"))
                {
                    return normComp;
                }
                return "/" + normComp;
            }
            if (normParent.EndsWith("/"))
            {
                normParent = normParent.Substring(0, normParent.Length - 1);
            }
            if (normComp.StartsWith("/"))
            {
                return normParent + normComp;
            }
            if (normParent.Equals("") && normComp.StartsWith("~"))
            {
                return normComp;
            }
            if(string.IsNullOrWhiteSpace(normParent))
            {
                return normComp;
            }
            return normParent + "/" + normComp;
        }

        /// <summary>
        /// Returns the parent of a slash-normalised path. /a/b/ gives /a, while /a and a bare a
        /// both give /, and / or C:/ come back unchanged.
        /// </summary>
        public static string RemoveLastPathComponentUnix(string path)
        {
            string normPath = path.Replace('\\', '/');
            if (normPath.Equals("/"))
            {
                return normPath;
            }

            /**C:/ is root folder of windows, while share folder is "/Username/Home"*/
            if (normPath.Length == 3 && normPath.EndsWith(":/"))
            {
                return normPath;
            }

            /**aa/ --> aa*/
            if (normPath.EndsWith("/"))
            {
                normPath = normPath.Substring(0, normPath.Length - 1);
            }
            int lastIndex = normPath.LastIndexOf('/');
            string parentPath = "";
            if (lastIndex >= 0)
            {
                parentPath = normPath.Substring(0, lastIndex);
            }
            if (parentPath == "")
            {
                parentPath = "/";
            }
            return parentPath;
        }

        /// <summary>
        /// Backslash counterpart, with no handling of a trailing separator. C:\Users\x\Downloads
        /// gives C:\Users\x, C:\a gives C: with no separator, C:\a\ gives C:\a, and a path with no
        /// separator gives an empty string.
        /// </summary>
        public static string RemoveLastPathComponentWindows(string path)
        {
            string normPath = path.Replace('/', '\\');
            if (normPath.Equals("\\"))
            {
                return normPath;
            }

            if (normPath.Length == 3 && normPath.EndsWith(":\\"))
            {
                return normPath;
            }

            int lastIndex = normPath.LastIndexOf('\\');
            if (lastIndex >= 0)
            {
                return normPath.Substring(0, lastIndex);
            }
            return "";
        }

        public static string ConvertToWindowsPathFormat(string path)
        {
            return path.Replace('/', '\\');
        }

        public static string ConvertToUnixPathFormat(string path)
        {
            return path.Replace('\\', '/');
        }


        /// <summary>
        /// IsValidFileName checks names against only these characters; a name containing none of
        /// them passes.
        /// </summary>
        private static char[] invalidNameChars = { '/', ':', '*', '?', '\"', '<', '>', '|' };

        public static bool IsValidFileName(string fileName)
        {
            if (fileName.IndexOfAny(invalidNameChars) > -1)
            {
                return false;
            }
            return true;
        }

        public static string PathForDisplay(ServerInfo si, Metadata meta)
        {
            string displayPath = meta.Path;
            if (si.ProtocolType == ProtocolType.SMB)
            {
                displayPath = Combine(si.Host, displayPath);
                displayPath = @"\\" + ConvertToWindowsPathFormat(displayPath);
            }
            else if (si.ProtocolType == ProtocolType.SFTP)
            {
                string hostPort;
                if (si.Port <= 0 || si.Port == 22)
                {
                    hostPort = si.Host;
                }
                else
                {
                    hostPort = $"{si.Host}:{si.Port}";
                }
                displayPath = @"sftp://" + Combine(hostPort, displayPath);
            }
            else if (si.ProtocolType == ProtocolType.FTP)
            {
                string hostPort;
                if (si.Port <= 0 || si.Port == 21)
                {
                    hostPort = si.Host;
                }
                else
                {
                    hostPort = $"{si.Host}:{si.Port}";
                }
                displayPath = @"ftp://" + Combine(hostPort, displayPath);
            }
            else if (si.ProtocolType == ProtocolType.WebDAV || si.ProtocolType == ProtocolType.OwnCloud)
            {
                displayPath = Combine(Wrappers.WebdavWrapper.GetBaseUrl(si), displayPath);
            }
            return displayPath;
        }

        private static string GetAppDirName()
        {
            string appDir;
            if (GlobalConst.CNPackage)
            {
                appDir = TALLENIA_CN;
            }
            else
            {
                appDir = TALLENIA;
            }
            return appDir;
        }
    }
}
