/*
 * Runs the wrappers against real servers on the loopback address. FtpSftpServers is shared by all
 * tests of FtpSftpLocalTests as an xUnit class fixture. It sets up the test user, makes a
 * certificate and a key, writes two vsftpd configs and starts both daemons and sshd, stopping them
 * again in Dispose. Each test takes a ServerInfo for one server, gets an IWrapper from
 * WrapperHelper and drives it, then checks the effects straight on disk under Home. Because every
 * test sees that same home, each one uses its own folder or file names there. LocalFolderJobs
 * needs no server and runs the local wrapper over a temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Tallenia.DAO.Model;
using Tallenia.Exceptions;
using Tallenia.Servers;
using Tallenia.Utils;
using Tallenia.Wrappers;
using Xunit;
using static Tallenia.Tests.WrapperTestUtil;

namespace Tallenia.Tests
{
    /// <summary>
    /// vsftpd for FTP on 127.0.0.1:2121 (active mode only) and for FTPS (explicit TLS, self-signed
    /// certificate, passive ports 30010-30019) on 2990; sshd for SFTP on 2222. They log in a Unix
    /// user whose home is a temp folder; the SFTP key is an RSA key with a passphrase.
    /// </summary>
    public sealed class FtpSftpServers : IDisposable
    {
        /// <summary>
        /// This is the login every server case uses; the sftp-key case sends the key passphrase as
        /// its Password instead.
        /// </summary>
        public const string User = "talltest";
        public const string Password = "Tall-pw1";
        public const string KeyPassphrase = "key-pass";
        /// <summary>
        /// The user's home: FTP cases start here, and tests read the servers' results from it
        /// directly.
        /// </summary>
        public string Home { get; }
        public string KeyFile { get; }
        private readonly string dir;
        /// <summary>
        /// Filled in the constructor and stopped one by one in Dispose.
        /// </summary>
        private readonly List<ServerProcess> servers = new List<ServerProcess>();

        public FtpSftpServers()
        {
            dir = TestEnvironment.NewTempDir("ftpsftp");
            Home = Path.Combine(dir, "home");
            KeyFile = Path.Combine(dir, "id_rsa");
            Directory.CreateDirectory(Home);
            // Empty folder given to vsftpd as secure_chroot_dir.
            Directory.CreateDirectory(Path.Combine(dir, "empty"));
            ServerProcess.AddUser(User, Password, Home);
            // Self-signed certificate for the FTPS server; the ftps case expects it to be refused
            // until trusted.
            ServerProcess.Run("openssl", $"req -x509 -nodes -newkey rsa:2048 -days 2 -subj /CN=127.0.0.1 -keyout {dir}/ftps.key -out {dir}/ftps.pem");
            // -m PEM writes the key in PEM format, and -N sets the passphrase that the sftp-key
            // case sends.
            ServerProcess.Run("ssh-keygen", $"-q -t rsa -b 2048 -m PEM -N {KeyPassphrase} -f {KeyFile}");
            // The public half is copied into dir under the user's name, while the sftp-key case
            // logs in with the private half.
            File.Copy(KeyFile + ".pub", Path.Combine(dir, User + ".keys"));

            // These settings are shared by both vsftpd instances. background=NO keeps the daemon
            // in the foreground, and write_enable with local_umask 022 lets the tests create,
            // rename and delete files as the user.
            string ftp = $"listen=YES\nlisten_address=127.0.0.1\nbackground=NO\nanonymous_enable=NO\nlocal_enable=YES\nwrite_enable=YES\n" +
                         $"local_umask=022\nseccomp_sandbox=NO\nsecure_chroot_dir={dir}/empty\npam_service_name=vsftpd\n";
            // Plain FTP has passive mode turned off, which is why the ftp case sets FtpActiveMode.
            File.WriteAllText(Path.Combine(dir, "ftp.conf"), ftp + "listen_port=2121\npasv_enable=NO\n");
            // FTPS requires TLS on both the control and the data connections and uses a fixed
            // passive port range. require_ssl_reuse=NO lets data connections open without reusing
            // the control connection's TLS session.
            File.WriteAllText(Path.Combine(dir, "ftps.conf"), ftp + "listen_port=2990\npasv_min_port=30010\npasv_max_port=30019\n" +
                              $"ssl_enable=YES\nrsa_cert_file={dir}/ftps.pem\nrsa_private_key_file={dir}/ftps.key\n" +
                              "force_local_logins_ssl=YES\nforce_local_data_ssl=YES\nrequire_ssl_reuse=NO\nssl_ciphers=HIGH\n" +
                              // FluentFTP 33 ends an upload's TLS data stream without close_notify.
                              "strict_ssl_read_eof=NO\n");
            // Starts the plain vsftpd, the TLS vsftpd and then sshd, each on its own port.
            servers.Add(new ServerProcess("/usr/sbin/vsftpd", $"{dir}/ftp.conf", 2121));
            servers.Add(new ServerProcess("/usr/sbin/vsftpd", $"{dir}/ftps.conf", 2990));
            servers.Add(ServerProcess.StartSshd(dir, 2222));
        }

        /// <summary>
        /// A connection as FtpSetting / SftpSetting save it. The encodings differ so that the test
        /// can see that the chosen one names the files on the server.
        /// </summary>
        public ServerInfo NewServerInfo(string kind)
        {
            // ServerID is fixed per kind, so repeated calls for one kind yield the same ID.
            ServerInfo si = new ServerInfo { ServerID = "test-" + kind, DisplayName = kind, Host = "127.0.0.1", UserName = User, Password = Password };
            switch (kind)
            {
                case "ftp":
                    si.ProtocolType = ProtocolType.FTP;
                    si.Port = 2121;
                    si.Path = Home;
                    si.FtpProtocolType = FtpProtocolType.Plain;
                    si.FtpActiveMode = true;
                    // This case uses utf-8, while ftps and sftp use iso-8859-1. The uploaded
                    // non-ASCII name is therefore found on disk as written only in the utf-8
                    // cases.
                    si.ServerEncodingName = "utf-8";
                    break;
                case "ftps":
                    si.ProtocolType = ProtocolType.FTP;
                    si.Port = 2990;
                    si.Path = Home;
                    si.FtpProtocolType = FtpProtocolType.Explicit;
                    si.ServerEncodingName = "iso-8859-1";
                    break;
                case "sftp":
                    si.ProtocolType = ProtocolType.SFTP;
                    si.Port = 2222;
                    si.ServerEncodingName = "iso-8859-1";
                    break;
                case "sftp-key":
                    si.ProtocolType = ProtocolType.SFTP;
                    si.Port = 2222;
                    // For keyfile login, Password carries the key's passphrase, not the account
                    // password.
                    si.SftpLoginType = SftpLoginType.Keyfile;
                    si.SftpKeyfilePath = KeyFile;
                    si.Password = KeyPassphrase;
                    si.ServerEncodingName = "utf-8";
                    break;
            }
            // Any other kind comes back with no protocol or port set.
            return si;
        }

        /// <summary>
        /// Stops every server the constructor started.
        /// </summary>
        public void Dispose()
        {
            foreach (ServerProcess server in servers)
            {
                server.Dispose();
            }
        }
    }

    /// <summary>
    /// xUnit builds one FtpSftpServers for all tests of this class and disposes it after them.
    /// </summary>
    public class FtpSftpLocalTests : IClassFixture<FtpSftpServers>
    {
        private readonly FtpSftpServers servers;

        public FtpSftpLocalTests(FtpSftpServers servers)
        {
            this.servers = servers;
        }

        [Theory]
        [InlineData("ftp")]
        [InlineData("ftps")]
        [InlineData("sftp")]
        [InlineData("sftp-key")]
        public async Task RemoteFolderJobs(string kind)
        {
            ServerInfo si = servers.NewServerInfo(kind);
            if (kind == "ftps")
            {
                // The self-signed certificate is refused until the user trusts it, which
                // FolderPickerWindow records as BYPASS_UNTRUST_CERTIFICATE.
                IWrapper refused = WrapperHelper.GetWrapper(si);
                // Before the bypass property is set, the listing reports
                // UntrustCertificateException in its result rather than throwing it.
                Assert.IsType<UntrustCertificateException>((await refused.ContentsOfDirectoryAsync(refused.GetRootFolderMetadata())).Exception);
                si.SetPropValue(GlobalConst.BYPASS_UNTRUST_CERTIFICATE, "true");
            }
            // A new wrapper is taken after the property is set.
            IWrapper wp = WrapperHelper.GetWrapper(si);
            Metadata root = wp.GetRootFolderMetadata();
            // The server's work folder as seen on the local disk, named per kind so the four cases
            // don't collide.
            string onDisk = Path.Combine(servers.Home, "work-" + kind);
            Metadata work = await NewFolder(wp, root, "work-" + kind);
            Metadata sub = (Metadata)(await wp.CreateFolderAsync(work, "sub")).Data;
            Assert.True((await wp.CreateBlankFileAsync(work, "blank.txt")).Success);
            // This folder is never created, so making a file inside it must fail.
            Metadata gone = new Metadata { Name = "gone", Path = PathUtil.Combine(work.Path, "gone"), Parent = work, IsDir = true };
            Assert.False((await wp.CreateBlankFileAsync(gone, "blank.txt")).Success);

            // Upload a file with a non-ASCII name: on the server it is named in the chosen encoding.
            byte[] data = RandomBytes(300000);
            string local = Path.Combine(TestEnvironment.NewTempDir("up"), "Grüße.bin");
            File.WriteAllBytes(local, data);
            // null means no progress callback.
            ResultType up = await wp.UploadLocalFileToServerFolderAsync(Metadata.GenerateLocalMetadata(local, false), work, null);
            Assert.True(up.Success, up.Exception?.ToString());
            Assert.Equal(si.ServerEncodingName == "utf-8", File.Exists(Path.Combine(onDisk, "Grüße.bin")));

            List<Metadata> items = await List(wp, work);
            // Names are sorted by ordinal value. 'G' (0x47) comes before 'b' (0x62), so Grüße.bin
            // sorts first, then blank.txt, then sub.
            Assert.Equal(new[] { "Grüße.bin", "blank.txt", "sub" }, items.Select(m => m.Name).OrderBy(n => n, StringComparer.Ordinal));
            Assert.True(items.Single(m => m.Name == "sub").IsDir);
            Assert.Equal(0, items.Single(m => m.Name == "blank.txt").FileSize);
            Metadata file = items.Single(m => m.Name == "Grüße.bin");
            Assert.Equal(data.Length, file.FileSize);

            string back = Path.Combine(Path.GetDirectoryName(local), "back.bin");
            ResultType down = await wp.DownloadServerFileToLocalFileAsync(file, Metadata.GenerateLocalMetadata(back, false), null);
            Assert.True(down.Success, down.Exception?.ToString());
            Assert.Equal(data, File.ReadAllBytes(back));
            // The download must give the local file the server's modification time.
            Assert.Equal(file.LastModifiedTime, File.GetLastWriteTime(back));

            // Reads forward, backward, and past the end.
            IContentStreamReader reader = wp.GetContentStreamReader(file);
            Assert.Equal(data.Length, reader.ContentLength());
            // The reads go to offset 200000 and then back to 10, so the reader must seek backward
            // as well as forward. The third asks for 100 bytes at length minus 50 and must get
            // only the last 50.
            Assert.Equal(data.Skip(200000).Take(1000), Read(reader, 200000, 1000));
            Assert.Equal(data.Skip(10).Take(100), Read(reader, 10, 100));
            Assert.Equal(data.Skip(data.Length - 50), Read(reader, data.Length - 50, 100));
            reader.Close();
            // A closed reader opens again on the next read.
            Assert.Equal(data.Skip(10).Take(100), Read(reader, 10, 100));
            reader.Close();

            // Renaming takes a Metadata that holds only the new name.
            Assert.True((await wp.RenameFileOrFolderAsync(file, new Metadata { Name = "renamed.bin" })).Success);
            Metadata renamed = (await List(wp, work)).Single(m => m.Name == "renamed.bin");
            Assert.True((await wp.MoveFileOrFolderAsync(renamed, sub)).Success);
            // The move is checked on disk inside sub.
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(onDisk, "sub", "renamed.bin")));

            NameSearch search = new NameSearch { Key = "renamed" };
            // The search must find exactly one match, and the match's parent folder must be sub.
            Assert.True((await wp.SearchContentsRecursiveAsync(work, "renamed", new HashSet<string>(), search)).Success);
            Assert.Equal("sub", PathUtil.GetLastPathComponent(PathUtil.RemoveLastPathComponentUnix(Assert.Single(search.Found).Path)));

            // Deleting the work folder takes its contents too, since the folder must be gone from
            // disk.
            Assert.True((await wp.DeleteFileOrFoldersAsync(new List<Metadata> { work })).Success);
            Assert.False(Directory.Exists(onDisk));
        }

        [Theory]
        [InlineData("ftp")]
        [InlineData("sftp")]
        public async Task WrongPasswordIsAnAuthenticationError(string kind)
        {
            ServerInfo si = servers.NewServerInfo(kind);
            // A wrong password must surface as AuthenticateException for both FTP and SFTP.
            si.Password = "wrong";
            IWrapper wp = WrapperHelper.GetWrapper(si);
            ResultType rt = await wp.ContentsOfDirectoryAsync(wp.GetRootFolderMetadata());
            Assert.False(rt.Success);
            Assert.IsType<AuthenticateException>(rt.Exception);
        }

        [Fact]
        public async Task StreamHttpServerServesRangesOfAnFtpFile()
        {
            byte[] data = RandomBytes(100000);
            // Written straight into Home, which is the ftp case's start folder, so the root
            // listing contains it.
            File.WriteAllBytes(Path.Combine(servers.Home, "video.bin"), data);
            ServerInfo si = servers.NewServerInfo("ftp");
            IWrapper wp = WrapperHelper.GetWrapper(si);
            Metadata meta = (await List(wp, wp.GetRootFolderMetadata())).Single(m => m.Name == "video.bin");

            // As ThumbnailUtil runs it for a video thumbnail.
            StreamHttpServer sv = StreamHttpServer.GetStreamHttpServerForThumbnailInstance();
            // The server is stopped before its stream info changes and started again afterwards.
            // The finally block stops it once more, so the test leaves it stopped.
            await sv.StopServer();
            sv.SetStreamInfo(si, meta);
            sv.StartServer();
            try
            {
                using (HttpClient http = new HttpClient())
                {
                    // Requests one byte range and checks for status 206 and that ContentRange.To
                    // names the last byte sent. For example, Get(50000, 50199) returns 200 bytes,
                    // so To is 50000 + 200 - 1 = 50199.
                    async Task<byte[]> Get(long from, long? to)
                    {
                        HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{GlobalConst.HTTP_SERVER_PORT_FOR_THUMBNAIL}/thumb");
                        req.Headers.Range = new RangeHeaderValue(from, to);
                        using (HttpResponseMessage resp = await http.SendAsync(req))
                        {
                            Assert.Equal(HttpStatusCode.PartialContent, resp.StatusCode);
                            byte[] body = await resp.Content.ReadAsByteArrayAsync();
                            Assert.Equal(from + body.Length - 1, resp.Content.Headers.ContentRange.To);
                            return body;
                        }
                    }
                    Assert.Equal(data.Skip(50000).Take(200), await Get(50000, 50199));
                    // An open-ended range returns everything from offset 100 to the end, 99900
                    // bytes.
                    Assert.Equal(data.Skip(100), await Get(100, null));
                    Assert.Equal(data.Skip(10).Take(10), await Get(10, 19));
                    // A range past the end stops at the last byte; one that starts at the end gets 416.
                    Assert.Equal(data.Skip(data.Length - 5), await Get(data.Length - 5, data.Length + 100));
                    HttpRequestMessage atEnd = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{GlobalConst.HTTP_SERVER_PORT_FOR_THUMBNAIL}/thumb");
                    atEnd.Headers.Range = new RangeHeaderValue(data.Length, null);
                    // The token bounds the wait at 10 seconds in case no response arrives.
                    Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, (await http.SendAsync(atEnd, new CancellationTokenSource(10000).Token)).StatusCode);
                }
            }
            finally
            {
                await sv.StopServer();
            }
        }

        [Fact]
        public async Task SftpTransfersOfWhatIsGoneFail()
        {
            IWrapper wp = WrapperHelper.GetWrapper(servers.NewServerInfo("sftp"));
            Metadata root = wp.GetRootFolderMetadata();
            // A path under the root that was never created.
            Metadata gone = new Metadata { Name = "gone", Path = PathUtil.Combine(root.Path, "gone"), Parent = root };
            string local = Path.Combine(TestEnvironment.NewTempDir("gone"), "a.bin");
            Assert.False((await wp.DownloadServerFileToLocalFileAsync(gone, Metadata.GenerateLocalMetadata(local, false), null)).Success);

            File.WriteAllBytes(local, RandomBytes(100));
            // The same missing path now serves as the target folder of an upload.
            gone.IsDir = true;
            Assert.False((await wp.UploadLocalFileToServerFolderAsync(Metadata.GenerateLocalMetadata(local, false), gone, null)).Success);
        }

        [Fact]
        public async Task LocalFolderJobs()
        {
            string dir = TestEnvironment.NewTempDir("local");
            // The local wrapper takes its root from LocalDriveRootPath instead of a host.
            ServerInfo si = new ServerInfo { ServerID = ServerInfo.LocalServerID, ProtocolType = ProtocolType.Local, LocalDriveRootPath = dir };
            IWrapper wp = WrapperHelper.GetWrapper(si);
            Metadata root = wp.GetRootFolderMetadata();
            Metadata a = (Metadata)(await wp.CreateFolderAsync(root, "a")).Data;
            Metadata b = (Metadata)(await wp.CreateFolderAsync(root, "b")).Data;
            Assert.True(Directory.Exists(Path.Combine(dir, "a")));

            // 3 * 1024 * 1024 + 5 = 3145733 bytes, and the last progress report must equal that.
            byte[] data = RandomBytes(3 * 1024 * 1024 + 5);
            File.WriteAllBytes(Path.Combine(dir, "a", "f.bin"), data);
            // b already holds a different, short f.bin, so the copy must overwrite it.
            File.WriteAllText(Path.Combine(dir, "b", "f.bin"), "older");
            Metadata f = Metadata.GenerateLocalMetadata(Path.Combine(dir, "a", "f.bin"), false);

            // A copy overwrites the target and reports its progress up to the whole size.
            long done = 0;
            // The callback keeps only the latest finished count.
            Assert.True((await wp.CopyFileAsync(f, b, (finished, total) => done = finished)).Success);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "b", "f.bin")));
            Assert.Equal(data.Length, done);

            // A cancelled wrapper copies nothing.
            IWrapper cancelled = WrapperHelper.GetWrapper(si);
            cancelled.CancelOperation();
            Assert.False((await cancelled.CopyFileAsync(f, root, null)).Success);
            Assert.False(File.Exists(Path.Combine(dir, "f.bin")));

            // An upload gives back the new file, as sync expects of every wrapper.
            ResultType up = await wp.UploadLocalFileToServerFolderAsync(f, root, null);
            Assert.Equal(Path.Combine(dir, "f.bin"), ((Metadata)up.Data).Path);
            // Removed so that the root holds only a and b for the final check.
            File.Delete(Path.Combine(dir, "f.bin"));

            Metadata copy = Metadata.GenerateLocalMetadata(Path.Combine(dir, "b", "f.bin"), false);
            Assert.True((await wp.RenameFileOrFolderAsync(copy, new Metadata { Name = "g.bin" })).Success);
            Assert.True((await wp.MoveFileOrFolderAsync(f, b)).Success);
            // b's copy was renamed to g.bin and a's f.bin was moved into b, so b now holds f.bin
            // and g.bin.
            Assert.Equal(new[] { "f.bin", "g.bin" }, Directory.GetFiles(Path.Combine(dir, "b")).Select(Path.GetFileName).OrderBy(n => n));

            // Deleting both folders, a now empty and b holding two files, must leave the root
            // empty.
            Assert.True((await wp.DeleteFileOrFoldersAsync(new List<Metadata> { a, b })).Success);
            Assert.Empty(Directory.GetFileSystemEntries(dir));
        }
    }
}
