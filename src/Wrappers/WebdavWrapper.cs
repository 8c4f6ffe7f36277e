/*
 * Lists, creates, deletes, moves, downloads and uploads files on a WebDAV or ownCloud server over
 * HTTP. Every operation builds its request with NewRequest, which joins the base URL to an already
 * percent-encoded path and adds Basic credentials. It then sends through SendAsync, which turns
 * 401 and other non-2xx answers into exceptions. Each public method catches those exceptions and
 * hands them to Failure, which maps them to a ResultType. Two static HttpClients are shared by
 * every wrapper and picked on each call by the certificate-bypass setting. Transfers reset the
 * wrapper's cancel timer after each chunk, so that timer limits only stalls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Tallenia.DAO.Model;
using Tallenia.Exceptions;
using Tallenia.Utils;

namespace Tallenia.Wrappers
{
    //------------
    // WebDAV IO (WebDAV and ownCloud)
    //------------
    public class WebdavWrapper : BaseWrapper
    {
        /// <summary>
        /// The namespace is matched by URI, not by prefix, so the lookups find "D:response",
        /// "d:response" or unprefixed elements alike.
        /// </summary>
        private static readonly XNamespace DAV = "DAV:";
        /// <summary>
        /// These HTTP methods have no built-in HttpMethod instance, so each is created once and
        /// reused by every request.
        /// </summary>
        private static readonly HttpMethod PROPFIND = new HttpMethod("PROPFIND");
        private static readonly HttpMethod MKCOL = new HttpMethod("MKCOL");
        private static readonly HttpMethod MOVE = new HttpMethod("MOVE");
        /// <summary>
        /// The body asks for exactly the five properties that ContentsOfDirectoryAsync reads from
        /// each response entry.
        /// </summary>
        private const string PROPFIND_BODY = "<?xml version=\"1.0\" encoding=\"utf-8\"?><D:propfind xmlns:D=\"DAV:\"><D:prop>"
            + "<D:resourcetype/><D:getcontentlength/><D:getlastmodified/><D:creationdate/><D:getetag/></D:prop></D:propfind>";

        /// <summary>
        /// Shared by all wrappers: one that checks the server certificate and one that accepts any
        /// (used once the user allowed an untrusted certificate).
        /// </summary>
        private static HttpClient trustClient;
        private static HttpClient bypassClient;
        /// <summary>
        /// Guards the lazy creation of both clients, so concurrent wrappers share one client of
        /// each kind instead of each building its own.
        /// </summary>
        private static readonly object clientLock = new object();

        public WebdavWrapper(ServerInfo si)
        {
            this.serverInfo = si;
        }

        /// <summary>
        /// http(s)://host[:port]; the port is left out when it is 0 or the scheme's default.
        /// </summary>
        public static string GetBaseUrl(ServerInfo si)
        {
            string url;
            if (si.WebdavType == WebdavType.Https)
            {
                url = "https://" + si.Host;
            }
            else
            {
                url = "http://" + si.Host;
            }
            if (si.Port > 0
                && !(si.WebdavType == WebdavType.Https && si.Port == 443)
                && !(si.WebdavType == WebdavType.Http && si.Port == 80))
            {
                url = url + ":" + si.Port.ToString();
            }
            return url;
        }

        /// <summary>
        /// Percent-encodes every segment the way MoveTask builds WebDAV paths (Uri.EscapeDataString);
        /// segments already encoded are decoded first, so "a b" and "a%20b" both give "a%20b".
        /// </summary>
        internal static string EncodePath(string path)
        {
            // Splitting keeps the leading empty segment, so a leading "/" survives. Example: "/a
            // b/c%2Fd" splits into "", "a b", "c%2Fd" and becomes "/a%20b/c%2Fd"; the encoded
            // slash is decoded to "/" and escaped back, so it stays inside its segment.
            return string.Join("/", path.Split('/').Select(s => Uri.EscapeDataString(Uri.UnescapeDataString(s))));
        }

        private HttpClient Client()
        {
            // The setting is read on every call, so changing it switches clients on the next
            // request without rebuilding the wrapper.
            bool bypass = this.serverInfo.GetBoolPropValue(GlobalConst.BYPASS_UNTRUST_CERTIFICATE);
            lock (clientLock)
            {
                if (bypass)
                {
                    if (bypassClient == null)
                    {
                        HttpClientHandler handler = new HttpClientHandler();
                        // Cookies are off here for the same reason as on the trusting client
                        // below.
                        handler.UseCookies = false;
                        handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
                        bypassClient = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
                    }
                    return bypassClient;
                }
                if (trustClient == null)
                {
                    // No cookies: a server session must not hide a password that has become wrong.
                    // Long transfers are limited by the wrapper's cancel timer, not by a timeout.
                    HttpClientHandler handler = new HttpClientHandler();
                    handler.UseCookies = false;
                    trustClient = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
                }
                return trustClient;
            }
        }

        /// <summary>
        /// A request for an encoded server path, with Basic credentials when a user name is set.
        /// Folder URLs end with "/".
        /// </summary>
        internal HttpRequestMessage NewRequest(HttpMethod method, string path, bool isDir)
        {
            // Url only prefixes the base URL, so the path must already be encoded and start with
            // "/".
            HttpRequestMessage req = new HttpRequestMessage(method, Url(path, isDir));
            if (CommonUtil.IsNotEmpty(this.serverInfo.UserName))
            {
                // The token is "user:password" in UTF-8, then Base64; an empty password gives
                // "user:". With cookies off it is sent on every request.
                string token = Convert.ToBase64String(Encoding.UTF8.GetBytes(this.serverInfo.UserName + ":" + this.serverInfo.Password));
                req.Headers.Authorization = new AuthenticationHeaderValue("Basic", token);
            }
            return req;
        }

        private string Url(string path, bool isDir)
        {
            // Example: the folder "/dav/docs" is requested as "/dav/docs/", while a file path is
            // used unchanged.
            if (isDir && !path.EndsWith("/"))
            {
                path += "/";
            }
            return GetBaseUrl(this.serverInfo) + path;
        }

        /// <summary>
        /// Sends the request; 401 throws AuthenticateException and any other non-2xx status throws
        /// HttpRequestException.
        /// </summary>
        internal async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, HttpCompletionOption option, CancellationToken token)
        {
            // Client() is consulted per request, so one wrapper can use different clients across
            // calls if the bypass setting changes.
            HttpResponseMessage resp = await Client().SendAsync(req, option, token);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                // The caller never receives this response, so it is disposed here before throwing.
                resp.Dispose();
                throw new AuthenticateException();
            }
            if (!resp.IsSuccessStatusCode)
            {
                // EnsureSuccessStatusCode throws HttpRequestException for the failed status, and
                // the using disposes the response as the exception leaves.
                using (resp)
                {
                    resp.EnsureSuccessStatusCode();
                }
            }
            // The caller owns the successful response and must dispose it; every caller here wraps
            // it in using.
            return resp;
        }

        /// <summary>
        /// A cancel gives a plain failure; a TLS handshake refused for the certificate gives
        /// UntrustCertificateException (the folder picker then asks to bypass it).
        /// </summary>
        private ResultType Failure(Exception ex)
        {
            // Cancellation is checked first, so any exception raised while cancelling reports a
            // plain failure with no exception attached.
            if (IsCancellationRequested)
            {
                return new ResultType(false);
            }
            // A failed TLS handshake surfaces as an HttpRequestException whose inner exception is
            // AuthenticationException.
            if (ex is HttpRequestException && ex.InnerException is AuthenticationException)
            {
                return new ResultType(false, new UntrustCertificateException());
            }
            return new ResultType(false, ex);
        }

        #region ------> Static Methods
        public override Metadata GetRootFolderMetadata()
        {
            Metadata m = new Metadata();
            // The root path is encoded and stripped of its trailing "/". Example: "/dav/files/"
            // becomes "/dav/files", the same form the listing gives child paths. An empty Path
            // starts from "/".
            string path = EncodePath(CommonUtil.IsEmpty(this.serverInfo.Path) ? "/" : this.serverInfo.Path).TrimEnd('/');
            m.Path = PathUtil.Combine("/", path);
            m.Name = this.serverInfo.DisplayName;
            m.IsDir = true;
            m.ProtocolType = this.serverInfo.ProtocolType;
            m.ServerID = this.serverInfo.ServerID;
            return m;
        }
        #endregion

        #region ------> Get Info
        public async override Task<ResultType> ContentsOfDirectoryAsync(Metadata folderMeta)
        {
            try
            {
                HttpRequestMessage req = NewRequest(PROPFIND, folderMeta.Path, true);
                // Depth 1 limits the answer to the folder itself and its direct children.
                req.Headers.Add("Depth", "1");
                req.Content = new StringContent(PROPFIND_BODY, Encoding.UTF8, "application/xml");
                string xml;
                // The whole XML reply is buffered and the response is disposed before parsing
                // starts.
                using (HttpResponseMessage resp = await SendAsync(req, HttpCompletionOption.ResponseContentRead, base.CancelToken))
                {
                    xml = await resp.Content.ReadAsStringAsync(base.CancelToken);
                }

                // The answer also holds the folder itself, which is skipped by its path.
                string self = EncodePath(folderMeta.Path).TrimEnd('/');
                List<Metadata> contents = new List<Metadata>();
                // Each multistatus response element describes one resource.
                foreach (XElement response in XDocument.Parse(xml).Descendants(DAV + "response"))
                {
                    // Checked per entry, so a cancel during a long listing returns a failure with
                    // no partial list.
                    if (IsCancellationRequested)
                    {
                        return new ResultType(false);
                    }
                    // The cast gives null when href is absent, and such an entry is skipped.
                    string href = (string)response.Element(DAV + "href");
                    if (CommonUtil.IsEmpty(href))
                    {
                        continue;
                    }
                    // Some servers answer with full URLs, others with absolute paths.
                    if (href.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || href.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        href = new Uri(href).AbsolutePath;
                    }
                    // Re-encoding and trimming make "/dav/a b/" and "/dav/a%20b" both
                    // "/dav/a%20b", so the folder's own entry matches self. A bare "/" href
                    // becomes empty and is skipped.
                    string path = EncodePath(href).TrimEnd('/');
                    if (path.Equals(self) || path.Length == 0)
                    {
                        continue;
                    }

                    Metadata m = new Metadata();
                    m.Path = path;
                    // The stored path stays encoded; only the display name is decoded. Example:
                    // "/dav/a%20b" gets the name "a b".
                    m.Name = Uri.UnescapeDataString(PathUtil.GetLastPathComponent(path));
                    // An entry counts as a folder only when its resourcetype holds a collection
                    // element; anything else is treated as a file.
                    m.IsDir = response.Descendants(DAV + "collection").Any();
                    long size;
                    // A missing or non-numeric length leaves FileSize at its default, as for most
                    // folders.
                    if (long.TryParse((string)response.Descendants(DAV + "getcontentlength").FirstOrDefault(), out size))
                    {
                        m.FileSize = size;
                    }
                    DateTimeOffset time;
                    // An invariant-culture TryParse accepts both the RFC 1123 form of
                    // getlastmodified and the ISO 8601 form of creationdate. A value that fails to
                    // parse leaves the field at default(DateTime); a parsed one is converted to
                    // local time.
                    if (DateTimeOffset.TryParse((string)response.Descendants(DAV + "getlastmodified").FirstOrDefault(), CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
                    {
                        m.LastModifiedTime = time.LocalDateTime;
                    }
                    if (DateTimeOffset.TryParse((string)response.Descendants(DAV + "creationdate").FirstOrDefault(), CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
                    {
                        m.CreationTime = time.LocalDateTime;
                    }
                    // Null when the server sends no ETag.
                    m.ETag = (string)response.Descendants(DAV + "getetag").FirstOrDefault();
                    m.Parent = folderMeta;
                    m.ProtocolType = this.serverInfo.ProtocolType;
                    m.ServerID = this.serverInfo.ServerID;
                    contents.Add(m);
                }
                return new ResultType(true, contents);
            }
            catch (Exception ex)
            {
                return Failure(ex);
            }
        }
        #endregion

        #region ------> Create File/Folder
        public async override Task<ResultType> CreateBlankFileAsync(Metadata parentFolder, string newFileName)
        {
            try
            {
                // The name is escaped as one segment, so a space becomes "%20" and a "/" in the
                // name becomes "%2F" rather than a new folder level.
                string serverPath = PathUtil.Combine(parentFolder.Path, Uri.EscapeDataString(newFileName));
                HttpRequestMessage req = NewRequest(HttpMethod.Put, serverPath, false);
                // An empty body creates a zero-length file.
                req.Content = new ByteArrayContent(new byte[0]);
                using (await SendAsync(req, HttpCompletionOption.ResponseContentRead, base.CancelToken))
                {
                }
                return new ResultType(true);
            }
            catch (Exception ex)
            {
                return Failure(ex);
            }
        }

        public async override Task<ResultType> CreateFolderAsync(Metadata parentFolder, string newFolderName)
        {
            // The metadata is built before the request, so it is returned on failure as well,
            // together with the exception.
            Metadata newFolderMeta = parentFolder.Clone() as Metadata;
            newFolderMeta.Parent = parentFolder;
            newFolderMeta.Name = newFolderName;
            newFolderMeta.Path = PathUtil.Combine(parentFolder.Path, Uri.EscapeDataString(newFolderName));
            newFolderMeta.IsDir = true;
            try
            {
                using (await SendAsync(NewRequest(MKCOL, newFolderMeta.Path, true), HttpCompletionOption.ResponseContentRead, base.CancelToken))
                {
                }
                return new ResultType(true, newFolderMeta);
            }
            catch (Exception ex)
            {
                ResultType rt = Failure(ex);
                // rt.Exception is null when the failure came from a cancel.
                return new ResultType(false, newFolderMeta, rt.Exception);
            }
        }
        #endregion

        #region ------> Delete Files/Folders
        public async override Task<ResultType> DeleteFileOrFoldersAsync(List<Metadata> serverFileFolderList)
        {
            try
            {
                // A folder DELETE removes its contents too. Stops at the first failing item.
                foreach (Metadata meta in serverFileFolderList)
                {
                    // Each item's IsDir decides whether its URL ends with "/". Items deleted
                    // before a failure stay deleted, and the result does not say which item
                    // failed.
                    using (await SendAsync(NewRequest(HttpMethod.Delete, meta.Path, meta.IsDir), HttpCompletionOption.ResponseContentRead, base.CancelToken))
                    {
                    }
                }
                return new ResultType();
            }
            catch (Exception ex)
            {
                return Failure(ex);
            }
        }
        #endregion

        #region ------> Move/Rename
        private async Task<ResultType> MoveImpl(Metadata from, string toPath)
        {
            try
            {
                HttpRequestMessage req = NewRequest(MOVE, from.Path, from.IsDir);
                // Destination must be an absolute URL, so it is built from the same base URL, with
                // a trailing "/" for folders.
                req.Headers.Add("Destination", Url(toPath, from.IsDir));
                using (await SendAsync(req, HttpCompletionOption.ResponseContentRead, base.CancelToken))
                {
                }
                return new ResultType(true);
            }
            catch (Exception ex)
            {
                return Failure(ex);
            }
        }

        public override Task<ResultType> MoveFileOrFolderAsync(Metadata from, Metadata toParentFolder)
        {
            // from.Name is the decoded name, so it is escaped again to form the destination
            // segment under the new parent.
            return MoveImpl(from, PathUtil.Combine(toParentFolder.Path, Uri.EscapeDataString(from.Name)));
        }

        public override Task<ResultType> RenameFileOrFolderAsync(Metadata from, Metadata to)
        {
            // The destination stays in from's parent folder and only the last segment changes to
            // the escaped new name.
            return MoveImpl(from, PathUtil.Combine(PathUtil.RemoveLastPathComponentUnix(from.Path), Uri.EscapeDataString(to.Name)));
        }
        #endregion

        #region ------> Download/Upload
        public async override Task<ResultType> DownloadServerFileToLocalFileAsync(Metadata serverFile,
                                                                                  Metadata localFile,
                                                                                  ProgressCallback progress)
        {
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed to
                // disk instead of being buffered in memory. The response stays open until the
                // using ends.
                using (HttpResponseMessage resp = await SendAsync(NewRequest(HttpMethod.Get, serverFile.Path, false), HttpCompletionOption.ResponseHeadersRead, base.CancelToken))
                using (Stream src = await resp.Content.ReadAsStreamAsync(base.CancelToken))
                using (FileStream dst = File.Create(localFile.Path))
                {
                    byte[] buffer = new byte[81920];
                    long done = 0;
                    int len;
                    while ((len = await src.ReadAsync(buffer, 0, buffer.Length, base.CancelToken)) > 0)
                    {
                        await dst.WriteAsync(buffer, 0, len, base.CancelToken);
                        done += len;
                        if (progress != null)
                        {
                            // The total comes from the listing and is 0 when the server sent no
                            // length.
                            progress(done, serverFile.FileSize);
                        }
                        // Resetting the timer after each chunk keeps a progressing download alive;
                        // only a stall longer than the timer cancels it.
                        this.ResetCancelTimer();
                    }
                }

                // Times are applied only when last-modified is known. Without a creation date both
                // stamps get the last-modified time.
                if (serverFile.LastModifiedTime != default(DateTime))
                {
                    DateTime creation = serverFile.CreationTime != default(DateTime) ? serverFile.CreationTime : serverFile.LastModifiedTime;
                    CommonUtil.UpdateFileTimeStamp(localFile.Path, creation, serverFile.LastModifiedTime);
                }
                return new ResultType(true);
            }
            catch (Exception ex)
            {
                return Failure(ex);
            }
        }

        public async override Task<ResultType> UploadLocalFileToServerFolderAsync(Metadata localFile,
                                                                                  Metadata serverFolder,
                                                                                  ProgressCallback progress)
        {
            try
            {
                // The size is read up front and reported as Content-Length through
                // ProgressContent.TryComputeLength.
                long total = CommonUtil.GetFileSize(localFile.Path);
                string serverPath = PathUtil.Combine(serverFolder.Path, Uri.EscapeDataString(localFile.Name));
                // The stream must stay open until SendAsync completes, because the content reads
                // from it while the request is being sent.
                using (FileStream fs = File.OpenRead(localFile.Path))
                {
                    HttpRequestMessage req = NewRequest(HttpMethod.Put, serverPath, false);
                    req.Content = new ProgressContent(fs, total, base.CancelToken, done =>
                    {
                        if (progress != null)
                        {
                            progress(done, total);
                        }
                        this.ResetCancelTimer();
                    });
                    using (await SendAsync(req, HttpCompletionOption.ResponseContentRead, base.CancelToken))
                    {
                    }
                }

                Metadata metaNew = serverFolder.Clone() as Metadata;
                metaNew.Name = localFile.Name;
                metaNew.Path = serverPath;
                metaNew.Parent = serverFolder;
                metaNew.IsDir = false;
                // The size is the local file's, not a value answered by the server.
                metaNew.FileSize = total;
                return new ResultType(true, metaNew);
            }
            catch (Exception ex)
            {
                return Failure(ex);
            }
        }

        /// <summary>
        /// The PUT body: the local file, reporting the bytes sent after each chunk.
        /// </summary>
        private class ProgressContent : HttpContent
        {
            private readonly Stream source;
            private readonly long length;
            private readonly CancellationToken token;
            private readonly Action<long> report;

            public ProgressContent(Stream source, long length, CancellationToken token, Action<long> report)
            {
                this.source = source;
                this.length = length;
                this.token = token;
                this.report = report;
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                byte[] buffer = new byte[81920];
                long done = 0;
                int len;
                // The token stops both the read and the write, so a cancel ends the upload
                // mid-body.
                while ((len = await source.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                {
                    await stream.WriteAsync(buffer, 0, len, token);
                    done += len;
                    // The count is cumulative. Example: a 200000-byte file reports 81920, 163840
                    // and then 200000.
                    report(done);
                }
            }

            protected override bool TryComputeLength(out long length)
            {
                // Returning true gives the request a fixed Content-Length instead of chunked
                // transfer encoding.
                length = this.length;
                return true;
            }
        }
        #endregion

        #region ------> Stream Support
        public override IContentStreamReader GetContentStreamReader(Metadata metadata)
        {
            // The reader is handed this wrapper together with the file's metadata.
            return new WebdavStreamReader(this, metadata);
        }

        public override async Task<ResultType> LoadStreamableURLForFileAsync(Metadata meta)
        {
            ResultType rt = new ResultType();
            await Task.Run(()=>
            {
                // The URL always points at the local player server on the loopback address; meta
                // is not used to build it.
                var url = string.Format("http://127.0.0.1:{0}/webdav", GlobalConst.HTTP_SERVER_PORT_FOR_PLAYER);
                rt = new ResultType(true, url);
            });
            return rt;
        }

        public override Task<ResultType> GetThumbnailBitmapAsync(Metadata serverFile, string saveToPath)
        {
            // The server makes no thumbnails; ThumbnailUtil builds them from the file's bytes.
            return Task.FromResult(new ResultType(false));
        }
        #endregion
    }
}
