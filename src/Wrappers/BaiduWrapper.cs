/*
 * Connects the app's Baidu-backed server entries to a native library: each operation builds a
 * NativeLib.Conn from a per-call copy of the token config in nativecfg, runs it on a thread-pool
 * task, and reports through ResultType. Tokens live as properties on the shared ServerInfo.
 * PrepareConfig runs before listing, download and upload; it refreshes the token over HTTP when
 * expiry is near and falls back to the browser login flow. The login flow goes from ShowLoginUI
 * through a local callback server to RetrieveAccessToken, and then to a handler that saves the
 * session and starts a sync.
 */
using Newtonsoft.Json;
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Exceptions;
using Tallenia.NativeLib;
using Tallenia.Servers;
using Tallenia.Services;
using Tallenia.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Protocol = Tallenia.NativeLib.Protocol;

namespace Tallenia.Wrappers
{
    /// <summary>
    /// Implements BaseWrapper for one ServerInfo; the nativecfg and serverInfo fields it reads come
    /// from the base class.
    /// </summary>
    public class BaiduWrapper : BaseWrapper
    {
        /// <summary>
        /// Receives the outcome of a login or code exchange: succ false comes with a null session,
        /// and true with the tokens and the lifetime in seconds.
        /// </summary>
        public delegate void BaiduSessionUpdateDelegate(bool succ,BaiduOAuth2Session session);

        /// <summary>
        /// Set from SignCallbackServer.SharedCallbackServer on each ShowLoginUI call, so a later
        /// call replaces the reference.
        /// </summary>
        private SignCallbackServer callbackServer = null;
        /// <summary>
        /// Holds the first credential accepted since ShowLoginUI last ran; it is volatile because
        /// the callback reads and writes it on a thread-pool thread.
        /// </summary>
        private volatile string processingCred = null;

        /// <summary>
        /// Builds nativecfg straight from stored properties without checking expiry; with no stored
        /// refresh token, nativecfg stays unset until a login saves one and PrepareConfig runs.
        /// </summary>
        public BaiduWrapper(ServerInfo si)
        {
            this.serverInfo = si;
            string? accessToken = si.GetPropValue(GlobalConst.BAIDU_ACCESS_TOKEN);
            string? refreshToken = si.GetPropValue(GlobalConst.BAIDU_REFRESH_TOKEN);
            // The refresh token alone decides whether a config is built; the access token is
            // passed along even if it is null.
            if (refreshToken != null)
            {
                double expireTime = si.GetDoublePropValue(GlobalConst.BAIDU_EXPIRE_TIME) ;
                string? userName = si.UserName;
                int vipType = si.GetIntPropValue(GlobalConst.BAIDU_VIP_TYPE);
                this.nativecfg = new NativeLib.Config(accessToken,
                    refreshToken, expireTime, vipType, userName);
            }
        }

        /// <summary>
        /// Rebuilds nativecfg from serverInfo and refreshes tokens first when they expire within a
        /// day; with no refresh token stored it leaves nativecfg untouched.
        /// </summary>
        private void PrepareConfig()
        {
            string? accessToken = serverInfo.GetPropValue(GlobalConst.BAIDU_ACCESS_TOKEN);
            string? refreshToken = serverInfo.GetPropValue(GlobalConst.BAIDU_REFRESH_TOKEN);
            if (refreshToken != null)
            {
                double expireTime = serverInfo.GetDoublePropValue(GlobalConst.BAIDU_EXPIRE_TIME);
                // The expiry is stored as DateTime ticks, not as seconds, which is why it is cast
                // back to long ticks here.
                DateTime dt = new DateTime((long)expireTime);
                // This also covers tokens that have already expired, because TotalHours is
                // negative then. For example, with 30 hours left nothing happens; with 20 hours or
                // with -5 hours left, a refresh is attempted.
                if (dt.Subtract(DateTime.Now).TotalHours <= 24)
                {
                    if (!RefreshAccessToken(refreshToken))
                    {
                        CommonUtil.LogDebug("failed to silient refresh, need use UI login");
                        // After a failed silent refresh, the method returns without touching
                        // nativecfg, so the current operation goes on with the old config. The
                        // login UI saves new tokens asynchronously through
                        // BaiduSessionUpdateHandler.
                        ShowLoginUI(this.BaiduSessionUpdateHandler);
                        return;
                    }
                    // RefreshAccessToken wrote the new values into serverInfo, so they are read
                    // again rather than reusing the stale locals.
                    accessToken = serverInfo.GetPropValue(GlobalConst.BAIDU_ACCESS_TOKEN);
                    refreshToken = serverInfo.GetPropValue(GlobalConst.BAIDU_REFRESH_TOKEN);
                    expireTime = serverInfo.GetDoublePropValue(GlobalConst.BAIDU_EXPIRE_TIME);
                }
                var userName = this.serverInfo.UserName;
                int vipType = this.serverInfo.GetIntPropValue(GlobalConst.BAIDU_VIP_TYPE);
                this.nativecfg = new NativeLib.Config(accessToken, refreshToken,
                    expireTime, vipType, userName);
            }
        }

        /// <summary>
        /// Starts the shared local callback server for a Baidu sign-in. Each credential it delivers
        /// runs on a thread-pool task: an empty credential reports cancellation, and the first
        /// non-empty one is exchanged for tokens. Setup errors are shown to the user, not thrown.
        /// </summary>
        public void ShowLoginUI(BaiduSessionUpdateDelegate callbackHandler)
        {
            try
            {
                // Clearing the guard first lets a new login attempt accept a credential even if an
                // earlier attempt already set one.
                this.processingCred = null;
                this.callbackServer = SignCallbackServer.SharedCallbackServer(
                    SignCallbackServer.ServerType.Baidu, SignCallbackServer.SignType.SignIn,
                    async (string cred) =>
                    {
                    await Task.Run(() =>
                    {
                        try
                        {
                            // Any credential that arrives after one has been accepted is dropped
                            // silently, so a repeated callback does not start a second exchange.
                            if (this.processingCred != null)
                            {
                                return;
                            }
                            if (CommonUtil.IsEmpty(cred))
                            {
                                // user cancelled baidu login
                                callbackHandler(false, null);
                                return;
                            }
                            // The credential is recorded before the exchange starts, so callbacks
                            // that arrive while the HTTP request runs already hit the guard above.
                            this.processingCred = cred;
                            if (callbackHandler != null)
                            {
                                RetrieveAccessToken(cred, callbackHandler);
                            }
                        }
                        catch (Exception e)
                        {
                            // Prefers the inner exception's message when it has text, because
                            // wrapping exceptions often carry only a generic message.
                            string msg = e.Message;
                            if (e.InnerException != null && !string.IsNullOrWhiteSpace(e.InnerException.Message))
                            {
                                msg = e.InnerException.Message;
                            }
                            CommonUtil.ShowError(msg);
                        }
                    });
                });
                callbackServer.StartServer();
            }
            catch (Exception e)
            {
                CommonUtil.ShowError(e.Message);
            }
        }

        /// <summary>
        /// Exchanges an OAuth authorization code for tokens with a synchronous GET. It never
        /// throws: a response missing a field, an HTTP error or a parse error all end in
        /// callbackHandler(false, null).
        /// </summary>
        private void RetrieveAccessToken(string authCode, BaiduSessionUpdateDelegate callbackHandler)
        {
            try
            {
                string url = "https://openapi.baidu.com/oauth/2.0/token?";
                // The code and the client settings from GlobalConst go into the query string as
                // they are, with no URL encoding.
                url += "grant_type=authorization_code&code=" + authCode;
                url += "&client_id=" + GlobalConst.BAIDU_CLIENT_ID + "&client_secret=" + GlobalConst.BAIDU_CLIENT_SECRET + "&redirect_uri=" + GlobalConst.BAIDU_REDIRECT_URI;
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                request.Credentials = CredentialCache.DefaultCredentials;
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                StreamReader reader = new StreamReader(response.GetResponseStream());
                string responseStr = reader.ReadToEnd();
                if (responseStr != null)
                {
                    // The response is parsed as a dynamic JObject, so absent fields read as null
                    // instead of throwing.
                    dynamic jsonResult = JsonConvert.DeserializeObject(responseStr);
                    string? accessToken = jsonResult.access_token;
                    string? refreshToken = jsonResult.refresh_token;
                    double expireTime = 0;
                    // expires_in stays 0 when it is absent, and the check below then treats the
                    // response as a failure.
                    if (jsonResult.expires_in != null)
                    {
                        expireTime = jsonResult.expires_in;
                    }
                    // The session is reported only when the access token, the refresh token and a
                    // positive lifetime are all present; a partial response is treated like no
                    // response.
                    if (CommonUtil.IsEmpty(accessToken) || CommonUtil.IsEmpty(refreshToken) || expireTime <= 0)
                    {
                        callbackHandler(false, null);
                    }
                    else
                    {
                        BaiduOAuth2Session oauth2Session = new BaiduOAuth2Session();
                        oauth2Session.AccessToken = accessToken;
                        oauth2Session.RefreshToken = refreshToken;
                        oauth2Session.ExpireTime = expireTime;
                        callbackHandler(true, oauth2Session);
                    }
                }
                else
                {
                    callbackHandler(false, null);
                }
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
                callbackHandler(false, null);
            }
        }

        /// <summary>
        /// Default login callback used by PrepareConfig. It saves a successful session to
        /// serverInfo and storage, then starts a background sync; a failure only shows an error. It
        /// does not rebuild nativecfg, so the next PrepareConfig call picks up the saved values.
        /// </summary>
        private void BaiduSessionUpdateHandler(bool succ, BaiduOAuth2Session session)
        {
            try
            {
                if (!succ)
                {
                    CommonUtil.ShowError("Failed to login Baidu.");
                    return;
                }
                this.serverInfo.SetPropValue(GlobalConst.BAIDU_ACCESS_TOKEN, session.AccessToken);
                this.serverInfo.SetPropValue(GlobalConst.BAIDU_REFRESH_TOKEN, session.RefreshToken);
                // Turns the relative lifetime into an absolute tick count. For example, an
                // expires_in of 86400 gives the ticks of now plus one day, which PrepareConfig
                // later reads back with new DateTime(ticks).
                DateTime expireDatetime = DateTime.Now.AddSeconds((long)session.ExpireTime);
                this.serverInfo.SetPropValue(GlobalConst.BAIDU_EXPIRE_TIME, expireDatetime.Ticks.ToString());
                ServerInfoDAO serverInfoDAO = new ServerInfoDAO();
                // The second argument is true only when this server has no ServerID yet.
                serverInfoDAO.SaveOrUpdateServerInfo(this.serverInfo, CommonUtil.IsEmpty(this.serverInfo.ServerID));

                // The sync runs detached, and every exception from it is swallowed, so a sync
                // failure never reaches the login flow.
                ThreadUtil.RunOnBackgroundThread(async () =>
                {
                    try
                    {
                        await SyncConnectionService.RunSync();
                    }
                    catch { }
                });
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
            }
        }

        /// <summary>
        /// Gets new tokens with the refresh-token grant and saves them to serverInfo and storage.
        /// It returns true only after saving; a missing field, an HTTP error or a parse error
        /// returns false, and nothing is saved then.
        /// </summary>
        private bool RefreshAccessToken(string ref_token)
        {
            try
            {
                string url = "https://openapi.baidu.com/oauth/2.0/token?";
                url += "grant_type=refresh_token&refresh_token=" + ref_token;
                url += "&client_id=" + GlobalConst.BAIDU_CLIENT_ID + "&client_secret=" + GlobalConst.BAIDU_CLIENT_SECRET;
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                request.Credentials = CredentialCache.DefaultCredentials;
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                StreamReader reader = new StreamReader(response.GetResponseStream());
                string responseStr = reader.ReadToEnd();
                if (responseStr != null)
                {
                    dynamic jsonResult = JsonConvert.DeserializeObject(responseStr);
                    string? accessToken = jsonResult.access_token;
                    string? refreshToken = jsonResult.refresh_token;
                    double expireTime = 0;
                    if (jsonResult.expires_in != null)
                    {
                        expireTime = jsonResult.expires_in;
                    }
                    if (CommonUtil.IsEmpty(accessToken) || CommonUtil.IsEmpty(refreshToken) || expireTime <= 0)
                    {
                        return false;
                    }
                    else
                    {
                        this.serverInfo.SetPropValue(GlobalConst.BAIDU_ACCESS_TOKEN, accessToken);
                        this.serverInfo.SetPropValue(GlobalConst.BAIDU_REFRESH_TOKEN, refreshToken);
                        // Stores the expiry in the same tick format as BaiduSessionUpdateHandler,
                        // so PrepareConfig reads values from both paths the same way.
                        DateTime expireDatetime = DateTime.Now.AddSeconds((long)expireTime);
                        this.serverInfo.SetPropValue(GlobalConst.BAIDU_EXPIRE_TIME, expireDatetime.Ticks.ToString());
                        ServerInfoDAO serverInfoDAO = new ServerInfoDAO();
                        serverInfoDAO.SaveOrUpdateServerInfo(this.serverInfo, CommonUtil.IsEmpty(this.serverInfo.ServerID));
                    }
                }
                else
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
                return false;
            }
        }

        /// <summary>
        /// Gives each Conn a fresh Config copied from nativecfg, so native calls never share one
        /// Config object. It needs nativecfg to be set; otherwise the access throws, and the
        /// callers' catch blocks turn that into a failed result.
        /// </summary>
        private NativeLib.Config Config
        {
            get
            {
                return new NativeLib.Config(this.nativecfg.AccessToken,
                    this.nativecfg.RefreshToken(), this.nativecfg.ExpireTime(), this.nativecfg.VipType, this.nativecfg.UserName);
            }
        }

        /// <summary>
        /// Asks the native library for the account's user name and VIP type using the current
        /// nativecfg tokens, not the tokens in sess. It writes both into sess and returns false
        /// when no user name comes back or the call throws.
        /// </summary>
        public async Task<bool> ResolveUserNameAndVipTypeAsync(BaiduOAuth2Session sess)
        {
            bool ret = true;
            await Task.Run(() =>
            {
                try
                {
                    NativeLib.Conn conn = new NativeLib.Conn(Protocol.BAIDU, this.Config);
                    NativeLib.Config cfg = conn.ResolveBaiduUserNameAndVipType;
                    if (CommonUtil.IsNotEmpty(cfg.UserName))
                    {
                        sess.DisplayUserName = cfg.UserName;
                    }
                    else
                    {
                        sess.DisplayUserName = null;
                        ret = false;
                    }
                    // VipType is copied even when the user name is empty, so a false return can
                    // still carry a VIP type.
                    sess.VipType = cfg.VipType;
                }
                catch (Exception)
                {
                    // On an exception, sess is reset to a known empty state instead of keeping
                    // partial values.
                    sess.DisplayUserName = null;
                    sess.VipType = 0;
                    ret = false;
                }
            });
            return ret;
        }

        /// <summary>
        /// Lists one remote folder and maps each entry to a Metadata that has folderMeta as its
        /// parent. A native error or an exception becomes a failed ResultType rather than an
        /// exception.
        /// </summary>
        public override async Task<ResultType> ContentsOfDirectoryAsync(Metadata folderMeta)
        {
            ResultType rt = new ResultType();
            await Task.Run(() =>
            {
                try
                {
                    // Runs first so that tokens near expiry are refreshed before the Config copy
                    // is taken for the Conn.
                    this.PrepareConfig();
                    NativeLib.Conn conn = new NativeLib.Conn(Protocol.BAIDU, this.Config);
                    NativeLib.Result result = conn.ListDir(folderMeta.Path);
                    if (result.IsError)
                    {
                        rt = new ResultType(false, new Exception(result.ErrorMessage));
                        return;
                    }
                    List<Metadata> fileList = new List<Metadata>(result.FileMetaArrayValueLength);
                    if (!result.IsError)
                    {
                        for (int i = 0; i < result.FileMetaArrayValueLength; i++)
                        {
                            NativeLib.FileMeta fm = result.GetFileMetaAt(i);
                            // The native listing may include the self and parent entries, which
                            // are not real children and would otherwise show up as items.
                            if (fm.Name.Equals(".") || fm.Name.Equals(".."))
                            {
                                continue;
                            }
                            Metadata fe = new Metadata();
                            fe.Name = fm.Name;
                            // The native timestamps are Unix-based and are turned into DateTime
                            // values here.
                            fe.CreationTime = CommonUtil.ConvertFromUnixTimestamp(fm.CreationTick);
                            fe.LastModifiedTime = CommonUtil.ConvertFromUnixTimestamp(fm.ModificationTick);
                            fe.IsDir = fm.IsDir;
                            fe.FileSize = fm.FileSize;
                            fe.Parent = folderMeta;
                            fe.ProtocolType = ProtocolType.Baidu;
                            fe.ServerID = this.serverInfo.ServerID;
                            // The entry path is built from the parent path and the name, not taken
                            // from the native entry, so it follows folderMeta.Path exactly.
                            fe.Path = Tallenia.Utils.PathUtil.Combine(folderMeta.Path, fe.Name);
                            fe.ThumbLink = fm.ThumbLink;
                            fe.Fsid = fm.FSID;
                            fe.IsHidden = fm.IsHidden;

                            fileList.Add(fe);
                        }
                    }
                    rt = new ResultType(true, fileList);
                }
                catch (Exception e)
                {
                    rt = new ResultType(false, e);
                }

            });
            return rt;
        }

        /// <summary>
        /// Makes an empty file on the server by creating a zero-length file in the local cache and
        /// uploading it into parentFolder, then deleting the local copy whether or not the upload
        /// worked.
        /// </summary>
        public async override Task<ResultType> CreateBlankFileAsync(Metadata parentFolder, string newFileName)
        {
            try
            {
                Metadata newMeta = new Metadata();
                newMeta.Parent = parentFolder;
                newMeta.Path = PathUtil.Combine(parentFolder.Path, newFileName);
                newMeta.Name = newFileName;
                newMeta.ServerID = this.serverInfo.ServerID;
                // Path is swapped for the cache location so the upload reads the local empty file.
                // Name stays newFileName, so the upload target becomes parentFolder.Path combined
                // with newFileName.
                string cp = CacheUtil.CachePath(newMeta, false);
                newMeta.Path = cp;
                // Any earlier cache file at that path is removed first, so the file that gets
                // uploaded is zero bytes.
                CommonUtil.DeleteFileQuietly(cp);
                //create empty file on local firstly
                File.Create(cp).Close();
                // The blank file is made only if the upload succeeds; its result is returned.
                ResultType rt = await this.UploadLocalFileToServerFolderAsync(newMeta, parentFolder, null);

                //delete local temporary dummy file
                CommonUtil.DeleteFileQuietly(cp);
                return rt;
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
                return new ResultType(false, e);
            }
        }

        /// <summary>
        /// Creates one remote folder. It does not call PrepareConfig, so it relies on nativecfg as
        /// it stands. It returns the new folder's Metadata on success and on failure alike.
        /// </summary>
        public async override Task<ResultType> CreateFolderAsync(Metadata parentFolder, string newFolderName)
        {
            ResultType rt = new ResultType();
            // The clone keeps the parent's server and protocol fields; only Parent, Name and Path
            // are set again for the new folder.
            var newFolderMeta = parentFolder.Clone() as Metadata;
            newFolderMeta.Parent = parentFolder;
            newFolderMeta.Name = newFolderName;
            newFolderMeta.Path = Tallenia.Utils.PathUtil.Combine(parentFolder.Path, newFolderName);

            await Task.Run(() =>
            {
                try
                {
                    NativeLib.Conn conn = new NativeLib.Conn(Protocol.BAIDU, this.Config);
                    NativeLib.Result result = conn.CreateRemoteFolder(newFolderMeta.Path);
                    if (result.IsError)
                    {
                        throw new GenericException(result.ErrorMessage);
                    }
                    rt = new ResultType(true, newFolderMeta);
                    //sleep a while to make API works correctly
                    System.Threading.Thread.Sleep(2000);
                }
                catch (Exception e)
                {
                    // The exception from the native error message thrown above ends up here,
                    // together with the metadata of the folder that was not created.
                    rt = new ResultType(false, newFolderMeta, e);
                }

            });
            return rt;
        }

        /// <summary>
        /// Deletes the items one at a time in list order, calling the folder or file delete to
        /// match IsDir. It stops at the first native error, and the items deleted before that error
        /// stay deleted.
        /// </summary>
        public async override Task<ResultType> DeleteFileOrFoldersAsync(List<Metadata> serverFileFolderList)
        {
            ResultType rt = new ResultType();
            await Task.Run(() =>
            {
                try
                {
                    NativeLib.Conn conn = new NativeLib.Conn(Protocol.BAIDU, this.Config);
                    NativeLib.Result result = null;
                    for (int i = 0; i < serverFileFolderList.Count; i++)
                    {
                        if (serverFileFolderList[i].IsDir)
                        {
                            result = conn.DeleteRemoteFolder(serverFileFolderList[i].Path);
                        }
                        else
                        {
                            result = conn.DeleteRemoteFile(serverFileFolderList[i].Path);
                        }
                        // Any error returns at once, so the two-second pause below runs only when
                        // every deletion worked; an empty list makes no calls and still succeeds
                        // after the pause.
                        if (result.IsError)
                        {
                            rt = new ResultType(false, new GenericException(result.ErrorMessage));
                            return;
                        }
                    }
                    System.Threading.Thread.Sleep(2000);
                    rt = new ResultType(true);
                }
                catch (Exception e)
                {
                    rt = new ResultType(false, e);
                }
            });
            return rt;
        }

        /// <summary>
        /// Downloads by the file's Fsid, not its path, into localFile.Path. It reports progress and
        /// honors cancellation, and on success it copies the server timestamps onto the local file.
        /// </summary>
        public async override Task<ResultType> DownloadServerFileToLocalFileAsync(Metadata serverFile, Metadata localFile, ProgressCallback progress)
        {
            ResultType rt = new ResultType();
            await Task.Run(() =>
            {
                try
                {
                    PrepareConfig();
                    NativeLib.Conn conn = new NativeLib.Conn(Protocol.BAIDU, this.Config);
                    // Returning false from this callback asks the native library to stop the
                    // transfer. Each chunk also resets the cancel timer, so an active transfer
                    // keeps the timer from firing.
                    NativeLib.Result result = conn.DownloadFileToLocal(serverFile.Fsid, localFile.Path, (ulong)serverFile.FileSize, (long finish, long total) =>
                    {
                        if (IsCancellationRequested)
                        {
                            //cancel transfer
                            return false;
                        }
                        progress?.Invoke(finish, total);
                        ResetCancelTimer();
                        return true;
                    });
                    // A native error takes precedence; a cancelled transfer without an error is
                    // reported as a failure with no exception, so callers can tell the two apart.
                    if (result.IsError)
                    {
                        rt = new ResultType(false, new GenericException(result.ErrorMessage));
                    }
                    else if (IsCancellationRequested)
                    {
                        rt = new ResultType(false);
                    }
                    else
                    {
                        CommonUtil.UpdateFileTimeStamp(localFile.Path, serverFile.CreationTime, serverFile.LastModifiedTime);
                        rt = new ResultType(true);
                    }
                }
                catch (Exception e)
                {
                    rt = new ResultType(false, e);
                }
            });
            return rt;
        }

        /// <summary>
        /// Moves an item into another folder under its current name. The destination is
        /// PathUtil.Combine(toParentFolder.Path, from.Name): for example, moving "/a/b.txt" into
        /// "/c" passes "b.txt" with "/c".
        /// </summary>
        public async override Task<ResultType> MoveFileOrFolderAsync(Metadata from, Metadata toParentFolder)
        {
            ResultType rt = new ResultType();
            await Task.Run(() =>
            {
                try
                {
                    NativeLib.Conn conn = new NativeLib.Conn(Protocol.BAIDU, this.Config);
                    string destPath = Tallenia.Utils.PathUtil.Combine(toParentFolder.Path, from.Name);
                    NativeLib.Result result = conn.MoveRemoteItem(from.Path, destPath);
                    if (result.IsError)
                    {
                        rt = new ResultType(false, new GenericException(result.ErrorMessage));
                        return;
                    }
                    System.Threading.Thread.Sleep(2000);
                    rt = new ResultType(true);
                }
                catch (Exception e)
                {
                    rt = new ResultType(false, e);
                }
            });
            return rt;
        }

        /// <summary>
        /// Renames by moving within the same directory: it keeps what RemoveLastPathComponentUnix
        /// returns for from.Path and adds to.Name. Only to.Name is read from to.
        /// </summary>
        public async override Task<ResultType> RenameFileOrFolderAsync(Metadata from, Metadata to)
        {
            ResultType rt = new ResultType();
            await Task.Run(() =>
            {
                try
                {
                    NativeLib.Conn conn = new NativeLib.Conn(Protocol.BAIDU, this.Config);
                    string destPath = Tallenia.Utils.PathUtil.Combine(Tallenia.Utils.PathUtil.RemoveLastPathComponentUnix(from.Path), to.Name);
                    NativeLib.Result result = conn.MoveRemoteItem(from.Path, destPath);
                    if (result.IsError)
                    {
                        rt = new ResultType(false, new GenericException(result.ErrorMessage));
                        return;
                    }
                    System.Threading.Thread.Sleep(2000);
                    rt = new ResultType(true);
                }
                catch (Exception e)
                {
                    rt = new ResultType(false, e);
                }
            });
            return rt;
        }

        /// <summary>
        /// Uploads a local file into serverFolder under its local name after checking that the file
        /// exists and that its size fits the account's limit. It returns Metadata for the new
        /// remote file on success.
        /// </summary>
        public async override Task<ResultType> UploadLocalFileToServerFolderAsync(Metadata localFile, Metadata serverFolder, ProgressCallback progress)
        {
            ResultType rt = new ResultType();
            await Task.Run(() =>
            {
                try
                {
                    PrepareConfig();
                    if (!File.Exists(localFile.Path))
                    {
                        rt = new ResultType(false, new GenericException("File Not Exist:" + localFile.Path));
                        return;
                    }
                    long fileSize = new FileInfo(localFile.Path).Length;
                    // The limit depends on the VIP type copied into nativecfg: 1 allows 10 GiB, 2
                    // allows 20 GiB, and any other value allows 4 GiB.
                    switch (this.nativecfg.VipType)
                    {
                        case 1:
                            // The cast on the first factor makes the whole product a long: 10 GiB
                            // is 10737418240 bytes, which does not fit in an int.
                            if (fileSize > (long)10 * 1024 * 1024 * 1024)
                            {
                                rt = new ResultType(false, new GenericException("The file size of uploading file exceeds 10GB."));
                                return;
                            }
                            break;
                        case 2:
                            if (fileSize > (long)20 * 1024 * 1024 * 1024)
                            {
                                rt = new ResultType(false, new GenericException("The file size of uploading file exceeds 20GB."));
                                return;
                            }
                            break;
                        default:
                            // The default case is 4 GiB, which is 4294967296 bytes; a file of
                            // exactly that size passes, and one byte more is rejected.
                            if (fileSize > (long)4 * 1024 * 1024 * 1024)
                            {
                                rt = new ResultType(false, new GenericException("The file size of uploading file exceeds 4GB."));
                                return;
                            }
                            break;

                    }



                    NativeLib.Conn conn = new NativeLib.Conn(Protocol.BAIDU, this.Config);

                    // The remote target is the server folder combined with the local file name, so
                    // a file that already has that name is the native library's concern.
                    string targetPath = Tallenia.Utils.PathUtil.Combine(serverFolder.Path, localFile.Name);
                    NativeLib.Result result = conn.UploadFileFromLocal(targetPath, localFile.Path, (long finish, long total) =>
                    {
                        if (IsCancellationRequested)
                        {
                            //cancel transfer
                            return false;
                        }
                        progress?.Invoke(finish, total);
                        ResetCancelTimer();
                        return true;
                    });
                    if (result.IsError)
                    {
                        rt = new ResultType(false, new GenericException(result.ErrorMessage));
                    }
                    else if (IsCancellationRequested)
                    {
                        rt = new ResultType(false);
                    }
                    else
                    {
                        // The clone carries the folder's server fields; it is then made into a
                        // file entry with the new name, path and parent.
                        Metadata newFile = serverFolder.Clone() as Metadata;
                        newFile.Name = localFile.Name;
                        newFile.Path = targetPath;
                        newFile.Parent = serverFolder;
                        newFile.IsDir = false;
                        rt = new ResultType(true, newFile);
                    }
                }
                catch (Exception e)
                {
                    rt = new ResultType(false, e);
                }
            });
            return rt;
        }

        /// <summary>
        /// Describes the account root as the directory "/", named after the server's DisplayName.
        /// </summary>
        public override Metadata GetRootFolderMetadata()
        {
            return new Metadata
            {
                Name = this.serverInfo.DisplayName,
                Path = "/",
                IsDir = true,
                ProtocolType = ProtocolType.Baidu,
                ServerID = this.serverInfo.ServerID
            };
        }

        /// <summary>
        /// Gets a playlist string for the file from the native library, using the audio variant
        /// when FileTypeUtil says the name is audio. It hands the playlist to BaiduStreamReader and
        /// returns a loopback URL on the player's HTTP port for it.
        /// </summary>
        public override async Task<ResultType> LoadStreamableURLForFileAsync(Metadata meta)
        {
            ResultType rt = new ResultType();
            await Task.Run(() =>
            {
                try
                {
                    NativeLib.Conn conn = new NativeLib.Conn(Protocol.BAIDU, this.Config);
                    bool isAudio = FileTypeUtil.IsAudio(meta.Name);
                    NativeLib.Result result = conn.LoadStreamblePlayList(meta.Path, isAudio);
                    // An empty or null playlist counts as a failure too; the error text then comes
                    // from result.ErrorMessage, which may be empty.
                    if (result.IsError || result.StringValue == null || result.StringValue.Length <= 0)
                    {
                        rt = new ResultType(false, new GenericException(result.ErrorMessage));
                        return;
                    }
                    // The playlist is set through the BaiduStreamReader type rather than through
                    // an instance, so each call replaces what the previous call set.
                    BaiduStreamReader.SetContents(result.StringValue);
                    string url = String.Format("http://127.0.0.1:{0}/baidu",GlobalConst.HTTP_SERVER_PORT_FOR_PLAYER);
                    rt = new ResultType(true, url);
                }
                catch (Exception e)
                {
                    rt = new ResultType(false, e);
                }
            });
            return rt;
        }

        /// <summary>
        /// Returns a new reader on each call, whatever metadata is passed in.
        /// </summary>
        public override IContentStreamReader GetContentStreamReader(Metadata metadata)
        {
            return new BaiduStreamReader();
        }

        /// <summary>
        /// Downloads the thumbnail from the file's ThumbLink to saveToPath. There is no try block
        /// here, so a failed download surfaces as a faulted task instead of a failed ResultType.
        /// </summary>
        public async override Task<ResultType> GetThumbnailBitmapAsync(Metadata serverFile, string saveToPath)
        {
            // A missing or blank link returns a failure with no exception and makes no network
            // request.
            if (string.IsNullOrWhiteSpace(serverFile.ThumbLink))
            {
                return new ResultType(false);
            }
            WebClient client = new WebClient();
            await client.DownloadFileTaskAsync(new Uri(serverFile.ThumbLink), saveToPath);
            return new ResultType(true);
        }

        /// <summary>
        /// Runs a native search for searchKey from the root, maps the hits to Metadata, and lets
        /// searchHandler filter them. It then passes the collected list to FoundItemsAsync once,
        /// after the search task ends.
        /// </summary>
        public async override Task<ResultType> SearchContentsRecursiveAsync(Metadata startFolder, string searchKey, HashSet<string> ignoreFolders, ISearchHandler searchHandler)
        {
            var metadatas = new List<Metadata>();
            ResultType rt = await Task.Run(() =>
            {
                try
                {
                    NativeLib.Conn conn = new NativeLib.Conn(Protocol.BAIDU, this.Config);
                    NativeLib.Result result = conn.SearchDir("/",searchKey);
                    if (result.IsError)
                    {
                        return new ResultType(false, new Exception(result.ErrorMessage));
                    }
                    if (!result.IsError)
                    {
                        for (int i = 0; i < result.FileMetaArrayValueLength; i++)
                        {
                            NativeLib.FileMeta fm = result.GetFileMetaAt(i);
                            if (fm.Name.Equals(".") || fm.Name.Equals(".."))
                            {
                                continue;
                            }
                            Metadata mtd = new Metadata();
                            mtd.Name = fm.Name;
                            mtd.CreationTime = CommonUtil.ConvertFromUnixTimestamp(fm.CreationTick);
                            mtd.LastModifiedTime = CommonUtil.ConvertFromUnixTimestamp(fm.ModificationTick);
                            mtd.IsDir = fm.IsDir;
                            mtd.FileSize = fm.FileSize;
                            mtd.Parent = null;
                            mtd.ProtocolType = ProtocolType.Baidu;
                            mtd.ServerID = this.serverInfo.ServerID;
                            // Search hits come from different folders, so each one keeps its own
                            // native path and has no Parent.
                            mtd.Path = fm.Path;
                            mtd.ThumbLink = fm.ThumbLink;
                            mtd.Fsid = fm.FSID;
                            // The handler may return a changed Metadata or null; a null result
                            // drops the hit.
                            mtd = searchHandler.FilterMetadata(mtd);
                            if (mtd != null)
                            {
                                metadatas.Add(mtd);
                            }
                        }
                    }
                    return new ResultType(true);
                }
                catch (Exception e)
                {
                    return new ResultType(false, e);
                }
            });
            // This runs even when the search failed, with an empty or partial list, before the
            // search result is returned.
            await searchHandler.FoundItemsAsync(metadatas);
            return rt;
        }

    }
}
