// Stand-in for the Microsoft.Graph v4 SDK (not restorable here), written for this project: the model classes
// OneDriveWrapper reads and writes, with only the properties it uses.
using System;
using System.Collections.Generic;

namespace Microsoft.Graph
{
    public class User
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Mail { get; set; }
    }

    public class DriveItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public long? Size { get; set; }
        public string ETag { get; set; }
        public DateTimeOffset? CreatedDateTime { get; set; }
        public DateTimeOffset? LastModifiedDateTime { get; set; }
        public Folder Folder { get; set; }
        public FileSystemInfo FileSystemInfo { get; set; }
        public ItemReference ParentReference { get; set; }
        public IDictionary<string, object> AdditionalData { get; set; }
    }

    public class Folder
    {
    }

    public class FileSystemInfo
    {
        public DateTimeOffset? CreatedDateTime { get; set; }
        public DateTimeOffset? LastModifiedDateTime { get; set; }
    }

    public class ItemReference
    {
        public string Id { get; set; }
        public string Path { get; set; }
    }

    public class Thumbnail
    {
        public string Url { get; set; }
    }

    public class DriveItemUploadableProperties
    {
        public string ODataType { get; set; }
        public IDictionary<string, object> AdditionalData { get; set; }
    }

    public class UploadSession
    {
        public string UploadUrl { get; set; }
        public DateTimeOffset? ExpirationDateTime { get; set; }
    }

    public class UploadResult<T>
    {
        public T ItemResponse { get; set; }

        /// <summary>
        /// UploadSucceeded is true here only when ItemResponse is set, and this stub has no
        /// Location property; the SDK's UploadResult also counts a returned Location as success.
        /// </summary>
        public bool UploadSucceeded
        {
            get { return ItemResponse != null; }
        }
    }

    public interface IDriveItemChildrenCollectionPage : IList<DriveItem>
    {
        IDriveItemChildrenCollectionRequest NextPageRequest { get; }
    }

    public interface IDriveSearchCollectionPage : IList<DriveItem>
    {
        IDriveSearchRequest NextPageRequest { get; }
    }

    internal class DriveItemChildrenCollectionPage : List<DriveItem>, IDriveItemChildrenCollectionPage
    {
        public IDriveItemChildrenCollectionRequest NextPageRequest { get; set; }
    }

    internal class DriveSearchCollectionPage : List<DriveItem>, IDriveSearchCollectionPage
    {
        public IDriveSearchRequest NextPageRequest { get; set; }
    }
}
