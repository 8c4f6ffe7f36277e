// Stand-in for the Box.V2 SDK (not served here), written for this project: only the members
// BoxWrapper calls, working on a local folder. This file: the managers. Each call checks the
// session (Auth.cs), then does its work on the local drive (BoxDrive.cs) and fails with
// BoxAPIException as the drive would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Box.V2.Auth;
using Box.V2.Exceptions;
using Box.V2.Models;
using Box.V2.Models.Request;
using Box.V2.Utility;
using ImageMagick;

namespace Box.V2.Managers
{
    public abstract class BoxResourceManager
    {
        private readonly AuthRepository auth;

        internal BoxResourceManager(AuthRepository auth)
        {
            this.auth = auth;
        }

        internal Task<T> Run<T>(Func<BoxDrive, T> operation)
        {
            return Task.Run(() =>
            {
                auth.CheckSession();
                return BoxDrive.Use(operation);
            });
        }

        internal void CheckSession()
        {
            auth.CheckSession();
        }
    }

    public class BoxFilesManager : BoxResourceManager
    {
        /// <summary>Part size of the chunked uploads; progress is reported after each part.</summary>
        private const int PartSize = 8 * 1024 * 1024;

        private static readonly string[] ThumbnailExtensions = { ".jpg", ".jpeg", ".png", ".tiff", ".tif", ".gif", ".webp", ".bmp", ".heic" };

        internal BoxFilesManager(AuthRepository auth) : base(auth)
        {
        }

        /// <summary>A new file in fileRequest.Parent; a name already in the folder is a conflict (409).</summary>
        public async Task<BoxFile> UploadAsync(BoxFileRequest fileRequest, Stream stream, IEnumerable<string> fields = null)
        {
            CheckSession();
            string data = await ReceiveAsync(stream, null);
            return await Commit(data, drive => drive.AddFile(fileRequest.Parent?.Id, fileRequest.Name, data, fileRequest.ContentCreatedAt, fileRequest.ContentModifiedAt, fields));
        }

        /// <summary>
        /// The timeout is ignored here, since no HTTP request is made, and there is no upload
        /// session: the stream is copied locally in 8 MiB parts, and progress is reported only when
        /// the stream can seek and so has a known length.
        /// </summary>
        public async Task<BoxFile> UploadUsingSessionAsync(Stream stream, string fileName, string folderId, TimeSpan? timeout = null, IProgress<BoxProgress> progress = null)
        {
            CheckSession();
            string data = await ReceiveAsync(stream, progress);
            return await Commit(data, drive => drive.AddFile(folderId, fileName, data, null, null, null));
        }

        /// <summary>New content for fileId, which keeps its id.</summary>
        public async Task<BoxFile> UploadNewVersionAsync(string fileName, string fileId, Stream stream)
        {
            CheckSession();
            string data = await ReceiveAsync(stream, null);
            return await Commit(data, drive => drive.NewVersion(fileId, fileName, data));
        }

        public async Task<BoxFile> UploadNewVersionUsingSessionAsync(Stream stream, string fileId, string fileName = null, TimeSpan? timeout = null, IProgress<BoxProgress> progress = null)
        {
            CheckSession();
            string data = await ReceiveAsync(stream, progress);
            return await Commit(data, drive => drive.NewVersion(fileId, fileName, data));
        }

        /// <summary>The stream from its start into a temporary file, in parts when progress is wanted.</summary>
        private static async Task<string> ReceiveAsync(Stream stream, IProgress<BoxProgress> progress)
        {
            string dir = Path.Combine(Path.GetTempPath(), "box-stub-uploads");
            Directory.CreateDirectory(dir);
            string data = Path.Combine(dir, Guid.NewGuid().ToString("N"));
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }
            long total = stream.CanSeek ? stream.Length : 0;
            using (var fs = new FileStream(data, FileMode.CreateNew, FileAccess.Write))
            {
                if (progress == null)
                {
                    await stream.CopyToAsync(fs);
                }
                else
                {
                    byte[] part = new byte[PartSize];
                    long done = 0;
                    while (true)
                    {
                        int filled = 0;
                        int read;
                        while (filled < PartSize && (read = await stream.ReadAsync(part, filled, PartSize - filled)) > 0)
                        {
                            filled += read;
                        }
                        if (filled == 0)
                        {
                            break;
                        }
                        await fs.WriteAsync(part, 0, filled);
                        done += filled;
                        if (total > 0)
                        {
                            progress.Report(new BoxProgress { progress = (int)(done * 100 / total) });
                        }
                    }
                }
            }
            return data;
        }

        private Task<BoxFile> Commit(string data, Func<BoxDrive, BoxFile> operation)
        {
            return Run(drive =>
            {
                try
                {
                    return operation(drive);
                }
                finally
                {
                    File.Delete(data);
                }
            });
        }

        /// <summary>Rename (Name), move (Parent.Id) and content times (ContentCreatedAt, ContentModifiedAt) of fileRequest.Id.</summary>
        public Task<BoxFile> UpdateInformationAsync(BoxFileRequest fileRequest)
        {
            return Run(drive => drive.UpdateFile(fileRequest));
        }

        public Task<bool> DeleteAsync(string id)
        {
            return Run(drive => drive.DeleteFile(id));
        }

        public Task<Stream> DownloadAsync(string id)
        {
            return Run(drive => (Stream)new FileStream(drive.LocalFile(id), FileMode.Open, FileAccess.Read, FileShare.Read));
        }

        /// <summary>The image scaled down to fit maxWidth x maxHeight, as "jpg" or "png"; other files fail (415).</summary>
        public Task<Stream> GetThumbnailAsync(string id, int? minHeight = null, int? minWidth = null, int? maxHeight = null, int? maxWidth = null,
            bool throttle = true, bool handleRetry = true, string extension = "png")
        {
            // throttle and handleRetry are ignored, since the thumbnail is made at once from the
            // stored file with ImageMagick instead of being fetched from Box, where a thumbnail
            // may not be ready yet.
            return Run(drive => drive.LocalFile(id)).ContinueWith(found =>
            {
                string local = found.GetAwaiter().GetResult();
                MagickFormat format = extension == "jpg" ? MagickFormat.Jpeg : extension == "png" ? MagickFormat.Png
                    : throw new BoxAPIException("bad_request", 400, "thumbnail extension " + extension);
                if (!ThumbnailExtensions.Contains(Path.GetExtension(local).ToLowerInvariant()))
                {
                    throw new BoxAPIException("unsupported_media_type", 415, "no thumbnail for " + Path.GetFileName(local));
                }
                uint width = (uint)(maxWidth ?? minWidth ?? 320);
                uint height = (uint)(maxHeight ?? minHeight ?? 320);
                try
                {
                    using (var image = new MagickImage(local))
                    {
                        image.Thumbnail(new MagickGeometry(width, height) { Greater = true });
                        image.Format = format;
                        return (Stream)new MemoryStream(image.ToByteArray());
                    }
                }
                catch (MagickException ex)
                {
                    throw new BoxAPIException("unsupported_media_type", 415, ex.Message);
                }
            }, TaskScheduler.Default);
        }

        /// <summary>A file: URI of the stored file.</summary>
        public Task<Uri> GetDownloadUriAsync(string id)
        {
            // This gives a file: URI of the stored copy, where Box gives a temporary HTTPS
            // download link.
            return Run(drive => new Uri(drive.LocalFile(id)));
        }
    }

    public class BoxFoldersManager : BoxResourceManager
    {
        internal BoxFoldersManager(AuthRepository auth) : base(auth)
        {
        }

        /// <summary>Folders first, then files, by name; limit items from offset, or all from offset with autoPaginate.</summary>
        public Task<BoxCollection<BoxItem>> GetFolderItemsAsync(string id, int limit, int offset = 0, IEnumerable<string> fields = null, bool autoPaginate = false)
        {
            return Run(drive => new BoxCollection<BoxItem> { Entries = drive.FolderItems(id, limit, offset, fields, autoPaginate) });
        }

        public Task<BoxFolder> CreateAsync(BoxFolderRequest folderRequest)
        {
            return Run(drive => drive.CreateFolder(folderRequest.Parent?.Id, folderRequest.Name));
        }

        public Task<bool> DeleteAsync(string id, bool recursive = false)
        {
            return Run(drive => drive.DeleteFolder(id, recursive));
        }

        /// <summary>Rename (Name) and move (Parent.Id) of folderRequest.Id.</summary>
        public Task<BoxFolder> UpdateInformationAsync(BoxFolderRequest folderRequest)
        {
            return Run(drive => drive.UpdateFolder(folderRequest));
        }
    }

    public class BoxSearchManager : BoxResourceManager
    {
        internal BoxSearchManager(AuthRepository auth) : base(auth)
        {
        }

        /// <summary>Files and folders anywhere in the drive whose names contain keyword, ignoring case.</summary>
        public Task<BoxCollection<BoxItem>> SearchAsync(string keyword = null, int limit = 30, int offset = 0, IEnumerable<string> fields = null)
        {
            return Run(drive => new BoxCollection<BoxItem> { Entries = drive.Search(keyword, limit, offset, fields) });
        }
    }

    public class BoxUsersManager : BoxResourceManager
    {
        internal BoxUsersManager(AuthRepository auth) : base(auth)
        {
        }

        /// <summary>The owner of the local drive: the local user, with an id derived from the root folder.</summary>
        public Task<BoxUser> GetCurrentUserInformationAsync()
        {
            // The id is derived from the root folder path, and the login and name come from the
            // local user account, not from a Box account.
            return Run(drive => new BoxUser
            {
                Id = (BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(BoxDrive.RootFolder)), 0) % 1000000000u).ToString(),
                Login = Environment.UserName + "@localhost",
                Name = Environment.UserName
            });
        }
    }
}
