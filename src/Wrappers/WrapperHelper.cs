using Tallenia.DAO;
using Tallenia.DAO.Model;

namespace Tallenia.Wrappers
{
    public static class WrapperHelper
    {
        /// <summary>
        /// A new wrapper for the server's protocol on every call (a wrapper, once cancelled, stays cancelled),
        /// or null for a protocol no wrapper serves.
        /// </summary>
        public static IWrapper GetWrapper(ServerInfo si)
        {
            if (si == null)
            {
                return null;
            }
            switch (si.ProtocolType)
            {
                case ProtocolType.Local: return new LocalWrapper(si);
                case ProtocolType.Dropbox: return new DropboxWrapper(si);
                case ProtocolType.GoogleDrive: return new GoogleDriveWrapper(si);
                case ProtocolType.SMB: return new SmbWrapper(si);
                case ProtocolType.OneDrive: return new OneDriveWrapper(si);
                case ProtocolType.Box: return new BoxWrapper(si);
                case ProtocolType.WebDAV:
                case ProtocolType.OwnCloud: return new WebdavWrapper(si);
                case ProtocolType.FTP: return new FtpWrapper(si);
                case ProtocolType.SFTP: return new SftpWrapper(si);
                case ProtocolType.Baidu: return new BaiduWrapper(si);
                case ProtocolType.S3: return new S3Wrapper(si);
                case ProtocolType.Nfs: return new NfsWrapper(si);
                case ProtocolType.Aliyun: return new AliyunWrapper(si);
                default: return null;
            }
        }

        /// <summary>
        /// The wrapper for a saved server; null or "LOCAL" is the local server.
        /// </summary>
        public static IWrapper GetWrapper(string serverID)
        {
            return GetWrapper(ServerInfoDAO.GetServerInfoFromServerID(serverID));
        }
    }
}
