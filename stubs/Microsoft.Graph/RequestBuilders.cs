// Stand-in for the Microsoft.Graph v4 SDK (not restorable here), written for this project: the request builders
// OneDriveWrapper walks (Me, Drive, Root, Items[id], Children, Content, ItemWithPath, CreateUploadSession,
// Thumbnails, Search). A builder only names an item: a base id ("root" or an item id) plus an optional path below it.
namespace Microsoft.Graph
{
    public class UserRequestBuilder
    {
        private readonly GraphServiceClient client;
        private readonly string url;

        internal UserRequestBuilder(GraphServiceClient client, string url)
        {
            this.client = client;
            this.url = url;
        }

        public DriveRequestBuilder Drive
        {
            get { return new DriveRequestBuilder(client, url + "/drive"); }
        }

        public UserRequest Request()
        {
            return new UserRequest(client, url);
        }
    }

    public class DriveRequestBuilder
    {
        private readonly GraphServiceClient client;
        private readonly string url;

        internal DriveRequestBuilder(GraphServiceClient client, string url)
        {
            this.client = client;
            this.url = url;
        }

        public DriveItemRequestBuilder Root
        {
            // The URL built along the chain only reaches the auth provider. The item is found
            // through the base id (LocalDrive.RootId here) and the sub-path, whereas the SDK
            // builders carry nothing but the URL.
            get { return new DriveItemRequestBuilder(client, LocalDrive.RootId, null, url + "/root"); }
        }

        public DriveItemsCollectionRequestBuilder Items
        {
            get { return new DriveItemsCollectionRequestBuilder(client, url + "/items"); }
        }

        public DriveSearchRequestBuilder Search(string q)
        {
            return new DriveSearchRequestBuilder(client, q, url + "/search(q='" + q + "')");
        }
    }

    public class DriveItemsCollectionRequestBuilder
    {
        private readonly GraphServiceClient client;
        private readonly string url;

        internal DriveItemsCollectionRequestBuilder(GraphServiceClient client, string url)
        {
            this.client = client;
            this.url = url;
        }

        public DriveItemRequestBuilder this[string id]
        {
            get { return new DriveItemRequestBuilder(client, id, null, url + "/" + id); }
        }
    }

    public class DriveItemRequestBuilder
    {
        private readonly GraphServiceClient client;
        private readonly string url;
        internal readonly string BaseId;
        internal readonly string SubPath;

        internal DriveItemRequestBuilder(GraphServiceClient client, string baseId, string subPath, string url)
        {
            this.client = client;
            this.url = url;
            BaseId = baseId;
            SubPath = subPath;
        }

        public DriveItemChildrenCollectionRequestBuilder Children
        {
            get { return new DriveItemChildrenCollectionRequestBuilder(client, this, url + "/children"); }
        }

        public DriveItemContentRequestBuilder Content
        {
            get { return new DriveItemContentRequestBuilder(client, this, url + "/content"); }
        }

        public DriveItemThumbnailsCollectionRequestBuilder Thumbnails
        {
            get { return new DriveItemThumbnailsCollectionRequestBuilder(client, this, url + "/thumbnails"); }
        }

        public DriveItemRequestBuilder ItemWithPath(string path)
        {
            return new DriveItemRequestBuilder(client, BaseId, LocalDrive.Combine(SubPath, path), url + ":/" + path + ":");
        }

        public DriveItemCreateUploadSessionRequestBuilder CreateUploadSession(DriveItemUploadableProperties item = null)
        {
            return new DriveItemCreateUploadSessionRequestBuilder(client, this, item, url + "/createUploadSession");
        }

        public DriveItemRequest Request()
        {
            return new DriveItemRequest(client, this, url);
        }
    }

    public class DriveItemChildrenCollectionRequestBuilder
    {
        private readonly GraphServiceClient client;
        private readonly DriveItemRequestBuilder parent;
        private readonly string url;

        internal DriveItemChildrenCollectionRequestBuilder(GraphServiceClient client, DriveItemRequestBuilder parent, string url)
        {
            this.client = client;
            this.parent = parent;
            this.url = url;
        }

        // The child is named by its name under the parent.
        public DriveItemRequestBuilder this[string name]
        {
            // The SDK's indexer takes a child item id and only appends it to the URL. This stub
            // instead resolves the argument as a name below the parent's base id and sub-path.
            get { return new DriveItemRequestBuilder(client, parent.BaseId, LocalDrive.Combine(parent.SubPath, name), url + "/" + name); }
        }

        public IDriveItemChildrenCollectionRequest Request()
        {
            return new DriveItemChildrenCollectionRequest(client, parent, url, 0);
        }
    }

    public class DriveItemContentRequestBuilder
    {
        private readonly GraphServiceClient client;
        private readonly DriveItemRequestBuilder item;
        private readonly string url;

        internal DriveItemContentRequestBuilder(GraphServiceClient client, DriveItemRequestBuilder item, string url)
        {
            this.client = client;
            this.item = item;
            this.url = url;
        }

        public DriveItemContentRequest Request()
        {
            return new DriveItemContentRequest(client, item, url);
        }
    }

    public class DriveItemCreateUploadSessionRequestBuilder
    {
        private readonly GraphServiceClient client;
        private readonly DriveItemRequestBuilder item;
        private readonly DriveItemUploadableProperties properties;
        private readonly string url;

        internal DriveItemCreateUploadSessionRequestBuilder(GraphServiceClient client, DriveItemRequestBuilder item, DriveItemUploadableProperties properties, string url)
        {
            this.client = client;
            this.item = item;
            this.properties = properties;
            this.url = url;
        }

        public DriveItemCreateUploadSessionRequest Request()
        {
            return new DriveItemCreateUploadSessionRequest(client, item, properties, url);
        }
    }

    public class DriveItemThumbnailsCollectionRequestBuilder
    {
        private readonly GraphServiceClient client;
        private readonly DriveItemRequestBuilder item;
        private readonly string url;

        internal DriveItemThumbnailsCollectionRequestBuilder(GraphServiceClient client, DriveItemRequestBuilder item, string url)
        {
            this.client = client;
            this.item = item;
            this.url = url;
        }

        public ThumbnailSetRequestBuilder this[string id]
        {
            // The set id, and the size in the next builder, only lengthen the URL.
            // ThumbnailRequest looks up the same item for every id and size, unlike the SDK, where
            // they pick which thumbnail is returned.
            get { return new ThumbnailSetRequestBuilder(client, item, url + "/" + id); }
        }
    }

    public class ThumbnailSetRequestBuilder
    {
        private readonly GraphServiceClient client;
        private readonly DriveItemRequestBuilder item;
        private readonly string url;

        internal ThumbnailSetRequestBuilder(GraphServiceClient client, DriveItemRequestBuilder item, string url)
        {
            this.client = client;
            this.item = item;
            this.url = url;
        }

        public ThumbnailRequestBuilder this[string size]
        {
            get { return new ThumbnailRequestBuilder(client, item, url + "/" + size); }
        }
    }

    public class ThumbnailRequestBuilder
    {
        private readonly GraphServiceClient client;
        private readonly DriveItemRequestBuilder item;
        private readonly string url;

        internal ThumbnailRequestBuilder(GraphServiceClient client, DriveItemRequestBuilder item, string url)
        {
            this.client = client;
            this.item = item;
            this.url = url;
        }

        public ThumbnailRequest Request()
        {
            return new ThumbnailRequest(client, item, url);
        }
    }

    public class DriveSearchRequestBuilder
    {
        private readonly GraphServiceClient client;
        private readonly string q;
        private readonly string url;

        internal DriveSearchRequestBuilder(GraphServiceClient client, string q, string url)
        {
            this.client = client;
            this.q = q;
            this.url = url;
        }

        public IDriveSearchRequest Request()
        {
            return new DriveSearchRequest(client, q, url, 0);
        }
    }
}
