using System;
using System.IO;
using Tallenia.DAO.Model;
using Tallenia.FileTransfer.Sync;
using Xunit;

namespace Tallenia.Tests
{
    /// <summary>
    /// Rules of folder sync that run without WPF (SyncTask itself posts to the UI thread).
    /// </summary>
    public class SyncTests
    {
        [Fact]
        public void EachRecordKeepsItsOwnSidesTime()
        {
            // SyncTask finds the local record of a remote item this way and compares the local
            // file's time with it, so it must not hand back the remote record's time. The remote
            // record is compared with the next server listing, so it holds the server copy's size
            // and time.
            string folder = TestEnvironment.NewTempDir("sync");
            SyncDBManager db = new SyncDBManager(new SyncInfo { localFolderMeta = new Metadata { Name = "f", Path = folder, IsDir = true } });
            SyncLocalDAO local = new SyncLocalDAO(db);
            SyncRemoteDAO remote = new SyncRemoteDAO(db);
            DateTime localTime = new DateTime(2024, 5, 1, 10, 0, 0);
            Metadata localMeta = new Metadata { Name = "a.txt", Path = Path.Combine(folder, "a.txt"), FileSize = 3, LastModifiedTime = localTime };
            Metadata remoteMeta = new Metadata { Name = "a.txt", Path = "/r/a.txt", FileSize = 4, LastModifiedTime = localTime.AddMinutes(1), Parent = new Metadata { Path = "/r" } };
            local.AddLocalItem(localMeta, remoteMeta);
            remote.AddRemoteItem(remoteMeta, localMeta);
            Metadata added = remote.GetRemoteItemByRemoteMeta(remoteMeta);
            Assert.Equal(4, added.FileSize);
            Assert.Equal(remoteMeta.LastModifiedTime, added.LastModifiedTime);

            remoteMeta.LastModifiedTime = localTime.AddMinutes(5);
            remote.UpdateRemoteItem(remoteMeta);

            Metadata found = local.GetLocalItemByRemoteMeta(remoteMeta);
            Assert.Equal(localMeta.Path, found.Path);
            Assert.Equal(localTime, found.LastModifiedTime);
            Assert.Null(local.GetLocalItemByRemoteMeta(new Metadata { Path = "/r/other.txt" }));
            db.CloseDB();
        }
    }
}
