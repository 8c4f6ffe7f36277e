/*
 * Holds one configured storage connection: protocol, host, credentials and protocol-specific
 * options. Its icon is built lazily from IconType. A string dictionary holds extra properties,
 * with typed getters that turn missing or unparsable values into false or zero. LocalServerID
 * marks the local file system, and Metadata and Favorite compare against it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Tallenia.Settings;
using Tallenia.Utils;

namespace Tallenia.DAO.Model
{
    /// <summary>
    /// These numbers are explicit and unrelated to ProtocolType's: S3 is 17 here and 13 there, so
    /// the two enums cannot be cast into each other.
    /// </summary>
    public enum IconType
    {
        Unknown = 0,
        Local = 1,
        Macos = 2,
        Windows = 3,
        Linux = 4,
        Nas = 5,
        Timecapsule = 6,
        Redfish = 7,
        Ftp = 8,
        Sftp = 9,
        Webdav = 10,
        Owncloud = 11,
        GoogleDrive = 12,
        OneDrive = 13,
        Dropbox = 14,
        Box = 15,
        Baidu = 16,
        S3 = 17,
        Nfs = 18,
        Aliyun = 19,
    }

    public class ServerInfo
    {
        /// <summary>
        /// Compared with Equals against Metadata.ServerID to tell local items from remote ones.
        /// </summary>
        public static readonly string LocalServerID = "LOCAL";

        public bool IsQuickConnectServerInfo { get; set; }
        public string ServerID { get; set; }
        public string DisplayName { get; set; }
        public ProtocolType ProtocolType { get; set; }
        public string Host { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// UInt16 covers the whole TCP port range, 0 to 65535.
        /// </summary>
        public UInt16 Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool ShowAdminShares { get; set; }
        public int SortID { get; set; }

        public FtpProtocolType FtpProtocolType { get; set; }
        public bool FtpActiveMode { get; set; }

        public SftpLoginType SftpLoginType { get; set; }
        public string SftpKeyfilePath { get; set; }

        public WebdavType WebdavType { get; set; }

        public string ServerEncodingName { get; set; }

        public IconType IconType { get; set; }

        public long SyncId { get; set; }

        public string LocalDriveRootPath { get; set; }

        public long UpdateTick { get; set; }

        private System.Windows.Media.ImageSource icon;
        /// <summary>
        /// The first read builds the image from SettingUtils.IconTypeToResourceSource and caches
        /// it. Later IconType changes do not replace a cached icon. Assigning Icon does replace it,
        /// and assigning null makes the next read rebuild it.
        /// </summary>
        public System.Windows.Media.ImageSource Icon
        {
            get
            {
                if (icon != null)
                {
                    return icon;
                }

                string iconPath = SettingUtils.IconTypeToResourceSource(IconType);
                icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(iconPath, UriKind.RelativeOrAbsolute));

                return icon;
            }
            set
            {
                icon = value;
            }
        }

        #region Props
        private Dictionary<string, string> props = new Dictionary<string, string>();
        /// <summary>
        /// The setter stores the caller's dictionary itself, so later changes made through either
        /// reference are seen by both.
        /// </summary>
        public Dictionary<string, string> Props
        {
            get { return props; }
            set { props = value; }
        }

        /// <summary>
        /// Missing keys return null. A null key makes ContainsKey throw, and the catch turns that
        /// into null too.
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
        /// Matches "1", "true" or "yes" case-insensitively. Anything else, such as "0", "on", "
        /// true" with a space, or a missing key, is false.
        /// </summary>
        public bool GetBoolPropValue(string key)
        {
            bool val = false;
            string str = this.GetPropValue(key);
            if (str!=null)
            {
                str = str.ToLower();
                if (str.Equals("1") || str.Equals("true") || str.Equals("yes"))
                {
                    val = true;
                }
            }

            return val;
        }
        /// <summary>
        /// Parse failures such as "abc", "1.5" or values above int.MaxValue are swallowed and give
        /// 0, the same as a missing key; "42" gives 42.
        /// </summary>
        public int GetIntPropValue(string key)
        {
            int val = 0;
            try
            {
                string str = GetPropValue(key);
                if (str == null)
                {
                    return 0;
                }
                val = int.Parse(str);
            }
            catch (Exception)
            {
            }

            return val;
        }
        public long GetLongPropValue(string key)
        {
            long val = 0;
            try
            {
                string str = GetPropValue(key);
                if (str == null)
                {
                    return 0;
                }
                val = long.Parse(str);
            }
            catch (Exception)
            {
            }

            return val;
        }
        /// <summary>
        /// double.Parse uses the current culture, so where the decimal separator is a comma, "1.5"
        /// may fail and become 0.
        /// </summary>
        public double GetDoublePropValue(string key)
        {
            double val = 0;
            try
            {
                string str = GetPropValue(key);
                if (str == null)
                {
                    return 0;
                }
                val = double.Parse(str);
            }
            catch (Exception)
            {
            }

            return val;
        }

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
        public void RemovePropValue(string key)
        {
            props.Remove(key);
        }
        #endregion
    }
}
