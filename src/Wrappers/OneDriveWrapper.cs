/*
 * Connects the app to a OneDrive account through the Microsoft Graph client and maps drive items
 * to the app's Metadata model for listing, transfer, move, rename, delete, thumbnail and search.
 * Login stores the OAuth tokens and their times in the ServerInfo properties. The Graph client
 * built in the constructor reads those properties before every request and calls
 * RefreshAccessToken when the access token is missing or past its expiry. After each token change
 * the ServerInfo is saved through ServerInfoDAO and a background sync is started. Items are
 * addressed by their Graph item ID, held in Metadata.Path, with the literal "root" standing for
 * the drive root.
 */
using Microsoft.Graph;
using Newtonsoft.Json;
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Exceptions;
using Tallenia.Services;
using Tallenia.Utils;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;

namespace Tallenia.Wrappers
{
    /// <summary>
    /// One Graph client per wrapper. The inherited serverInfo is the shared token store: Login, the
    /// auth delegate and RefreshAccessToken all read and write it.
    /// </summary>
    public class OneDriveWrapper : BaseWrapper
    {
        /// <summary>
        /// The {0} slot takes the stored tenant ID, or the GlobalConst default tenant when none is
        /// stored.
        /// </summary>
        private const string RENEW_ACCESS_TOKEN_URL = "https://login.microsoftonline.com/{0}/oauth2/v2.0/token";
        /// <summary>
        /// Path value that marks the drive root. GetRootFolderMetadata hands it out, and
        /// ContentsOfDirectoryAsync maps it to the Root request instead of an item lookup.
        /// </summary>
        private const string ROOT_ID = "root";

        private GraphServiceClient graphClient;

        public OneDriveWrapper(ServerInfo si)
        {
            serverInfo = si;
            // The client is built without a token, because tokens are read only when a request is
            // sent. A wrapper can therefore be constructed for an account that has not logged in
            // yet.
            graphClient = GetGraphClient();
        }

        /// <summary>
        /// Runs the interactive sign-in, stores the returned tokens, picks a display name, saves
        /// the account and starts a sync. It throws AuthenticateException when the sign-in response
        /// reports an error.
        /// </summary>
        public async Task<bool> Login()
        {
            OneDriveAuthWindow oneDriveAuthWindow = new OneDriveAuthWindow();
            oneDriveAuthWindow.Show();
            // Waits until the auth window yields the token response as a key/value map.
            Dictionary<string, object> authRespMessage = await oneDriveAuthWindow.AuthorizeAsync();
            object errorMsg = null;
            // An "error" entry means the sign-in failed. Its description becomes the exception
            // message, and no token is stored.
            if (authRespMessage.TryGetValue("error", out errorMsg))
            {
                throw new AuthenticateException((string)authRespMessage["error_description"]);
            }
            string access_token = (string)authRespMessage["access_token"];
            serverInfo.SetPropValue(GlobalConst.ONEDRIVE_ACCESS_TOKEN, access_token);
            // expires_in is a lifetime in seconds and is turned into an absolute local time. For
            // example, 3600 received at 10:00 gives 11:00, stored as ticks text for
            // IsAccessTokenExpired.
            long expiresSeconds = (long)authRespMessage["expires_in"];
            DateTime tokenExpireTime = DateTime.Now.AddSeconds(expiresSeconds);
            serverInfo.SetPropValue(GlobalConst.ONEDRIVE_TOKEN_EXPIRE_TIME, tokenExpireTime.Ticks.ToString());
            string refresh_token = (string)authRespMessage["refresh_token"];
            serverInfo.SetPropValue(GlobalConst.ONEDRIVE_REFRESH_TOKEN, refresh_token);
            // This creation time is the starting point of NeedRenewRefreshToken's 80-day check.
            serverInfo.SetPropValue(GlobalConst.ONEDRIVE_REFRESH_TOKEN_CREATION_TIME, DateTime.Now.Ticks.ToString());
            string dispname = null;
            try
            {
                // This request passes through the auth delegate, which now finds the token stored
                // just above.
                User me = await graphClient.Me.Request().GetAsync(CancelToken);
                dispname = me.DisplayName;
                // The name falls back from display name to mail to ID, and to "OneDrive" below
                // when all of these are empty. A failed profile call is only logged, so login
                // still succeeds.
                if (CommonUtil.IsEmpty(dispname))
                {
                    dispname = me.Mail;
                    if (CommonUtil.IsEmpty(dispname))
                    {
                        dispname = me.Id;
                    }
                }
            }
            catch (Exception ex)
            {
                CommonUtil.LogError(ex);
            }

            if (CommonUtil.IsEmpty(dispname))
            {
                dispname = "OneDrive";
            }
            serverInfo.DisplayName = dispname;

            ServerInfoDAO serverInfoDAO = new ServerInfoDAO();
            // The account is saved before the background sync is started. Login returns true
            // without waiting for the sync.
            serverInfoDAO.SaveOrUpdateServerInfo(serverInfo, true);
            ThreadUtil.RunOnBackgroundThread((async () => {
                await SyncConnectionService.RunSync();
            }));


            return true;
        }

        /// <summary>
        /// The delegate runs before each Graph request and sets the bearer header. A missing or
        /// expired access token is first replaced through RefreshAccessToken, and any exception
        /// thrown there fails that request.
        /// </summary>
        private GraphServiceClient GetGraphClient()
        {
            GraphServiceClient graphClient = new GraphServiceClient(
                new DelegateAuthenticationProvider(async (requestMessage) =>
                {                    
                    string access_token = serverInfo.GetPropValue(GlobalConst.ONEDRIVE_ACCESS_TOKEN);
                    if(access_token==null || IsAccessTokenExpired())
                    {
                        access_token = await RefreshAccessToken();
                    }
                    requestMessage.Headers.Authorization = new AuthenticationHeaderValue("bearer", access_token);
                })

            );
            return graphClient;
        }

        /// <summary>
        /// Compares the local clock with the stored expiry ticks. The token counts as expired only
        /// once now is strictly later. Ticks outside DateTime's range make the constructor throw,
        /// and that case is treated as expired so that a refresh is tried.
        /// </summary>
        private bool IsAccessTokenExpired()
        {
            long tokenExpTimeTicksLong = serverInfo.GetLongPropValue(GlobalConst.ONEDRIVE_TOKEN_EXPIRE_TIME);
            try
            {
                DateTime tokenExpTime = new DateTime(tokenExpTimeTicksLong);
                if (DateTime.Compare(DateTime.Now, tokenExpTime) > 0)
                {
                    return true;
                }
                return false;
            }
            catch(Exception)
            {
                return true;
            }
        }

        

        /// <summary>
        /// Trades the stored refresh token for a new access token at the tenant token endpoint and
        /// returns it. When no refresh token is stored, it returns null and sends no request.
        /// </summary>
        private async Task<string> RefreshAccessToken()
        {
            string access_token = null;
            string tenentId = serverInfo.GetPropValue(GlobalConst.ONEDRIVE_TENENT_ID);
            if(tenentId == null)
            {
                tenentId = GlobalConst.ONEDRIVE_DEFAULT_TENENT_ID;
            }
            string refreshToken = serverInfo.GetPropValue(GlobalConst.ONEDRIVE_REFRESH_TOKEN);
            if(refreshToken!=null)
            {
                using HttpClient httpClient = new HttpClient();
                string scopes = "User.Read Files.ReadWrite";
                // offline_access is added only when NeedRenewRefreshToken says so, so a new
                // refresh token is asked for at most in that case.
                if(NeedRenewRefreshToken())
                {
                    scopes = scopes + " offline_access";
                }
                var requestMessage = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    {"client_id", GlobalConst.ONEDRIVE_CLIENT_ID },
                    {"scope", scopes },
                    {"refresh_token", refreshToken },
                    {"grant_type", "refresh_token" }
                });

                string url = String.Format(RENEW_ACCESS_TOKEN_URL, tenentId);

                using (var response = await httpClient.PostAsync(url, requestMessage))
                {
                    //handle response to object
                    var authResponseMessage = await response.Content.ReadAsStringAsync();
                    // Newtonsoft stores JSON integers as long in an object map, which is why
                    // expires_in is unboxed as long below.
                    Dictionary<string, object> authRespMessage = JsonConvert.DeserializeObject<Dictionary<string, object>>(authResponseMessage);
                    object errorMsg = null;
                    // An error response throws AuthenticateException, which propagates out of the
                    // auth delegate and fails the Graph request that triggered the refresh.
                    if (authRespMessage.TryGetValue("error", out errorMsg))
                    {
                        throw new AuthenticateException((string)authRespMessage["error_description"]);
                    }                    
                    access_token = (string)authRespMessage["access_token"];
                    serverInfo.SetPropValue(GlobalConst.ONEDRIVE_ACCESS_TOKEN, access_token);
                    long expiresSeconds = (long)authRespMessage["expires_in"];
                    DateTime tokenExpireTime = DateTime.Now.AddSeconds(expiresSeconds);
                    serverInfo.SetPropValue(GlobalConst.ONEDRIVE_TOKEN_EXPIRE_TIME, tokenExpireTime.Ticks.ToString());                   
                    object refreshTokenObj = null;
                    // A refresh token is stored only if the response holds one. Otherwise the old
                    // token and its creation time stay, and the 80-day clock keeps counting from
                    // the earlier time.
                    if (authRespMessage.TryGetValue("refresh_token", out refreshTokenObj))
                    {
                        // refresh token gets renewal
                        string refresh_token = (string)refreshTokenObj;
                        serverInfo.SetPropValue(GlobalConst.ONEDRIVE_REFRESH_TOKEN, refresh_token);
                        serverInfo.SetPropValue(GlobalConst.ONEDRIVE_REFRESH_TOKEN_CREATION_TIME, DateTime.Now.Ticks.ToString());
                    }

                    ServerInfoDAO serverInfoDAO = new ServerInfoDAO();
                    // Saved with false here, unlike the true passed in Login. A sync run follows
                    // each refresh, as it does after login.
                    serverInfoDAO.SaveOrUpdateServerInfo(serverInfo, false);
                    ThreadUtil.RunOnBackgroundThread((async () => {
                        await SyncConnectionService.RunSync();
                    }));

                }
            }
            return access_token;
        }

        /// <summary>
        /// Returns true when no creation time is stored (zero or less) or when more than 80 days
        /// have passed since it. For example, a token created on day 0 reports false until day 80
        /// and true just after.
        /// </summary>
        private bool NeedRenewRefreshToken()
        {
            bool ret = false;
            long refreshTokenCreationTimeLong = serverInfo.GetLongPropValue(GlobalConst.ONEDRIVE_REFRESH_TOKEN_CREATION_TIME);
            if (refreshTokenCreationTimeLong>0)
            {
                DateTime refreshTokenCreationTime = new DateTime(refreshTokenCreationTimeLong);
                DateTime refreshTokenRenewTime = refreshTokenCreationTime.AddDays(80);
                if (DateTime.Compare(DateTime.Now, refreshTokenRenewTime) > 0)
                {
                    ret = true;
                }
            }
            else
            {
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Lists a folder's direct children over all result pages into one list. Any Graph or
        /// mapping exception yields a failed result carrying the exception, with no partial list.
        /// </summary>
        public async override Task<ResultType> ContentsOfDirectoryAsync(Metadata folderMeta)
        {
            try
            {
                List<Metadata> metadatas = new List<Metadata>();
                IDriveItemChildrenCollectionPage items;
                if (folderMeta.Path.Equals(ROOT_ID))
                {
                    items = await graphClient.Me.Drive.Root.Children.Request().GetAsync(CancelToken);
                }
                else
                {
                    items = await graphClient.Me.Drive.Items[folderMeta.Path].Children.Request().GetAsync(CancelToken);
                }
                // The first page is already loaded, so nextPageRequest starts null and the first
                // pass skips the fetch. Each pass then takes its page's NextPageRequest, and the
                // loop ends on the page where that is null.
                IDriveItemChildrenCollectionRequest nextPageRequest = null;
                do
                {
                    if (nextPageRequest != null)
                    {
                        items = await nextPageRequest.GetAsync(CancelToken);
                    }
                    foreach (var item in items)
                    {
                        Metadata meta = new Metadata();
                        meta.Name = item.Name;
                        // An item with a Folder facet is a directory. Only files get a size, which
                        // is 0 when the service gives none.
                        if (item.Folder != null)
                        {
                            meta.IsDir = true;
                        }
                        else
                        {
                            meta.IsDir = false;
                            meta.FileSize = item.Size.HasValue ? item.Size.Value : 0;
                        }
                        // FileSystemInfo times are preferred, and the item's own created and
                        // modified times are used when FileSystemInfo is absent or lacks the
                        // value. DateTimeOffset.DateTime has Unspecified kind, which ToLocalTime
                        // converts as if it were UTC.
                        if (item.FileSystemInfo != null)
                        {
                            if (item.FileSystemInfo.CreatedDateTime.HasValue)
                            {
                                meta.CreationTime = item.FileSystemInfo.CreatedDateTime.Value.DateTime.ToLocalTime();
                            }
                            else if (item.CreatedDateTime.HasValue)
                            {
                                meta.CreationTime = item.CreatedDateTime.Value.DateTime.ToLocalTime();
                            }
                        }
                        else if (item.CreatedDateTime.HasValue)
                        {
                            meta.CreationTime = item.CreatedDateTime.Value.DateTime.ToLocalTime();
                        }
                        if (item.FileSystemInfo != null)
                        {
                            if (item.FileSystemInfo.LastModifiedDateTime.HasValue)
                            {
                                meta.LastModifiedTime = item.FileSystemInfo.LastModifiedDateTime.Value.DateTime.ToLocalTime();
                            }
                            else if (item.LastModifiedDateTime.HasValue)
                            {
                                meta.LastModifiedTime = item.LastModifiedDateTime.Value.DateTime.ToLocalTime();
                            }
                        }
                        else if (item.LastModifiedDateTime.HasValue)
                        {
                            meta.LastModifiedTime = item.LastModifiedDateTime.Value.DateTime.ToLocalTime();
                        }

                        meta.ETag = item.ETag;
                        // The item ID, not a path string, becomes Path, so later calls on this
                        // entry address the item by ID.
                        meta.Path = item.Id;
                        meta.Parent = folderMeta;
                        meta.ProtocolType = ProtocolType.OneDrive;
                        meta.ServerID = serverInfo.ServerID;
                        meta.SharedDriveID = folderMeta.SharedDriveID;
                        if (item.ParentReference != null && item.ParentReference.Path != null)
                        {
                            // Stores the parent path unescaped for display, e.g.
                            // "/drive/root:/My%20Docs" becomes "/drive/root:/My Docs".
                            meta.ParentNotes = Uri.UnescapeDataString(item.ParentReference.Path);
                        }
                        metadatas.Add(meta);
                    }
                    nextPageRequest = items.NextPageRequest;
                }
                while (nextPageRequest != null);

                return new ResultType(true, metadatas);
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
                return new ResultType(false, e);
            }
        }

        /// <summary>
        /// Creates an empty server file by writing a zero-byte cache file and uploading it, which
        /// takes the upload's empty-file branch. The cache file is removed before and after the
        /// upload, and only the success flag is returned.
        /// </summary>
        public async override Task<ResultType> CreateBlankFileAsync(Metadata parentFolder, string newFileName)
        {
            try
            {
                Metadata fileMeta = new Metadata();
                fileMeta.Parent = parentFolder;
                // The combined path is used only to derive the cache location. Path is then
                // replaced by that local file so the upload reads it.
                fileMeta.Path = PathUtil.Combine(parentFolder.Path, newFileName);
                fileMeta.Name = newFileName;
                fileMeta.ServerID = serverInfo.ServerID;
                string cacheFilePath = CacheUtil.CachePath(fileMeta, false);
                fileMeta.Path = cacheFilePath;
                CommonUtil.DeleteFileQuietly(cacheFilePath);
                System.IO.File.Create(cacheFilePath).Close();
                ResultType uploaded = await UploadLocalFileToServerFolderAsync(fileMeta, parentFolder, null);
                CommonUtil.DeleteFileQuietly(cacheFilePath);
                return new ResultType(uploaded.Success);
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
                return new ResultType(false, e);
            }
        }

        /// <summary>
        /// conflictBehavior "fail" turns a name clash into an error, which the catch reports as a
        /// failed result. The returned metadata is a clone of the parent, so it keeps fields such
        /// as ServerID and ProtocolType, with name, parent and the new item ID put in.
        /// </summary>
        public async override Task<ResultType> CreateFolderAsync(Metadata parentFolder, string newFolderName)
        {
            try
            {
                DriveItem item = new DriveItem();
                item.Name = newFolderName;
                item.Folder = new Folder();
                item.AdditionalData = new Dictionary<string, object>() { { "@microsoft.graph.conflictBehavior", "fail" } };
                DriveItem createdItem = await graphClient.Me.Drive.Items[parentFolder.Path].Children.Request().AddAsync(item, CancelToken);
                Metadata createdMetadata = (Metadata)parentFolder.Clone();
                createdMetadata.Parent = parentFolder;
                createdMetadata.Name = newFolderName;
                createdMetadata.Path = createdItem.Id;
                return new ResultType(true, createdMetadata);
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
                return new ResultType(false) ;
            }
        }

        /// <summary>
        /// Deletes items in list order and stops at the first failure. Items deleted before that
        /// point stay deleted, and the result only says false.
        /// </summary>
        public async override Task<ResultType> DeleteFileOrFoldersAsync(List<Metadata> serverFileFolderList)
        {
            try
            {
                foreach (Metadata meta in serverFileFolderList)
                {
                    await graphClient.Me.Drive.Items[meta.Path].Request().DeleteAsync(CancelToken);
                }
                return new ResultType(true);
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
                return new ResultType(false);
            }
        }

        /// <summary>
        /// Streams the item's content into localFile.Path, creating or overwriting the file, then
        /// copies the server file's creation and modification times onto it.
        /// </summary>
        public async override Task<ResultType> DownloadServerFileToLocalFileAsync(Metadata serverFile, Metadata localFile, ProgressCallback progress)
        {
            try
            {
                using (var stream = await graphClient.Me.Drive.Items[serverFile.Path].Content.Request().GetAsync(CancelToken))
                {
                    long total = serverFile.FileSize;
                    long finished = 0;

                    // Each read takes up to 256 KB. Every chunk written reports cumulative bytes
                    // against serverFile.FileSize and resets the cancel timer.
                    const int buflen = 256 * 1024;
                    byte[] buf = new byte[buflen];

                    // load data
                    using (var fs = new System.IO.FileStream(localFile.Path, System.IO.FileMode.Create))
                    {
                        // The loop reads to the stream end. The listed FileSize, which can be
                        // stale, only scales the progress.
                        while (true)
                        {
                            // Cancellation is checked between chunks and returns a failed result.
                            if (IsCancellationRequested)
                            {
                                return new ResultType(false);
                            }
                            int rd = await stream.ReadAsync(buf, 0, buflen);
                            if (rd <= 0)
                            {
                                // EOF
                                break;
                            }
                            await fs.WriteAsync(buf, 0, rd);
                            finished += rd;
                            if (progress != null)
                            {
                                progress(finished, total);
                            }
                            ResetCancelTimer();
                        }
                    }
                }
                CommonUtil.UpdateFileTimeStamp(localFile.Path, serverFile.CreationTime, serverFile.LastModifiedTime);
                return new ResultType(true);
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
                return new ResultType(false);
            }
        }



        /// <summary>
        /// Uploads a local file into serverFolder under its local name and returns metadata for the
        /// new item. A missing local file fails at once with a message.
        /// </summary>
        public async override Task<ResultType> UploadLocalFileToServerFolderAsync(Metadata localFile, Metadata serverFolder, ProgressCallback progress)
        {
            if (!System.IO.File.Exists(localFile.Path))
            {
                return new ResultType(false, "Local file is not exist.");
            }

            // Zero-byte files go up as a single PUT of an empty stream to the child path. All
            // other files use an upload session.
            if (CommonUtil.GetFileSize(localFile.Path) == 0)
            {
                try
                {
                    DriveItem uploaded;
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes("")))
                    {

                        uploaded = await graphClient.Me.Drive.Items[serverFolder.Path].Children[localFile.Name].Content.Request().PutAsync<DriveItem>(stream);
                    }
                    Metadata newFileMeta = (Metadata)serverFolder.Clone();
                    newFileMeta.Name = localFile.Name;
                    newFileMeta.Path = uploaded.Id;
                    newFileMeta.Parent = serverFolder;
                    newFileMeta.IsDir = false;
                    return new ResultType(true, newFileMeta);
                }
                catch (Exception e)
                {
                    CommonUtil.LogDebug(e);
                    return new ResultType(false);
                }

            }
            else
            {
                // As in the empty-file branch, the metadata is cloned from the folder. Path gets
                // the item ID only after the session reports success.
                Metadata newFileMeta = (Metadata)serverFolder.Clone();
                newFileMeta.Name = localFile.Name;
                newFileMeta.Parent = serverFolder;
                newFileMeta.IsDir = false;

                try
                {                    
                    using (System.IO.FileStream fst = System.IO.File.OpenRead(localFile.Path))
                    {
                        // The wrapper makes the upload task's reads throw once CancelToken is
                        // cancelled. That ends the upload through the catch below with a failed
                        // result.
                        var fileStream = new SessionUploadFileStreamWithCancelToken(fst, CancelToken);
                        long totalLength = fileStream.Length;
                        // "replace" lets a same-named file be overwritten, unlike the "fail"
                        // setting used for new folders.
                        Dictionary<string, object> optionsMap = new Dictionary<string, object> {
                            {"@microsoft.graph.conflictBehavior","replace" }
                        };

                        var uploadSession = await graphClient.Me.Drive.Items[serverFolder.Path].ItemWithPath(localFile.Name)
                                            .CreateUploadSession(new DriveItemUploadableProperties
                                            {
                                                ODataType = null,
                                                AdditionalData = optionsMap
                                            })
                                            .Request().PostAsync(CancelToken);
                        // The file goes up in 320 KB slices. For example, a 1,048,576-byte file is
                        // sent as three 327,680-byte slices plus one of 65,536.
                        int maxSliceSize = 320 * 1024;
                        var uploadTask = new LargeFileUploadTask<DriveItem>(uploadSession, fileStream, maxSliceSize, null);

                        // Setup our progress handler for upload progress notifications
                        var uploadSplitProgress = new Progress<long>(prog =>
                        {
                            if (progress != null && !IsCancellationRequested)
                            {
                                progress(prog, totalLength);
                            }
                            ResetCancelTimer();

                        });

                        // Upload our file
                        var uploadResult = await uploadTask.UploadAsync(uploadSplitProgress);
                        
                        if (!uploadResult.UploadSucceeded)
                        {
                            return new ResultType(false);
                        }
                        else
                        {
                            // The file counts as uploaded once the session succeeds. The timestamp
                            // update below only logs its errors and leaves the result unchanged.
                            newFileMeta.Path = uploadResult.ItemResponse.Id;
                            // update its modified time & created time
                            try
                            {
                                string fileId = uploadResult.ItemResponse.Id;
                                // The local times are sent as UTC in FileSystemInfo, which the
                                // listing code reads back ahead of the service's own times.
                                DateTime lastModifiedTime = System.IO.File.GetLastWriteTime(localFile.Path).ToUniversalTime();
                                DateTime createdTime = System.IO.File.GetCreationTime(localFile.Path).ToUniversalTime();
                                DriveItem updateMeta = new DriveItem
                                {
                                    FileSystemInfo = new FileSystemInfo
                                    {
                                        CreatedDateTime = createdTime,
                                        LastModifiedDateTime = lastModifiedTime
                                    }

                                };
                                await graphClient.Me.Drive.Items[fileId].Request().UpdateAsync(updateMeta, CancelToken);
                            }
                            catch(Exception e1)
                            {
                                CommonUtil.LogDebug(e1);
                            }
                        }
                    }
                    return new ResultType(true, newFileMeta);
                }
                catch (Exception e)
                {
                    CommonUtil.LogDebug(e);
                    return new ResultType(false);
                }
            }


        }

        /// <summary>
        /// Moves the item by patching its parent reference to the target folder's item ID, keeping
        /// the same name.
        /// </summary>
        public async override Task<ResultType> MoveFileOrFolderAsync(Metadata from, Metadata toParentFolder)
        {
            try
            {
                var item = new DriveItem
                {
                    ParentReference = new ItemReference
                    {
                        Id = toParentFolder.Path
                    },
                    Name = from.Name
                };

                await graphClient.Me.Drive.Items[from.Path].Request().UpdateAsync(item, CancelToken);
                return new ResultType(true);
            }
            catch(Exception e)
            {
                CommonUtil.LogDebug(e);
                return new ResultType(false);
            }
        }

        /// <summary>
        /// Only Name is patched: from supplies the item ID, and to supplies only the new name.
        /// </summary>
        public async override Task<ResultType> RenameFileOrFolderAsync(Metadata from, Metadata to)
        {
            try
            {
                var item = new DriveItem
                {
                    Name = to.Name
                };

                await graphClient.Me.Drive.Items[from.Path].Request().UpdateAsync(item, CancelToken);
                return new ResultType(true);
            }
            catch(Exception e)
            {
                CommonUtil.LogDebug(e);
                return new ResultType(false);
            }
        }

        /// <summary>
        /// Builds the starting folder for browsing, named after the account's display name, with
        /// the "root" marker as Path.
        /// </summary>
        public override Metadata GetRootFolderMetadata()
        {
            Metadata metadata = new Metadata();
            metadata.Name = serverInfo.DisplayName;
            metadata.Path = ROOT_ID;
            metadata.IsDir = true;
            metadata.ProtocolType = ProtocolType.OneDrive;
            metadata.ServerID = serverInfo.ServerID;
            return metadata;
        }

        /// <summary>
        /// Asks for the medium thumbnail of the first thumbnail set, records its URL on serverFile,
        /// then downloads the image to saveToPath. No thumbnail or no URL gives a failed result.
        /// </summary>
        public async override Task<ResultType> GetThumbnailBitmapAsync(Metadata serverFile, string saveToPath)
        {
            try
            {
                var thumbnail = await graphClient.Me.Drive.Items[serverFile.Path].Thumbnails["0"]["medium"].Request().GetAsync();
                if (thumbnail == null || thumbnail.Url == null)
                {
                    return new ResultType(false);
                }
                serverFile.ThumbLink = thumbnail.Url;
                WebClient wc = new WebClient();
                await wc.DownloadFileTaskAsync(new Uri(thumbnail.Url), saveToPath);
                return new ResultType(true);
            }
            catch(Exception e)
            {
                CommonUtil.LogDebug(e);
                return new ResultType(false);
            }
        }

        /// <summary>
        /// Not used: files are streamed from the link LoadStreamableURLForFileAsync gives.
        /// </summary>
        public override IContentStreamReader GetContentStreamReader(Metadata metadata)
        {
            return null;
        }

        /// <summary>
        /// Reads the item and returns the downloadUrl found in its AdditionalData as the result
        /// value. An item without one yields a failed result.
        /// </summary>
        public async override Task<ResultType> LoadStreamableURLForFileAsync(Metadata meta)
        {
            try
            {
                var item = await graphClient.Me.Drive.Items[meta.Path].Request().GetAsync(CancelToken);
                object downloadUrlObj = "";
                if (item.AdditionalData.TryGetValue("@microsoft.graph.downloadUrl", out downloadUrlObj))
                {
                    return new ResultType(true, downloadUrlObj.ToString());
                }
                return new ResultType(false);
            }
            catch(Exception e)
            {
                CommonUtil.LogDebug(e);
                return new ResultType(false);
            }
        }

        /// <summary>
        /// Runs a drive-wide Graph search for searchKey rather than walking startFolder. Results go
        /// to searchHandler one page at a time after FilterMetadata, which drops any item it
        /// returns null for.
        /// </summary>
        public async override Task<ResultType> SearchContentsRecursiveAsync(Metadata startFolder, string searchKey, HashSet<string> ignoreFolders, ISearchHandler searchHandler)
        {
            try
            {
                var items = await graphClient.Me.Drive.Search(searchKey).Request().GetAsync(CancelToken);
                IDriveSearchRequest nextPageRequest = null;
                do
                {
                    List<Metadata> metadatas = new List<Metadata>();
                    // Cancellation, by the wrapper or by the handler, is checked before each page
                    // and before each item. It ends the search as a success, and items already
                    // mapped from an interrupted page are not passed on.
                    if (IsCancellationRequested || searchHandler.ShouldCancelSearch())
                    {
                        return new ResultType(true);
                    }
                    if (nextPageRequest != null)
                    {
                        items = await nextPageRequest.GetAsync(CancelToken);
                    }
                    foreach (var item in items)
                    {
                        if (IsCancellationRequested || searchHandler.ShouldCancelSearch())
                        {
                            return new ResultType(true);
                        }
                        Metadata meta = new Metadata();
                        meta.Name = item.Name;
                        if (item.Folder != null)
                        {
                            meta.IsDir = true;
                        }
                        else
                        {
                            meta.IsDir = false;
                            meta.FileSize = item.Size.HasValue ? item.Size.Value : 0;
                        }
                        if (item.FileSystemInfo != null)
                        {
                            if (item.FileSystemInfo.CreatedDateTime.HasValue)
                            {
                                meta.CreationTime = item.FileSystemInfo.CreatedDateTime.Value.DateTime.ToLocalTime();
                            }
                            else if (item.CreatedDateTime.HasValue)
                            {
                                meta.CreationTime = item.CreatedDateTime.Value.DateTime.ToLocalTime();
                            }
                        }
                        else if (item.CreatedDateTime.HasValue)
                        {
                            meta.CreationTime = item.CreatedDateTime.Value.DateTime.ToLocalTime();
                        }
                        if (item.FileSystemInfo != null)
                        {
                            if (item.FileSystemInfo.LastModifiedDateTime.HasValue)
                            {
                                meta.LastModifiedTime = item.FileSystemInfo.LastModifiedDateTime.Value.DateTime.ToLocalTime();
                            }
                            else if (item.LastModifiedDateTime.HasValue)
                            {
                                meta.LastModifiedTime = item.LastModifiedDateTime.Value.DateTime.ToLocalTime();
                            }
                        }
                        else if (item.LastModifiedDateTime.HasValue)
                        {
                            meta.LastModifiedTime = item.LastModifiedDateTime.Value.DateTime.ToLocalTime();
                        }

                        meta.ETag = item.ETag;
                        meta.Path = item.Id;
                        // Search hits can come from anywhere in the drive, so no Parent is set.
                        // ParentNotes below holds the unescaped parent path instead.
                        meta.Parent = null;
                        meta.ProtocolType = ProtocolType.OneDrive;
                        meta.ServerID = serverInfo.ServerID;
                        meta.SharedDriveID = startFolder.SharedDriveID;
                        if (item.ParentReference != null && item.ParentReference.Path != null)
                        {
                            meta.ParentNotes = Uri.UnescapeDataString(item.ParentReference.Path);
                        }

                        Metadata filteredMeta = searchHandler.FilterMetadata(meta);
                        if (filteredMeta != null)
                        {
                            metadatas.Add(filteredMeta);
                        }

                    }

                    // Called once per page, even when every item on it was filtered out.
                    await searchHandler.FoundItemsAsync(metadatas);

                    nextPageRequest = items.NextPageRequest;
                }
                while (nextPageRequest != null);

                return new ResultType(true);
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
                return new ResultType(false);
            }
        }
    }
}
