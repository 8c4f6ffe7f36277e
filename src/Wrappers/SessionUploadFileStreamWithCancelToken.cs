/*
 * Wraps an open FileStream so the Graph upload task can read it while honouring a cancellation
 * token. Read, Write, Seek, SetLength and Flush each check the token first and throw
 * IOException("Cancelled") when it is set, which aborts the upload in progress. The capability,
 * Length and Position members pass straight through without a check.
 */
using System.IO;
using System.Threading;

namespace Tallenia.Wrappers
{
    class SessionUploadFileStreamWithCancelToken : Stream
    {
        private CancellationToken cancellationToken;
        /// <summary>
        /// This class does not dispose the wrapped stream; the caller's using block closes it.
        /// </summary>
        private FileStream fs;

        public SessionUploadFileStreamWithCancelToken(FileStream fs, CancellationToken cancellationToken)
        {
            this.fs = fs;
            this.cancellationToken = cancellationToken;
        }

        public override bool CanRead => fs.CanRead;

        public override bool CanSeek => fs.CanSeek;

        public override bool CanWrite => fs.CanWrite;

        public override long Length => fs.Length;

        public override long Position { get => fs.Position; set => fs.Position = value; }

        public override void Flush()
        {
            if (cancellationToken.IsCancellationRequested)
            {
                throw new IOException("Cancelled");
            }
            fs.Flush();
        }

        /// <summary>
        /// The upload task reads each slice through this method, so a cancellation makes the next
        /// slice's read throw.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                throw new IOException("Cancelled");
            }            
            return fs.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                throw new IOException("Cancelled");
            }
            return fs.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                throw new IOException("Cancelled");
            }
            fs.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                throw new IOException("Cancelled");
            }
            fs.Write(buffer, offset, count);
        }
    }
}
