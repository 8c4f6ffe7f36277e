/*
 * Reads and writes sync pairings in the sync_info table on the connection from DBManager.Shared,
 * keeping each pairing's string properties as key/value rows in sync_info_props linked by
 * sync_info_id. Loading first reads the main rows and matches each server_uuid against the server
 * list from ServerInfoDAO. Only after that reader closes does it run a second query per pairing
 * for its properties. Saving inserts the main row, takes its id from last_insert_rowid on the same
 * connection, then writes the properties under that id. ResetBadSync builds on GetAllSyncInfo and
 * DeleteSyncInfo to drop pairings whose local folder is gone.
 */
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Transactions;
using System.Windows;
using static Tallenia.DAO.Model.ServerInfo;
using static Tallenia.FileTransfer.Sync.SyncInfo;

namespace Tallenia.FileTransfer.Sync
{
    public class SyncInfoDAO
    {
        public List<SyncInfo> GetAllSyncInfo()
        {
            List<SyncInfo> infos = new List<SyncInfo>();
            // The application-wide connection, separate from the per-folder database of
            // SyncDBManager.
            SQLiteConnection conn = DBManager.Shared.GetDBConnection();
            // retrieve all the data
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT id, server_uuid, last_sync_time, sync_status, auto_sync, sync_direction, remote_folder_path, remote_folder_name, local_folder_name FROM sync_info";
                SQLiteDataReader sqlite_datareader = null;
                try
                {
                    ServerInfoDAO serverInfoDAO = new ServerInfoDAO();
                    // Fetched once per call and searched in memory for every row read below.
                    List<ServerInfo> serverInfos = serverInfoDAO.GetServerInfos();
                    //  Execute command
                    sqlite_datareader = cmd.ExecuteReader();
                    while (sqlite_datareader.Read())
                    {
                        SyncInfo syncInfo = new SyncInfo();
                        // ID
                        syncInfo.syncID = sqlite_datareader.GetInt64(sqlite_datareader.GetOrdinal("id"));
                        
                        // Remote server
                        ServerInfo remoteServerInfo = null;
                        string serverUUID = sqlite_datareader.GetString(sqlite_datareader.GetOrdinal("server_uuid"));
                        foreach (ServerInfo info in serverInfos)
                        {
                            if (serverUUID.Equals(info.ServerID))
                            {
                                remoteServerInfo = info;
                                break;
                            }
                        }
                        // A row whose server is not in the list is skipped, so that pairing is
                        // left out of the result while its rows stay in the table.
                        if (remoteServerInfo != null)
                        {
                            syncInfo.remoteServerInfo = remoteServerInfo;

                            // Last Sync time
                            if (!sqlite_datareader.IsDBNull(sqlite_datareader.GetOrdinal("last_sync_time")))
                            {
                                long syncTime = sqlite_datareader.GetInt64(sqlite_datareader.GetOrdinal("last_sync_time"));
                                // The column holds DateTime ticks as written by UpdateSyncStatus;
                                // NULL or a value of 0 or less leaves lastSyncTime at
                                // DateTime.MinValue.
                                if (syncTime > 0) syncInfo.lastSyncTime = new DateTime(syncTime);
                            }

                            // Status
                            syncInfo.status = (SyncInfo.SyncStatus)sqlite_datareader.GetInt32(sqlite_datareader.GetOrdinal("sync_status"));

                            // Auto sync
                            syncInfo.autoSync = sqlite_datareader.GetBoolean(sqlite_datareader.GetOrdinal("auto_sync"));

                            // Sync direction
                            syncInfo.syncDirection = (SyncInfo.SyncDirection)sqlite_datareader.GetInt32(sqlite_datareader.GetOrdinal("sync_direction"));

                            // Remote folder
                            string remoteFolderPath = sqlite_datareader.GetString(sqlite_datareader.GetOrdinal("remote_folder_path"));
                            string remoteFolderName = sqlite_datareader.GetString(sqlite_datareader.GetOrdinal("remote_folder_name"));
                            // Only the remote folder's path and name are stored; the server id and
                            // protocol come from the matched server, and IsDir is always true.
                            Metadata remoteFolderMeta = new Metadata
                            {
                                Name = remoteFolderName,
                                Path = remoteFolderPath,
                                ServerID = remoteServerInfo.ServerID,
                                ProtocolType = remoteServerInfo.ProtocolType,
                                IsDir = true
                            };
                            syncInfo.remoteFolderMeta = remoteFolderMeta;
                            // Local folder
                            string localFolderName = sqlite_datareader.GetString(sqlite_datareader.GetOrdinal("local_folder_name"));
                            // The local path is rebuilt from local_folder_name through
                            // SyncUtil.GetSyncFolderPath, so only the folder name is kept in the
                            // table.
                            Metadata localFolderMeta = Metadata.GenerateLocalMetadata(SyncUtil.GetSyncFolderPath(localFolderName), true);
                            syncInfo.localFolderMeta = localFolderMeta;
                            // Looked up again for every row, unlike the remote server list.
                            syncInfo.localServerInfo = serverInfoDAO.GetLocalServerInfo();

                            infos.Add(syncInfo);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // One try covers the whole loop, so an exception on one row stops the reading;
                    // pairings added before it are still returned.
                    CommonUtil.LogError(ex);
                }
                finally
                {
                    if (sqlite_datareader != null) sqlite_datareader.Close();
                }
            }

            // Query props
            foreach (SyncInfo info in infos)
            {
                // Runs only after the first reader is closed, with one query per loaded pairing.
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT key, value FROM sync_info_props WHERE sync_info_id=@sync_id";
                    cmd.Parameters.AddWithValue("@sync_id", info.syncID);
                    SQLiteDataReader sqlite_datareader = null;
                    try
                    {
                        sqlite_datareader = cmd.ExecuteReader();
                        while (sqlite_datareader.Read())
                        {
                            string key = sqlite_datareader.GetString(sqlite_datareader.GetOrdinal("key"));
                            string value = sqlite_datareader.GetString(sqlite_datareader.GetOrdinal("value"));
                            // If a key appears in more than one row, the value read last wins,
                            // because SetPropValue overwrites.
                            info.SetPropValue(key, value);
                            if ("SHARE_DRIVE_ID".Equals(key))
                            {
                                // Every pairing reaching this point got its remoteFolderMeta
                                // before infos.Add, so this assignment has an object to write to.
                                info.remoteFolderMeta.SharedDriveID = value;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged and the loop goes on to the next pairing, leaving
                        // this one's properties partly loaded.
                        CommonUtil.LogError(ex);
                    }
                    finally
                    {
                        if (sqlite_datareader != null) sqlite_datareader.Close();
                    }
                }
            }

            return infos;
        }

        public SyncInfo GetSyncInfoByName(string name)
        {
            // Stays null when no row has this local_folder_name; the method also returns null when
            // the row's server is not found.
            SyncInfo syncInfo = null;
            SQLiteConnection conn = DBManager.Shared.GetDBConnection();
            // retrieve all the data
            using (var cmd = conn.CreateCommand())
            {
                // Only the first matching row is used if several share the name.
                cmd.CommandText = "SELECT id, server_uuid, last_sync_time, sync_status, auto_sync, sync_direction, remote_folder_path, remote_folder_name, local_folder_name FROM sync_info WHERE local_folder_name=@local_folder_name";
                cmd.Parameters.AddWithValue("@local_folder_name", name);
                SQLiteDataReader sqlite_datareader = null;
                try
                {
                    ServerInfoDAO serverInfoDAO = new ServerInfoDAO();
                    List<ServerInfo> serverInfos = serverInfoDAO.GetServerInfos();
                    //  Execute command
                    sqlite_datareader = cmd.ExecuteReader();
                    if (sqlite_datareader.Read())
                    {
                        syncInfo = new SyncInfo();
                        // ID
                        syncInfo.syncID = sqlite_datareader.GetInt64(sqlite_datareader.GetOrdinal("id"));
                        
                        // Remote server
                        ServerInfo remoteServerInfo = null;
                        string serverUUID = sqlite_datareader.GetString(sqlite_datareader.GetOrdinal("server_uuid"));
                        foreach (ServerInfo info in serverInfos)
                        {
                            if (serverUUID.Equals(info.ServerID))
                            {
                                remoteServerInfo = info;
                                break;
                            }
                        }
                        // The early return null still runs the finally block, so the reader is
                        // closed, and no property query runs for that case.
                        if (remoteServerInfo != null)
                        {
                            syncInfo.remoteServerInfo = remoteServerInfo;

                            // Last Sync time
                            if (!sqlite_datareader.IsDBNull(sqlite_datareader.GetOrdinal("last_sync_time")))
                            {
                                long syncTime = sqlite_datareader.GetInt64(sqlite_datareader.GetOrdinal("last_sync_time"));
                                if (syncTime > 0) syncInfo.lastSyncTime = new DateTime(syncTime);
                            }

                            // Status
                            syncInfo.status = (SyncInfo.SyncStatus)sqlite_datareader.GetInt32(sqlite_datareader.GetOrdinal("sync_status"));

                            // Auto sync
                            syncInfo.autoSync = sqlite_datareader.GetBoolean(sqlite_datareader.GetOrdinal("auto_sync"));

                            // Sync direction
                            syncInfo.syncDirection = (SyncInfo.SyncDirection)sqlite_datareader.GetInt32(sqlite_datareader.GetOrdinal("sync_direction"));

                            // Remote folder
                            string remoteFolderPath = sqlite_datareader.GetString(sqlite_datareader.GetOrdinal("remote_folder_path"));
                            string remoteFolderName = sqlite_datareader.GetString(sqlite_datareader.GetOrdinal("remote_folder_name"));
                            Metadata remoteFolderMeta = new Metadata
                            {
                                Name = remoteFolderName,
                                Path = remoteFolderPath,
                                ServerID = remoteServerInfo.ServerID,
                                ProtocolType = remoteServerInfo.ProtocolType,
                                IsDir = true
                            };
                            syncInfo.remoteFolderMeta = remoteFolderMeta;
                            // Local folder
                            string localFolderName = sqlite_datareader.GetString(sqlite_datareader.GetOrdinal("local_folder_name"));
                            Metadata localFolderMeta = Metadata.GenerateLocalMetadata(SyncUtil.GetSyncFolderPath(localFolderName), true);
                            syncInfo.localFolderMeta = localFolderMeta;

                            syncInfo.localServerInfo = serverInfoDAO.GetLocalServerInfo();                            
                        }
                        else
                        {
                            // remote server not found
                            return null;
                        }
                    }

                }
                catch (Exception ex)
                {
                    // If the exception comes after the SyncInfo was created, that partly filled
                    // object still goes on to the property query and is returned.
                    CommonUtil.LogError(ex);
                }
                finally
                {
                    if (sqlite_datareader != null) sqlite_datareader.Close();
                }
            }

            // Query props
            if (syncInfo != null) {
                // Same property load as in GetAllSyncInfo, including the SHARE_DRIVE_ID copy onto
                // remoteFolderMeta.
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT key, value FROM sync_info_props WHERE sync_info_id=@sync_id";
                    cmd.Parameters.AddWithValue("@sync_id", syncInfo.syncID);
                    SQLiteDataReader sqlite_datareader = null;
                    try
                    {
                        sqlite_datareader = cmd.ExecuteReader();
                        while (sqlite_datareader.Read())
                        {
                            string key = sqlite_datareader.GetString(sqlite_datareader.GetOrdinal("key"));
                            string value = sqlite_datareader.GetString(sqlite_datareader.GetOrdinal("value"));
                            syncInfo.SetPropValue(key, value);
                            if ("SHARE_DRIVE_ID".Equals(key))
                            {
                                syncInfo.remoteFolderMeta.SharedDriveID = value;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        CommonUtil.LogError(ex);
                    }
                    finally
                    {
                        if (sqlite_datareader != null) sqlite_datareader.Close();
                    }
                }
            }
            
            return syncInfo;
        }

        public void SaveSyncInfo(SyncInfo syncInfo)
        {
            SQLiteConnection conn = DBManager.Shared.GetDBConnection();
            using (var cmd = conn.CreateCommand())
            {
                // id and last_sync_time are not written here; SQLite assigns id, which is read
                // back below.
                cmd.CommandText = "INSERT INTO sync_info (server_uuid, sync_status,"
                    + " auto_sync, sync_direction,"
                    + " remote_folder_path, remote_folder_name,"
                    + " local_folder_name)"
                    + " VALUES(@server_uuid, @sync_status, @auto_sync, @sync_direction,"
                    + " @remote_folder_path, @remote_folder_name,"
                    + " @local_folder_name)";
                cmd.Parameters.AddWithValue("@server_uuid", syncInfo.remoteServerInfo.ServerID);
                // The enums and the bool are passed as values of their own types; the load methods
                // read them back with GetInt32 and GetBoolean.
                cmd.Parameters.AddWithValue("@sync_status", syncInfo.status);
                cmd.Parameters.AddWithValue("@auto_sync", syncInfo.autoSync);
                cmd.Parameters.AddWithValue("@sync_direction", syncInfo.syncDirection);
                cmd.Parameters.AddWithValue("@remote_folder_path", syncInfo.remoteFolderMeta.Path);
                cmd.Parameters.AddWithValue("@remote_folder_name", syncInfo.remoteFolderMeta.Name);
                // Only the local folder's Name is stored, and the loaders rebuild the full path
                // from it.
                cmd.Parameters.AddWithValue("@local_folder_name", syncInfo.localFolderMeta.Name);

                // An exception from this INSERT is not caught, so neither the id read nor the
                // property rows below run.
                cmd.ExecuteNonQuery();
            }

            using (var cmd = conn.CreateCommand())
            {
                // last_insert_rowid is tracked per connection, so this must run on the same
                // connection right after the INSERT, before any other insert on it.
                cmd.CommandText = "SELECT last_insert_rowid()";
                SQLiteDataReader sqlite_datareader = null;
                try
                {

                    sqlite_datareader = cmd.ExecuteReader();
                    if (sqlite_datareader.Read())
                    {
                        // If the read fails or gives no row, syncID keeps its earlier value and
                        // the property rows below are written under it.
                        syncInfo.syncID = sqlite_datareader.GetInt64(0);
                    }
                }
                catch (Exception ex)
                {
                    CommonUtil.LogError(ex);
                }
                finally
                {
                    if (sqlite_datareader != null) sqlite_datareader.Close();
                }

                cmd.ExecuteNonQuery();
            }

            // One INSERT per property, written exactly as the dictionary holds them, with no check
            // for rows already present under this id.
            foreach (KeyValuePair<string, string> entry in syncInfo.Props)
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "INSERT INTO sync_info_props (sync_info_id, key, value)"
                    + " VALUES (@sync_info_id, @key, @value)";
                    cmd.Parameters.AddWithValue("@sync_info_id", syncInfo.syncID);
                    cmd.Parameters.AddWithValue("@key", entry.Key);
                    cmd.Parameters.AddWithValue("@value", entry.Value);

                    cmd.ExecuteNonQuery();
                }
            }

        }

        public SyncInfo.SyncStatus GetSyncStatus(long syncId)
        {
            // Waiting is returned both when no row has this id and when the query fails, so
            // callers cannot tell either case from a stored Waiting.
            SyncInfo.SyncStatus status = SyncInfo.SyncStatus.Waiting;
            using (var cmd = DBManager.Shared.GetDBConnection().CreateCommand())
            {
                cmd.CommandText = "SELECT sync_status FROM sync_info WHERE id=@sync_id";
                cmd.Parameters.AddWithValue("@sync_id", syncId);
                SQLiteDataReader sqlite_datareader = null;
                try
                {
                    sqlite_datareader = cmd.ExecuteReader();
                    if (sqlite_datareader.Read())
                    {
                        // Example: a stored 4 is cast to Failure.
                        status = (SyncInfo.SyncStatus)(sqlite_datareader.GetInt32(sqlite_datareader.GetOrdinal("sync_status")));
                    }
                }
                catch (Exception ex)
                {
                    CommonUtil.LogError(ex);
                }
                finally
                {
                    if (sqlite_datareader != null) sqlite_datareader.Close();
                }
            }
            return status;
        }

        public void UpdateSyncStatus(SyncInfo syncInfo)
        {
            using (var cmd = DBManager.Shared.GetDBConnection().CreateCommand())
            {
                cmd.CommandText = "UPDATE sync_info SET sync_status=@sync_status, last_sync_time=@last_sync_time WHERE id=@id";
                cmd.Parameters.AddWithValue("@sync_status", syncInfo.status);
                // Stamped with the local clock's ticks on every call, whatever the new status is;
                // the loaders turn it back with new DateTime(ticks).
                cmd.Parameters.AddWithValue("@last_sync_time", DateTime.Now.Ticks);
                cmd.Parameters.AddWithValue("@id", syncInfo.syncID);
                cmd.ExecuteNonQuery();
            }
        }

        public void UpdateSyncInfo(SyncInfo syncInfo)
        {
            using (var cmd = DBManager.Shared.GetDBConnection().CreateCommand())
            {
                // Only direction and auto_sync change; status, paths, last_sync_time and
                // properties stay as they were.
                cmd.CommandText = "UPDATE sync_info SET sync_direction=@sync_direction, auto_sync=@auto_sync WHERE id=@id";
                cmd.Parameters.AddWithValue("@sync_direction", syncInfo.syncDirection);
                cmd.Parameters.AddWithValue("@auto_sync", syncInfo.autoSync);
                cmd.Parameters.AddWithValue("@id", syncInfo.syncID);
                cmd.ExecuteNonQuery();
            }
        }

        public void DeleteSyncInfo(SyncInfo syncInfo)
        {
            SQLiteConnection conn = DBManager.Shared.GetDBConnection();
            using (var cmd = conn.CreateCommand())
            {
                // The main row and its properties are removed by two separate statements; an
                // exception from the first leaves both in place, and one from the second leaves
                // the properties.
                cmd.CommandText = "DELETE FROM sync_info WHERE id=@id";
                cmd.Parameters.AddWithValue("@id", syncInfo.syncID);
                cmd.ExecuteNonQuery();
            }

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM sync_info_props WHERE sync_info_id=@sync_info_id";
                cmd.Parameters.AddWithValue("@sync_info_id", syncInfo.syncID);
                cmd.ExecuteNonQuery();
            }

        }

        public void ResetBadSync()
        {
            try
            {
                using (var cmd = DBManager.Shared.GetDBConnection().CreateCommand())
                {
                    // Every pairing still marked Running or Waiting is set to Failure, so none
                    // stays in an in-progress state after this call.
                    cmd.CommandText = "UPDATE sync_info SET sync_status=@sync_status_failure WHERE sync_status=@sync_status_running OR sync_status=@sync_status_waiting";
                    cmd.Parameters.AddWithValue("@sync_status_failure", SyncInfo.SyncStatus.Failure);
                    cmd.Parameters.AddWithValue("@sync_status_running", SyncInfo.SyncStatus.Running);
                    cmd.Parameters.AddWithValue("@sync_status_waiting", SyncInfo.SyncStatus.Waiting);
                    cmd.ExecuteNonQuery();
                }

                // Delete invalid entry
                List<SyncInfo> syncInfos = GetAllSyncInfo();

                foreach(SyncInfo info in syncInfos)
                {
                    // A pairing whose local folder no longer exists on disk is removed along with
                    // its properties.
                    if (!System.IO.Directory.Exists(info.localFolderMeta.Path))
                    {
                        DeleteSyncInfo(info);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the UPDATE, is logged at debug level with its
                // message only and ends the cleanup.
                CommonUtil.LogDebug(ex.Message);
            }
        }
    }
}
