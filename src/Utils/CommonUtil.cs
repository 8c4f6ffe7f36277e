/*
 * Small shared helpers for the UI and data layers: debug and trace logging, message boxes sent to
 * the UI thread, string and email checks, file operations that log failures instead of throwing,
 * Unix time conversion, size formatting, a list shuffle, and window and shell actions. The methods
 * keep no state of their own. The file helpers catch exceptions and report them through LogDebug,
 * so callers get a default result rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using Tallenia.DAO.Model;
using Tallenia.Wrappers;

namespace Tallenia.Utils
{
    public static class CommonUtil
    {
        public static void LogDebug(string message)
        {
            Debug.WriteLine(message);
        }

        public static void LogDebug(string format, params object[] args)
        {
            Debug.WriteLine(string.Format(format, args));
        }

        public static void LogDebug(Exception ex)
        {
            Debug.WriteLine(ex);
        }

        /// <summary>
        /// Trace.TraceError writes to the trace listeners, which Debug.WriteLine does not use.
        /// </summary>
        public static void LogError(string message)
        {
            Trace.TraceError(message);
        }

        public static void LogError(Exception ex)
        {
            Trace.TraceError(ex.ToString());
        }

        /// <summary>
        /// Shows a message box on the UI thread; callers may be on a worker thread.
        /// </summary>
        public static void ShowError(string message)
        {
            ThreadUtil.RunOnMainThread(() => MessageBox.Show(message, LocalizationUtil.GetString("Tallenia"), MessageBoxButton.OK, MessageBoxImage.Error));
        }

        public static void ShowInfo(string message)
        {
            ThreadUtil.RunOnMainThread(() => MessageBox.Show(message, LocalizationUtil.GetString("Tallenia"), MessageBoxButton.OK, MessageBoxImage.Information));
        }

        public static bool IsEmpty(string s)
        {
            return string.IsNullOrEmpty(s);
        }

        public static bool IsNotEmpty(string s)
        {
            return !string.IsNullOrEmpty(s);
        }

        public static bool IsValidEmailAddress(string email)
        {
            return IsNotEmpty(email) && Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        /// <summary>
        /// Whether this build knows the connection's protocol (connections synced from other platforms may not).
        /// </summary>
        public static bool IsSupportProtocol(ServerInfo si)
        {
            // Both checks are needed: a stored number outside the enum fails IsDefined, and
            // Unknown is defined but still refused.
            return Enum.IsDefined(typeof(ProtocolType), si.ProtocolType) && si.ProtocolType != ProtocolType.Unknown;
        }

        public static bool IsWindows10OrLater()
        {
            return OperatingSystem.IsWindowsVersionAtLeast(10);
        }

        /// <summary>
        /// Drops pooled connections so that edited credentials take effect.
        /// </summary>
        public static void ClearConnectionPool()
        {
            FtpConnPool.SharedPool().ClearPool();
            SftpConnPool.SharedPool().ClearPool();
            Tallenia.NativeLib.Conn.ClearConnectionPool();
        }

        public static void DeleteFileQuietly(string path)
        {
            try
            {
                // Failures such as a locked file or denied access are logged and not thrown.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                LogDebug(ex);
            }
        }

        public static long GetFileSize(string path)
        {
            try
            {
                return new FileInfo(path).Length;
            }
            catch (Exception ex)
            {
                LogDebug(ex);
                // Zero means either an empty file or a failed lookup, such as a missing path.
                return 0;
            }
        }

        /// <summary>
        /// The full path of a child of folder that does not exist yet: name, or "name (2)", "name (3)"...
        /// </summary>
        public static string GetUniqueNewFile(string folder, string name)
        {
            string path = Path.Combine(folder, name);
            // Numbering starts at 2, so the first clash turns "report.pdf" into "report (2).pdf".
            // Each pass raises the number until neither a file nor a folder has that name.
            int i = 2;
            while (File.Exists(path) || Directory.Exists(path))
            {
                path = Path.Combine(folder, $"{PathUtil.GetFileBaseName(name)} ({i++})" + (PathUtil.GetExtension(name) == "" ? "" : "." + PathUtil.GetExtension(name)));
            }
            return path;
        }

        public static void UpdateFileTimeStamp(string path, DateTime creationTime, DateTime lastWriteTime)
        {
            try
            {
                // FTP and SFTP listings leave the creation time unset, and Windows refuses that value.
                if (creationTime != default(DateTime))
                {
                    File.SetCreationTime(path, creationTime);
                }
                File.SetLastWriteTime(path, lastWriteTime);
            }
            catch (Exception ex)
            {
                LogDebug(ex);
            }
        }

        /// <summary>
        /// Seconds since 1970 (UTC) to local time.
        /// </summary>
        public static DateTime ConvertFromUnixTimestamp(long seconds)
        {
            return DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime;
        }

        public static long ConvertToUnixTimestamp(DateTime time)
        {
            // DateTimeOffset treats a DateTime of Unspecified kind as local time.
            return new DateTimeOffset(time).ToUnixTimeSeconds();
        }

        public static string PrettySize(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double size = bytes;
            int unit = 0;
            // Divides by 1024 until the value is below 1024 or the unit is TB: 1536 gives "1.5
            // KB". Sizes under 1024 stay exact, as in "512 B".
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return unit == 0 ? $"{bytes} B" : $"{size:0.##} {units[unit]}";
        }

        public static string Reverse(string s)
        {
            char[] chars = s.ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        }

        public static void Shuffle(List<Metadata> list)
        {
            Random random = new Random();
            // Fisher–Yates: each position, from the end, swaps with a random position at or before
            // it, so every order is equally likely. Lists of 0 or 1 items are left unchanged.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }

        public static void BringWindowToFront(Window window)
        {
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }
            window.Activate();
            // Setting Topmost and clearing it again lifts the window above the others without
            // pinning it there.
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
        }

        public static string GetWebsite()
        {
            // CNPackage chooses which of the two sites is returned.
            return GlobalConst.CNPackage ? "https://www.appvendor-cn.example" : "https://www.appvendor.example";
        }

        /// <summary>
        /// Opens PowerShell in the folder; a remote folder has no local path, so it opens in the user's home.
        /// </summary>
        public static void OpenPowerShell(ServerInfo si, Metadata folder)
        {
            // Only a Local connection's folder path is a real directory, and even then it must
            // exist to be used.
            string dir = si.ProtocolType == ProtocolType.Local && Directory.Exists(folder.Path) ? folder.Path : PathUtil.HomeFolderPath();
            Process.Start(new ProcessStartInfo("powershell.exe") { WorkingDirectory = dir, UseShellExecute = true });
        }
    }
}
