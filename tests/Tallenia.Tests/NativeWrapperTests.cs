/*
 * Starts real SMB, NFS and SFTP servers once for the whole test class, and points the native
 * library's Baidu and Aliyun backends at local folders. NativeServers is the xUnit class fixture:
 * its constructor creates the folders, writes each server's configuration, starts the processes
 * and waits for NFS to come up, and Dispose stops them again. NewServerInfo builds the connection
 * for a kind, and OnDisk names the folder that connection's root shows. NativeWrapperTests runs
 * one folder job against four of the kinds, checking results through the wrapper and directly on
 * disk. It also checks failure paths: a wrong SMB password, missing cloud tokens, and disposing a
 * borrowed native object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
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
    /// The servers behind the wrappers that go through the native library (libCylarenNative.so):
    /// smbd on 127.0.0.1:4450, nfs-ganesha (NFSv3) on 20490 with MOUNT on 20048, and sshd on 2223
    /// for a PuTTY key login. Baidu and Aliyun work on local folders named by the native stand-in's
    /// environment variables.
    /// </summary>
    public sealed class NativeServers : IDisposable
    {
        /// <summary>
        /// These credentials are used both when the servers are set up and when NewServerInfo
        /// builds connections, so the two sides agree.
        /// </summary>
        public const string SmbUser = "natsmb";
        public const string SmbPassword = "Nat-pw1";
        public const string SshUser = "natssh";
        public const string KeyPassphrase = "ppk-pass";
        public string SmbShare { get; }
        public string NfsExport { get; }
        public string SshHome { get; }
        public string PpkFile { get; }
        public string BaiduRoot { get; }
        public string AliyunRoot { get; }
        /// <summary>
        /// The fixture's root temp folder holds every config, state, log and pid file the servers
        /// use.
        /// </summary>
        private readonly string dir;
        /// <summary>
        /// Each process started here is disposed in Dispose.
        /// </summary>
        private readonly List<ServerProcess> servers = new List<ServerProcess>();

        // The native library reads its environment with getenv, which Environment.SetEnvironmentVariable
        // does not reach on Linux.
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        /// <summary>
        /// Order matters here: folders first, then the environment the native library reads, then
        /// smbd, the NFS script and sshd, each needing the files written before it.
        /// </summary>
        public NativeServers()
        {
            dir = TestEnvironment.NewTempDir("native");
            SmbShare = Path.Combine(dir, "share");
            NfsExport = Path.Combine(dir, "export");
            SshHome = Path.Combine(dir, "home");
            PpkFile = Path.Combine(dir, "key.ppk");
            BaiduRoot = Path.Combine(dir, "baidu");
            AliyunRoot = Path.Combine(dir, "aliyun");
            // Apart from the served folders, these are smbd's state folders and ganesha's recovery
            // folder, all referenced by the configs below.
            foreach (string d in new[] { SmbShare, NfsExport, SshHome, BaiduRoot, AliyunRoot, "private", "lock", "state", "cache", "run", "ncalrpc", "log", "recov" })
            {
                Directory.CreateDirectory(Path.Combine(dir, d));
            }
            // Mode 0777 lets the SMB account, which is not the account running the tests, write
            // into the share.
            ServerProcess.Run("chmod", $"0777 {SmbShare}");
            // Overwrite is 1, so any value left in the process environment is replaced.
            setenv("CYLAREN_BAIDU_ROOT", BaiduRoot, 1);
            setenv("CYLAREN_ALIYUN_ROOT", AliyunRoot, 1);
            // No portmapper is reachable from here (rpcbind runs in its own network namespace).
            setenv("CYLAREN_NFS_MOUNTPORT", "20048", 1);

            // The account is only added if it is missing, so a second run on the same machine does
            // not fail; it has no home and no login shell.
            ServerProcess.Run("sh", $"-c \"id -u {SmbUser} >/dev/null 2>&1 || useradd -M -d /nonexistent -s /usr/sbin/nologin {SmbUser}\"");
            File.WriteAllText(Path.Combine(dir, "smb.conf"),
                "[global]\nserver role = standalone server\nworkgroup = WORKGROUP\nnetbios name = SMBTEST\ninterfaces = 127.0.0.1\n" +
                "bind interfaces only = yes\nsmb ports = 4450\ndisable netbios = yes\nsecurity = user\nmap to guest = Bad User\n" +
                $"guest account = nobody\npassdb backend = tdbsam:{dir}/private/passdb.tdb\nprivate dir = {dir}/private\n" +
                $"lock directory = {dir}/lock\nstate directory = {dir}/state\ncache directory = {dir}/cache\npid directory = {dir}/run\n" +
                $"ncalrpc dir = {dir}/ncalrpc\nlog file = {dir}/log/log.%m\nload printers = no\nprinting = bsd\nprintcap name = /dev/null\n" +
                $"disable spoolss = yes\nusershare max shares = 0\n[share]\npath = {SmbShare}\nread only = no\nguest ok = yes\n");
            // With -s, smbpasswd reads the password twice from stdin, hence the doubled printf; -c
            // puts the passdb under dir/private.
            ServerProcess.Run("sh", $"-c \"printf '{SmbPassword}\\n{SmbPassword}\\n' | smbpasswd -c {dir}/smb.conf -a -s {SmbUser}\"");
            // --foreground keeps smbd in this child process instead of detaching, so disposing it
            // ends the server.
            servers.Add(new ServerProcess("/usr/sbin/smbd", $"--foreground --no-process-group --debug-stdout -d 1 -s {dir}/smb.conf", 4450));

            // rpcbind gets a private network namespace and, through a private mount namespace, its
            // own /run, so that neither clashes with anything else on the machine.
            File.WriteAllText(Path.Combine(dir, "ganesha.conf"),
                "NFS_CORE_PARAM { Bind_addr = 127.0.0.1; NFS_Port = 20490; MNT_Port = 20048; Protocols = 3, 4;\n" +
                "  Enable_NLM = false; Enable_RQUOTA = false; Enable_UDP = false; mount_path_pseudo = true; }\n" +
                $"NFSV4 {{ Graceless = true; RecoveryRoot = \"{dir}/recov\"; Only_Numeric_Owners = true; }}\n" +
                $"EXPORT {{ Export_Id = 1; Path = {NfsExport}; Pseudo = /export; Access_Type = RW; Squash = No_Root_Squash;\n" +
                "  SecType = sys; Protocols = 3, 4; Transports = TCP; FSAL { Name = VFS; } }\n");
            // The script mounts a tmpfs over /run and starts rpcbind in its own network namespace,
            // recording its pid for Dispose. It then waits up to 100 × 0.1 s for rpcbind's socket
            // and execs ganesha in its place.
            File.WriteAllText(Path.Combine(dir, "nfs.sh"),
                "mount -t tmpfs none /run && mkdir -p /run/rpcbind || exit 1\n" +
                $"unshare -n rpcbind -f &\necho $! > {dir}/rpcbind.pid\n" +
                "for i in $(seq 100); do [ -S /run/rpcbind.sock ] && break; sleep 0.1; done\n" +
                $"exec ganesha.nfsd -F -f {dir}/ganesha.conf -L {dir}/ganesha.log -p {dir}/ganesha.pid -N NIV_EVENT\n");
            // unshare -m with private propagation keeps the tmpfs over /run visible only to this
            // script and its children.
            servers.Add(new ServerProcess("unshare", $"-m --propagation private sh {dir}/nfs.sh", 20490));
            // This polls the log for ganesha's startup line, up to 300 × 100 ms = 30 s; if the
            // line never appears the loop just ends and the tests meet the failure.
            for (int i = 0; i < 300 && !(File.Exists($"{dir}/ganesha.log") && File.ReadAllText($"{dir}/ganesha.log").Contains("NFS SERVER INITIALIZED")); i++)
            {
                Thread.Sleep(100);
            }

            ServerProcess.AddUser(SshUser, "Ssh-pw1", SshHome);
            // The key pair is written as dir/key and dir/key.pub with no passphrase.
            ServerProcess.Run("ssh-keygen", $"-q -t rsa -b 2048 -N \"\" -f {dir}/key");
            File.WriteAllText(Path.Combine(dir, "pass"), KeyPassphrase);
            // puttygen converts the private key to a .ppk encrypted with KeyPassphrase, which it
            // reads from the pass file.
            ServerProcess.Run("puttygen", $"{dir}/key -o {PpkFile} --new-passphrase {dir}/pass");
            // The public key is copied into dir under the SSH user's name, beside the other files
            // StartSshd is given.
            File.Copy(Path.Combine(dir, "key.pub"), Path.Combine(dir, SshUser + ".keys"));
            servers.Add(ServerProcess.StartSshd(dir, 2223));
        }

        /// <summary>
        /// A connection as the settings windows save it (the cloud ones with the tokens a sign-in
        /// leaves).
        /// </summary>
        public ServerInfo NewServerInfo(string kind)
        {
            // ServerID depends only on kind, so repeated calls give the same id; every kind uses
            // loopback and an empty Path, and an unknown kind keeps the default ProtocolType.
            ServerInfo si = new ServerInfo { ServerID = "test-" + kind, DisplayName = kind, Host = "127.0.0.1", Path = "" };
            switch (kind)
            {
                case "smb":
                    si.ProtocolType = ProtocolType.SMB;
                    si.Port = 4450;
                    si.UserName = SmbUser;
                    si.Password = SmbPassword;
                    break;
                case "nfs":
                    // NFS needs no credentials; the test picks the export by listing the root.
                    si.ProtocolType = ProtocolType.Nfs;
                    si.Port = 20490;
                    break;
                case "baidu":
                    si.ProtocolType = ProtocolType.Baidu;
                    si.UserName = "tester";
                    si.SetPropValue(GlobalConst.BAIDU_ACCESS_TOKEN, "access");
                    si.SetPropValue(GlobalConst.BAIDU_REFRESH_TOKEN, "refresh");
                    // The Baidu expiry is in local DateTime ticks, 30 days ahead.
                    si.SetPropValue(GlobalConst.BAIDU_EXPIRE_TIME, DateTime.Now.AddDays(30).Ticks.ToString());
                    break;
                case "aliyun":
                    si.ProtocolType = ProtocolType.Aliyun;
                    si.SetPropValue("ALIYUN_ACCESS_TOKEN", "access");
                    si.SetPropValue("ALIYUN_REFRESH_TOKEN", "refresh");
                    // The Aliyun properties use literal keys, and the expiry is Unix seconds two
                    // hours ahead.
                    si.SetPropValue("ALIYUN_ACCESS_EXPIRE", DateTimeOffset.Now.AddHours(2).ToUnixTimeSeconds().ToString());
                    si.SetPropValue("ALIYUN_DRIVE_ID", "local");
                    break;
                case "sftp-ppk":
                    si.ProtocolType = ProtocolType.SFTP;
                    si.Port = 2223;
                    si.UserName = SshUser;
                    // In keyfile login, Password holds the .ppk passphrase rather than an account
                    // password.
                    si.SftpLoginType = SftpLoginType.Keyfile;
                    si.SftpKeyfilePath = PpkFile;
                    si.Password = KeyPassphrase;
                    break;
            }
            return si;
        }

        /// <summary>
        /// The folder on disk that a connection's root (SMB: the share, NFS: the export) shows.
        /// </summary>
        public string OnDisk(string kind)
        {
            // Any kind other than smb, nfs or baidu maps to AliyunRoot.
            return kind switch { "smb" => SmbShare, "nfs" => NfsExport, "baidu" => BaiduRoot, _ => AliyunRoot };
        }

        public void Dispose()
        {
            foreach (ServerProcess server in servers)
            {
                server.Dispose();
            }
            // The first share list starts samba-dcerpcd, which outlives smbd; rpcbind is ended by
            // its pid as well.
            foreach (string pidFile in new[] { Path.Combine(dir, "run", "samba-dcerpcd.pid"), Path.Combine(dir, "rpcbind.pid") })
            {
                // A missing or unparsable pid file is skipped, and errors from Kill are ignored.
                if (File.Exists(pidFile) && int.TryParse(File.ReadAllText(pidFile).Trim(), out int pid))
                {
                    try { System.Diagnostics.Process.GetProcessById(pid).Kill(); } catch (Exception) { }
                }
            }
        }
    }

    /// <summary>
    /// As a class fixture, one NativeServers is shared by every test in this class; folder names
    /// carry the kind so the theory cases don't collide.
    /// </summary>
    public class NativeWrapperTests : IClassFixture<NativeServers>
    {
        private readonly NativeServers servers;

        public NativeWrapperTests(NativeServers servers)
        {
            this.servers = servers;
        }

        [Fact]
        public async Task AliyunWithoutSignInFails()
        {
            // No token means PrepareConfig fails: the call must fail, not succeed with no data.
            IWrapper wp = WrapperHelper.GetWrapper(new ServerInfo { ProtocolType = ProtocolType.Aliyun });
            Assert.False((await wp.ContentsOfDirectoryAsync(wp.GetRootFolderMetadata())).Success);
            // Creating a file fails the same way as listing does.
            Assert.False((await wp.CreateBlankFileAsync(wp.GetRootFolderMetadata(), "blank.txt")).Success);
        }

        [Theory]
        [InlineData("smb")]
        [InlineData("nfs")]
        [InlineData("baidu")]
        [InlineData("aliyun")]
        public async Task RemoteFolderJobs(string kind)
        {
            // Only SMB and NFS get the share or export step, the missing-folder checks, the time
            // check and the ranged reads.
            bool fileServer = kind == "smb" || kind == "nfs";
            IWrapper wp = WrapperHelper.GetWrapper(servers.NewServerInfo(kind));
            Metadata top = wp.GetRootFolderMetadata();
            if (fileServer)
            {
                // An SMB root lists the shares, an NFS root the exports, as folders.
                top = (await List(wp, top)).Single(m => m.Name == (kind == "smb" ? "share" : "export"));
                Assert.True(top.IsDir);
            }
            // This is the disk path the wrapper's work folder maps to, so writes can be checked
            // directly.
            string onDisk = Path.Combine(servers.OnDisk(kind), "work-" + kind);
            Metadata work = await NewFolder(wp, top, "work-" + kind);
            Metadata sub = (Metadata)(await wp.CreateFolderAsync(work, "sub")).Data;
            Assert.True((await wp.CreateBlankFileAsync(work, "blank.txt")).Success);
            if (fileServer)
            {
                // Into, or of, a folder that is not there: both fail.
                Metadata gone = new Metadata { Name = "gone", Path = PathUtil.Combine(work.Path, "gone"), Parent = work, IsDir = true };
                Assert.False((await wp.CreateBlankFileAsync(gone, "blank.txt")).Success);
                Assert.False((await wp.DeleteFileOrFoldersAsync(new List<Metadata> { gone })).Success);
            }

            // The data is 3,000,000 bytes, seeded by the kind's length: 3 for smb and nfs, 5 for
            // baidu, 6 for aliyun.
            byte[] data = RandomBytes(3000000, kind.Length);
            string local = Path.Combine(TestEnvironment.NewTempDir("up"), "data.bin");
            File.WriteAllBytes(local, data);
            // This fixed time is compared with the listed LastModifiedTime below.
            File.SetLastWriteTime(local, new DateTime(2020, 1, 2, 3, 4, 5));
            long ticks = 0;
            // The progress callback counts its calls, and the test requires at least one.
            ResultType up = await wp.UploadLocalFileToServerFolderAsync(Metadata.GenerateLocalMetadata(local, false), work, (done, total) => ticks++);
            Assert.True(up.Success, up.Exception?.ToString());
            Assert.True(ticks > 0);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(onDisk, "data.bin")));

            List<Metadata> items = await List(wp, work);
            // Ordinal order gives blank.txt, data.bin, sub whatever the culture.
            Assert.Equal(new[] { "blank.txt", "data.bin", "sub" }, items.Select(m => m.Name).OrderBy(n => n, StringComparer.Ordinal));
            Assert.True(items.Single(m => m.Name == "sub").IsDir);
            Assert.Equal(0, items.Single(m => m.Name == "blank.txt").FileSize);
            Metadata file = items.Single(m => m.Name == "data.bin");
            Assert.Equal(data.Length, file.FileSize);
            if (fileServer)
            {
                // The upload keeps the local file's time, set on the path the file was uploaded to.
                Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), file.LastModifiedTime);
            }

            string back = Path.Combine(Path.GetDirectoryName(local), "back.bin");
            ResultType down = await wp.DownloadServerFileToLocalFileAsync(file, Metadata.GenerateLocalMetadata(back, false), null);
            Assert.True(down.Success, down.Exception?.ToString());
            Assert.Equal(data, File.ReadAllBytes(back));

            if (fileServer)
            {
                // Ranged reads for the player and thumbnails: forward, backward and past the end.
                IContentStreamReader reader = wp.GetContentStreamReader(file);
                Assert.Equal(data.Length, reader.ContentLength());
                // The reads go forward to 2,000,000, then back to 10, then start 50 bytes before
                // the end while asking for 100, so only the last 50 come back.
                Assert.Equal(data.Skip(2000000).Take(100000), Read(reader, 2000000, 100000));
                Assert.Equal(data.Skip(10).Take(100), Read(reader, 10, 100));
                Assert.Equal(data.Skip(data.Length - 50), Read(reader, data.Length - 50, 100));
                reader.Close();
                // A closed reader opens again on the next read.
                Assert.Equal(data.Skip(10).Take(100), Read(reader, 10, 100));
                reader.Close();
            }

            // A sync renames the uploaded file through the Metadata its upload returned.
            Metadata uploaded = Assert.IsType<Metadata>(up.Data);
            // The rename uses up.Data, not a listed item.
            Assert.True((await wp.RenameFileOrFolderAsync(uploaded, new Metadata { Name = "renamed.bin" })).Success);
            // The file is listed again to get Metadata under its new name for the move.
            Metadata renamed = (await List(wp, work)).Single(m => m.Name == "renamed.bin");
            Assert.True((await wp.MoveFileOrFolderAsync(renamed, sub)).Success);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(onDisk, "sub", "renamed.bin")));

            NameSearch search = new NameSearch { Key = "renamed" };
            Assert.True((await wp.SearchContentsRecursiveAsync(work, "renamed", new HashSet<string>(), search)).Success);
            // Only renamed.bin matches, because the folder names hold no "renamed".
            Assert.Equal("renamed.bin", Assert.Single(search.Found).Name);

            Assert.True((await wp.DeleteFileOrFoldersAsync(new List<Metadata> { work })).Success);
            // The whole work folder, with sub and its file, must be gone on disk.
            Assert.False(Directory.Exists(onDisk));
        }

        [Fact]
        public async Task WrongSmbPasswordIsAnAuthenticationError()
        {
            ServerInfo si = servers.NewServerInfo("smb");
            si.Password = "wrong";
            IWrapper wp = WrapperHelper.GetWrapper(si);
            ResultType rt = await wp.ContentsOfDirectoryAsync(wp.GetRootFolderMetadata());
            Assert.False(rt.Success);
            // The failure has to surface as an AuthenticateException in particular, not just any
            // error.
            Assert.IsType<AuthenticateException>(rt.Exception);
        }

        [Fact]
        public void DisposingABorrowedNativeMetaLeavesItsOwnerIntact()
        {
            using (Tallenia.NativeLib.FileMeta owner = new Tallenia.NativeLib.FileMeta())
            {
                owner.SetName("a.txt");
                // __CreateInstance makes a second managed object over owner's native pointer, and
                // disposing that second object must not free owner's data.
                Tallenia.NativeLib.FileMeta.__CreateInstance(owner.__Instance).Dispose();
                Assert.Equal("a.txt", owner.Name);
            }
        }

        [Fact]
        public async Task BaiduSearchWithoutSignInFails()
        {
            ServerInfo si = servers.NewServerInfo("baidu");
            // Clearing Props removes every token NewServerInfo set.
            si.Props.Clear();
            IWrapper wp = WrapperHelper.GetWrapper(si);
            NameSearch search = new NameSearch { Key = "x" };
            Assert.False((await wp.SearchContentsRecursiveAsync(wp.GetRootFolderMetadata(), "x", new HashSet<string>(), search)).Success);
        }

        [Fact]
        public async Task SftpLogsInWithAPuttyKey()
        {
            // The file is written straight into the SSH home and expected in the wrapper's root
            // listing.
            File.WriteAllText(Path.Combine(servers.SshHome, "hello.txt"), "hello");
            IWrapper wp = WrapperHelper.GetWrapper(servers.NewServerInfo("sftp-ppk"));
            Assert.Contains(await List(wp, wp.GetRootFolderMetadata()), m => m.Name == "hello.txt");
        }
    }
}
