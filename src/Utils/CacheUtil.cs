using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Tallenia.DAO.Model;

namespace Tallenia.Utils
{
    public static class CacheUtil
    {
        /// <summary>
        /// The local cache path of a remote item: the data copy keeps the item's name, in a folder of
        /// its own per server and parent path; the thumbnail path is a hash, to which callers add an extension.
        /// The folder is created, since callers create the file at once.
        /// </summary>
        public static string CachePath(Metadata meta, bool thumbnail)
        {
            string key = (meta.ServerID ?? "") + "|" + (meta.Path ?? "");
            if (thumbnail)
            {
                return Path.Combine(PathUtil.ThumbnailCacheFolder, Hash(key));
            }
            string folder = Path.Combine(PathUtil.CacheFolder, Hash(key));
            Directory.CreateDirectory(folder);
            string name = string.IsNullOrEmpty(meta.Name) ? PathUtil.GetLastPathComponent(meta.Path ?? "data") : meta.Name;
            return Path.Combine(folder, name);
        }

        /// <summary>
        /// True when the cached copy is missing, has another size, or is older than the remote item.
        /// </summary>
        public static bool CheckCacheOutOfDate(Metadata meta)
        {
            string path = CachePath(meta, false);
            if (!File.Exists(path))
            {
                return true;
            }
            FileInfo fi = new FileInfo(path);
            return fi.Length != meta.FileSize || fi.LastWriteTime < meta.LastModifiedTime;
        }

        private static string Hash(string key)
        {
            return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
        }
    }
}
