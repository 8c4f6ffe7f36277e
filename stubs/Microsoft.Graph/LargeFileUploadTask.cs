// Stand-in for the Microsoft.Graph v4 SDK (not restorable here), written for this project: the chunked upload
// OneDriveWrapper runs over an upload session. It reads the stream in slices of maxSliceSize, appends each slice to
// the session's partial file in the local drive, reports the bytes sent so far, and finishes the item at the end.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    public class LargeFileUploadTask<T>
    {
        private readonly UploadSession session;
        private readonly Stream uploadStream;
        private readonly int maxSliceSize;

        public LargeFileUploadTask(UploadSession uploadSession, Stream uploadStream, int maxSliceSize = 5 * 1024 * 1024, GraphServiceClient baseClient = null)
        {
            session = uploadSession;
            this.uploadStream = uploadStream;
            this.maxSliceSize = maxSliceSize;
        }

        public Task<UploadResult<T>> UploadAsync(IProgress<long> progress = null)
        {
            return Task.Run(() =>
            {
                try
                {
                    byte[] slice = new byte[maxSliceSize];
                    long sent = 0;
                    while (true)
                    {
                        int filled = 0;
                        while (filled < slice.Length)
                        {
                            int rd = uploadStream.Read(slice, filled, slice.Length - filled);
                            if (rd <= 0)
                            {
                                break;
                            }
                            filled += rd;
                        }
                        if (filled == 0)
                        {
                            break;
                        }
                        LocalDrive.WriteSlice(session.UploadUrl, sent, slice, filled);
                        sent += filled;
                        if (progress != null)
                        {
                            progress.Report(sent);
                        }
                        if (filled < slice.Length)
                        {
                            break;
                        }
                    }
                    UploadResult<T> result = new UploadResult<T>();
                    result.ItemResponse = (T)(object)LocalDrive.FinishUpload(session.UploadUrl);
                    return result;
                }
                catch
                {
                    LocalDrive.CancelUpload(session.UploadUrl);
                    throw;
                }
            });
        }
    }
}
