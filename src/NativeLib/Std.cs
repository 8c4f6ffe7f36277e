using System.Runtime.InteropServices;

namespace Std
{
    namespace Vector
    {
        /// <summary>
        /// Layout of a native std::vector of FileMeta: three pointers (first, last, end of
        /// storage), 24 bytes. It is only carried inside Result and read through native calls.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public unsafe partial struct __Internalc__N_std_S_vector____N_NativeLib_S_FileMeta___N_std_S_allocator__S0_
        {
            [FieldOffset(0)]
            internal global::System.IntPtr _Myfirst;

            [FieldOffset(8)]
            internal global::System.IntPtr _Mylast;

            [FieldOffset(16)]
            internal global::System.IntPtr _Myend;
        }

        /// <summary>
        /// Layout of a native std::vector of NbtServer, the same three pointers as above.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public unsafe partial struct __Internalc__N_std_S_vector____N_NativeLib_S_NbtServer___N_std_S_allocator__S0_
        {
            [FieldOffset(0)]
            internal global::System.IntPtr _Myfirst;

            [FieldOffset(8)]
            internal global::System.IntPtr _Mylast;

            [FieldOffset(16)]
            internal global::System.IntPtr _Myend;
        }
    }
}
