/*
 * Keeps one shared SQLite connection for the app, defines the schema for settings, servers,
 * favorites and sync data, and lets FavoriteDAO store and load favorites through that connection.
 * The first read of Shared runs the constructor. It creates the tables if the database file is
 * missing, opens the connection and leaves it open, then checks whether db_version holds the
 * current version number. When the number is not found it calls the upgrade hook. FavoriteDAO
 * builds every command from that one connection, reads favorites in sort order, joins them to
 * server records loaded through ServerInfoDAO, and keeps extra key-value properties in
 * favorites_props, keyed by the favorite row id. Inserting and reordering make room for a position
 * by shifting the sort value of later rows up by one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Text;

using System.Data.SQLite;
using Tallenia.Utils;
using Tallenia.DAO.Model;

namespace Tallenia.DAO
{
    /// <summary>
    /// Singleton around one SQLiteConnection. The constructor is private, so Shared is the only way
    /// to get an instance, and every FavoriteDAO call goes through this same connection.
    /// </summary>
    class DBManager
    {
        /// <summary>
        /// The first read constructs the instance, which may create the database file and its
        /// tables and then opens the connection. Later reads return that same instance.
        /// </summary>
        public static DBManager Shared
        {
            get
            {
                if (_db == null)
                {
                    _db = new DBManager();
                }
                return _db;
            }
        }

        /// <summary>
        /// Opened in the constructor and left open until CloseDB. GetDBConnection hands out this
        /// same object to every caller, so disposing it from one DAO would close it for all of
        /// them.
        /// </summary>
        private SQLiteConnection conn;
        /// <summary>
        /// In the code shown, this lock guards only CreateTables.
        /// </summary>
        private readonly object syncLock = new object();
        private static DBManager _db = null;
        /// <summary>
        /// Inserted into db_version when the tables are created, and looked up by exact value on
        /// every start.
        /// </summary>
        private static int _currentDatabaseVersion = 210223;

        private DBManager()
        {
            string dbFilePath = PathUtil.DatabaseFilePath;
            // Constructing the connection neither opens it nor creates the file, so the
            // File.Exists check below still tells a new database from an existing one.
            conn = new SQLiteConnection("data source=" + dbFilePath);
            if (!File.Exists(dbFilePath))
            {
                CreateTables();
            }
            // OpenAndReturn opens the connection and returns the same object, so its State is
            // checked right after the open. On failure the error is logged and shown and the
            // version check is skipped. The constructor does not throw in that case, so the
            // instance is still stored as Shared with a connection that is not open.
            if (conn.OpenAndReturn().State != System.Data.ConnectionState.Open)
            {
                string exceptionMessage = string.Format(LocalizationUtil.GetString("open_db_error"), dbFilePath);
                CommonUtil.LogError(exceptionMessage);
                CommonUtil.ShowError(exceptionMessage);
            }
            else
            {
                CommonUtil.LogDebug("OpenDB:" + dbFilePath);
                SQLiteCommand cmd = new SQLiteCommand();
                cmd.Connection = conn;
                //查找当前数据库版本
                cmd.CommandText = string.Format("SELECT ver FROM db_version where ver={0}", _currentDatabaseVersion);
                bool versionFound;
                // The query matches only the exact current version. Another stored number, an
                // empty table, or a missing db_version table (which throws and is caught below)
                // all count as not found.
                try
                {
                    var reader = cmd.ExecuteReader();
                    if (reader.Read() == false)
                    {
                        versionFound = false;
                    }
                    else
                    {
                        versionFound = true;
                    }
                    reader.Close();
                }
                catch (Exception ex)
                {
                    CommonUtil.LogError(ex);
                    versionFound = false;
                }
                if (versionFound == false)
                {
                    // Runs only when the version check fails, and its return value is not used.
                    DatabaseReleaseUpgrade();
                }
            }
        }

        /// <summary>
        /// Closes the shared connection but keeps the instance, so later callers of Shared get back
        /// a connection that is closed.
        /// </summary>
        public void CloseDB()
        {
            conn.Close();
        }

        public SQLiteConnection GetDBConnection()
        {
            return conn;
        }

        /// <summary>
        /// cmdtext is a composite format string. string.Format writes the cmdparam values into the
        /// SQL text itself instead of binding them as parameters, so literal braces must be doubled
        /// and text values need their own quotes. For example, ("DELETE FROM settings WHERE
        /// id={0}", 5) gives "DELETE FROM settings WHERE id=5". The caller owns the returned
        /// command.
        /// </summary>
        public SQLiteCommand PrepareCommand(string cmdtext, params object[] cmdparam)
        {
            return new SQLiteCommand() { Connection = conn, CommandText = string.Format(cmdtext, cmdparam) };
        }

        /// <summary>
        /// Any exception from ExecuteNonQuery is logged at debug level and reported as false. True
        /// means only that the statement ran; it does not mean that any row changed. A malformed
        /// format string throws inside PrepareCommand, before the try, and reaches the caller.
        /// </summary>
        public bool RunNonQueryCommand(string cmdtext, params object[] cmdparam)
        {
            SQLiteCommand cmd = PrepareCommand(cmdtext, cmdparam);
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                CommonUtil.LogDebug(ex);
                return false;
            }
            return true;
        }

        private bool DatabaseReleaseUpgrade()
        {
            return false;
        }

        /// <summary>
        /// Every CREATE uses IF NOT EXISTS, but the db_version INSERT has no such guard, so each
        /// run adds another version row. The method expects the connection to be closed and leaves
        /// it closed. If any statement throws, the Close at the end is skipped and the exception
        /// propagates out of the constructor.
        /// </summary>
        private void CreateTables()
        {
            lock (syncLock)
            {
                conn.Open();
                // One command object is reused for every statement by swapping its CommandText.
                SQLiteCommand cmd = new SQLiteCommand() { Connection = conn };

                //数据库版本
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS db_version(ver INTEGER)";
                cmd.ExecuteNonQuery();
                // Written in the same pass that creates the tables, so a newly created database
                // passes the version check in the constructor.
                cmd.CommandText = string.Format("INSERT INTO db_version VALUES({0})", _currentDatabaseVersion);
                cmd.ExecuteNonQuery();

                //app设置 key-value
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS settings(id INTEGER PRIMARY KEY, key TEXT, value TEXT)";
                // The index on key is not unique, so the table can hold more than one row with the
                // same key.
                cmd.ExecuteNonQuery();
                cmd.CommandText = "CREATE INDEX IF NOT EXISTS settings_idx ON settings(key)";
                cmd.ExecuteNonQuery();

                //服务器信息
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS server_info(id INTEGER PRIMARY KEY, \r\n" +
                    "  server_uuid TEXT, protocol_type INTEGER, display_name TEXT, host TEXT, path TEXT, port INTEGER, \r\n" +
                    "  username TEXT, passwdencrypt TEXT, show_admin_shares INTEGER, sort INTEGER,\r\n" +
                    "  ftp_protocol_type INTEGER, ftp_active_mode INTEGER, sftp_login_type INTEGER, sftp_key_path TEXT, icon_type INTEGER,\r\n" +
                    "  server_encoding_name TEXT, is_quick_conn INTEGER, webdav_type INTEGER, update_tick INTEGER)";
                // server_uuid is the text key that server_props, favorites and sync_info use to
                // refer to a server. The integer id is not used for those links.
                cmd.ExecuteNonQuery();
                cmd.CommandText = "CREATE INDEX IF NOT EXISTS server_info_idx ON server_info(server_uuid)";
                cmd.ExecuteNonQuery();

                //服务器属性信息
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS server_props (id INTEGER PRIMARY KEY, \r\n" +
                    "  server_uuid TEXT, key TEXT, value TEXT)";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "CREATE INDEX IF NOT EXISTS server_props_idx ON server_props(server_uuid)";
                cmd.ExecuteNonQuery();

                //收藏夹
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS favorites (id INTEGER PRIMARY KEY, name TEXT, path TEXT, \r\n" +
                    "  size INTEGER, parent_name TEXT, parent_path TEXT, timestamp INTEGER, protocol_type INTEGER, \r\n" +
                    "  server_uuid TEXT, sort INTEGER, type INTEGER)";
                // sort holds the display order and type holds the FavoriteType value. FavoriteDAO
                // never reads or writes size or timestamp.
                cmd.ExecuteNonQuery();
                cmd.CommandText = "CREATE INDEX IF NOT EXISTS favorites_idx ON favorites(path)";
                cmd.ExecuteNonQuery();

                //收藏夹的额外属性
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS favorites_props (id INTEGER PRIMARY KEY, favorite_id INTEGER, key TEXT, value TEXT)";
                // Rows are linked to favorites.id only through favorite_id, with no foreign key,
                // so they go away only when code deletes them, as UnfavoriteItem does.
                cmd.ExecuteNonQuery();
                cmd.CommandText = "CREATE INDEX IF NOT EXISTS favorites_props_idx ON favorites_props(favorite_id)";
                cmd.ExecuteNonQuery();

                //同步信息
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS sync_info (id INTEGER PRIMARY KEY, server_uuid TEXT, \r\n" +
                    "last_sync_time INTEGER, sync_status INTEGER, auto_sync INTEGER, sync_direction INTEGER, remote_folder_path TEXT, \r\n" +
                    "remote_folder_name TEXT, local_folder_name TEXT)";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "CREATE INDEX IF NOT EXISTS sync_info_idx ON sync_info(server_uuid)";
                cmd.ExecuteNonQuery();

                //同步信息的额外属性
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS sync_info_props (id INTEGER PRIMARY KEY, \r\n" +
                    "sync_info_id INTEGER, key TEXT, value TEXT)";
                // Linked to sync_info.id through sync_info_id in the same way that favorites_props
                // is linked to favorites.
                cmd.ExecuteNonQuery();
                cmd.CommandText = "CREATE INDEX IF NOT EXISTS sync_info_props_idx ON sync_info_props(sync_info_id)";
                cmd.ExecuteNonQuery();

                // Closed here so that the constructor's OpenAndReturn does the open it keeps.
                conn.Close();
            }
        }
    }

    /// <summary>
    /// Holds no state of its own. Each method fetches the shared connection, so instances can be
    /// created wherever they are needed.
    /// </summary>
    public class FavoriteDAO
    {
        /// <summary>
        /// Works in two passes. The first reads all favorite rows in ascending sort order and
        /// builds Favorite objects. The second runs after the first reader is closed and loads the
        /// favorites_props rows for each favorite. An exception in the first pass is logged, and
        /// the favorites read before it are still returned.
        /// </summary>
        public List<Favorite> GetAllFavorites()
        {
            ServerInfoDAO dao = new ServerInfoDAO();
            // Server records are loaded once, up front, so each favorite can be matched to its
            // ServerInfo in memory without a query per row.
            List<ServerInfo> dataSource = dao.GetServerInfos();

            List<Favorite> favorites = new List<Favorite>();
            SQLiteConnection conn = DBManager.Shared.GetDBConnection();
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT id, name, path, parent_name, parent_path, protocol_type, server_uuid, sort, type FROM favorites ORDER BY sort ASC";
                SQLiteDataReader reader = null;
                try
                {
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        ProtocolType protocolType = (ProtocolType)Convert.ToInt32(reader["protocol_type"]);
                        // Text columns are read with "as string", so a NULL column (e.g. an empty
                        // server ID) reads as null instead of ending the loop.
                        string serverID = reader["server_uuid"] as string;
                        // Both the item and its parent are marked as directories, whatever was
                        // stored, and they share the row's protocol and server ID.
                        Metadata parentMetadata = new Metadata()
                        {
                            Name = reader["parent_name"] as string,
                            Path = reader["parent_path"] as string,
                            IsDir = true,
                            ProtocolType = protocolType,
                            ServerID = serverID,
                        };
                        Metadata metadata = new Metadata()
                        {
                            Name = reader["name"] as string,
                            Path = reader["path"] as string,
                            IsDir = true,
                            ProtocolType = protocolType,
                            ServerID = serverID,
                            Parent = parentMetadata,
                        };
                        Favorite fav = new Favorite()
                        {
                            FavoriteID = reader.GetInt64(reader.GetOrdinal("id")),
                            ProtocolType = protocolType,
                            ServerID = serverID,
                            SortID = reader.GetInt64(reader.GetOrdinal("sort")),
                            Type = (FavoriteType)reader.GetInt32(reader.GetOrdinal("type")),
                            Metadata = metadata,
                        };
                        // The stored path doubles as the file-system id for both the item and its
                        // parent, so Aliyun favorites must be saved with their path already in
                        // that form.
                        if (protocolType == ProtocolType.Aliyun)
                        {
                            //路径格式形如 driveid:folderid
                            metadata.Fsid = metadata.Path;
                            parentMetadata.Fsid = parentMetadata.Path;

                        }

                        //这种情况是为了兼容webdav serverid为空的情况
                        if ((fav.Type != FavoriteType.Server))
                        {
                            // The loop has no break, so if several servers share an ID the last
                            // one wins. With no match, or with a null serverID, ServerInfo stays
                            // unset.
                            foreach (ServerInfo serverInfo in dataSource)
                            {
                                if (serverInfo.ServerID.Equals(serverID))
                                {
                                    fav.ServerInfo = serverInfo;
                                }
                            }
                            // Rows of type Server are read but never added, so they do not appear
                            // in the result or get their properties loaded.
                            favorites.Add(fav);
                        }
                    }
                }
                catch (Exception ex)
                {
                    CommonUtil.LogError(ex);
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                }

                //补全集合里的额外属性
                foreach (Favorite favorite in favorites)
                {
                    // One query per favorite, so N favorites cost N further queries after the main
                    // read.
                    using (SQLiteCommand cmd1 = conn.CreateCommand())
                    {
                        cmd1.CommandText = "SELECT key, value FROM favorites_props WHERE favorite_id=@favorite_id";
                        cmd1.Parameters.AddWithValue("@favorite_id", favorite.FavoriteID);
                        SQLiteDataReader reader1 = null;
                        try
                        {
                            reader1 = cmd1.ExecuteReader();
                            while (reader1.Read())
                            {
                                string key = reader1.GetString(reader1.GetOrdinal("key"));
                                string value = reader1.GetString(reader1.GetOrdinal("value"));
                                // Every property goes into the favorite's props. SHARE_DRIVE_ID is
                                // also copied back to Metadata.SharedDriveID, the reverse of how
                                // FavoriteItem stores that field.
                                favorite.SetPropValue(key, value);
                                if ("SHARE_DRIVE_ID".Equals(key))
                                {
                                    favorite.Metadata.SharedDriveID = value;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            CommonUtil.LogError(ex);
                        }
                        finally
                        {
                            if (reader1 != null)
                            {
                                reader1.Close();
                            }
                        }
                    }
                }
                return favorites;
            }
        }

        /// <summary>
        /// Matches only on path plus serverInfo.ServerID, the same pair that UnfavoriteItem deletes
        /// by; name and type are not compared. A query error is logged and reads as not favorited.
        /// </summary>
        public bool IsFavoritedItem(ServerInfo serverInfo, Metadata metadata)
        {
            bool favorited = false;
            SQLiteConnection conn = DBManager.Shared.GetDBConnection();
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(id) FROM favorites WHERE path=@path AND server_uuid=@server_uuid";
                cmd.Parameters.AddWithValue("@path", metadata.Path);
                cmd.Parameters.AddWithValue("@server_uuid", serverInfo.ServerID);
                SQLiteDataReader reader = null;
                try
                {
                    reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        // COUNT always returns one row, so duplicate rows for the same path and
                        // server still give true.
                        if (reader.GetInt32(0) > 0)
                        {
                            favorited = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    CommonUtil.LogDebug(ex);
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                }
            }
            return favorited;
        }

        //添加到收藏夹
        public void FavoriteItem(Favorite favorite, ServerInfo serverInfo)
        {
            // Works in four steps: choose or make room for the sort position, insert the row, read
            // the new row id into favorite.FavoriteID, then write the properties under that id.
            // protocol_type and server_uuid are taken from serverInfo, not from the favorite.
            Metadata metadata = favorite.Metadata;
            SQLiteConnection conn = DBManager.Shared.GetDBConnection();
            //获取当前最大的sort id
            if (favorite.SortID == 0)
            {
                // A SortID of 0 means append at the end, using MAX(sort)+1; existing values 0,1,2
                // give 3. On an empty table MAX is NULL, so SortID stays 0.
                using (SQLiteCommand cmdSortID = conn.CreateCommand())
                {
                    cmdSortID.CommandText = "SELECT MAX(sort) FROM favorites";
                    SQLiteDataReader sortIDReader = null;
                    try
                    {
                        sortIDReader = cmdSortID.ExecuteReader();
                        if (sortIDReader.Read())
                        {
                            if (!sortIDReader.IsDBNull(0))
                            {
                                favorite.SortID = sortIDReader.GetInt32(0) + 1;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        CommonUtil.LogDebug(ex);
                    }
                    finally
                    {
                        if (sortIDReader != null)
                        {
                            sortIDReader.Close();
                        }
                    }
                }
            }
            else
            {
                //将sort id从新按照顺序排列
                using (SQLiteCommand cmdSortID = conn.CreateCommand())
                {
                    // A nonzero SortID inserts at that position by moving every row at or after it
                    // down by one. Existing values 0,1,2,3 with SortID 2 become 0,1,3,4, which
                    // leaves 2 free for the new row. Position 0 cannot be requested this way,
                    // because 0 means append.
                    cmdSortID.CommandText = "UPDATE favorites SET sort=sort+1 WHERE sort>=@sort_id";
                    cmdSortID.Parameters.AddWithValue("@sort_id", favorite.SortID);
                    cmdSortID.ExecuteNonQuery();
                }
            }
            //插入收藏夹数据
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO favorites (name, path, parent_name, parent_path, protocol_type, server_uuid, sort, type) " +
                    "VALUES(@name, @path, @parent_name, @parent_path, @protocol_type, @server_uuid, @sort_id, @type)";
                cmd.Parameters.AddWithValue("@name", metadata.Name);
                cmd.Parameters.AddWithValue("@path", metadata.Path);
                // A missing parent is stored as empty strings, so GetAllFavorites reads it back as
                // "" and not null.
                if (metadata.Parent != null)
                {
                    cmd.Parameters.AddWithValue("@parent_name", metadata.Parent.Name);
                    cmd.Parameters.AddWithValue("@parent_path", metadata.Parent.Path);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@parent_name", "");
                    cmd.Parameters.AddWithValue("@parent_path", "");
                }
                cmd.Parameters.AddWithValue("@protocol_type", serverInfo.ProtocolType);
                cmd.Parameters.AddWithValue("@server_uuid", serverInfo.ServerID);
                cmd.Parameters.AddWithValue("@sort_id", favorite.SortID);
                cmd.Parameters.AddWithValue("@type", favorite.Type);
                cmd.ExecuteNonQuery();
            }

            //获取插入的ID
            using (SQLiteCommand cmdID = conn.CreateCommand())
            {
                // last_insert_rowid is tracked per connection. It returns the row just added
                // because the INSERT ran on this same shared connection with no other insert in
                // between.
                cmdID.CommandText = "SELECT last_insert_rowid()";
                SQLiteDataReader readerID = null;
                try
                {
                    readerID = cmdID.ExecuteReader();
                    if (readerID.Read())
                    {
                        favorite.FavoriteID = readerID.GetInt64(0);
                    }
                }
                catch (Exception ex)
                {
                    CommonUtil.LogError(ex);
                }
                finally
                {
                    if (readerID != null)
                    {
                        readerID.Close();
                    }
                }
                cmdID.ExecuteNonQuery();
            }

            //按道理来说,即便插入额外属性失败,也最好回滚操作,不过既然插入失败,也很难删除
            if (CommonUtil.IsNotEmpty(metadata.SharedDriveID))
            {
                // Copying SharedDriveID into the props before the loop means it is saved as a
                // favorites_props row, which GetAllFavorites turns back into
                // Metadata.SharedDriveID.
                favorite.SetPropValue("SHARE_DRIVE_ID", metadata.SharedDriveID);
            }
            // One INSERT per property. Rows already stored for this favorite_id are not cleared
            // first.
            foreach (KeyValuePair<string, string> pair in favorite.Props)
            {
                //构造SQL语句,插入额外属性
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "INSERT INTO favorites_props (favorite_id, key, value) VALUES (@favorite_id, @key, @value)";
                    cmd.Parameters.AddWithValue("@favorite_id", favorite.FavoriteID);
                    cmd.Parameters.AddWithValue("@key", pair.Key);
                    cmd.Parameters.AddWithValue("@value", pair.Value);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        //取消收藏
        public void UnfavoriteItem(Favorite favorite)
        {
            // Deletes every favorite row that matches path plus favorite.ServerID, then deletes
            // the properties stored under favorite.FavoriteID. The remaining sort values are not
            // renumbered, so a gap is left behind; ordering by sort still works with it.
            Metadata metadata = favorite.Metadata;
            SQLiteConnection conn = DBManager.Shared.GetDBConnection();
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM favorites WHERE path=@path AND server_uuid=@server_uuid";
                cmd.Parameters.AddWithValue("@path", metadata.Path);
                cmd.Parameters.AddWithValue("@server_uuid", favorite.ServerID);
                cmd.ExecuteNonQuery();
            }
            using (SQLiteCommand cmd1 = conn.CreateCommand())
            {
                cmd1.CommandText = "DELETE FROM favorites_props WHERE favorite_id=@favorite_id";
                cmd1.Parameters.AddWithValue("@favorite_id", favorite.FavoriteID);
                cmd1.ExecuteNonQuery();
            }
        }

        //排序操作
        public void SortFavoriteItem(Favorite favorite)
        {
            // Moves a favorite to favorite.SortID. It first shifts every row at or after that
            // position, including the moved row if it is among them, then sets the moved row's own
            // sort. For example, A0,B1,C2 with C moved to 0 shift to A1,B2,C3, and then C becomes
            // 0, giving C0,A1,B2. Gaps left at the old position are not closed.
            SQLiteConnection conn = DBManager.Shared.GetDBConnection();
            //将sort id从新按照顺序排列
            using (SQLiteCommand cmdSortID = conn.CreateCommand())
            {
                cmdSortID.CommandText = "UPDATE favorites SET sort=sort+1 WHERE sort>=@sort_id";
                cmdSortID.Parameters.AddWithValue("@sort_id", favorite.SortID);
                cmdSortID.ExecuteNonQuery();
            }
            using (SQLiteCommand cmdSortID = conn.CreateCommand())
            {
                cmdSortID.CommandText = "UPDATE favorites SET sort=@sort_id WHERE id=@favorite_id";
                cmdSortID.Parameters.AddWithValue("@sort_id", favorite.SortID);
                cmdSortID.Parameters.AddWithValue("@favorite_id", favorite.FavoriteID);
                cmdSortID.ExecuteNonQuery();
            }
        }
    }
}
