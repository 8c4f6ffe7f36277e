// Stand-in for the Dropbox.Api SDK (not served here), written for this project: only the members
// DropboxWrapper calls, working on a local folder. This file: the local folder that stands in for
// the drive. Its root is DROPBOX_STUB_ROOT (default: dropbox-stub in the temp folder). Paths are
// Dropbox paths ("" is the root, "/a/b") matched without regard to case, as Dropbox does; ids and
// revisions are derived from the path and the stored file, so no index is kept.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dropbox.Api.Files;

namespace Dropbox.Api
{
    internal static class LocalDrive
    {
        internal static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("DROPBOX_STUB_ROOT");
                if (string.IsNullOrEmpty(root))
                {
                    root = Path.Combine(Path.GetTempPath(), "dropbox-stub");
                }
                root = Path.GetFullPath(root);
                Directory.CreateDirectory(root);
                return root;
            }
        }

        /// <summary>Upload data waits here until it is committed.</summary>
        internal static string SessionsFolder
        {
            get
            {
                string dir = Path.Combine(Path.GetTempPath(), "dropbox-stub-sessions");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>The account id: a number derived from the root folder.</summary>
        internal static string Uid => (BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(Root)), 0) % 1000000000u).ToString();

        internal static ApiException<string> Error(string tag, string detail = null)
        {
            return new ApiException<string>(tag, detail == null ? tag : tag + " " + detail);
        }

        internal static string[] Split(string path, string tagPrefix)
        {
            if (path == null || (path.Length > 0 && path[0] != '/'))
            {
                throw Error(tagPrefix + "malformed_path/", path);
            }
            string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Any(p => p == "." || p == ".."))
            {
                throw Error(tagPrefix + "malformed_path/", path);
            }
            return parts;
        }

        /// <summary>The entry of dir with this name, the exact name first, else ignoring case; null when none.</summary>
        private static string Child(string dir, string name)
        {
            string exact = Path.Combine(dir, name);
            if (File.Exists(exact) || Directory.Exists(exact))
            {
                return exact;
            }
            return Directory.EnumerateFileSystemEntries(dir)
                .FirstOrDefault(e => string.Equals(Path.GetFileName(e), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Local path of an existing file or folder; null when there is none.</summary>
        internal static string Find(string path, string tagPrefix)
        {
            string local = Root;
            foreach (string part in Split(path, tagPrefix))
            {
                if (!Directory.Exists(local))
                {
                    return null;
                }
                local = Child(local, part);
                if (local == null)
                {
                    return null;
                }
            }
            return local;
        }

        internal static string FindFolder(string path, string tagPrefix)
        {
            string local = Find(path, tagPrefix);
            if (local == null)
            {
                throw Error(tagPrefix + "not_found/", path);
            }
            if (!Directory.Exists(local))
            {
                throw Error(tagPrefix + "not_folder/", path);
            }
            return local;
        }

        internal static string FindFile(string path, string tagPrefix)
        {
            string local = Find(path, tagPrefix);
            if (local == null)
            {
                throw Error(tagPrefix + "not_found/", path);
            }
            if (!File.Exists(local))
            {
                throw Error(tagPrefix + "not_file/", path);
            }
            return local;
        }

        /// <summary>
        /// The local folder a new item at path goes into; missing parent folders are created, as
        /// Dropbox does. name is the last path component as given.
        /// </summary>
        internal static string PlaceParent(string path, string tagPrefix, out string name)
        {
            string[] parts = Split(path, tagPrefix);
            if (parts.Length == 0)
            {
                throw Error(tagPrefix + "malformed_path/", "the root");
            }
            string local = Root;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                string next = Child(local, parts[i]);
                if (next == null)
                {
                    next = Path.Combine(local, parts[i]);
                    Directory.CreateDirectory(next);
                }
                else if (!Directory.Exists(next))
                {
                    throw Error(tagPrefix + "conflict/file/", path);
                }
                local = next;
            }
            name = parts[parts.Length - 1];
            return local;
        }

        internal static string NewTempFile()
        {
            return Path.Combine(SessionsFolder, Guid.NewGuid().ToString("N") + ".upload");
        }

        /// <summary>
        /// Puts the uploaded data at commit.Path, replacing a file there (the only write mode the
        /// callers use is overwrite), and stamps it with the client-modified time.
        /// </summary>
        internal static FileMetadata Commit(string data, CommitInfo commit)
        {
            try
            {
                string target = Find(commit.Path, "path/");
                if (target == null)
                {
                    string name;
                    target = Path.Combine(PlaceParent(commit.Path, "path/", out name), name);
                }
                else if (Directory.Exists(target))
                {
                    throw Error("path/conflict/folder/", commit.Path);
                }
                File.Move(data, target, true);
                DateTime modified = commit.ClientModified ?? DateTime.UtcNow;
                if (modified.Kind != DateTimeKind.Utc)
                {
                    modified = modified.ToUniversalTime();
                }
                File.SetLastWriteTimeUtc(target, WholeSeconds(modified));
                return (FileMetadata)Describe(target);
            }
            finally
            {
                if (File.Exists(data))
                {
                    File.Delete(data);
                }
            }
        }

        private static DateTime WholeSeconds(DateTime t)
        {
            return new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        }

        internal static EntryMetadata Describe(string local)
        {
            string display = "/" + Path.GetRelativePath(Root, local).Replace(Path.DirectorySeparatorChar, '/');
            string lower = display.ToLowerInvariant();
            string id = "id:" + Convert.ToBase64String(SHA1.HashData(Encoding.UTF8.GetBytes(lower)))
                .Substring(0, 22).Replace('+', '-').Replace('/', '_');
            EntryMetadata meta;
            if (Directory.Exists(local))
            {
                meta = new FolderMetadata();
            }
            else
            {
                var info = new FileInfo(local);
                DateTime modified = WholeSeconds(info.LastWriteTimeUtc);
                meta = new FileMetadata
                {
                    ClientModified = modified,
                    ServerModified = modified,
                    Rev = info.LastWriteTimeUtc.Ticks.ToString("x") + info.Length.ToString("x"),
                    Size = (ulong)info.Length
                };
            }
            meta.Id = id;
            meta.Name = Path.GetFileName(local);
            meta.PathDisplay = display;
            meta.PathLower = lower;
            return meta;
        }
    }
}
