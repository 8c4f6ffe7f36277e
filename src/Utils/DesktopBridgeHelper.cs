/*
 * Asks Windows for the current process's package full name and treats any answer other than the
 * no-package error as running packaged.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Tallenia.Utils
{
    /// <summary>
    /// Tells whether the app runs with package identity (installed from the Store as MSIX).
    /// </summary>
    public class DesktopBridgeHelper
    {
        private const long APPMODEL_ERROR_NO_PACKAGE = 15700L;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder packageFullName);

        public bool IsRunningAsUwp()
        {
            // The package API does not exist before Windows 8 (version 6.2), so older systems
            // report unpackaged.
            if (!OperatingSystem.IsWindowsVersionAtLeast(6, 2))
            {
                return false;
            }
            int length = 0;
            StringBuilder sb = new StringBuilder(0);
            // With a zero-length buffer, a packaged process gets a buffer-too-small error instead,
            // which still counts as packaged.
            int result = GetCurrentPackageFullName(ref length, sb);
            return result != APPMODEL_ERROR_NO_PACKAGE;
        }
    }
}
