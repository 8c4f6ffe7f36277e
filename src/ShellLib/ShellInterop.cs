/*
 * Declares the COM shell interfaces, the STRRET struct, the StrRetToBSTR import and the flag
 * values that folder filtering needs. The interfaces bind by their IIDs, so method order must
 * match the native vtable. PreserveSig makes each method return its HRESULT as an int rather than
 * throw. A display name comes back from GetDisplayNameOf as a STRRET and is turned into a string
 * through StrRetToBSTR.
 */
using System;
using System.Runtime.InteropServices;

namespace ShellLib
{
    // Shell declarations that FilterByExtension uses (shobjidl.h, shlwapi.h).

    /// <summary>
    /// Lets a folder browser ask which items to show.
    /// </summary>
    [ComImport,
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("9CC22886-DC8E-11d2-B1D0-00C04F8EEB3E")]
    public interface IFolderFilter
    {
        /// <summary>
        /// Returns S_OK to show the item and S_FALSE to hide it; the item is named by its pidl
        /// relative to psf.
        /// </summary>
        [PreserveSig]
        int ShouldShow([MarshalAs(UnmanagedType.Interface)] object psf, IntPtr pidlFolder, IntPtr pidlItem);

        /// <summary>
        /// Writes SHCONTF bits into pgrfFlags to choose which kinds of items the browser
        /// enumerates.
        /// </summary>
        [PreserveSig]
        int GetEnumFlags([MarshalAs(UnmanagedType.Interface)] object psf, IntPtr pidlFolder, IntPtr phwnd, out uint pgrfFlags);
    }

    /// <summary>
    /// All methods are declared so the vtable order holds; FilterByExtension calls
    /// GetAttributesOf and GetDisplayNameOf.
    /// </summary>
    [ComImport,
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("000214E6-0000-0000-C000-000000000046")]
    public interface IShellFolder
    {
        /// <summary>
        /// Declared only to hold its vtable slot, like every method here except the two
        /// FilterByExtension calls.
        /// </summary>
        [PreserveSig]
        int ParseDisplayName(IntPtr hwnd, IntPtr pbc, [MarshalAs(UnmanagedType.LPWStr)] string pszDisplayName,
                             ref uint pchEaten, out IntPtr ppidl, ref uint pdwAttributes);

        [PreserveSig]
        int EnumObjects(IntPtr hwnd, uint grfFlags, out IntPtr ppenumIDList);

        [PreserveSig]
        int BindToObject(IntPtr pidl, IntPtr pbc, ref Guid riid, out IntPtr ppv);

        [PreserveSig]
        int BindToStorage(IntPtr pidl, IntPtr pbc, ref Guid riid, out IntPtr ppv);

        [PreserveSig]
        int CompareIDs(IntPtr lParam, IntPtr pidl1, IntPtr pidl2);

        [PreserveSig]
        int CreateViewObject(IntPtr hwndOwner, ref Guid riid, out IntPtr ppv);

        /// <summary>
        /// SizeParamIndex 0 takes the array length from cidl. rgfInOut goes in with the SFGAO bits
        /// to ask about and comes back with those that hold.
        /// </summary>
        [PreserveSig]
        int GetAttributesOf(uint cidl, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IntPtr[] apidl, ref uint rgfInOut);

        [PreserveSig]
        int GetUIObjectOf(IntPtr hwndOwner, uint cidl, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IntPtr[] apidl,
                          ref Guid riid, IntPtr rgfReserved, out IntPtr ppv);

        /// <summary>
        /// The STRRET may own memory, so it is passed to StrRetToBSTR along with the same pidl.
        /// </summary>
        [PreserveSig]
        int GetDisplayNameOf(IntPtr pidl, uint uFlags, out ShellApi.STRRET pName);

        [PreserveSig]
        int SetNameOf(IntPtr hwnd, IntPtr pidl, [MarshalAs(UnmanagedType.LPWStr)] string pszName, uint uFlags, out IntPtr ppidlOut);
    }

    public static class ShellApi
    {
        /// <summary>
        /// uType, then a union of a string pointer, an offset and a 260-byte ANSI buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct STRRET
        {
            public uint uType;
            public IntPtr pOleStr;
            public fixed byte cStr[256];
        }

        /// <summary>
        /// The marshaler turns the returned BSTR into a managed string and frees the native one.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        public static extern int StrRetToBSTR(ref STRRET pstr, IntPtr pidl, [MarshalAs(UnmanagedType.BStr)] out string pbstr);
    }

    public enum SHGNO : uint
    {
        /// <summary>
        /// SHGDN_FORPARSING gives the parsing name, which for file system items is the full path,
        /// while NORMAL gives the display name.
        /// </summary>
        SHGDN_NORMAL = 0x0000,
        SHGDN_FORPARSING = 0x8000
    }

    [Flags]
    public enum SFGAO : uint
    {
        /// <summary>
        /// Set in GetAttributesOf's output when the item is a folder.
        /// </summary>
        FOLDER = 0x20000000
    }

    [Flags]
    public enum SHCONTF : uint
    {
        /// <summary>
        /// The two bits are ORed to enumerate both folders and files.
        /// </summary>
        FOLDERS = 0x0020,
        NONFOLDERS = 0x0040
    }
}
