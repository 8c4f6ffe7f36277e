using Tallenia.DAO.Model;
using Tallenia.Utils;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace Tallenia.Wrappers
{
    /// <summary>
    /// Reads a remote WebDAV file in pieces, keeping one open GET response (Range from the start
    /// position to the end) as long as reads stay in sequence. A read at any other position closes
    /// it and sends a new ranged GET at that offset.
    /// </summary>
    class WebdavStreamReader : IContentStreamReader
    {
        private WebdavWrapper wrapper;
        private Metadata meta;
        CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        HttpResponseMessage response;
        Stream rstream;
        long curpos;

        public WebdavStreamReader(WebdavWrapper wrapper, Metadata meta)
        {
            this.wrapper = wrapper;
            this.meta = meta;
            curpos = 0;
        }

        /// <summary>
        /// The finalizer calls Close so that the response is released if the caller never closed
        /// it.
        /// </summary>
        ~WebdavStreamReader()
        {
            Close();
        }

        public long ContentLength()
        {
            return meta.FileSize;
        }

        /// <summary>
        /// Cancels pending I/O and releases the response. The fields are always reset, so the next
        /// read sends a new request at the requested offset.
        /// </summary>
        public void Close()
        {
            try
            {
                if (cancellationTokenSource != null)
                {
                    cancellationTokenSource.Cancel();
                }
                if (rstream != null)
                {
                    rstream.Close();
                }
                if (response != null)
                {
                    response.Dispose();
                }
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
            }
            finally
            {
                response = null;
                rstream = null;
                curpos = 0;
            }
        }

        public byte[] ReadSomeData(long fromPos, long maxReadCount)
        {
            CancellationToken token;
            try
            {
                if (rstream == null || fromPos != curpos)
                {
                    if (rstream != null)
                    {
                        this.Close();
                    }
                    cancellationTokenSource = new CancellationTokenSource();
                    token = cancellationTokenSource.Token;
                    HttpRequestMessage req = wrapper.NewRequest(HttpMethod.Get, meta.Path, false);
                    req.Headers.Range = new RangeHeaderValue(fromPos, null);
                    response = wrapper.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, token).Result;
                    // A server that ignores Range answers 200 with the file from its first byte.
                    if (fromPos > 0 && response.StatusCode != HttpStatusCode.PartialContent)
                    {
                        throw new IOException("The server does not support ranged reads.");
                    }
                    rstream = response.Content.ReadAsStream(token);
                    curpos = fromPos;
                }

                token = cancellationTokenSource.Token;

                byte[] buffer = new byte[maxReadCount];
                // One read may return fewer bytes than asked; 0 at end of file gives an empty
                // array.
                int len = rstream.ReadAsync(buffer, 0, buffer.Length, token).Result;
                curpos += len;
                if (token.IsCancellationRequested)
                {
                    return null;
                }
                if (len != buffer.Length)
                {
                    byte[] buf = new byte[len];
                    Array.ConstrainedCopy(buffer, 0, buf, 0, len);
                    return buf;
                }
                return buffer;
            }
            catch (Exception ex)
            {
                // After any failure, the reader resets and returns null. The next call sends a new
                // request.
                Close();
                CommonUtil.LogDebug(ex);
            }
            return null;
        }
    }
}
