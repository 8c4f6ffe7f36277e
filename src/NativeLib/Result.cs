/*
 * Wraps a 184-byte native result object that holds an error code and message, flag bytes, and
 * value slots for a string, a FileHandle, a FileMeta and a vector of FileMeta entries. Each public
 * constructor calls the native constructor that matches its argument, and implicit conversions let
 * a FileMeta, string or FileHandle stand where a Result is expected. Readers either call native
 * getters (text, array length, indexed meta) or read fields straight from the block (IsError,
 * ErrorCode, the embedded FileHandle). FileHandle and FileMeta values handed out are new owning
 * copies that the caller disposes independently of the Result.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Tallenia.NativeLib
{
    /// <summary>
    /// <para>A struct which represents the result of an operation , the operation</para>
    /// <para>could be successful or it might have failed,in the case of the success the</para>
    /// <para>result struct will contain the value that the operation has returned,in the</para>
    /// <para>case of the failure the result type will contain the error message,it takes</para>
    /// <para>advantage of multiple ctors.</para>
    /// </summary>
    public unsafe class Result : IDisposable
    {
        /// <summary>
        /// FileHandle's 48-byte layout sits inline at 16–63 and FileMeta's 88-byte layout at
        /// 64–151. The vector at 160 takes the last 24 bytes of the 184.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 184)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::System.IntPtr _StVal;

            [FieldOffset(8)]
            internal global::System.IntPtr _ErrorMessage;

            [FieldOffset(16)]
            internal global::Tallenia.NativeLib.FileHandle.__Internal FileHandleValue;

            [FieldOffset(64)]
            internal global::Tallenia.NativeLib.FileMeta.__Internal FileMetaValue;

            /// <summary>
            /// Read directly by the ErrorCode property, with no native call.
            /// </summary>
            [FieldOffset(152)]
            internal int ErrorCode;

            /// <summary>
            /// IsError and the three Is…Value bytes are one-byte flags at 156–159; only IsError is
            /// exposed as a property.
            /// </summary>
            [FieldOffset(156)]
            internal byte IsError;

            [FieldOffset(157)]
            internal byte IsStringValue;

            [FieldOffset(158)]
            internal byte IsFileMetaValue;

            [FieldOffset(159)]
            internal byte IsFileMetaArrayValue;

            [FieldOffset(160)]
            internal Std.Vector.__Internalc__N_std_S_vector____N_NativeLib_S_FileMeta___N_std_S_allocator__S0_ _metas;
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0Result@NativeLib@@QEAA@XZ")]
            internal static extern global::System.IntPtr ctor(global::System.IntPtr __instance);

            /// <summary>
            /// These overloads share the name ctor and differ only by parameter types; each C#
            /// constructor reaches one of them through its argument.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0Result@NativeLib@@QEAA@AEAVFileMeta@1@@Z")]
            internal static extern global::System.IntPtr ctor(global::System.IntPtr __instance, global::System.IntPtr meta);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0Result@NativeLib@@QEAA@PEBD@Z")]
            internal static extern global::System.IntPtr ctor(global::System.IntPtr __instance, [MarshalAs(UnmanagedType.LPUTF8Str)] string str);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0Result@NativeLib@@QEAA@HPEBD@Z")]
            internal static extern global::System.IntPtr ctor(global::System.IntPtr __instance, int ecode, [MarshalAs(UnmanagedType.LPUTF8Str)] string emsg);

            /// <summary>
            /// Named ctor_1 because its (IntPtr, IntPtr) signature is identical to the FileMeta
            /// overload, and C# cannot overload on identical signatures.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0Result@NativeLib@@QEAA@AEAVFileHandle@1@@Z")]
            internal static extern global::System.IntPtr ctor_1(global::System.IntPtr __instance, global::System.IntPtr f);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??1Result@NativeLib@@QEAA@XZ")]
            internal static extern void dtor(global::System.IntPtr __instance, int delete);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?GetFileMetaAt@Result@NativeLib@@QEAA?AVFileMeta@2@H@Z")]
            internal static extern void GetFileMetaAt(global::System.IntPtr __instance, global::System.IntPtr @return, int i);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?FileMetaArrayValueLength@Result@NativeLib@@QEAAHXZ")]
            internal static extern int FileMetaArrayValueLength(global::System.IntPtr __instance);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?ErrorMessage@Result@NativeLib@@QEAAPEBDXZ")]
            internal static extern global::System.IntPtr ErrorMessage(global::System.IntPtr __instance);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CylarenNative", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="?StringValue@Result@NativeLib@@QEAAPEBDXZ")]
            internal static extern global::System.IntPtr StringValue(global::System.IntPtr __instance);
        }

        /// <summary>
        /// Address of the 184-byte block. It is IntPtr.Zero after Dispose, or when the wrapper was
        /// built from a null pointer.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Borrowing wrapper over an existing address: no copy, no ownership and no map entry.
        /// </summary>
        internal static Result __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new Result(native.ToPointer(), skipVTables);
        }

        internal static Result __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new Result(native, skipVTables);
        }

        /// <summary>
        /// Unlike FileHandle and FileMeta, this copies the 184 bytes directly and runs no native
        /// function. Pointer fields in the copy therefore hold the same addresses as in the source
        /// struct.
        /// </summary>
        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(184);
            *(__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Owns the byte copy from __CopyValue and registers it in the map.
        /// </summary>
        private Result(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        protected Result(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        public Result()
        {
            // The block is registered before ctor runs on the raw memory.
            __Instance = Marshal.AllocHGlobal(184);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            __Internal.ctor((__Instance));
        }

        public Result(global::Tallenia.NativeLib.FileMeta meta)
        {
            __Instance = Marshal.AllocHGlobal(184);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            if (ReferenceEquals(meta, null))
                throw new global::System.ArgumentNullException("meta", "Cannot be null because it is a C++ reference (&).");
            // The native constructor receives the address of meta's block.
            var __arg0 = meta.__Instance;
            __Internal.ctor((__Instance), __arg0);
        }

        public Result(string str)
        {
            __Instance = Marshal.AllocHGlobal(184);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            // A lone string goes to the one-string native constructor, which is also what the
            // implicit string conversion uses; adding a code selects the (int, string) overload
            // instead.
            var __arg0 = str;
            __Internal.ctor((__Instance), __arg0);
        }

        public Result(int ecode, string emsg)
        {
            __Instance = Marshal.AllocHGlobal(184);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            var __arg1 = emsg;
            // The code is passed as a plain int, and the message is marshalled as a temporary
            // UTF-8 buffer.
            __Internal.ctor((__Instance), ecode, __arg1);
        }

        public Result(global::Tallenia.NativeLib.FileHandle f)
        {
            __Instance = Marshal.AllocHGlobal(184);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            if (ReferenceEquals(f, null))
                throw new global::System.ArgumentNullException("f", "Cannot be null because it is a C++ reference (&).");
            var __arg0 = f.__Instance;
            // Goes through ctor_1, the import whose entry point takes a FileHandle argument.
            __Internal.ctor_1((__Instance), __arg0);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Only disposing an owned block runs the native destructor, which releases the vector and strings
        /// this object holds.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            // Unregister before the block can be released.
            NativeToManagedMap.TryRemove(__Instance, out var inst);
            // Borrowed blocks skip both dtor and FreeHGlobal; their memory stays with whoever
            // supplied the address.
            if (disposing && __ownsNativeInstance)
            {
                __Internal.dtor((__Instance), 0);
            }

            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            // Clearing the address makes later Dispose calls return at the first check.
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// <para>return the a file meta from the vector array,if it is intended to hold</para>
        /// <para>more than one metadata,like if the operation is returning an arry of</para>
        /// <para>metas instead of just one.</para>
        /// </summary>
        public global::Tallenia.NativeLib.FileMeta GetFileMetaAt(int i)
        {
            // Zeroed stack buffer that the native call fills. FileMeta.__CreateInstance then
            // copies it through FileMeta's cctor into a new owning block, so the returned FileMeta
            // outlives this call and must be disposed by the caller.
            var __ret = new global::Tallenia.NativeLib.FileMeta.__Internal();
            // i is forwarded as is; the managed side does no range check.
            __Internal.GetFileMetaAt((__Instance), new IntPtr(&__ret), i);
            return global::Tallenia.NativeLib.FileMeta.__CreateInstance(__ret);
        }

        /// <summary>
        /// Lets a FileMeta be used where a Result is expected. Each conversion allocates a new
        /// owning Result that needs disposing, and a null meta throws ArgumentNullException.
        /// </summary>
        public static implicit operator global::Tallenia.NativeLib.Result(global::Tallenia.NativeLib.FileMeta meta)
        {
            return new global::Tallenia.NativeLib.Result(meta);
        }

        /// <summary>
        /// Converts through Result(string); a null string reaches the native side as a null
        /// pointer.
        /// </summary>
        public static implicit operator global::Tallenia.NativeLib.Result(string str)
        {
            return new global::Tallenia.NativeLib.Result(str);
        }

        /// <summary>
        /// Converts through Result(FileHandle); a null handle throws ArgumentNullException from
        /// that constructor.
        /// </summary>
        public static implicit operator global::Tallenia.NativeLib.Result(global::Tallenia.NativeLib.FileHandle f)
        {
            return new global::Tallenia.NativeLib.Result(f);
        }

        public int FileMetaArrayValueLength
        {
            get
            {
                // Asked of the native object on each read rather than cached.
                var __ret = __Internal.FileMetaArrayValueLength((__Instance));
                return __ret;
            }
        }

        public string ErrorMessage
        {
            get
            {
                // Null becomes a null string; otherwise the bytes before the terminator are
                // decoded as UTF-8, as in FileMeta.Name.
                var __ret = __Internal.ErrorMessage((__Instance));
                if (__ret == global::System.IntPtr.Zero)
                    return default(string);
                var __retPtr = (byte*) __ret;
                int __length = 0;
                while (*(__retPtr++) != 0) __length += sizeof(byte);
                return global::System.Text.Encoding.UTF8.GetString((byte*) __ret, __length);
            }
        }

        public string StringValue
        {
            get
            {
                // Same scan-and-decode as ErrorMessage, applied to the string value pointer.
                var __ret = __Internal.StringValue((__Instance));
                if (__ret == global::System.IntPtr.Zero)
                    return default(string);
                var __retPtr = (byte*) __ret;
                int __length = 0;
                while (*(__retPtr++) != 0) __length += sizeof(byte);
                return global::System.Text.Encoding.UTF8.GetString((byte*) __ret, __length);
            }
        }

        public bool IsError
        {
            get
            {
                // The flag byte at offset 156 is read directly; any non-zero value is true.
                return ((global::Tallenia.NativeLib.Result.__Internal*) __Instance)->IsError != 0;
            }
        }

        public int ErrorCode
        {
            get
            {
                // Reads the 4-byte int at offset 152 straight from the block.
                return ((global::Tallenia.NativeLib.Result.__Internal*) __Instance)->ErrorCode;
            }
        }

        /// <summary>
        /// Each read makes a new FileHandle, copied from the embedded value by the native copy
        /// constructor.
        /// </summary>
        public global::Tallenia.NativeLib.FileHandle FileHandleValue
        {
            get
            {
                return global::Tallenia.NativeLib.FileHandle.__CreateInstance(((global::Tallenia.NativeLib.Result.__Internal*) __Instance)->FileHandleValue);
            }
        }

        /// <summary>
        /// Shared by all Result wrappers and keyed by block address. Only owning constructors add
        /// entries, and Dispose removes them.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, Result> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, Result>();
    }
}
