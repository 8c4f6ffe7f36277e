/*
 * Wraps an 88-byte native metadata object. Text fields are set and read through native calls that
 * convert between managed strings and null-terminated UTF-8. Flags, size and tick fields are read
 * straight from the block at fixed offsets. Lifetime follows the FileHandle scheme: owning
 * constructors allocate, register in NativeToManagedMap and run a native constructor, and Dispose
 * unregisters, destroys and frees. Result embeds this same layout at its offset 64 and returns
 * copies of it through GetFileMetaAt.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Tallenia.NativeLib
{
    /// <summary>
    /// <para>Represents the metadata associated with a file which is to be stored in a</para>
    /// <para>device.</para>
    /// </summary>
    public unsafe class FileMeta : IDisposable
    {
        /// <summary>
        /// Layout: six pointer slots at 0–40, IsCorruptMeta at 48, a 4-byte Type at 52, four flag
        /// bytes at 56–59, and three 8-byte integers at 64, 72 and 80 that close the 88-byte block.
        /// Bytes 49–51 and 60–63 are alignment padding.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 88)]
        public struct __Internal
        {
            /// <summary>
            /// Each text slot holds a native pointer. Managed code reaches the text only through
            /// the matching getter import, never by reading these slots.
            /// </summary>
            [FieldOffset(0)]
            internal global::System.IntPtr _Name;

            [FieldOffset(8)]
            internal global::System.IntPtr _Comment;

            [FieldOffset(16)]
            internal global::System.IntPtr _HomeDir;

            [FieldOffset(24)]
            internal global::System.IntPtr _Path;

            [FieldOffset(32)]
            internal global::System.IntPtr _ThumbLink;

            [FieldOffset(40)]
            internal global::System.IntPtr _FSID;

            /// <summary>
            /// One-byte boolean: zero is false and any other value is true, the same test that
            /// IsDir and IsHidden apply.
            /// </summary>
            [FieldOffset(48)]
            internal byte IsCorruptMeta;

            /// <summary>
            /// Placed at 52 rather than 49 so that the 4-byte value sits on a 4-byte boundary.
            /// </summary>
            [FieldOffset(52)]
            internal uint Type;

            /// <summary>
            /// Flag bytes are packed one after another at 56, 57, 58 and 59; only IsDir and
            /// IsHidden have managed getters.
            /// </summary>
            [FieldOffset(56)]
            internal byte IsDir;

            [FieldOffset(57)]
            internal byte IsLink;

            [FieldOffset(58)]
            internal byte IsHidden;

            [FieldOffset(59)]
            internal byte IsReadonly;

            /// <summary>
            /// Eight-byte signed values, handed to callers exactly as stored with no conversion of
            /// units.
            /// </summary>
            [FieldOffset(64)]
            internal long FileSize;

            [FieldOffset(72)]
            internal long CreationTick;

            [FieldOffset(80)]
            internal long ModificationTick;
            /// <summary>
            /// Every import takes the managed block address as __instance, so each call acts on the
            /// object living in that block.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0FileMeta@NativeLib@@QEAA@XZ")]
            internal static extern global::System.IntPtr ctor(global::System.IntPtr __instance);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0FileMeta@NativeLib@@QEAA@AEBV01@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr fm);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??1FileMeta@NativeLib@@QEAA@XZ")]
            internal static extern void dtor(global::System.IntPtr __instance, int delete);

            /// <summary>
            /// The LPUTF8Str marshaller builds a null-terminated UTF-8 buffer that lasts only for
            /// the call, and a null string is passed as a null pointer. The other five setters
            /// below marshal their text the same way.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?SetName@FileMeta@NativeLib@@QEAAXPEBD@Z")]
            internal static extern void SetName(global::System.IntPtr __instance, [MarshalAs(UnmanagedType.LPUTF8Str)] string nm);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?SetComment@FileMeta@NativeLib@@QEAAXPEBD@Z")]
            internal static extern void SetComment(global::System.IntPtr __instance, [MarshalAs(UnmanagedType.LPUTF8Str)] string comm);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?SetHomeDir@FileMeta@NativeLib@@QEAAXPEBD@Z")]
            internal static extern void SetHomeDir(global::System.IntPtr __instance, [MarshalAs(UnmanagedType.LPUTF8Str)] string home);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?SetPath@FileMeta@NativeLib@@QEAAXPEBD@Z")]
            internal static extern void SetPath(global::System.IntPtr __instance, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?SetThumbLink@FileMeta@NativeLib@@QEAAXPEBD@Z")]
            internal static extern void SetThumbLink(global::System.IntPtr __instance, [MarshalAs(UnmanagedType.LPUTF8Str)] string thumb);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?SetFSID@FileMeta@NativeLib@@QEAAXPEBD@Z")]
            internal static extern void SetFSID(global::System.IntPtr __instance, [MarshalAs(UnmanagedType.LPUTF8Str)] string fsid);

            /// <summary>
            /// These getters return a pointer to null-terminated UTF-8 text. The properties below
            /// decode it into a managed string at once instead of keeping the pointer.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?Name@FileMeta@NativeLib@@QEAAPEBDXZ")]
            internal static extern global::System.IntPtr Name(global::System.IntPtr __instance);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?Comment@FileMeta@NativeLib@@QEAAPEBDXZ")]
            internal static extern global::System.IntPtr Comment(global::System.IntPtr __instance);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?HomeDir@FileMeta@NativeLib@@QEAAPEBDXZ")]
            internal static extern global::System.IntPtr HomeDir(global::System.IntPtr __instance);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?Path@FileMeta@NativeLib@@QEAAPEBDXZ")]
            internal static extern global::System.IntPtr Path(global::System.IntPtr __instance);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?ThumbLink@FileMeta@NativeLib@@QEAAPEBDXZ")]
            internal static extern global::System.IntPtr ThumbLink(global::System.IntPtr __instance);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?FSID@FileMeta@NativeLib@@QEAAPEBDXZ")]
            internal static extern global::System.IntPtr FSID(global::System.IntPtr __instance);
        }

        /// <summary>
        /// Address of the 88-byte block. It is IntPtr.Zero after Dispose, or when the wrapper was
        /// built from a null pointer.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Set only by the constructors that allocate; it gates both dtor and FreeHGlobal in
        /// Dispose.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Borrowing wrapper: no copy, no ownership and no map entry, so Dispose only clears the
        /// address.
        /// </summary>
        internal static FileMeta __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new FileMeta(native.ToPointer(), skipVTables);
        }

        /// <summary>
        /// Copying path used by Result.GetFileMetaAt. The returned wrapper owns a new block and
        /// must be disposed on its own.
        /// </summary>
        internal static FileMeta __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new FileMeta(native, skipVTables);
        }

        /// <summary>
        /// Fills a new 88-byte block by calling cctor with the stack address of the by-value source
        /// struct.
        /// </summary>
        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(88);
            FileMeta.__Internal.cctor((global::System.IntPtr) ret, new global::System.IntPtr(&native));
            return ret.ToPointer();
        }

        /// <summary>
        /// The copy made by __CopyValue belongs to this wrapper, so it is marked owned and
        /// registered.
        /// </summary>
        private FileMeta(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        protected FileMeta(void* native, bool skipVTables = false)
        {
            // A null pointer leaves __Instance at zero, which makes Dispose a no-op.
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        public FileMeta()
        {
            // The block is registered before ctor runs; ctor turns the raw bytes into a valid
            // object.
            __Instance = Marshal.AllocHGlobal(88);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            __Internal.ctor((__Instance));
        }

        /// <summary>
        /// A null argument throws before the block is allocated and registered.
        /// </summary>
        public FileMeta(global::Tallenia.NativeLib.FileMeta fm)
        {
            if (ReferenceEquals(fm, null))
                throw new global::System.ArgumentNullException("fm", "Cannot be null because it is a C++ reference (&).");
            __Instance = Marshal.AllocHGlobal(88);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            // cctor reads the source object from fm's block and writes the copy into this one.
            var __arg0 = fm.__Instance;
            __Internal.cctor((__Instance), __arg0);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Only disposing is true runs the native destructor, and only on an owned block, so a
        /// wrapper over a borrowed pointer leaves the object to its owner. Disposing with false
        /// frees the raw block but leaves the native strings it points to unreleased. Calling
        /// Dispose again is a no-op because __Instance is cleared at the end.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            // Unregister first, so the map never holds an address that is about to be released.
            NativeToManagedMap.TryRemove(__Instance, out var inst);
            if (disposing && __ownsNativeInstance)
            {
                __Internal.dtor((__Instance), 0);
            }

            // A borrowed block is neither destroyed nor freed; only the address is dropped below.
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// Each setter forwards its string straight to its import and never touches the block
        /// directly.
        /// </summary>
        public void SetName(string nm)
        {
            var __arg0 = nm;
            __Internal.SetName((__Instance), __arg0);
        }

        public void SetComment(string comm)
        {
            var __arg0 = comm;
            __Internal.SetComment((__Instance), __arg0);
        }

        public void SetHomeDir(string home)
        {
            var __arg0 = home;
            __Internal.SetHomeDir((__Instance), __arg0);
        }

        public void SetPath(string path)
        {
            var __arg0 = path;
            __Internal.SetPath((__Instance), __arg0);
        }

        public void SetThumbLink(string thumb)
        {
            var __arg0 = thumb;
            __Internal.SetThumbLink((__Instance), __arg0);
        }

        public void SetFSID(string fsid)
        {
            var __arg0 = fsid;
            __Internal.SetFSID((__Instance), __arg0);
        }

        public string Name
        {
            get
            {
                // The native getter is called again on every read, so the result always reflects
                // the current native value.
                var __ret = __Internal.Name((__Instance));
                // A null pointer becomes a null managed string, unlike a native empty string,
                // which decodes to "".
                if (__ret == global::System.IntPtr.Zero)
                    return default(string);
                var __retPtr = (byte*) __ret;
                // Counts bytes up to the terminator; sizeof(byte) is 1. For the bytes 'a', 'b' and
                // then zero, the loop stops with __length 2 and the decode yields "ab".
                int __length = 0;
                while (*(__retPtr++) != 0) __length += sizeof(byte);
                return global::System.Text.Encoding.UTF8.GetString((byte*) __ret, __length);
            }
        }

        /// <summary>
        /// Same scan-and-decode as Name, applied to the comment pointer.
        /// </summary>
        public string Comment
        {
            get
            {
                var __ret = __Internal.Comment((__Instance));
                if (__ret == global::System.IntPtr.Zero)
                    return default(string);
                var __retPtr = (byte*) __ret;
                int __length = 0;
                while (*(__retPtr++) != 0) __length += sizeof(byte);
                return global::System.Text.Encoding.UTF8.GetString((byte*) __ret, __length);
            }
        }

        /// <summary>
        /// Same scan-and-decode as Name, applied to the home directory pointer.
        /// </summary>
        public string HomeDir
        {
            get
            {
                var __ret = __Internal.HomeDir((__Instance));
                if (__ret == global::System.IntPtr.Zero)
                    return default(string);
                var __retPtr = (byte*) __ret;
                int __length = 0;
                while (*(__retPtr++) != 0) __length += sizeof(byte);
                return global::System.Text.Encoding.UTF8.GetString((byte*) __ret, __length);
            }
        }

        /// <summary>
        /// Same scan-and-decode as Name, applied to the path pointer.
        /// </summary>
        public string Path
        {
            get
            {
                var __ret = __Internal.Path((__Instance));
                if (__ret == global::System.IntPtr.Zero)
                    return default(string);
                var __retPtr = (byte*) __ret;
                int __length = 0;
                while (*(__retPtr++) != 0) __length += sizeof(byte);
                return global::System.Text.Encoding.UTF8.GetString((byte*) __ret, __length);
            }
        }

        /// <summary>
        /// Same scan-and-decode as Name, applied to the thumbnail link pointer.
        /// </summary>
        public string ThumbLink
        {
            get
            {
                var __ret = __Internal.ThumbLink((__Instance));
                if (__ret == global::System.IntPtr.Zero)
                    return default(string);
                var __retPtr = (byte*) __ret;
                int __length = 0;
                while (*(__retPtr++) != 0) __length += sizeof(byte);
                return global::System.Text.Encoding.UTF8.GetString((byte*) __ret, __length);
            }
        }

        /// <summary>
        /// Same scan-and-decode as Name, applied to the FSID pointer.
        /// </summary>
        public string FSID
        {
            get
            {
                var __ret = __Internal.FSID((__Instance));
                if (__ret == global::System.IntPtr.Zero)
                    return default(string);
                var __retPtr = (byte*) __ret;
                int __length = 0;
                while (*(__retPtr++) != 0) __length += sizeof(byte);
                return global::System.Text.Encoding.UTF8.GetString((byte*) __ret, __length);
            }
        }

        /// <summary>
        /// Reads the byte at offset 56 directly, with no native call; any non-zero value is true.
        /// </summary>
        public bool IsDir
        {
            get
            {
                return ((global::Tallenia.NativeLib.FileMeta.__Internal*) __Instance)->IsDir != 0;
            }
        }

        /// <summary>
        /// Reads the byte at offset 58 directly; zero is false and anything else is true.
        /// </summary>
        public bool IsHidden
        {
            get
            {
                return ((global::Tallenia.NativeLib.FileMeta.__Internal*) __Instance)->IsHidden != 0;
            }
        }

        /// <summary>
        /// Reads the 8-byte value at offset 64 directly from the block.
        /// </summary>
        public long FileSize
        {
            get
            {
                return ((global::Tallenia.NativeLib.FileMeta.__Internal*) __Instance)->FileSize;
            }
        }

        /// <summary>
        /// Reads offset 72 directly; the value is returned exactly as the native side stored it.
        /// </summary>
        public long CreationTick
        {
            get
            {
                return ((global::Tallenia.NativeLib.FileMeta.__Internal*) __Instance)->CreationTick;
            }
        }

        /// <summary>
        /// Reads offset 80 directly, with the same pass-through as CreationTick.
        /// </summary>
        public long ModificationTick
        {
            get
            {
                return ((global::Tallenia.NativeLib.FileMeta.__Internal*) __Instance)->ModificationTick;
            }
        }

        /// <summary>
        /// Shared by all FileMeta wrappers and keyed by block address. Only owning constructors add
        /// entries, and Dispose removes them.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, FileMeta> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, FileMeta>();
    }
}
