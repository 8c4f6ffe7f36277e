/*
 * Wraps a native connection object that lives in a 112-byte unmanaged block and exposes its
 * exported functions as managed methods. A public constructor reserves the block, registers its
 * address in NativeToManagedMap and has the native constructor fill it in place. Dispose(true)
 * runs the native destructor on owned blocks, frees them, removes the map entry and zeroes
 * __Instance. Each instance method passes __Instance plus the address of a stack struct that the
 * native call fills, then turns that struct into a Result, Config or NbtServerList. Static members
 * reach the library without any instance, and the internal factories either wrap a foreign pointer
 * without owning it or copy a struct into a fresh owned block.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security;

namespace Tallenia.NativeLib
{
    /// <summary>
    /// Declared unsafe because the wrappers take the address of local structs and work with raw
    /// pointers to the native block.
    /// </summary>
    public unsafe class Conn : IDisposable
    {
        /// <summary>
        /// True only when this object reserved the block itself, through a public constructor or
        /// the struct-copying factory; Dispose runs the destructor and frees memory only in that
        /// case, so wrapped foreign pointers are left to whoever made them.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Native address of the object, passed as the native this pointer by every instance call;
        /// it is zero after Dispose or when the pointer constructor got null, so instance methods
        /// must not be called in that state.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Shared across all threads and keyed by native address; owning constructors add an entry
        /// and Dispose removes it, and because the map holds a strong reference, a registered Conn
        /// stays reachable until it is disposed.
        /// </summary>
        internal static readonly ConcurrentDictionary<System.IntPtr, Conn> NativeToManagedMap = new ConcurrentDictionary<System.IntPtr, Conn>();
        /// <summary>
        /// Mirrors the native object's memory layout: 112 bytes in all, with the protocol at offset
        /// 0, the config embedded by value from offset 8 and a pointer at 104, leaving 104 - 8 = 96
        /// bytes for the config. The constructors reserve exactly sizeof this struct and native
        /// code writes into it, so size and offsets must match the native class.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 112)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::Tallenia.NativeLib.Protocol _proto;

            [FieldOffset(8)]
            internal global::Tallenia.NativeLib.Config.__Internal _config;

            /// <summary>
            /// Occupies bytes 104 to 111, the last pointer-sized slot that completes the 112-byte
            /// size in a 64-bit process.
            /// </summary>
            [FieldOffset(104)]
            internal global::System.IntPtr _api;

            /// <summary>
            /// Builds the object in place at __instance from a protocol value and a pointer to a
            /// config block; each import names its exported symbol exactly through EntryPoint, so a
            /// native signature change needs the same change here.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0Conn@NativeLib@@QEAA@W4Protocol@1@VConfig@1@@Z")]
            internal static extern global::System.IntPtr ctor(global::System.IntPtr __instance, global::Tallenia.NativeLib.Protocol proto, global::System.IntPtr config);

            /// <summary>
            /// Copy-constructs a new object at __instance from the one at _0; both the public copy
            /// constructor and __CopyValue rely on it.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0Conn@NativeLib@@QEAA@AEBV01@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);

            /// <summary>
            /// Dispose calls this with delete set to 0 and then releases the memory itself with
            /// Marshal.FreeHGlobal.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??1Conn@NativeLib@@QEAA@XZ")]
            internal static extern void dtor(global::System.IntPtr __instance, int delete);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?ClearNetbiosCache@Conn@NativeLib@@SAXXZ")]
            internal static extern void ClearNetbiosCache();

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?ClearConnectionPool@Conn@NativeLib@@SAXXZ")]
            internal static extern void ClearConnectionPool();

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?DiscoverByMasterBroser@Conn@NativeLib@@SA?AVNbtServerList@2@XZ")]
            internal static extern void DiscoverByMasterBroser(global::System.IntPtr @return);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?DiscoverAndCacheByNetbios@Conn@NativeLib@@SAXXZ")]
            internal static extern void DiscoverAndCacheByNetbios();

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?ReadNetbiosCache@Conn@NativeLib@@SA?AVNbtServerList@2@XZ")]
            internal static extern void ReadNetbiosCache(global::System.IntPtr @return);

            /// <summary>
            /// The bool result is marshalled as a single byte (I1), and all three strings go across
            /// as UTF-8.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?ConvertToSSHKey@Conn@NativeLib@@SA_NPEBD00@Z")]
            [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.I1)]
            internal static extern bool ConvertToSSHKey([MarshalAs(UnmanagedType.LPUTF8Str)] string pkInCache, [MarshalAs(UnmanagedType.LPUTF8Str)] string convertedPkInCache, [MarshalAs(UnmanagedType.LPUTF8Str)] string passFile);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?AliyunCheckTokenExpireAndRefresh@Conn@NativeLib@@SA?AVConfig@2@PEBD0J@Z")]
            internal static extern void AliyunCheckTokenExpireAndRefresh(global::System.IntPtr @return, [MarshalAs(UnmanagedType.LPUTF8Str)] string reftk, [MarshalAs(UnmanagedType.LPUTF8Str)] string acctk, int accexp);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?AliyunFetchDefaultDriveId@Conn@NativeLib@@SA?AVResult@2@PEBD0J@Z")]
            internal static extern void AliyunFetchDefaultDriveId(global::System.IntPtr @return, [MarshalAs(UnmanagedType.LPUTF8Str)] string reftk, [MarshalAs(UnmanagedType.LPUTF8Str)] string acctk, int accexp);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?AliyunFetchTokenByCode@Conn@NativeLib@@SA?AVConfig@2@PEBD@Z")]
            internal static extern void AliyunFetchTokenByCode(global::System.IntPtr @return, [MarshalAs(UnmanagedType.LPUTF8Str)] string code);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?AliyunFetchUserName@Conn@NativeLib@@SA?AVResult@2@PEBD@Z")]
            internal static extern void AliyunFetchUserName(global::System.IntPtr @return, [MarshalAs(UnmanagedType.LPUTF8Str)] string acctk);

            /// <summary>
            /// Instance imports take the native object first, the return buffer second and then
            /// their own arguments; each string is marshalled as a null-terminated UTF-8 copy that
            /// exists only for the call.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?ListDir@Conn@NativeLib@@QEAA?AVResult@2@PEBD@Z")]
            internal static extern void ListDir(global::System.IntPtr __instance, global::System.IntPtr @return, [MarshalAs(UnmanagedType.LPUTF8Str)] string folderPath);

            /// <summary>
            /// progress is a function pointer made from a ProgressHandler delegate, or zero when no
            /// handler is given.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?DownloadFileToLocal@Conn@NativeLib@@QEAA?AVResult@2@PEBD0_KP6A_N_J2@Z@Z")]
            internal static extern void DownloadFileToLocal(global::System.IntPtr __instance, global::System.IntPtr @return, [MarshalAs(UnmanagedType.LPUTF8Str)] string remoteFilepath, [MarshalAs(UnmanagedType.LPUTF8Str)] string localFilePath, ulong fileSize, global::System.IntPtr progress);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?UploadFileFromLocal@Conn@NativeLib@@QEAA?AVResult@2@PEBD0P6A_N_J1@Z@Z")]
            internal static extern void UploadFileFromLocal(global::System.IntPtr __instance, global::System.IntPtr @return, [MarshalAs(UnmanagedType.LPUTF8Str)] string remoteFilepath, [MarshalAs(UnmanagedType.LPUTF8Str)] string localFilePath, global::System.IntPtr progress);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?UpdateRemoteTimeStamp@Conn@NativeLib@@QEAA?AVResult@2@PEBDNN@Z")]
            internal static extern void UpdateRemoteTimeStamp(global::System.IntPtr __instance, global::System.IntPtr @return, [MarshalAs(UnmanagedType.LPUTF8Str)] string remoteFilepath, double createTickSince1970, double modTickSince1970);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?CreateRemoteFolder@Conn@NativeLib@@QEAA?AVResult@2@PEBD@Z")]
            internal static extern void CreateRemoteFolder(global::System.IntPtr __instance, global::System.IntPtr @return, [MarshalAs(UnmanagedType.LPUTF8Str)] string folderPath);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?DeleteRemoteFile@Conn@NativeLib@@QEAA?AVResult@2@PEBD@Z")]
            internal static extern void DeleteRemoteFile(global::System.IntPtr __instance, global::System.IntPtr @return, [MarshalAs(UnmanagedType.LPUTF8Str)] string filePath);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?DeleteRemoteFolder@Conn@NativeLib@@QEAA?AVResult@2@PEBD@Z")]
            internal static extern void DeleteRemoteFolder(global::System.IntPtr __instance, global::System.IntPtr @return, [MarshalAs(UnmanagedType.LPUTF8Str)] string folderPath);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?MoveRemoteItem@Conn@NativeLib@@QEAA?AVResult@2@PEBD0@Z")]
            internal static extern void MoveRemoteItem(global::System.IntPtr __instance, global::System.IntPtr @return, [MarshalAs(UnmanagedType.LPUTF8Str)] string fromPath, [MarshalAs(UnmanagedType.LPUTF8Str)] string toPath);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?SearchDir@Conn@NativeLib@@QEAA?AVResult@2@PEBD0@Z")]
            internal static extern void SearchDir(global::System.IntPtr __instance, global::System.IntPtr @return, [MarshalAs(UnmanagedType.LPUTF8Str)] string startFolderPath, [MarshalAs(UnmanagedType.LPUTF8Str)] string key);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?OpenFile@Conn@NativeLib@@QEAA?AVResult@2@PEBD@Z")]
            internal static extern void OpenFile(global::System.IntPtr __instance, global::System.IntPtr @return, [MarshalAs(UnmanagedType.LPUTF8Str)] string filePath);

            /// <summary>
            /// fh is the address of a FileHandle's native block, and dataHandler a function pointer
            /// from a ReadDataHandler delegate or zero.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?ReadData@Conn@NativeLib@@QEAA?AVResult@2@AEBVFileHandle@2@_J1P6A_NPEBEH@Z@Z")]
            internal static extern void ReadData(global::System.IntPtr __instance, global::System.IntPtr @return, global::System.IntPtr fh, long fromOffset, long maxReadSize, global::System.IntPtr dataHandler);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?CloseFile@Conn@NativeLib@@QEAA?AVResult@2@AEBVFileHandle@2@@Z")]
            internal static extern void CloseFile(global::System.IntPtr __instance, global::System.IntPtr @return, global::System.IntPtr fh);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?LoadStreamblePlayList@Conn@NativeLib@@QEAA?AVResult@2@PEBD_N@Z")]
            internal static extern void LoadStreamblePlayList(global::System.IntPtr __instance, global::System.IntPtr @return, [MarshalAs(UnmanagedType.LPUTF8Str)] string remoteFilepath, bool isAudio);

            /// <summary>
            /// Takes only the instance and the return buffer; the Config it fills is surfaced
            /// through the ResolveBaiduUserNameAndVipType property getter.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?ResolveBaiduUserNameAndVipType@Conn@NativeLib@@QEAA?AVConfig@2@XZ")]
            internal static extern void ResolveBaiduUserNameAndVipType(global::System.IntPtr __instance, global::System.IntPtr @return);
        }

        /// <summary>
        /// do not allow multiple threads with the same protocol connection, because internally may share some variables like workingDirectory
        /// each protocol has own connection pool internally
        /// </summary>
        public Conn(Protocol proto, Config config)
        {
            // The native side takes the Config by value and copies from a reference, so a null
            // config cannot be passed through; it is rejected before memory is reserved.
            if (ReferenceEquals(config, null))
                throw new global::System.ArgumentNullException("config", "Cannot be null because it is passed by value.");
            // Reserves sizeof(__Internal), 112 bytes, of unmanaged memory; the block holds no
            // valid object until the native constructor below returns.
            __Instance = Marshal.AllocHGlobal(sizeof(Conn.__Internal));
            // Marks the block as this object's to destroy and free in Dispose.
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            // Only the config's native address crosses the boundary.
            var __arg1 = config.__Instance;
            Conn.__Internal.ctor((__Instance), proto, __arg1);
        }

        /// <summary>
        /// Builds a second native connection from an existing one instead of sharing its block, so
        /// the two wrappers each own and dispose a separate block.
        /// </summary>
        public Conn(global::Tallenia.NativeLib.Conn _0)
        {
            // Rejected before any memory is reserved, since the native copy constructor reads from
            // the source block.
            if (ReferenceEquals(_0, null))
                throw new global::System.ArgumentNullException("_0", "Cannot be null because it is a C++ reference (&).");
            __Instance = Marshal.AllocHGlobal(sizeof(global::Tallenia.NativeLib.Conn.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            var __arg0 = _0.__Instance;
            // From here each wrapper frees only its own block in Dispose.
            Conn.__Internal.cctor((__Instance), __arg0);
        }

        /// <summary>
        /// Takes the disposing path, which runs the native destructor on owned blocks before
        /// freeing them.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// The native destructor runs only when disposing is true and the block is owned. The block
        /// is still freed whenever it is owned, so Dispose(false) releases memory without running
        /// native cleanup.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            // A second Dispose, or disposing a wrapper built from a null pointer, returns here and
            // does nothing.
            if (__Instance == IntPtr.Zero)
                return;

            global::Tallenia.NativeLib.Conn __dummy;
            // Runs whether or not this object owns the block; TryRemove just returns false when
            // there is no entry, as for wrappers made from a raw pointer.
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (disposing && __ownsNativeInstance)
            {
                // delete is 0; the managed side frees the memory on the next lines.
                Conn.__Internal.dtor(__Instance, 0);
            }
            // A wrapper around a foreign pointer frees nothing, so that memory must be released by
            // its owner.
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            // Zeroing the address makes any later Dispose return early instead of freeing the same
            // block twice.
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// Instance wrappers all follow this shape: the native function writes its result into
        /// __ret, a struct on this method's stack, and Result.__CreateInstance turns it into the
        /// managed result before the frame ends.
        /// </summary>
        public global::Tallenia.NativeLib.Result ListDir(string folderPath)
        {
            var __ret = new global::Tallenia.NativeLib.Result.__Internal();
            // new IntPtr(&__ret) is the return buffer and points into this stack frame, so it
            // stays valid only for the duration of this call.
            Conn.__Internal.ListDir((__Instance), new IntPtr(&__ret), folderPath);
            return global::Tallenia.NativeLib.Result.__CreateInstance(__ret);
        }

        public global::Tallenia.NativeLib.Result DownloadFileToLocal(string remoteFilepath, string localFilePath, ulong fileSize, global::Tallenia.NativeLib.ProgressHandler progress)
        {
            var __ret = new global::Tallenia.NativeLib.Result.__Internal();
            // A null progress becomes a zero function pointer; otherwise the delegate is turned
            // into a native-callable pointer, and the delegate must stay referenced for as long as
            // native code may call it.
            var __arg3 = progress == null ? global::System.IntPtr.Zero : Marshal.GetFunctionPointerForDelegate(progress);
            Conn.__Internal.DownloadFileToLocal((__Instance), new IntPtr(&__ret), remoteFilepath, localFilePath, fileSize, __arg3);
            return global::Tallenia.NativeLib.Result.__CreateInstance(__ret);
        }

        public global::Tallenia.NativeLib.Result UploadFileFromLocal(string remoteFilepath, string localFilePath, global::Tallenia.NativeLib.ProgressHandler progress)
        {
            var __ret = new global::Tallenia.NativeLib.Result.__Internal();
            // Same null-to-zero mapping as DownloadFileToLocal; the upload path takes no size
            // argument.
            var __arg3 = progress == null ? global::System.IntPtr.Zero : Marshal.GetFunctionPointerForDelegate(progress);
            Conn.__Internal.UploadFileFromLocal((__Instance), new IntPtr(&__ret), remoteFilepath, localFilePath, __arg3);
            return global::Tallenia.NativeLib.Result.__CreateInstance(__ret);
        }

        /// <summary>
        /// Both timestamps reach native code as doubles exactly as given; this method does no
        /// conversion.
        /// </summary>
        public global::Tallenia.NativeLib.Result UpdateRemoteTimeStamp(string remoteFilepath, double createTickSince1970, double modTickSince1970)
        {
            var __ret = new global::Tallenia.NativeLib.Result.__Internal();
            Conn.__Internal.UpdateRemoteTimeStamp((__Instance), new IntPtr(&__ret), remoteFilepath, createTickSince1970, modTickSince1970);
            return global::Tallenia.NativeLib.Result.__CreateInstance(__ret);
        }

        public global::Tallenia.NativeLib.Result CreateRemoteFolder(string folderPath)
        {
            var __ret = new global::Tallenia.NativeLib.Result.__Internal();
            Conn.__Internal.CreateRemoteFolder((__Instance), new IntPtr(&__ret), folderPath);
            return global::Tallenia.NativeLib.Result.__CreateInstance(__ret);
        }

        public global::Tallenia.NativeLib.Result DeleteRemoteFile(string filePath)
        {
            var __ret = new global::Tallenia.NativeLib.Result.__Internal();
            Conn.__Internal.DeleteRemoteFile((__Instance), new IntPtr(&__ret), filePath);
            return global::Tallenia.NativeLib.Result.__CreateInstance(__ret);
        }

        public global::Tallenia.NativeLib.Result DeleteRemoteFolder(string folderPath)
        {
            var __ret = new global::Tallenia.NativeLib.Result.__Internal();
            Conn.__Internal.DeleteRemoteFolder((__Instance), new IntPtr(&__ret), folderPath);
            return global::Tallenia.NativeLib.Result.__CreateInstance(__ret);
        }

        public global::Tallenia.NativeLib.Result MoveRemoteItem(string fromPath, string toPath)
        {
            var __ret = new global::Tallenia.NativeLib.Result.__Internal();
            Conn.__Internal.MoveRemoteItem((__Instance), new IntPtr(&__ret), fromPath, toPath);
            return global::Tallenia.NativeLib.Result.__CreateInstance(__ret);
        }

        /// <summary>
        /// startFolderPath and key are both sent as UTF-8; matching happens entirely on the native
        /// side, since this wrapper only forwards them.
        /// </summary>
        public global::Tallenia.NativeLib.Result SearchDir(string startFolderPath, string key)
        {
            var __ret = new global::Tallenia.NativeLib.Result.__Internal();
            Conn.__Internal.SearchDir((__Instance), new IntPtr(&__ret), startFolderPath, key);
            return global::Tallenia.NativeLib.Result.__CreateInstance(__ret);
        }

        /// <summary>
        /// Takes only a path, while ReadData and CloseFile each require a FileHandle argument.
        /// </summary>
        public global::Tallenia.NativeLib.Result OpenFile(string filePath)
        {
            var __ret = new global::Tallenia.NativeLib.Result.__Internal();
            Conn.__Internal.OpenFile((__Instance), new IntPtr(&__ret), filePath);
            return global::Tallenia.NativeLib.Result.__CreateInstance(__ret);
        }

        public global::Tallenia.NativeLib.Result ReadData(global::Tallenia.NativeLib.FileHandle fh, long fromOffset, long maxReadSize, global::Tallenia.NativeLib.ReadDataHandler dataHandler)
        {
            var __ret = new global::Tallenia.NativeLib.Result.__Internal();
            // Checked before the native call because the native side takes the handle by
            // reference, which has no null form.
            if (ReferenceEquals(fh, null)) throw new global::System.ArgumentNullException("fh", "Cannot be null because it is a C++ reference (&).");
            var __arg0 = fh.__Instance;
            // A null dataHandler is passed as a zero pointer, like progress in the transfer
            // methods.
            var __arg4 = dataHandler == null ? global::System.IntPtr.Zero : Marshal.GetFunctionPointerForDelegate(dataHandler);
            // fromOffset and maxReadSize go through as signed 64-bit values with no range checks
            // here, so negative or oversized values reach native code as given.
            Conn.__Internal.ReadData((__Instance), new IntPtr(&__ret), __arg0, fromOffset, maxReadSize, __arg4);
            return global::Tallenia.NativeLib.Result.__CreateInstance(__ret);
        }

        public global::Tallenia.NativeLib.Result CloseFile(global::Tallenia.NativeLib.FileHandle fh)
        {
            var __ret = new global::Tallenia.NativeLib.Result.__Internal();
            if (ReferenceEquals(fh, null)) throw new global::System.ArgumentNullException("fh", "Cannot be null because it is a C++ reference (&).");
            var __arg0 = fh.__Instance;
            Conn.__Internal.CloseFile((__Instance), new IntPtr(&__ret), __arg0);
            return global::Tallenia.NativeLib.Result.__CreateInstance(__ret);
        }

        public global::Tallenia.NativeLib.Result LoadStreamblePlayList(string remoteFilepath, bool isAudio)
        {
            var __ret = new global::Tallenia.NativeLib.Result.__Internal();
            Conn.__Internal.LoadStreamblePlayList((__Instance), new IntPtr(&__ret), remoteFilepath, isAudio);
            return global::Tallenia.NativeLib.Result.__CreateInstance(__ret);
        }

        /// <summary>
        /// The static helpers from here on need no Conn instance and no Dispose; each forwards
        /// straight to the matching export.
        /// </summary>
        public static void ClearNetbiosCache()
        {
            global::Tallenia.NativeLib.Conn.__Internal.ClearNetbiosCache();
        }

        public static void ClearConnectionPool()
        {
            global::Tallenia.NativeLib.Conn.__Internal.ClearConnectionPool();
        }

        /// <summary>
        /// The native function fills an NbtServerList struct in __ret, which
        /// NbtServerList.__CreateInstance turns into the managed list.
        /// </summary>
        public static global::Tallenia.NativeLib.NbtServerList DiscoverByMasterBroser()
        {
            var __ret = new global::Tallenia.NativeLib.NbtServerList.__Internal();
            global::Tallenia.NativeLib.Conn.__Internal.DiscoverByMasterBroser(new IntPtr(&__ret));
            return global::Tallenia.NativeLib.NbtServerList.__CreateInstance(__ret);
        }

        /// <summary>
        /// Has no arguments and no return value, so any effect it has is visible only through later
        /// calls into the native library.
        /// </summary>
        public static void DiscoverAndCacheByNetbios()
        {
            global::Tallenia.NativeLib.Conn.__Internal.DiscoverAndCacheByNetbios();
        }

        public static global::Tallenia.NativeLib.NbtServerList ReadNetbiosCache()
        {
            var __ret = new global::Tallenia.NativeLib.NbtServerList.__Internal();
            global::Tallenia.NativeLib.Conn.__Internal.ReadNetbiosCache(new IntPtr(&__ret));
            return global::Tallenia.NativeLib.NbtServerList.__CreateInstance(__ret);
        }

        /// <summary>
        /// Passes the three paths as UTF-8 and returns the native one-byte bool unchanged.
        /// </summary>
        public static bool ConvertToSSHKey(string pkInCache, string convertedPkInCache, string passFile)
        {
            var __ret = Conn.__Internal.ConvertToSSHKey(pkInCache, convertedPkInCache, passFile);
            return __ret;
        }

        /// <summary>
        /// accexp is forwarded as a plain int, and the native answer comes back as a new Config
        /// built from the struct filled in __ret.
        /// </summary>
        public static global::Tallenia.NativeLib.Config AliyunCheckTokenExpireAndRefresh(string reftk, string acctk, int accexp)
        {
            var __ret = new global::Tallenia.NativeLib.Config.__Internal();
            Conn.__Internal.AliyunCheckTokenExpireAndRefresh(new IntPtr(&__ret), reftk, acctk, accexp);
            return global::Tallenia.NativeLib.Config.__CreateInstance(__ret);
        }

        public static global::Tallenia.NativeLib.Result AliyunFetchDefaultDriveId(string reftk, string acctk, int accexp)
        {
            var __ret = new global::Tallenia.NativeLib.Result.__Internal();
            Conn.__Internal.AliyunFetchDefaultDriveId(new IntPtr(&__ret), reftk, acctk, accexp);
            return global::Tallenia.NativeLib.Result.__CreateInstance(__ret);
        }

        /// <summary>
        /// Config.__CreateInstance wraps the struct that the native call fills in __ret.
        /// </summary>
        public static global::Tallenia.NativeLib.Config AliyunFetchTokenByCode(string code)
        {
            var __ret = new global::Tallenia.NativeLib.Config.__Internal();
            Conn.__Internal.AliyunFetchTokenByCode(new IntPtr(&__ret), code);
            return global::Tallenia.NativeLib.Config.__CreateInstance(__ret);
        }

        public static global::Tallenia.NativeLib.Result AliyunFetchUserName(string acctk)
        {
            var __ret = new global::Tallenia.NativeLib.Result.__Internal();
            Conn.__Internal.AliyunFetchUserName(new IntPtr(&__ret), acctk);
            return global::Tallenia.NativeLib.Result.__CreateInstance(__ret);
        }

        /// <summary>
        /// Each read of this property makes a fresh native call and yields a new Config, so reading
        /// it twice means two native calls.
        /// </summary>
        public global::Tallenia.NativeLib.Config ResolveBaiduUserNameAndVipType
        {
            get
            {
                var __ret = new global::Tallenia.NativeLib.Config.__Internal();
                Conn.__Internal.ResolveBaiduUserNameAndVipType((__Instance), new IntPtr(&__ret));
                return global::Tallenia.NativeLib.Config.__CreateInstance(__ret);
            }
        }

        /// <summary>
        /// Wraps an existing native pointer without copying it: the wrapper neither owns the block
        /// nor enters NativeToManagedMap, so its Dispose only clears __Instance.
        /// </summary>
        internal static Conn __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::Tallenia.NativeLib.Conn(native.ToPointer(), skipVTables);
        }

        /// <summary>
        /// Produces an owning wrapper around a copy of the given struct, made by the native copy
        /// constructor.
        /// </summary>
        internal static Conn __CreateInstance(Conn.__Internal native, bool skipVTables = false)
        {
            return new global::Tallenia.NativeLib.Conn(native, skipVTables);
        }

        /// <summary>
        /// Reserves a fresh 112-byte block and copy-constructs into it from the address of native,
        /// a by-value parameter on this frame, so the source struct needs to exist only for this
        /// call.
        /// </summary>
        private static void* __CopyValue(Conn.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(global::Tallenia.NativeLib.Conn.__Internal));
            global::Tallenia.NativeLib.Conn.__Internal.cctor(ret, new global::System.IntPtr(&native));
            return ret.ToPointer();
        }

        /// <summary>
        /// Chains to the pointer constructor with the copied block, then takes ownership and
        /// registers it, so Dispose will run the destructor and free the block.
        /// </summary>
        private Conn(global::Tallenia.NativeLib.Conn.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Sets only __Instance, leaving ownership false and adding no map entry, which the
        /// pointer-wrapping factory relies on; a null pointer leaves __Instance at zero.
        /// </summary>
        protected Conn(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }
    }
}
