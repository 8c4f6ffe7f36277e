/*
 * Maintains the local_items table of a pairing's own database, which links each local file or
 * folder path to its remote path along with size and modification time. All methods use the
 * connection of the SyncDBManager passed in, so that manager must have opened it and not yet
 * closed it. Lookups go by local path or by remote path, always together with the directory flag,
 * and read only the first matching row. Add, update and delete report whether any row was affected
 * and let SQL errors reach the caller, while lookup errors are logged and give null.
 */
using Tallenia.DAO.Model;
using System;
using System.Data.SQLite;
using System.Windows;

namespace Tallenia.FileTransfer.Sync
{
    /**
     * DataAccessObject of Local item
     */
    public class SyncLocalDAO
    {
        /// <summary>
        /// Not owned here: this class never opens or closes its connection.
        /// </summary>
        private SyncDBManager dbManager;

        public SyncLocalDAO(SyncDBManager syncDBManager)
        {
            dbManager = syncDBManager;
        }

        /// <summary>
        /// Get item from Sqlite DB
        /// </summary>
        /// <param name="localMeta">Local item metadata</param>
        /// <returns>Metadata of the stored local item.</returns>
        public Metadata GetLocalItemByLocalMeta(Metadata localMeta)
        {
            Metadata item = null;
            // Null comes back both when no row matches and when the read fails.
            using (var cmd = dbManager.GetDBConnection().CreateCommand())
            {
                cmd.CommandText = "SELECT name, local_path, is_dir,"
                + " file_size, timestamp FROM local_items"
                + " WHERE local_path=@local_path AND is_dir=@is_dir";
                cmd.Parameters.AddWithValue("@local_path", localMeta.Path);
                // The flag is part of the key, so a path stored as a file is not found when looked
                // up as a directory.
                cmd.Parameters.AddWithValue("@is_dir", localMeta.IsDir);
                SQLiteDataReader sqlite_datareader = null;
                try
                {
                    sqlite_datareader = cmd.ExecuteReader();
                    if (sqlite_datareader.Read())
                    {
                        // remote_path is not selected, so the result lacks the remote side;
                        // timestamp is read with GetDateTime, matching how AddLocalItem and
                        // UpdateLocalItem write it as a DateTime.
                        item = new Metadata
                        {
                            Name = sqlite_datareader.GetString(sqlite_datareader.GetOrdinal("name")),
                            Path = sqlite_datareader.GetString(sqlite_datareader.GetOrdinal("local_path")),
                            IsDir = sqlite_datareader.GetBoolean(sqlite_datareader.GetOrdinal("is_dir")),
                            FileSize = sqlite_datareader.GetInt64(sqlite_datareader.GetOrdinal("file_size")),
                            LastModifiedTime = sqlite_datareader.GetDateTime(sqlite_datareader.GetOrdinal("timestamp"))
                        };
                    }
                }
                catch(Exception ex) 
                {
                    Utils.CommonUtil.LogError(ex);
                }
                finally 
                {
                    if (sqlite_datareader != null) sqlite_datareader.Close();
                }
            }
            // End retrieve data
            return item;
        }



        /// <summary>
        /// Get item from Sqlite DB
        /// </summary>
        /// <param name="remoteMeta">Remote item metadata</param>
        /// <returns>Metadata of corresponding local item.</returns>
        public Metadata GetLocalItemByRemoteMeta(Metadata remoteMeta)
        {
            Metadata localMeta = null;
            using (var cmd = dbManager.GetDBConnection().CreateCommand())
            {
                cmd.CommandText = "SELECT name, local_path, is_dir,"
                + " file_size, timestamp FROM local_items"
                + " WHERE remote_path=@remote_path AND is_dir=@is_dir";
                // Matched by remote path, but the returned Metadata describes the local item, with
                // local_path as its Path.
                cmd.Parameters.AddWithValue("@remote_path", remoteMeta.Path);
                cmd.Parameters.AddWithValue("@is_dir", remoteMeta.IsDir);
                SQLiteDataReader sqlite_datareader = null;
                try
                {
                    //  Execute command
                    sqlite_datareader = cmd.ExecuteReader();
                    if (sqlite_datareader.Read())
                    {
                        // Get data
                        localMeta = new Metadata
                        {
                            Name = sqlite_datareader.GetString(sqlite_datareader.GetOrdinal("name")),
                            Path = sqlite_datareader.GetString(sqlite_datareader.GetOrdinal("local_path")),
                            IsDir = sqlite_datareader.GetBoolean(sqlite_datareader.GetOrdinal("is_dir")),
                            FileSize = sqlite_datareader.GetInt64(sqlite_datareader.GetOrdinal("file_size")),
                            LastModifiedTime = sqlite_datareader.GetDateTime(sqlite_datareader.GetOrdinal("timestamp"))
                        };
                    }
                }
                catch (Exception ex)
                {
                    Utils.CommonUtil.LogError(ex);
                }
                finally
                {
                    if (sqlite_datareader != null) sqlite_datareader.Close();
                }
            }
           
            return localMeta;
        }


        public bool AddLocalItem(Metadata localMeta, Metadata remoteMeta)
        {
            bool added = false;
            using (var cmd = dbManager.GetDBConnection().CreateCommand())
            {
                // Nothing makes local_path unique, so adding a path already present creates a
                // second row; lookups then return the first, and DeleteLocalItem removes all of
                // them.
                cmd.CommandText = "INSERT INTO local_items (name, local_path, remote_path,"
                    + " is_dir, file_size, timestamp)"
                    + " VALUES(@name, @local_path, @remote_path,"
                    + " @is_dir, @file_size, @timestamp)";
                cmd.Parameters.AddWithValue("@name", localMeta.Name);
                cmd.Parameters.AddWithValue("@local_path", localMeta.Path);
                // Only the path is taken from remoteMeta; name, flag, size and time all come from
                // localMeta.
                cmd.Parameters.AddWithValue("@remote_path", remoteMeta.Path);
                cmd.Parameters.AddWithValue("@is_dir", localMeta.IsDir);
                cmd.Parameters.AddWithValue("@file_size", localMeta.FileSize);
                cmd.Parameters.AddWithValue("@timestamp", localMeta.LastModifiedTime);
                if (cmd.ExecuteNonQuery() > 0)
                {
                    added = true;
                }
            }
            return added;
        }

        public bool UpdateLocalItem(Metadata item)
        {
            bool updated = false;
            using (var cmd = dbManager.GetDBConnection().CreateCommand())
            {
                // Name and remote_path are kept, and only size and modification time change; every
                // row with this local_path and flag is updated, and true means at least one was.
                cmd.CommandText = "UPDATE local_items SET file_size=@file_size,"
                + " timestamp=@timestamp"
                + " WHERE local_path=@local_path AND is_dir=@is_dir";
                cmd.Parameters.AddWithValue("@file_size", item.FileSize);
                cmd.Parameters.AddWithValue("@timestamp", item.LastModifiedTime);
                cmd.Parameters.AddWithValue("@local_path", item.Path);
                cmd.Parameters.AddWithValue("@is_dir", item.IsDir);

                if (cmd.ExecuteNonQuery() > 0)
                {
                    updated = true;
                }
            }

            return updated;
        }

        public bool DeleteLocalItem(Metadata item)
        {
            bool deleted = false;
            using (var cmd = dbManager.GetDBConnection().CreateCommand())
            {
                // Returns false when no row matched, which is not treated as an error.
                cmd.CommandText = "DELETE FROM local_items WHERE local_path=@local_path AND is_dir=@is_dir";
                cmd.Parameters.AddWithValue("@local_path", item.Path);
                cmd.Parameters.AddWithValue("@is_dir", item.IsDir);

                if (cmd.ExecuteNonQuery() > 0)
                {
                    deleted = true;
                }
            }

            return deleted;
        }
    }
}
