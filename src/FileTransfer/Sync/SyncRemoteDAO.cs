/*
 * Keeps a SQLite table of remote items in step with syncing, with lookups by remote or local path
 * plus insert, update and delete. Each call builds a command on the connection that the shared
 * SyncDBManager hands out. Rows are matched on a path together with is_dir, so a file and a folder
 * with the same path are separate rows. Lookups log any exception and return null for both no
 * match and failure. Writes return true when at least one row was affected, and their exceptions
 * reach the caller.
 */
using Tallenia.DAO.Model;
using Tallenia.Utils;
using System;
using System.Data.SQLite;
using System.Text;

namespace Tallenia.FileTransfer.Sync
{
    public class SyncRemoteDAO
    {
        private SyncDBManager dbManager;

        public SyncRemoteDAO(SyncDBManager syncDBManager)
        {
            this.dbManager = syncDBManager;
        }

        /// <summary>
        /// Only the first matching row is read. The Metadata it builds has no Parent set and
        /// carries none of the row's local_path or parent_remote_path.
        /// </summary>
        public Metadata GetRemoteItemByRemoteMeta(Metadata remoteMeta)
        {
            Metadata item = null;

            using (var cmd = this.dbManager.GetDBConnection().CreateCommand())
            {
                cmd.CommandText = "SELECT name, remote_path, is_dir, file_size, timestamp FROM remote_items WHERE remote_path=@remote_path AND is_dir=@is_dir";
                // For example, remote path "/docs/a" with IsDir false matches only a file row,
                // never a folder row stored under "/docs/a".
                cmd.Parameters.AddWithValue("@remote_path", remoteMeta.Path);
                cmd.Parameters.AddWithValue("@is_dir", remoteMeta.IsDir);
                SQLiteDataReader reader = null;

                try
                {
                    reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        item = new Metadata()
                        {
                            Name = reader.GetString(reader.GetOrdinal("name")),
                            Path = reader.GetString(reader.GetOrdinal("remote_path")),
                            IsDir = reader.GetBoolean(reader.GetOrdinal("is_dir")),
                            FileSize = reader.GetInt64(reader.GetOrdinal("file_size")),
                            LastModifiedTime = reader.GetDateTime(reader.GetOrdinal("timestamp")),
                        };
                    }
                }
                catch (Exception e)
                {
                    CommonUtil.LogError(e);
                }
                finally
                {
                    // Closing in finally releases the reader even when Read or a Get call throws;
                    // the using block disposes the command afterwards.
                    if (reader != null) reader.Close();
                }
            }

            return item;
        }

        /// <summary>
        /// Matches on local_path but fills Path from remote_path, so it maps a local item to the
        /// remote entry recorded for it. It returns null on no match or on a logged error.
        /// </summary>
        public Metadata GetRemoteItemByLocalMeta(Metadata localMeta)
        {
            Metadata item = null;

            using (var cmd = this.dbManager.GetDBConnection().CreateCommand())
            {
                cmd.CommandText = "SELECT name, remote_path, is_dir, file_size, timestamp FROM remote_items WHERE local_path=@local_path AND is_dir=@is_dir";
                cmd.Parameters.AddWithValue("@local_path", localMeta.Path);
                cmd.Parameters.AddWithValue("@is_dir", localMeta.IsDir);
                SQLiteDataReader reader = null;

                try
                {
                    reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        item = new Metadata()
                        {
                            Name = reader.GetString(reader.GetOrdinal("name")),
                            Path = reader.GetString(reader.GetOrdinal("remote_path")),
                            IsDir = reader.GetBoolean(reader.GetOrdinal("is_dir")),
                            FileSize = reader.GetInt64(reader.GetOrdinal("file_size")),
                            LastModifiedTime = reader.GetDateTime(reader.GetOrdinal("timestamp")),
                        };
                    }
                }
                catch (Exception e)
                {
                    CommonUtil.LogError(e);
                }
                finally
                {
                    if (reader != null) reader.Close();
                }
            }

            return item;
        }





        /// <summary>
        /// Name and is_dir come from the local side; the two paths, size and timestamp from the
        /// remote side, so the row holds what the server listing will show. remoteMeta.Parent must
        /// be set, since its Path is read. Unlike the lookups, exceptions from this call are not
        /// caught.
        /// </summary>
        public bool AddRemoteItem(Metadata remoteMeta, Metadata localMeta)
        {
            // Stays false when no row is inserted; ExecuteNonQuery reports the count of affected
            // rows.
            bool success = false;

            using (SQLiteCommand cmd = this.dbManager.GetDBConnection().CreateCommand())
            {
                cmd.CommandText = "INSERT INTO remote_items (name, local_path, remote_path, parent_remote_path, is_dir, file_size, timestamp) VALUES(@name, @local_path, @remote_path, @parent_remote_path, @is_dir, @file_size, @timestamp)";
                cmd.Parameters.AddWithValue("@name", localMeta.Name);
                cmd.Parameters.AddWithValue("@local_path", localMeta.Path);
                cmd.Parameters.AddWithValue("@remote_path", remoteMeta.Path);
                cmd.Parameters.AddWithValue("@parent_remote_path", remoteMeta.Parent.Path);
                cmd.Parameters.AddWithValue("@is_dir", localMeta.IsDir);
                cmd.Parameters.AddWithValue("@file_size", remoteMeta.FileSize);
                cmd.Parameters.AddWithValue("@timestamp", remoteMeta.LastModifiedTime);

                if (cmd.ExecuteNonQuery() > 0)
                {
                    success = true;
                }
            }

            return success;
        }

        /// <summary>
        /// Only file_size and timestamp change; name and the stored paths keep their values. False
        /// means no row exists with that remote path and kind.
        /// </summary>
        public bool UpdateRemoteItem(Metadata item)
        {
            bool success = false;

            using (SQLiteCommand cmd = this.dbManager.GetDBConnection().CreateCommand())
            {
                cmd.CommandText = "UPDATE remote_items SET file_size=@file_size, timestamp=@timestamp WHERE remote_path=@remote_path AND is_dir=@is_dir";
                cmd.Parameters.AddWithValue("@file_size", item.FileSize);
                cmd.Parameters.AddWithValue("@timestamp", item.LastModifiedTime);
                cmd.Parameters.AddWithValue("@remote_path", item.Path);
                cmd.Parameters.AddWithValue("@is_dir", item.IsDir);

                if (cmd.ExecuteNonQuery() > 0)
                {
                    success = true;
                }
            }

            return success;
        }

        /// <summary>
        /// Removes every row that matches the remote path and kind, and returns true if at least
        /// one was deleted.
        /// </summary>
        public bool DeleteRemoteItem(Metadata item)
        {
            bool success = false;

            using (SQLiteCommand cmd = this.dbManager.GetDBConnection().CreateCommand())
            {
                cmd.CommandText = "DELETE FROM remote_items WHERE remote_path=@remote_path AND is_dir=@is_dir";
                cmd.Parameters.AddWithValue("@remote_path", item.Path);
                cmd.Parameters.AddWithValue("@is_dir", item.IsDir);

                if (cmd.ExecuteNonQuery() > 0)
                {
                    success = true;
                }
            }

            return success;
        }
    }

}
