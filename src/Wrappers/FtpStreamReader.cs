/*
 * Reads a file from an FTP server in pieces at given offsets and keeps one open read stream
 * between calls. A read that continues where the last one ended reuses that stream. Any other
 * offset, or having no connection yet, closes everything, takes a client from the shared pool,
 * connects it if needed and opens a new binary stream at the offset. Async FluentFTP calls are
 * waited on synchronously, and Close, which the finalizer also calls, cancels them and resets the
 * state.
 */
using FluentFTP;
using Microsoft.Win32.SafeHandles;
using Tallenia.DAO.Model;
using Tallenia.Utils;
using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace Tallenia.Wrappers
{
    class FtpStreamReader : IContentStreamReader
    {
        private FtpWrapper wrapper;
        private Metadata meta;
        private FtpClient ftp;
        CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        Stream rstream;
        /// <summary>
        /// Offset the open stream will read from next; ReadSomeData compares it with fromPos to
        /// decide whether the stream can be reused.
        /// </summary>
        long curpos;

        public FtpStreamReader(FtpWrapper wrapper, Metadata meta)
        {
            this.wrapper = wrapper;
            this.meta = meta;
            curpos = 0; 
        }
        ~FtpStreamReader()
        {
            Close();
        }
        public long ContentLength()
        {
            // The length comes from the stored metadata, not from the server.
            return meta.FileSize;
        }

        private void InitConn()
        {
            try
            {
                // A new token source is created because Close cancels the previous one.
                cancellationTokenSource = new CancellationTokenSource();
                this.ftp = FtpConnPool.SharedPool().GetClient(wrapper.serverInfo);
                // Blocks until connected. On failure ftp is set to null, and the read that follows
                // throws and is handled in ReadSomeData. A pooled client is already connected:
                // connecting it again would keep its cached transfer type, which the new session
                // does not have.
                if (!this.ftp.IsConnected)
                {
                    this.ftp.ConnectAsync(cancellationTokenSource.Token).Wait();
                }

            }
            catch (Exception e)
            {
                ftp = null;
                Tallenia.Utils.CommonUtil.LogDebug(e);

            }

        }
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
                if (ftp != null)
                {
                    ftp.Disconnect();
                }
            }
            catch (Exception e)
            {
                Tallenia.Utils.CommonUtil.LogDebug(e);

            }
            finally
            {
                ftp = null;
                curpos = 0;
                rstream = null;
            }
        }

        /// <summary>
        /// Returns up to maxReadCount bytes starting at fromPos, a shorter array near the end of
        /// the file, or null on cancellation or error.
        /// </summary>
        public byte[] ReadSomeData(long fromPos, long maxReadCount)
        {
            CancellationToken token ;
            try
            {
                if (ftp == null || fromPos != curpos)
                {
                    if(ftp != null)
                    {
                        this.Close();
                    }
                    InitConn();
                    token = cancellationTokenSource.Token;
                    rstream = ftp.OpenReadAsync(meta.Path, FtpDataType.Binary, fromPos, false, token).Result;
                    curpos = fromPos;
                    if (token.IsCancellationRequested)
                    {
                        return null;
                    }
                }

                token = cancellationTokenSource.Token;

                // A buffer of maxReadCount bytes is allocated on every call. A short read is
                // copied into an array of the exact length: 1000 asked and 300 read gives a
                // 300-byte array.
                byte[] buffer = new byte[maxReadCount];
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
                else
                {
                    return buffer;
                }
            }
            catch (Exception ex)
            {
                // On error the connection is dropped and curpos reset, so the next call reconnects
                // and reopens the stream.
                Close();
                Tallenia.Utils.CommonUtil.LogDebug(ex);
            }
            return null;
        }
    }
}
