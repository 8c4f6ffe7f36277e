using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Tallenia.Wrappers.Utils
{
    /// <summary>
    /// Copies one local file to another path in chunks, reporting progress after each chunk.
    /// </summary>
    static class LocalFileCopy
    {
        private const int BUFFER_SIZE = 1024 * 1024;

        /// <summary>
        /// Overwrites toPath. A cancel stops the copy, removes the partial target and gives
        /// ResultType(false); an error gives ResultType(false, exception).
        /// </summary>
        public static Task<ResultType> CopyAsync(string fromPath, string toPath, CancellationToken token, ProgressCallback progress)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (token.IsCancellationRequested)
                    {
                        return new ResultType(false);
                    }
                    bool cancelled = false;
                    using (FileStream src = new FileStream(fromPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (FileStream dst = new FileStream(toPath, FileMode.Create, FileAccess.Write))
                    {
                        long total = src.Length;
                        long done = 0;
                        byte[] buffer = new byte[BUFFER_SIZE];
                        int len;
                        while (!(cancelled = token.IsCancellationRequested) && (len = src.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            dst.Write(buffer, 0, len);
                            done += len;
                            if (progress != null)
                            {
                                progress(done, total);
                            }
                        }
                    }
                    if (cancelled)
                    {
                        File.Delete(toPath);
                        return new ResultType(false);
                    }
                    // Keeps the source's modified time, as a copy in Explorer does.
                    File.SetLastWriteTime(toPath, File.GetLastWriteTime(fromPath));
                    return new ResultType(true);
                }
                catch (Exception ex)
                {
                    return new ResultType(false, ex);
                }
            });
        }
    }
}
