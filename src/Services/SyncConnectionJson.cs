/*
 * Converts a ServerInfo connection record to and from a flat JSON object whose keys and values are
 * all strings, used to sync connection settings. JsonStringFromServerInfo collects the common
 * fields and the protocol-specific ones into a Dictionary<string,string> and serializes it with
 * Newtonsoft.Json. UpdateServerInfoFromJsonString parses such text and writes the values back into
 * an existing ServerInfo in place. Both directions share the private helpers and the mirrored
 * tables psmap and spmap, so a key or protocol added on one side must be added on the other to
 * round-trip. Errors never reach callers: failures come back as an empty string or false.
 */
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Tallenia.Services;

/// <summary>
/// Every member is static and the only shared data are read-only lookup tables, so the two public
/// methods need no setup and can be called in any order.
/// </summary>
public class SyncConnectionJson
{
    /// <summary>
    /// Returns the JSON text for si. Returns "" when si, its ServerID or its DisplayName is null,
    /// when the protocol has no entry in psmap, or when any step throws. key is used only to encode
    /// the password.
    /// </summary>
    public static string JsonStringFromServerInfo(ServerInfo si, long key)
    {
        try
        {
            if (si == null || si.ServerID == null || si.DisplayName == null)
                return "";
            // Checked before anything is built, so a protocol missing from psmap drops the whole
            // record instead of writing one without a protocol.
            string prot = ProtocolToString(si.ProtocolType);
            if (CommonUtil.IsEmpty(prot))
                return "";

            // OK, start building the json for the connection

            var d = new Dictionary<string, string>();

            // protocol, server_id and disp_name are the three keys the reader requires; if any is
            // missing, UpdateServerInfoFromJsonString returns false.
            d.Add("protocol", prot);
            d.Add("server_id", si.ServerID);
            d.Add("disp_name", si.DisplayName);

            // user is left out when empty; on reading, an absent user sets UserName to null.
            if (CommonUtil.IsNotEmpty(si.UserName))
            {
                d.Add("user", si.UserName);
            }

            // Append password
            string pass = si.Password;
            if (CommonUtil.IsNotEmpty(pass))
            {
                // Encrypt it with the key, and reverse it to protect it from casual snooping
                pass = SyncConnectionService.EncryptString(pass, key);
                // The steps are encrypt, reverse, encrypt again, reverse again. The reader undoes
                // them in the opposite order (reverse, decrypt, reverse, decrypt), so both methods
                // must be given the same key or the password will not come back.
                pass = SyncConnectionService.EncryptString(CommonUtil.Reverse(pass), key);
                pass = CommonUtil.Reverse(pass);
                d.Add("pass", pass);
            }

            // Always append sortid
            d.Add("sortid", si.SortID.ToString());

            // Append Host
            if (CommonUtil.IsNotEmpty(si.Host))
            {
                d.Add("host", si.Host);
            }
            // Append Path
            if (CommonUtil.IsNotEmpty(si.Path))
            {
                d.Add("path", si.Path);
            }
            // Append Port
            if (si.Port != 0)
            {
                // A port of 0 is left out entirely. On reading, a missing port becomes 0 and is
                // then replaced by the SMB, FTP or SFTP default.
                d.Add("port", si.Port.ToString());
            }
            // Numbers are written as strings because the dictionary holds only strings; the reader
            // parses them back with ToInt.
            d.Add("updatetick", si.UpdateTick.ToString());

            // Append ostype
            d.Add("ostype", IconTypeToCloud(si.IconType));

            // ostype is written for every protocol, but only the SMB branch of the reader maps it
            // back; the other protocols get a fixed icon there.
            if (si.ProtocolType == ProtocolType.SMB)
            {
                if (si.ShowAdminShares)
                {
                    // Written as YES or NO; ToBool on the reading side accepts these in any letter
                    // case.
                    d.Add("show_admin_shares", "YES");
                }
                else
                {
                    d.Add("show_admin_shares", "NO");
                }
            }

            if (si.ProtocolType == ProtocolType.FTP)
            {
                // Security
                string s = "ftp";
                // Plain, or any value not matched below, is written as "ftp"; the reader turns any
                // unrecognised ftp_sub_protocol back into Plain.
                if (si.FtpProtocolType == FtpProtocolType.ExplicitIfAvailable)
                {
                    s = "ftpes_if_avail";
                }
                else if (si.FtpProtocolType == FtpProtocolType.Explicit)
                {
                    s = "ftpes";
                }
                else if (si.FtpProtocolType == FtpProtocolType.Implicit)
                {
                    s = "ftps";
                }
                d.Add("ftp_sub_protocol", s);
                // Active or Passive
                if (si.FtpActiveMode)
                {
                    d.Add("ftp_mode", "active");
                }
                else
                {
                    d.Add("ftp_mode", "passive");
                }
                // ftp_tls_ver
                string tls = si.GetPropValue("SETTING_FTP_TLS_VER");
                // Only the exact value SETTING_FTP_TLS_VER_1_3 gives "13"; a missing or different
                // value gives "12". Because of this, the reader always sets the TLS property, even
                // when it was never set on this side.
                if (tls != null && tls.Equals("SETTING_FTP_TLS_VER_1_3"))
                {
                    d.Add("ftp_tls_ver", "13");
                }
                else
                {
                    d.Add("ftp_tls_ver", "12");
                }
            }

            if (si.ProtocolType == ProtocolType.SFTP)
            {
                if (si.SftpLoginType == SftpLoginType.Keyfile)
                {
                    d.Add("sftp_login_type", "keyfile");
                }
                else
                {
                    d.Add("sftp_login_type", "normal");
                }
            }

            // The charset is written only under the windows_ key; the reader falls back to the
            // apple_ and android_ keys only when this key is absent.
            if (si.ProtocolType == ProtocolType.FTP || si.ProtocolType == ProtocolType.SFTP)
            {
                string cs = si.ServerEncodingName;
                if (CommonUtil.IsNotEmpty(cs))
                {
                    d.Add("windows_ftp_server_charset", cs);
                }
            }

            // For WebDAV and ownCloud, host is replaced by one URL made of scheme, host, any
            // non-default port and the path; the reader splits it back apart with System.Uri.
            if (si.ProtocolType == ProtocolType.WebDAV || si.ProtocolType == ProtocolType.OwnCloud)
            {
                // bypass_untrust_certificate
                SetJsonProp(si, d, GlobalConst.BYPASS_UNTRUST_CERTIFICATE, "allow_untrust_cert");

                // host
                string url = "";
                if (si.WebdavType == WebdavType.Https)
                {
                    url = "https://" + si.Host;
                }
                else
                {
                    url = "http://" + si.Host;
                }
                // Example: Https on port 8443 appends ":8443", while Https on 443 or Http on 80
                // appends nothing. Https on port 80 still appends ":80", because only the default
                // that matches the scheme is skipped. Port 0 adds no port.
                if (si.Port > 0)
                {
                    if (si.WebdavType == WebdavType.Https && si.Port == 443)
                    {
                        // the default port
                    }
                    else if (si.WebdavType == WebdavType.Http && si.Port == 80)
                    {
                        // the default port
                    }
                    else
                    {
                        url = url + ":" + si.Port.ToString();
                    }
                }
                url = PathUtil.Combine(url, si.Path);
                // host may already hold the plain host copied above, so the indexer replaces it.
                // Calling Add on an existing key would throw, and the catch would return "".
                if (d.ContainsKey("host"))
                {
                    d["host"] = url;
                }
                else
                {
                    d.Add("host", url);
                }
            }

            if (si.ProtocolType == ProtocolType.GoogleDrive)
            {
                // SetJsonProp adds a key only when the ServerInfo property is set, so tokens that
                // are absent produce no key rather than an empty value.
                SetJsonProp(si, d, GlobalConst.GOOGLE_AUTH_DATA, "google_auth_data");
            }
            if (si.ProtocolType == ProtocolType.Dropbox)
            {
                SetJsonProp(si, d, GlobalConst.DROPBOX_ACCESS_TOKEN, "dropbox_acctoken");
                SetJsonProp(si, d, GlobalConst.DROPBOX_REFRESH_TOKEN, "dropbox_reftoken");
                // Expiry times go through SetJsonDateTimeProp, which converts the stored ticks and
                // skips values of zero or less.
                SetJsonDateTimeProp(si, d, GlobalConst.DROPBOX_EXPIRE_TIME, "dropbox_tkexp");
                SetJsonProp(si, d, GlobalConst.DROPBOX_UID, "dropbox_uid");
            }
            if (si.ProtocolType == ProtocolType.OneDrive)
            {
                SetJsonProp(si, d, GlobalConst.ONEDRIVE_ACCOUNT_ID, "onedrive_accid");
                SetJsonProp(si, d, GlobalConst.ONEDRIVE_ACCESS_TOKEN, "onedrive_acctoken");
                SetJsonDateTimeProp(si, d, GlobalConst.ONEDRIVE_TOKEN_EXPIRE_TIME, "onedrive_token_expire_tick");
                SetJsonProp(si, d, GlobalConst.ONEDRIVE_REFRESH_TOKEN, "onedrive_refresh_token");
                SetJsonDateTimeProp(si, d, GlobalConst.ONEDRIVE_REFRESH_TOKEN_CREATION_TIME, "onedrive_refresh_token_creation_time");
                SetJsonProp(si, d, GlobalConst.ONEDRIVE_TENENT_ID, "onedrive_tenant_id");
            }
            if (si.ProtocolType == ProtocolType.Box)
            {
                SetJsonProp(si, d, GlobalConst.BOX_REFRESH_TOKEN, "box_refresh_token");
                SetJsonProp(si, d, GlobalConst.BOX_ACCESS_TOKEN, "box_access_token");
                SetJsonProp(si, d, GlobalConst.BOX_UID, "box_uid");
            }
            if (si.ProtocolType == ProtocolType.Baidu)
            {
                SetJsonProp(si, d, GlobalConst.BAIDU_ACCESS_TOKEN, "baidu_access_token");
                SetJsonProp(si, d, GlobalConst.BAIDU_REFRESH_TOKEN, "baidu_refresh_token");
                SetJsonDateTimeProp(si, d, GlobalConst.BAIDU_EXPIRE_TIME, "baidu_token_expire_tick");
                SetJsonProp(si, d, GlobalConst.BAIDU_VIP_TYPE, "baidu_viptype");
            }
            if (si.ProtocolType == ProtocolType.Aliyun)
            {
                // Aliyun uses a literal property name instead of a GlobalConst entry; the reader
                // uses the same literal, and the two must stay identical.
                SetJsonProp(si, d, "ALIYUN_REFRESH_TOKEN", "aliyun_refresh_token");
            }

            // Every value is a string, so the output is a flat JSON object made only of string
            // pairs.
            return JsonConvert.SerializeObject(d);
        }
        catch (Exception e)
        {
            // Any exception is logged at debug level and turned into "", the same result as
            // invalid input.
            CommonUtil.LogDebug(e);
            return "";
        }
    }

    /// <summary>
    /// Fills si in place from jsonString. Returns false when si is null, the text is empty or
    /// parses to null, a required key is missing, or anything throws. Fields are assigned as they
    /// are read, so a false return from the catch can leave si partly updated. An unrecognised
    /// protocol still returns true.
    /// </summary>
    public static bool UpdateServerInfoFromJsonString(ServerInfo si, string jsonString, long key)
    {
        try
        {
            if (si == null)
                return false;
            if (CommonUtil.IsEmpty(jsonString))
                return false;
            Dictionary<string, string> d =
                JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonString);
            // The JSON literal null deserializes to null rather than throwing, so it is caught by
            // this check.
            if (d == null)
                return false;
            if (!d.ContainsKey("protocol") ||
                !d.ContainsKey("server_id") ||
                !d.ContainsKey("disp_name"))
                return false;
            // ProtocolType is set first because every branch below tests it. A name missing from
            // spmap becomes ProtocolType.Unknown, which matches no branch. A null value makes the
            // lookup throw, so the method returns false.
            si.ProtocolType = StringToProtocol(get(d, "protocol"));
            si.ServerID = get(d, "server_id");
            si.DisplayName = get(d, "disp_name");

            string pass = get(d, "pass");
            if (pass != null)
            {
                // This reverses the writer's encoding in the opposite order of its steps, using
                // the same key.
                pass = SyncConnectionService.DecryptString(CommonUtil.Reverse(pass), key);
                pass = SyncConnectionService.DecryptString(CommonUtil.Reverse(pass), key);
                si.Password = pass;
            }
            else
            {
                // The password is cleared explicitly, so a record without pass erases any password
                // held before.
                si.Password = null;
            }

            // get returns null for absent keys, so UserName, Host and Path are cleared when
            // missing rather than kept from before.
            si.UserName = get(d, "user");

            // SortID becomes 0 when sortid is missing or not a valid int.
            si.SortID = ToInt(get(d, "sortid"));

            si.Host = get(d, "host");
            si.Path = get(d, "path");
            // The ushort cast keeps the low 16 bits, so 70000 becomes 4464 and -1 becomes 65535;
            // only an exact 0 triggers the defaults below.
            si.Port = (ushort)ToInt(get(d, "port"));
            // Example: smb without port gets 445, ftp gets 21, sftp gets 22. Other protocols keep
            // 0; WebDAV and ownCloud take their port from the URL further down.
            if (si.Port == 0)
            {
                // set default port
                if (si.ProtocolType == ProtocolType.SMB)
                {
                    si.Port = 445;
                }
                else if (si.ProtocolType == ProtocolType.FTP)
                {
                    si.Port = 21;
                }
                else if (si.ProtocolType == ProtocolType.SFTP)
                {
                    si.Port = 22;
                }
            }

            // iconType
            if (si.ProtocolType == ProtocolType.SMB)
            {
                // ostype
                string v = get(d, "ostype");
                // The icon is derived from the ostype text by substring match; a missing ostype
                // gives IconType.Unknown.
                si.IconType = IconTypeFromCloud(v);
                // Show Admin Shares
                si.ShowAdminShares = ToBool(get(d, "show_admin_shares"));
            }

            if (si.ProtocolType == ProtocolType.FTP)
            {
                // FTP and SFTP use a fixed icon and ignore ostype.
                si.IconType = IconType.Ftp;
                // Security
                string v = get(d, "ftp_sub_protocol");
                // Matching is exact and case-sensitive, so "FTPS" falls through to Plain.
                if (v != null)
                {
                    if (v.Equals("ftps"))
                    {
                        si.FtpProtocolType = FtpProtocolType.Implicit;
                    }
                    else if (v.Equals("ftpes"))
                    {
                        si.FtpProtocolType = FtpProtocolType.Explicit;
                    }
                    else if (v.Equals("ftpes_if_avail"))
                    {
                        si.FtpProtocolType = FtpProtocolType.ExplicitIfAvailable;
                    }
                    else
                        si.FtpProtocolType = FtpProtocolType.Plain;
                }
                else
                    si.FtpProtocolType = FtpProtocolType.Plain;
                // Active or Passive
                v = get(d, "ftp_mode");
                // Only the exact lower-case "active" turns on active mode; anything else,
                // including a missing key, means passive.
                if (v != null && v.Equals("active"))
                {
                    si.FtpActiveMode = true;
                }
                else
                {
                    si.FtpActiveMode = false;
                }
                // ftp_tls_ver
                v = get(d, "ftp_tls_ver");
                // The TLS property is always written here: "13" gives 1.3, and every other case
                // gives 1.2.
                if (v != null && v.Equals("13"))
                {
                    si.SetPropValue("SETTING_FTP_TLS_VER", "SETTING_FTP_TLS_VER_1_3");
                }
                else
                {
                    si.SetPropValue("SETTING_FTP_TLS_VER", "SETTING_FTP_TLS_VER_1_2");
                }
            }

            if (si.ProtocolType == ProtocolType.SFTP)
            {
                si.IconType = IconType.Sftp;
                // login type
                string v = get(d, "sftp_login_type");
                if (v != null && v.Equals("keyfile"))
                {
                    si.SftpLoginType = SftpLoginType.Keyfile;
                }
                else
                {
                    si.SftpLoginType = SftpLoginType.Normal;
                }
            }

            if (si.ProtocolType == ProtocolType.FTP || si.ProtocolType == ProtocolType.SFTP)
            {
                string cs = get(d, "windows_ftp_server_charset");
                // The windows_ key wins whenever it is present, even when the apple_ or android_
                // key is also present.
                if (cs != null)
                {
                    si.ServerEncodingName = cs;
                }
                else
                {
                    // This is the setting from a remembered Apple or Android app
                    cs = MapAppleChaset(get(d, "apple_ftp_server_charset"));
                    // The Android key is tried only when the Apple key is missing or has no entry
                    // in macToWin.
                    if (cs == null)
                        cs = MapAndroidChaset(get(d, "android_ftp_server_charset"));
                    // When none of the three keys yields a name, ServerEncodingName keeps its
                    // previous value.
                    if (cs != null)
                    {
                        si.ServerEncodingName = cs;
                    }
                }
            }

            if (si.ProtocolType == ProtocolType.WebDAV || si.ProtocolType == ProtocolType.OwnCloud)
            {
                if (si.ProtocolType == ProtocolType.OwnCloud)
                {
                    si.IconType = IconType.Owncloud;
                }
                else
                {
                    si.IconType = IconType.Webdav;
                }

                // bypass_untrust_certificate
                SetServerInfoProp(si, d, GlobalConst.BYPASS_UNTRUST_CERTIFICATE, "allow_untrust_cert");

                // host
                string host = get(d, "host");
                try
                {
                    // This overwrites Host, Port and Path taken from the flat keys above with the
                    // parts of the URL. Uri supplies the scheme's default port when none is
                    // written, so a URL without a port yields 443 or 80. Path takes PathAndQuery,
                    // so any query string is kept in it.
                    Uri u = new Uri(host);
                    si.Host = u.Host;
                    si.Port = (ushort)u.Port;
                    si.Path = u.PathAndQuery;
                    // Any scheme other than exactly "https" is treated as Http.
                    if (u.Scheme.Equals("https"))
                    {
                        si.WebdavType = WebdavType.Https;
                    }
                    else
                    {
                        si.WebdavType = WebdavType.Http;
                    }
                }
                catch
                {
                    // A null or malformed host is only logged. The flat Host, Port and Path set
                    // above stay in place, and the method still returns true.
                    CommonUtil.LogError("Failed to parse json[host]: " + host);
                }
            }

            if (si.ProtocolType == ProtocolType.Dropbox)
            {
                si.IconType = IconType.Dropbox;

                // SetServerInfoProp does nothing when a key is absent, so tokens missing from the
                // JSON keep whatever value si already held.
                SetServerInfoProp(si, d, GlobalConst.DROPBOX_ACCESS_TOKEN, "dropbox_acctoken");
                SetServerInfoProp(si, d, GlobalConst.DROPBOX_REFRESH_TOKEN, "dropbox_reftoken");
                SetServerInfoProp(si, d, GlobalConst.DROPBOX_UID, "dropbox_uid");
                // The JSON holds the writer's value divided by 1000; SetServerInfoDateTimeProp
                // multiplies it back before storing DateTime ticks.
                SetServerInfoDateTimeProp(si, d, GlobalConst.DROPBOX_EXPIRE_TIME, "dropbox_tkexp");
            }
            if (si.ProtocolType == ProtocolType.OneDrive)
            {
                si.IconType = IconType.OneDrive;
                SetServerInfoProp(si, d, GlobalConst.ONEDRIVE_ACCOUNT_ID, "onedrive_accid");
                SetServerInfoProp(si, d, GlobalConst.ONEDRIVE_ACCESS_TOKEN, "onedrive_acctoken");
                SetServerInfoDateTimeProp(si, d, GlobalConst.ONEDRIVE_TOKEN_EXPIRE_TIME, "onedrive_token_expire_tick");
                SetServerInfoProp(si, d, GlobalConst.ONEDRIVE_REFRESH_TOKEN, "onedrive_refresh_token");
                SetServerInfoDateTimeProp(si, d, GlobalConst.ONEDRIVE_REFRESH_TOKEN_CREATION_TIME, "onedrive_refresh_token_creation_time");
                SetServerInfoProp(si, d, GlobalConst.ONEDRIVE_TENENT_ID, "onedrive_tenant_id");
            }
            if (si.ProtocolType == ProtocolType.GoogleDrive)
            {
                si.IconType = IconType.GoogleDrive;
                SetServerInfoProp(si, d, GlobalConst.GOOGLE_AUTH_DATA, "google_auth_data");
            }
            if (si.ProtocolType == ProtocolType.Box)
            {
                si.IconType = IconType.Box;
                SetServerInfoProp(si, d, GlobalConst.BOX_REFRESH_TOKEN, "box_refresh_token");
                SetServerInfoProp(si, d, GlobalConst.BOX_ACCESS_TOKEN, "box_access_token");
                SetServerInfoProp(si, d, GlobalConst.BOX_UID, "box_uid");
            }
            if (si.ProtocolType == ProtocolType.Baidu)
            {
                si.IconType = IconType.Baidu;
                SetServerInfoProp(si, d, GlobalConst.BAIDU_ACCESS_TOKEN, "baidu_access_token");
                SetServerInfoProp(si, d, GlobalConst.BAIDU_REFRESH_TOKEN, "baidu_refresh_token");
                SetServerInfoProp(si, d, GlobalConst.BAIDU_VIP_TYPE, "baidu_viptype");
                SetServerInfoDateTimeProp(si, d, GlobalConst.BAIDU_EXPIRE_TIME, "baidu_token_expire_tick");
            }
            // S3 and NFS only get their icon; no protocol-specific keys are written or read for
            // them.
            if (si.ProtocolType == ProtocolType.S3)
            {
                si.IconType = IconType.S3;
            }
            if (si.ProtocolType == ProtocolType.Nfs)
            {
                si.IconType = IconType.Nfs;
            }
            if (si.ProtocolType == ProtocolType.Aliyun)
            {
                si.IconType = IconType.Aliyun;
                SetServerInfoProp(si, d, "ALIYUN_REFRESH_TOKEN", "aliyun_refresh_token");
            }

            return true;
        }
        catch (Exception e)
        {
            CommonUtil.LogDebug(e);
            return false;
        }
    }

    /// <summary>
    /// Returns null for a null name or one with no entry in macToWin, which lets the caller move on
    /// to the Android key.
    /// </summary>
    private static string MapAppleChaset(string macChaset)
    {
        if (macChaset == null)
            return null;
        if (macToWin.ContainsKey(macChaset))
            return macToWin[macChaset];
        return null;
    }
    /// <summary>
    /// Same as the Apple lookup, but against androidToWin; null means no mapping was found.
    /// </summary>
    private static string MapAndroidChaset(string androidChaset)
    {
        if (androidChaset == null)
            return null;
        if (androidToWin.ContainsKey(androidChaset))
            return androidToWin[androidChaset];
        return null;
    }
    /// <summary>
    /// Copies one ServerInfo property into the JSON map only when it is non-null. The indexer
    /// overwrites a key that is already there, and any null argument makes this a no-op.
    /// </summary>
    private static void SetJsonProp(ServerInfo si, Dictionary<string, string> json, string siKey, string jsonKey)
    {
        if (si == null || json == null || siKey == null || jsonKey == null)
            return;
        string s = si.GetPropValue(siKey);
        if (s != null)
        {
            json[jsonKey] = s;
        }
    }
    /// <summary>
    /// Writes one JSON value into a ServerInfo property. A missing key or a null value leaves the
    /// existing property untouched rather than clearing it.
    /// </summary>
    private static void SetServerInfoProp(ServerInfo si, Dictionary<string, string> json, string siKey, string jsonKey)
    {
        if (si == null || json == null || siKey == null || jsonKey == null)
            return;
        if (!json.ContainsKey(jsonKey))
            return;
        string s = json[jsonKey];
        if (s != null)
            si.SetPropValue(siKey, s);
    }
    /// <summary>
    /// Reads the property as DateTime ticks and writes DateTimeUtil.DateTimeToJavaTick of it
    /// divided by 1000. Zero or negative values are treated as unset and produce no key.
    /// </summary>
    private static void SetJsonDateTimeProp(ServerInfo si, Dictionary<string, string> json, string siKey, string jsonKey)
    {
        if (si == null || json == null || siKey == null || jsonKey == null)
            return;
        long l = si.GetLongPropValue(siKey);
        if (l > 0)
        {
            // Integer division drops the remainder and the reader multiplies by 1000, so anything
            // below 1000 of DateTimeToJavaTick's units is lost on a round trip.
            long j = DateTimeUtil.DateTimeToJavaTick(new DateTime(l)) / 1000;
            json[jsonKey] = j.ToString();
        }
    }

    /// <summary>
    /// Mirror of SetJsonDateTimeProp: multiplies the JSON value by 1000, converts it back with
    /// DateTimeFromJavaTick and stores the resulting ticks as a string.
    /// </summary>
    private static void SetServerInfoDateTimeProp(ServerInfo si, Dictionary<string, string> json, string siKey, string jsonKey)
    {
        if (si == null || json == null || siKey == null || jsonKey == null)
            return;
        if (!json.ContainsKey(jsonKey))
            return;
        string s = json[jsonKey];
        if (s != null)
        {
            // ToLong turns unparsable text into 0, so a garbled value is still stored as the
            // conversion of 0 rather than skipped.
            long t = DateTimeUtil.DateTimeFromJavaTick(ToLong(s) * 1000).Ticks;
            si.SetPropValue(siKey, t.ToString());
        }
    }

    /// <summary>
    /// Maps the numeric strings found under apple_ftp_server_charset to encoding names. Values may
    /// repeat, but keys must stay unique: the collection initializer calls Add, and a repeated key
    /// throws during type initialization, which breaks every use of the class.
    /// </summary>
    private static readonly Dictionary<string, string> macToWin = new Dictionary<string, string>()
    {
        { "4" , "utf-8" },
        { "1" , "us-ascii" },
        { "2147484166" , "iso-8859-6" },
        { "2147483652" , "x-mac-arabic" },
        { "2147485234" , "GB18030" },
        { "2147486000" , "gb2312" },
        { "2147485233" , "GB18030" },
        { "2147483673" , "x-mac-chinesesimp" },
        { "2147486211" , "big5" },
        { "2147483650" , "x-mac-chinesetrad" },
        { "2147484165" , "iso-8859-5" },
        { "2147486210" , "koi8-r" },
        { "2147486216" , "koi8-u" },
        { "2147483655" , "x-mac-cyrillic" },
        { "2147484167" , "iso-8859-7" },
        { "2147483654" , "x-mac-greek" },
        { "2147484168" , "iso-8859-8" },
        { "2147483653" , "x-mac-hebrew" },
        { "2147483685" , "x-mac-icelandic" },
        { "3" , "euc-jp" },
        { "21" , "iso-2022-jp" },
        { "2147483649" , "x-mac-japanese" },
        { "2147486209" , "shift_jis" },
        { "2147486016" , "euc-kr" },
        { "2147485760" , "iso-2022-kr" },
        { "2147483651" , "x-mac-korean" },
        { "2147483686" , "x-mac-romanian" },
        { "2147483669" , "x-mac-thai" },
        { "2147483683" , "x-mac-turkish" },
        { "10" , "utf-16" },
        { "2415919360" , "utf-16BE" },
        { "2550137088" , "utf-32BE" },
        { "2348810496" , "utf-32" },
        { "2214592768" , "utf-7" },
    };

    /// <summary>
    /// Maps Android charset names to the encoding names stored in ServerEncodingName. Lookups use
    /// the default comparer and are case-sensitive, so "utf-8" does not match the "UTF-8" entry.
    /// </summary>
    private static readonly Dictionary<string, string> androidToWin = new Dictionary<string, string>()
    {
        { "UTF-8" , "utf-8" },
        { "US-ASCII" , "us-ascii" },
        { "IBM864" , "IBM864" },
        { "ISO-8859-6" , "iso-8859-6" },
        { "windows-1256" , "windows-1256" },
        { "IBM775" , "ibm775" },
        { "ISO-8859-4" , "iso-8859-4" },
        { "windows-1257" , "windows-1257" },
        { "IBM852" , "ibm852" },
        { "ISO-8859-2" , "iso-8859-2" },
        { "x-mac-centraleurroman" , "x-mac-ce" },
        { "windows-1250" , "windows-1250" },
        { "GB18030" , "GB18030" },
        { "HZ-GB-2312" , "gb2312" },
        { "GB2312" , "gb2312" },
        { "Big5" , "big5" },
        { "ISO-8859-5" , "iso-8859-5" },
        { "KOI8-R" , "koi8-r" },
        { "KOI8-U" , "koi8-u" },
        { "x-mac-cyrillic" , "x-mac-cyrillic" },
        { "windows-1251" , "windows-1251" },
        { "ISO-8859-13" , "iso-8859-13" },
        { "IBM863" , "IBM863" },
        { "x-IBM737" , "ibm737" },
        { "ISO-8859-7" , "iso-8859-7" },
        { "x-mac-greek" , "x-mac-greek" },
        { "windows-1253" , "windows-1253" },
        { "IBM869" , "ibm869" },
        { "IBM862" , "DOS-862" },
        { "ISO-8859-8" , "iso-8859-8" },
        { "windows-1255" , "windows-1255" },
        { "IBM420" , "IBM420" },
        { "IBM277" , "IBM277" },
        { "IBM01142" , "IBM01142" },
        { "IBM278" , "IBM278" },
        { "IBM01143" , "IBM01143" },
        { "IBM297" , "IBM297" },
        { "IBM01147" , "IBM01147" },
        { "IBM273" , "IBM273" },
        { "IBM01141" , "IBM01141" },
        { "IBM424" , "IBM424" },
        { "IBM871" , "IBM871" },
        { "IBM01149" , "IBM01149" },
        { "IBM500" , "IBM500" },
        { "IBM01148" , "IBM01148" },
        { "IBM280" , "IBM280" },
        { "IBM01144" , "IBM01144" },
        { "IBM290" , "IBM290" },
        { "IBM870" , "IBM870" },
        { "IBM284" , "IBM284" },
        { "IBM01145" , "IBM01145" },
        { "IBM1026" , "IBM1026" },
        { "IBM285" , "IBM285" },
        { "IBM01146" , "IBM01146" },
        { "IBM037" , "IBM037" },
        { "IBM01140" , "IBM01140" },
        { "IBM861" , "ibm861" },
        { "x-iscii-be" , "x-iscii-be" },
        { "x-iscii-gu" , "x-iscii-gu" },
        { "x-iscii-ka" , "x-iscii-ka" },
        { "x-iscii-ma" , "x-iscii-ma" },
        { "x-iscii-or" , "x-iscii-or" },
        { "x-iscii-pa" , "x-iscii-pa" },
        { "x-iscii-ta" , "x-iscii-ta" },
        { "x-iscii-te" , "x-iscii-te" },
        { "EUC-JP" , "euc-jp" },
        { "Shift_JIS" , "shift_jis" },
        { "EUC-KR" , "euc-kr" },
        { "ISO-8859-3" , "iso-8859-3" },
        { "ISO-8859-15" , "iso-8859-15" },
        { "IBM865" , "IBM865" },
        { "IBM855" , "IBM855" },
        { "IBM00858" , "IBM00858" },
        { "IBM437" , "IBM437" },
        { "IBM860" , "IBM860" },
        { "IBM857" , "ibm857" },
        { "ISO-8859-9" , "iso-8859-9" },
        { "x-mac-turkish" , "x-mac-turkish" },
        { "windows-1254" , "windows-1254" },
        { "UTF-16" , "utf-16" },
        { "UTF-16BE" , "utf-16BE" },
        { "UTF-32BE" , "utf-32BE" },
        { "UTF-32" , "utf-32" },
        { "UTF-7" , "utf-7" },
        { "windows-1258" , "windows-1258" },
        { "IBM850" , "ibm850" },
        { "ISO-8859-1" , "iso-8859-1" },
        { "windows-1252" , "Windows-1252" },
    };

    /// <summary>
    /// Protocol to wire name. It must stay the exact inverse of spmap; a protocol missing here
    /// makes the writer return "".
    /// </summary>
    private static readonly Dictionary<ProtocolType, string> psmap = new Dictionary<ProtocolType, string>()
    {
        { ProtocolType.SMB, "smb" },
        { ProtocolType.FTP, "ftp" },
        { ProtocolType.SFTP, "sftp" },
        { ProtocolType.WebDAV, "webdav" },
        { ProtocolType.OwnCloud, "owncloud" },
        { ProtocolType.Dropbox, "dropbox" },
        { ProtocolType.OneDrive, "onedrive" },
        { ProtocolType.GoogleDrive, "gdrive" },
        { ProtocolType.Box, "box" },
        { ProtocolType.Baidu, "baidu" },
        { ProtocolType.S3, "s3" },
        { ProtocolType.Nfs, "nfs" },
        { ProtocolType.Aliyun, "aliyun" },
    };

    /// <summary>
    /// Wire name to protocol, matched case-sensitively. A name missing here reads back as
    /// ProtocolType.Unknown.
    /// </summary>
    private static readonly Dictionary<string, ProtocolType> spmap = new Dictionary<string, ProtocolType>()
    {
        { "smb", ProtocolType.SMB },
        { "ftp", ProtocolType.FTP },
        { "sftp", ProtocolType.SFTP },
        { "webdav", ProtocolType.WebDAV },
        { "owncloud", ProtocolType.OwnCloud },
        { "dropbox", ProtocolType.Dropbox },
        { "onedrive", ProtocolType.OneDrive },
        { "gdrive", ProtocolType.GoogleDrive },
        { "box", ProtocolType.Box },
        { "baidu", ProtocolType.Baidu },
        { "s3", ProtocolType.S3 },
        { "nfs", ProtocolType.Nfs },
        { "aliyun", ProtocolType.Aliyun },
    };

    /// <summary>
    /// Returns "" for an unmapped protocol, which the writer treats as a reason to write nothing.
    /// </summary>
    private static string ProtocolToString(ProtocolType pt)
    {
        if (psmap.ContainsKey(pt))
        {
            return psmap[pt];
        }
        return "";
    }

    /// <summary>
    /// Throws on a null string, because Dictionary.ContainsKey rejects a null key; the reader's
    /// catch turns that into false.
    /// </summary>
    private static ProtocolType StringToProtocol(string str)
    {
        if (spmap.ContainsKey(str))
        {
            return spmap[str];
        }
        return ProtocolType.Unknown;
    }

    /// <summary>
    /// Checks the substrings in order, case-sensitively, and the first match wins: text containing
    /// both "Windows" and "Linux" gives Windows. Non-empty text that matches nothing, such as
    /// "General NAS", falls back to Nas.
    /// </summary>
    private static IconType IconTypeFromCloud(string cloudV)
    {
        if (CommonUtil.IsEmpty(cloudV))
            return IconType.Unknown;
        if (cloudV.IndexOf("Windows") >= 0)
            return IconType.Windows;
        if (cloudV.IndexOf("Darwin") >= 0)
            return IconType.Macos;
        if (cloudV.IndexOf("Linux") >= 0)
            return IconType.Linux;
        if (cloudV.IndexOf("Unix") >= 0)
            return IconType.Linux;
        if (cloudV.IndexOf("Apple") >= 0)
            return IconType.Timecapsule;
        if (cloudV.IndexOf("WDNAS") >= 0)
            return IconType.Nas;
        if (cloudV.IndexOf("ToshibaNAS") >= 0)
            return IconType.Nas;
        if (cloudV.IndexOf("Redfish") >= 0)
            return IconType.Redfish;
        return IconType.Nas;
    }

    /// <summary>
    /// Inverse of IconTypeFromCloud for the listed icons. Any other icon, Unknown included, is
    /// written as "General NAS" and so reads back as Nas.
    /// </summary>
    private static string IconTypeToCloud(IconType tp)
    {
        if (tp == IconType.Windows)
            return "Windows";
        if (tp == IconType.Macos)
            return "Darwin";
        if (tp == IconType.Linux)
            return "Linux";
        if (tp == IconType.Timecapsule)
            return "Apple";
        if (tp == IconType.Nas)
            return "General NAS";
        if (tp == IconType.Redfish)
            return "Redfish";
        return "General NAS";
    }

    /// <summary>
    /// Returns 0 for null, non-numeric or out-of-range text: "12" gives 12, while "abc" or
    /// "3000000000" gives 0 because Int32.Parse throws.
    /// </summary>
    private static int ToInt(string str)
    {
        try
        {
            if (str == null)
            {
                return 0;
            }

            return Int32.Parse(str);
        }
        catch
        {
        }

        return 0;
    }

    /// <summary>
    /// Same as ToInt but with Int64.Parse; null or unparsable text gives 0.
    /// </summary>
    private static long ToLong(string str)
    {
        try
        {
            if (str == null)
            {
                return 0;
            }

            return Int64.Parse(str);
        }
        catch
        {
        }

        return 0;
    }

    /// <summary>
    /// Returns false for null, empty or unrecognised text.
    /// </summary>
    private static bool ToBool(string str)
    {
        try
        {
            if (str == null || str == "")
            {
                return false;
            }

            // yes, true, no and false are compared in lower case, so "YES" and "Yes" both count as
            // true.
            if (str.ToLower().Equals("yes") || str.ToLower().Equals("true"))
            {
                return true;
            }
            else if (str.ToLower().Equals("no") || str.ToLower().Equals("false"))
            {
                return false;
            }

            if (str.Equals("0"))
            {
                return false;
            }
            else if (str.Equals("1"))
            {
                    return true;
            }

            // Anything left goes to Boolean.Parse; text it rejects, such as "maybe", throws and
            // ends up as false through the catch.
            return Boolean.Parse(str);
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Returns null both for a missing key and for a key whose JSON value is null, so callers
    /// cannot tell the two apart.
    /// </summary>
    private static string get(Dictionary<string, string> json, string key)
    {
        if (!json.ContainsKey(key))
            return null;
        return json[key];
    }
}
