/*
 * Compares two byte arrays for equal content by reading pinned memory in wide chunks.
 */
using System.Runtime.CompilerServices;

namespace Utilities.Common.Extensions
{
    public static class ByteArrayExtensions
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe bool UnsafeEquals(this byte[] a1, byte[] a2)
        {
            // The same reference, including two nulls, counts as equal.
            if (a1 == a2) { return true; }
            if (a1 == null || a2 == null || a1.Length != a2.Length) { return false; }
            fixed (byte* p1 = a1, p2 = a2)
            {
                byte* x1 = p1, x2 = p2;
                int l = a1.Length;
                // Compares 8 bytes per step; then bits 4, 2 and 1 of the length select the tail
                // reads, e.g. length 15 is 8 + 4 + 2 + 1.
                for (int i = 0; i < l / 8; i++, x1 += 8, x2 += 8)
                    if (*((long*)x1) != *((long*)x2)) return false;
                if ((l & 4) != 0) { if (*((int*)x1) != *((int*)x2)) return false; x1 += 4; x2 += 4; }
                if ((l & 2) != 0) { if (*((short*)x1) != *((short*)x2)) return false; x1 += 2; x2 += 2; }
                if ((l & 1) != 0) if (*((byte*)x1) != *((byte*)x2)) return false;
                return true;
            }
        }
    }

}
