/*
 * Tests the S3 wrapper against a moto_server process shared by the class. MotoS3Server starts
 * moto, then runs a boto3 script that creates an IAM user with an allow-all policy and the bucket
 * "bkt" and writes the user's keys to a file, which it reads back. NewWrapper saves a connection
 * with those keys and a given secret and returns its wrapper. Each test instance gets a wrapper
 * with the correct secret and checks browsing, rename, move, delete, transfers of three sizes,
 * pre-signed URLs and recursive search. Signature checks are turned on only inside
 * WrongSecretFails, which turns them off again in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Wrappers;
using Xunit;
using static Tallenia.Tests.WrapperTestUtil;

namespace Tallenia.Tests
{
    /// <summary>
    /// moto_server on 127.0.0.1:15000 with the bucket "bkt" and an IAM user whose keys the connection
    /// uses. moto checks signatures only while its IAM auth is on (Auth); it can't check those of
    /// pre-signed URLs or of object listings, so it runs with auth off otherwise.
    /// </summary>
    public sealed class MotoS3Server : IDisposable
    {
        /// <summary>
        /// The setup script and the URL assertions repeat this port.
        /// </summary>
        public const int Port = 15000;
        public string AccessKey { get; }
        public string SecretKey { get; }
        private readonly ServerProcess process;

        /// <summary>
        /// The script's 'setup' keys are accepted because auth is off at this point; it writes the
        /// access key id and the secret, separated by one space, to its first argument.
        /// </summary>
        private const string Setup = @"import boto3, json, sys
kw = dict(endpoint_url='http://127.0.0.1:15000', region_name='us-east-1', aws_access_key_id='setup', aws_secret_access_key='setup')
iam = boto3.client('iam', **kw)
iam.create_user(UserName='t')
iam.put_user_policy(UserName='t', PolicyName='all', PolicyDocument=json.dumps({'Version': '2012-10-17', 'Statement': [{'Effect': 'Allow', 'Action': '*', 'Resource': '*'}]}))
k = iam.create_access_key(UserName='t')['AccessKey']
boto3.client('s3', **kw).create_bucket(Bucket='bkt')
open(sys.argv[1], 'w').write(k['AccessKeyId'] + ' ' + k['SecretAccessKey'])
";

        public MotoS3Server()
        {
            string dir = TestEnvironment.NewTempDir("s3");
            // moto is started before the setup script, which needs it running.
            process = new ServerProcess("moto_server", $"-H 127.0.0.1 -p {Port}", Port);
            File.WriteAllText(Path.Combine(dir, "setup.py"), Setup);
            ServerProcess.Run("python3", $"{Path.Combine(dir, "setup.py")} {Path.Combine(dir, "keys")}");
            // Splitting on the single space gives the key id at index 0 and the secret at index 1.
            string[] keys = File.ReadAllText(Path.Combine(dir, "keys")).Split(' ');
            AccessKey = keys[0];
            SecretKey = keys[1];
        }

        /// <summary>
        /// Turns moto's signature checks on or off.
        /// </summary>
        public static void Auth(bool on)
        {
            using (HttpClient http = new HttpClient())
            {
                // Auth changes the one server every test shares; .Result blocks, and
                // EnsureSuccessStatusCode throws if moto rejects the call.
                http.PostAsync($"http://127.0.0.1:{Port}/moto-api/reset-auth", new StringContent(on ? "0" : "inf")).Result.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// A connection as S3Setting saves it, read back through WrapperHelper by its id.
        /// </summary>
        public IWrapper NewWrapper(string secret)
        {
            // Host carries the scheme and port, UserName holds the access key, and Password holds
            // the secret under test.
            ServerInfo si = new ServerInfo { IconType = IconType.S3, ProtocolType = ProtocolType.S3, DisplayName = "S3",
                                             Host = $"http://127.0.0.1:{Port}", UserName = AccessKey, Password = secret };
            // The connection is saved first because GetWrapper looks it up by si.ServerID.
            new ServerInfoDAO().SaveOrUpdateServerInfo(si, true);
            return WrapperHelper.GetWrapper(si.ServerID);
        }

        public void Dispose()
        {
            process.Dispose();
        }
    }

    public class S3WrapperTests : IClassFixture<MotoS3Server>
    {
        private readonly MotoS3Server server;
        private readonly IWrapper wp;
        private readonly Metadata bucket;

        public S3WrapperTests(MotoS3Server server)
        {
            this.server = server;
            wp = server.NewWrapper(server.SecretKey);
            // The bucket is built by hand; S3 folder paths have the form "/bucket/" with a
            // trailing slash.
            bucket = new Metadata { Name = "bkt", Path = "/bkt/", IsDir = true, ProtocolType = ProtocolType.S3 };
        }

        private class NameSearch : ISearchHandler
        {
            /// <summary>
            /// TrySetResult keeps only the first batch the search reports.
            /// </summary>
            public TaskCompletionSource<List<Metadata>> Found = new TaskCompletionSource<List<Metadata>>();
            /// <summary>
            /// The 200 ms delay before completing lets SearchFindsNamesBelowTheStartFolder check
            /// that the search waits for its report.
            /// </summary>
            public async Task<bool> FoundItemsAsync(List<Metadata> items) { await Task.Delay(200); Found.TrySetResult(items); return true; }
            public Metadata FilterMetadata(Metadata metadata) { return metadata; }
            public bool ShouldCancelSearch() { return false; }
        }

        [Fact]
        public async Task BrowseAndManage()
        {
            Metadata root = wp.GetRootFolderMetadata();
            Assert.Equal("/", root.Path);
            // The root "/" lists buckets as folders.
            Assert.Contains(await List(wp, root), m => m.IsDir && m.Path == "/bkt/");

            Metadata top = await NewFolder(wp, bucket, "manage");
            Metadata sub = await NewFolder(wp, top, "sub");
            Assert.True((await wp.CreateBlankFileAsync(top, "blank.txt")).Success);
            Assert.True((await wp.CreateBlankFileAsync(sub, "inner.txt")).Success);
            List<Metadata> listed = await List(wp, top);
            // Folder paths end in "/" and file paths don't.
            Assert.Equal(new[] { "/bkt/manage/blank.txt", "/bkt/manage/sub/" }, listed.Select(m => m.Path).OrderBy(p => p));
            Assert.Equal(0, listed.Single(m => !m.IsDir).FileSize);

            Metadata to = new Metadata { Name = "renamed.txt" };
            Assert.True((await wp.RenameFileOrFolderAsync(listed.Single(m => !m.IsDir), to)).Success);
            // The rename fills in Path on the target Metadata it was given.
            Assert.Equal("/bkt/manage/renamed.txt", to.Path);
            Metadata other = await NewFolder(wp, bucket, "manage-to");
            // Moving a folder carries its contents along, which the listings below check for
            // inner.txt.
            Assert.True((await wp.MoveFileOrFolderAsync(listed.Single(m => m.IsDir), other)).Success);
            Assert.Equal(new[] { "/bkt/manage/renamed.txt" }, (await List(wp, top)).Select(m => m.Path));
            Metadata moved = (await List(wp, other)).Single();
            Assert.Equal("/bkt/manage-to/sub/", moved.Path);
            Assert.Equal("/bkt/manage-to/sub/inner.txt", (await List(wp, moved)).Single().Path);

            // Both folders go at once, along with their contents.
            Assert.True((await wp.DeleteFileOrFoldersAsync(new List<Metadata> { top, other })).Success);
            Assert.DoesNotContain(await List(wp, bucket), m => m.Path.StartsWith("/bkt/manage"));

            // A failed listing retries the host as a bucket endpoint; later calls still reach the server.
            Assert.False((await wp.ContentsOfDirectoryAsync(new Metadata { Path = "/no-such-bucket/", IsDir = true })).Success);
            // The wrapper still lists the root after the failed call.
            Assert.Contains(await List(wp, root), m => m.Path == "/bkt/");
        }

        [Fact]
        public async Task UploadDownloadAndStreamUrl()
        {
            Metadata folder = await NewFolder(wp, bucket, "transfer");
            string downDir = TestEnvironment.NewTempDir("s3down");
            // The three sizes are empty, 1000 bytes and just over 5 MiB (5,243,880 bytes).
            foreach (Metadata local in new[] { LocalFile("empty.bin", 0), LocalFile("small.bin", 1000), LocalFile("big.bin", 5 * 1024 * 1024 + 1000) })
            {
                ResultType up = await wp.UploadLocalFileToServerFolderAsync(local, folder, null);
                Assert.True(up.Success, up.Exception?.ToString());
                Metadata uploaded = Assert.IsType<Metadata>(up.Data);
                Assert.Equal("/bkt/transfer/" + local.Name, uploaded.Path);

                Metadata listed = (await List(wp, folder)).Single(m => m.Name == local.Name);
                Assert.Equal(local.FileSize, listed.FileSize);
                Metadata down = Metadata.GenerateLocalMetadata(Path.Combine(downDir, local.Name), false);
                Assert.True((await wp.DownloadServerFileToLocalFileAsync(listed, down, null)).Success);
                Assert.Equal(File.ReadAllBytes(local.Path), File.ReadAllBytes(down.Path));
            }

            // The URL is for the 1000-byte file, and the plain HttpClient fetch below works
            // because signature checks are off.
            ResultType url = await wp.LoadStreamableURLForFileAsync(new Metadata { Name = "small.bin", Path = "/bkt/transfer/small.bin" });
            Assert.True(url.Success, url.Exception?.ToString());
            Assert.StartsWith($"http://127.0.0.1:{MotoS3Server.Port}/", (string)url.Data);
            using (HttpClient http = new HttpClient())
            {
                Assert.Equal(1000, (await http.GetByteArrayAsync((string)url.Data)).Length);
            }
        }

        [Fact]
        public async Task SearchFindsNamesBelowTheStartFolder()
        {
            Metadata folder = await NewFolder(wp, bucket, "search");
            Metadata deep = await NewFolder(wp, folder, "deep");
            Assert.True((await wp.CreateBlankFileAsync(deep, "Needle.txt")).Success);
            Assert.True((await wp.CreateBlankFileAsync(folder, "hay.txt")).Success);

            NameSearch handler = new NameSearch();
            Assert.True((await wp.SearchContentsRecursiveAsync(folder, "needle", new HashSet<string>(), handler)).Success);
            // The handler reports after an await: the search returns only once the report is done.
            Assert.True(handler.Found.Task.IsCompleted);
            Metadata found = (await handler.Found.Task).Single();
            Assert.Equal("/bkt/search/deep/Needle.txt", found.Path);
            // The found item comes back with Parent set to its folder.
            Assert.Equal("/bkt/search/deep/", found.Parent.Path);
        }

        [Fact]
        public async Task WrongSecretFails()
        {
            // try/finally turns auth off again even if an assertion fails, since the other tests
            // run with it off.
            MotoS3Server.Auth(true);
            try
            {
                Metadata root = new Metadata { Path = "/" };
                // The page shows a listing failure only through its exception.
                Assert.NotNull((await server.NewWrapper("wrong").ContentsOfDirectoryAsync(root)).Exception);
                // Each failing call gets a new wrapper with the wrong secret.
                Assert.False((await server.NewWrapper("wrong").CreateFolderAsync(bucket, "never")).Success);
                Assert.False((await server.NewWrapper("wrong").DeleteFileOrFoldersAsync(new List<Metadata> { new Metadata { Path = "/bkt/never/", IsDir = true } })).Success);
                // With auth on, the correct secret still lists the root.
                Assert.True((await server.NewWrapper(server.SecretKey).ContentsOfDirectoryAsync(root)).Success);
            }
            finally
            {
                MotoS3Server.Auth(false);
            }
        }
    }
}
