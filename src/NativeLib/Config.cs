/*
 * Wraps a native Config object from the CylarenNative library in a disposable managed class. The
 * object lives in a 96-byte block from AllocHGlobal. Each public constructor allocates the block,
 * marks it owned, registers it in NativeToManagedMap, and then fills it through a native
 * constructor or cctor. Getters pass the block's address to native accessors and turn returned
 * char pointers into strings through PtrToStringUTF8. Dispose unregisters the address, runs the
 * native destructor and frees the block only for owned instances, then zeroes __Instance; wrappers
 * made from an existing pointer borrow it and never free it.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using NativeLib = Tallenia.NativeLib;

namespace Tallenia.NativeLib
{
    public unsafe class Config : IDisposable
    {
        /// <summary>
        /// Mirrors the native object's memory at fixed byte offsets within 96 bytes, the same size
        /// every AllocHGlobal in this class requests. Nine pointer fields sit 8 bytes apart, which
        /// matches 64-bit pointers.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 96)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::System.IntPtr _UserName;

            [FieldOffset(8)]
            internal global::System.IntPtr _Password;

            [FieldOffset(16)]
            internal global::System.IntPtr _Host;

            /// <summary>
            /// _Port takes bytes 24 to 27; bytes 28 to 31 are padding, so _Domain starts on an
            /// 8-byte boundary at 32.
            /// </summary>
            [FieldOffset(24)]
            internal uint _Port;

            [FieldOffset(32)]
            internal global::System.IntPtr _Domain;

            [FieldOffset(40)]
            internal global::System.IntPtr _KeyPath;

            [FieldOffset(48)]
            internal global::System.IntPtr _ServerCharset;

            [FieldOffset(56)]
            internal global::System.IntPtr _AccessToken;

            [FieldOffset(64)]
            internal global::System.IntPtr _RefreshToken;

            [FieldOffset(72)]
            internal global::System.IntPtr _DriveID;

            [FieldOffset(80)]
            internal double _ExpireTime;

            /// <summary>
            /// _VipType ends at byte 92, and the remaining 4 bytes pad the struct to its declared
            /// Size of 96.
            /// </summary>
            [FieldOffset(88)]
            internal int _VipType;

            /// <summary>
            /// Each import binds to an exported symbol by its exact EntryPoint string, so a changed
            /// native signature surfaces as an EntryPointNotFoundException on the first call. The
            /// object address travels as the first argument. Strings are marshaled as temporary
            /// null-terminated UTF-8 buffers that exist only for the duration of the call, and a
            /// null string arrives as a null pointer.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0Config@NativeLib@@QEAA@PEBD00I0@Z")]
            internal static extern global::System.IntPtr ctor(global::System.IntPtr __instance, [MarshalAs(UnmanagedType.LPUTF8Str)] string un, [MarshalAs(UnmanagedType.LPUTF8Str)] string pwd, [MarshalAs(UnmanagedType.LPUTF8Str)] string hst, uint pt, [MarshalAs(UnmanagedType.LPUTF8Str)] string dm);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0Config@NativeLib@@QEAA@PEBD00I00@Z")]
            internal static extern global::System.IntPtr ctor(global::System.IntPtr __instance, [MarshalAs(UnmanagedType.LPUTF8Str)] string un, [MarshalAs(UnmanagedType.LPUTF8Str)] string pwd, [MarshalAs(UnmanagedType.LPUTF8Str)] string hst, uint pt, [MarshalAs(UnmanagedType.LPUTF8Str)] string keypath, [MarshalAs(UnmanagedType.LPUTF8Str)] string servercharset);

            /// <summary>
            /// Bound under its own name, ctor_1, unlike the other constructor imports, which share
            /// the ctor overload name.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0Config@NativeLib@@QEAA@PEBD0NH0@Z")]
            internal static extern global::System.IntPtr ctor_1(global::System.IntPtr __instance, [MarshalAs(UnmanagedType.LPUTF8Str)] string accessToken, [MarshalAs(UnmanagedType.LPUTF8Str)] string refreshToken, double expireTime, int viptype, [MarshalAs(UnmanagedType.LPUTF8Str)] string userid);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0Config@NativeLib@@QEAA@PEBD0N0@Z")]
            internal static extern global::System.IntPtr ctor(global::System.IntPtr __instance, [MarshalAs(UnmanagedType.LPUTF8Str)] string accessToken, [MarshalAs(UnmanagedType.LPUTF8Str)] string refreshToken, double expireTime, [MarshalAs(UnmanagedType.LPUTF8Str)] string driveid);

            /// <summary>
            /// Copies the object at cfg into the block at __instance; both the copy constructor and
            /// __CopyValue use it.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0Config@NativeLib@@QEAA@AEBV01@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr cfg);

            /// <summary>
            /// Runs native cleanup only. Dispose releases the memory itself afterwards with
            /// FreeHGlobal, since the block came from AllocHGlobal.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??1Config@NativeLib@@QEAA@XZ")]
            internal static extern void dtor(global::System.IntPtr __instance, int delete);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?ExpireTime@Config@NativeLib@@QEAANXZ")]
            internal static extern double ExpireTime(global::System.IntPtr __instance);

            /// <summary>
            /// String accessors return a pointer into native memory that the managed getters decode
            /// at once with PtrToStringUTF8; the pointer itself is not kept.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?RefreshToken@Config@NativeLib@@QEAAPEBDXZ")]
            internal static extern global::System.IntPtr RefreshToken(global::System.IntPtr __instance);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?UserName@Config@NativeLib@@QEAAPEBDXZ")]
            internal static extern global::System.IntPtr UserName(global::System.IntPtr __instance);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?Password@Config@NativeLib@@QEAAPEBDXZ")]
            internal static extern global::System.IntPtr Password(global::System.IntPtr __instance);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?Host@Config@NativeLib@@QEAAPEBDXZ")]
            internal static extern global::System.IntPtr Host(global::System.IntPtr __instance);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?Port@Config@NativeLib@@QEAAIXZ")]
            internal static extern uint Port(global::System.IntPtr __instance);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?Domain@Config@NativeLib@@QEAAPEBDXZ")]
            internal static extern global::System.IntPtr Domain(global::System.IntPtr __instance);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?KeyPath@Config@NativeLib@@QEAAPEBDXZ")]
            internal static extern global::System.IntPtr KeyPath(global::System.IntPtr __instance);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?ServerCharset@Config@NativeLib@@QEAAPEBDXZ")]
            internal static extern global::System.IntPtr ServerCharset(global::System.IntPtr __instance);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?VipType@Config@NativeLib@@QEAAHXZ")]
            internal static extern int VipType(global::System.IntPtr __instance);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?AccessToken@Config@NativeLib@@QEAAPEBDXZ")]
            internal static extern global::System.IntPtr AccessToken(global::System.IntPtr __instance);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?DriveID@Config@NativeLib@@QEAAPEBDXZ")]
            internal static extern global::System.IntPtr DriveID(global::System.IntPtr __instance);
        }

        /// <summary>
        /// Address of the native block. It is IntPtr.Zero when the protected constructor receives a
        /// null pointer and after Dispose, so a second Dispose does nothing.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// True when this wrapper allocated the block and must destroy and free it; false for
        /// wrappers around a borrowed pointer.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Maps native addresses to their managed wrappers. Owning constructors add an entry before
        /// the native constructor runs, Dispose removes it, and borrowed wrappers are never added.
        /// Entries are strong references, so a registered wrapper stays reachable until it is
        /// disposed.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, Config> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, Config>();

        /// <summary>
        /// Wraps an existing native pointer without taking ownership or registering it; IntPtr.Zero
        /// yields a wrapper whose __Instance stays zero.
        /// </summary>
        internal static Config __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new Config(native.ToPointer(), skipVTables);
        }

        /// <summary>
        /// Takes a struct by value and yields an owning wrapper around a native copy of it.
        /// </summary>
        internal static Config __CreateInstance(Config.__Internal native, bool skipVTables = false)
        {
            return new Config(native, skipVTables);
        }

        private static void* __CopyValue(Config.__Internal native)
        {
            // Allocates a fresh block and copy-constructs into it from the address of the native
            // parameter, which is this method's own by-value copy, so the new block does not
            // depend on the caller's struct once the method returns.
            var ret = Marshal.AllocHGlobal(96);
            Tallenia.NativeLib.Config.__Internal.cctor((global::System.IntPtr) ret, new global::System.IntPtr(&native));
            return ret.ToPointer();
        }

        private static string PtrToStringUTF8(global::System.IntPtr ptr)
        {
            // A null pointer gives null rather than an empty string.
            if (ptr == IntPtr.Zero)
                return null;
            byte* bytes = (byte*)ptr.ToPointer();
            int length = 0;
            // Counts bytes up to the terminating zero, then decodes exactly that many as UTF-8;
            // for example, bytes 'h', 'i', 0 give a length of 2 and the string "hi".
            while (bytes[length] != 0)
                length++;
            return System.Text.Encoding.UTF8.GetString(bytes, length);
        }

        /// <summary>
        /// The protected constructor only stores the pointer, so ownership and registration are set
        /// here, after __CopyValue has built the copy.
        /// </summary>
        private Config(Config.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        protected Config(void* native, bool skipVTables = false)
        {
            // A null pointer leaves __Instance at zero, and Dispose on such a wrapper returns at
            // its first check.
            if (native == null)
                return;
            // ownsNativeInstance keeps its default of false here, so the wrapper borrows the
            // pointer.
            __Instance = new global::System.IntPtr(native);
        }

        /// <param name="pt">Configuration port.</param>
        public Config(string un, string pwd, string hst, uint pt, string dm)
        {
            // The block is allocated and registered first and filled by the native constructor
            // last; every public constructor follows this order.
            __Instance = Marshal.AllocHGlobal(96);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            // The public constructors differ only in which native constructor fills the block:
            // this one takes a domain, and the next takes a key path and a server charset instead.
            Tallenia.NativeLib.Config.__Internal.ctor((__Instance), un, pwd, hst, pt, dm);
        }

        /// <param name="pt">Configuration port.</param>
        public Config(string un, string pwd, string hst, uint pt, string keypath, string servercharset)
        {
            __Instance = Marshal.AllocHGlobal(96);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            Tallenia.NativeLib.Config.__Internal.ctor((__Instance), un, pwd, hst, pt, keypath, servercharset);
        }

        public Config(string accessToken, string refreshToken, double expireTime, int viptype, string userid)
        {
            __Instance = Marshal.AllocHGlobal(96);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            // This native constructor takes viptype and userid; the constructor below has no
            // viptype and binds to a different export through the ctor overload.
            Tallenia.NativeLib.Config.__Internal.ctor_1((__Instance), accessToken, refreshToken, expireTime, viptype, userid);
        }

        public Config(string accessToken, string refreshToken, double expireTime, string driveid)
        {
            __Instance = Marshal.AllocHGlobal(96);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            Tallenia.NativeLib.Config.__Internal.ctor((__Instance), accessToken, refreshToken, expireTime, driveid);
        }

        /// <param name="cfg">Copy Config object.</param>
        public Config(Tallenia.NativeLib.Config cfg)
        {
            // cfg is passed on as a C++ reference, so null is rejected, before anything is allocated.
            if (ReferenceEquals(cfg, null))
                throw new global::System.ArgumentNullException("cfg", "Cannot be null because it is a C++ reference (&).");
            __Instance = Marshal.AllocHGlobal(96);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            // Only cfg's native address is passed. cfg stays owned by its own wrapper and can be
            // disposed separately from this copy.
            var __arg0 = cfg.__Instance;
            Tallenia.NativeLib.Config.__Internal.cctor((__Instance), __arg0);
        }

        public void Dispose()
        {
            // Public disposal always passes true, so owned blocks go through the native destructor
            // before being freed.
            Dispose(disposing: true);
        }

        /// <summary>
        /// When disposing is false, or the block is borrowed, the native destructor is skipped; an
        /// owned block is still freed.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            Tallenia.NativeLib.Config __dummy;
            // The entry is removed before the block is freed, so the map does not keep an address
            // whose memory is released below.
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (disposing && __ownsNativeInstance)
            {
                Tallenia.NativeLib.Config.__Internal.dtor(__Instance, 0);
            }
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            // Zeroing here makes repeated Dispose calls return at the first check.
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// ExpireTime and RefreshToken are methods rather than properties but work like the getters
        /// below: each call reads from the native object, and no value is cached on the managed
        /// side.
        /// </summary>
        public double ExpireTime()
        {
            var __ret = Tallenia.NativeLib.Config.__Internal.ExpireTime((__Instance));
            return __ret;
        }

        public string RefreshToken()
        {
            var __ret = Tallenia.NativeLib.Config.__Internal.RefreshToken((__Instance));
            var __retString = PtrToStringUTF8(__ret);
            return __retString;
        }

        /// <summary>
        /// Each string getter decodes a new managed string on every access, while Port and VipType
        /// return the native value unchanged.
        /// </summary>
        public string UserName
        {
            get
            {
                var __ret = Tallenia.NativeLib.Config.__Internal.UserName((__Instance));
                var __retString = PtrToStringUTF8(__ret);
                return __retString;
            }
        }

        public string Password
        {
            get
            {
                var __ret = Tallenia.NativeLib.Config.__Internal.Password((__Instance));
                var __retString = PtrToStringUTF8(__ret);
                return __retString;
            }
        }

        public string Host
        {
            get
            {
                var __ret = Tallenia.NativeLib.Config.__Internal.Host((__Instance));
                var __retString = PtrToStringUTF8(__ret);
                return __retString;
            }
        }

        public uint Port
        {
            get
            {
                var __ret = Tallenia.NativeLib.Config.__Internal.Port((__Instance));
                return __ret;
            }
        }

        public string Domain
        {
            get
            {
                var __ret = Tallenia.NativeLib.Config.__Internal.Domain((__Instance));
                var __retString = PtrToStringUTF8(__ret);
                return __retString;
            }
        }

        public string KeyPath
        {
            get
            {
                var __ret = Tallenia.NativeLib.Config.__Internal.KeyPath((__Instance));
                var __retString = PtrToStringUTF8(__ret);
                return __retString;
            }
        }

        public string ServerCharset
        {
            get
            {
                var __ret = Tallenia.NativeLib.Config.__Internal.ServerCharset((__Instance));
                var __retString = PtrToStringUTF8(__ret);
                return __retString;
            }
        }

        public int VipType
        {
            get
            {
                var __ret = Tallenia.NativeLib.Config.__Internal.VipType((__Instance));
                return __ret;
            }
        }

        public string AccessToken
        {
            get
            {
                var __ret = Tallenia.NativeLib.Config.__Internal.AccessToken((__Instance));
                var __retString = PtrToStringUTF8(__ret);
                return __retString;
            }
        }

        public string DriveID
        {
            get
            {
                var __ret = Tallenia.NativeLib.Config.__Internal.DriveID((__Instance));
                var __retString = PtrToStringUTF8(__ret);
                return __retString;
            }
        }
    }
}
