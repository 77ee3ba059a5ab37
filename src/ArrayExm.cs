using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Pulse.Core
{
    public static class ArrayExm
    {
        /// <summary>
        /// Sequential layout with Pack = 1 fixes field order without padding: TypeHandle at offset
        /// 0, Length one pointer-width later.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct ArrayHeader
        {
            public nint TypeHandle; // Pointer to type info
            public nint Length;     // Number of elements
        }

    }
}
