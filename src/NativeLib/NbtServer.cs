/*
 * Wraps a 16-byte native object made of two pointer-sized fields, with managed code allocating and
 * freeing the unmanaged block. The public constructors allocate the block with AllocHGlobal,
 * register it in NativeToManagedMap, then run the native constructor or copy constructor into it.
 * The internal factories either wrap an existing pointer without taking ownership or copy a struct
 * value into a fresh owned block. Dispose unregisters the address, destroys and frees an owned
 * block, and zeroes __Instance so later calls do nothing.
 */
namespace Tallenia.NativeLib
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class NbtServer : IDisposable
    {
        /// <summary>
        /// Size = 16 sets the byte count that every allocation below uses, and the fields sit at
        /// offsets 0 and 8. Each extern receives the block address as its first argument.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::System.IntPtr HostName;

            [FieldOffset(8)]
            internal global::System.IntPtr IP;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NbtServer@NativeLib@@QEAA@PEBD0@Z")]
            internal static extern global::System.IntPtr ctor(global::System.IntPtr __instance, [MarshalAs(UnmanagedType.LPUTF8Str)] string hn, [MarshalAs(UnmanagedType.LPUTF8Str)] string ip);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NbtServer@NativeLib@@QEAA@AEBV01@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr r);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??1NbtServer@NativeLib@@QEAA@XZ")]
            internal static extern void dtor(global::System.IntPtr __instance, int delete);
        }

        /// <summary>
        /// Holds the address of the native block. It is IntPtr.Zero after Dispose, or when the
        /// wrapper was built from a null pointer.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// True only when this wrapper allocated the block itself, which lets Dispose destroy and
        /// free it. Wrappers over borrowed pointers leave it false.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Maps a native address to its wrapper and is shared by all instances. Only constructors
        /// that allocate a block add entries here, and Dispose removes them.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NbtServer> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NbtServer>();

        /// <summary>
        /// Wraps an existing pointer without owning or registering it, so disposing the result only
        /// clears __Instance.
        /// </summary>
        internal static global::Tallenia.NativeLib.NbtServer __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::Tallenia.NativeLib.NbtServer(native.ToPointer(), skipVTables);
        }

        internal static global::Tallenia.NativeLib.NbtServer __CreateInstance(global::Tallenia.NativeLib.NbtServer.__Internal native, bool skipVTables = false)
        {
            return new global::Tallenia.NativeLib.NbtServer(native, skipVTables);
        }

        /// <summary>
        /// Runs the native copy constructor from the address of the by-value parameter, so the new
        /// block holds its own native copy.
        /// </summary>
        private static void* __CopyValue(global::Tallenia.NativeLib.NbtServer.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(global::Tallenia.NativeLib.NbtServer.__Internal));
            global::Tallenia.NativeLib.NbtServer.__Internal.cctor(ret, new global::System.IntPtr(&native));
            return (void*) ret;
        }

        private NbtServer(global::Tallenia.NativeLib.NbtServer.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// A null pointer leaves __Instance at IntPtr.Zero, which makes Dispose return at once.
        /// </summary>
        protected NbtServer(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        public NbtServer(string hn, string ip)
        {
            // The block is allocated and registered before the native constructor fills it, so the
            // mapped address is the one the constructor writes into.
            __Instance = Marshal.AllocHGlobal(sizeof(global::Tallenia.NativeLib.NbtServer.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            __Internal.ctor(__Instance, hn, ip);
        }

        public NbtServer(global::Tallenia.NativeLib.NbtServer r)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::Tallenia.NativeLib.NbtServer.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            if ((global::Tallenia.NativeLib.NbtServer) r == null) throw new global::System.ArgumentNullException("r", "Cannot be null because it is a C++ reference (&).");
            // Passes the source's block address to the copy constructor, which gives this wrapper
            // its own native object.
            var __arg0 = r.__Instance;
            __Internal.cctor(__Instance, __arg0);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        public virtual void Dispose(bool disposing)
        {
            // Zero means already disposed or never bound, so repeated calls stop here.
            if (__Instance == IntPtr.Zero)
                return;
            global::Tallenia.NativeLib.NbtServer __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (disposing && __ownsNativeInstance)
            {
                // The native destructor runs only when disposing is true and the block is owned.
                __Internal.dtor(__Instance, 0);
            }
            // The block is freed whenever owned, including on the disposing: false path that
            // skipped the destructor.
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
