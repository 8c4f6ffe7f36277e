// Stand-in for the Google.Apis.Drive.v3 client (not served here), written for this project: only the
// members GoogleDriveWrapper calls, working on a local folder. This file: the data classes.
using System;
using System.Collections.Generic;

namespace Google.Apis.Drive.v3.Data
{
    public class File
    {
        public virtual string Id { get; set; }
        public virtual string Name { get; set; }
        /// <summary>"application/vnd.google-apps.folder" for a folder.</summary>
        public virtual string MimeType { get; set; }
        /// <summary>The one parent folder's id; written on create, moved through addParents/removeParents.</summary>
        public virtual IList<string> Parents { get; set; }
        /// <summary>Bytes of a file's content; none for a folder.</summary>
        public virtual long? Size { get; set; }
        public virtual DateTimeOffset? CreatedTimeDateTimeOffset { get; set; }
        public virtual DateTimeOffset? ModifiedTimeDateTimeOffset { get; set; }
        /// <summary>Only set for a file the drive made a thumbnail of; the local drive makes none.</summary>
        public virtual string ThumbnailLink { get; set; }
    }

    public class FileList
    {
        public virtual IList<File> Files { get; set; }
        /// <summary>Null on the last page.</summary>
        public virtual string NextPageToken { get; set; }
    }

    public class About
    {
        public virtual User User { get; set; }
    }

    public class User
    {
        public virtual string DisplayName { get; set; }
        public virtual string EmailAddress { get; set; }
    }
}
