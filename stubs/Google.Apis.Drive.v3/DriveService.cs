// Stand-in for the Google.Apis.Drive.v3 client (not served here), written for this project: only the
// members GoogleDriveWrapper calls, working on a local folder. This file: the service and its files
// and about resources. Each request first asks the service's credential for an access token, as the
// real client does before it sends one (a stale token is refreshed by the credential itself; no token
// is a 401), then does its work on the local drive (LocalDrive.cs) and fails as the drive would.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Download;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using Google.Apis.Upload;
using DriveFile = Google.Apis.Drive.v3.Data.File;

namespace Google.Apis.Drive.v3
{
    public class DriveService
    {
        private readonly ITokenAccess credential;

        public DriveService(BaseClientService.Initializer initializer)
        {
            // Any initializer that isn't an ITokenAccess leaves the credential null, so every
            // request fails here with 401, whereas the real client lets any configurable HTTP
            // client initializer sign its requests.
            credential = initializer.HttpClientInitializer as ITokenAccess;
            Files = new FilesResource(this);
            About = new AboutResource(this);
        }

        public class Scope
        {
            /// <summary>See, edit, create, and delete all of the user's files.</summary>
            public static string Drive = "https://www.googleapis.com/auth/drive";
        }

        public virtual FilesResource Files { get; }

        public virtual AboutResource About { get; }

        internal async Task<T> Run<T>(Func<LocalDrive, T> operation, CancellationToken cancellationToken)
        {
            string token = credential == null ? null : await credential.GetAccessTokenForRequestAsync(null, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrEmpty(token))
            {
                throw new GoogleApiException("drive", "Request is missing required authentication credential.") { HttpStatusCode = HttpStatusCode.Unauthorized };
            }
            return await Task.Run(() => LocalDrive.Use(operation), cancellationToken).ConfigureAwait(false);
        }
    }

    public abstract class DriveBaseServiceRequest<TResponse>
    {
        internal DriveBaseServiceRequest(DriveService service)
        {
            Service = service;
        }

        internal DriveService Service { get; }

        /// <summary>The fields the answer holds, e.g. "nextPageToken, files(id, name)"; "*" for all.</summary>
        public virtual string Fields { get; set; }

        public Task<TResponse> ExecuteAsync()
        {
            return ExecuteAsync(CancellationToken.None);
        }

        public Task<TResponse> ExecuteAsync(CancellationToken cancellationToken)
        {
            return Service.Run(Run, cancellationToken);
        }

        internal abstract TResponse Run(LocalDrive drive);
    }

    /// <summary>Progress of a media upload or download as the client reports it.</summary>
    internal sealed class TransferProgress : IUploadProgress, IDownloadProgress
    {
        public UploadStatus UploadStatus;
        public DownloadStatus DownloadStatus;
        public long Bytes;
        public Exception Error;

        UploadStatus IUploadProgress.Status => UploadStatus;
        long IUploadProgress.BytesSent => Bytes;
        DownloadStatus IDownloadProgress.Status => DownloadStatus;
        long IDownloadProgress.BytesDownloaded => Bytes;
        public Exception Exception => Error;
    }

    /// <summary>A file's content sent with its metadata; the client answers failures through the progress, not by throwing.</summary>
    public abstract class DriveMediaUpload
    {
        private readonly DriveService service;

        internal DriveMediaUpload(DriveService service)
        {
            this.service = service;
        }

        public virtual string Fields { get; set; }

        public event Action<IUploadProgress> ProgressChanged;

        /// <summary>The file as the drive answered, once the upload completed.</summary>
        public DriveFile ResponseBody { get; private set; }

        public Task<IUploadProgress> UploadAsync()
        {
            return UploadAsync(CancellationToken.None);
        }

        /// <summary>
        /// The whole upload runs as one local write, with no chunked or resumable session; the
        /// client's upload sends chunks of its ChunkSize and can resume, and neither exists in this
        /// stub.
        /// </summary>
        public async Task<IUploadProgress> UploadAsync(CancellationToken cancellationToken)
        {
            long sent = 0;
            try
            {
                Report(UploadStatus.Starting, 0, null);
                ResponseBody = await service.Run(drive => Write(drive, n => Report(UploadStatus.Uploading, sent = n, null), cancellationToken), cancellationToken);
                return Report(UploadStatus.Completed, sent, null);
            }
            catch (Exception ex)
            {
                IUploadProgress failed = Report(UploadStatus.Failed, sent, ex);
                if (ex is OperationCanceledException)
                {
                    throw;
                }
                return failed;
            }
        }

        private IUploadProgress Report(UploadStatus status, long bytes, Exception ex)
        {
            TransferProgress progress = new TransferProgress { UploadStatus = status, Bytes = bytes, Error = ex };
            ProgressChanged?.Invoke(progress);
            return progress;
        }

        internal abstract DriveFile Write(LocalDrive drive, Action<long> sent, CancellationToken cancellationToken);
    }

    public class FilesResource
    {
        private readonly DriveService service;

        internal FilesResource(DriveService service)
        {
            this.service = service;
        }

        /// <summary>Files found by Q ('id' in parents, name contains|= 'text', trashed = false; joined by "and"), a page at a time.</summary>
        public virtual ListRequest List()
        {
            return new ListRequest(service);
        }

        public virtual GetRequest Get(string fileId)
        {
            return new GetRequest(service, fileId);
        }

        /// <summary>A folder, or an empty file.</summary>
        public virtual CreateRequest Create(DriveFile body)
        {
            return new CreateRequest(service, body);
        }

        public virtual CreateMediaUpload Create(DriveFile body, Stream stream, string contentType)
        {
            return new CreateMediaUpload(service, body, stream, contentType);
        }

        public virtual UpdateRequest Update(DriveFile body, string fileId)
        {
            return new UpdateRequest(service, body, fileId);
        }

        public virtual UpdateMediaUpload Update(DriveFile body, string fileId, Stream stream, string contentType)
        {
            return new UpdateMediaUpload(service, body, fileId, stream, contentType);
        }

        /// <summary>Deletes for good, skipping the trash.</summary>
        public virtual DeleteRequest Delete(string fileId)
        {
            return new DeleteRequest(service, fileId);
        }

        public class ListRequest : DriveBaseServiceRequest<FileList>
        {
            internal ListRequest(DriveService service) : base(service)
            {
            }

            public virtual string Q { get; set; }

            /// <summary>1 to 1000; 100 when not set.</summary>
            public virtual int? PageSize { get; set; }

            public virtual string PageToken { get; set; }

            internal override FileList Run(LocalDrive drive)
            {
                return drive.List(Q, PageSize, PageToken, Fields);
            }
        }

        public class GetRequest : DriveBaseServiceRequest<DriveFile>
        {
            internal GetRequest(DriveService service, string fileId) : base(service)
            {
                FileId = fileId;
            }

            public virtual string FileId { get; }

            public virtual Downloader MediaDownloader { get; } = new Downloader();

            internal override DriveFile Run(LocalDrive drive)
            {
                return drive.Get(FileId, Fields);
            }

            /// <summary>The file's content into stream; failures come back in the progress.</summary>
            public virtual Task<IDownloadProgress> DownloadAsync(Stream stream, CancellationToken cancellationToken)
            {
                return Download(stream, null, cancellationToken);
            }

            /// <summary>The bytes of range (one "from-to" range) into stream.</summary>
            public virtual IDownloadProgress DownloadRange(Stream stream, RangeHeaderValue range)
            {
                // Only the first range is used. A suffix range, which has no From, is read here as
                // bytes 0 to To, whereas under HTTP it means the last To bytes of the file.
                return Download(stream, range.Ranges.First(), CancellationToken.None).GetAwaiter().GetResult();
            }

            private async Task<IDownloadProgress> Download(Stream stream, RangeItemHeaderValue range, CancellationToken cancellationToken)
            {
                long received = 0;
                try
                {
                    await Service.Run(drive => drive.Download(FileId, stream, range?.From ?? 0, range?.To,
                        n => MediaDownloader.Report(DownloadStatus.Downloading, received = n, null), cancellationToken), cancellationToken);
                    return MediaDownloader.Report(DownloadStatus.Completed, received, null);
                }
                catch (Exception ex)
                {
                    IDownloadProgress failed = MediaDownloader.Report(DownloadStatus.Failed, received, ex);
                    if (ex is OperationCanceledException)
                    {
                        throw;
                    }
                    return failed;
                }
            }

            /// <summary>
            /// Holds only the ProgressChanged event; the client's MediaDownloader also has settings
            /// such as ChunkSize, which callers can't set here.
            /// </summary>
            public class Downloader
            {
                public event Action<IDownloadProgress> ProgressChanged;

                internal IDownloadProgress Report(DownloadStatus status, long bytes, Exception ex)
                {
                    TransferProgress progress = new TransferProgress { DownloadStatus = status, Bytes = bytes, Error = ex };
                    ProgressChanged?.Invoke(progress);
                    return progress;
                }
            }
        }

        public class CreateRequest : DriveBaseServiceRequest<DriveFile>
        {
            private readonly DriveFile body;

            internal CreateRequest(DriveService service, DriveFile body) : base(service)
            {
                this.body = body;
            }

            internal override DriveFile Run(LocalDrive drive)
            {
                return drive.Create(body, null, null, null, CancellationToken.None, Fields);
            }
        }

        public class CreateMediaUpload : DriveMediaUpload
        {
            private readonly DriveFile body;
            private readonly Stream stream;
            private readonly string contentType;

            internal CreateMediaUpload(DriveService service, DriveFile body, Stream stream, string contentType) : base(service)
            {
                this.body = body;
                this.stream = stream;
                this.contentType = contentType;
            }

            internal override DriveFile Write(LocalDrive drive, Action<long> sent, CancellationToken cancellationToken)
            {
                return drive.Create(body, stream, contentType, sent, cancellationToken, Fields);
            }
        }

        public class UpdateRequest : DriveBaseServiceRequest<DriveFile>
        {
            private readonly DriveFile body;
            private readonly string fileId;

            internal UpdateRequest(DriveService service, DriveFile body, string fileId) : base(service)
            {
                this.body = body;
                this.fileId = fileId;
            }

            /// <summary>With RemoveParents (the parent the file has), moves it.</summary>
            public virtual string AddParents { get; set; }

            public virtual string RemoveParents { get; set; }

            internal override DriveFile Run(LocalDrive drive)
            {
                return drive.Update(fileId, body, AddParents, RemoveParents, null, null, null, CancellationToken.None, Fields);
            }
        }

        public class UpdateMediaUpload : DriveMediaUpload
        {
            private readonly DriveFile body;
            private readonly string fileId;
            private readonly Stream stream;
            private readonly string contentType;

            internal UpdateMediaUpload(DriveService service, DriveFile body, string fileId, Stream stream, string contentType) : base(service)
            {
                this.body = body;
                this.fileId = fileId;
                this.stream = stream;
                this.contentType = contentType;
            }

            internal override DriveFile Write(LocalDrive drive, Action<long> sent, CancellationToken cancellationToken)
            {
                return drive.Update(fileId, body, null, null, stream, contentType, sent, cancellationToken, Fields);
            }
        }

        public class DeleteRequest : DriveBaseServiceRequest<string>
        {
            private readonly string fileId;

            internal DeleteRequest(DriveService service, string fileId) : base(service)
            {
                this.fileId = fileId;
            }

            internal override string Run(LocalDrive drive)
            {
                return drive.Delete(fileId);
            }
        }
    }

    public class AboutResource
    {
        private readonly DriveService service;

        internal AboutResource(DriveService service)
        {
            this.service = service;
        }

        public virtual GetRequest Get()
        {
            return new GetRequest(service);
        }

        public class GetRequest : DriveBaseServiceRequest<About>
        {
            internal GetRequest(DriveService service) : base(service)
            {
            }

            internal override About Run(LocalDrive drive)
            {
                if (string.IsNullOrEmpty(Fields))
                {
                    throw new GoogleApiException("drive", "The 'fields' parameter is required for this method.") { HttpStatusCode = HttpStatusCode.BadRequest };
                }
                // Beyond requiring Fields, this stub ignores what it names and always answers the
                // user's name and address, whereas the drive returns only the fields asked for.
                return drive.About();
            }
        }
    }
}
