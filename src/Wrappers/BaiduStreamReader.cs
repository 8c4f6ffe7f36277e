using System;
namespace Tallenia.Wrappers
{
    /// <summary>
    /// Custom implementation to read stream from memory
    /// </summary>
    /// <remarks>
    /// Used for baidu cloud m3u8, because FFmpeg++ did not work for the original URL from api server
    /// </remarks>
    class BaiduStreamReader : IContentStreamReader
    {
        /// <summary>
        /// The byte buffer and its lock are static, so every instance shares one playlist;
        /// constructing a new reader or calling Close on any instance empties it for all.
        /// </summary>
        private static readonly object oplock = new object();
        private static byte[] contents;
        public BaiduStreamReader()
        {
            contents = new byte[0];
        }
        public static void SetContents(string m3u8Content)
        {
            lock (oplock)
            {
                contents = System.Text.Encoding.UTF8.GetBytes(m3u8Content);
            }
        }
        /// <summary>
        /// Close the arrays in memory
        /// </summary>
        public void Close()
        {
            lock (oplock)
            {
                contents = new byte[0];
            }
        }
        /// <summary>
        /// Read some data from memory
        /// </summary>
        /// <param name="fromPos">Offset of the start</param>
        /// <param name="maxReadCount">Length to read</param>
        /// <returns>Actual bytes read</returns>
        public byte[] ReadSomeData(long fromPos, long maxReadCount)
        {
            lock (oplock)
            {
                // A start at or past the end gives an empty array instead of throwing.
                if (fromPos >= contents.Length)
                {
                    return new byte[0];
                }
                // Clamps the read to the bytes left: with 10 bytes, fromPos 8 and maxReadCount 5
                // this returns 2 bytes.
                int readCount = (int)Math.Min(contents.Length - fromPos, maxReadCount);
                byte[] ret = new byte[readCount];
                Array.ConstrainedCopy(contents, (int)fromPos, ret, 0, readCount);
                return ret;
            }
        }
        /// <summary>
        /// Get total length of the stream
        /// </summary>
        /// <returns>Total Length</returns>
        public long ContentLength()
        {
            return contents.Length;
        }
    }
}
