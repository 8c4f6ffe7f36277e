// Stand-in for the Google.Apis.Drive.v3 client (not served here), written for this project: only the
// members GoogleDriveWrapper calls, working on a local folder. This file: the local folder that stands
// in for the drive. Its root is GDRIVE_STUB_ROOT (default: gdrive-stub in the temp folder) and holds
// the files and folders under their names; its id is "root". The hidden index .gdrive-stub-index.json
// in the root keeps what the drive keeps and a folder does not: each item's id (given when the item
// is first seen, kept across renames and moves) and each file's content type. Unlike the drive, a
// folder here can't hold two items of one name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Google.Apis.Drive.v3.Data;
using DriveFile = Google.Apis.Drive.v3.Data.File;

namespace Google.Apis.Drive.v3
{
    internal sealed class LocalDrive
    {
        internal const string FolderMimeType = "application/vnd.google-apps.folder";
        private const string RootId = "root";
        private const string IndexName = ".gdrive-stub-index.json";
        private static readonly object gate = new object();

        /// <summary>One clause of q: 'id' in parents, name contains|= 'text', trashed = true|false; joined by "and".</summary>
        private static readonly Regex Clause = new Regex(
            @"\G\s*(?:'(?<parent>(?:[^'\\]|\\.)*)'\s+in\s+parents|name\s+(?<op>contains|=)\s+'(?<name>(?:[^'\\]|\\.)*)'|trashed\s*=\s*(?<trashed>true|false))\s*(?<and>\band\b|$)",
            RegexOptions.IgnoreCase);

        private sealed class Entry
        {
            /// <summary>Relative to the root, '/'-separated.</summary>
            public string Path { get; set; }
            public string MimeType { get; set; }
        }

        private readonly string root;
        private readonly Dictionary<string, Entry> items;
        private readonly Dictionary<string, string> ids = new Dictionary<string, string>();

        private LocalDrive()
        {
            string dir = Environment.GetEnvironmentVariable("GDRIVE_STUB_ROOT");
            root = Path.GetFullPath(string.IsNullOrEmpty(dir) ? Path.Combine(Path.GetTempPath(), "gdrive-stub") : dir);
            Directory.CreateDirectory(root);
            string index = Path.Combine(root, IndexName);
            items = System.IO.File.Exists(index) ? JsonSerializer.Deserialize<Dictionary<string, Entry>>(System.IO.File.ReadAllText(index)) : new Dictionary<string, Entry>();
            RebuildIds();
        }

        /// <summary>Runs one drive operation with the index loaded, one operation at a time, and saves the index after it.</summary>
        internal static T Use<T>(Func<LocalDrive, T> operation)
        {
            lock (gate)
            {
                var drive = new LocalDrive();
                try
                {
                    return operation(drive);
                }
                finally
                {
                    string index = Path.Combine(drive.root, IndexName);
                    System.IO.File.WriteAllText(index + ".tmp", JsonSerializer.Serialize(drive.items));
                    System.IO.File.Move(index + ".tmp", index, true);
                }
            }
        }

        private void RebuildIds()
        {
            ids.Clear();
            foreach (KeyValuePair<string, Entry> item in items)
            {
                ids[item.Value.Path] = item.Key;
            }
        }

        private static GoogleApiException Error(HttpStatusCode code, string message)
        {
            return new GoogleApiException("drive", message) { HttpStatusCode = code };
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

        private bool IsFolder(string rel)
        {
            return Directory.Exists(Local(rel));
        }

        /// <summary>The path of the item id ("" for the root); an unknown id, or one whose item is gone, is 404.</summary>
        private string PathOf(string id)
        {
            Entry entry;
            if (id == RootId)
            {
                return "";
            }
            if (id == null || !items.TryGetValue(id, out entry) || !(IsFolder(entry.Path) || System.IO.File.Exists(Local(entry.Path))))
            {
                throw Error(HttpStatusCode.NotFound, "File not found: " + id + ".");
            }
            return entry.Path;
        }

        private string FolderPathOf(string id)
        {
            string rel = PathOf(id);
            if (!IsFolder(rel))
            {
                throw Error(HttpStatusCode.BadRequest, "The item " + id + " is not a folder.");
            }
            return rel;
        }

        /// <summary>The id of the item at rel; one is given to an item seen for the first time.</summary>
        private string IdOf(string rel)
        {
            string id;
            if (rel.Length == 0)
            {
                return RootId;
            }
            if (!ids.TryGetValue(rel, out id))
            {
                // Ids here are "1" followed by 24 random bytes in URL-safe Base64, made when the
                // item is first seen; the drive assigns its own ids at creation.
                id = "1" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');
                items[id] = new Entry { Path = rel };
                ids[rel] = id;
            }
            return id;
        }

        private IEnumerable<string> Children(string rel)
        {
            return Directory.EnumerateFileSystemEntries(Local(rel)).Select(Path.GetFileName)
                .Where(name => rel.Length > 0 || name != IndexName).Select(name => Join(rel, name));
        }

        private IEnumerable<string> Everything()
        {
            return Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories)
                .Select(local => Path.GetRelativePath(root, local).Replace(Path.DirectorySeparatorChar, '/'))
                .Where(rel => rel != IndexName);
        }

        /// <summary>
        /// The drive answers only the fields asked for ("*" for all); without a fields parameter a file
        /// has id, name and mimeType, and a list its nextPageToken too.
        /// </summary>
        private static Func<string, bool> Wants(string fields)
        {
            if (string.IsNullOrWhiteSpace(fields))
            {
                return field => field == "id" || field == "name" || field == "mimeType" || field == "nextPageToken";
            }
            HashSet<string> words = new HashSet<string>(Regex.Matches(fields, @"[A-Za-z]+|\*").Select(m => m.Value));
            return field => words.Contains("*") || words.Contains(field);
        }

        private DriveFile ToFile(string rel, Func<string, bool> want)
        {
            bool folder = IsFolder(rel);
            string id = IdOf(rel);
            string local = Local(rel);
            DriveFile file = new DriveFile();
            file.Id = want("id") ? id : null;
            file.Name = want("name") ? (rel.Length == 0 ? "My Drive" : NameOf(rel)) : null;
            // With neither a contentType nor a body MimeType, a file reads as
            // application/octet-stream, whereas the drive would detect a type from the uploaded
            // content or name.
            file.MimeType = want("mimeType") ? (folder ? FolderMimeType : items[id].MimeType ?? "application/octet-stream") : null;
            file.Parents = want("parents") && rel.Length > 0 ? new List<string> { IdOf(ParentOf(rel)) } : null;
            file.Size = want("size") && !folder ? new FileInfo(local).Length : (long?)null;
            if (want("createdTime"))
            {
                file.CreatedTimeDateTimeOffset = new DateTimeOffset(folder ? Directory.GetCreationTimeUtc(local) : System.IO.File.GetCreationTimeUtc(local));
            }
            if (want("modifiedTime"))
            {
                file.ModifiedTimeDateTimeOffset = new DateTimeOffset(folder ? Directory.GetLastWriteTimeUtc(local) : System.IO.File.GetLastWriteTimeUtc(local));
            }
            return file;
        }

        private void CheckFree(string parent, string name)
        {
            // The drive takes names with '/' or '\\' in them, but the local drive can't store them
            // as file names, so here they are 400. On a file system that ignores case, names that
            // differ only in case also collide with 409.
            if (string.IsNullOrEmpty(name) || name == "." || name == ".." || name.IndexOfAny(new[] { '/', '\\', '\0' }) >= 0
                || (parent.Length == 0 && name == IndexName))
            {
                throw Error(HttpStatusCode.BadRequest, "The local drive can't hold the name \"" + name + "\".");
            }
            if (IsFolder(Join(parent, name)) || System.IO.File.Exists(Local(Join(parent, name))))
            {
                throw Error(HttpStatusCode.Conflict, "The local drive already holds \"" + name + "\" in this folder.");
            }
        }

        internal FileList List(string q, int? pageSize, string pageToken, string fields)
        {
            string parent = null;
            bool trashed = false;
            List<Func<string, bool>> nameTests = new List<Func<string, bool>>();
            for (int at = 0; at < q?.Length;)
            {
                Match m = Clause.Match(q, at);
                if (!m.Success || m.Length == 0)
                {
                    throw Error(HttpStatusCode.BadRequest, "Invalid Value: q");
                }
                at += m.Length;
                if (m.Groups["parent"].Success)
                {
                    parent = Regex.Replace(m.Groups["parent"].Value, @"\\(.)", "$1");
                }
                else if (m.Groups["name"].Success)
                {
                    string text = Regex.Replace(m.Groups["name"].Value, @"\\(.)", "$1");
                    // The drive matches "contains" at the start of the name's words; here anywhere in the name.
                    nameTests.Add(m.Groups["op"].Value == "=" ? (Func<string, bool>)(name => name == text)
                        : name => name.Contains(text, StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    trashed = m.Groups["trashed"].Value.Equals("true", StringComparison.OrdinalIgnoreCase);
                }
                if ((m.Groups["and"].Length == 0) != (at == q.Length))
                {
                    throw Error(HttpStatusCode.BadRequest, "Invalid Value: q");
                }
            }
            int size = pageSize ?? 100;
            int offset = 0;
            // The page token is the decimal offset of the next item, not the drive's opaque token,
            // so a token the drive itself issued is 400 here.
            if (size < 1 || size > 1000 || (pageToken != null && !int.TryParse(pageToken, out offset)))
            {
                throw Error(HttpStatusCode.BadRequest, "Invalid Value: pageSize or pageToken");
            }
            // The local drive has no trash: nothing is trashed.
            List<string> found = (parent != null ? Children(FolderPathOf(parent)) : Everything())
                .Where(rel => !trashed && nameTests.All(test => test(NameOf(rel))))
                .OrderBy(rel => rel, StringComparer.OrdinalIgnoreCase).ToList();
            Func<string, bool> want = Wants(fields);
            return new FileList
            {
                Files = found.Skip(offset).Take(size).Select(rel => ToFile(rel, want)).ToList(),
                NextPageToken = offset + size < found.Count && want("nextPageToken") ? (offset + size).ToString() : null
            };
        }

        internal DriveFile Get(string id, string fields)
        {
            return ToFile(PathOf(id), Wants(fields));
        }

        /// <summary>A folder (folder mimeType), or a file with the content (none: empty); without parents it goes in the root.</summary>
        internal DriveFile Create(DriveFile body, Stream content, string contentType, Action<long> sent, CancellationToken ct, string fields)
        {
            if (body.Parents?.Count > 1)
            {
                throw Error(HttpStatusCode.BadRequest, "A file can only have one parent.");
            }
            string parent = FolderPathOf(body.Parents?.Count == 1 ? body.Parents[0] : RootId);
            string name = body.Name ?? "Untitled";
            CheckFree(parent, name);
            string rel = Join(parent, name);
            if (body.MimeType == FolderMimeType)
            {
                Directory.CreateDirectory(Local(rel));
            }
            else
            {
                Write(rel, content, sent, ct);
                items[IdOf(rel)].MimeType = contentType ?? body.MimeType;
            }
            if (body.CreatedTimeDateTimeOffset.HasValue)
            {
                System.IO.File.SetCreationTimeUtc(Local(rel), body.CreatedTimeDateTimeOffset.Value.UtcDateTime);
            }
            SetModified(rel, body);
            return ToFile(rel, Wants(fields));
        }

        /// <summary>Rename (Name), move (addParents with removeParents = the parent it has), new content, modifiedTime.</summary>
        internal DriveFile Update(string id, DriveFile body, string addParents, string removeParents, Stream content, string contentType,
            Action<long> sent, CancellationToken ct, string fields)
        {
            if (body.Parents != null)
            {
                throw Error(HttpStatusCode.Forbidden, "The parents field is not directly writable in update requests. Use the addParents and removeParents parameters instead.");
            }
            string rel = PathOf(id);
            string parent = ParentOf(rel);
            if (rel.Length == 0 && (body.Name != null || addParents != null || removeParents != null || content != null))
            {
                throw Error(HttpStatusCode.Forbidden, "The root folder can't be changed.");
            }
            if (!string.IsNullOrEmpty(addParents) || !string.IsNullOrEmpty(removeParents))
            {
                if (string.IsNullOrEmpty(addParents) || addParents.Contains(',') || removeParents != IdOf(parent))
                {
                    throw Error(HttpStatusCode.Forbidden, "A file must keep exactly one parent.");
                }
                parent = FolderPathOf(addParents);
                if (parent == rel || parent.StartsWith(rel + "/", StringComparison.Ordinal))
                {
                    throw Error(HttpStatusCode.BadRequest, "A folder can't be moved into itself.");
                }
            }
            string target = Join(parent, body.Name ?? NameOf(rel));
            if (target != rel)
            {
                CheckFree(parent, NameOf(target));
                if (IsFolder(rel))
                {
                    Directory.Move(Local(rel), Local(target));
                }
                else
                {
                    System.IO.File.Move(Local(rel), Local(target));
                }
                foreach (Entry entry in items.Values.Where(e => e.Path == rel || e.Path.StartsWith(rel + "/", StringComparison.Ordinal)))
                {
                    entry.Path = target + entry.Path.Substring(rel.Length);
                }
                RebuildIds();
                rel = target;
            }
            if (content != null)
            {
                if (IsFolder(rel))
                {
                    throw Error(HttpStatusCode.BadRequest, "A folder has no content.");
                }
                Write(rel, content, sent, ct);
                items[id].MimeType = contentType ?? body.MimeType ?? items[id].MimeType;
            }
            SetModified(rel, body);
            return ToFile(rel, Wants(fields));
        }

        /// <summary>Deletes for good (no trash); a folder with all it holds.</summary>
        internal string Delete(string id)
        {
            string rel = PathOf(id);
            if (rel.Length == 0)
            {
                throw Error(HttpStatusCode.Forbidden, "The root folder can't be deleted.");
            }
            if (IsFolder(rel))
            {
                Directory.Delete(Local(rel), true);
            }
            else
            {
                System.IO.File.Delete(Local(rel));
            }
            foreach (string gone in items.Where(e => e.Value.Path == rel || e.Value.Path.StartsWith(rel + "/", StringComparison.Ordinal)).Select(e => e.Key).ToList())
            {
                items.Remove(gone);
            }
            RebuildIds();
            return "";
        }

        /// <summary>The content from byte from to byte last (null: the end); a start past the end is 416.</summary>
        internal long Download(string id, Stream to, long from, long? last, Action<long> received, CancellationToken ct)
        {
            string rel = PathOf(id);
            if (IsFolder(rel))
            {
                throw Error(HttpStatusCode.Forbidden, "Only files with binary content can be downloaded.");
            }
            using (FileStream fs = new FileStream(Local(rel), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // A start of 0 passes even for an empty file, which then yields no bytes.
                if (from < 0 || (from > 0 && from >= fs.Length) || (last.HasValue && last < from))
                {
                    throw Error(HttpStatusCode.RequestedRangeNotSatisfiable, "Request range not satisfiable.");
                }
                fs.Seek(from, SeekOrigin.Begin);
                long left = Math.Min(fs.Length, (last ?? long.MaxValue - 1) + 1) - from;
                long done = 0;
                byte[] buf = new byte[256 * 1024];
                int n;
                while (left > 0 && (n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left))) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    to.Write(buf, 0, n);
                    done += n;
                    left -= n;
                    received(done);
                }
                return done;
            }
        }

        internal About About()
        {
            return new About { User = new User { DisplayName = Environment.UserName, EmailAddress = Environment.UserName + "@localhost" } };
        }

        /// <summary>Writes beside the file first, so a failed or cancelled upload leaves the old content (or nothing).</summary>
        private void Write(string rel, Stream content, Action<long> sent, CancellationToken ct)
        {
            string part = Local(Join(ParentOf(rel), "." + NameOf(rel) + ".gdrive-upload"));
            try
            {
                using (FileStream fs = new FileStream(part, FileMode.Create))
                {
                    byte[] buf = new byte[256 * 1024];
                    long done = 0;
                    int n;
                    while (content != null && (n = content.Read(buf, 0, buf.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        fs.Write(buf, 0, n);
                        done += n;
                        sent?.Invoke(done);
                    }
                }
                System.IO.File.Move(part, Local(rel), true);
            }
            finally
            {
                System.IO.File.Delete(part);
            }
        }

        private void SetModified(string rel, DriveFile body)
        {
            if (body.ModifiedTimeDateTimeOffset.HasValue)
            {
                DateTime time = body.ModifiedTimeDateTimeOffset.Value.UtcDateTime;
                if (IsFolder(rel))
                {
                    Directory.SetLastWriteTimeUtc(Local(rel), time);
                }
                else
                {
                    System.IO.File.SetLastWriteTimeUtc(Local(rel), time);
                }
            }
        }
    }
}
