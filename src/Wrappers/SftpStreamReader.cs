/*
 * Reads a remote file's content in chunks over SFTP for IContentStreamReader callers. The first
 * ReadSomeData call borrows a client from SftpConnPool.SharedPool and opens a read stream on
 * meta.Path; reads that follow on continue from curpos, and a read at another position seeks
 * first. Close cancels a pending read, closes the stream and disconnects the client instead of
 * returning it, and a later read reopens everything. Errors are logged and reported as a null
 * result.
 */
using Tallenia.DAO.Model;
using Tallenia.Utils;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using System;
using System.Threading;

namespace Tallenia.Wrappers
{
    class SftpStreamReader : IContentStreamReader
    {
        SftpWrapper wrapper;
        Metadata meta;

        SftpClient sftp = null;
        SftpFileStream rstream = null;
        /// <summary>
        /// Stream offset after the last read; a fromPos equal to it needs no seek.
        /// </summary>
        long curpos = 0;
        CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        public SftpStreamReader(SftpWrapper wrapper, Metadata meta)
        {
            this.wrapper = wrapper;
            this.meta = meta;
            curpos = 0;
        }

        /// <summary>
        /// Close runs from the finalizer too, so an abandoned reader still disconnects its client.
        /// </summary>
        ~SftpStreamReader()
        {
            this.Close();
        }

        public long ContentLength()
        {
            // The length comes from the metadata, not from the remote file.
            return meta.FileSize;
        }

        private void InitConn()
        {
            try
            {
                this.cancellationTokenSource = new CancellationTokenSource();
                this.sftp = SftpConnPool.SharedPool().GetClient(wrapper.serverInfo);
            }
            catch (Exception ex)
            {
                // With sftp left null, the OpenRead that follows throws, and ReadSomeData's catch
                // returns null.
                this.sftp = null;
                CommonUtil.LogDebug(ex);
            }
        }

        public void Close()
        {
            try
            {
                if(this.cancellationTokenSource != null)
                {
                    this.cancellationTokenSource.Cancel();
                }

                if (rstream != null)
                {
                    rstream.Close();
                }

                if (sftp != null)
                {
                    // The client is disconnected rather than passed to ReturnClient, so it never
                    // goes back to the pool.
                    sftp.Disconnect();
                }
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
            }
            finally
            {
                // Resetting these sends the next ReadSomeData down the reopen path.
                sftp = null;
                curpos = 0;
                rstream = null;
            }
        }

        public byte[] ReadSomeData(long fromPos, long maxReadCount)
        {
            try
            {
                CancellationToken token = this.cancellationTokenSource.Token;
                // After reading 4096 bytes from 0, fromPos 4096 reads on directly, while fromPos 0
                // seeks back first.
                if (sftp == null || fromPos != curpos)
                {
                    if (rstream == null)
                    {
                        this.InitConn();
                        // InitConn made a new source, so the token of a closed reader is replaced.
                        token = this.cancellationTokenSource.Token;
                        rstream = sftp.OpenRead(meta.Path);
                    }
                    
                    rstream.Seek(fromPos, System.IO.SeekOrigin.Begin);
                    curpos = fromPos;
                    if (token.IsCancellationRequested)
                    {
                        return null;
                    }
                }
                
                byte[] contentdata = new byte[maxReadCount];
                // The read is awaited through Result, so this call blocks; it may return fewer
                // bytes than asked, and 0 at end of file.
                int readcount = rstream.ReadAsync(contentdata, 0, contentdata.Length, token).Result;

                curpos += readcount;

                if (token.IsCancellationRequested)
                {
                    return null;
                }
                
                // Short reads are trimmed to an array of exactly readcount bytes; asking for 8192
                // with 1000 bytes left returns 1000.
                if (readcount != contentdata.Length)
                {
                    byte[] newdata = new byte[readcount];
                    Array.ConstrainedCopy(contentdata, 0, newdata, 0, readcount);
                    return newdata;
                }

                return contentdata;

            }
            catch (Exception ex)
            {
                // Any failure, a cancelled read included, closes the reader so that the next call
                // reconnects.
                this.Close();
                CommonUtil.LogDebug(ex);
                return null;
            }
        }
    }
}
