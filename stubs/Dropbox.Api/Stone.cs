// Stand-in for the Dropbox.Api SDK (not served here), written for this project: only the members
// DropboxWrapper calls, working on a local folder. This file: the download response.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Dropbox.Api.Stone
{
    public interface IDownloadResponse<TResponse> : IDisposable
    {
        Task<Stream> GetContentAsStreamAsync();

        Task<byte[]> GetContentAsByteArrayAsync();
    }

    internal sealed class DownloadResponse<TResponse> : IDownloadResponse<TResponse>
    {
        private readonly Stream content;

        internal DownloadResponse(Stream content)
        {
            this.content = content;
        }

        public Task<Stream> GetContentAsStreamAsync()
        {
            return Task.FromResult(content);
        }

        public async Task<byte[]> GetContentAsByteArrayAsync()
        {
            using (var mem = new MemoryStream())
            {
                await content.CopyToAsync(mem);
                return mem.ToArray();
            }
        }

        public void Dispose()
        {
            content.Dispose();
        }
    }
}
