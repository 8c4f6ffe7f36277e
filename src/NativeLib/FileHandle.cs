/*
 * Wraps a 48-byte native file-handle object in a disposable managed class. The block is allocated
 * with AllocHGlobal, set up through the native ctor or cctor entry points, and afterwards read or
 * changed only through native calls. Wrappers that own their block are recorded by address in the
 * static NativeToManagedMap; Dispose removes the entry, runs dtor and frees the block. A wrapper
 * built from a raw pointer borrows that memory and releases nothing. Result.FileHandleValue hands
 * out owning copies made through __CreateInstance.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Tallenia.NativeLib
{
    /// <summary>
    /// <para>Represents the identification of a file located in the client/server</para>
    /// <para>stored in memory along with the metadata ,the struct contains the FID as a</para>
    /// <para>byte array with each byte of the fid as an element of the array and length</para>
    /// <para>of the fid,it also contains an numeric unique id of the file.</para>
    /// </summary>
    public unsafe class FileHandle : IDisposable
    {
        /// <summary>
        /// Explicit offsets match the native object's memory: six 8-byte slots at 0, 8, 16, 24, 32
        /// and 40, which exactly fill the 48 bytes that every AllocHGlobal(48) in this class
        /// reserves.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 48)]
        public struct __Internal
        {
            /// <summary>
            /// Pointer-sized slot at 0; the count stored at offset 8 travels with it and is exposed
            /// as FidLength.
            /// </summary>
            [FieldOffset(0)]
            internal global::System.IntPtr fid;

            [FieldOffset(8)]
            internal ulong fid_length;

            [FieldOffset(16)]
            internal ulong treeid;

            [FieldOffset(24)]
            internal ulong file_size;

            [FieldOffset(32)]
            internal ulong dfs_smb_pointer;

            [FieldOffset(40)]
            internal ulong smb_pointer;
            /// <summary>
            /// Every import takes the managed block address as __instance, so each call acts on the
            /// object living in that block.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0FileHandle@NativeLib@@QEAA@XZ")]
            internal static extern global::System.IntPtr ctor(global::System.IntPtr __instance);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0FileHandle@NativeLib@@QEAA@AEBV01@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr r);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??1FileHandle@NativeLib@@QEAA@XZ")]
            internal static extern void dtor(global::System.IntPtr __instance, int delete);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?SetFid@FileHandle@NativeLib@@QEAAXPEAEJ@Z")]
            internal static extern void SetFid(global::System.IntPtr __instance, byte* arr, int len);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?GetFidLength@FileHandle@NativeLib@@QEBA_KXZ")]
            internal static extern ulong GetFidLength(global::System.IntPtr __instance);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?GetFid@FileHandle@NativeLib@@QEBAPEAEXZ")]
            internal static extern global::System.IntPtr GetFid(global::System.IntPtr __instance);
        }

        /// <summary>
        /// Address of the 48-byte block. It is IntPtr.Zero after Dispose, or when the wrapper was
        /// built from a null pointer.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// True only for blocks this wrapper allocated itself. It decides whether Dispose runs dtor
        /// and frees the memory.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Wraps an existing address without copying, owning or registering it, so the caller stays
        /// responsible for that memory.
        /// </summary>
        internal static FileHandle __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new FileHandle(native.ToPointer(), skipVTables);
        }

        internal static FileHandle __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new FileHandle(native, skipVTables);
        }

        /// <summary>
        /// Allocates a fresh block and lets cctor fill it from the stack address of the by-value
        /// argument, so the result no longer depends on the caller's struct.
        /// </summary>
        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(48);
            FileHandle.__Internal.cctor((global::System.IntPtr) ret, new global::System.IntPtr(&native));
            return ret.ToPointer();
        }

        /// <summary>
        /// Chained through __CopyValue, so this wrapper owns the copied block and records it in the
        /// map.
        /// </summary>
        private FileHandle(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        protected FileHandle(void* native, bool skipVTables = false)
        {
            // A null pointer leaves __Instance at zero, which Dispose treats as nothing to
            // release.
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        public FileHandle()
        {
            // The block is allocated and registered first, then ctor turns the raw, uninitialized
            // bytes into a valid object.
            __Instance = Marshal.AllocHGlobal(48);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            __Internal.ctor((__Instance));
        }

        public FileHandle(FileHandle r)
        {
            __Instance = Marshal.AllocHGlobal(48);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            if (ReferenceEquals(r, null))
                throw new global::System.ArgumentNullException("r", "Cannot be null because it is a C++ reference (&).");
            // cctor reads the source object from r's block and writes the copy into this one.
            var __arg0 = r.__Instance;
            __Internal.cctor((__Instance), __arg0);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// The destructor runs only when disposing is true and the block is owned; freeing the
        /// block happens only for wrappers that own it.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            // Unregister before freeing, so the map never pairs a released address with this
            // wrapper.
            NativeToManagedMap.TryRemove(__Instance, out var inst);
            if (disposing && __ownsNativeInstance)
            {
                __Internal.dtor((__Instance), 0);
            }

            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            // Clearing the address makes a second Dispose return at the first check.
            __Instance = IntPtr.Zero;
        }

        public void SetFid(byte* arr, int len)
        {
            // The pointer and length go to the native object unchanged; no managed copy of the
            // bytes is made here.
            __Internal.SetFid((__Instance), arr, len);
        }

        public ulong FidLength
        {
            get
            {
                // Asked of the native object on each read; gives the number of bytes to read
                // behind Fid.
                var __ret = __Internal.GetFidLength((__Instance));
                return __ret;
            }
        }

        public byte* Fid
        {
            get
            {
                // The native pointer is returned as is; the bytes are not copied into managed
                // memory.
                var __ret = __Internal.GetFid((__Instance));
                return (byte*) __ret;
            }
        }

        /// <summary>
        /// Shared by all FileHandle wrappers and keyed by block address. Only owning constructors
        /// add entries, and Dispose removes them one by one.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, FileHandle> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, FileHandle>();
    }
}
