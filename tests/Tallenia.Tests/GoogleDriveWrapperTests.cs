/*
 * Runs one end-to-end pass of the Google Drive wrapper. A connection carrying a serialized OAuth
 * token is saved through ServerInfoDAO and read back by id. The test then creates folders and a
 * blank file, uploads, re-uploads, downloads and range-reads a file, and renames, moves, searches
 * and deletes, checking each step through fresh listings. Each step reuses Metadata returned by an
 * earlier one, so the calls have to stay in this order. At the end the token is removed and
 * listing must fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Json;
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Utils;
using Tallenia.Wrappers;
using Xunit;
using static Tallenia.Tests.WrapperTestUtil;

namespace Tallenia.Tests
{
    /// <summary>
    /// Google Drive through the Google.Apis.Drive.v3 stand-in, on its own temp folder (GDRIVE_STUB_ROOT).
    /// </summary>
    public class GoogleDriveWrapperTests
    {
        [Fact]
        public async Task BrowseManageAndTransfer()
        {
            // The wrapper's backing folder is named before any wrapper exists, and a new temp dir
            // each run keeps older files out of the listings.
            Environment.SetEnvironmentVariable("GDRIVE_STUB_ROOT", TestEnvironment.NewTempDir("gdrive"));
            // A connection as Login saves it: the account's name and the sign-in's token as JSON.
            TokenResponse token = new TokenResponse { AccessToken = "access", RefreshToken = "refresh", ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow };
            ServerInfo si = new ServerInfo { IconType = IconType.GoogleDrive, ProtocolType = ProtocolType.GoogleDrive, DisplayName = "user@localhost" };
            // The token goes in as JSON from NewtonsoftJsonSerializer under GOOGLE_AUTH_DATA, the
            // property the wrapper reads its sign-in from.
            si.SetPropValue(GlobalConst.GOOGLE_AUTH_DATA, NewtonsoftJsonSerializer.Instance.Serialize(token));
            // GetWrapper below finds the connection by si.ServerID, so it has to be saved first.
            new ServerInfoDAO().SaveOrUpdateServerInfo(si, true);
            IWrapper wp = WrapperHelper.GetWrapper(si.ServerID);

            Metadata root = wp.GetRootFolderMetadata();
            // Paths here identify items rather than spell out folders, which is why the root's
            // path is "root" and not "/".
            Assert.Equal("root", root.Path);
            Metadata top = (Metadata)(await wp.CreateFolderAsync(root, "top")).Data;
            Metadata sub = (Metadata)(await wp.CreateFolderAsync(top, "sub")).Data;
            Assert.True((await wp.CreateBlankFileAsync(top, "blank.txt")).Success);

            string local = Path.Combine(TestEnvironment.NewTempDir("gdup"), "data.bin");
            // 300 KiB is 307,200 bytes of seeded random data.
            byte[] data = RandomBytes(300 * 1024, 1);
            File.WriteAllBytes(local, data);
            ResultType up = await wp.UploadLocalFileToServerFolderAsync(Metadata.GenerateLocalMetadata(local, false), top, null);
            Metadata uploaded = Assert.IsType<Metadata>(up.Data);
            Assert.Equal(data.Length, uploaded.FileSize);

            List<Metadata> listed = await List(wp, top);
            Assert.Equal(new[] { "blank.txt", "data.bin", "sub" }, listed.Select(m => m.Name).OrderBy(n => n));
            Assert.Equal(0, listed.Single(m => m.Name == "blank.txt").FileSize);
            Assert.True(listed.Single(m => m.Name == "sub").IsDir);
            Metadata file = listed.Single(m => m.Name == "data.bin");
            // The listing and the upload result give the same Path for the new file.
            Assert.Equal(uploaded.Path, file.Path);

            // Uploading the same name again replaces the content and keeps the id.
            data[0] ^= 0xFF;
            // The local file now differs only in its first byte, so the checks below prove the
            // second upload replaced the content.
            File.WriteAllBytes(local, data);
            // The re-upload returns the Path the first one had, so file still points at the
            // changed content.
            Assert.Equal(file.Path, ((Metadata)(await wp.UploadLocalFileToServerFolderAsync(Metadata.GenerateLocalMetadata(local, false), top, null)).Data).Path);
            Metadata down = Metadata.GenerateLocalMetadata(Path.Combine(TestEnvironment.NewTempDir("gddown"), "data.bin"), false);
            Assert.True((await wp.DownloadServerFileToLocalFileAsync(file, down, null)).Success);
            Assert.Equal(data, File.ReadAllBytes(down.Path));
            // ReadSomeData(1000, 65536) must return bytes 1000 through 66535 of the new content.
            Assert.Equal(data.Skip(1000).Take(65536), wp.GetContentStreamReader(file).ReadSomeData(1000, 65536));

            Metadata blank = listed.Single(m => m.Name == "blank.txt");
            // The rename target carries only the new name.
            Assert.True((await wp.RenameFileOrFolderAsync(blank, new Metadata { Name = "renamed.txt" })).Success);
            Assert.True((await wp.MoveFileOrFolderAsync(file, sub)).Success);
            Assert.Equal(new[] { "renamed.txt", "sub" }, (await List(wp, top)).Select(m => m.Name).OrderBy(n => n));
            // The moved file keeps its Path, so a Path stays valid across folders.
            Assert.Equal(file.Path, (await List(wp, sub)).Single().Path);

            NameSearch search = new NameSearch();
            // The query "DATA" has to find "data.bin" although the case differs, searching down
            // from root.
            Assert.True((await wp.SearchContentsRecursiveAsync(root, "DATA", new HashSet<string>(), search)).Success);
            Assert.Equal(file.Path, search.Found.Single().Path);

            // Deleting top removes everything below it, which leaves root empty.
            Assert.True((await wp.DeleteFileOrFoldersAsync(new List<Metadata> { top })).Success);
            Assert.Empty(await List(wp, root));

            // Without a saved token there is no client: no browser opens and the call fails.
            si.RemovePropValue(GlobalConst.GOOGLE_AUTH_DATA);
            // This wrapper is built from si itself, so the removed token takes effect without
            // saving again.
            Assert.False((await WrapperHelper.GetWrapper(si).ContentsOfDirectoryAsync(root)).Success);
        }
    }
}
