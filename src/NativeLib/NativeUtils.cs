/*
 * Wraps a group of static native helpers and keeps the same allocation and disposal pattern as
 * Conn around a struct with no fields. The static methods forward their arguments directly to
 * exported functions, passing strings as UTF-8, and need no instance. The constructors reserve
 * sizeof(__Internal) bytes and register the address in NativeToManagedMap; Dispose removes the
 * entry and frees owned blocks without calling any native destructor. The internal factories
 * either wrap a raw pointer without owning it or copy a struct into a new owned block.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security;

namespace Tallenia.NativeLib
{
    public unsafe class NativeUtils : IDisposable
    {
        protected bool __ownsNativeInstance;

        public global::System.IntPtr __Instance { get; protected set; }

        internal static readonly ConcurrentDictionary<IntPtr, NativeUtils> NativeToManagedMap = new ConcurrentDictionary<IntPtr, NativeUtils>();

        /// <summary>
        /// Declares no fields, so it carries no data; its size only decides how many bytes the
        /// constructors reserve.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("Tallenia", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NativeUtils@NativeLib@@QEAA@AEBV01@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?GenerateQrcode@NativeUtils@NativeLib@@SAXPEBD0@Z")]
            internal static extern void GenerateQrcode([MarshalAs(UnmanagedType.LPUTF8Str)] string filepath, [MarshalAs(UnmanagedType.LPUTF8Str)] string qrstr);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?ExitApplication@NativeUtils@NativeLib@@SAXXZ")]
            internal static extern void ExitApplication();

            /// <summary>
            /// Returns the native int unchanged; this wrapper does not interpret it.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?GenerateVideoScreenshot@NativeUtils@NativeLib@@SAHPEBD0@Z")]
            internal static extern int GenerateVideoScreenshot([MarshalAs(UnmanagedType.LPUTF8Str)] string urlstr, [MarshalAs(UnmanagedType.LPUTF8Str)] string output);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?SmbParams@NativeUtils@NativeLib@@SAX_NPEBD@Z")]
            internal static extern void SmbParams(bool allowscan, [MarshalAs(UnmanagedType.LPUTF8Str)] string localip);
        }

        public static void GenerateQrcode(string filepath, string qrstr)
        {
            global::Tallenia.NativeLib.NativeUtils.__Internal.GenerateQrcode(filepath, qrstr);
        }

        public static void ExitApplication()
        {
            global::Tallenia.NativeLib.NativeUtils.__Internal.ExitApplication();
        }

        public static int GenerateVideoScreenshot(string urlstr, string output)
        {
            var __ret = global::Tallenia.NativeLib.NativeUtils.__Internal.GenerateVideoScreenshot(urlstr, output);
            return __ret;
        }

        public static void SmbParams(bool allowscan, string localip)
        {
            global::Tallenia.NativeLib.NativeUtils.__Internal.SmbParams(allowscan, localip);
        }

        /// <summary>
        /// Reserves and registers a block but calls no native constructor, so the block's contents
        /// are left uninitialised.
        /// </summary>
        public NativeUtils()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::Tallenia.NativeLib.NativeUtils.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies the source block by direct struct assignment rather than through the native copy
        /// constructor; _0 is dereferenced without a null check, so a null source throws
        /// NullReferenceException.
        /// </summary>
        public NativeUtils(global::Tallenia.NativeLib.NativeUtils _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::Tallenia.NativeLib.NativeUtils.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::Tallenia.NativeLib.NativeUtils.__Internal*) __Instance) = *((global::Tallenia.NativeLib.NativeUtils.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// The disposing flag is not consulted: owned blocks are always freed, there is no native
        /// destructor to run, and the zero check makes repeated calls do nothing.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::Tallenia.NativeLib.NativeUtils __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);

            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// Wraps a foreign pointer without owning or registering it, so Dispose only clears
        /// __Instance.
        /// </summary>
        internal static NativeUtils __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::Tallenia.NativeLib.NativeUtils(native.ToPointer(), skipVTables);
        }

        internal static NativeUtils __CreateInstance(global::Tallenia.NativeLib.NativeUtils.__Internal native, bool skipVTables = false)
        {
            return new global::Tallenia.NativeLib.NativeUtils(native, skipVTables);
        }

        /// <summary>
        /// Copies the struct's bytes into a fresh block; unlike Conn, no native copy constructor is
        /// involved.
        /// </summary>
        private static void* __CopyValue(NativeUtils.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(global::Tallenia.NativeLib.NativeUtils.__Internal));
            *(global::Tallenia.NativeLib.NativeUtils.__Internal*) ret = native;
            return ret.ToPointer();
        }

        private NativeUtils(global::Tallenia.NativeLib.NativeUtils.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            // Takes ownership of the copied block, so Dispose frees it.
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// A null pointer leaves __Instance at zero; otherwise only the address is stored, with no
        /// ownership or map entry.
        /// </summary>
        protected NativeUtils(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }
    }
}
