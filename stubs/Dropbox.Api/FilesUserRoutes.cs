// Stand-in for the Dropbox.Api SDK (not served here), written for this project: only the members
// DropboxWrapper calls, working on a local folder. This file: the file routes, each doing its work
// on the local drive (LocalDrive.cs) and failing with ApiException<string> as the drive would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dropbox.Api.Stone;
using ImageMagick;

namespace Dropbox.Api.Files.Routes
{
    public class FilesUserRoutes
    {
        /// <summary>Entries per list_folder page; the rest is fetched with the cursor.</summary>
        private const int PageSize = 500;

        private static readonly string[] ThumbnailExtensions = { ".jpg", ".jpeg", ".png", ".tiff", ".tif", ".gif", ".webp", ".ppm", ".bmp", ".heic" };

        internal FilesUserRoutes()
        {
        }

        public Task<ListFolderResult> ListFolderAsync(string path, bool recursive = false, bool includeMediaInfo = false, bool includeDeleted = false,
            bool includeHasExplicitSharedMembers = false, bool includeMountedFolders = true)
        {
            // includeMediaInfo, includeDeleted, includeHasExplicitSharedMembers and
            // includeMountedFolders are ignored here, unlike the SDK, which sends them with the
            // request. Deleted entries are never listed.
            return Task.Run(() => ListPage(path, recursive, 0));
        }

        public Task<ListFolderResult> ListFolderContinueAsync(string cursor)
        {
            return Task.Run(() =>
            {
                string[] parts = null;
                try
                {
                    parts = Encoding.UTF8.GetString(Convert.FromBase64String(cursor ?? "")).Split('\n');
                }
                catch (FormatException)
                {
                }
                int offset;
                if (parts == null || parts.Length != 3 || !int.TryParse(parts[0], out offset))
                {
                    throw LocalDrive.Error("reset/", "invalid cursor");
                }
                // The cursor only records an offset into a fresh, sorted listing. Entries added or
                // removed between calls shift the pages, and a cursor used after HasMore is false
                // yields entries past that offset. Dropbox instead returns the changes made since
                // the cursor.
                return ListPage(parts[2], parts[1] == "1", offset);
            });
        }

        private static ListFolderResult ListPage(string path, bool recursive, int offset)
        {
            string folder = LocalDrive.FindFolder(path, "path/");
            List<string> all = Directory.EnumerateFileSystemEntries(folder, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .OrderBy(e => e, StringComparer.Ordinal).ToList();
            List<EntryMetadata> page = all.Skip(offset).Take(PageSize).Select(LocalDrive.Describe).ToList();
            int next = offset + page.Count;
            string cursor = Convert.ToBase64String(Encoding.UTF8.GetBytes(next + "\n" + (recursive ? "1" : "0") + "\n" + path));
            return new ListFolderResult { Entries = page, Cursor = cursor, HasMore = next < all.Count };
        }

        public async Task<FileMetadata> UploadAsync(CommitInfo commitInfo, Stream body)
        {
            string data = LocalDrive.NewTempFile();
            await WriteAsync(data, FileMode.CreateNew, body);
            // An existing file at the path is always replaced, whatever write mode or autorename
            // value commitInfo was built with. The SDK's default add mode fails with a conflict
            // instead.
            return LocalDrive.Commit(data, commitInfo);
        }

        public async Task<UploadSessionStartResult> UploadSessionStartAsync(bool close = false, UploadSessionType sessionType = null, Stream body = null)
        {
            string id = Guid.NewGuid().ToString("N");
            // sessionType is ignored here, unlike the SDK, which sends it with the request.
            await WriteAsync(SessionFile(id), FileMode.CreateNew, body);
            if (close)
            {
                File.Create(SessionFile(id) + ".closed").Dispose();
            }
            return new UploadSessionStartResult { SessionId = id };
        }

        public async Task UploadSessionAppendV2Async(UploadSessionCursor cursor, bool close = false, Stream body = null)
        {
            string data = CheckSession(cursor);
            if (File.Exists(data + ".closed"))
            {
                throw LocalDrive.Error("closed/", cursor.SessionId);
            }
            await WriteAsync(data, FileMode.Append, body);
            if (close)
            {
                File.Create(data + ".closed").Dispose();
            }
        }

        public async Task<FileMetadata> UploadSessionFinishAsync(UploadSessionCursor cursor, CommitInfo commit, Stream body = null)
        {
            string data = CheckSession(cursor);
            await WriteAsync(data, FileMode.Append, body);
            File.Delete(data + ".closed");
            return LocalDrive.Commit(data, commit);
        }

        private static string SessionFile(string sessionId)
        {
            return Path.Combine(LocalDrive.SessionsFolder, sessionId + ".session");
        }

        /// <summary>The session's data file, after checking that the cursor's offset is where the data ends.</summary>
        private static string CheckSession(UploadSessionCursor cursor)
        {
            if (string.IsNullOrEmpty(cursor.SessionId) || cursor.SessionId.Any(c => !char.IsLetterOrDigit(c)) || !File.Exists(SessionFile(cursor.SessionId)))
            {
                throw LocalDrive.Error("lookup_failed/not_found/", cursor.SessionId);
            }
            string data = SessionFile(cursor.SessionId);
            ulong length = (ulong)new FileInfo(data).Length;
            if (length != cursor.Offset)
            {
                throw LocalDrive.Error("lookup_failed/incorrect_offset/", "correct offset " + length);
            }
            return data;
        }

        private static async Task WriteAsync(string file, FileMode mode, Stream body)
        {
            using (var fs = new FileStream(file, mode, FileAccess.Write))
            {
                if (body != null)
                {
                    await body.CopyToAsync(fs);
                }
            }
        }

        public Task<CreateFolderResult> CreateFolderV2Async(CreateFolderArg arg)
        {
            return Task.Run(() =>
            {
                string existing = LocalDrive.Find(arg.Path, "path/");
                if (existing != null)
                {
                    throw LocalDrive.Error(Directory.Exists(existing) ? "path/conflict/folder/" : "path/conflict/file/", arg.Path);
                }
                string name;
                string folder = Path.Combine(LocalDrive.PlaceParent(arg.Path, "path/", out name), name);
                Directory.CreateDirectory(folder);
                return new CreateFolderResult { Metadata = (FolderMetadata)LocalDrive.Describe(folder) };
            });
        }

        public Task<DeleteResult> DeleteV2Async(string path)
        {
            return Task.Run(() =>
            {
                string local = LocalDrive.Split(path, "path_lookup/").Length == 0 ? null : LocalDrive.Find(path, "path_lookup/");
                if (local == null)
                {
                    throw LocalDrive.Error("path_lookup/not_found/", path);
                }
                EntryMetadata meta = LocalDrive.Describe(local);
                if (Directory.Exists(local))
                {
                    Directory.Delete(local, true);
                }
                else
                {
                    File.Delete(local);
                }
                return new DeleteResult { Metadata = meta };
            });
        }

        public Task<IDownloadResponse<FileMetadata>> DownloadAsync(string path)
        {
            return Task.Run(() =>
            {
                string local = LocalDrive.FindFile(path, "path/");
                Stream content = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.Read);
                return (IDownloadResponse<FileMetadata>)new DownloadResponse<FileMetadata>(content);
            });
        }

        /// <summary>
        /// A JPEG of the image scaled down to fit the size. Files that are not images of a
        /// supported type fail with path/unsupported_extension/ or path/unsupported_image/.
        /// </summary>
        public Task<IDownloadResponse<FileMetadata>> GetThumbnailAsync(string path, ThumbnailFormat format, ThumbnailSize size, ThumbnailMode mode)
        {
            return Task.Run(() =>
            {
                string local = LocalDrive.FindFile(path, "path/");
                if (!ThumbnailExtensions.Contains(Path.GetExtension(local).ToLowerInvariant()))
                {
                    throw LocalDrive.Error("path/unsupported_extension/", path);
                }
                // A null size gives 128 by 128 here, where Dropbox's default is 64 by 64. format
                // and mode are ignored: the result is always a JPEG scaled down to fit inside the
                // size, where the SDK also offers PNG output and other modes.
                size = size ?? ThumbnailSize.W128h128.Instance;
                byte[] jpeg;
                try
                {
                    using (var image = new MagickImage(local))
                    {
                        image.Thumbnail(new MagickGeometry(size.Width, size.Height) { Greater = true });
                        image.Format = MagickFormat.Jpeg;
                        jpeg = image.ToByteArray();
                    }
                }
                catch (MagickException ex)
                {
                    throw LocalDrive.Error("path/unsupported_image/", ex.Message);
                }
                return (IDownloadResponse<FileMetadata>)new DownloadResponse<FileMetadata>(new MemoryStream(jpeg));
            });
        }

        public Task<GetTemporaryLinkResult> GetTemporaryLinkAsync(string path)
        {
            // The link never expires here, unlike a Dropbox temporary link, which lasts four
            // hours.
            return Task.Run(() => new GetTemporaryLinkResult { Link = new Uri(LocalDrive.FindFile(path, "path/")).AbsoluteUri });
        }

        /// <summary>Moves or renames; a change of case only is allowed, any other existing item at toPath is a conflict.</summary>
        public Task<RelocationResult> MoveV2Async(string fromPath, string toPath)
        {
            return Task.Run(() =>
            {
                string from = LocalDrive.Split(fromPath, "from_lookup/").Length == 0 ? null : LocalDrive.Find(fromPath, "from_lookup/");
                if (from == null)
                {
                    throw LocalDrive.Error("from_lookup/not_found/", fromPath);
                }
                string existing = LocalDrive.Find(toPath, "to/");
                if (existing != null && existing != from)
                {
                    throw LocalDrive.Error(Directory.Exists(existing) ? "to/conflict/folder/" : "to/conflict/file/", toPath);
                }
                string fromLower = LocalDrive.Describe(from).PathLower;
                string toLower = "/" + string.Join("/", LocalDrive.Split(toPath, "to/")).ToLowerInvariant();
                if (toLower.StartsWith(fromLower + "/", StringComparison.Ordinal))
                {
                    throw LocalDrive.Error("cant_move_folder_into_itself/", toPath);
                }
                string name;
                string target = Path.Combine(LocalDrive.PlaceParent(toPath, "to/", out name), name);
                if (target != from)
                {
                    if (Directory.Exists(from))
                    {
                        Directory.Move(from, target);
                    }
                    else
                    {
                        File.Move(from, target);
                    }
                }
                return new RelocationResult { Metadata = LocalDrive.Describe(target) };
            });
        }

        /// <summary>
        /// Files and folders under path whose names contain every word of the query (ignoring
        /// case), in path order, from start on.
        /// </summary>
        public Task<SearchResult> SearchAsync(string path, string query, ulong start = 0, ulong maxResults = 100)
        {
            return Task.Run(() =>
            {
                string folder = LocalDrive.FindFolder(path, "path/");
                string[] words = (query ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || maxResults < 1 || maxResults > 1000)
                {
                    throw LocalDrive.Error("invalid_argument/", "query " + query + ", max_results " + maxResults);
                }
                List<string> hits = Directory.EnumerateFileSystemEntries(folder, "*", SearchOption.AllDirectories)
                    .Where(e => words.All(w => Path.GetFileName(e).ToLowerInvariant().Contains(w)))
                    .OrderBy(e => e, StringComparer.Ordinal).ToList();
                int first = (int)Math.Min(start, (ulong)hits.Count);
                List<SearchMatch> matches = hits.Skip(first).Take((int)maxResults)
                    .Select(e => new SearchMatch { Metadata = LocalDrive.Describe(e) }).ToList();
                return new SearchResult { Matches = matches, More = first + matches.Count < hits.Count };
            });
        }
    }
}
