/*
 * Adapts the Dropbox API to the BaseWrapper interface. Each file operation first calls api() to
 * get a DropboxClient built from the access token, refresh token and expiry stored as properties
 * on serverInfo. It then maps Dropbox entries into Metadata and wraps either success or the caught
 * exception in a ResultType. When no access token is stored, api() runs Login: it opens the
 * browser on the authorize page, waits on a loopback HttpListener for the redirect, exchanges the
 * code for tokens and saves them through ServerInfoDAO. An expired token is refreshed and saved
 * before use, and a background sync starts after tokens or the account name change. The root is an
 * empty Path, which becomes "/" wherever a child path is built.
 */
using Dropbox.Api;
using Dropbox.Api.Files;
using Dropbox.Api.Stone;
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Services;
using Tallenia.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Net;
using FluentFTP;
using static System.Net.Mime.MediaTypeNames;

namespace Tallenia.Wrappers
{
    /// <summary>
    /// Holds one connection's serverInfo, set in the constructor and read by every method. The
    /// Dropbox client is rebuilt on each call, so token changes saved on serverInfo are picked up
    /// by the next operation.
    /// </summary>
    public class DropboxWrapper : BaseWrapper
    {
        /// <summary>
        /// Prefix the HttpListener registers during login; RedirectUri lies under it, so the
        /// browser's redirect reaches HandleOAuth2Redirect.
        /// </summary>
        private const string LoopbackHost = "http://127.0.0.1:52475/";

        private HttpClient httpClient;

        // URL to receive OAuth 2 redirect from the auth flow when using the redirect-flow. When
        // using the PKCE redirect flow https://127.0.0.1 must also be used. To ensure there are no
        // compatibility problems using 127.0.0.1 is also used for the standard flow and code
        private readonly Uri RedirectUri = new Uri("http://127.0.0.1:52475/authorize");

        // Points to a URL that hosts a page that has access to the fragment portion of the URL as
        // well and can redirect to the loopback URI with the fragment as a query parameter.
        private readonly Uri JSRedirectUri = new Uri("http://127.0.0.1:52475/token");

        /// <summary>
        /// Static, so one listener is shared by all instances; AcquireAccessToken aborts any
        /// listener left from an earlier login before starting a new one on the same prefix.
        /// </summary>
        static HttpListener http;

        /// <summary>
        /// Scopes requested at login and again on refresh: metadata read, content read and write,
        /// and account info, which GetCurrentAccount uses.
        /// </summary>
        private string[] scopeList = new string[] { "files.metadata.read", "files.content.read", "files.content.write", "account_info.read" };


        public DropboxWrapper(ServerInfo si)
        {
            this.serverInfo = si;
        }

        /// <summary>
        /// Returns a ready client, or null when there is no token and login fails, or when anything
        /// throws; every caller treats null as a failed operation. The expiry is stored as DateTime
        /// ticks, so a stored value of 0 gives DateTime.MinValue, which is always in the past and
        /// forces a refresh.
        /// </summary>
        async Task<DropboxClient> api()
        {
            try
            {
                var accessToken = serverInfo.GetPropValue(GlobalConst.DROPBOX_ACCESS_TOKEN);
                if(string.IsNullOrEmpty(accessToken))
                {
                    // Login stores the new token on serverInfo rather than returning it, so the
                    // token is read back from there.
                    if(await Login() == false)
                    {
                        return null;
                    }
                    accessToken = serverInfo.GetPropValue(GlobalConst.DROPBOX_ACCESS_TOKEN);
                }
                var refreshToken = serverInfo.GetPropValue(GlobalConst.DROPBOX_REFRESH_TOKEN);
                var exptimestamp = serverInfo.GetLongPropValue(GlobalConst.DROPBOX_EXPIRE_TIME);
                var exptime = new DateTime(exptimestamp);
                // The overall request Timeout of 600 minutes lets large transfers run for a long
                // time.
                var httphandler = new HttpClientHandler();
                // A new HttpClient is created on every call and kept in the httpClient field,
                // replacing the one from the previous call.
                httpClient = new HttpClient(httphandler)
                {
                    Timeout = TimeSpan.FromMinutes(10 * 60)
                };
                var config = new DropboxClientConfig("FileExplorer") { HttpClient = httpClient };
                // The client gets the refresh token, the expiry and the app key and secret along
                // with the access token.
                var dropboxClient = new DropboxClient(accessToken, refreshToken, exptime, GlobalConst.DROPBOX_APP_KEY, GlobalConst.DROPBOX_APP_SECRET, config);
                // An expiry earlier than the current local time counts as expired. If the refresh
                // fails or reports no expiry, the client built above is returned unchanged.
                if (DateTime.Compare(DateTime.Now, exptime) > 0) //expired
                {
                    // RefreshAccessToken returns true once it has a new token, which is then
                    // read back and persisted.
                    var ok = await dropboxClient.RefreshAccessToken(scopeList);
                    if(ok)
                    {
                        accessToken = dropboxClient.GetAccessToken();
                        if (!string.IsNullOrEmpty(accessToken))
                        {
                            // The new token is saved only when an expiry comes with it, so token
                            // and expiry on serverInfo always change together.
                            if(dropboxClient.GetAccessTokenExpire().HasValue)
                            {
                                serverInfo.SetPropValue(GlobalConst.DROPBOX_ACCESS_TOKEN, accessToken);
                                exptime = dropboxClient.GetAccessTokenExpire().Value;
                                serverInfo.SetPropValue(GlobalConst.DROPBOX_EXPIRE_TIME, exptime.Ticks.ToString());
                                ServerInfoDAO serverInfoDAO = new ServerInfoDAO();
                                // Persists the refreshed token and expiry, so later calls and
                                // later sessions start from them.
                                serverInfoDAO.SaveOrUpdateServerInfo(serverInfo, CommonUtil.IsEmpty(serverInfo.ServerID));

                                // The client is rebuilt to carry the new token and expiry; the
                                // same config, and therefore the same HttpClient, is reused.
                                dropboxClient = new DropboxClient(accessToken, refreshToken, exptime, GlobalConst.DROPBOX_APP_KEY, GlobalConst.DROPBOX_APP_SECRET, config);
                                // The sync runs on a background thread and is not awaited, so
                                // api() returns without waiting for it.
                                Tallenia.Utils.ThreadUtil.RunOnBackgroundThread(async () =>
                                {
                                    await SyncConnectionService.RunSync();
                                });
                            }
                        }
                    }
                }
                return dropboxClient;
            }catch(Exception ex)
            {
                Tallenia.Utils.CommonUtil.LogDebug(ex);
                return null;
            }
        }


        /// <summary>
        /// Runs the browser authorization, then uses the stored tokens to fetch the account name.
        /// Returns false only when no uid comes back or serverInfo is null; a failure while reading
        /// the account is logged and still returns true.
        /// </summary>
        public async Task<bool> Login()
        {
            // AcquireAccessToken returns the uid, not the token; an empty uid means the code
            // exchange did not complete.
            if (string.IsNullOrEmpty(await AcquireAccessToken(scopeList, IncludeGrantedScopes.None)) || this.serverInfo == null)
            {
                return false;
            }
            var client = new HttpClient(new HttpClientHandler())
            {
                Timeout = TimeSpan.FromMinutes(60)
            };

            try
            {
                var config = new DropboxClientConfig("FileExplorer") { HttpClient = client };
                var accessToken = serverInfo.GetPropValue(GlobalConst.DROPBOX_ACCESS_TOKEN);
                var refreshToken = serverInfo.GetPropValue(GlobalConst.DROPBOX_REFRESH_TOKEN);
                // Unlike the constructor call in api(), this one passes no expiry.
                var dropboxClient = new DropboxClient(accessToken, refreshToken, GlobalConst.DROPBOX_APP_KEY, GlobalConst.DROPBOX_APP_SECRET, config);
                // Replaces the uid placeholder name set during authorization with the account's
                // display name or email, and saves it.
                await GetCurrentAccount(dropboxClient);
            }catch(Exception ex)
            {
                Tallenia.Utils.CommonUtil.LogDebug(ex);
            }
            return true;
        }

        /// <summary>
        /// The root is represented by an empty Path; the create, move and upload methods test for
        /// "" to detect it.
        /// </summary>
        public override Metadata GetRootFolderMetadata()
        {
            Metadata meta = new Metadata();
            meta.Name = serverInfo.DisplayName;
            meta.Path = "";//root
            meta.IsDir = true;
            meta.ProtocolType = ProtocolType.Dropbox;
            meta.ServerID = serverInfo.ServerID;
            return meta;
        }

        /// <summary>
        /// Lists one folder, following the cursor across pages until HasMore is false, and returns
        /// every entry together in one ResultType.
        /// </summary>
        public override async Task<ResultType> ContentsOfDirectoryAsync(Metadata folderMeta)
        {
            var db = await api();
            if(db == null)
            {
                return new ResultType(false);
            }
            try
            {
                List<Metadata> metadatas = new List<Metadata>();
                // The first false makes the listing non-recursive, so only direct children come
                // back.
                var list = await db.Files.ListFolderAsync(folderMeta.Path, false, false, false, false, true);
                while (true)
                {
                    foreach (var item in list.Entries)
                    {
                        Metadata meta = new Metadata();
                        meta.Name = item.Name;
                        // Entries that are neither file nor folder keep Metadata's defaults for
                        // IsDir, size and time.
                        if (item.IsFolder)
                        {
                            meta.IsDir = true;
                        }
                        else if (item.IsFile)
                        {
                            meta.IsDir = false;
                            meta.LastModifiedTime = item.AsFile.ClientModified;
                            // Size is a ulong in the API and is cast to long; the time stored is
                            // the client-set modified time.
                            meta.FileSize = (long)item.AsFile.Size;
                        }
                        // PathLower is stored, so paths handed back to later calls are lowercase
                        // while Name keeps its original case.
                        meta.Path = item.PathLower;
                        meta.Parent = folderMeta;
                        meta.ProtocolType = ProtocolType.Dropbox;
                        meta.ServerID = this.serverInfo.ServerID;
                        metadatas.Add(meta);
                    }

                    if (!list.HasMore)
                    {
                        break;
                    }

                    list = await db.Files.ListFolderContinueAsync(list.Cursor);
                }
                return new ResultType(true, metadatas);
            }catch(Exception ex)
            {
                Tallenia.Utils.CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        /// <summary>
        /// Uploads an empty stream in overwrite mode, so an existing file with that name is
        /// replaced by an empty one.
        /// </summary>
        public async override Task<ResultType> CreateBlankFileAsync(Metadata parentFolder, string newFileName)
        {
            var db = await api();
            if (db == null)
            {
                return new ResultType(false);
            }
            try
            {
                string remotePath = "";
                // At the root, the new name is combined with "/" rather than with the empty path.
                if(parentFolder.Path == "")
                {
                    remotePath = PathUtil.Combine("/", newFileName);
                    
                }else
                {
                    remotePath = PathUtil.Combine(parentFolder.Path, newFileName);
                }
                // The client-modified time is set to now; autorename, mute and strict conflict are
                // all turned off.
                CommitInfo commitInfo = new CommitInfo(
                            remotePath, 
                            WriteMode.Overwrite.Instance, 
                            false,
                            DateTime.Now,
                            false,
                            null,
                            false
                            );

                // A zero-length buffer gives an upload with an empty body.
                MemoryStream memStream = new MemoryStream(new byte[0], 0, 0);
                await db.Files.UploadAsync(commitInfo, memStream);
                return new ResultType(true);
            }catch(Exception ex)
            {
                Tallenia.Utils.CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        /// <summary>
        /// Creates the folder on the server and returns Metadata for it. That Metadata is cloned
        /// from the parent, so it keeps whatever Clone copies, and Parent, Name and Path are then
        /// set for the new folder.
        /// </summary>
        public async override Task<ResultType> CreateFolderAsync(Metadata parentFolder, string newFolderName)
        {
            var db = await api();
            if (db == null)
            {
                return new ResultType(false);
            }
            try
            {
                string remotePath = "";
                if(parentFolder.Path == "")
                {
                    remotePath = PathUtil.Combine("/", newFolderName);
                }
                else
                {
                    remotePath = PathUtil.Combine(parentFolder.Path, newFolderName);
                }
                CreateFolderArg arg = new CreateFolderArg(remotePath);
                await db.Files.CreateFolderV2Async(arg);
                Metadata meta = (Metadata)(parentFolder.Clone());
                meta.Parent = parentFolder;
                meta.Name = newFolderName;
                meta.Path = remotePath;
                return new ResultType(true, meta);
            }catch(Exception ex)
            {
                Tallenia.Utils.CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        /// <summary>
        /// Deletes the items one at a time in list order; the first failure stops the loop, and
        /// items already deleted stay deleted.
        /// </summary>
        public async override Task<ResultType> DeleteFileOrFoldersAsync(List<Metadata> serverFileFolderList)
        {
            var db = await api();
            if (db == null)
            {
                return new ResultType(false);
            }
            try
            {
                foreach (Metadata meta in serverFileFolderList)
                {
                    await db.Files.DeleteV2Async(meta.Path);
                }
                return new ResultType(true);
            }catch(Exception ex)
            {
                Tallenia.Utils.CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        /// <summary>
        /// Streams the download into a file created or truncated at localFile.Path, then copies the
        /// server's times onto it.
        /// </summary>
        public async override Task<ResultType> DownloadServerFileToLocalFileAsync(Metadata serverFile, Metadata localFile, ProgressCallback progress)
        {
            
            var db = await api();
            if (db == null)
            {
                return new ResultType(false);
            }
            try
            {
                using (var resp = await db.Files.DownloadAsync(serverFile.Path))
                {
                    using (Stream ds = await resp.GetContentAsStreamAsync())
                    {
                        // The loop reads to the end of the stream; a read of 0 bytes ends it.
                        // The size in the metadata, which can be stale, only scales the progress.
                        long total = serverFile.FileSize;
                        long finished = 0;
                        // Each read asks for at most 256 KB.
                        int buflen = 256 * 1024;
                        byte[] buf = new byte[buflen];
                        using (FileStream fs = new FileStream(localFile.Path, FileMode.Create))
                        {
                            while (true)
                            {
                                // Cancellation is checked before each read; returning here closes
                                // the local file with whatever has been written so far.
                                if (IsCancellationRequested)
                                {
                                    return new ResultType(false);
                                }
                                int ret = await ds.ReadAsync(buf, 0, buflen);
                                if (ret > 0)
                                {
                                    await fs.WriteAsync(buf, 0, ret);
                                    finished += ret;
                                    if (progress != null)
                                    {
                                        progress(finished, total);
                                    }
                                    // Each chunk that arrives resets the cancel timer from
                                    // BaseWrapper.
                                    this.ResetCancelTimer();
                                }
                                else break;
                            }
                        }
                    }
                }
                // Runs after the using blocks have closed the file, so no further write to the
                // file follows the timestamp change.
                Tallenia.Utils.CommonUtil.UpdateFileTimeStamp(localFile.Path, serverFile.CreationTime, serverFile.LastModifiedTime);
                return new ResultType(true);
            }catch (Exception ex)
            {
                Tallenia.Utils.CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        /// <summary>
        /// Fetches a 128x128 JPEG thumbnail fitted within the box and writes it to saveToPath. A
        /// null byte array is not written but still counts as success.
        /// </summary>
        public async override Task<ResultType> GetThumbnailBitmapAsync(Metadata serverFile, string saveToPath)
        {
            var db = await api();
            if (db == null)
            {
                return new ResultType(false);
            }
            try
            {
                var resp = await db.Files.GetThumbnailAsync(
                        path: serverFile.Path,
                        format: Dropbox.Api.Files.ThumbnailFormat.Jpeg.Instance,
                        size: Dropbox.Api.Files.ThumbnailSize.W128h128.Instance,
                        mode: Dropbox.Api.Files.ThumbnailMode.Bestfit.Instance
                    );
                byte[] buf = await resp.GetContentAsByteArrayAsync();
                if (buf != null)
                {
                    using (FileStream fs = new FileStream(saveToPath, FileMode.Create))
                    {
                        // Only this write uses CancelToken; the thumbnail request before it does
                        // not.
                        await fs.WriteAsync(buf, 0, buf.Length, CancelToken);
                    }
                }
                return new ResultType(true);
            }
            catch(Exception ex)
            {
                Tallenia.Utils.CommonUtil.LogDebug(ex);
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

        /// <summary>
        /// Asks for a temporary direct link to the file and returns it as the ResultType value.
        /// </summary>
        public async override Task<ResultType> LoadStreamableURLForFileAsync(Metadata meta)
        {
            var db = await api();
            if (db == null)
            {
                return new ResultType(false);
            }
            ResultType rt = new ResultType();
            try
            {
                var dataResp = await db.Files.GetTemporaryLinkAsync(meta.Path);
                string url = dataResp.Link;
                // A trailing "#" is cut off, so for example "…/clip.mp4#" becomes "…/clip.mp4".
                if(url != null && url.EndsWith("#"))
                {
                    url = url.Substring(0, url.Length - 1);
                }
                rt = new ResultType(true, url);
            }catch(Exception ex)
            {
                Tallenia.Utils.CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
            return rt;
        }

        /// <summary>
        /// Moves the item under toParentFolder and keeps its name. The root is passed as "/" so the
        /// combined target is absolute.
        /// </summary>
        public async override Task<ResultType> MoveFileOrFolderAsync(Metadata from, Metadata toParentFolder)
        {
            var db = await api();
            if (db == null)
            {
                return new ResultType(false);
            }
            try
            {
                String toParentPath = "";
                if (toParentFolder.Path == "")
                {
                    toParentPath = "/";
                }
                else
                {
                    toParentPath = toParentFolder.Path;
                }
                String toPath = PathUtil.Combine(toParentPath, from.Name);

                await db.Files.MoveV2Async(from.Path, toPath);
                return new ResultType(true);
            }
            catch (Exception ex)
            {
                Tallenia.Utils.CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        /// <summary>
        /// Renames by moving within the same folder: the last component of from.Path is dropped and
        /// to.Name is appended, so to.Name is the only field read from to.
        /// </summary>
        public async override Task<ResultType> RenameFileOrFolderAsync(Metadata from, Metadata to)
        {
            var db = await api();
            if (db == null)
            {
                return new ResultType(false);
            }
            try
            {
                String dir = PathUtil.RemoveLastPathComponentUnix(from.Path);
                String toPath = PathUtil.Combine(dir, to.Name);

                await db.Files.MoveV2Async(from.Path, toPath);
                return new ResultType(true);
            }
            catch (Exception ex)
            {
                Tallenia.Utils.CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        /// <summary>
        /// Pages through search results 1000 at a time and passes each page's filtered matches to
        /// searchHandler as they arrive. A cancel from the wrapper or from the handler ends the
        /// search with success.
        /// </summary>
        public async override Task<ResultType> SearchContentsRecursiveAsync(Metadata startFolder, String searchKey, HashSet<String> ignoreFolders, ISearchHandler searchHandler)
        {
            var db = await api();
            if (db == null)
            {
                return new ResultType(false);
            }

            SearchResult result = null;
            try
            {
                ulong startPos = 0;
                do
                {
                    if (IsCancellationRequested || searchHandler.ShouldCancelSearch())
                    {
                        return new ResultType(true);
                    }
                    List<Metadata> metadatas = new List<Metadata>();
                    // The empty path searches from the root; start is the running count of matches
                    // already received.
                    result = await db.Files.SearchAsync("", searchKey, start: startPos, maxResults: 1000);
                    if (result == null)
                    {
                        return new ResultType(false);
                    }
                    // After pages of 1000 and 400 matches, for example, the next request starts at
                    // 1400.
                    startPos += (ulong)result.Matches.Count;
                    foreach (var item in result.Matches)
                    {
                        if (IsCancellationRequested || searchHandler.ShouldCancelSearch())
                        {
                            return new ResultType(true);
                        }
                        Metadata meta = new Metadata();
                        var entry = item.Metadata;
                        meta.Name = entry.Name;
                        if (entry.IsFolder)
                        {
                            meta.IsDir = true;
                        }
                        else if (entry.IsFile)
                        {
                            meta.IsDir = false;
                            meta.LastModifiedTime = entry.AsFile.ClientModified;
                            meta.FileSize = (long)entry.AsFile.Size;
                        }
                        meta.Path = entry.PathLower;
                        // Parent is left null because search results come from many different
                        // folders.
                        meta.Parent = null;
                        meta.ProtocolType = ProtocolType.Dropbox;
                        meta.ServerID = this.serverInfo.ServerID;
                        // The handler may return a replacement entry, or null to drop the entry.
                        meta = searchHandler.FilterMetadata(meta);
                        if (meta != null)
                        {
                            metadatas.Add(meta);
                        }
                    }
                    // Called once per page, even when every entry was filtered out and the list is
                    // empty.
                    await searchHandler.FoundItemsAsync(metadatas);

                }while(result != null && result.More == true);
                return new ResultType(true);
            }catch(Exception ex)
            {
                Tallenia.Utils.CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        /// <summary>
        /// Uploads a local file into serverFolder under the same name. A file of 128 KB or less
        /// goes in a single request; a larger one goes through an upload session.
        /// </summary>
        public async override Task<ResultType> UploadLocalFileToServerFolderAsync(Metadata localFile, Metadata serverFolder, ProgressCallback progress)
        {
            var db = await api();
            if (db == null)
            {
                return new ResultType(false);
            }
            String parent;
            if (serverFolder.Path == "")
            {
                parent = "/";
            }
            else
            {
                parent = serverFolder.Path;
            }
            string remotePath = PathUtil.Combine(parent, localFile.Name);

            try
            {
                using (var fstream = new FileStream(localFile.Path, FileMode.Open))
                {
                    long total = fstream.Length;
                    const int BufLen = 128 * 1024;
                    // Number of 128 KB chunks, rounded up: a 300 KB file gives 3 chunks of 128,
                    // 128 and 44 KB.
                    int numChunks = (int)Math.Ceiling((double)(total) / (double)BufLen);
                    // An empty file gives 0 chunks; forcing the count to 1 makes the loop run once
                    // and send a single empty upload.
                    if (numChunks == 0)
                    {
                        numChunks = 1;
                    }
                    byte[] buffer = new byte[BufLen];

                    string sessionId = null;
                    // The server's client-modified time is taken from the local file's last write
                    // time.
                    CommitInfo commitInfo = new CommitInfo(
                            remotePath,
                            WriteMode.Overwrite.Instance,
                            false,
                            File.GetLastWriteTime(localFile.Path),
                            false,
                            null,
                            false
                        );


                    for (int idx = 0; idx < numChunks; ++idx)
                    {
                        // The same buffer is reused for every chunk, and the MemoryStream wraps
                        // only the rdlen bytes just read.
                        int rdlen = fstream.Read(buffer, 0, BufLen);
                        using (MemoryStream memStream = new MemoryStream(buffer, 0, rdlen))
                        {
                            if (IsCancellationRequested)
                            {
                                return new ResultType(false);
                            }
                            // A single chunk is sent as a plain upload; continue skips the
                            // progress report and the timer reset for it.
                            if (numChunks == 1)
                            {
                                await db.Files.UploadAsync(commitInfo, memStream);
                                continue;
                            }
                            else if (idx == 0)
                            {
                                // The first of several chunks opens a session, and every later
                                // chunk needs its id.
                                var result = await db.Files.UploadSessionStartAsync(false, null, memStream);
                                sessionId = result.SessionId;
                            }
                            else
                            {
                                // The offset is BufLen times idx, the bytes in the full chunks
                                // before this one; chunk 2 of the 300 KB example starts at 256 KB.
                                var cursor = new UploadSessionCursor(sessionId, (ulong)BufLen * (ulong)idx);
                                if (idx == numChunks - 1)
                                {
                                    // The last chunk closes the session and commits the file at
                                    // commitInfo's path in the same call.
                                    await db.Files.UploadSessionFinishAsync(cursor, commitInfo, memStream);
                                }
                                else
                                {
                                    await db.Files.UploadSessionAppendV2Async(cursor, false, memStream);
                                }
                            }
                            if (progress != null)
                            {
                                // Progress is reported as BufLen times the number of chunks sent
                                // so far, against the file's length.
                                progress((long)BufLen * (idx + 1), total);
                            }
                            this.ResetCancelTimer();
                        }
                    }
                }

                //server file data
                Metadata sfmeta = (Metadata)(serverFolder.Clone());
                // The returned Metadata is cloned from the folder and turned into the file's
                // entry; its size and times are not set here.
                sfmeta.Name = localFile.Name;
                sfmeta.Path = remotePath;
                sfmeta.Parent = serverFolder;
                sfmeta.IsDir = false;
                return new ResultType(true, sfmeta);
            }catch(Exception ex)
            {
                Tallenia.Utils.CommonUtil.LogDebug(ex);
                return new ResultType(false, ex);
            }
        }

        /// <summary>
        /// Waits on the listener for the browser's redirect and ignores requests to any other path.
        /// It answers with a short page and returns the full redirect URL, including its query.
        /// </summary>
        async Task<Uri> HandleOAuth2Redirect(HttpListener http)
        {
            var context = await http.GetContextAsync();

            Uri uri = null;

            // We only care about request to RedirectUri endpoint.
            while (context.Request.Url.AbsolutePath != this.RedirectUri.AbsolutePath)
            {
                context = await http.GetContextAsync();
            }

            uri = context.Request.Url;

            context.Response.ContentType = "text/html";
            // Respond with a page telling the user the browser can be closed.
            var message = "<html><body>You can close this page.</body></html> ";
            StreamWriter writer = new StreamWriter(context.Response.OutputStream, Encoding.UTF8);
            try
            {
                writer.Write(message);
                writer.Flush();
            }catch(Exception ex)
            {
                Tallenia.Utils.CommonUtil.LogDebug(ex);
            }

            // Closing the output stream ends the response, so the browser stops waiting.
            context.Response.OutputStream.Close();
            return uri;
        }




        /// <summary>
        /// Picks a name for the connection: the display name if there is one, otherwise the email.
        /// When a name is found, it saves serverInfo and starts a background sync; errors are
        /// logged, not thrown.
        /// </summary>
        private async Task GetCurrentAccount(DropboxClient client)
        {
            try
            {
                var full = await client.Users.GetCurrentAccountAsync();
                string showName = "";
                if (full != null)
                {
                    if (full.Name != null && string.IsNullOrEmpty(full.Name.DisplayName) == false)
                    {
                        showName = full.Name.DisplayName;
                    }
                    else if (string.IsNullOrEmpty(full.Email) == false)
                    {
                        showName = full.Email;
                    }
                }

                if (string.IsNullOrEmpty(showName) == false)
                {
                    serverInfo.DisplayName = showName;
                    // UserName changes from the uid to the email only when an email is present.
                    if(string.IsNullOrEmpty(full.Email) == false)
                    {
                        serverInfo.UserName = full.Email;
                    }
                    ServerInfoDAO serverInfoDAO = new ServerInfoDAO();
                    serverInfoDAO.SaveOrUpdateServerInfo(serverInfo, CommonUtil.IsEmpty(serverInfo.ServerID));
                    Tallenia.Utils.ThreadUtil.RunOnBackgroundThread(async () =>
                    {
                        try
                        {
                            await SyncConnectionService.RunSync();
                        }catch(Exception)
                        {
                            
                        }
                    });
                }
  
            }catch(Exception ex)
            {
                Tallenia.Utils.CommonUtil.LogDebug(ex);
            }
        }

        /// <summary>
        /// Runs the OAuth code flow with offline access, so a refresh token is returned, and stores
        /// the results on serverInfo. Returns the uid, or "" when the flow throws before the uid is
        /// read.
        /// </summary>
        private async Task<string> AcquireAccessToken(string[] scopeList, IncludeGrantedScopes includeGrantedScopes)
        {
            var uid = "";
            // Aborts a listener left running from an earlier login, so the prefix can be
            // registered again.
            if(http != null)
            {
                try
                {
                    http.Abort();
                    http = null;
                }
                catch (Exception) { }
            }
            http = new HttpListener();
            try
            {
                // Random state value sent with the authorize request; ProcessCodeFlowAsync
                // receives it back with the redirect.
                var state = Guid.NewGuid().ToString("N");

                var authorizeUri =
                    DropboxOAuth2Helper.GetAuthorizeUri(OAuthResponseType.Code, GlobalConst.DROPBOX_APP_KEY, this.RedirectUri, state, tokenAccessType: TokenAccessType.Offline, scopeList: scopeList, includeGrantedScopes: includeGrantedScopes);
                // The listener starts before the browser opens, so it is already waiting when the
                // redirect arrives.
                http.Prefixes.Add(LoopbackHost);
                http.Start();

                // UseShellExecute opens the URL in the default browser.
                System.Diagnostics.Process.Start(new ProcessStartInfo(authorizeUri.ToString()) { UseShellExecute = true });
                // Waits until a request reaches the redirect path, then exchanges the code for
                // tokens using the same redirect URI that the authorize URL carried.
                var result = await DropboxOAuth2Helper.ProcessCodeFlowAsync(await this.HandleOAuth2Redirect(http), GlobalConst.DROPBOX_APP_KEY, GlobalConst.DROPBOX_APP_SECRET, this.RedirectUri.ToString(), state);

                this.serverInfo.ProtocolType = ProtocolType.Dropbox;
                // ServerID is cleared, so the save below is called with its empty-ID flag set.
                this.serverInfo.ServerID = null;
                var accessToken = result.AccessToken;
                var refreshToken = result.RefreshToken;
                uid = result.Uid;
                // The uid serves as both user name and display name until GetCurrentAccount
                // replaces them.
                if (uid != null)
                {
                    this.serverInfo.UserName = uid;
                    this.serverInfo.DisplayName = uid;
                }

                if (accessToken != null)
                {
                    this.serverInfo.SetPropValue(GlobalConst.DROPBOX_ACCESS_TOKEN, accessToken);
                }

                if (result.RefreshToken != null)
                {
                    this.serverInfo.SetPropValue(GlobalConst.DROPBOX_REFRESH_TOKEN, refreshToken);
                }
                if (result.ExpiresAt != null)
                {
                    // The expiry is saved as ticks, the form api() reads back with new
                    // DateTime(ticks).
                    this.serverInfo.SetPropValue(GlobalConst.DROPBOX_EXPIRE_TIME, ((DateTime)result.ExpiresAt).Ticks.ToString());
                }
                if (result.Uid != null)
                {
                    this.serverInfo.SetPropValue(GlobalConst.DROPBOX_UID, result.Uid);
                }
                if (result.ScopeList != null)
                {
                    this.serverInfo.SetPropValue(GlobalConst.DROPBOX_SCOPE_LIST, string.Join(" ", result.ScopeList));
                }

                ServerInfoDAO serverInfoDAO = new ServerInfoDAO();
                serverInfoDAO.SaveOrUpdateServerInfo(serverInfo, CommonUtil.IsEmpty(serverInfo.ServerID));
            }
            catch (Exception ex)
            {
                Tallenia.Utils.CommonUtil.LogDebug(ex);
            }
            finally
            {
                // Stopping the listener in finally frees the prefix whether or not the flow
                // succeeded.
                try
                {
                    http.Stop();
                }catch(Exception)
                {
                    
                }
                http = null;
            }

            return uid;

        }

    }
}
