/*
 * Keeps the user's saved server connections in step with a copy kept by a remote web service, for
 * accounts whose member level is not 0. RunSync or RunSyncIgnoreSetting checks a static running
 * flag, the member level and the auto-sync setting, then RunSyncBackgroundImpl does one pass. The
 * pass fetches the remote list, compares update ticks with local records in CalculateActions,
 * posts the resulting operations, and applies returned and local-only changes in RunLocalActions.
 * Connection payloads go both ways as DES-encrypted, Base64, URI-escaped strings keyed from the
 * account id. SignInSucc can switch auto-sync on once after sign-in when the remote list has
 * entries.
 */
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Purchase;
using Tallenia.Purchase.Response;
using Tallenia.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Tallenia.Services
{
    public class SyncConnectionService
    {
        /// <summary>
        /// Shared by every caller in the process. RunSyncBackgroundImpl sets it and clears it in
        /// its finally block, so a pass that throws still frees the next one.
        /// </summary>
        private static bool _connSyncRunning = false;

        /// <summary>
        /// Only local connections whose protocol is in this set are offered to the remote side by
        /// AllLocalServerInfosThatSupportSync.
        /// </summary>
        private static HashSet<ProtocolType> supportsProtocol = new HashSet<ProtocolType>()
        {
            ProtocolType.SMB,
            ProtocolType.FTP,
            ProtocolType.SFTP,
            ProtocolType.WebDAV,
            ProtocolType.OwnCloud,
            ProtocolType.Dropbox,
            ProtocolType.OneDrive,
            ProtocolType.Baidu,
            ProtocolType.S3,
            ProtocolType.Nfs,
            ProtocolType.Aliyun
        };

        public static async Task<bool> RunSync()
        {
            return await RunSyncIgnoreSetting(false);
        }

        /// <summary>
        /// The checks run in order: a pass already running, member level 0, then the setting.
        /// ignoreSetting skips only the setting check, so a level-0 account is still refused.
        /// </summary>
        public static async Task<bool> RunSyncIgnoreSetting(bool ignoreSetting)
        {
            // Task.Run moves the whole check and sync off the caller's thread.
            return await Task.Run(async () =>
            {
                if (_connSyncRunning)
                {
                    return false;
                }

                if (AccountUtil.MemberLevel() == 0)
                {
                    CommonUtil.LogDebug("[AutoSync] Only Pro or trail user can sync connections, ignored sync.");
                    return false;
                }

                if (!ignoreSetting && !Properties.Settings.Default.AutoSyncConnection)
                {
                    CommonUtil.LogDebug("[AutoSync] Auto sync setting disabled, ignored sync.");
                    return false;
                }

                return await RunSyncBackgroundImpl();
            });
        }

        private static async Task<bool> RunSyncBackgroundImpl()
        {
            // Tested and set in one step, so two runs started at once don't both go on.
            if (Interlocked.Exchange(ref _connSyncRunning, true))
            {
                return false;
            }
            // Declared outside the try so the finally block can reload the main windows only when
            // local records really changed.
            bool needRefresh = false;
            try
            {
                CommonUtil.LogDebug("[AutoSync] BEGIN connection sync");

                SyncConnResp resp = await FetchRemoteSyncInfos();
                if (resp == null)
                {
                    CommonUtil.LogDebug("[AutoSync]Remote server down or fetch sync info failed, direct returned:" + GlobalConst.TalleniaEndpoint);
                    return false;
                }

                // Remote entries are reduced to their ids and update ticks here. Full connection
                // data is only fetched later, through the operations sent to the server.
                long remoteLastSyncTick = resp.connSyncTick;
                List<ServerInfo> rsis = RetrieveRemoteServerInfosFromResponse(resp);
                long localLastSyncTick = SettingsInDB.Default.ConnSyncSuccTickMillsec;
                List<ServerInfo> sis = AllLocalServerInfosThatSupportSync();
                List<ServerInfo> localToBeDeleteServerInfos = new List<ServerInfo>();
                List<Dictionary<string, object>> oparr = CalculateActions(localLastSyncTick, remoteLastSyncTick, sis, rsis, localToBeDeleteServerInfos);

                // With nothing to send, only the local deletions are applied. The stored tick
                // moves forward only to a newer, non-zero remote tick, so it never goes backwards.
                if (oparr.Count == 0)
                {
                    needRefresh = RunLocalActions(localToBeDeleteServerInfos, null);
                    if (remoteLastSyncTick != 0 && remoteLastSyncTick > localLastSyncTick)
                    {
                        SettingsInDB.Default.ConnSyncSuccTickMillsec = remoteLastSyncTick;
                    }
                }
                else
                {
                    // If this post fails it returns null. No local change is made, the stored tick
                    // stays the same, and the pass still returns true.
                    SyncConnResp syncconnResp = await SyncConnectionsWithRemoteServer(oparr);
                    if (syncconnResp != null)
                    {
                        needRefresh = RunLocalActions(localToBeDeleteServerInfos, syncconnResp);
                        long dataUpdateTick = syncconnResp.connSyncTick;
                        // The stored tick is taken from the server's reply, not the local clock,
                        // so the next pass compares against the server's time base.
                        SettingsInDB.Default.ConnSyncSuccTickMillsec = dataUpdateTick;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                CommonUtil.LogError(e);
                return false;
            }
            finally
            {
                CommonUtil.LogDebug("[AutoSync] END connection sync");
                _connSyncRunning = false;
                if (needRefresh)
                {
                    WindowManager.SharedManager().ReloadAllMainWindow();
                }
            }
        }

        /// <summary>
        /// Returns null when the reply can't be parsed or reports failure. Exceptions from
        /// SendRequest are not caught here and go to the caller.
        /// </summary>
        private static async Task<SyncConnResp> FetchRemoteSyncInfos()
        {
            String content = await WebServiceUtil.SendRequest("/ws/synccheck", new Dictionary<String, String>() {
                {"uid", AccountUtil.AccountId().ToString()}
            });

            SyncConnResp resp = SyncConnResp.FromJson(content);
            if (resp == null || !resp.succ)
            {
                CommonUtil.LogDebug("[TALLENIA]synccheck error");
                return null;
            }
            return resp;
        }

        private static List<ServerInfo> RetrieveRemoteServerInfosFromResponse(SyncConnResp resp)
        {
            // A missing list is treated as empty, so a reply with no entries yields no remote
            // records.
            SyncResp[] syncArray = resp.list ?? new SyncResp[0];
            List<ServerInfo> rsis = new List<ServerInfo>();
            for (int i = 0; i < syncArray.Length; i++)
            {
                SyncResp sr = syncArray[i];
                ServerInfo si = new ServerInfo();
                si.SyncId = sr.id;
                si.ServerID = sr.sid;
                si.UpdateTick = sr.uptick;
                rsis.Add(si);
            }
            return rsis;
        }

        /// <summary>
        /// Builds one dictionary per operation, each holding "act" and "rsid", plus "uptick" and an
        /// encrypted "dt" when local data is pushed. It also fills localToBeDeleteServerInfos for
        /// the caller. Remote entries are checked first, then local ones with no remote match.
        /// </summary>
        private static List<Dictionary<string, object>> CalculateActions(long localLastSyncTick, long remoteLastSyncTick,
            List<ServerInfo> localSis, List<ServerInfo> remoteSis, List<ServerInfo> localToBeDeleteServerInfos)
        {
            List<Dictionary<string, object>> oparr = new List<Dictionary<string, object>>();

            foreach (ServerInfo rsi in remoteSis)
            {
                Dictionary<string, object> op = new Dictionary<string, object>();
                ServerInfo lsi = new ServerInfoDAO().GetRemoteServerInfoWithID(rsi.ServerID);
                if (lsi == null)
                {
                    // Only remote entries missing locally reach this test. Example: last local
                    // sync tick 1000; a remote uptick of 1500 gives R_GET_L_CRE, while 800 gives
                    // R_DEL.
                    if (rsi.UpdateTick > localLastSyncTick)
                    {
                        op.Add("act", "R_GET_L_CRE");
                        op.Add("rsid", rsi.ServerID);
                    }
                    else
                    {
                        op.Add("act", "R_DEL");
                        op.Add("rsid", rsi.ServerID);
                    }
                }
                else
                {
                    // Equal non-zero ticks mean nothing changed. If both ticks are 0, the else
                    // branch is taken and the local copy is pushed.
                    if (rsi.UpdateTick != 0 && rsi.UpdateTick == lsi.UpdateTick)
                    {
                        continue;
                    }
                    else if (rsi.UpdateTick > lsi.UpdateTick)
                    {
                        op.Add("act", "R_GET_L_UPD");
                        op.Add("rsid", rsi.ServerID);
                    }
                    else
                    {
                        op.Add("act", "R_UPD");
                        op.Add("rsid", rsi.ServerID);
                        // A local record with tick 0 is stamped with the current time and saved
                        // first, so the uptick sent matches what is stored.
                        if (lsi.UpdateTick == 0)
                        {
                            lsi.UpdateTick = DateTimeUtil.DateTimeToJavaTick(DateTime.Now);
                            ServerInfoDAO dao = new ServerInfoDAO();
                            dao.SaveOrUpdateServerInfo(lsi, CommonUtil.IsEmpty(lsi.ServerID));
                        }
                        op.Add("uptick", lsi.UpdateTick);
                        string jso = SyncConnectionJson.JsonStringFromServerInfo(lsi, AccountUtil.AccountId());
                        // If the connection can't be turned into JSON, the whole operation is
                        // dropped, even though its "act" was already added.
                        if (CommonUtil.IsEmpty(jso))
                        {
                            continue;
                        }
                        op.Add("dt", EncryptString(jso, AccountUtil.AccountId()));
                    }
                }

                if (op.Count > 0)
                {
                    oparr.Add(op);
                }
            }

            foreach (ServerInfo lsi in localSis)
            {
                ServerInfo rsi = FindServerInfoByIdInArray(lsi.ServerID, remoteSis);
                if (rsi == null)
                {
                    //if lsi.UpdateTick == 0, it means new created in local
                    if (lsi.UpdateTick != 0 && remoteLastSyncTick > lsi.UpdateTick)
                    {
                        localToBeDeleteServerInfos.Add(lsi);
                        continue;
                    }

                    Dictionary<string, object> op = new Dictionary<string, object>();
                    op.Add("act", "R_CRE");
                    op.Add("rsid", lsi.ServerID);
                    if (lsi.UpdateTick == 0)
                    {
                        lsi.UpdateTick = DateTimeUtil.DateTimeToJavaTick(DateTime.Now);
                        ServerInfoDAO dao = new ServerInfoDAO();
                        dao.SaveOrUpdateServerInfo(lsi, CommonUtil.IsEmpty(lsi.ServerID));
                    }
                    op.Add("uptick", lsi.UpdateTick);
                    string jso = SyncConnectionJson.JsonStringFromServerInfo(lsi, AccountUtil.AccountId());
                    if (CommonUtil.IsEmpty(jso))
                    {
                        continue;
                    }
                    op.Add("dt", EncryptString(jso, AccountUtil.AccountId()));
                    oparr.Add(op);
                }
            }

            return oparr;
        }

        /// <summary>
        /// The operation list is serialized to JSON, encrypted as a whole and sent with the account
        /// id. Any exception or failed reply is logged and becomes null.
        /// </summary>
        private static async Task<SyncConnResp> SyncConnectionsWithRemoteServer(List<Dictionary<string, object>> oparr)
        {
            if (oparr == null || oparr.Count <= 0)
            {
                return null;
            }
            try
            {
                string opjson = JsonConvert.SerializeObject(oparr);
                string jsoencrpted = EncryptString(opjson, AccountUtil.AccountId());
                string resp = await WebServiceUtil.SendRequest("/ws/syncconn", new Dictionary<string, string>() {
                    {"uid", AccountUtil.AccountId().ToString()}, {"param", jsoencrpted}
                });

                SyncConnResp syncconnResp = SyncConnResp.FromJson(resp);

                if (syncconnResp == null || !syncconnResp.succ)
                {
                    CommonUtil.LogDebug("[TALLENIA]syncconn error" + (syncconnResp != null ? syncconnResp.errmsg : ""));
                    return null;
                }
                return syncconnResp;

            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
                return null;
            }
        }

        /// <summary>
        /// Applies the queued deletions first, then every returned entry that carries data. Returns
        /// whether any local record was deleted, created or updated. Exceptions are re-thrown after
        /// logging.
        /// </summary>
        private static bool RunLocalActions(List<ServerInfo> localToBeDeleteServerInfos, SyncConnResp resp)
        {
            // With no reply and nothing to delete, there is no work, so the static DAO flag is
            // never touched.
            if (resp == null && localToBeDeleteServerInfos.Count <= 0)
            {
                return false;
            }

            bool hasChanged = false;
            try
            {
                // The flag is static, so it affects all ServerInfoDAO use until the finally block
                // resets it, even when an exception is thrown.
                ServerInfoDAO.disableUpdateCloud = true;

                ServerInfoDAO sdao = new ServerInfoDAO();
                foreach (ServerInfo si in localToBeDeleteServerInfos)
                {
                    hasChanged = true;
                    sdao.DeleteServerInfo(si);
                }

                if (resp == null)
                {
                    return hasChanged;
                }

                foreach (SyncResp sr in resp.list ?? new SyncResp[0])
                {
                    // Entries without dt carry no connection data and are skipped.
                    if(sr.dt != null)
                    {
                        string decryptedjson = DecryptString(sr.dt, AccountUtil.AccountId());
                        if (CommonUtil.IsEmpty(decryptedjson))
                        {
                            CommonUtil.LogDebug("[DEBUG]Failed to decrypt server info, skipped");
                            continue;
                        }

                        // Looked up by the remote sid. If none exists, a new record is built and
                        // saved rather than updated.
                        ServerInfo si = ServerInfoDAO.GetServerInfoFromServerID(sr.sid);
                        bool isNew = false;
                        if (si == null)
                        {
                            si = new ServerInfo();
                            isNew = true;
                        }
                        // Fields are stamped and the record saved only when the JSON was applied.
                        // A false result leaves the database as it was.
                        if(SyncConnectionJson.UpdateServerInfoFromJsonString(si, decryptedjson, AccountUtil.AccountId()))
                        {
                            si.SyncId = sr.id;
                            si.ServerID = sr.sid;
                            // The local stamp is the current time, not the server's uptick. A
                            // later edit then compares against this value.
                            si.UpdateTick = DateTimeUtil.DateTimeToJavaTick(DateTime.Now);
                            // The three S3 properties are removed from every synced record before
                            // it is stored.
                            si.RemovePropValue(GlobalConst.S3_BUCKET_NAME);
                            si.RemovePropValue(GlobalConst.S3_HOST_LINK);
                            si.RemovePropValue(GlobalConst.S3_REGION_NAME);
                            if (isNew)
                            {
                                sdao.SaveServerInfo(si);
                            }
                            else
                            {
                                sdao.UpdateServerInfo(si);
                            }
                            hasChanged = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
                // The caller then keeps the last sync tick, so the changes are fetched again.
                throw;
            }
            finally
            {
                ServerInfoDAO.disableUpdateCloud = false;
            }
            return hasChanged;
        }

        public static bool IsSupportSyncProtocol(ProtocolType proto)
        {
            return supportsProtocol.Contains(proto);
        }

        private static List<ServerInfo> AllLocalServerInfosThatSupportSync()
        {
            ServerInfoDAO dao = new ServerInfoDAO();
            List<ServerInfo> sis = dao.GetRemoteServerInfos();
            List<ServerInfo> resSis = new List<ServerInfo>();
            foreach (ServerInfo si in sis)
            {
                // Google Drive connections that lack auth data are skipped before the protocol
                // test.
                if (si.ProtocolType == ProtocolType.GoogleDrive && si.GetPropValue(GlobalConst.GOOGLE_AUTH_DATA) == null)
                {
                    continue;
                }
                if (IsSupportSyncProtocol(si.ProtocolType))
                {
                    resSis.Add(si);
                }
            }
            return resSis;
        }

        /// <summary>
        /// Returns an empty string for null input or on any failure, which callers treat as no
        /// data. The key text from generateKey8 is turned into ASCII bytes and used as both key and
        /// IV, with DES in ECB mode and PKCS7 padding.
        /// </summary>
        public static string EncryptString(string str, long key)
        {
            if (str == null)
            {
                return "";
            }

            string skey = WebServiceUtil.generateKey8(key.ToString());
            var encrypted = new byte[0];
            try
            {
                byte[] iv = System.Text.Encoding.ASCII.GetBytes(skey);
                using (var csp = new DESCryptoServiceProvider())
                {
                    csp.Mode = CipherMode.ECB;
                    csp.Padding = PaddingMode.PKCS7;
                    ICryptoTransform ct = csp.CreateEncryptor(iv, iv);
                    // The ciphertext is read only after the CryptoStream is disposed. Disposing
                    // writes the final padded block, which reading earlier would leave out.
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, ct, CryptoStreamMode.Write))
                        {
                            // StreamWriter writes UTF-8 by default, which matches the UTF-8 reader
                            // in DecryptString.
                            using (StreamWriter sw = new StreamWriter(cs))
                            {
                                sw.Write(str);
                            }
                        }
                        encrypted = ms.ToArray();
                    }
                }
                // Base64 output can contain '+', '/' and '='. Escaping keeps them intact when sent
                // as a request parameter.
                return Uri.EscapeDataString(Convert.ToBase64String(encrypted));
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
            }
            return "";
        }


        /// <summary>
        /// Reverses EncryptString: URI-unescape, Base64-decode, then DES-decrypt with the same key.
        /// Bad Base64, a wrong key or bad padding is logged and gives "", which RunLocalActions
        /// skips.
        /// </summary>
        public static string DecryptString(string str, long key)
        {
            if (str == null)
            {
                return "";
            }

            try
            {
                byte[] message = Convert.FromBase64String(Uri.UnescapeDataString(str));
                string skey = WebServiceUtil.generateKey8(key.ToString());
                byte[] iv = Encoding.ASCII.GetBytes(skey);
                string decryptstring = "";
                using (var csp = new DESCryptoServiceProvider())
                {
                    csp.Mode = CipherMode.ECB;
                    csp.Padding = PaddingMode.PKCS7;
                    ICryptoTransform ct = csp.CreateDecryptor(iv, iv);
                    using (MemoryStream ms = new MemoryStream(message))
                    {
                        using (CryptoStream cs = new CryptoStream(ms, ct, CryptoStreamMode.Read))
                        {
                            using (StreamReader sr = new StreamReader(cs, Encoding.UTF8))
                            {
                                decryptstring = sr.ReadToEnd();
                            }
                        }
                    }
                }
                return decryptstring;
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
            }
            return "";
        }

        /// <summary>
        /// Linear search by ServerID that returns the first match, or null if there is none.
        /// </summary>
        private static ServerInfo FindServerInfoByIdInArray(string sid, List<ServerInfo> array)
        {
            ServerInfo s = null;
            foreach (ServerInfo si in array)
            {
                if (si.ServerID.Equals(sid))
                {
                    s = si;
                    break;
                }
            }
            return s;
        }

        /// <summary>
        /// Runs at most once per AutoSyncInitialized setting. It returns false for a level-0
        /// account, an already-initialized flag, a failed fetch or an empty remote list. Otherwise
        /// it turns auto-sync on and runs a pass, returning true whatever that pass returns.
        /// </summary>
        public static async Task<bool> SignInSucc()
        {
            try
            {
                if (AccountUtil.MemberLevel() == 0)
                {
                    return false;
                }

                if (Properties.Settings.Default.AutoSyncInitialized)
                {
                    return false;
                }

                // Set before the fetch, but Save is only called on the path that reaches it, so an
                // early return leaves the flag unsaved here.
                Properties.Settings.Default.AutoSyncInitialized = true;

                SyncConnResp resp = await FetchRemoteSyncInfos();
                if (resp == null)
                {
                    return false;
                }

                SyncResp[] syncArray = resp.list;
                if (syncArray == null || syncArray.Length == 0)
                {
                    return false;
                }

                Properties.Settings.Default.AutoSyncConnection = true;  //toggle the setting to true

                Properties.Settings.Default.Save();
                // RunSync checks AutoSyncConnection, which was just set and saved, so this pass is
                // not refused by the setting check.
                await RunSync();

            }
            catch(Exception e)
            {
                // Exceptions, including failures from the fetch, are logged only, and the method
                // still returns true.
                CommonUtil.LogDebug(e);
            }

            return true;
        }

    }
}
