using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Utils;
using Tallenia.Wrappers;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Tallenia.Servers
{
    public class StreamHttpServer
    {
        /// <summary>
        /// Each is built by its static getter on the first call, and every later call returns that
        /// same object.
        /// </summary>
        private static StreamHttpServer instPlayer;
        private static StreamHttpServer instThumb;

        private HttpListener server;
        private int port;
        private Thread runningThread;
        /// <summary>
        /// Set by StopServer and read by the accept loop and by HandleRequest around each chunk
        /// read, so a running transfer ends at its next chunk boundary.
        /// </summary>
        private bool cancelHandling = false;
        /// <summary>
        /// True while a request thread is inside ReadSomeData; StopServer polls it before closing
        /// the reader. It is one flag shared by all request threads.
        /// </summary>
        private bool isReadingData = false;

        private ServerInfo serverInfo;
        private Metadata metadata;

        /// <summary>
        /// Created on the listener thread once the listener has started, and shared by every
        /// request.
        /// </summary>
        private SharedStreamReader sharedStreamReader;

        public static StreamHttpServer GetStreamHttpServerForPlayerInstance()
        {
            if (instPlayer == null)
            {
                instPlayer = new StreamHttpServer(GlobalConst.HTTP_SERVER_PORT_FOR_PLAYER);
            }

            return instPlayer;
        }

        public static StreamHttpServer GetStreamHttpServerForThumbnailInstance()
        {
            if (instThumb == null)
            {
                instThumb = new StreamHttpServer(GlobalConst.HTTP_SERVER_PORT_FOR_THUMBNAIL);
            }

            return instThumb;
        }

        private StreamHttpServer(int pt)
        {
            this.port = pt;
        }

        /// <summary>
        /// The port is the only thing that tells the two instances apart.
        /// </summary>
        public bool IsServerForThumbnail
        {
            get
            {
                return port == GlobalConst.HTTP_SERVER_PORT_FOR_THUMBNAIL;
            }
        }

        /// <summary>
        /// The listener thread reads both when it creates the reader, and HandleRequest uses
        /// metadata for the MIME type and the fallback length; StopServer clears both.
        /// </summary>
        public void SetStreamInfo(ServerInfo si, Metadata meta)
        {
            this.serverInfo = si;
            this.metadata = meta;
        }

        /// <summary>
        /// Gives an in-flight read up to 20 x 500 ms (about 10 s) to finish before closing the
        /// shared reader, then the same budget for the listener thread to leave Running; the
        /// thread ends on its own once it sees cancelHandling.
        /// </summary>
        public async Task<bool> StopServer()
        {
            if (server != null)
            {
                await Task.Run(() =>
                {
                    try
                    {
                        cancelHandling = true;

                        var max = 20;
                        var count = 0;
                        while (isReadingData && count < max)
                        {
                            Thread.Sleep(500);
                            count++;
                        }

                        sharedStreamReader.Close();

                        // Stopping the listener makes the blocked GetContext call throw, which
                        // lets the accept loop reach its cancelHandling check and return.
                        server.Stop();
                        server = null;

                        count = 0;
                        while (runningThread.ThreadState == ThreadState.Running && count < max)
                        {
                            Thread.Sleep(500);
                            count++;
                        }
                    }
                    catch (Exception ex)
                    {
                        CommonUtil.LogDebug(ex);
                    }
                    finally
                    {
                        // Cleared in finally, so a later SetStreamInfo and StartServer pair starts
                        // from fresh values even if stopping threw.
                        this.serverInfo = null;
                        this.metadata = null;
                    }
                });
            }

            // Returns true in every case; failures while stopping are only logged.
            return true;
        }

        public void StartServer()
        {
            try
            {
                // Reset so that a stopped instance can be started again.
                cancelHandling = false;
                var waitForServerStarted = new AutoResetEvent(false);
                runningThread = new System.Threading.Thread(() =>
                {
                    try
                    {
                        System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal;

                        server = new HttpListener();
                        server.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
                        server.Start();
                        // Signalled right after Start, so StartServer returns as soon as the port
                        // is listening rather than after the full wait.
                        waitForServerStarted.Set();

                        sharedStreamReader = new SharedStreamReader(WrapperHelper.GetWrapper(serverInfo), this.metadata);

                        while (true)
                        {
                            try
                            {
                                if (cancelHandling || server == null)
                                {
                                    return;
                                }

                                // Blocks until a request arrives; after StopServer this throws,
                                // the empty catch swallows it and the next pass returns on
                                // cancelHandling.
                                HttpListenerContext context = server.GetContext();
                                // Each request runs on a pool thread, so a long transfer doesn't
                                // hold up accepting the next request.
                                ThreadPool.QueueUserWorkItem(o => HandleRequest(context));
                            }
                            catch (Exception)
                            {
                                // No Message logging
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Reached when creating or starting the listener throws; in that case the
                        // start event is never set, so StartServer waits the full 2 s.
                        sharedStreamReader?.Close();
                    }
                });

                runningThread.Name = string.Format("HttpServerThread-{0}", port);
                // A background thread doesn't keep the process alive at exit.
                runningThread.IsBackground = true;
                runningThread.Start();

                waitForServerStarted.WaitOne(2000);
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug("Exception on Start Http Server" + ex.Message);
            }
        }

        /// <summary>
        /// Runs once per request on a pool thread; any exception, such as a write after the client
        /// has gone, ends the request with no log.
        /// </summary>
        private void HandleRequest(HttpListenerContext context)
        {
            try
            {
                System.Threading.Thread.CurrentThread.Name = "HandleRequest Thread";

                HttpListenerResponse response = context.Response;
                HttpListenerRequest request = context.Request;

                response.StatusCode = (int)HttpStatusCode.OK;
                // With chunked transfer no Content-Length is sent, so the size reaches the client
                // only through Content-Range.
                response.SendChunked = true;
                response.ContentType = FileTypeUtil.GetMimeType(this.metadata.Name);
                response.AddHeader("Accept-Ranges", "bytes");

                // Range(Default : 0-)
                long startPos = 0;
                // -1 marks an open end, which is later replaced by the index of the last byte.
                long endPos = -1;
                var rangeHeader = request.Headers.Get("range");
                if (CommonUtil.IsEmpty(rangeHeader))
                {
                    rangeHeader = "bytes=0-";
                }

                if (rangeHeader.StartsWith("bytes="))
                {
                    rangeHeader = rangeHeader.Substring("bytes=".Length);
                    int hIndex = rangeHeader.IndexOf('-');
                    try
                    {
                        // A range needs a start value here, so "bytes=-500" keeps startPos 0 and
                        // endPos -1 and is served as the whole file. A parse failure keeps
                        // whatever was already set, so "bytes=0-10,20-30" fails on "10,20-30" and
                        // also yields the whole file.
                        if (hIndex > 0)
                        {
                            startPos = long.Parse(rangeHeader.Substring(0, hIndex));
                            if (hIndex + 1 < rangeHeader.Length)
                            {
                                endPos = long.Parse(rangeHeader.Substring(hIndex + 1));
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // No Message logging
                    }
                }

                var fileLength = this.metadata.FileSize;

                // The reader's content length takes precedence over the metadata size whenever a
                // reader exists.
                if (sharedStreamReader != null)
                {
                    fileLength = sharedStreamReader.ContentLength();
                }

                if (startPos < 0)
                {
                    startPos = 0;
                }

                // A start at or past the end gets a 416 response with no body.
                if (startPos >= fileLength)
                {
                    response.StatusCode = (int)HttpStatusCode.RequestedRangeNotSatisfiable;
                    response.ContentType = "text / plain";
                    response.AddHeader("Content-Range", "bytes 0-0/" + fileLength);
                    response.Close();
                    return;
                }

                // An open-ended range, or one past the end, runs to the last byte. For example,
                // "bytes=100-" on a 1000-byte file gives endPos 999 and rangeLength 900.
                if (endPos < 0 || endPos >= fileLength)
                {
                    endPos = fileLength - 1;
                }

                long rangeLength = endPos - startPos + 1;

                // Covers an end that comes before the start: "bytes=500-100" gives 100-500+1 =
                // -399, clamped to 0, and the copy loop then writes nothing.
                if (rangeLength < 0)
                {
                    rangeLength = 0;
                }

                // A range that covers the whole file is answered with 200, anything shorter with
                // 206; "bytes=0-" on 1000 bytes gives rangeLength 1000 and status 200.
                if (rangeLength == fileLength)
                {
                    response.StatusCode = (int)HttpStatusCode.OK;
                }
                else
                {
                    response.StatusCode = (int)HttpStatusCode.PartialContent;
                }

                response.AddHeader("Content-Range", "bytes " + startPos + "-" + endPos + "/" + fileLength);

                try
                {
                    for (long offset = startPos; offset <= endPos;)
                    {
                        if (cancelHandling)
                        {
                            return;
                        }

                        // Reads 4 MiB per chunk, or 64 KiB for Google Drive, and trims the last
                        // chunk to end at endPos; "bytes=100-999" needs one read of 900 bytes.
                        long len = 4194304L;

                        if (serverInfo.ProtocolType == ProtocolType.GoogleDrive)
                        {
                            len = 65536L;
                        }

                        if (offset + len > endPos)
                        {
                            len = endPos - offset + 1;
                        }

                        if (cancelHandling)
                        {
                            return;
                        }

                        isReadingData = true;
                        var buff = sharedStreamReader.ReadSomeData(offset, len);
                        isReadingData = false;

                        if (cancelHandling)
                        {
                            return;
                        }

                        // A null or empty read ends the loop, and the body stops before endPos.
                        if (buff == null || buff.Length == 0)
                        {
                            break;
                        }

                        // Advances by the bytes actually returned, so after a short read the next
                        // read starts where this one ended.
                        offset += buff.Length;

                        response.OutputStream.Write(buff, 0, buff.Length);
                    }
                }
                finally
                {
                    // Closing the stream in finally ends the chunked body, also on the early
                    // cancel returns.
                    response.OutputStream.Close();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
