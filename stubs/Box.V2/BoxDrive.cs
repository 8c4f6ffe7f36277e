// Stand-in for the Box.V2 SDK (not served here), written for this project: only the members
// BoxWrapper calls, working on a local folder. This file: the local folder that stands in for the
// drive. Its root is BOX_STUB_ROOT (default: box-stub in the temp folder) and holds the files and
// folders under their names. The hidden index .box-stub-index.json in the root keeps what Box
// keeps and a folder does not: the id of each item (root "0"; an item found on disk gets one when
// first seen, and keeps it across renames and moves), the file versions, and the created and
// content times.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Box.V2.Exceptions;
using Box.V2.Models;
using Box.V2.Models.Request;

namespace Box.V2
{
    internal sealed class BoxDrive
    {
        internal const string RootId = "0";
        private const string IndexName = ".box-stub-index.json";
        private static readonly object gate = new object();

        private sealed class Entry
        {
            /// <summary>Relative to the root, '/'-separated.</summary>
            public string Path { get; set; }
            public bool Folder { get; set; }
            public DateTime CreatedAt { get; set; }
            public DateTime? ContentCreatedAt { get; set; }
            public DateTime? ContentModifiedAt { get; set; }
            public int Version { get; set; }
        }

        private sealed class Index
        {
            public long NextId { get; set; } = 1000;
            public Dictionary<string, Entry> Items { get; set; } = new Dictionary<string, Entry>();
        }

        private readonly string root;
        private readonly Index index;
        /// <summary>"d:"/"f:" + path → id.</summary>
        private readonly Dictionary<string, string> ids = new Dictionary<string, string>();

        private BoxDrive()
        {
            root = RootFolder;
            string file = Path.Combine(root, IndexName);
            index = File.Exists(file) ? JsonSerializer.Deserialize<Index>(File.ReadAllText(file)) : new Index();
            RebuildIds();
        }

        internal static string RootFolder
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("BOX_STUB_ROOT");
                if (string.IsNullOrEmpty(dir))
                {
                    dir = Path.Combine(Path.GetTempPath(), "box-stub");
                }
                dir = Path.GetFullPath(dir);
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>Runs one drive operation with the index loaded, one operation at a time, and saves the index after it.</summary>
        internal static T Use<T>(Func<BoxDrive, T> operation)
        {
            // One lock covers the whole process, so drive operations run one after another, while
            // Box serves requests concurrently.
            lock (gate)
            {
                var drive = new BoxDrive();
                try
                {
                    return operation(drive);
                }
                finally
                {
                    drive.Save();
                }
            }
        }

        private void Save()
        {
            string file = Path.Combine(root, IndexName);
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(index));
            File.Move(file + ".tmp", file, true);
        }

        private void RebuildIds()
        {
            ids.Clear();
            foreach (KeyValuePair<string, Entry> item in index.Items)
            {
                ids[Key(item.Value.Path, item.Value.Folder)] = item.Key;
            }
        }

        private static string Key(string rel, bool folder)
        {
            return (folder ? "d:" : "f:") + rel;
        }

        private string Local(string rel)
        {
            return rel.Length == 0 ? root : Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        private static string Join(string parent, string name)
        {
            return parent.Length == 0 ? name : parent + "/" + name;
        }

        private static string ParentOf(string rel)
        {
            int slash = rel.LastIndexOf('/');
            return slash < 0 ? "" : rel.Substring(0, slash);
        }

        private static string NameOf(string rel)
        {
            return rel.Substring(rel.LastIndexOf('/') + 1);
        }

        private static DateTime? Utc(DateTime? time)
        {
            return time.HasValue && time.Value.Kind != DateTimeKind.Utc ? time.Value.ToUniversalTime() : time;
        }

        private static BoxAPIException BadRequest(string message)
        {
            return new BoxAPIException("bad_request", 400, message);
        }

        internal string FolderPath(string id)
        {
            return id == RootId ? "" : ItemPath(id, true);
        }

        internal string FilePath(string id)
        {
            return ItemPath(id, false);
        }

        private string ItemPath(string id, bool folder)
        {
            Entry entry;
            if (id == null || !index.Items.TryGetValue(id, out entry) || entry.Folder != folder
                || !(folder ? Directory.Exists(Local(entry.Path)) : File.Exists(Local(entry.Path))))
            {
                throw new BoxAPIException("not_found", 404, "no " + (folder ? "folder" : "file") + " with id " + id);
            }
            return entry.Path;
        }

        /// <summary>The id of the item at rel; one is given to an item seen for the first time.</summary>
        private string IdOf(string rel, bool folder)
        {
            string id;
            if (!ids.TryGetValue(Key(rel, folder), out id))
            {
                // Ids come from a counter kept in the index and are given to a file or folder when
                // it is first seen on disk, so an item put into the folder by hand gets one at the
                // next listing or search; Box gives an item its id when it is created.
                id = (index.NextId++).ToString();
                DateTime created = folder ? Directory.GetLastWriteTimeUtc(Local(rel)) : File.GetLastWriteTimeUtc(Local(rel));
                index.Items[id] = new Entry { Path = rel, Folder = folder, CreatedAt = created, Version = 1 };
                ids[Key(rel, folder)] = id;
            }
            return id;
        }

        private IEnumerable<string> Children(string rel)
        {
            return Directory.EnumerateFileSystemEntries(Local(rel))
                .Select(Path.GetFileName)
                .Where(name => rel.Length > 0 || name != IndexName)
                .Select(name => Join(rel, name));
        }

        private BoxItem Item(string rel, IEnumerable<string> fields)
        {
            Func<string, bool> want = field => fields == null || fields.Contains(field);
            bool folder = Directory.Exists(Local(rel));
            string id = IdOf(rel, folder);
            Entry entry = index.Items[id];
            BoxItem item;
            DateTime modified;
            if (folder)
            {
                item = new BoxFolder();
                modified = Directory.GetLastWriteTimeUtc(Local(rel));
            }
            else
            {
                var info = new FileInfo(Local(rel));
                modified = info.LastWriteTimeUtc;
                var file = new BoxFile();
                file.Size = want("size") ? info.Length : (long?)null;
                file.ContentCreatedAt = want("content_created_at") ? (entry.ContentCreatedAt ?? entry.CreatedAt).ToLocalTime() : (DateTime?)null;
                file.ContentModifiedAt = want("content_modified_at") ? (entry.ContentModifiedAt ?? modified).ToLocalTime() : (DateTime?)null;
                item = file;
            }
            item.Id = id;
            item.Type = folder ? "folder" : "file";
            item.Name = want("name") ? NameOf(rel) : null;
            item.CreatedAt = want("created_at") ? entry.CreatedAt.ToLocalTime() : (DateTime?)null;
            item.ModifiedAt = want("modified_at") ? modified.ToLocalTime() : (DateTime?)null;
            return item;
        }

        /// <summary>Box names: not empty, no slashes, no surrounding spaces, not "." or "..", and unique in the folder ignoring case.</summary>
        private void CheckFree(string parent, string name, string self)
        {
            if (string.IsNullOrEmpty(name) || name != name.Trim() || name == "." || name == ".." || name.Length > 255
                || name.IndexOfAny(new[] { '/', '\\' }) >= 0 || (parent.Length == 0 && name == IndexName))
            {
                throw BadRequest("invalid name \"" + name + "\"");
            }
            if (Children(parent).Any(child => child != self && string.Equals(NameOf(child), name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new BoxAPIException("item_name_in_use", 409, "an item named \"" + name + "\" is already in the folder");
            }
        }

        internal List<BoxItem> FolderItems(string id, int limit, int offset, IEnumerable<string> fields, bool autoPaginate)
        {
            if (limit < 1 || limit > 1000 || offset < 0)
            {
                throw BadRequest("limit " + limit + ", offset " + offset);
            }
            string rel = FolderPath(id);
            IEnumerable<string> page = Children(rel)
                .OrderBy(child => Directory.Exists(Local(child)) ? 0 : 1)
                .ThenBy(child => NameOf(child), StringComparer.OrdinalIgnoreCase)
                .Skip(offset);
            if (!autoPaginate)
            {
                page = page.Take(limit);
            }
            return page.Select(child => Item(child, fields)).ToList();
        }

        internal List<BoxItem> Search(string keyword, int limit, int offset, IEnumerable<string> fields)
        {
            if (string.IsNullOrWhiteSpace(keyword) || limit < 1 || limit > 200 || offset < 0)
            {
                throw BadRequest("query \"" + keyword + "\", limit " + limit + ", offset " + offset);
            }
            // Box searches names, descriptions and file content and ranks the hits by relevance;
            // this stub only matches the trimmed keyword as a case-insensitive part of the item
            // name and orders the hits by their path, ordinal.
            return Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories)
                .Select(local => Path.GetRelativePath(root, local).Replace(Path.DirectorySeparatorChar, '/'))
                .Where(rel => rel != IndexName && NameOf(rel).Contains(keyword.Trim(), StringComparison.OrdinalIgnoreCase))
                .OrderBy(rel => rel, StringComparer.Ordinal)
                .Skip(offset).Take(limit)
                .Select(rel => Item(rel, fields)).ToList();
        }

        internal BoxFile AddFile(string parentId, string name, string data, DateTime? contentCreatedAt, DateTime? contentModifiedAt, IEnumerable<string> fields)
        {
            string parent = FolderPath(parentId);
            CheckFree(parent, name, null);
            string rel = Join(parent, name);
            File.Move(data, Local(rel));
            Entry entry = index.Items[IdOf(rel, false)];
            entry.CreatedAt = DateTime.UtcNow;
            entry.ContentCreatedAt = Utc(contentCreatedAt);
            entry.ContentModifiedAt = Utc(contentModifiedAt);
            entry.Version = 1;
            return (BoxFile)Item(rel, fields);
        }

        /// <summary>New content for the file id, which keeps its id; a different name renames it as well.</summary>
        internal BoxFile NewVersion(string fileId, string name, string data)
        {
            string rel = FilePath(fileId);
            if (!string.IsNullOrEmpty(name))
            {
                rel = Relocate(fileId, rel, ParentOf(rel), name);
            }
            File.Move(data, Local(rel), true);
            Entry entry = index.Items[fileId];
            entry.Version++;
            entry.ContentModifiedAt = null;
            return (BoxFile)Item(rel, null);
        }

        internal BoxFolder CreateFolder(string parentId, string name)
        {
            string parent = FolderPath(parentId);
            CheckFree(parent, name, null);
            string rel = Join(parent, name);
            Directory.CreateDirectory(Local(rel));
            index.Items[IdOf(rel, true)].CreatedAt = DateTime.UtcNow;
            return (BoxFolder)Item(rel, null);
        }

        /// <summary>Rename (Name), move (Parent.Id) and the content times.</summary>
        internal BoxFile UpdateFile(BoxFileRequest request)
        {
            string rel = FilePath(request.Id);
            string parent = request.Parent?.Id != null ? FolderPath(request.Parent.Id) : ParentOf(rel);
            rel = Relocate(request.Id, rel, parent, request.Name ?? NameOf(rel));
            Entry entry = index.Items[request.Id];
            if (request.ContentCreatedAt.HasValue)
            {
                entry.ContentCreatedAt = Utc(request.ContentCreatedAt);
            }
            if (request.ContentModifiedAt.HasValue)
            {
                entry.ContentModifiedAt = Utc(request.ContentModifiedAt);
            }
            return (BoxFile)Item(rel, null);
        }

        internal BoxFolder UpdateFolder(BoxFolderRequest request)
        {
            if (request.Id == RootId)
            {
                throw BadRequest("the root folder cannot be renamed or moved");
            }
            string rel = FolderPath(request.Id);
            string parent = request.Parent?.Id != null ? FolderPath(request.Parent.Id) : ParentOf(rel);
            if (parent == rel || parent.StartsWith(rel + "/", StringComparison.Ordinal))
            {
                throw BadRequest("a folder cannot be moved into itself");
            }
            rel = Relocate(request.Id, rel, parent, request.Name ?? NameOf(rel));
            return (BoxFolder)Item(rel, null);
        }

        private string Relocate(string id, string rel, string parent, string name)
        {
            string target = Join(parent, name);
            if (target == rel)
            {
                return rel;
            }
            CheckFree(parent, name, rel);
            bool folder = index.Items[id].Folder;
            if (folder)
            {
                Directory.Move(Local(rel), Local(target));
            }
            else
            {
                File.Move(Local(rel), Local(target));
            }
            foreach (Entry entry in index.Items.Values)
            {
                if (entry.Path == rel)
                {
                    entry.Path = target;
                }
                else if (folder && entry.Path.StartsWith(rel + "/", StringComparison.Ordinal))
                {
                    entry.Path = target + entry.Path.Substring(rel.Length);
                }
            }
            RebuildIds();
            return target;
        }

        internal bool DeleteFile(string id)
        {
            string rel = FilePath(id);
            // The file is removed from disk at once, unlike Box, which moves a deleted file to the
            // trash.
            File.Delete(Local(rel));
            index.Items.Remove(id);
            RebuildIds();
            return true;
        }

        internal bool DeleteFolder(string id, bool recursive)
        {
            if (id == RootId)
            {
                throw BadRequest("the root folder cannot be deleted");
            }
            string rel = FolderPath(id);
            if (!recursive && Directory.EnumerateFileSystemEntries(Local(rel)).Any())
            {
                throw new BoxAPIException("folder_not_empty", 400, "the folder is not empty");
            }
            // The folder and everything under it are removed from disk and their ids dropped from
            // the index, unlike Box, which moves a deleted folder to the trash, from where it can
            // be restored.
            Directory.Delete(Local(rel), true);
            foreach (string gone in index.Items.Where(e => e.Value.Path == rel || e.Value.Path.StartsWith(rel + "/", StringComparison.Ordinal)).Select(e => e.Key).ToList())
            {
                index.Items.Remove(gone);
            }
            RebuildIds();
            return true;
        }

        /// <summary>The stored file of the file id.</summary>
        internal string LocalFile(string id)
        {
            return Local(FilePath(id));
        }
    }
}
