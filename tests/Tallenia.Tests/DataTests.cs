/*
 * Exercises the data layer against real SQLite storage: connection records, favorites, key-value
 * settings, sync records, the per-folder sync database and the JSON form of a connection. Each
 * test writes through a DAO or manager and reads the result back through the same class. Where no
 * reader fits, the test uses Scalar to query the shared app connection directly. All tests share
 * one app database, so they assert only on records they created themselves, with Contains and
 * DoesNotContain rather than counts.
 */
using System;
using System.Data.SQLite;
using System.IO;
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.FileTransfer.Sync;
using Tallenia.Services;
using Xunit;

namespace Tallenia.Tests
{
    /// <summary>
    /// The app's own database (under the temp HOME) and the per-folder sync database.
    /// </summary>
    public class DataTests
    {
        /// <summary>
        /// Builds an unsaved FTP connection with a known plain password, so tests can check how the
        /// password is stored and restored.
        /// </summary>
        private static ServerInfo NewFtpServer(string name)
        {
            return new ServerInfo { DisplayName = name, ProtocolType = ProtocolType.FTP, Host = "127.0.0.1", Port = 21, UserName = "u", Password = "secret pw" };
        }

        private static object Scalar(string sql, string id)
        {
            using (SQLiteCommand cmd = DBManager.Shared.GetDBConnection().CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@id", id);
                return cmd.ExecuteScalar();
            }
        }

        [Fact]
        public void ConnectionsAreSavedUpdatedReorderedAndDeleted()
        {
            ServerInfoDAO dao = new ServerInfoDAO();
            ServerInfo first = NewFtpServer("first");
            ServerInfo second = NewFtpServer("second");
            // A custom property set before saving must come back through GetPropValue after a
            // read.
            second.SetPropValue("k", "v");
            dao.SaveServerInfo(first);
            dao.SaveServerInfo(second);

            // The password column must not hold the plain text, while reading the record back
            // through the DAO must give the plain password again.
            Assert.NotEqual("secret pw", Scalar("SELECT passwdencrypt FROM server_info WHERE server_uuid=@id", first.ServerID));
            ServerInfo read = ServerInfoDAO.GetServerInfoFromServerID(second.ServerID);
            Assert.Equal("secret pw", read.Password);
            Assert.Equal("v", read.GetPropValue("k"));
            // A later save gets a higher sort value than an earlier one.
            Assert.True(read.SortID > first.SortID);

            read.DisplayName = "renamed";
            dao.UpdateServerInfo(read);
            Assert.Equal("renamed", dao.GetRemoteServerInfoWithID(second.ServerID).DisplayName);

            // Giving second the sort value of first and calling SortServerInfo moves second ahead
            // of first.
            second.SortID = first.SortID;
            dao.SortServerInfo(second);
            Assert.True(dao.GetRemoteServerInfoWithID(second.ServerID).SortID < dao.GetRemoteServerInfoWithID(first.ServerID).SortID);

            // Deletion removes only the given record; first must remain listed.
            dao.DeleteServerInfo(second);
            Assert.DoesNotContain(dao.GetRemoteServerInfos(), s => s.ServerID == second.ServerID);
            Assert.Contains(dao.GetRemoteServerInfos(), s => s.ServerID == first.ServerID);
        }

        [Fact]
        public void FavoritesAreAddedReorderedAndRemoved()
        {
            ServerInfo server = NewFtpServer("fav");
            // A favorite refers to a saved connection, so one is saved first.
            new ServerInfoDAO().SaveServerInfo(server);
            FavoriteDAO dao = new FavoriteDAO();
            Favorite a = new Favorite { ServerID = server.ServerID, Type = FavoriteType.Folder, Metadata = new Metadata { Name = "a", Path = "/a", IsDir = true } };
            Favorite b = new Favorite { ServerID = server.ServerID, Type = FavoriteType.Folder, Metadata = new Metadata { Name = "b", Path = "/b", IsDir = true } };
            dao.FavoriteItem(a, server);
            dao.FavoriteItem(b, server);
            Assert.True(dao.IsFavoritedItem(server, a.Metadata));
            // A path that was never favorited reports false.
            Assert.False(dao.IsFavoritedItem(server, new Metadata { Name = "c", Path = "/c" }));

            // Follows the same reordering rule as connections: taking the sort value of a puts b
            // before it, read straight from the favorites table.
            b.SortID = a.SortID;
            dao.SortFavoriteItem(b);
            long sortA = (long)Scalar("SELECT sort FROM favorites WHERE id=@id", a.FavoriteID.ToString());
            long sortB = (long)Scalar("SELECT sort FROM favorites WHERE id=@id", b.FavoriteID.ToString());
            Assert.True(sortB < sortA);

            // Unfavoriting a must leave b favorited.
            dao.UnfavoriteItem(a);
            Assert.False(dao.IsFavoritedItem(server, a.Metadata));
            Assert.True(dao.IsFavoritedItem(server, b.Metadata));
        }

        [Fact]
        public void SettingsAreKeptInTheDatabase()
        {
            // Values set on the settings singleton are read back through the same properties.
            SettingsInDB.Default.TalleniaAccountEmail = "a@b.example";
            SettingsInDB.Default.TalleniaMemberLevel = 2;
            Assert.Equal("a@b.example", SettingsInDB.Default.TalleniaAccountEmail);
            Assert.Equal(2, SettingsInDB.Default.TalleniaMemberLevel);
            // An absent key is not contained, and GetStringValue then returns the default the
            // caller passes.
            Assert.False(SettingsInDB.Default.ContainsKey("never-set"));
            Assert.Equal("fallback", SettingsInDB.Default.GetStringValue("never-set", "fallback"));
        }

        [Fact]
        public void SyncRecordsKeepStatusAndSettings()
        {
            SyncInfoDAO dao = new SyncInfoDAO();
            SyncInfo info = new SyncInfo
            {
                remoteServerInfo = NewFtpServer("sync"),
                remoteFolderMeta = new Metadata { Name = "r", Path = "/r", IsDir = true },
                localFolderMeta = new Metadata { Name = "r", Path = "/tmp/r", IsDir = true },
                status = SyncInfo.SyncStatus.Initialized,
                syncDirection = SyncInfo.SyncDirection.TwoWays,
            };
            // Saving assigns a positive syncID to the info object itself.
            dao.SaveSyncInfo(info);
            Assert.True(info.syncID > 0);
            Assert.Equal(SyncInfo.SyncStatus.Initialized, dao.GetSyncStatus(info.syncID));

            info.status = SyncInfo.SyncStatus.Success;
            // UpdateSyncStatus stores the new status, which GetSyncStatus reads back.
            dao.UpdateSyncStatus(info);
            Assert.Equal(SyncInfo.SyncStatus.Success, dao.GetSyncStatus(info.syncID));

            info.syncDirection = SyncInfo.SyncDirection.FromLocalToRemote;
            dao.UpdateSyncInfo(info);
            // The direction is stored as an integer, and the test expects 2 for FromLocalToRemote.
            Assert.Equal(2L, (long)Scalar("SELECT sync_direction FROM sync_info WHERE id=@id", info.syncID.ToString()));

            dao.DeleteSyncInfo(info);
            // After deletion, GetSyncStatus still answers for the id, with Waiting.
            Assert.Equal(SyncInfo.SyncStatus.Waiting, dao.GetSyncStatus(info.syncID));
        }

        [Fact]
        public void SyncFolderDatabaseRecordsLocalAndRemoteItems()
        {
            string folder = TestEnvironment.NewTempDir("sync");
            SyncInfo info = new SyncInfo { localFolderMeta = new Metadata { Name = "f", Path = folder, IsDir = true } };
            // Constructing SyncDBManager creates the SYNC_DB_NAME file inside the local folder, so
            // each synced folder carries its own database.
            SyncDBManager db = new SyncDBManager(info);
            Assert.True(File.Exists(Path.Combine(folder, SyncUtil.SYNC_DB_NAME)));
            SyncLocalDAO local = new SyncLocalDAO(db);
            SyncRemoteDAO remote = new SyncRemoteDAO(db);
            DateTime time = new DateTime(2024, 5, 1, 10, 0, 0);
            Metadata localMeta = new Metadata { Name = "a.txt", Path = Path.Combine(folder, "a.txt"), FileSize = 3, LastModifiedTime = time };
            // The remote item carries its parent folder's path.
            Metadata remoteMeta = new Metadata { Name = "a.txt", Path = "/r/a.txt", FileSize = 3, LastModifiedTime = time, Parent = new Metadata { Path = "/r" } };

            // Each item is stored from both sides, so it can be looked up by its local or its
            // remote metadata.
            Assert.True(local.AddLocalItem(localMeta, remoteMeta));
            Assert.True(remote.AddRemoteItem(remoteMeta, localMeta));
            // The modification time must round-trip exactly through storage.
            Assert.Equal(time, local.GetLocalItemByLocalMeta(localMeta).LastModifiedTime);
            Assert.Equal(localMeta.Path, local.GetLocalItemByRemoteMeta(remoteMeta).Path);
            Assert.Equal("/r/a.txt", remote.GetRemoteItemByLocalMeta(localMeta).Path);

            remoteMeta.FileSize = 9;
            Assert.True(remote.UpdateRemoteItem(remoteMeta));
            Assert.Equal(9, remote.GetRemoteItemByRemoteMeta(remoteMeta).FileSize);
            // Updating a path that has no stored row returns false rather than adding one.
            Assert.False(remote.UpdateRemoteItem(new Metadata { Path = "/missing" }));
            // RunNonQueryCommand fills {0} and {1} from its arguments. The value contains a single
            // quote, and the read back checks that it is stored unchanged.
            Assert.True(db.RunNonQueryCommand("UPDATE local_items SET name={0} WHERE local_path={1}", "Bob's a.txt", localMeta.Path));
            Assert.Equal("Bob's a.txt", local.GetLocalItemByLocalMeta(localMeta).Name);

            // After deletion, the lookup returns null.
            Assert.True(local.DeleteLocalItem(localMeta));
            Assert.Null(local.GetLocalItemByLocalMeta(localMeta));
            Assert.True(remote.DeleteRemoteItem(remoteMeta));
            db.CloseDB();

            // FuzzyCompareDate treats times 900 ms apart as equal and times 1 s apart as
            // different.
            Assert.True(SyncUtil.FuzzyCompareDate(time, time.AddMilliseconds(900)));
            Assert.False(SyncUtil.FuzzyCompareDate(time, time.AddSeconds(1)));
        }

        [Fact]
        public void ConnectionJsonRoundTripKeepsTheConnection()
        {
            ServerInfo si = NewFtpServer("json");
            si.ServerID = Guid.NewGuid().ToString();
            si.Path = "/pub";
            si.FtpProtocolType = FtpProtocolType.Explicit;
            // The same number goes to encoding and decoding. The JSON must not carry the password
            // in plain text, yet decoding with that number must restore it.
            string json = SyncConnectionJson.JsonStringFromServerInfo(si, 12345);
            Assert.DoesNotContain("secret pw", json);

            ServerInfo back = new ServerInfo();
            Assert.True(SyncConnectionJson.UpdateServerInfoFromJsonString(back, json, 12345));
            Assert.Equal(si.ServerID, back.ServerID);
            Assert.Equal(ProtocolType.FTP, back.ProtocolType);
            Assert.Equal("json", back.DisplayName);
            Assert.Equal("127.0.0.1", back.Host);
            Assert.Equal("/pub", back.Path);
            Assert.Equal("secret pw", back.Password);
            Assert.Equal(FtpProtocolType.Explicit, back.FtpProtocolType);
            // JSON that holds only a protocol is refused with false.
            Assert.False(SyncConnectionJson.UpdateServerInfoFromJsonString(new ServerInfo(), "{\"protocol\":\"ftp\"}", 12345));
        }
    }
}
