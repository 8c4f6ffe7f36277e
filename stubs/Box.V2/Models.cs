// Stand-in for the Box.V2 SDK (not served here), written for this project: only the members
// BoxWrapper calls, working on a local folder. This file: the items the drive answers with and
// the requests the callers send. Times are local times.
using System;
using System.Collections.Generic;

namespace Box.V2.Models
{
    public class BoxCollection<T>
    {
        public List<T> Entries { get; internal set; }
    }

    public class BoxItem
    {
        public string Id { get; internal set; }

        /// <summary>"file" or "folder".</summary>
        public string Type { get; internal set; }

        public string Name { get; internal set; }

        public long? Size { get; internal set; }

        public DateTime? CreatedAt { get; internal set; }

        public DateTime? ModifiedAt { get; internal set; }
    }

    public class BoxFile : BoxItem
    {
        public DateTime? ContentCreatedAt { get; internal set; }

        public DateTime? ContentModifiedAt { get; internal set; }
    }

    public class BoxFolder : BoxItem
    {
    }

    public class BoxUser
    {
        public string Id { get; internal set; }

        public string Login { get; internal set; }

        public string Name { get; internal set; }
    }
}

namespace Box.V2.Models.Request
{
    public class BoxRequestEntity
    {
        public string Id { get; set; }
    }

    public class BoxFileRequest : BoxRequestEntity
    {
        public string Name { get; set; }

        public BoxRequestEntity Parent { get; set; }

        public DateTime? ContentCreatedAt { get; set; }

        public DateTime? ContentModifiedAt { get; set; }
    }

    public class BoxFolderRequest : BoxRequestEntity
    {
        public string Name { get; set; }

        public BoxRequestEntity Parent { get; set; }
    }
}
