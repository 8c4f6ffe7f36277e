/*
 * A COM interop interface that gets a DataTransferManager for a window handle and shows the share
 * UI. PreserveSig returns the HRESULT as a uint instead of throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Windows.ApplicationModel.DataTransfer;

namespace Tallenia.Utils
{
    [ComImport]
    [Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDataTransferManagerInterOp
    {
        [PreserveSig]
        uint GetForWindow([In] IntPtr appWindow, [In] ref Guid riid, out DataTransferManager pDataTransferManager);

        [PreserveSig]
        uint ShowShareUIForWindow(IntPtr appWindow);
    }
}
