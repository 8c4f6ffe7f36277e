/*
 * Runs an rclone WebDAV server over HTTPS with a self-signed certificate as an xUnit class
 * fixture, then drives the app's WebDAV wrapper against it. Each wrapper result is checked twice:
 * through the wrapper's own listings and through the files rclone serves from disk. Both tests
 * share one server and its /top folder, so the round trip removes everything it creates. Names
 * come back decoded, while paths are percent-encoded UTF-8.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Tallenia.DAO.Model;
using Tallenia.Exceptions;
using Tallenia.Utils;
using Tallenia.Wrappers;
using Xunit;
using static Tallenia.Tests.WrapperTestUtil;

namespace Tallenia.Tests
{
    /// <summary>
    /// rclone serve webdav over TLS with a self-signed certificate on 127.0.0.1:18080, so both the
    /// bypass of an untrusted certificate and its refusal can be seen.
    /// </summary>
    public sealed class RcloneWebdavServer : IDisposable
    {
        /// <summary>
        /// NewServerInfo is static and writes this port into every connection, so the port is a
        /// constant rather than picked at run time.
        /// </summary>
        public const int Port = 18080;
        /// <summary>
        /// This is the folder rclone serves, read directly by the tests to confirm what the wrapper
        /// did on the server side.
        /// </summary>
        public string Dav { get; }
        private readonly ServerProcess process;

        public RcloneWebdavServer()
        {
            string dir = TestEnvironment.NewTempDir("webdav");
            Dav = Path.Combine(dir, "dav");
            // The connection's Path is /top, so this folder must exist before the first listing.
            Directory.CreateDirectory(Path.Combine(Dav, "top"));
            string certPath = Path.Combine(dir, "cert.pem");
            string keyPath = Path.Combine(dir, "key.pem");
            // The certificate's validity runs from a day before now to a day after, so small clock
            // differences cannot make it expired or not yet valid.
            using (RSA rsa = RSA.Create(2048))
            {
                // The CN matches the host, but the certificate is self-signed and chains to no
                // trusted root, so it passes only through the bypass property.
                CertificateRequest req = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 cert = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
                {
                    File.WriteAllText(certPath, cert.ExportCertificatePem());
                }
                File.WriteAllText(keyPath, rsa.ExportPkcs8PrivateKeyPem());
            }
            // Passing Port makes ServerProcess poll until the port accepts TCP connections, up to
            // 30 seconds, before it gives up with a TimeoutException.
            process = new ServerProcess("rclone", $"serve webdav {Dav} --addr 127.0.0.1:{Port} --user u --pass p --cert {certPath} --key {keyPath} --config /dev/null", Port);
        }

        /// <summary>
        /// A connection as WebdavSetting saves it, with the untrusted certificate allowed.
        /// </summary>
        public static ServerInfo NewServerInfo(string password)
        {
            ServerInfo si = new ServerInfo { DisplayName = "dav", ProtocolType = ProtocolType.WebDAV, IconType = IconType.Webdav, WebdavType = WebdavType.Https,
                                             Host = "127.0.0.1", Port = Port, Path = "/top", UserName = "u", Password = password };
            // The second test removes this property again to see the refusal.
            si.SetPropValue(GlobalConst.BYPASS_UNTRUST_CERTIFICATE, "true");
            return si;
        }

        public void Dispose()
        {
            process.Dispose();
        }
    }

    public class WebdavWrapperTests : IClassFixture<RcloneWebdavServer>
    {
        private readonly RcloneWebdavServer server;

        public WebdavWrapperTests(RcloneWebdavServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// Reads count bytes from pos, going on in sequence after a short read.
        /// </summary>
        private static byte[] ReadAt(IContentStreamReader reader, long pos, int count)
        {
            List<byte> got = new List<byte>();
            // ReadSomeData may return fewer bytes than asked, so the loop keeps reading from where
            // it left off. An empty array means the end, so the result can be shorter than count.
            // A null part fails the test here, unlike in WrapperTestUtil.Read.
            while (got.Count < count)
            {
                byte[] part = reader.ReadSomeData(pos + got.Count, count - got.Count);
                Assert.NotNull(part);
                if (part.Length == 0)
                {
                    break;
                }
                got.AddRange(part);
            }
            return got.ToArray();
        }

        [Fact]
        public async Task FilesAndFoldersRoundTrip()
        {
            IWrapper wp = WrapperHelper.GetWrapper(RcloneWebdavServer.NewServerInfo("p"));
            Metadata root = wp.GetRootFolderMetadata();
            Assert.Equal("/top", root.Path);

            Metadata folder = await NewFolder(wp, root, "sub ä");
            // The space becomes %20 and ä becomes its UTF-8 bytes C3 A4.
            Assert.Equal("/top/sub%20%C3%A4", folder.Path);
            string diskFolder = Path.Combine(server.Dav, "top", "sub ä");
            Assert.True(Directory.Exists(diskFolder));

            Assert.True((await wp.CreateBlankFileAsync(folder, "blank.txt")).Success);
            Assert.Equal(0, new FileInfo(Path.Combine(diskFolder, "blank.txt")).Length);

            string local = TestEnvironment.NewTempDir("webdav-local");
            // 300 KiB is 307200 bytes. The fixed seed 6 makes the contents the same on every run.
            byte[] data = RandomBytes(300 * 1024, 6);
            string localFile = Path.Combine(local, "file ö.bin");
            File.WriteAllBytes(localFile, data);
            long lastProgress = 0;
            ResultType rt = await wp.UploadLocalFileToServerFolderAsync(Metadata.GenerateLocalMetadata(localFile, false), folder, (done, total) => lastProgress = done);
            Assert.True(rt.Success, rt.Exception?.ToString());
            // The last progress value must equal the full length, so progress was reported through
            // to the end.
            Assert.Equal(data.Length, lastProgress);
            Metadata uploaded = (Metadata)rt.Data;
            Assert.Equal(("file ö.bin", "/top/sub%20%C3%A4/file%20%C3%B6.bin", false), (uploaded.Name, uploaded.Path, uploaded.IsDir));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(diskFolder, "file ö.bin")));

            List<Metadata> items = await List(wp, folder);
            // An ordinal sort keeps the order independent of the current culture.
            Assert.Equal(new[] { "blank.txt", "file ö.bin" }, items.Select(i => i.Name).OrderBy(n => n, StringComparer.Ordinal));
            Metadata listed = items.Single(i => i.Name == "file ö.bin");
            Assert.Equal((uploaded.Path, (long)data.Length, false), (listed.Path, listed.FileSize, listed.IsDir));
            Assert.Contains(await List(wp, root), i => i.IsDir && i.Path == folder.Path && i.Name == "sub ä");

            string downloaded = Path.Combine(local, "down.bin");
            rt = await wp.DownloadServerFileToLocalFileAsync(listed, Metadata.GenerateLocalMetadata(downloaded, false), null);
            Assert.True(rt.Success, rt.Exception?.ToString());
            Assert.Equal(data, File.ReadAllBytes(downloaded));
            // The download sets the local file's write time to the time in the listing.
            Assert.Equal(listed.LastModifiedTime, File.GetLastWriteTime(downloaded));

            IContentStreamReader reader = wp.GetContentStreamReader(listed);
            Assert.Equal(data.Length, reader.ContentLength());
            // This read starts where the previous one ended (100000 + 5000 = 105000). The third
            // read goes back to offset 0. The fourth asks for 100 bytes at length minus 10 and
            // gets only those last 10.
            Assert.Equal(data.Skip(100000).Take(5000), ReadAt(reader, 100000, 5000));
            Assert.Equal(data.Skip(105000).Take(7000), ReadAt(reader, 105000, 7000));
            Assert.Equal(data.Take(10), ReadAt(reader, 0, 10));
            Assert.Equal(data.Skip(data.Length - 10), ReadAt(reader, data.Length - 10, 100));
            reader.Close();

            Assert.True((await wp.RenameFileOrFolderAsync(listed, new Metadata { Name = "renamed ü.bin" })).Success);
            // The old metadata still holds the old path, so the renamed item is found again by
            // listing the folder.
            Metadata renamed = (await List(wp, folder)).Single(i => i.Name == "renamed ü.bin");
            Assert.True((await wp.MoveFileOrFolderAsync(renamed, root)).Success);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(server.Dav, "top", "renamed ü.bin")));
            Metadata moved = (await List(wp, root)).Single(i => i.Name == "renamed ü.bin");
            // The copy puts a second "renamed ü.bin" into the subfolder, so the search below finds
            // two items.
            Assert.True((await wp.CopyFileAsync(moved, folder, (done, total) => { })).Success);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(diskFolder, "renamed ü.bin")));

            NameSearch search = new NameSearch { Key = "ü" };
            Assert.True((await wp.SearchContentsRecursiveAsync(root, "ü", new HashSet<string>(), search)).Success);
            // "sub ä" and "blank.txt" do not contain ü, so the filter drops them. Only the two
            // copies remain, the top-level one first.
            Assert.Equal(new[] { "/top/renamed%20%C3%BC.bin", "/top/sub%20%C3%A4/renamed%20%C3%BC.bin" }, search.Found.Select(m => m.Path));

            // Deleting the moved file and the folder, with its two files, empties /top. The other
            // test then starts from a clean fixture.
            Assert.True((await wp.DeleteFileOrFoldersAsync(new List<Metadata> { moved, folder })).Success);
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(server.Dav, "top")));
        }

        [Fact]
        public async Task WrongPasswordAndUntrustedCertificateAreReported()
        {
            IWrapper wp = WrapperHelper.GetWrapper(RcloneWebdavServer.NewServerInfo("wrong"));
            ResultType rt = await wp.ContentsOfDirectoryAsync(wp.GetRootFolderMetadata());
            Assert.False(rt.Success);
            // A rejected login is reported in the ResultType as an AuthenticateException rather
            // than thrown.
            Assert.IsType<AuthenticateException>(rt.Exception);

            ServerInfo untrusted = RcloneWebdavServer.NewServerInfo("p");
            // The password is right this time, so the failure can only come from refusing the
            // untrusted certificate. It is reported as a different exception type than a login
            // failure.
            untrusted.RemovePropValue(GlobalConst.BYPASS_UNTRUST_CERTIFICATE);
            wp = WrapperHelper.GetWrapper(untrusted);
            rt = await wp.ContentsOfDirectoryAsync(wp.GetRootFolderMetadata());
            Assert.False(rt.Success);
            Assert.IsType<UntrustCertificateException>(rt.Exception);
        }
    }
}
