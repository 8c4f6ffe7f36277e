/*
 * Lists the storage protocols and the per-protocol connection options. Explicit numbers tie each
 * member to a fixed integer, with Unknown set far apart at 10000.
 */
namespace Tallenia.DAO.Model
{
    public enum ProtocolType
    {
        Local = 0,
        Dropbox = 1,
        GoogleDrive = 2,
        SMB = 3,
        OneDrive = 4,
        Box = 5,
        WebDAV = 6,
        FTP = 7,
        iXpand = 8,
        OwnCloud = 9,
        SFTP = 10,
        ExternalStorage = 11,
        Baidu = 12,
        S3 = 13,
        Nfs = 14,
        Aliyun = 15,
        Unknown = 10000
    }

    public enum FtpProtocolType
    {
        Plain = 0,
        ExplicitIfAvailable=1,
        Explicit = 2,
        Implicit = 3,
    }

    public enum SftpLoginType
    {
        Normal = 0,
        Keyfile = 1,
    }

    /// <summary>
    /// Chooses the scheme for WebDAV connections.
    /// </summary>
    public enum WebdavType
    {
        Http = 0,
        Https = 1,
    }
}
