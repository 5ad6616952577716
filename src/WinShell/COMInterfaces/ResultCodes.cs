/*
 * Names HRESULT and related status codes for the interop code, grouped by the type that a
 * signature needs. The same name and value can appear in several types, S_OK in five of them.
 */
using System;

namespace ValleTra.WinShell.COMInterfaces {
    public enum HResult : uint {
        S_OK = 0x00000000
    }

    public enum HRESULT : uint {
        S_FALSE = 0x00000001,
        E_NOTIMPL = 0x80004001
    }

    public enum S_OK : uint {
        S_OK = 0x00000000
    }

    public enum S_FALSE : uint {
        S_FALSE = 0x00000001
    }

    public enum NextReturn : uint {
        NR_OK = 0x00000000,
        NR_EOQUEUE = 0x00000001
    }

    public enum COMResult : uint {
        S_OK = 0x00000000,
        DRAGDROP_S_DROP = 0x00040100,
        DRAGDROP_S_CANCEL = 0x00040101,
        DRAGDROP_S_USEDEFAULTCURSORS = 0x00040102
    }

    public class Win32Errors {
        public const Int32 S_OK = 0x00000000;
        public const Int32 S_FALSE = 0x00000001;
        /// <summary>
        /// unchecked is needed because the value exceeds Int32.MaxValue and only fits as a negative
        /// int.
        /// </summary>
        public const Int32 E_INVALIDARG = unchecked((Int32)0x80070057);
    }

    public class Win32ShellHresults {
        public const UInt32 S_OK = 0x00000000;
        public const UInt32 E_NOTIMPL = 0x80004001;
        public const UInt32 DATA_S_SAMEFORMATETC = 0x00040130;
        public const UInt32 DV_E_FORMATETC = 0x80040064;
        public const UInt32 DV_E_DVASPECT = 0x8004006B;
    }
}
