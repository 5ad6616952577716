/*
 * Copies an item ID list into a new block from the COM task allocator.
 */
using System;
using System.Runtime.InteropServices;

namespace ValleTra.WinShell {
    public static class PIDL {
        public static IntPtr ILClone(IntPtr pidl) {
            if (pidl == IntPtr.Zero)
                return IntPtr.Zero;

            int size = 0;
            UInt16 cb;
            // Each item begins with its 16-bit size, and a zero size ends the list: items of 20
            // and 14 bytes give 34 + 2 = 36 bytes.
            while ((cb = (UInt16)Marshal.ReadInt16(pidl, size)) != 0)
                size += cb;
            size += 2;

            byte[] idList = new byte[size];
            Marshal.Copy(pidl, idList, 0, size);
            IntPtr copy = Marshal.AllocCoTaskMem(size);
            Marshal.Copy(idList, 0, copy, size);
            return copy;
        }
    }
}
