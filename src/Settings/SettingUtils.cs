/*
 * Maps a server's icon kind to a bundled WPF pack image and opens the settings dialog that matches
 * a server's protocol. IconTypeToResourceSource holds the one table of image paths, and
 * IconTypeToResourceUri wraps its result in a Uri for image loading. ShowEditServerSettings picks
 * a dialog class from the server's ProtocolType and hands it the server record, plus the icon kind
 * for every dialog except CloudSetting.
 */
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Utils;
using System;
using System.Windows;

namespace Tallenia.Settings
{
   /// <summary>
   /// Static helpers only; nothing here keeps state between calls.
   /// </summary>
   public class SettingUtils
    {
        /// <summary>
        /// Every listed IconType gets its own small image under Resources/Images/conn. Any other
        /// value, including a number cast to IconType with no matching member, falls to the
        /// default, so the result is never null.
        /// </summary>
        public static string IconTypeToResourceSource(IconType type)
        {
            string ret; 
            switch (type)
            {
                case IconType.Local:
                    ret = "pack://application:,,,/Resources/Images/conn/local_small.png";
                    break;
                case IconType.Macos:
                    ret = "pack://application:,,,/Resources/Images/conn/macos_small.png";
                    break;
                case IconType.Windows:
                    ret = "pack://application:,,,/Resources/Images/conn/windows_small.png";
                    break;
                case IconType.Linux:
                    ret = "pack://application:,,,/Resources/Images/conn/linux_small.png";
                    break;
                case IconType.Nas:
                    ret = "pack://application:,,,/Resources/Images/conn/nas_small.png";
                    break;
                case IconType.Timecapsule:
                    ret = "pack://application:,,,/Resources/Images/conn/timecapsule_small.png";
                    break;
                case IconType.Redfish:
                    ret = "pack://application:,,,/Resources/Images/conn/redfish_small.png";
                    break;
                case IconType.Ftp:
                    ret = "pack://application:,,,/Resources/Images/conn/ftp_small.png";
                    break;
                case IconType.Sftp:
                    ret = "pack://application:,,,/Resources/Images/conn/sftp_small.png";
                    break;
                case IconType.Webdav:
                    ret = "pack://application:,,,/Resources/Images/conn/webdav_small.png";
                    break;
                case IconType.Owncloud:
                    ret = "pack://application:,,,/Resources/Images/conn/owncloud_small.png";
                    break;
                case IconType.GoogleDrive:
                    ret = "pack://application:,,,/Resources/Images/conn/googledrive_small.png";
                    break;
                case IconType.OneDrive:
                    ret = "pack://application:,,,/Resources/Images/conn/onedrive_small.png";
                    break;
                case IconType.Dropbox:
                    ret = "pack://application:,,,/Resources/Images/conn/dropbox_small.png";
                    break;
                case IconType.Box:
                    ret = "pack://application:,,,/Resources/Images/conn/box_small.png";
                    break;
                case IconType.Baidu:
                    ret = "pack://application:,,,/Resources/Images/conn/baidu_small.png";
                    break;
                case IconType.S3:
                    ret = "pack://application:,,,/Resources/Images/conn/s3_small.png";
                    break;
                case IconType.Nfs:
                    ret = "pack://application:,,,/Resources/Images/conn/nfs_small.png";
                    break;
                case IconType.Aliyun:
                    ret = "pack://application:,,,/Resources/Images/conn/ali_small.png";
                    break;
                // The NAS image doubles as the fallback, so an IconType member without a case here
                // shows the NAS icon.
                default:
                    ret = "pack://application:,,,/Resources/Images/conn/nas_small.png";
                    break;
            }
            return ret;
        }
        /// <summary>
        /// Returns null instead of throwing when the string cannot be parsed, and the exception
        /// only goes to the debug log. RelativeOrAbsolute accepts the absolute pack URIs built
        /// above. Callers that pass the result on, such as the SFTP dialog setting its window icon,
        /// receive that null.
        /// </summary>
        public static Uri IconTypeToResourceUri(IconType it)
        {
            string resource = IconTypeToResourceSource(it);
            Uri ret=null;
            try
            {
                ret = new Uri(resource, UriKind.RelativeOrAbsolute);
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
            }
            return ret;
        }
        /// <summary>
        /// Opens a modal editor for an existing server and blocks until it closes. si must not be
        /// null, because its ProtocolType is read first. Setting Owner ties the dialog to the given
        /// window; the SFTP dialog casts its Owner to MainWindow so it can reload the server list
        /// after saving.
        /// </summary>
        public static void ShowEditServerSettings(ServerInfo si,Window owner)
        {
            if (si.ProtocolType == ProtocolType.SMB)
            {
                new SmbSetting(si.IconType, si) { Owner = owner }.ShowDialog();
            }
            else if (si.ProtocolType==ProtocolType.FTP)
            {
                new FtpSetting(si.IconType, si) { Owner = owner }.ShowDialog();
            }
            else if(si.ProtocolType == ProtocolType.SFTP)
            {
                new SftpSetting(si.IconType, si) { Owner = owner}.ShowDialog();
            }
            else if(si.ProtocolType == ProtocolType.WebDAV)
            {
                new WebdavSetting(si.IconType, si) { Owner = owner, }.ShowDialog();
            }
            else if (si.ProtocolType == ProtocolType.OwnCloud)
            {
                // WebDAV and OwnCloud servers share the WebDAV dialog; the icon kind passed along
                // is the only thing that differs between the two calls.
                new WebdavSetting(si.IconType, si) { Owner = owner, }.ShowDialog();
            }
            else if(si.ProtocolType == ProtocolType.S3)
            {
                new S3Setting(si.IconType, si) { Owner = owner }.ShowDialog();
            }
            else if (si.ProtocolType == ProtocolType.Nfs)
            {
                new NfsSetting(si.IconType, si) { Owner = owner }.ShowDialog();
            }
            else
            {
                // Any protocol not matched above ends up here, and this dialog gets the record
                // alone, with no separate icon kind.
                new CloudSetting(si) { Owner = owner }.ShowDialog();
            }
        }
    }
}
