/*
 * Keeps connected FTP clients for reuse, grouped per server and login. GetClient hands out a
 * pooled client when one is still connected and unexpired, and otherwise builds a new, unconnected
 * client configured from the ServerInfo. ReturnClient puts a connected client back with a fresh
 * 60-second lifetime. ClearPool disconnects and drops everything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FluentFTP;
using Tallenia.DAO.Model;
using Tallenia.Utils;

namespace Tallenia.Wrappers
{
    /// <summary>
    /// FtpClient with an idle deadline; every client the pool creates is of this type, which the
    /// casts in GetClient and ReturnClient depend on.
    /// </summary>
    public class FtpClientEx : FtpClient
    {
        /// <summary>
        /// The deadline after which a pooled client is disconnected and discarded instead of
        /// reused.
        /// </summary>
        public DateTime ExpiredTime;

        public FtpClientEx(string host, int port, string user, string pass)
            : base(host, port, user, pass)
        {
        }
    }

    class FtpConnPool
    {
        /// <summary>
        /// Created on first use by SharedPool; all callers share this one instance.
        /// </summary>
        private static FtpConnPool _shared = null;
        /// <summary>
        /// Maps the Key string of a server to a List&lt;FtpClient&gt; of idle clients for it.
        /// </summary>
        private Hashtable pool = null;

        public static FtpConnPool SharedPool()
        {
            if (_shared == null)
            {
                _shared = new FtpConnPool();
            }
            return _shared;
        }

        private FtpConnPool()
        {
            pool = new Hashtable();
        }

        /// <summary>
        /// Disconnects every pooled client that is still connected, then removes all lists.
        /// </summary>
        public void ClearPool()
        {
            foreach (string key in pool.Keys)
            {
                List<FtpClient> fclist = pool[key] as List<FtpClient>;
                foreach (FtpClient fc in fclist)
                {
                    if (fc.IsConnected)
                    {
                        fc.Disconnect();
                    }
                }
            }
            pool.Clear();
        }

        /// <summary>
        /// A returned client belongs to the caller alone until it is passed to ReturnClient. A null
        /// ServerInfo yields null.
        /// </summary>
        public FtpClient GetClient(ServerInfo si)
        {
            if (si == null)
                return null;
            DateTime now = DateTime.Now;
            string si_key = Key(si);

            FtpClient ftp = null;
            if (pool.ContainsKey(si_key))
            {
                var fclist = pool[si_key] as List<FtpClient>;
                if (fclist != null)
                {
                    // Pruning runs on each request. Clients that lost their connection are
                    // dropped, and clients past their deadline are disconnected (ignoring errors)
                    // and dropped. For example, a client returned at time T and requested at T+61
                    // s is discarded.
                    fclist.RemoveAll((fc) =>
                    {
                        if (fc.IsConnected == false)
                            return true;
                        if (now > ((FtpClientEx)fc).ExpiredTime)
                        {
                            try
                            {
                                fc.Disconnect();
                            }
                            catch { }
                            return true;
                        }
                        return false;
                    });
                    // The first remaining client is taken out of the list, so no other caller gets
                    // the same connection.
                    if (fclist.Count > 0)
                    {
                        ftp = fclist[0];
                        fclist.Remove(ftp);
                    }
                }
            }
            if (ftp == null)
            {
                // A new client gets a 60-second deadline and is not connected here. Its encryption
                // mode follows FtpProtocolType, and any other value leaves the library default.
                ftp = new FtpClientEx(si.Host, si.Port, si.UserName, si.Password);
                ((FtpClientEx)ftp).ExpiredTime = now + TimeSpan.FromSeconds(60);
                if (si.FtpProtocolType == FtpProtocolType.Plain)
                {
                    ftp.EncryptionMode = FtpEncryptionMode.None;
                }
                else if (si.FtpProtocolType == FtpProtocolType.ExplicitIfAvailable)
                {
                    ftp.EncryptionMode = FtpEncryptionMode.Auto;
                }
                else if (si.FtpProtocolType == FtpProtocolType.Explicit)
                {
                    ftp.EncryptionMode = FtpEncryptionMode.Explicit;
                }
                else if (si.FtpProtocolType == FtpProtocolType.Implicit)
                {
                    ftp.EncryptionMode = FtpEncryptionMode.Implicit;
                }
                // The transfer mode and the encoding chosen in the connection dialog.
                if (si.FtpActiveMode)
                {
                    ftp.DataConnectionType = FtpDataConnectionType.AutoActive;
                }
                if (CommonUtil.IsNotEmpty(si.ServerEncodingName))
                {
                    ftp.Encoding = System.Text.Encoding.GetEncoding(si.ServerEncodingName);
                }
                // FluentFTP 33's buffered TLS data stream stalls before the end of a download.
                ftp.SslBuffering = FtpsBuffering.Off;
                // A certificate that fails validation is accepted once the user has chosen to
                // trust it (FolderPickerWindow sets BYPASS_UNTRUST_CERTIFICATE).
                ftp.ValidateCertificate += (control, e) =>
                {
                    e.Accept = e.PolicyErrors == System.Net.Security.SslPolicyErrors.None
                        || si.GetBoolPropValue(GlobalConst.BYPASS_UNTRUST_CERTIFICATE);
                };
            }
            return ftp;
        }

        /// <summary>
        /// Only connected clients are pooled; null arguments or a dropped connection mean the
        /// client is simply not kept.
        /// </summary>
        public void ReturnClient(ServerInfo si, FtpClient ftp)
        {
            if (ftp == null || si == null || ftp.IsConnected == false)
                return;

            string si_key = Key(si);
            FtpClientEx extFtp = ftp as FtpClientEx;
            // Returning restarts the 60-second idle deadline, so the time counts from the last
            // use.
            extFtp.ExpiredTime = DateTime.Now + TimeSpan.FromSeconds(60);
            if (pool.ContainsKey(si_key))
            {
                (pool[si_key] as List<FtpClient>).Add(ftp);
            }
            else
            {
                var newList = new List<FtpClient>();
                newList.Add(ftp);
                pool.Add(si_key, newList);
            }
        }

        /// <summary>
        /// The key combines host, port, user name and password, Base64-encoded, so each distinct
        /// login to a server gets its own list of clients.
        /// </summary>
        private string Key(ServerInfo si)
        {
            var plain = string.Format("{0}-{1}-{2}-{3}", si.Host, si.Port, si.UserName, si.Password);
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(plain));
        }
    }
}
