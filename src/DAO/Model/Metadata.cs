/*
 * Describes one file or folder on any supported storage, local or remote. From it the class
 * derives the strings and images a file list shows: display name with or without extension, size
 * and date text, type label, tooltip, thumbnail and sync status icon. Several values read
 * application settings at access time, so they follow the current settings. GenerateLocalMetadata
 * builds an instance from the local file system, and LocalCacheMeta maps a remote item to its
 * local cache copy.
 */
using System;
using System.Windows.Media;
using Tallenia.FileTransfer.Sync;
using Tallenia.Utils;
using Tallenia.Wrappers;

namespace Tallenia.DAO.Model
{
    public class Metadata : ICloneable
    {
        /// <summary>
        /// Placeholders shown when a size or date has no meaningful value.
        /// </summary>
        private static readonly string NO_SIZE = "--";
        private static readonly string NO_DATE = "--";
        private static readonly string HIDDEN_FILE_PREFIX = ".";

        public string Name { get; set; }
        /// <summary>
        /// Folders always keep their full name. For files with extensions hidden, only the last dot
        /// counts and a dot at position 0 is ignored. So "report.final.pdf" shows as
        /// "report.final", while ".gitignore" stays whole.
        /// </summary>
        public string NameForDisplay
        {
            get
            {
                if (IsDir)
                {
                    return Name;
                }

                if (Properties.Settings.Default.ShowFileExtension)
                {
                    return Name;
                }
                string name = Name;
                int lastPoint = name.LastIndexOf(".");
                if (lastPoint > 0)
                {
                    return name.Substring(0, lastPoint);
                }

                return name;
            }
        }
        public string FileUploadId { get; set; }
        /// <summary>
        /// All three widths follow the ThumbViewImageWidth setting. With 120, the grid image is
        /// 120, the list image 60 (integer division) and the panel 140.
        /// </summary>
        public int ItemImageWidthForGrid => Properties.Settings.Default.ThumbViewImageWidth;

        public int ItemImageWidthForList => Properties.Settings.Default.ThumbViewImageWidth / 2;

        public int ItemPanelWidth => Properties.Settings.Default.ThumbViewImageWidth + 20;

        private string _path = "";
        public string Path
        {
            get
            {
                // S3 folders are keys ending in a slash, so a folder path "photos" reads as
                // "photos/". The stored value is not changed, and a path that already ends in a
                // slash is returned as is.
                if (this.ProtocolType == ProtocolType.S3 && IsDir && !_path.EndsWith("/"))
                {
                    return _path + "/";
                }
                return _path;
            }
            set { _path = value; }
        }
        public string SharedDriveID { get; set; }
        public string MimeType { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastModifiedTime { get; set; }
        public string ReadableLastModifiedTime
        {
            get
            {
                long time = LastModifiedTime.Ticks;
                // Default ticks (0) and this exact 1970-01-01 08:00 value both mean no date and
                // show as "--". Any other time uses DateTime.ToString in the current culture's
                // format.
                long nullTime = new DateTime(1970, 01, 01, 08, 00, 00).Ticks;
                if (time <= 0 || time == nullTime)
                {
                    return NO_DATE;
                }
                return LastModifiedTime.ToString();
            }
        }
        public long FileSize { get; set; }

        public bool IsDir { get; set; }
        private bool hidden = false;
        /// <summary>
        /// A name starting with a dot is hidden whatever the flag says; the flag only adds items
        /// that do not start with a dot.
        /// </summary>
        public bool IsHidden
        {
            get
            {
                if (this.Name.StartsWith(HIDDEN_FILE_PREFIX))
                {
                    return true;
                }

                return hidden;
            }
            set
            {
                hidden = value;
            }
        }
        public bool IsLink { get; set; }

        public string ServerID { get; set; }
        public ProtocolType ProtocolType { get; set; }
        public Metadata Parent { get; set; }
        public string ParentNotes { get; set; }
        public string ETag { get; set; }
        public string S3Region { get; set; }

        /// <summary>
        /// Local items return this same instance. Others get a new Metadata carrying only the name,
        /// the folder flag and CacheUtil's cache path. Its ProtocolType is the enum default Local
        /// and its ServerID stays null.
        /// </summary>
        public Metadata LocalCacheMeta
        {
            get
            {
                if (this.ProtocolType == ProtocolType.Local)
                {
                    return this;
                }
                return new Metadata
                {
                    Name = this.Name,
                    Path = CacheUtil.CachePath(this, false),
                    IsDir = this.IsDir,
                };
            }
        }
        public string ThumbLink { get; set; }
        /// <summary>
        /// Most protocols show the path. OneDrive shows ParentNotes with its "/drive/root:" prefix
        /// removed: "/drive/root:/Docs" gives "/Docs", and a bare prefix gives null. A OneDrive
        /// item without ParentNotes, and any protocol not listed here, has no tooltip.
        /// </summary>
        public string Tooltip
        {
            get
            {
                if (this.ProtocolType == ProtocolType.Local)
                {
                    return this.Path;
                }
                else if (this.ProtocolType == ProtocolType.SMB)
                {
                    return this.Path;
                }
                else if (this.ProtocolType == ProtocolType.FTP)
                {
                    return this.Path;
                }
                else if (this.ProtocolType == ProtocolType.SFTP)
                {
                    return this.Path;
                }
                else if (this.ProtocolType == ProtocolType.Dropbox)
                {
                    return this.Path;
                }
                else if (this.ProtocolType == ProtocolType.WebDAV || this.ProtocolType == ProtocolType.OwnCloud)
                {
                    return this.Path;
                }
                else if (this.ProtocolType == ProtocolType.Baidu)
                {
                    return this.Path;
                }
                else if (this.ProtocolType == ProtocolType.OneDrive)
                {
                    if (this.ParentNotes != null)
                    {
                        if (this.ParentNotes.StartsWith("/drive/root:"))
                        {
                            string path = this.ParentNotes.Substring("/drive/root:".Length);
                            if (string.IsNullOrWhiteSpace(path))
                            {
                                return null;
                            }
                            else
                            {
                                return path;
                            }
                        }
                        else
                        {
                            return this.ParentNotes;
                        }
                    }
                }
                else if (this.ProtocolType == ProtocolType.S3)
                {
                    return this.Path;
                }
                else if (this.ProtocolType == ProtocolType.Nfs)
                {
                    return this.Path;
                }

                return null;
            }
        }

        public string Fsid { get; set; }

        public ImageSource Thumbnail
        {
            get
            {
                return ThumbnailUtil.Instance().FetchThumbnailWithoutGenerating(this);
            }
        }
        /// <summary>
        /// Folders show "--"; files are formatted by CommonUtil.PrettySize.
        /// </summary>
        public string ReadableFileSize
        {
            get
            {
                if (IsDir)
                {
                    return NO_SIZE;
                }
                return CommonUtil.PrettySize(FileSize);
            }
        }
        /// <summary>
        /// A link is labelled as a link even when it is a folder. For files, only the last
        /// extension counts, without its dot and in upper case: "archive.tar.gz" gives "GZ". A file
        /// with no extension falls back to the localized music_player_artist_unknown string.
        /// </summary>
        public string Type
        {
            get
            {
                string type;
                if (IsLink)
                {
                    type = LocalizationUtil.GetString("type_link");
                }
                else if (IsDir)
                {
                    type = LocalizationUtil.GetString("folder");
                }
                else
                {
                    type = System.IO.Path.GetExtension(Name);
                    if (string.IsNullOrEmpty(type))
                    {
                        type = LocalizationUtil.GetString("music_player_artist_unknown");
                    }
                    else
                    {
                        type = type.Replace(".", "").ToUpper();
                    }
                }
                return type;
            }
        }

        public SyncInfo SyncInfo { get; set; }
        public System.Windows.Visibility StatusImageVisibility
        {
            get
            {
                if (SyncInfo == null)
                {
                    return System.Windows.Visibility.Collapsed;
                }
                return System.Windows.Visibility.Visible;
            }
        }
        public ImageSource StatusImage
        {
            get
            {
                // When SyncInfo is null there is no status image; StatusImageVisibility also
                // collapses the image in that case.
                string filename = null;
                if (SyncInfo != null)
                {
                    // Success uses the success icon, and Failure and Cancelled share the failure
                    // icon. Every other status shows the plain sync icon.
                    switch (SyncInfo.status)
                    {
                        case SyncInfo.SyncStatus.Success:
                            {
                                filename = "sync_success.png";
                                break;
                            }
                        case SyncInfo.SyncStatus.Failure:
                        case SyncInfo.SyncStatus.Cancelled:
                            {
                                filename = "sync_failure.png";
                                break;
                            }
                        default:
                            {
                                filename = "sync.png";
                                break;
                            }
                    }
                }
                if (filename == null)
                {
                    return null;
                }
                return new System.Windows.Media.Imaging.BitmapImage(new Uri("/Tallenia;component/Resources/Images/" + filename, UriKind.RelativeOrAbsolute));
            }
        }

        /// <summary>
        /// MemberwiseClone is shallow: the copy shares Parent, SyncInfo and every other reference
        /// held by the original.
        /// </summary>
        public virtual object Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Builds local Metadata stamped with the local server ID. Only existing files are read
        /// from disk. Folders and missing files keep zero size and default times, which
        /// ReadableLastModifiedTime shows as "--".
        /// </summary>
        public static Metadata GenerateLocalMetadata(string filePath, bool isDir)
        {
            Metadata metadata = new Metadata();
            metadata.Name = PathUtil.GetLastPathComponent(filePath);
            metadata.Path = filePath;
            metadata.IsDir = isDir;
            metadata.ProtocolType = ProtocolType.Local;
            metadata.ServerID = ServerInfo.LocalServerID;
            if (!isDir)
            {
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(filePath);
                if (fileInfo.Exists)
                {
                    metadata.LastModifiedTime = fileInfo.LastWriteTime;
                    metadata.CreationTime = fileInfo.CreationTime;
                    metadata.FileSize = fileInfo.Length;
                }
            }
            return metadata;
        }
    }
}
