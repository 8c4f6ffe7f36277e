/*
 * Models a favorite entry. It either stands for a built-in place (Nearby Drop, Synced) or wraps a
 * folder's Metadata. It supplies a display name and an icon, chosen from the type or by matching
 * well-known local folders. It also keeps a small string dictionary of extra properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using Tallenia.Utils;

namespace Tallenia.DAO.Model
{
    /// <summary>
    /// Explicit numbers tie each type to a fixed integer, whatever the declaration order.
    /// </summary>
    public enum FavoriteType
    {
        NearbyDrop = 0,
        Synced = 1,
        Desktop = 2,
        Home = 3,
        Downloads = 4,
        Documents = 5,
        Pictures = 6,
        Folder = 7,
        // Never stored: DBManager leaves server favorites out by this type.
        Server = 8
    }

    public class Favorite
    {
        public long FavoriteID { get; set; }
        /// <summary>
        /// NearbyDrop and Synced have fixed English names. Every other type takes the folder name
        /// from Metadata, so those favorites need Metadata set.
        /// </summary>
        public string Name
        {
            get
            {
                if (Type == FavoriteType.NearbyDrop)
                {
                    return "Nearby Drop";
                }
                if (Type == FavoriteType.Synced)
                {
                    return "Synced";
                }
                return this.Metadata.Name;
            }
        }
        public string ServerID { get; set; }
        public ServerInfo ServerInfo { get; set; }
        public ProtocolType ProtocolType { get; set; }
        public Metadata Metadata { get; set; }
        public long SortID { get; set; }
        public FavoriteType Type { get; set; }
        /// <summary>
        /// Builds a new BitmapImage on each read. Type is tested first; only when it does not match
        /// does MatchLocalPath compare the folder path, in the order Home, Desktop, Downloads,
        /// Documents, Pictures. So a Folder favorite whose path is the desktop still gets the
        /// desktop icon. Anything unmatched gets the plain folder icon.
        /// </summary>
        public ImageSource Icon
        {
            get
            {
                ImageSource img;
                if (Type == FavoriteType.NearbyDrop)
                {
                    img = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Images/favorite_nearby.png", UriKind.RelativeOrAbsolute));
                }
                else if (Type == FavoriteType.Synced)
                {
                    img = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Images/favorite_synced.png", UriKind.RelativeOrAbsolute));
                }
                else if (Type == FavoriteType.Home || this.MatchLocalPath(PathUtil.HomeFolderPath()))
                {
                    img = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Images/favorite_home.png", UriKind.RelativeOrAbsolute));
                }
                else if (Type == FavoriteType.Desktop || this.MatchLocalPath(PathUtil.DesktopFolderPath()))
                {
                    img = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Images/favorite_desktop.png", UriKind.RelativeOrAbsolute));
                }
                else if (Type == FavoriteType.Downloads || this.MatchLocalPath(PathUtil.DownloadFolderPath()))
                {
                    img = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Images/favorite_downloads.png", UriKind.RelativeOrAbsolute));
                }
                else if (Type == FavoriteType.Documents || this.MatchLocalPath(PathUtil.DocumentsFolderPath()))
                {
                    img = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Images/favorite_documents.png", UriKind.RelativeOrAbsolute));
                }
                else if (Type == FavoriteType.Pictures || this.MatchLocalPath(PathUtil.PicturesFolderPath()))
                {
                    img = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Images/favorite_pictures.png", UriKind.RelativeOrAbsolute));
                }
                else
                {
                    img = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Images/folder_small.png", UriKind.RelativeOrAbsolute));
                }
                return img;
            }
        }
        private bool MatchLocalPath(string path)
        {
            if (this.Metadata == null)
            {
                return false;
            }
            if (!this.Metadata.ServerID.Equals(ServerInfo.LocalServerID))
            {
                return false;
            }

            return this.Metadata.Path.Equals(path);
        }

        public Dictionary<string, string> Props
        {
            get { return props; }
        }
        private Dictionary<string, string> props = new Dictionary<string, string>();
        /// <summary>
        /// Returns null for a missing key. A null key makes ContainsKey throw, and the catch turns
        /// that into null as well.
        /// </summary>
        public string GetPropValue(string key)
        {
            string val;
            try
            {
                if (!props.ContainsKey(key))
                {
                    return null;
                }
                val = props[key];
            }
            catch
            {
                val = null;
            }

            return val;
        }
        /// <summary>
        /// Inserts or overwrites, so setting an existing key replaces its value where Add would
        /// throw.
        /// </summary>
        public void SetPropValue(string key, string value)
        {
            if (props.ContainsKey(key))
            {
                props[key] = value;
            }
            else
            {
                props.Add(key, value);
            }
        }
        /// <summary>
        /// Removing a key that is not present does nothing.
        /// </summary>
        public void RemovePropValue(string key)
        {
            props.Remove(key);
        }
    }
}
