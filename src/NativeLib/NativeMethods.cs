/*
 * Declares the protocol codes and the cdecl callback signatures used with native code. Each
 * callback returns a bool marshalled as one byte.
 */
using System.Runtime.InteropServices;
using System.Security;
using Tallenia.DAO.Model;

namespace Tallenia.NativeLib
{
    public enum Protocol
    {
        SMB = 1,
        SFTP = 2,
        /// <summary>
        /// Implicit values continue from SFTP: BAIDU is 3, NFS 4 and ALIYUN 5.
        /// </summary>
        BAIDU,
        NFS,
        ALIYUN,
    }

    [SuppressUnmanagedCodeSecurity]
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public unsafe delegate bool ReadDataHandler(byte* data, int length);


    [SuppressUnmanagedCodeSecurity]
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public delegate bool ProgressHandler(long finished, long total);
}
