/*
 * Wraps a 24-byte native list whose vector field starts at offset 0, and lets callers append
 * host/IP string pairs, read them back by index, and get the count. Lifetime follows the same
 * pattern as NbtServer: the parameterless constructor allocates an owned block, registers it in
 * NativeToManagedMap and runs the native constructor, and Dispose unregisters, destroys and frees
 * it. Strings go in as null-terminated UTF-8 through marshalling attributes. They come back as
 * native byte pointers, which GetHostName and GetIP scan up to the terminating zero and decode as
 * UTF-8.
 */
namespace Tallenia.NativeLib
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Text;

    public unsafe class NbtServerList : IDisposable
    {
        /// <summary>
        /// Size = 24 sets the allocation size for every owned block, and the vector field occupies
        /// the block from offset 0.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::Std.Vector.__Internalc__N_std_S_vector____N_NativeLib_S_NbtServer___N_std_S_allocator__S0_ _list;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NbtServerList@NativeLib@@QEAA@XZ")]
            internal static extern global::System.IntPtr ctor(global::System.IntPtr __instance);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??1NbtServerList@NativeLib@@QEAA@XZ")]
            internal static extern void dtor(global::System.IntPtr __instance, int delete);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?Add@NbtServerList@NativeLib@@QEAAXPEBD0@Z")]
            internal static extern void Add(global::System.IntPtr __instance, [MarshalAs(UnmanagedType.LPUTF8Str)] string hostname, [MarshalAs(UnmanagedType.LPUTF8Str)] string ip);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?GetHostName@NbtServerList@NativeLib@@QEAAPEBDH@Z")]
            internal static extern global::System.IntPtr GetHostName(global::System.IntPtr __instance, int i);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?GetIP@NbtServerList@NativeLib@@QEAAPEBDH@Z")]
            internal static extern global::System.IntPtr GetIP(global::System.IntPtr __instance, int i);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?Length@NbtServerList@NativeLib@@QEAAHXZ")]
            internal static extern int Length(global::System.IntPtr __instance);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Decides whether Dispose runs the native destructor and FreeHGlobal. It is set only by
        /// the constructors that allocate.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Keyed by native address, and only owned instances are added. Dispose removes the entry
        /// before freeing, so no freed address stays mapped.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NbtServerList> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NbtServerList>();

        /// <summary>
        /// Wraps a caller-supplied pointer without ownership or registration. Dispose then clears
        /// __Instance but leaves the native memory alone.
        /// </summary>
        internal static global::Tallenia.NativeLib.NbtServerList __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::Tallenia.NativeLib.NbtServerList(native.ToPointer(), skipVTables);
        }

        internal static global::Tallenia.NativeLib.NbtServerList __CreateInstance(global::Tallenia.NativeLib.NbtServerList.__Internal native, bool skipVTables = false)
        {
            return new global::Tallenia.NativeLib.NbtServerList(native, skipVTables);
        }

        /// <summary>
        /// Unlike NbtServer.__CopyValue, this writes the struct bytes straight into the new block
        /// without a native copy constructor. The copy therefore holds the same field values as the
        /// source, including any pointers inside the vector.
        /// </summary>
        private static void* __CopyValue(global::Tallenia.NativeLib.NbtServerList.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(global::Tallenia.NativeLib.NbtServerList.__Internal));
            *((global::Tallenia.NativeLib.NbtServerList.__Internal*) ret) = native;
            return ret.ToPointer();
        }

        private NbtServerList(global::Tallenia.NativeLib.NbtServerList.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        protected NbtServerList(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        /// <summary>
        /// Allocates and registers before the native constructor runs, so the map holds the address
        /// from the start.
        /// </summary>
        public NbtServerList()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::Tallenia.NativeLib.NbtServerList.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            __Internal.ctor(__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Same order as NbtServer: unregister first, run the native destructor when disposing an
        /// owned block, free only an owned buffer, then zero the pointer.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::Tallenia.NativeLib.NbtServerList __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (disposing && __ownsNativeInstance)
            {
                __Internal.dtor(__Instance, 0);
            }
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// Both strings are marshalled as null-terminated UTF-8 for the call, and a null string is
        /// passed as a null pointer.
        /// </summary>
        public void Add(string hostname, string ip)
        {
            __Internal.Add(__Instance, hostname, ip);
        }

        public string GetHostName(int i)
        {
            // __Instance + 0 is the address of the vector field at offset 0, which is the block's
            // own address.
            var __ptr = (__Instance + 0).ToPointer();
            var __ret = __Internal.GetHostName((IntPtr) __ptr, i);
            // A null native result becomes a null string instead of being read.
            if (__ret == IntPtr.Zero) return null;
            byte* __ptr2 = (byte*) __ret;
            int __len = 0;
            while (*__ptr2++ != 0) __len++;
            return System.Text.Encoding.UTF8.GetString((byte*) __ret, __len);
        }

        public string GetIP(int i)
        {
            var __ptr = (__Instance + 0).ToPointer();
            // Uses the same lookup and decoding as GetHostName, but returns the IP entry at index
            // i.
            var __ret = __Internal.GetIP((IntPtr) __ptr, i);
            if (__ret == IntPtr.Zero) return null;
            byte* __ptr2 = (byte*) __ret;
            // The length scan stops at the first zero byte, so an empty native string yields ""
            // rather than null.
            int __len = 0;
            while (*__ptr2++ != 0) __len++;
            return System.Text.Encoding.UTF8.GetString((byte*) __ret, __len);
        }

        public int Length
        {
            get
            {
                // Queries the native list on every access, since no count is cached on the managed
                // side.
                var __ret = __Internal.Length(__Instance);
                return __ret;
            }
        }
    }
}
