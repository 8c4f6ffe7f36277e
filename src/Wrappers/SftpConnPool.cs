/*
 * Keeps one shared pool of connected SFTP clients, grouped by server login, so callers borrow a
 * client with GetClient and hand it back with ReturnClient instead of reconnecting for each
 * operation. GetClient first prunes the list for the login's key, dropping clients that are
 * disconnected or past their ExpiredTime, then lends the first one left or opens a new connection
 * by password or by key file. Key file logins go through PreparePrivateKeyFile, which turns a
 * PuTTY-format key into a cached converted copy before PrivateKeyFile reads it. A returned client
 * gets a fresh 60-second deadline, and ClearPool disconnects and forgets every pooled client.
 */
using Tallenia.DAO.Model;
using Tallenia.NativeLib;
using Tallenia.Utils;
using Tallenia.Wrappers.Utils;
using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using File = System.IO.File;

namespace Tallenia.Wrappers
{
    /// <summary>
    /// An SFTP client with a pool deadline. An idle client past ExpiredTime is disconnected and
    /// discarded instead of being reused.
    /// </summary>
    public class SftpClientEx : SftpClient
    {
        /// <summary>
        /// Deadline after which GetClient disconnects this client and drops it from the pool; it is
        /// set to creation or return time plus 60 seconds.
        /// </summary>
        public DateTime ExpiredTime;

        public SftpClientEx(ConnectionInfo connectionInfo)
            : base(connectionInfo)
        {
        }

        public SftpClientEx(string host, int port, string user, string pass)
            : base(host, port, user, pass)
        {
        }
    }

    /// <summary>
    /// Each Hashtable value is a List&lt;SftpClient&gt; of idle clients stored under Key(si); a
    /// client that has been lent out is not in any list until it is returned.
    /// </summary>
    class SftpConnPool
    {
        private static SftpConnPool _shared = null;
        private Hashtable pool = null;
        /// <summary>
        /// Creates the single instance on the first call; later calls return the same object.
        /// </summary>
        public static SftpConnPool SharedPool()
        {
            if (_shared == null)
            {
                _shared = new SftpConnPool();
            }

            return _shared;
        }

        private SftpConnPool()
        {
            this.pool = new Hashtable();
        }

        /// <summary>
        /// Disconnects each client that is still connected in every list, then empties the table,
        /// so the next GetClient opens new connections.
        /// </summary>
        public void ClearPool()
        {
            foreach (string key in pool.Keys)
            {
                List<SftpClient> list = pool[key] as List<SftpClient>;
                foreach (SftpClient ftp in list)
                {
                    if (!ftp.IsConnected) continue;
                    ftp.Disconnect();
                }
            }

            pool.Clear();
        }

        /// <summary>
        /// Returns null for a null si. A lent client is removed from its list, so the caller owns
        /// it until ReturnClient puts it back.
        /// </summary>
        public SftpClient GetClient(ServerInfo si)
        {
            if (si == null) return null;
            DateTime now = DateTime.Now;
            string key = Key(si);
            SftpClient ftp = null;
            if (pool.ContainsKey(key))
            {
                (pool[key] as List<SftpClient>).RemoveAll(delegate (SftpClient fc) 
                {if(!fc.IsConnected) {return true;} 
                    // Pruning comes before the choice: a disconnected client is dropped, and an
                    // expired one is disconnected and dropped, with Disconnect errors ignored
                    // because the client is discarded anyway. The cast needs every pooled client
                    // to be an SftpClientEx.
                    if(now > ((SftpClientEx)fc).ExpiredTime){try{fc.Disconnect();}catch{ }return true;}
                    return false;
                }
                );
                List<SftpClient> list = pool[key] as List<SftpClient>;
                if (list != null)
                {
                    if (list.Count > 0)
                    {
                        // The first idle client is taken and removed so that no other caller gets
                        // the same one.
                        ftp = list[0];
                        list.Remove(ftp);
                    }
                }
            }

            if (ftp == null)
            {
                try
                {
                    if(si.SftpLoginType == SftpLoginType.Keyfile)
                    {
                        // An empty or missing key path fails with the localized key-or-password
                        // message before any connection attempt.
                        if (string.IsNullOrWhiteSpace(si.SftpKeyfilePath) || !File.Exists(si.SftpKeyfilePath))
                        {
                            throw new Exception(LocalizationUtil.GetString("folder_list_wrong_private_key_or_password"));
                        }
                        
                        // The returned path may be a converted cached copy, the original path, an
                        // empty string, or null after an error; PrivateKeyFile reads it using
                        // Password as the passphrase.
                        string path = PreparePrivateKeyFile(si);
                        // Port 0 is replaced by the SSH default 22 and written back into si, so
                        // later Key(si) calls use 22.
                        if (si.Port == 0) si.Port = 22;
                        PrivateKeyFile pkfile = new PrivateKeyFile(path, si.Password);

                        // Keys whose HostKey name is "ssh-rsa" pass through RsaSha256Util before
                        // and after the connection info is built; other keys are used as read.
                        if(pkfile != null && pkfile.HostKey != null && "ssh-rsa".Equals(pkfile.HostKey.Name))
                        {
                            RsaSha256Util.ConvertToKeyWithSha256Signature(pkfile);
                            PrivateKeyConnectionInfo pkf = new PrivateKeyConnectionInfo(si.Host, si.Port, si.UserName, pkfile);
                            RsaSha256Util.SetupConnection(pkf);

                            ftp = new SftpClientEx(pkf);
                        }
                        else
                        {
                            ftp = new SftpClientEx(new PrivateKeyConnectionInfo(si.Host, si.Port, si.UserName, pkfile));
                        }
                    }
                    else
                    {
                        if(si.Port == 0) si.Port = 22;
                        ftp = new SftpClientEx(si.Host, si.Port, si.UserName, si.Password);
                    }

                    ((SftpClientEx)ftp).ExpiredTime = now + TimeSpan.FromSeconds(60);
                    // A 32 * 1024 = 32768-byte buffer, and 30000 ms = 30 s allowed for each SFTP
                    // operation.
                    ftp.BufferSize = 32 * 1024;
                    ftp.OperationTimeout = TimeSpan.FromMilliseconds(30000);
                    // The file name encoding chosen in the connection dialog.
                    if (CommonUtil.IsNotEmpty(si.ServerEncodingName))
                    {
                        // GetEncoding throws for an unknown name, and that exception reaches the
                        // catch below and is rethrown.
                        ftp.ConnectionInfo.Encoding = Encoding.GetEncoding(si.ServerEncodingName);
                    }
                    // Connect runs last, so every setting above is in place for the handshake.
                    ftp.Connect();
                }
                catch (Exception ex)
                {
                    CommonUtil.LogDebug(ex);
                    // An unreadable key file gets the same localized message as a missing one; any
                    // other exception is rethrown after logging.
                    if("Invalid private key file.".Equals(ex.Message))
                    {
                        throw new Exception(LocalizationUtil.GetString("folder_list_wrong_private_key_or_password"));
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }

            return ftp;
        }

        /// <summary>
        /// Returns the original path when the file's first line does not start with "PuTTY".
        /// Otherwise it returns a converted copy in the cache folder, or the copied .ppk if
        /// conversion fails. Returns "" when the file is missing and null on any exception.
        /// </summary>
        private string PreparePrivateKeyFile(ServerInfo serverInfo)
        {
            string passwordfile = null;
            try
            {
                if (!File.Exists(serverInfo.SftpKeyfilePath) ) return "";

                StreamReader sr = new StreamReader(serverInfo.SftpKeyfilePath);
                string firstline = sr.ReadLine();
                sr.Close();

                // An empty file gives a null first line; the exception that follows is caught
                // below and null is returned.
                if (!firstline.StartsWith("PuTTY")) return serverInfo.SftpKeyfilePath;

                string cacheFolder = PathUtil.CacheFolder;
                // Cache files are named by ServerID, so each server keeps one copied .ppk and one
                // converted .opk.
                string cacheOriginalKeyfilePath = cacheFolder + "\\" + serverInfo.ServerID + ".ppk";
                string newKeyfilePath = cacheFolder + "\\" + serverInfo.ServerID + ".opk";

                DateTime keyfileWriteTime = File.GetLastWriteTime(serverInfo.SftpKeyfilePath);
                // The cached conversion is reused only when the copy matches the source's
                // last-write time and size and the .opk exists.
                if (File.Exists(cacheOriginalKeyfilePath) &&
                    keyfileWriteTime.Equals(File.GetLastWriteTime(cacheOriginalKeyfilePath)) &&
                    CommonUtil.GetFileSize(serverInfo.SftpKeyfilePath) == CommonUtil.GetFileSize(cacheOriginalKeyfilePath) &&
                    File.Exists(newKeyfilePath))
                {
                    return newKeyfilePath;
                }

                // Stale cache files are removed first because File.Copy without overwrite throws
                // if the target exists.
                CommonUtil.DeleteFileQuietly(cacheOriginalKeyfilePath);
                CommonUtil.DeleteFileQuietly(newKeyfilePath);

                File.Copy(serverInfo.SftpKeyfilePath, cacheOriginalKeyfilePath);
                string result = cacheOriginalKeyfilePath;

                // The passphrase is handed to the converter through a temporary file, which is
                // deleted when this method leaves, also on an error.
                passwordfile = cacheFolder + "\\" + serverInfo.ServerID + ".pass";
                CommonUtil.DeleteFileQuietly(passwordfile);

                // A null password becomes "" both in the file and in si, so the later
                // PrivateKeyFile call gets the same value.
                if (serverInfo.Password == null) serverInfo.Password = "";
                StreamWriter swm = new StreamWriter(passwordfile);
                swm.Write(serverInfo.Password);
                swm.Close();
                // The converted file is used only if the converter reports success and the file
                // exists; otherwise partial output is deleted and the copied .ppk path is
                // returned.
                if(Conn.ConvertToSSHKey(cacheOriginalKeyfilePath, newKeyfilePath, passwordfile) && File.Exists(newKeyfilePath))
                {
                    result = newKeyfilePath;
                }
                else
                {
                    CommonUtil.DeleteFileQuietly(newKeyfilePath);
                }

                return result;
            }
            catch(Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return null;
            }            
            finally
            {
                CommonUtil.DeleteFileQuietly(passwordfile);
            }
        }

        /// <summary>
        /// Puts a borrowed client back under si's key with a fresh 60-second deadline, creating the
        /// list on the first return. Null arguments or a disconnected client are ignored, so such a
        /// client is not pooled.
        /// </summary>
        public void ReturnClient(ServerInfo si, SftpClient ftp)
        {
            if (ftp == null || si == null || !ftp.IsConnected)
            {
                return;
            }

            string key = Key(si);
            ((SftpClientEx)ftp).ExpiredTime = DateTime.Now + TimeSpan.FromSeconds(60);
            if (pool.ContainsKey(key))
            {
                List<SftpClient> list = pool[key] as List<SftpClient>;
                list.Add(ftp);
            }
            else
            {
                List<SftpClient> list = new List<SftpClient>();
                list.Add(ftp);
                pool.Add(key, list);
            }
        }

        /// <summary>
        /// Joins host, port, user name and password with dashes and Base64-encodes the UTF-8 bytes,
        /// so clients are shared only between identical logins; host h, port 22, user u and
        /// password p give "h-22-u-p" before encoding.
        /// </summary>
        private String Key(ServerInfo si)
        {
            String key = String.Format("{0}-{1}-{2}-{3}", si.Host, si.Port, si.UserName, si.Password);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(key));
        }
    }
}
