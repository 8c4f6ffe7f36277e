/*
 * Connects the app's generic wrapper operations to a Box account through the Box .NET SDK. Every
 * Metadata.Path here holds a Box item ID rather than a slash path, and the root folder is "0".
 * Each public operation first calls api(), which builds a BoxClient from the tokens stored on
 * serverInfo, or runs Login() when there are none. It returns ResultType(false) when no client can
 * be had. Refreshed tokens flow back into serverInfo and are saved through ServerInfoDAO, so later
 * calls and later runs reuse them. Listing and search turn Box items into Metadata with the same
 * field rules, and anything that is neither a folder nor a file is dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Box.V2;
using Box.V2.Auth;
using Box.V2.Models;
using Box.V2.Models.Request;
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Utils;
using Metadata = Tallenia.DAO.Model.Metadata;

namespace Tallenia.Wrappers
{
    public class BoxWrapper : BaseWrapper
    {
        /// <summary>
        /// Box addresses the root folder by ID "0", so this becomes the Path of the root Metadata
        /// and the starting point of listing.
        /// </summary>
        private const string ROOT_ID = "0";
        private const string TRASH_ID = "trash";

        /// <summary>
        /// Only stores the server record; no network call happens until an operation asks api() for
        /// a client.
        /// </summary>
        public BoxWrapper(ServerInfo si)
        {
            this.serverInfo = si;
        }

        /// <summary>
        /// Runs the interactive OAuth code flow and saves the resulting tokens and expiry on
        /// serverInfo. An empty code from the auth window, or any exception during the exchange or
        /// save, returns false.
        /// </summary>
        public async Task<bool> Login()
        {
            try
            {
                // The same redirect URI goes into the SDK config and the authorize URL, so the
                // code exchange in AuthenticateAsync uses the redirect the user was sent to.
                Uri redirectUri = new Uri(GlobalConst.BOX_REDIRECT_URI);
                var config = new Box.V2.Config.BoxConfig(GlobalConst.BOX_CLIENT_ID, GlobalConst.BOX_CLIENT_SECRET, redirectUri);

                var client = new BoxClient(config);

                // The window is shown before the wait, and GetAuthCode completes with the code it
                // captures at the redirect URI; CancelToken lets the wait be cancelled.
                var win = new BoxAuthWindow();
                win.Show();

                // The redirect URI is URL-encoded because it is embedded as a query parameter
                // inside authUrl.
                string redirect_escaped = WebUtility.UrlEncode(GlobalConst.BOX_REDIRECT_URI);
                string authUrl = string.Format("https://api.box.com/oauth2/authorize?response_type=code&client_id={0}&state=ok&redirect_uri={1}",
                    GlobalConst.BOX_CLIENT_ID, redirect_escaped);
                Uri uri = new Uri(authUrl);
                var code = await win.GetAuthCode(uri, config.RedirectUri, CancelToken);
                // Without a code nothing has been exchanged, so the method returns before touching
                // serverInfo or the database.
                if (string.IsNullOrWhiteSpace(code))
                {
                    return false;
                }
                var session = await client.Auth.AuthenticateAsync(code);
                string accessToken = session.AccessToken;
                string refreshToken = session.RefreshToken;
                int expin = session.ExpiresIn;
                // The expiry is stored as an absolute local time; for example, ExpiresIn = 3600
                // gives a time one hour from now, saved as its Ticks string and read back by
                // api().
                DateTime expdt = DateTime.Now + new TimeSpan(0, 0, expin);

                string dispname = "Box";
                // The user lookup only adds to the record. If it throws, the login still succeeds
                // with the display name "Box" and no BOX_UID.
                try
                {
                    BoxUser user = await client.UsersManager.GetCurrentUserInformationAsync();
                    if (!string.IsNullOrEmpty(user.Id))
                    {
                        this.serverInfo.SetPropValue(GlobalConst.BOX_UID, user.Id);
                    }

                    // The display name prefers the login, then the user's name, and falls back to
                    // "Box" when both are blank.
                    if (!string.IsNullOrWhiteSpace(user.Login))
                    {
                        dispname = user.Login;
                    }
                    else if (!string.IsNullOrWhiteSpace(user.Name))
                    {
                        dispname = user.Name;
                    }
                }
                catch { }
                this.serverInfo.DisplayName = dispname;

                this.serverInfo.ProtocolType = ProtocolType.Box;
                // Blank tokens and a non-positive ExpiresIn are not written, so any values already
                // on serverInfo stay in place.
                if (!string.IsNullOrWhiteSpace(accessToken))
                {
                    this.serverInfo.SetPropValue(GlobalConst.BOX_ACCESS_TOKEN, accessToken);
                }
                if (!string.IsNullOrWhiteSpace(refreshToken))
                {
                    this.serverInfo.SetPropValue(GlobalConst.BOX_REFRESH_TOKEN, refreshToken);
                }
                if (expin > 0)
                {
                    this.serverInfo.SetPropValue(GlobalConst.BOX_EXPIRED_TIME, expdt.Ticks.ToString());
                }

                // The second argument is true when ServerID is empty, and the record is saved with
                // the new tokens either way.
                ServerInfoDAO serverDao = new ServerInfoDAO();
                serverDao.SaveOrUpdateServerInfo(this.serverInfo, CommonUtil.IsEmpty(this.serverInfo.ServerID));

            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds an authenticated BoxClient from the stored session, logging in interactively when
        /// no access token is stored. Returns null only when that login fails. On any exception
        /// while building the client it logs, runs Login() and calls itself again.
        /// </summary>
        private async Task<BoxClient> api()
        {
            string acctoken;
            string reftoken;
            int diff;
            Uri redirectUri = new Uri(GlobalConst.BOX_REDIRECT_URI);
            var config = new Box.V2.Config.BoxConfig(GlobalConst.BOX_CLIENT_ID, GlobalConst.BOX_CLIENT_SECRET, redirectUri);
            try
            {
                acctoken = this.serverInfo.GetPropValue(GlobalConst.BOX_ACCESS_TOKEN);
                if (string.IsNullOrEmpty(acctoken))
                {
                    // Login() writes the new token onto serverInfo, so it is read back from there
                    // rather than returned.
                    if (!await Login())
                    {
                        return null;
                    }
                    acctoken = this.serverInfo.GetPropValue(GlobalConst.BOX_ACCESS_TOKEN);
                }
                reftoken = this.serverInfo.GetPropValue(GlobalConst.BOX_REFRESH_TOKEN);
                long expticks = this.serverInfo.GetLongPropValue(GlobalConst.BOX_EXPIRED_TIME);
                // The remaining lifetime is derived from the stored expiry. An expiry 600 s ahead
                // gives diff = 600, and an already-passed expiry gives a negative number.
                diff = (int)new DateTime(expticks).Subtract(DateTime.Now).TotalSeconds;
                // The token type "bearer" and the remaining seconds let the SDK decide when the
                // access token needs refreshing with the refresh token.
                var session = new OAuthSession(acctoken, reftoken, diff, "bearer");
                var client = new BoxClient(config, session);
                // The SDK raises this event when it authenticates a session, such as after a
                // refresh. The handler copies the new tokens and expiry onto serverInfo and saves
                // them, so the next api() call starts from the refreshed session.
                client.Auth.SessionAuthenticated += (o, e) =>
                {
                    acctoken = e.Session.AccessToken;
                    reftoken = e.Session.RefreshToken;
                    if (!string.IsNullOrWhiteSpace(acctoken))
                    {
                        this.serverInfo.SetPropValue(GlobalConst.BOX_ACCESS_TOKEN, acctoken);
                    }
                    if (!string.IsNullOrWhiteSpace(reftoken))
                    {
                        this.serverInfo.SetPropValue(GlobalConst.BOX_REFRESH_TOKEN, reftoken);
                    }
                    // A new expiry is written only when ExpiresIn is positive, using the same
                    // now-plus-seconds rule as Login().
                    diff = e.Session.ExpiresIn;
                    if (e.Session.ExpiresIn > 0)
                    {
                        DateTime expdt = DateTime.Now + new TimeSpan(0, 0, diff);
                        this.serverInfo.SetPropValue(GlobalConst.BOX_EXPIRED_TIME, expdt.Ticks.ToString());
                    }
                    ServerInfoDAO serverDao = new ServerInfoDAO();
                    serverDao.SaveOrUpdateServerInfo(this.serverInfo, CommonUtil.IsEmpty(this.serverInfo.ServerID));
                };
                return client;
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                // The retry is recursive: after a successful login api() runs again from the top
                // with the fresh tokens.
                if (!await Login())
                {
                    return null;
                }
                return await api();
            }
        }

        public override Metadata GetRootFolderMetadata()
        {
            // The root entry uses the account's display name and the root ID, with no Parent.
            return new Metadata() { Name = this.serverInfo.DisplayName, Path = ROOT_ID, IsDir = true, ProtocolType = ProtocolType.Box, ServerID = this.serverInfo.ServerID };
        }

        public override async Task<ResultType> ContentsOfDirectoryAsync(Metadata folderMeta)
        {
            BoxClient client = await api();
            if (client == null)
            {
                return new ResultType(false);
            }
            try
            {
                List<Metadata> metadatas = new List<Metadata>();
                // This asks for at most 1000 entries per page starting at offset 0 and lists only
                // the fields the mapping below reads. The final true has the SDK page through the
                // folder so all entries come back.
                var items = await client.FoldersManager.GetFolderItemsAsync(folderMeta.Path, 1000, 0,
                    new string[] { "id", "size", "name", "modified_at", "created_at", "type", "content_created_at", "content_modified_at" }, true);
                foreach (BoxItem item in items.Entries)
                {
                    Metadata tmp = new Metadata();
                    tmp.Name = item.Name;
                    // Items that are neither a folder nor a file, such as web links, are skipped.
                    if (item.Type.Equals("folder"))
                    {
                        tmp.IsDir = true;
                    }
                    else if (item is BoxFile file)
                    {
                        tmp.IsDir = false;
                        if (item.Size.HasValue)
                        {
                            tmp.FileSize = item.Size.Value;
                        }
                        // For files the content times (the file's own timestamps, which uploads
                        // set from the local file) win over Box's item times, which are used only
                        // when the content times are absent.
                        if (file.ContentModifiedAt.HasValue)
                        {
                            tmp.LastModifiedTime = file.ContentModifiedAt.Value;
                        }
                        else if (item.ModifiedAt.HasValue)
                        {
                            tmp.LastModifiedTime = item.ModifiedAt.Value;
                        }
                        if (file.ContentCreatedAt.HasValue)
                        {
                            tmp.CreationTime = file.ContentCreatedAt.Value;
                        }
                        else if (item.CreatedAt.HasValue)
                        {
                            tmp.CreationTime = item.CreatedAt.Value;
                        }
                    }
                    else
                    {
                        continue;
                    }
                    // The item ID becomes the Path, so later calls address this entry by ID, and
                    // Parent links back to the listed folder.
                    tmp.Path = item.Id;
                    tmp.Parent = folderMeta;
                    tmp.ProtocolType = ProtocolType.Box;
                    tmp.ServerID = this.serverInfo.ServerID;
                    metadatas.Add(tmp);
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
            BoxClient client = await api();
            if (client == null)
            {
                return new ResultType(false);
            }
            try
            {
                BoxFile file;
                // An empty stream is uploaded, so the new file exists on Box with zero bytes.
                using (MemoryStream stream = new MemoryStream(new byte[0]))
                {
                    BoxFileRequest request = new BoxFileRequest()
                    {
                        Name = newFileName,
                        Parent = new BoxRequestEntity() { Id = parentFolder.Path }
                    };

                    file = await client.FilesManager.UploadAsync(request, stream);
                }
                // Success needs the returned file to carry an ID; a null result or blank ID counts
                // as failure.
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
            BoxClient client = await api();
            if (client == null)
            {
                return new ResultType(false);
            }
            try
            {
                BoxFolderRequest folderRequest = new BoxFolderRequest()
                {
                    Name = newFolderName,
                    Parent = new BoxRequestEntity() { Id = parentFolder.Path }
                };
                BoxFolder folder = await client.FoldersManager.CreateAsync(folderRequest);
                if (string.IsNullOrWhiteSpace(folder.Id))
                {
                    return new ResultType(false);
                }
                // Cloning the parent carries over ProtocolType and ServerID; name, Path (the new
                // folder's ID) and Parent are then replaced.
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

        public override async Task<ResultType> DeleteFileOrFoldersAsync(List<Metadata> serverFileFolderList)
        {
            BoxClient client = await api();
            if (client == null)
            {
                return new ResultType(false);
            }
            try
            {
                // Folders are deleted recursively. The loop stops at the first deletion that
                // reports false, and items already deleted before it stay deleted.
                bool rst = false;
                foreach (Metadata meta in serverFileFolderList)
                {
                    if (meta.IsDir)
                    {
                        rst = await client.FoldersManager.DeleteAsync(meta.Path, true);
                    }
                    else
                    {
                        rst = await client.FilesManager.DeleteAsync(meta.Path);
                    }
                    if (!rst)
                    {
                        return new ResultType(false);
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

        public override async Task<ResultType> DownloadServerFileToLocalFileAsync(Metadata serverFile, Metadata localFile, ProgressCallback progress)
        {
            BoxClient client = await api();
            if (client == null)
            {
                return new ResultType(false);
            }
            try
            {
                using (Stream downstream = await client.FilesManager.DownloadAsync(serverFile.Path))
                {
                    long total = serverFile.FileSize;
                    long finished = 0;
                    // Data is copied in 256 KiB (262144-byte) chunks, with a cancellation check
                    // and a progress report per chunk.
                    int buflen = 256 * 1024;
                    byte[] buf = new byte[buflen];
                    using (FileStream fs = new FileStream(localFile.Path, FileMode.Create))
                    {
                        // The stream is read to its end. The listed FileSize only scales the
                        // progress, as it can be stale.
                        while (true)
                        {
                            // Cancellation is checked before each read, so a cancel takes effect
                            // within one chunk.
                            if (IsCancellationRequested)
                            {
                                return new ResultType(false);
                            }

                            var readcnt = await downstream.ReadAsync(buf, 0, buflen);
                            if (readcnt <= 0)
                            {
                                break;
                            }

                            await fs.WriteAsync(buf, 0, readcnt);
                            finished += readcnt;

                            if (progress != null)
                            {
                                progress(finished, total);
                            }

                            // The cancel timer is restarted after each chunk, so only a transfer
                            // that stops delivering data runs into it.
                            ResetCancelTimer();
                        }
                    }
                }
                // The server's creation and modification times are applied only after the file
                // stream is closed, so the final flush cannot overwrite them.
                CommonUtil.UpdateFileTimeStamp(localFile.Path, serverFile.CreationTime, serverFile.LastModifiedTime);
                return new ResultType(true);
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        public override async Task<ResultType> UploadLocalFileToServerFolderAsync(Metadata localFile, Metadata serverFolder, ProgressCallback progress)
        {
            BoxClient client = await api();
            if (client == null)
            {
                return new ResultType(false);
            }
            // objID ends up as the Box ID of the target file: an existing file to version, or the
            // file just created. It stays null only if neither path produced one.
            string objID = null;
            try
            {
                using (FileStream stream = new FileStream(localFile.Path, FileMode.Open))
                {
                    long totalLength = stream.Length;
                    // Without a FileUploadId, the target folder is scanned for a non-folder entry
                    // with exactly the same name (case-sensitive). The first match makes this
                    // upload a new version instead of a second file.
                    if (CommonUtil.IsEmpty(localFile.FileUploadId))
                    {
                        var items = await client.FoldersManager.GetFolderItemsAsync(serverFolder.Path, 1000, 0,
                                new string[] { "id", "name", "type" }, true);
                        foreach (BoxItem remote in items.Entries)
                        {
                            if (!remote.Type.Equals("folder"))
                            {
                                if (localFile.Name.Equals(remote.Name))
                                {
                                    objID = remote.Id;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        objID = localFile.FileUploadId;
                    }

                    // The SDK reports a percentage, and it is scaled to bytes; for example, 25% of
                    // an 80 MiB file reports 20 MiB of 80 MiB. The cancel timer is restarted on
                    // every report, but progress is not passed on once cancellation is requested.
                    Progress<Box.V2.Utility.BoxProgress> prog = new Progress<Box.V2.Utility.BoxProgress>((rst) =>
                    {
                        if (progress != null && !IsCancellationRequested)
                        {
                            progress((long)((rst.progress / 100d) * totalLength), (long)totalLength);
                        }
                        ResetCancelTimer();
                    });

                    if (objID == null)
                    {
                        // Files up to 20 MiB (20 × 1048576 = 20971520 bytes) go up in one request
                        // without progress reports. Larger files use the chunked upload session,
                        // which reports progress through prog.
                        if (totalLength <= 20 * 1048576L)
                        {
                            BoxFileRequest request = new BoxFileRequest()
                            {
                                Name = localFile.Name,
                                Parent = new BoxRequestEntity() { Id = serverFolder.Path }
                            };

                            BoxFile remote = await client.FilesManager.UploadAsync(request, stream, new string[] { "id" });
                            objID = remote.Id;
                        }
                        else
                        {
                            var rslt = await client.FilesManager.UploadUsingSessionAsync(stream, localFile.Name, serverFolder.Path, progress: prog);
                            objID = rslt.Id;
                        }
                    }
                    else
                    {
                        if (totalLength <= 20 * 1048576L)
                        {
                            // An existing file gets a new version under the same ID, so objID is
                            // already known and the result of the call is not needed.
                            await client.FilesManager.UploadNewVersionAsync(localFile.Name, objID, stream);
                        }
                        else
                        {
                            await client.FilesManager.UploadNewVersionUsingSessionAsync(stream, objID, localFile.Name, null, prog);
                        }
                    }

                    // The local creation and last-write times are copied to Box as content times,
                    // which listing prefers. A failure here is ignored, and the upload still
                    // counts as done.
                    if (!string.IsNullOrWhiteSpace(objID))
                    {
                        try
                        {
                            var modifyDt = System.IO.File.GetLastWriteTime(localFile.Path);
                            var cretDt = System.IO.File.GetCreationTime(localFile.Path);
                            BoxFileRequest update = new BoxFileRequest()
                            {
                                Id = objID,
                                ContentCreatedAt = cretDt,
                                ContentModifiedAt = modifyDt
                            };
                            await client.FilesManager.UpdateInformationAsync(update);
                        }
                        catch { }
                    }

                }

                // The returned Metadata is cloned from the server folder for ProtocolType and
                // ServerID, then made a file entry named after the local file with the Box ID as
                // Path.
                if (!string.IsNullOrWhiteSpace(objID))
                {
                    Metadata meta = serverFolder.Clone() as Metadata;
                    meta.Name = localFile.Name;
                    meta.Path = objID;
                    meta.Parent = serverFolder;
                    meta.IsDir = false;
                    return new ResultType(true, meta);
                }

                return new ResultType(false);
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        public override async Task<ResultType> GetThumbnailBitmapAsync(Metadata serverFile, string saveToPath)
        {
            BoxClient client = await api();
            if (client == null)
            {
                return new ResultType(false);
            }
            try
            {
                // Requests a JPEG thumbnail no larger than 160 by 160.
                var stream = await client.FilesManager.GetThumbnailAsync(serverFile.Path, null, null, 160, 160, true, true, "jpg");
                using (stream)
                {
                    using (var outstream = new FileStream(saveToPath, FileMode.Create))
                    {
                        // The thumbnail is copied byte by byte until ReadByte returns -1 at the
                        // end of the stream.
                        int bt = stream.ReadByte();
                        while (bt >= 0)
                        {
                            outstream.WriteByte((byte)bt);
                            bt = stream.ReadByte();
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
        /// Not used: files are streamed from the link LoadStreamableURLForFileAsync gives.
        /// </summary>
        public override IContentStreamReader GetContentStreamReader(Metadata metadata)
        {
            return null;
        }

        public override async Task<ResultType> LoadStreamableURLForFileAsync(Metadata meta)
        {
            BoxClient client = await api();
            if (client == null)
            {
                return new ResultType(false);
            }
            try
            {
                // Box returns a direct download URI for the file ID, and its absolute string is
                // handed back as the result's payload.
                var url = await client.FilesManager.GetDownloadUriAsync(meta.Path);
                return new ResultType(true, url.AbsoluteUri);
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        public override async Task<ResultType> MoveFileOrFolderAsync(Metadata from, Metadata toParentFolder)
        {
            BoxClient client = await api();
            if (client == null)
            {
                return new ResultType(false);
            }
            try
            {
                // A move is an information update that sets only the new parent ID, using the
                // folder or file manager according to IsDir.
                if (from.IsDir)
                {
                    BoxFolderRequest request = new BoxFolderRequest()
                    {
                        Id = from.Path,
                        Parent = new BoxRequestEntity() { Id = toParentFolder.Path }
                    };
                    await client.FoldersManager.UpdateInformationAsync(request);
                }
                else
                {
                    BoxFileRequest request = new BoxFileRequest()
                    {
                        Id = from.Path,
                        Parent = new BoxRequestEntity() { Id = toParentFolder.Path }
                    };
                    await client.FilesManager.UpdateInformationAsync(request);
                }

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
            BoxClient client = await api();
            if (client == null)
            {
                return new ResultType(false);
            }
            try
            {
                // A rename is an information update that sets only the new name; the item ID in
                // from.Path stays the same.
                if (from.IsDir)
                {
                    BoxFolderRequest request = new BoxFolderRequest()
                    {
                        Id = from.Path,
                        Name = to.Name
                    };
                    await client.FoldersManager.UpdateInformationAsync(request);
                }
                else
                {
                    BoxFileRequest request = new BoxFileRequest()
                    {
                        Id = from.Path,
                        Name = to.Name
                    };
                    await client.FilesManager.UpdateInformationAsync(request);
                }

                return new ResultType(true);
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        public override async Task<ResultType> SearchContentsRecursiveAsync(Metadata startFolder, string searchKey, HashSet<string> ignoreFolders, ISearchHandler searchHandler)
        {
            BoxClient client = await api();
            if (client == null)
            {
                return new ResultType(false);
            }
            List<Metadata> metadatas = new List<Metadata>();
            try
            {
                // The search asks for up to 200 results at offset 0, with the same fields that
                // folder listing maps.
                var items = await client.SearchManager.SearchAsync(searchKey, 200, 0,
                    new string[] { "id", "size", "name", "modified_at", "created_at", "type", "content_created_at", "content_modified_at" });
                foreach (BoxItem item in items.Entries)
                {
                    Metadata tmp = new Metadata();
                    tmp.Name = item.Name;
                    if (item.Type.Equals("folder"))
                    {
                        tmp.IsDir = true;
                    }
                    else if (item is BoxFile file)
                    {
                        tmp.IsDir = false;
                        if (item.Size.HasValue)
                        {
                            tmp.FileSize = item.Size.Value;
                        }
                        if (file.ContentModifiedAt.HasValue)
                        {
                            tmp.LastModifiedTime = file.ContentModifiedAt.Value;
                        }
                        else if (item.ModifiedAt.HasValue)
                        {
                            tmp.LastModifiedTime = item.ModifiedAt.Value;
                        }
                        if (file.ContentCreatedAt.HasValue)
                        {
                            tmp.CreationTime = file.ContentCreatedAt.Value;
                        }
                        else if (item.CreatedAt.HasValue)
                        {
                            tmp.CreationTime = item.CreatedAt.Value;
                        }
                    }
                    else
                    {
                        continue;
                    }
                    tmp.Path = item.Id;
                    // Search hits can come from any folder, so no Parent is set.
                    tmp.Parent = null;
                    tmp.ProtocolType = ProtocolType.Box;
                    tmp.ServerID = this.serverInfo.ServerID;
                    // The handler may replace or reject each entry; a null return drops it.
                    tmp = searchHandler.FilterMetadata(tmp);
                    if (tmp != null)
                    {
                        metadatas.Add(tmp);
                    }
                }
                // All accepted entries are handed to the handler in one call after the loop.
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
}
