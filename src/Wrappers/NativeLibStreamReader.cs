/*
 * Reads byte ranges of a remote file for playback through the native library, for SMB, SFTP, Baidu
 * and NFS servers. The first read opens a connection and a file handle for the wrapper's protocol.
 * Each read then copies the chunks the library delivers into a reused buffer and returns them as
 * one array. Close drops the connection and sets a flag that stops any read still running; the
 * next read opens a new connection. Any failure yields null rather than an exception.
 */
using Tallenia.DAO.Model;
using Tallenia.NativeLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Tallenia.Wrappers
{
    //----------------------------------
    // SMB/SFTP/Baidu/NFS StreamReader implement
    //----------------------------------
    class NativeLibStreamReader : IContentStreamReader
    {
        private long curpos;
        /// <summary>
        /// Reused by every read and cleared at its start; the starting capacity of 512 KiB avoids
        /// regrowth for reads up to that size.
        /// </summary>
        private List<byte> buf = new List<byte>(512 * 1024);

        private BaseWrapper wrapper;
        private Metadata meta;
        private Conn conn;
        private FileHandle fh;
        /// <summary>
        /// Checked inside the read callback, so a Close during a read makes the library stop at its
        /// next chunk.
        /// </summary>
        private bool cancelled;

        public NativeLibStreamReader(BaseWrapper wrapper, Metadata meta)
        {
            this.wrapper = wrapper;
            this.meta = meta;
            curpos = 0;
        }

        public long ContentLength()
        {
            return meta.FileSize;
        }

        /// <summary>
        /// Maps the server's protocol onto the native one. For any other protocol it logs and
        /// returns with conn still null, so every read returns null.
        /// </summary>
        private void InitConn()
        {
            try
            {
                Protocol protocol = Protocol.SMB;
                if (wrapper.serverInfo.ProtocolType == ProtocolType.SMB)
                {
                    protocol = Protocol.SMB;
                }
                else if (wrapper.serverInfo.ProtocolType == ProtocolType.SFTP)
                {
                    protocol = Protocol.SFTP;
                }
                else if (wrapper.serverInfo.ProtocolType == ProtocolType.Baidu)
                {
                    protocol = Protocol.BAIDU;
                }
                else if (wrapper.serverInfo.ProtocolType == ProtocolType.Nfs)
                {
                    protocol = Protocol.NFS;
                }
                else
                {
                    Tallenia.Utils.CommonUtil.LogDebug("[DEBUG] WRONG NativeLibStreamReader protocol ====>>>> Need check");
                    return;
                }

                this.conn = new Conn(protocol, wrapper.nativecfg);
                var rt = conn.OpenFile(this.meta.Path);
                // An open failure keeps the connection but leaves fh null; ReadSomeData then
                // returns null on each call without trying to open again.
                if (rt.IsError)
                {
                    Tallenia.Utils.CommonUtil.LogDebug("Failed to open remote file " + meta.Path);
                    fh = null;
                    return;
                }
                this.fh = rt.FileHandleValue;
            }
            catch(Exception ex)
            {
                this.conn = null;
                this.fh = null;
                Tallenia.Utils.CommonUtil.LogDebug(ex);
            }
        }

        /// <summary>
        /// Does nothing if no read ever opened a connection; otherwise it marks the reader
        /// cancelled before closing. The next read opens a new connection and clears the flag.
        /// </summary>
        public void Close()
        {
            if (conn == null)
            {
                return;
            }

            cancelled = true;
            try
            {
                conn.CloseFile(fh);
            }
            catch 
            { 

            }
            conn = null;
        }

        /// <summary>
        /// Returns up to maxReadCount bytes starting at fromPos, or null on error or when no data
        /// comes. For example, a read from 1000 for 4096 bytes that arrives as chunks of 1500 and
        /// 2596 returns 4096 bytes and leaves curpos at 5096.
        /// </summary>
        public unsafe byte[] ReadSomeData(long fromPos, long maxReadCount)
        {
            if (conn == null)
            {
                cancelled = false;
                InitConn();
            }

            if (conn == null || fh == null)
            {
                return null;
            }

            try
            {
                buf.Clear();
                curpos = fromPos;
                // The callback is called once per chunk; returning false tells the library to
                // stop, which happens on an empty chunk or after Close.
                var res = conn.ReadData(fh, curpos, maxReadCount, (byte* data, int length) =>
                {
                    if (length <= 0 || cancelled)
                    {
                        return false;
                    }

                    for (int i = 0; i < length; i++)
                    {
                        buf.Add(data[i]);
                    }

                    curpos+= length;
                    return true;
                });

                if (res.IsError) {
                    // Close shuts the old file handle and drops the connection, so the next call
                    // opens a new one.
                    Close();
                    return null;
                }

                if (buf == null || buf.Count <= 0)
                {
                    return null;
                }
                return buf.ToArray();
            }
            catch(Exception ex)
            {
                Tallenia.Utils.CommonUtil.LogDebug(ex);
            }

            return null;
        }
    }
}
