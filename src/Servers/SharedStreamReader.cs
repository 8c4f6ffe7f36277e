/*
 * Wraps the content stream reader that the wrapper gives for one metadata entry, serializing reads
 * and closing under one lock. Reads turn exceptions into null, and closing is pushed to a
 * background thread so the caller never blocks on it.
 */
using Tallenia.Utils;
using Tallenia.Wrappers;
using System;

namespace Tallenia.Servers
{
    public class SharedStreamReader
    {
        DAO.Model.Metadata meta;
        Wrappers.IWrapper wrapper;
        Wrappers.IContentStreamReader reader;
        private readonly object oplock = new object();

        public SharedStreamReader(Wrappers.IWrapper wrapper, DAO.Model.Metadata meta)
        {
            this.wrapper = wrapper;
            this.meta = meta;
            // The reader is obtained once here; if it is null, Close does nothing, ReadSomeData
            // returns null and ContentLength returns 0.
            reader = wrapper.GetContentStreamReader(meta);
        }

        public void Close()
        {
            if (reader != null)
            {
                // The background close takes the same lock as ReadSomeData, so a read already in
                // progress finishes before the reader closes; close errors are dropped.
                ThreadUtil.RunOnBackgroundThread(() =>
                {
                    try
                    {
                        lock (oplock)
                        {
                            reader.Close();
                        }
                    }
                    catch { }
                });
            }
        }

        public Byte[] ReadSomeData(long frompos, long maxReadCnt)
        {
            if (reader == null) return null;
            lock (oplock)
            {
                try
                {
                    return reader.ReadSomeData(frompos, maxReadCnt);
                }catch (Exception e) { CommonUtil.LogDebug(e); }
                return null;
            }
        }

        public long ContentLength()
        {
            if (reader == null) return 0;
            return reader.ContentLength();
        }
    }
}
