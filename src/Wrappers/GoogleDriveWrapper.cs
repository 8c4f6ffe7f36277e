using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Download;
using Google.Apis.Drive.v3;
using Google.Apis.Json;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util.Store;
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Utils;
using DriveFile = Google.Apis.Drive.v3.Data.File;

namespace Tallenia.Wrappers
{
    /// <summary>
    /// Google Drive storage backend. Items are addressed by Drive file id, not by path, so every
    /// Metadata.Path this wrapper produces or reads holds an id; "root" is the root folder. The
    /// sign-in's token is kept as JSON in the connection's GOOGLE_AUTH_DATA prop; a token the library
    /// refreshes later is kept in its store in PathUtil.GDriveTokenFolder under the connection's id.
    /// </summary>
    public class GoogleDriveWrapper : BaseWrapper
    {
        private const string ROOT_ID = "root";
        private const string FOLDER_MIME_TYPE = "application/vnd.google-apps.folder";
        private const string FILE_FIELDS = "id, name, mimeType, size, createdTime, modifiedTime";
        private static readonly string[] Scopes = new string[] { DriveService.Scope.Drive };

        private UserCredential credential;

        public GoogleDriveWrapper(ServerInfo si)
        {
            this.serverInfo = si;
        }

        private static ClientSecrets Secrets
        {
            get
            {
                return new ClientSecrets { ClientId = GlobalConst.GOOGLE_CLIENT_ID, ClientSecret = GlobalConst.GOOGLE_CLIENT_SECRET };
            }
        }

        private static DriveService Service(UserCredential cred)
        {
            return new DriveService(new BaseClientService.Initializer { HttpClientInitializer = cred, ApplicationName = "Tallenia" });
        }

        /// <summary>
        /// Signs in through the system browser (the library's loopback code flow), names the
        /// connection after the account and saves it with its token. A new connection gets its id
        /// first, as the key of the library's token store. Returns false when the sign-in fails, is
        /// refused or is not finished within 5 minutes.
        /// </summary>
        public async Task<bool> Login()
        {
            try
            {
                bool isNew = CommonUtil.IsEmpty(this.serverInfo.ServerID);
                if (isNew)
                {
                    this.serverInfo.ServerID = Guid.NewGuid().ToString();
                }
                UserCredential cred;
                using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
                {
                    cred = await GoogleWebAuthorizationBroker.AuthorizeAsync(Secrets, Scopes, this.serverInfo.ServerID, cts.Token,
                        new FileDataStore(PathUtil.GDriveTokenFolder, true));
                }

                string dispname = "Google Drive";
                // Profile lookup is best effort. If it fails, sign-in still succeeds and the display
                // name stays "Google Drive".
                try
                {
                    var about = Service(cred).About.Get();
                    about.Fields = "user(displayName, emailAddress)";
                    var user = (await about.ExecuteAsync()).User;
                    if (!string.IsNullOrWhiteSpace(user?.EmailAddress))
                    {
                        dispname = user.EmailAddress;
                    }
                    else if (!string.IsNullOrWhiteSpace(user?.DisplayName))
                    {
                        dispname = user.DisplayName;
                    }
                }
                catch (Exception ex)
                {
                    CommonUtil.LogDebug(ex);
                }
                this.serverInfo.DisplayName = dispname;
                this.serverInfo.ProtocolType = ProtocolType.GoogleDrive;
                this.serverInfo.SetPropValue(GlobalConst.GOOGLE_AUTH_DATA, NewtonsoftJsonSerializer.Instance.Serialize(cred.Token));

                ServerInfoDAO serverDao = new ServerInfoDAO();
                serverDao.SaveOrUpdateServerInfo(this.serverInfo, isNew);
                return true;
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return false;
            }
        }

        /// <summary>
        /// Forgets the sign-in on this machine: drops the token the library keeps for this
        /// connection. The caller deletes the connection record, which holds GOOGLE_AUTH_DATA.
        /// </summary>
        public void Logout()
        {
            try
            {
                if (!CommonUtil.IsEmpty(this.serverInfo.ServerID))
                {
                    new FileDataStore(PathUtil.GDriveTokenFolder, true).DeleteAsync<TokenResponse>(this.serverInfo.ServerID).Wait();
                }
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
            }
        }

        /// <summary>
        /// Builds a client from the saved token without a browser. The library keeps a token it
        /// refreshed in its store under the connection's id; that one is used when it is newer. Null
        /// when no token is saved (the connection has to be added again) or the token can't be read.
        /// </summary>
        internal async Task<DriveService> api()
        {
            try
            {
                string json = this.serverInfo.GetPropValue(GlobalConst.GOOGLE_AUTH_DATA);
                if (CommonUtil.IsEmpty(json))
                {
                    return null;
                }
                TokenResponse token = NewtonsoftJsonSerializer.Instance.Deserialize<TokenResponse>(json);
                FileDataStore store = new FileDataStore(PathUtil.GDriveTokenFolder, true);
                TokenResponse stored = await store.GetAsync<TokenResponse>(this.serverInfo.ServerID);
                if (stored != null && stored.IssuedUtc > token.IssuedUtc)
                {
                    token = stored;
                }
                var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
                {
                    ClientSecrets = Secrets,
                    Scopes = Scopes,
                    DataStore = store
                });
                credential = new UserCredential(flow, this.serverInfo.ServerID, token);
                return Service(credential);
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return null;
            }
        }

        /// <summary>
        /// A string literal of the Drive query language: quoted, with ' and \ escaped.
        /// </summary>
        private static string Quote(string text)
        {
            return "'" + text.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
        }

        /// <summary>
        /// Every file the query finds, all pages of up to 1000.
        /// </summary>
        private static async Task<List<DriveFile>> FindAsync(DriveService service, string q, string fields, CancellationToken ct)
        {
            List<DriveFile> files = new List<DriveFile>();
            string pageToken = null;
            do
            {
                FilesResource.ListRequest request = service.Files.List();
                request.Q = q;
                request.PageSize = 1000;
                request.PageToken = pageToken;
                request.Fields = "nextPageToken, files(" + fields + ")";
                var page = await request.ExecuteAsync(ct);
                files.AddRange(page.Files);
                pageToken = page.NextPageToken;
            } while (!string.IsNullOrEmpty(pageToken));
            return files;
        }

        private Metadata ToMetadata(DriveFile file, Metadata parent)
        {
            Metadata meta = new Metadata();
            meta.Name = file.Name;
            meta.Path = file.Id;
            meta.IsDir = FOLDER_MIME_TYPE.Equals(file.MimeType);
            meta.MimeType = file.MimeType;
            // Google Docs files and folders have no size.
            meta.FileSize = file.Size ?? 0;
            if (file.CreatedTimeDateTimeOffset.HasValue)
            {
                meta.CreationTime = file.CreatedTimeDateTimeOffset.Value.LocalDateTime;
            }
            if (file.ModifiedTimeDateTimeOffset.HasValue)
            {
                meta.LastModifiedTime = file.ModifiedTimeDateTimeOffset.Value.LocalDateTime;
            }
            meta.Parent = parent;
            meta.ProtocolType = ProtocolType.GoogleDrive;
            meta.ServerID = this.serverInfo.ServerID;
            return meta;
        }

        public override Metadata GetRootFolderMetadata()
        {
            return new Metadata() { Name = this.serverInfo.DisplayName, Path = ROOT_ID, IsDir = true, ProtocolType = ProtocolType.GoogleDrive, ServerID = this.serverInfo.ServerID };
        }

        public override async Task<ResultType> ContentsOfDirectoryAsync(Metadata folderMeta)
        {
            DriveService service = await api();
            if (service == null)
            {
                return new ResultType(false);
            }
            try
            {
                List<Metadata> metadatas = new List<Metadata>();
                foreach (DriveFile file in await FindAsync(service, Quote(folderMeta.Path) + " in parents and trashed = false", FILE_FIELDS, CancelToken))
                {
                    metadatas.Add(ToMetadata(file, folderMeta));
                }
                return new ResultType(true, metadatas);
            }
            catch (Exception ex)
            {
                CommonUtil.LogError(ex);
                return new ResultType(false, ex);
            }
        }

        public override async Task<ResultType> CreateBlankFileAsync(Metadata parentFolder, string newFileName)
        {
            DriveService service = await api();
            if (service == null)
            {
                return new ResultType(false);
            }
            try
            {
                // A file created without content is empty.
                var request = service.Files.Create(new DriveFile
                {
                    Name = newFileName,
                    MimeType = FileTypeUtil.GetMimeType(newFileName),
                    Parents = new List<string> { parentFolder.Path }
                });
                request.Fields = "id";
                DriveFile file = await request.ExecuteAsync(CancelToken);
                if (string.IsNullOrWhiteSpace(file?.Id))
                {
                    return new ResultType(false);
                }
                return new ResultType(true);
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        public override async Task<ResultType> CreateFolderAsync(Metadata parentFolder, string newFolderName)
        {
            DriveService service = await api();
            if (service == null)
            {
                return new ResultType(false);
            }
            try
            {
                var request = service.Files.Create(new DriveFile
                {
                    Name = newFolderName,
                    MimeType = FOLDER_MIME_TYPE,
                    Parents = new List<string> { parentFolder.Path }
                });
                request.Fields = "id";
                DriveFile folder = await request.ExecuteAsync(CancelToken);
                if (string.IsNullOrWhiteSpace(folder?.Id))
                {
                    return new ResultType(false);
                }
                // The folder entry is cloned from the parent to carry over ServerID and
                // ProtocolType; Path takes the new Drive id.
                Metadata meta = parentFolder.Clone() as Metadata;
                meta.Parent = parentFolder;
                meta.Name = newFolderName;
                meta.Path = folder.Id;
                return new ResultType(true, meta);
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        /// <summary>
        /// Deletes for good (not to the trash), a folder with all it holds. Items are deleted in
        /// order; the first failure stops the rest.
        /// </summary>
        public override async Task<ResultType> DeleteFileOrFoldersAsync(List<Metadata> serverFileFolderList)
        {
            DriveService service = await api();
            if (service == null)
            {
                return new ResultType(false);
            }
            try
            {
                foreach (Metadata meta in serverFileFolderList)
                {
                    await service.Files.Delete(meta.Path).ExecuteAsync(CancelToken);
                }
                return new ResultType(true);
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        public override async Task<ResultType> DownloadServerFileToLocalFileAsync(Metadata serverFile, Metadata localFile, ProgressCallback progress)
        {
            DriveService service = await api();
            if (service == null)
            {
                return new ResultType(false);
            }
            try
            {
                FilesResource.GetRequest request = service.Files.Get(serverFile.Path);
                request.MediaDownloader.ProgressChanged += (p) =>
                {
                    if (p.Status == DownloadStatus.Downloading)
                    {
                        if (progress != null)
                        {
                            progress(p.BytesDownloaded, serverFile.FileSize);
                        }
                        // Each chunk restarts the inactivity timer, so only a stalled transfer
                        // times out, not a long one.
                        ResetCancelTimer();
                    }
                };
                IDownloadProgress result;
                using (FileStream fs = new FileStream(localFile.Path, FileMode.Create))
                {
                    result = await request.DownloadAsync(fs, CancelToken);
                }
                if (result.Status != DownloadStatus.Completed)
                {
                    return new ResultType(false, result.Exception);
                }
                CommonUtil.UpdateFileTimeStamp(localFile.Path, serverFile.CreationTime, serverFile.LastModifiedTime);
                return new ResultType(true);
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        /// <summary>
        /// A file of the same name in the folder gets the new content and keeps its id (Drive would
        /// otherwise keep both); else a new file is made with the local file's dates. Data is the
        /// uploaded file's Metadata.
        /// </summary>
        public override async Task<ResultType> UploadLocalFileToServerFolderAsync(Metadata localFile, Metadata serverFolder, ProgressCallback progress)
        {
            DriveService service = await api();
            if (service == null)
            {
                return new ResultType(false);
            }
            try
            {
                string existingId = null;
                foreach (DriveFile same in await FindAsync(service, Quote(serverFolder.Path) + " in parents and name = " + Quote(localFile.Name) + " and trashed = false", "id, mimeType", CancelToken))
                {
                    if (!FOLDER_MIME_TYPE.Equals(same.MimeType))
                    {
                        existingId = same.Id;
                        break;
                    }
                }
                string mimeType = FileTypeUtil.GetMimeType(localFile.Name);
                DateTime created = File.GetCreationTime(localFile.Path);
                DateTime modified = File.GetLastWriteTime(localFile.Path);
                IUploadProgress result;
                DriveFile uploaded;
                using (FileStream stream = new FileStream(localFile.Path, FileMode.Open, FileAccess.Read))
                {
                    long totalLength = stream.Length;
                    Action<IUploadProgress> onProgress = (p) =>
                    {
                        if (p.Status == UploadStatus.Uploading)
                        {
                            if (progress != null && !IsCancellationRequested)
                            {
                                progress(p.BytesSent, totalLength);
                            }
                            ResetCancelTimer();
                        }
                    };
                    if (existingId == null)
                    {
                        var create = service.Files.Create(new DriveFile
                        {
                            Name = localFile.Name,
                            Parents = new List<string> { serverFolder.Path },
                            CreatedTimeDateTimeOffset = created,
                            ModifiedTimeDateTimeOffset = modified
                        }, stream, mimeType);
                        create.Fields = FILE_FIELDS;
                        create.ProgressChanged += onProgress;
                        result = await create.UploadAsync(CancelToken);
                        uploaded = create.ResponseBody;
                    }
                    else
                    {
                        var update = service.Files.Update(new DriveFile { ModifiedTimeDateTimeOffset = modified }, existingId, stream, mimeType);
                        update.Fields = FILE_FIELDS;
                        update.ProgressChanged += onProgress;
                        result = await update.UploadAsync(CancelToken);
                        uploaded = update.ResponseBody;
                    }
                }
                if (result.Status != UploadStatus.Completed || uploaded == null)
                {
                    return new ResultType(false, result.Exception);
                }
                return new ResultType(true, ToMetadata(uploaded, serverFolder));
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        /// <summary>
        /// Drive gives a thumbnail link only for files it made a thumbnail of; without one the
        /// result is a failure with no exception.
        /// </summary>
        public override async Task<ResultType> GetThumbnailBitmapAsync(Metadata serverFile, string saveToPath)
        {
            DriveService service = await api();
            if (service == null)
            {
                return new ResultType(false);
            }
            try
            {
                FilesResource.GetRequest request = service.Files.Get(serverFile.Path);
                request.Fields = "thumbnailLink";
                DriveFile file = await request.ExecuteAsync(CancelToken);
                if (string.IsNullOrWhiteSpace(file?.ThumbnailLink))
                {
                    return new ResultType(false);
                }
                using (HttpClient http = new HttpClient())
                using (HttpRequestMessage get = new HttpRequestMessage(HttpMethod.Get, file.ThumbnailLink))
                {
                    get.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await credential.GetAccessTokenForRequestAsync(null, CancelToken));
                    using (HttpResponseMessage resp = await http.SendAsync(get, CancelToken))
                    {
                        resp.EnsureSuccessStatusCode();
                        using (FileStream outstream = new FileStream(saveToPath, FileMode.Create))
                        {
                            await resp.Content.CopyToAsync(outstream);
                        }
                    }
                }
                return new ResultType(true);
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        /// <summary>
        /// Drive's download links need the account's token, which a player can't send, so the
        /// player gets the app's local stream server, which reads the file through
        /// GetContentStreamReader.
        /// </summary>
        public override Task<ResultType> LoadStreamableURLForFileAsync(Metadata meta)
        {
            var url = string.Format("http://127.0.0.1:{0}/gdrive", GlobalConst.HTTP_SERVER_PORT_FOR_PLAYER);
            return Task.FromResult(new ResultType(true, url));
        }

        public override IContentStreamReader GetContentStreamReader(Metadata metadata)
        {
            return new GoogleDriveStreamReader(this, metadata);
        }

        /// <summary>
        /// A move swaps the one parent: the current parents are looked up first, so it works for
        /// items whose Parent is not known, such as search results. The id stays the same.
        /// </summary>
        public override async Task<ResultType> MoveFileOrFolderAsync(Metadata from, Metadata toParentFolder)
        {
            DriveService service = await api();
            if (service == null)
            {
                return new ResultType(false);
            }
            try
            {
                FilesResource.GetRequest get = service.Files.Get(from.Path);
                get.Fields = "parents";
                DriveFile file = await get.ExecuteAsync(CancelToken);

                FilesResource.UpdateRequest request = service.Files.Update(new DriveFile(), from.Path);
                request.AddParents = toParentFolder.Path;
                request.RemoveParents = string.Join(",", file.Parents ?? new List<string>());
                request.Fields = "id";
                await request.ExecuteAsync(CancelToken);
                return new ResultType(true);
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        public override async Task<ResultType> RenameFileOrFolderAsync(Metadata from, Metadata to)
        {
            DriveService service = await api();
            if (service == null)
            {
                return new ResultType(false);
            }
            try
            {
                FilesResource.UpdateRequest request = service.Files.Update(new DriveFile { Name = to.Name }, from.Path);
                request.Fields = "id";
                await request.ExecuteAsync(CancelToken);
                return new ResultType(true);
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        /// <summary>
        /// Like the Box search, one drive-wide name search (Drive matches the start of the name's
        /// words): startFolder and ignoreFolders are not used, and each result has Parent null. It
        /// runs without the 100 s timeout, as the user stops a search through the handler.
        /// </summary>
        public override async Task<ResultType> SearchContentsRecursiveAsync(Metadata startFolder, string searchKey, HashSet<string> ignoreFolders, ISearchHandler searchHandler)
        {
            DriveService service = await api();
            if (service == null)
            {
                return new ResultType(false);
            }
            List<Metadata> metadatas = new List<Metadata>();
            try
            {
                foreach (DriveFile file in await FindAsync(service, "name contains " + Quote(searchKey) + " and trashed = false", FILE_FIELDS, CancellationToken.None))
                {
                    if (searchHandler.ShouldCancelSearch())
                    {
                        break;
                    }
                    // The handler can rewrite or drop each result. A null return excludes that
                    // result.
                    Metadata tmp = searchHandler.FilterMetadata(ToMetadata(file, null));
                    if (tmp != null)
                    {
                        metadatas.Add(tmp);
                    }
                }
                await searchHandler.FoundItemsAsync(metadatas);
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }

            return new ResultType(true);
        }
    }

    /// <summary>
    /// Streams a Drive file for the local stream server: each read downloads just the range asked
    /// for (StreamHttpServer asks Google Drive for 64 KiB at a time). Returns null on error.
    /// </summary>
    class GoogleDriveStreamReader : IContentStreamReader
    {
        GoogleDriveWrapper wrapper;
        Metadata meta;
        DriveService service;

        public GoogleDriveStreamReader(GoogleDriveWrapper wrapper, Metadata meta)
        {
            this.wrapper = wrapper;
            this.meta = meta;
        }

        public long ContentLength()
        {
            return meta.FileSize;
        }

        public byte[] ReadSomeData(long fromPos, long maxReadCount)
        {
            try
            {
                if (service == null)
                {
                    service = wrapper.api().Result;
                    if (service == null)
                    {
                        return null;
                    }
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    IDownloadProgress result = service.Files.Get(meta.Path).DownloadRange(ms, new RangeHeaderValue(fromPos, fromPos + maxReadCount - 1));
                    if (result.Status != DownloadStatus.Completed)
                    {
                        CommonUtil.LogDebug(result.Exception?.Message);
                        return null;
                    }
                    return ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return null;
            }
        }

        public void Close()
        {
            service = null;
        }
    }
}
