// Stand-in for the Dropbox.Api SDK (not served here), written for this project: only the members
// DropboxWrapper calls, working on a local folder. This file: the argument and result types of
// the file routes. The entry base class is EntryMetadata, not Metadata, so that it does not clash
// with Tallenia.DAO.Model.Metadata in DropboxWrapper.cs.
using System;
using System.Collections.Generic;

namespace Dropbox.Api.Files
{
    public abstract class EntryMetadata
    {
        /// <summary>"id:..." derived from the lower-cased path.</summary>
        public string Id { get; internal set; }

        public string Name { get; internal set; }

        /// <summary>"/a/b" as stored.</summary>
        public string PathDisplay { get; internal set; }

        public string PathLower { get; internal set; }

        public bool IsFile => this is FileMetadata;

        public bool IsFolder => this is FolderMetadata;

        public FileMetadata AsFile => (FileMetadata)this;
    }

    public class FileMetadata : EntryMetadata
    {
        /// <summary>UTC, whole seconds: the time given at upload.</summary>
        public DateTime ClientModified { get; internal set; }

        /// <summary>UTC, whole seconds.</summary>
        public DateTime ServerModified { get; internal set; }

        /// <summary>Changes with every upload.</summary>
        public string Rev { get; internal set; }

        public ulong Size { get; internal set; }
    }

    public class FolderMetadata : EntryMetadata
    {
    }

    public class ListFolderResult
    {
        public IList<EntryMetadata> Entries { get; internal set; }

        public string Cursor { get; internal set; }

        public bool HasMore { get; internal set; }
    }

    public class WriteMode
    {
        private WriteMode()
        {
        }

        public sealed class Overwrite : WriteMode
        {
            public static readonly Overwrite Instance = new Overwrite();
        }
    }

    public class CommitInfo
    {
        /// <summary>Property groups are not kept by the local drive.</summary>
        public CommitInfo(string path, WriteMode mode = null, bool autorename = false, DateTime? clientModified = null, bool mute = false,
            IEnumerable<object> propertyGroups = null, bool strictConflict = false)
        {
            Path = path;
            ClientModified = clientModified;
        }

        internal string Path { get; }

        internal DateTime? ClientModified { get; }
    }

    public class CreateFolderArg
    {
        public CreateFolderArg(string path)
        {
            Path = path;
        }

        internal string Path { get; }
    }

    public class CreateFolderResult
    {
        public FolderMetadata Metadata { get; internal set; }
    }

    public class DeleteResult
    {
        public EntryMetadata Metadata { get; internal set; }
    }

    public class RelocationResult
    {
        public EntryMetadata Metadata { get; internal set; }
    }

    public class GetTemporaryLinkResult
    {
        /// <summary>A file: URI of the stored file.</summary>
        public string Link { get; internal set; }
    }

    public class SearchMatch
    {
        public EntryMetadata Metadata { get; internal set; }
    }

    public class SearchResult
    {
        public IList<SearchMatch> Matches { get; internal set; }

        public bool More { get; internal set; }
    }

    public class UploadSessionType
    {
        private UploadSessionType()
        {
        }
    }

    public class UploadSessionStartResult
    {
        public string SessionId { get; internal set; }
    }

    public class UploadSessionCursor
    {
        public UploadSessionCursor(string sessionId, ulong offset)
        {
            SessionId = sessionId;
            Offset = offset;
        }

        internal string SessionId { get; }

        internal ulong Offset { get; }
    }

    public class ThumbnailFormat
    {
        private ThumbnailFormat()
        {
        }

        public sealed class Jpeg : ThumbnailFormat
        {
            public static readonly Jpeg Instance = new Jpeg();
        }
    }

    public class ThumbnailSize
    {
        private ThumbnailSize(uint width, uint height)
        {
            Width = width;
            Height = height;
        }

        internal uint Width { get; }

        internal uint Height { get; }

        public sealed class W128h128 : ThumbnailSize
        {
            public static readonly W128h128 Instance = new W128h128();

            private W128h128() : base(128, 128)
            {
            }
        }
    }

    public class ThumbnailMode
    {
        private ThumbnailMode()
        {
        }

        /// <summary>Scales down to fit inside the size, keeping the aspect ratio.</summary>
        public sealed class Bestfit : ThumbnailMode
        {
            public static readonly Bestfit Instance = new Bestfit();
        }
    }
}
