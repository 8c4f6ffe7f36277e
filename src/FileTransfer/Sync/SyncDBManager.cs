/*
 * Opens the SQLite file for one sync pairing, which sits inside the pairing's local folder, and
 * shares its one connection with data-access classes. On first use it creates the file, writes the
 * schema into it and marks the file hidden. On every open the constructor looks in db_version for
 * DB_VERSION and calls DatabaseReleaseUpgrade when that row is missing or the query throws.
 * PrepareCommand turns a format string into a parameterized command, and RunNonQueryCommand runs
 * such a command and reports success as a bool. CloseDB closes the shared connection.
 */
using Tallenia.Utils;
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace Tallenia.FileTransfer.Sync
{
    /**
     * 同步DB管理
     */
    public class SyncDBManager
    {
        /// <summary>
        /// Written into db_version when the file is created and looked for on every open, so a file
        /// holding any other value takes the upgrade path.
        /// </summary>
        private static int DB_VERSION = 220714;
        /// <summary>
        /// Shared by every command built here and by SyncLocalDAO through GetDBConnection; the
        /// constructor replaces it with the instance OpenAndReturn gives back.
        /// </summary>
        private SQLiteConnection conn;
        /// <summary>
        /// Guards CreateTables only; no other method here takes this lock.
        /// </summary>
        private readonly object syncLock = new object();

        public SyncDBManager(SyncInfo syncInfo)
        {
            string path = syncInfo.GetSyncDBPath();

            conn = new SQLiteConnection("data source=" + path);
            // Only the file's existence decides whether the schema is created, so an existing file
            // without tables skips CreateTables; its version query then throws and is caught
            // below.
            bool createTable = !File.Exists(path);
            if (createTable)
            {
                // Must come before SetAttributes, because opening the connection inside
                // CreateTables is what creates the file the attribute call needs.
                CreateTables();
                // hidden
                File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
            }
            // open and get object
            conn = conn.OpenAndReturn();
            // check open
            if (conn.State != ConnectionState.Open)
            {
                // After a failed open the constructor returns early, so conn stays unopened and
                // the version check never runs.
                string errMsg = string.Format(LocalizationUtil.GetString("open_db_error"), path);
                CommonUtil.LogError(errMsg);
                CommonUtil.ShowError(errMsg);
                return;
            }

            CommonUtil.LogDebug("OpenDB:" + path);

            // Check version
            SQLiteCommand cmd = new SQLiteCommand();
            cmd.Connection = conn;
            // DB_VERSION is an integer formatted straight into the SQL; if the db_version table is
            // missing, the query throws and the catch treats the file as not current.
            cmd.CommandText = string.Format("SELECT ver FROM db_version where ver={0}", DB_VERSION);
            bool isCurrentVersion;
            try {
                SQLiteDataReader reader = cmd.ExecuteReader();
                if (!reader.Read())
                {
                    isCurrentVersion = false;
                }
                else
                {
                    isCurrentVersion = true;
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                CommonUtil.LogError(ex);
                isCurrentVersion = false;
            }
            
            if (!isCurrentVersion)
            {
                DatabaseReleaseUpgrade();
            }
        }

        public void CloseDB()
        {
            CommonUtil.LogDebug("Close the sync DB");
            conn.Close();
        }

        public SQLiteConnection GetDBConnection()
        {
            return conn;
        }

        public SQLiteCommand PrepareCommand(string cmdtext, params object[] cmdparam)
        {
            SQLiteCommand command = new SQLiteCommand();
            command.Connection = conn;
            // Each {n} in cmdtext stands for the bound parameter @pn (not quoted in the SQL text),
            // so any other braces must be escaped as {{ and }}.
            object[] names = new object[cmdparam.Length];
            for (int i = 0; i < cmdparam.Length; i++)
            {
                names[i] = "@p" + i;
                command.Parameters.AddWithValue("@p" + i, cmdparam[i]);
            }
            // Example: "DELETE FROM local_items WHERE local_path={0}" with one argument "a"
            // becomes "... local_path=@p0" with @p0 bound to "a"; a placeholder index with no
            // matching argument makes string.Format throw.
            command.CommandText = string.Format(cmdtext, names);
            return command;
        }

        public bool RunNonQueryCommand(string cmdtext, params object[] cmdparam)
        {
            // PrepareCommand runs outside the try, so a FormatException from cmdtext reaches the
            // caller instead of becoming a false result.
            SQLiteCommand command = PrepareCommand(cmdtext, cmdparam);
            try {
                command.ExecuteNonQuery();
            }
            catch (Exception ex) {
                CommonUtil.LogError(ex);
                return false;
            }
            return true;
        }

        private bool DatabaseReleaseUpgrade()
        {
            return false;
        }

        private void CreateTables()
        {
            lock(syncLock)
            {
                // Opens its own session because the constructor calls this before opening conn;
                // the Close at the end leaves conn closed again for the constructor's
                // OpenAndReturn.
                conn.Open();
                SQLiteCommand cmd = new SQLiteCommand();
            cmd.Connection = conn;
            cmd.CommandText = "CREATE TABLE IF NOT EXISTS db_version(ver INTEGER)";
            cmd.ExecuteNonQuery();
            cmd.CommandText = string.Format("INSERT INTO db_version VALUES({0})", DB_VERSION);
            cmd.ExecuteNonQuery();

            // local_items and remote_items each get separate indexes on local_path and
            // remote_path, the columns lookups filter on; the embedded \r\n is plain whitespace to
            // SQLite.
            cmd.CommandText = "CREATE TABLE IF NOT EXISTS local_items (id INTEGER PRIMARY KEY, name TEXT, \r\n" +
                "local_path TEXT, remote_path TEXT, is_dir INTEGER, file_size INTEGER, timestamp INTEGER)";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "CREATE INDEX IF NOT EXISTS local_items_local_path_idx ON local_items (local_path)";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "CREATE INDEX IF NOT EXISTS local_items_remote_path_idx ON local_items (remote_path)";
            cmd.ExecuteNonQuery();

            cmd.CommandText = "CREATE TABLE IF NOT EXISTS remote_items (id INTEGER PRIMARY KEY, name TEXT, \r\n" +
                "remote_path TEXT, local_path TEXT, parent_remote_path TEXT, is_dir INTEGER, file_size INTEGER, timestamp INTEGER)";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "CREATE INDEX IF NOT EXISTS remote_items_local_path_idx ON remote_items (local_path)";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "CREATE INDEX IF NOT EXISTS remote_items_remote_path_idx ON remote_items (remote_path)";
            cmd.ExecuteNonQuery();

            conn.Close();
            }
        }
    }
}
