using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;

// The app keeps one SQLite connection for all callers, so the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tallenia.Tests
{
    /// <summary>
    /// Points the app's per-user folders (database, settings, cache) at a fresh temp folder before any test runs.
    /// </summary>
    internal static class TestEnvironment
    {
        public static string Home { get; private set; }

        [ModuleInitializer]
        internal static void Init()
        {
            Home = NewTempDir("home");
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
            Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
            // No LAN scans from tests: the machine's own /24 is not ours to probe.
            Tallenia.Properties.Settings.Default.NetworkDiscovery = false;
        }

        public static string NewTempDir(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "tallenia-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// A test server run as a child process; Dispose kills it.
    /// </summary>
    internal sealed class ServerProcess : IDisposable
    {
        private readonly Process process;

        public ServerProcess(string file, string args, int waitPort = 0)
        {
            process = Process.Start(new ProcessStartInfo(file, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (waitPort > 0)
            {
                WaitForPort(waitPort);
            }
        }

        public static void WaitForPort(int port, int seconds = 30)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        client.Connect("127.0.0.1", port);
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException($"nothing listens on 127.0.0.1:{port}");
        }

        public static void Run(string file, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    throw new InvalidOperationException($"{file} {args} failed: {output}");
                }
            }
        }

        /// <summary>
        /// Makes the Unix user (once) with that password and home, for sshd and vsftpd to log in.
        /// </summary>
        public static void AddUser(string user, string password, string home)
        {
            Run("sh", $"-c \"id -u {user} >/dev/null 2>&1 || useradd -M -s /bin/bash {user}\"");
            Run("usermod", $"-d {home} {user}");
            Run("sh", $"-c \"echo '{user}:{password}' | chpasswd\"");
            Run("chown", $"{user} {home}");
        }

        /// <summary>
        /// sshd on 127.0.0.1:port for password and key logins (SFTP only), its files in dir; a user's
        /// authorized keys are dir/USER.keys.
        /// </summary>
        public static ServerProcess StartSshd(string dir, int port)
        {
            Directory.CreateDirectory("/run/sshd");
            Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {dir}/hostkey");
            File.WriteAllText(Path.Combine(dir, "sshd_config"),
                              $"ListenAddress 127.0.0.1\nPort {port}\nHostKey {dir}/hostkey\nPidFile {dir}/sshd.pid\nSubsystem sftp internal-sftp\n" +
                              $"PasswordAuthentication yes\nKbdInteractiveAuthentication no\nUsePAM yes\nStrictModes no\nAuthorizedKeysFile {dir}/%u.keys\n");
            return new ServerProcess("/usr/sbin/sshd", $"-D -e -f {dir}/sshd_config", port);
        }

        public void Dispose()
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(true);
                    process.WaitForExit(5000);
                }
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
