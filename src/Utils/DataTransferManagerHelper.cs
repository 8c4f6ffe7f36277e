/*
 * Wraps the interop calls that tie the Windows share sheet to a desktop window handle. The
 * constructor gets the DataTransferManager for that window, and ShowShareUI opens the sheet for
 * the same handle.
 */
using System;
using Windows.ApplicationModel.DataTransfer;

namespace Tallenia.Utils
{
    /// <summary>
    /// The Windows share sheet for a desktop window.
    /// </summary>
    public class DataTransferManagerHelper
    {
        private readonly IntPtr hwnd;

        public DataTransferManager DataTransferManager { get; }

        public DataTransferManagerHelper(IntPtr hwnd)
        {
            this.hwnd = hwnd;
            DataTransferManager = DataTransferManagerInterop.GetForWindow(hwnd);
        }

        public void ShowShareUI()
        {
            DataTransferManagerInterop.ShowShareUIForWindow(hwnd);
        }
    }
}
