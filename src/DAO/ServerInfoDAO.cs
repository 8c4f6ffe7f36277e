/*
 * Reads and writes saved connection entries in the server_info table, with extra key/value pairs
 * for each entry kept in server_props and linked by server_uuid. It also builds entries for the
 * local machine and its ready drives without reading the database. GetServerInfoFromServerID sends
 * a null or local ID to the built-in local entry and any other ID to a single-row lookup. Saving
 * picks INSERT or UPDATE, then replaces that entry's props by deleting and reinserting them. The
 * private helpers at the end turn each field into SQL text: they quote and escape strings, encrypt
 * the password, and convert flags and enums to integers.
 */
using Tallenia.DAO.Model;
using Tallenia.Utils;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;
using static Tallenia.DAO.DBManager;

namespace Tallenia.DAO
{
    class ServerInfoDAO
    {
        /// <summary>
        /// When set, SaveOrUpdateServerInfo keeps the UpdateTick already on the entry instead of
        /// stamping the current time. SortServerInfo ignores this flag and stamps every row it
        /// touches.
        /// </summary>
        public static bool disableUpdateCloud = false;

        /// <summary>
        /// A null ID or one equal to ServerInfo.LocalServerID returns a fresh local entry. Any
        /// other ID is looked up in server_info, which yields null when no row matches or the query
        /// throws.
        /// </summary>
        public static ServerInfo GetServerInfoFromServerID(string serverID)
        {
            ServerInfoDAO dao = new ServerInfoDAO();
            if (serverID == null || ServerInfo.LocalServerID.Equals(serverID))
            {
                return dao.GetLocalServerInfo();
            }
            else
            {
                return dao.GetRemoteServerInfoWithID(serverID);
            }
        }

        public List<ServerInfo> GetServerInfos()
        {
            // The local entry comes first, ahead of the saved entries in their sort order.
            List<ServerInfo> list = new List<ServerInfo>() { GetLocalServerInfo() };
            list.AddRange(GetRemoteServerInfos());
            return list;
        }

        /// <summary>
        /// Built fresh on each call, so the display name follows the current localized string. No
        /// database row backs this entry.
        /// </summary>
        public ServerInfo GetLocalServerInfo()
        {
            ServerInfo si = new ServerInfo();
            si.DisplayName = LocalizationUtil.GetString("connection_list_local");
            si.ServerID = ServerInfo.LocalServerID;
            si.IconType = IconType.Local;
            si.ProtocolType = ProtocolType.Local;
            return si;
        }

        /// <summary>
        /// Reads DriveInfo.IsReady on a pool thread and returns false if that read has not finished
        /// within 300 ms, so one unresponsive drive cannot hold up the listing. The timed-out task
        /// is not cancelled; it keeps running and its result is dropped.
        /// </summary>
        async Task<bool> IsReadyNonblock(DriveInfo di)
        {
            Task<bool> task = Task.Run(() => di.IsReady);
            //check if timeout
            if (task != await Task.WhenAny(task, Task.Delay(300)))
            {
                return false;
            }

            // Reached only when the read finished first. Awaiting it returns the value, or
            // rethrows its exception into the caller's per-drive catch.
            return await task;
        }

        /// <summary>
        /// Lists each ready logical drive as a local entry whose LocalDriveRootPath is the drive
        /// root. The work runs on a pool thread and probes drives one after another, so each
        /// unready drive can add up to 300 ms. An error on one drive is logged and that drive is
        /// skipped. An error listing the drives returns the list gathered so far.
        /// </summary>
        public async Task<List<ServerInfo>> GetLocalDriveServerInfos()
        {
            return await Task.Run(async () =>
             {
                 var drivers = new List<ServerInfo>();
                 ServerInfo s = null;

                 try
                 {
                     string[] logicalDrives = Environment.GetLogicalDrives();
                     foreach (string drive in logicalDrives)
                     {
                         if (!String.IsNullOrEmpty(drive))
                         {
                             try
                             {
                                 DriveInfo driveInfo = new DriveInfo(drive);
                                 if (!(await IsReadyNonblock(driveInfo)))
                                 {
                                     continue;
                                 }
                                 // Drive entries share LocalServerID, so ServerID does not tell
                                 // them apart; LocalDriveRootPath does.
                                 s = new ServerInfo();
                                 s.IconType = IconType.Local;
                                 s.ProtocolType = ProtocolType.Local;
                                 s.ServerID = ServerInfo.LocalServerID;
                                 string volumeLabel = driveInfo.VolumeLabel;

                                 // An unlabelled volume gets a fallback label by drive type, and
                                 // other drive types use the drive name. Example: an unlabelled
                                 // removable drive E:\ ends up shown as Removable Disk(E:\).
                                 if (string.IsNullOrEmpty(volumeLabel))
                                 {
                                     switch (driveInfo.DriveType)
                                     {
                                         case DriveType.Fixed:
                                             volumeLabel = "Local Disk";
                                             break;
                                         case DriveType.Removable:
                                             volumeLabel = "Removable Disk";
                                             break;
                                         case DriveType.CDRom:
                                             volumeLabel = "DVD Drive";
                                             break;
                                         case DriveType.Network:
                                             volumeLabel = "Network";
                                             break;
                                         default:
                                             volumeLabel = driveInfo.Name ?? "";
                                             break;
                                     }
                                 }

                                 // There is no space before the parenthesis: label Data on D:\
                                 // gives Data(D:\).
                                 s.DisplayName = volumeLabel + "(" + driveInfo.Name + ")";
                                 s.LocalDriveRootPath = driveInfo.RootDirectory.FullName;
                                 drivers.Add(s);
                             }
                             catch (Exception ex)
                             {
                                 CommonUtil.LogDebug(ex);
                             }
                         }
                     }

                 }
                 catch (Exception ex)
                 {
                     CommonUtil.LogDebug(ex);
                 }
                 return drivers;
             });
        }


        /// <summary>
        /// Reads every saved entry, ordered by sort ascending. The ordinals in the reader calls
        /// must match positions in the SELECT list, so adding a column means renumbering both. Each
        /// row runs one more query for its props. If a row fails to read, the error is logged and
        /// the entries read before it are returned.
        /// </summary>
        public List<ServerInfo> GetRemoteServerInfos()
        {
            List<ServerInfo> list = new List<ServerInfo>();
            SQLiteCommand cmd = Shared.PrepareCommand("SELECT protocol_type, display_name, host, path, port, " +
                "username, passwdencrypt, show_admin_shares, sort, ftp_protocol_type, ftp_active_mode, sftp_login_type, sftp_key_path, " +
                "icon_type, server_encoding_name, is_quick_conn, webdav_type, update_tick, server_uuid FROM server_info ORDER BY sort ASC");
            SQLiteDataReader reader = null;
            try
            {
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    ServerInfo si = new ServerInfo();
                    // Enums and flags are stored as integers. These casts mirror the iv overloads
                    // used when writing.
                    si.ProtocolType = (ProtocolType)reader.GetInt64(0);
                    si.DisplayName = reader.GetString(1);
                    si.Host = reader.GetString(2);
                    si.Path = reader.GetString(3);
                    // The port is narrowed to ushort, so in the default unchecked context a stored
                    // value outside 0 to 65535 wraps.
                    si.Port = (ushort)reader.GetInt64(4);
                    si.UserName = reader.GetString(5);
                    // SecurityUtil.Decrypt turns the stored text back into the password. It is the
                    // counterpart of svEncrypt, which the save path uses on write.
                    si.Password = SecurityUtil.Decrypt(reader.GetString(6));
                    si.ShowAdminShares = reader.GetBoolean(7);
                    si.SortID = (int)reader.GetInt64(8);
                    si.FtpProtocolType = (FtpProtocolType)reader.GetInt64(9);
                    si.FtpActiveMode = reader.GetBoolean(10);
                    si.SftpLoginType = (SftpLoginType)reader.GetInt64(11);
                    si.SftpKeyfilePath = reader.GetString(12);
                    si.IconType = (IconType)reader.GetInt64(13);
                    si.ServerEncodingName = reader.GetString(14);
                    // An empty encoding name falls back to utf-8, so every entry returned here
                    // carries an encoding name.
                    if (si.ServerEncodingName == null || si.ServerEncodingName.Equals(""))
                    {
                        si.ServerEncodingName = "utf-8";
                    }
                    si.IsQuickConnectServerInfo = reader.GetBoolean(15);
                    si.WebdavType = (WebdavType)reader.GetInt64(16);
                    si.UpdateTick = reader.GetInt64(17);
                    // server_uuid is the last column. It becomes ServerID and is the key for
                    // loading this entry's props.
                    String sid = reader.GetString(18);
                    si.ServerID = sid;
                    si.Props = ServerInfoPropsWithID(sid);
                    list.Add(si);
                }
            }
            catch (Exception e)
            {
                CommonUtil.LogError(e);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
            return list;
        }

        /// <summary>
        /// Uses the same column mapping as GetRemoteServerInfos but without server_uuid, because
        /// ServerID is copied from the argument. Returns the first matching row, or null when no
        /// row matches or the query throws. The finally block still closes the reader on the early
        /// return from inside the loop.
        /// </summary>
        public ServerInfo GetRemoteServerInfoWithID(string sid)
        {
            SQLiteCommand cmd = Shared.PrepareCommand("SELECT " +
                "  protocol_type, display_name, host, path, port, " +
                "  username, passwdencrypt, show_admin_shares, sort," +
                "  ftp_protocol_type, ftp_active_mode, sftp_login_type, sftp_key_path, icon_type, " +
                "  server_encoding_name, is_quick_conn, webdav_type, update_tick" +
                "  FROM server_info WHERE server_uuid={0}", sv(sid));
            SQLiteDataReader reader = null;
            try
            {
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    ServerInfo si = new ServerInfo();
                    si.ServerID = sid;
                    si.ProtocolType = (ProtocolType)reader.GetInt64(0);
                    si.DisplayName = reader.GetString(1);
                    si.Host = reader.GetString(2);
                    si.Path = reader.GetString(3);
                    si.Port = (ushort)reader.GetInt64(4);
                    si.UserName = reader.GetString(5);
                    si.Password = SecurityUtil.Decrypt(reader.GetString(6));
                    si.ShowAdminShares = reader.GetBoolean(7);
                    si.SortID = (int)reader.GetInt64(8);
                    si.FtpProtocolType = (FtpProtocolType)reader.GetInt64(9);
                    si.FtpActiveMode = reader.GetBoolean(10);
                    si.SftpLoginType = (SftpLoginType)reader.GetInt64(11);
                    si.SftpKeyfilePath = reader.GetString(12);
                    si.IconType = (IconType)reader.GetInt64(13);
                    si.ServerEncodingName = reader.GetString(14);
                    if (si.ServerEncodingName == null || si.ServerEncodingName.Equals(""))
                    {
                        si.ServerEncodingName = "utf-8";
                    }
                    si.IsQuickConnectServerInfo = reader.GetBoolean(15);
                    si.WebdavType = (WebdavType)reader.GetInt64(16);
                    si.UpdateTick = reader.GetInt64(17);
                    si.Props = ServerInfoPropsWithID(sid);
                    return si;
                }
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
            return null;
        }

        /// <summary>
        /// Loads the extra key/value pairs for one entry, leaving out pairs whose key or value is
        /// null. A duplicate key makes Dictionary.Add throw; the error is logged and the pairs
        /// gathered before it are returned.
        /// </summary>
        public Dictionary<String, String> ServerInfoPropsWithID(string sid)
        {
            Dictionary<String, String> dic = new Dictionary<String, String>();
            SQLiteCommand cmd = Shared.PrepareCommand(
                "SELECT key, value FROM server_props WHERE server_uuid = {0}", sv(sid));
            SQLiteDataReader reader = null;
            try
            {
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    String key = reader.GetString(0);
                    String value = reader.GetString(1);
                    if (key != null && value != null)
                    {
                        dic.Add(key, value);
                    }
                }
            }
            catch (Exception e)
            {
                CommonUtil.LogDebug(e);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
            return dic;
        }

        public void UpdateServerInfo(ServerInfo si)
        {
            // An entry with an empty ServerID is still inserted, because SaveOrUpdateServerInfo
            // treats a missing ID as new.
            SaveOrUpdateServerInfo(si, false);
        }

        public void SaveServerInfo(ServerInfo si)
        {
            SaveOrUpdateServerInfo(si, true);
        }

        /// <summary>
        /// Stamps UpdateTick unless disableUpdateCloud is set, then inserts or updates the
        /// server_info row, then replaces the props. Each step is a separate statement. A failed
        /// INSERT or UPDATE returns before the props are touched. A failed props delete leaves the
        /// row written with its old props.
        /// </summary>
        public void SaveOrUpdateServerInfo(ServerInfo si, bool isNewServerInfo)
        {
            if (!disableUpdateCloud)
            {
                si.UpdateTick = DateTimeUtil.DateTimeToJavaTick(DateTime.Now);
            }
            // An empty ServerID forces the insert path, since there is no row to match. A new GUID
            // string becomes the key. A ServerID the caller set with isNewServerInfo true is
            // inserted exactly as given.
            if (CommonUtil.IsEmpty(si.ServerID) || isNewServerInfo)
            {
                if (CommonUtil.IsEmpty(si.ServerID))
                {
                    si.ServerID = Guid.NewGuid().ToString();
                }
                SQLiteConnection con = Shared.GetDBConnection();
                //for new server info . get SortID
                if (si.SortID == 0)
                {
                    // A SortID of zero means unset, so the entry is placed after the current
                    // maximum. Example: existing sorts 1, 2 and 5 give 6. On an empty table MAX is
                    // NULL and SortID stays 0; a query error is logged and also leaves 0.
                    using (var maxCmd = con.CreateCommand())
                    {
                        maxCmd.CommandText = "SELECT MAX(sort) FROM server_info";
                        SQLiteDataReader reader = null;
                        try
                        {
                            reader = maxCmd.ExecuteReader();
                            if (reader.Read() && !reader.IsDBNull(0))
                            {
                                si.SortID = reader.GetInt32(0) + 1;
                            }
                        }
                        catch (Exception e)
                        {
                            CommonUtil.LogDebug(e);
                        }
                        finally
                        {
                            if (reader != null)
                            {
                                reader.Close();
                            }
                        }
                    }
                }

                // The nineteen placeholders map in order to the nineteen values. sv and svEncrypt
                // add their own quotes, so the template has none.
                if (!Shared.RunNonQueryCommand("INSERT INTO server_info (" +
                    "  server_uuid, protocol_type, display_name, host, path, port, " +
                    "  username, passwdencrypt, show_admin_shares, sort," +
                    "  ftp_protocol_type, ftp_active_mode, sftp_login_type, sftp_key_path, icon_type, " +
                    "  server_encoding_name, is_quick_conn, webdav_type, update_tick" +
                    "  )  VALUES (" +
                    "  {0}, {1}, {2}, {3}, {4}, {5}, " +
                    "  {6}, {7}, {8}, {9}," +
                    "  {10}, {11}, {12}, {13}, {14}, " +
                    "  {15}, {16}, {17}, {18}" +
                    "  )",
                    sv(si.ServerID), iv(si.ProtocolType), sv(si.DisplayName), sv(si.Host), sv(si.Path), iv(si.Port),
                    sv(si.UserName), svEncrypt(si.Password), iv(si.ShowAdminShares), iv(si.SortID),
                    iv(si.FtpProtocolType), iv(si.FtpActiveMode), iv(si.SftpLoginType), sv(si.SftpKeyfilePath), iv(si.IconType),
                    sv(si.ServerEncodingName), iv(si.IsQuickConnectServerInfo), iv(si.WebdavType), iv(si.UpdateTick)
                    ))
                {
                    CommonUtil.LogDebug("Failed to save new server info!!! ");
                    return;
                }
            }
            else
            {
                // The placeholders are numbered differently from the insert: server_uuid moves to
                // {18} in the WHERE clause. sort is written from SortID, so an update keeps
                // whatever position the caller set.
                if (!Shared.RunNonQueryCommand("UPDATE server_info SET " +
                    "  protocol_type={0}, display_name={1}, host={2}, path={3}, port={4}, " +
                    "  username={5}, passwdencrypt={6}, show_admin_shares={7}, sort={8}," +
                    "  ftp_protocol_type={9}, ftp_active_mode={10}, sftp_login_type={11}, sftp_key_path={12}, icon_type={13} , " +
                    "  server_encoding_name={14}, is_quick_conn={15}, webdav_type={16}, update_tick={17}" +
                    "  WHERE server_uuid={18}" +
                    "  ",
                    iv(si.ProtocolType), sv(si.DisplayName), sv(si.Host), sv(si.Path), iv(si.Port),
                    sv(si.UserName), svEncrypt(si.Password), iv(si.ShowAdminShares), iv(si.SortID),
                    iv(si.FtpProtocolType), iv(si.FtpActiveMode), iv(si.SftpLoginType), sv(si.SftpKeyfilePath), iv(si.IconType),
                    sv(si.ServerEncodingName), iv(si.IsQuickConnectServerInfo), iv(si.WebdavType), iv(si.UpdateTick), sv(si.ServerID)
                    ))
                {
                    CommonUtil.LogDebug("Failed to update server info!!! ");
                    return;
                }
            }
            //insert serverinfo props
            if (!Shared.RunNonQueryCommand("DELETE FROM server_props WHERE server_uuid={0}", sv(si.ServerID)))
            {
                // Stopping here means new pairs are never written on top of old pairs that could
                // not be removed.
                CommonUtil.LogDebug("Failed to delete old server_props ");
                return;
            }
            else
            {
                // Props must not be null here, because foreach over a null dictionary throws. Each
                // pair is its own INSERT; a failed pair is logged and the loop goes on with the
                // rest.
                Dictionary<String, String> dic = si.Props;
                foreach (String key in dic.Keys)
                {
                    String value = dic[key];
                    if (!Shared.RunNonQueryCommand("\r\n INSERT INTO server_props (server_uuid, key, value) " +
                    " VALUES ({0}, {1}, {2})",
                     sv(si.ServerID), sv(key), sv(value)))
                    {
                        CommonUtil.LogDebug("Failed to insert server_props:" + key + ":" + value);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the row first and then its props, both matched by ServerID. If the row delete
        /// fails, the props are left in place.
        /// </summary>
        public void DeleteServerInfo(ServerInfo si)
        {
            if (!Shared.RunNonQueryCommand("DELETE FROM server_info WHERE server_uuid={0}", sv(si.ServerID)))
            {
                CommonUtil.LogDebug("Failed to delete server_info ");
                return;
            }
            else
            {
                if (!Shared.RunNonQueryCommand("DELETE FROM server_props WHERE server_uuid={0}", sv(si.ServerID)))
                {
                    CommonUtil.LogDebug("Failed to delete server_props ");
                    return;
                }
            }
        }

        /// <summary>
        /// Moves the entry to its SortID in two steps. First, every row at or above that position
        /// moves up one, and each shifted row gets the same tick. Example: A=1, B=2, C=3 with C
        /// moved to 1 becomes A=2, B=3, C=4, and then C is set to 1. Gaps left behind are not
        /// closed up.
        /// </summary>
        public void SortServerInfo(ServerInfo serverInfo)
        {
            //make all later serverinfo add 1;
            long tick = DateTimeUtil.DateTimeToJavaTick(DateTime.Now);
            SQLiteConnection con = Shared.GetDBConnection();
            using (var sortCommand = con.CreateCommand())
            {
                sortCommand.CommandText = "UPDATE server_info SET sort=sort+1, update_tick=@tick WHERE sort>=@sort_id";
                sortCommand.Parameters.AddWithValue("@sort_id", serverInfo.SortID);
                sortCommand.Parameters.AddWithValue("@tick", tick);
                sortCommand.ExecuteNonQuery();
            }

            using (var sortCommand = con.CreateCommand())
            {
                // This must run after the shift. Run first, the shift would push the entry itself
                // up to SortID+1.
                sortCommand.CommandText = "UPDATE server_info SET sort=@sort_id, update_tick=@tick WHERE server_uuid=@server_id";
                sortCommand.Parameters.AddWithValue("@sort_id", serverInfo.SortID);
                sortCommand.Parameters.AddWithValue("@server_id", serverInfo.ServerID);
                sortCommand.Parameters.AddWithValue("@tick", tick);
                sortCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Makes a quoted SQL literal by doubling single quotes, so it's becomes 'it''s'. Null
        /// becomes an empty literal, so a null field is stored as empty text, not NULL.
        /// </summary>
        private string sv(string str)
        {
            if (str == null)
            {
                return "''";
            }
            str = str.Replace("'", "''");
            return "'" + str + "'";
        }

        /// <summary>
        /// Encrypts and then quotes the result without doubling any quotes in it. Null is stored as
        /// an empty literal and is not encrypted.
        /// </summary>
        private String svEncrypt(String str)
        {
            if (str == null)
            {
                return "''";
            }
            String encrypted = SecurityUtil.Encrypt(str);
            return "'" + encrypted + "'";
        }

        /// <summary>
        /// The compiler picks the overload by argument type, so each field becomes an integer in
        /// the SQL text. A ushort Port widens to this Int32 overload, and UpdateTick uses the Int64
        /// one.
        /// </summary>
        private int iv(Int32 intOrEnum)
        {
            return intOrEnum;
        }

        private long iv(Int64 intOrEnum)
        {
            return intOrEnum;
        }

        /// <summary>
        /// True is stored as 1 and false as 0, which GetBoolean reads back when loading.
        /// </summary>
        private int iv(Boolean boolValue)
        {
            if (boolValue)
            {
                return 1;
            }
            return 0;
        }

        private int iv(ProtocolType intOrEnum)
        {
            return (int)intOrEnum;
        }

        private int iv(FtpProtocolType intOrEnum)
        {
            return (int)intOrEnum;
        }

        private int iv(SftpLoginType intOrEnum)
        {
            return (int)intOrEnum;
        }

        /// <summary>
        /// Returns object rather than int, but the boxed value still formats as the same integer.
        /// </summary>
        private object iv(IconType iconType)
        {
            return (int)iconType;
        }

        private object iv(WebdavType webdavType)
        {
            return (int)webdavType;
        }
    }
}
