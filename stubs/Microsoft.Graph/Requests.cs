// Stand-in for the Microsoft.Graph v4 SDK (not restorable here), written for this project: the requests
// OneDriveWrapper sends. Each one passes its request message to the auth provider, then does the work on the
// local folder (LocalDrive). Listings and searches come in pages of PageSize items with NextPageRequest.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    /// <summary>
    /// This interface has only GetAsync and AddAsync. The SDK interface also carries query options
    /// such as Select, Expand, Top and OrderBy.
    /// </summary>
    public interface IDriveItemChildrenCollectionRequest
    {
        Task<IDriveItemChildrenCollectionPage> GetAsync(CancellationToken cancellationToken = default);
        Task<DriveItem> AddAsync(DriveItem driveItem, CancellationToken cancellationToken = default);
    }

    public interface IDriveSearchRequest
    {
        Task<IDriveSearchCollectionPage> GetAsync(CancellationToken cancellationToken = default);
    }

    public class UserRequest
    {
        private readonly GraphServiceClient client;
        private readonly string url;

        internal UserRequest(GraphServiceClient client, string url)
        {
            this.client = client;
            this.url = url;
        }

        public async Task<User> GetAsync(CancellationToken cancellationToken = default)
        {
            await client.AuthenticateAsync(HttpMethod.Get, url, cancellationToken);
            return client.Drive.GetUser();
        }
    }

    public class DriveItemRequest
    {
        private readonly GraphServiceClient client;
        private readonly DriveItemRequestBuilder item;
        private readonly string url;

        internal DriveItemRequest(GraphServiceClient client, DriveItemRequestBuilder item, string url)
        {
            this.client = client;
            this.item = item;
            this.url = url;
        }

        /// <summary>
        /// Here, as in every request in this stub, the cancellation token reaches only
        /// AuthenticateAsync. The LocalDrive call after it runs to the end regardless, while the
        /// SDK also passes the token to the HTTP send.
        /// </summary>
        public async Task<DriveItem> GetAsync(CancellationToken cancellationToken = default)
        {
            await client.AuthenticateAsync(HttpMethod.Get, url, cancellationToken);
            return client.Drive.GetItem(item.BaseId, item.SubPath);
        }

        public async Task<DriveItem> UpdateAsync(DriveItem driveItemToUpdate, CancellationToken cancellationToken = default)
        {
            await client.AuthenticateAsync(HttpMethod.Patch, url, cancellationToken);
            return client.Drive.Update(item.BaseId, item.SubPath, driveItemToUpdate);
        }

        public async Task DeleteAsync(CancellationToken cancellationToken = default)
        {
            await client.AuthenticateAsync(HttpMethod.Delete, url, cancellationToken);
            client.Drive.Delete(item.BaseId, item.SubPath);
        }
    }

    internal class DriveItemChildrenCollectionRequest : IDriveItemChildrenCollectionRequest
    {
        private readonly GraphServiceClient client;
        private readonly DriveItemRequestBuilder parent;
        private readonly string url;
        private readonly int skip;

        internal DriveItemChildrenCollectionRequest(GraphServiceClient client, DriveItemRequestBuilder parent, string url, int skip)
        {
            this.client = client;
            this.parent = parent;
            this.url = url;
            this.skip = skip;
        }

        public async Task<IDriveItemChildrenCollectionPage> GetAsync(CancellationToken cancellationToken = default)
        {
            await client.AuthenticateAsync(HttpMethod.Get, skip == 0 ? url : url + "?$skip=" + skip, cancellationToken);
            List<DriveItem> all = client.Drive.ListChildren(parent.BaseId, parent.SubPath);
            DriveItemChildrenCollectionPage page = new DriveItemChildrenCollectionPage();
            page.AddRange(all.Skip(skip).Take(LocalDrive.PageSize));
            if (skip + LocalDrive.PageSize < all.Count)
            {
                page.NextPageRequest = new DriveItemChildrenCollectionRequest(client, parent, url, skip + LocalDrive.PageSize);
            }
            return page;
        }

        public async Task<DriveItem> AddAsync(DriveItem driveItem, CancellationToken cancellationToken = default)
        {
            await client.AuthenticateAsync(HttpMethod.Post, url, cancellationToken);
            return client.Drive.CreateChild(parent.BaseId, parent.SubPath, driveItem);
        }
    }

    public class DriveItemContentRequest
    {
        private readonly GraphServiceClient client;
        private readonly DriveItemRequestBuilder item;
        private readonly string url;

        internal DriveItemContentRequest(GraphServiceClient client, DriveItemRequestBuilder item, string url)
        {
            this.client = client;
            this.item = item;
            this.url = url;
        }

        public async Task<Stream> GetAsync(CancellationToken cancellationToken = default)
        {
            await client.AuthenticateAsync(HttpMethod.Get, url, cancellationToken);
            return client.Drive.OpenContent(item.BaseId, item.SubPath);
        }

        public async Task<T> PutAsync<T>(Stream content, CancellationToken cancellationToken = default) where T : DriveItem
        {
            await client.AuthenticateAsync(HttpMethod.Put, url, cancellationToken);
            // The SDK deserializes the response as T. Here the item that WriteContent returns is
            // only cast to T.
            return (T)client.Drive.WriteContent(item.BaseId, item.SubPath, content);
        }
    }

    public class DriveItemCreateUploadSessionRequest
    {
        private readonly GraphServiceClient client;
        private readonly DriveItemRequestBuilder item;
        private readonly DriveItemUploadableProperties properties;
        private readonly string url;

        internal DriveItemCreateUploadSessionRequest(GraphServiceClient client, DriveItemRequestBuilder item, DriveItemUploadableProperties properties, string url)
        {
            this.client = client;
            this.item = item;
            this.properties = properties;
            this.url = url;
        }

        public async Task<UploadSession> PostAsync(CancellationToken cancellationToken = default)
        {
            await client.AuthenticateAsync(HttpMethod.Post, url, cancellationToken);
            return client.Drive.CreateUploadSession(item.BaseId, item.SubPath, properties);
        }
    }

    public class ThumbnailRequest
    {
        private readonly GraphServiceClient client;
        private readonly DriveItemRequestBuilder item;
        private readonly string url;

        internal ThumbnailRequest(GraphServiceClient client, DriveItemRequestBuilder item, string url)
        {
            this.client = client;
            this.item = item;
            this.url = url;
        }

        public async Task<Thumbnail> GetAsync(CancellationToken cancellationToken = default)
        {
            await client.AuthenticateAsync(HttpMethod.Get, url, cancellationToken);
            return client.Drive.GetThumbnail(item.BaseId, item.SubPath);
        }
    }

    internal class DriveSearchRequest : IDriveSearchRequest
    {
        private readonly GraphServiceClient client;
        private readonly string q;
        private readonly string url;
        private readonly int skip;

        internal DriveSearchRequest(GraphServiceClient client, string q, string url, int skip)
        {
            this.client = client;
            this.q = q;
            this.url = url;
            this.skip = skip;
        }

        public async Task<IDriveSearchCollectionPage> GetAsync(CancellationToken cancellationToken = default)
        {
            await client.AuthenticateAsync(HttpMethod.Get, skip == 0 ? url : url + "?$skip=" + skip, cancellationToken);
            List<DriveItem> all = client.Drive.Search(q);
            DriveSearchCollectionPage page = new DriveSearchCollectionPage();
            page.AddRange(all.Skip(skip).Take(LocalDrive.PageSize));
            if (skip + LocalDrive.PageSize < all.Count)
            {
                page.NextPageRequest = new DriveSearchRequest(client, q, url, skip + LocalDrive.PageSize);
            }
            return page;
        }
    }
}
