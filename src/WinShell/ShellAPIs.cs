/*
 * Collects the Win32 constants, structures and function imports that the shell and interop code
 * calls. The enums give typed names to message ids, flags and codes, so each import accepts its
 * own type. The structs mirror native layouts field by field, so their field order must not
 * change. A few imports get small wrappers: ShellExecuteEx takes the info object by ref,
 * GetClientRect returns the rectangle, and the MENUITEMINFO constructor fills in the size and text
 * length.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace ValleTra.WinShell {
    public static class ShellAPIs {
        /// <summary>
        /// Characters in a classic path buffer; StringBuilders passed to SHGetPathFromIDList need
        /// at least this capacity.
        /// </summary>
        public const int MAX_PATH = 260;

        /// <summary>
        /// Computed once when the class loads, from the marshaled layout of MENUITEMINFO, and
        /// copied into every item by its constructor.
        /// </summary>
        public static readonly uint cbMenuItemInfo = (uint)Marshal.SizeOf(typeof(MENUITEMINFO));

        /// <summary>
        /// Callback for EnumWindows and EnumChildWindows; return true to go on to the next window,
        /// or false to stop.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        #region Enums

        /// <summary>
        /// NOERROR has the same value as S_OK.
        /// </summary>
        public enum HResult : uint {
            NOERROR = 0x00000000,
            E_NOTIMPL = 0x80004001,
            E_NOINTERFACE = 0x80004002,
            E_FAIL = 0x80004005,
            E_OUTOFMEMORY = 0x8007000E,
            E_INVALIDARG = 0x80070057
        }

        public enum WM : uint {
            KEYDOWN = 0x0100,
            KEYUP = 0x0101,
            CHAR = 0x0102,
            COMMAND = 0x0111,
            /// <summary>
            /// The message that SHChangeNotifyRegister sends to the registered window, since its
            /// wMsg parameter takes this enum.
            /// </summary>
            SHNOTIFY = 0x0401,
            /// <summary>
            /// Listed here so that SendMessageLong, whose Msg is a WM, accepts it.
            /// </summary>
            LVM_SETEXTENDEDLISTVIEWSTYLE = 0x1036
        }

        /// <summary>
        /// Key codes as they arrive in wParam with KEYDOWN and KEYUP.
        /// </summary>
        public enum VirtualKey : uint {
            BACKSPACE = 0x08,
            TAB = 0x09,
            ENTER = 0x0D,
            F4 = 0x73,
            F5 = 0x74
        }

        public enum GWL : int {
            /// <summary>
            /// Index for GetWindowLong and SetWindowLong that reads or writes the window style.
            /// </summary>
            STYLE = -16
        }

        public enum LVS : uint {
            LVS_ICON = 0x0000,
            LVS_REPORT = 0x0001,
            LVS_LIST = 0x0003
        }

        public enum LVSW : uint {
            /// <summary>
            /// The list view mode lives in the two low style bits: (style &amp; TYPEMASK) == 1 is
            /// LVS_REPORT, 3 is LVS_LIST and 0 is LVS_ICON.
            /// </summary>
            TYPEMASK = 0x0003
        }

        [Flags]
        public enum SWP : uint {
            /// <summary>
            /// SetWindowPos flags; ASYNCWINDOWPOS posts the request to the window's own thread
            /// instead of waiting for it.
            /// </summary>
            NOSIZE = 0x0001,
            NOACTIVATE = 0x0010,
            ASYNCWINDOWPOS = 0x4000
        }

        [Flags]
        public enum MK : uint {
            LBUTTON = 0x0001
        }

        [Flags]
        public enum MIIM : uint {
            STATE = 0x0001,
            ID = 0x0002,
            SUBMENU = 0x0004,
            TYPE = 0x0010,
            STRING = 0x0040
        }

        [Flags]
        public enum MFT : uint {
            UNCHECKED = 0x0000,
            CHECKED = 0x0008,
            RADIOCHECK = 0x0200,
            /// <summary>
            /// Used as InsertMenu's uFlags, BYPOSITION makes uPosition a zero-based index rather
            /// than a command id; SEPARATOR inserts a divider.
            /// </summary>
            BYPOSITION = 0x0400,
            SEPARATOR = 0x0800
        }

        [Flags]
        public enum MFS : uint {
            ENABLED = 0x0000,
            /// <summary>
            /// GRAYED and DISABLED share one value, so either name both disables and grays the
            /// item.
            /// </summary>
            GRAYED = 0x0003,
            DISABLED = 0x0003,
            CHECKED = 0x0008,
            /// <summary>
            /// Marks the default item, which is drawn in bold.
            /// </summary>
            _DEFAULT = 0x1000
        }

        [Flags]
        public enum CMF : uint {
            /// <summary>
            /// Flags the caller passes to QueryContextMenu; DEFAULTONLY asks for the default item
            /// alone, as on a double-click.
            /// </summary>
            NORMAL = 0x0000,
            DEFAULTONLY = 0x0001,
            VERBSONLY = 0x0002,
            NODEFAULT = 0x0020
        }

        [Flags]
        public enum GCS : uint {
            /// <summary>
            /// GetCommandString selectors: the A forms fill an ANSI buffer, the W forms a wide one,
            /// and the VALIDATE forms only test that the command exists.
            /// </summary>
            VERBA = 0x0000,
            HELPTEXTA = 0x0001,
            VALIDATEA = 0x0002,
            VERBW = 0x0004,
            HELPTEXTW = 0x0005,
            VALIDATEW = 0x0006
        }

        [Flags]
        public enum CMIC : uint {
            /// <summary>
            /// Set in fMask when the wide fields of CMINVOKECOMMANDINFOEX are filled.
            /// </summary>
            UNICODE = 0x4000
        }

        /// <summary>
        /// States passed to IShellView.UIActivate.
        /// </summary>
        public enum ActivationStates : uint {
            SVUIA_DEACTIVATE = 0,
            SVUIA_ACTIVATE_NOFOCUS = 1,
            SVUIA_ACTIVATE_FOCUS = 2,
            SVUIA_INPLACEACTIVATE = 3
        }

        /// <summary>
        /// View modes for FolderSettings.ViewMode.
        /// </summary>
        public enum FOLDERVIEWMODE : int {
            FVM_FIRST = 1,
            FVM_LIST = 3,
            FVM_DETAILS = 4,
            FVM_TILE = 6
        }

        public enum SVGIO : uint {
        }

        /// <summary>
        /// Flags for IShellBrowser.BrowseObject; SAMEBROWSER shows the target in the current
        /// window.
        /// </summary>
        public enum SPPathFlags : uint {
            SBSP_DEFBROWSER = 0x0000,
            SBSP_SAMEBROWSER = 0x0001
        }

        public enum HChangeNotifyEventID : uint {
            SHCNE_RENAMEITEM = 0x00000001,
            SHCNE_DELETE = 0x00000004,
            SHCNE_MKDIR = 0x00000008,
            SHCNE_RMDIR = 0x00000010,
            SHCNE_UPDATEDIR = 0x00001000,
            SHCNE_RENAMEFOLDER = 0x00020000
        }

        [Flags]
        public enum HChangeNotifyFlags : uint {
            /// <summary>
            /// Makes SHChangeNotify return only after the notification has been delivered.
            /// </summary>
            SHCNF_FLUSH = 0x1000
        }

        [Flags]
        public enum SHCNE : uint {
            UPDATEDIR = 0x00001000
        }

        [Flags]
        public enum SHCNRF : int {
            /// <summary>
            /// Sources that SHChangeNotifyRegister listens to: interrupt-level events from the file
            /// system, and events the shell itself raises.
            /// </summary>
            InterruptLevel = 0x0001,
            ShellLevel = 0x0002
        }

        /// <summary>
        /// Special folder ids for SHGetSpecialFolderLocation.
        /// </summary>
        public enum CSIDL : int {
            DESKTOP = 0x0000,
            PROGRAMS = 0x0002,
            DRIVES = 0x0011
        }

        [Flags]
        public enum SHCONTF : uint {
            /// <summary>
            /// FOLDERS and SHCONTF_FOLDERS are two names for the same flag.
            /// </summary>
            FOLDERS = 0x0020,
            SHCONTF_FOLDERS = 0x0020,
            SHCONTF_NONFOLDERS = 0x0040
        }

        [Flags]
        public enum SHGNO : uint {
            /// <summary>
            /// GetDisplayNameOf forms: INFOLDER gives the name relative to the parent folder, and
            /// FORADDRESSBAR the form shown in the address bar.
            /// </summary>
            INFOLDER = 0x0001,
            FORADDRESSBAR = 0x4000
        }

        [Flags]
        public enum SFGAO : uint {
            /// <summary>
            /// Attribute bits a folder reports for its items, ORed together; for example, CANCOPY |
            /// CANMOVE is 3.
            /// </summary>
            CANCOPY = 0x00000001,
            CANMOVE = 0x00000002,
            CANRENAME = 0x00000010,
            CANDELETE = 0x00000020,
            DROPTARGET = 0x00000100,
            BROWSABLE = 0x08000000,
            FOLDER = 0x20000000,
            CONTENTSMASK = 0x80000000
        }

        public enum STRRET_TYPE : uint {
            /// <summary>
            /// Says that cStr holds a pointer to a wide string.
            /// </summary>
            STRRET_WSTR = 0x0000
        }

        public enum QITIPF : uint {
        }

        public enum ADVF : uint {
        }

        public enum STGM : uint {
        }

        public enum STGMOVE : uint {
        }

        public enum STGC : uint {
        }

        public enum STATFLAG : uint {
        }

        #endregion

        #region Structs

        public struct POINT {
            public int x;
            public int y;
        }

        public struct RECT {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        public struct FolderSettings {
            public FOLDERVIEWMODE ViewMode;
            public uint fFlags;
        }

        public struct OLEMENUGROUPWIDTHS {
            /// <summary>
            /// Inlined as six ints; marshaling an array of any other length fails.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public int[] width;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MENUITEMINFO {
            public uint cbSize;
            public MIIM fMask;
            public MFT fType;
            public MFS fState;
            public uint wID;
            public IntPtr hSubMenu;
            public IntPtr hbmpChecked;
            public IntPtr hbmpUnchecked;
            public IntPtr dwItemData;
            /// <summary>
            /// Marshaled as a pointer to a Unicode copy of the string.
            /// </summary>
            public string dwTypeData;
            public uint cch;
            public IntPtr hbmpItem;

            /// <summary>
            /// cch counts characters of text, not bytes; for example, "Open" gives 4.
            /// </summary>
            public MENUITEMINFO(string text) : this() {
                cbSize = cbMenuItemInfo;
                dwTypeData = text;
                cch = (uint)text.Length;
            }
        }

        public struct CMINVOKECOMMANDINFO {
            public int cbSize;
            public CMIC fMask;
            public IntPtr hwnd;
            public IntPtr lpVerb;
            public IntPtr lpParameters;
            public IntPtr lpDirectory;
            public int nShow;
            public uint dwHotKey;
            public IntPtr hIcon;
        }

        /// <summary>
        /// Extends CMINVOKECOMMANDINFO with wide fields and the invoke point; the callee tells the
        /// two apart by cbSize.
        /// </summary>
        public struct CMINVOKECOMMANDINFOEX {
            public int cbSize;
            public CMIC fMask;
            public IntPtr hwnd;
            public IntPtr lpVerb;
            public IntPtr lpParameters;
            public IntPtr lpDirectory;
            public int nShow;
            public uint dwHotKey;
            public IntPtr hIcon;
            public IntPtr lpTitle;
            public IntPtr lpVerbW;
            public IntPtr lpParametersW;
            public IntPtr lpDirectoryW;
            public IntPtr lpTitleW;
            public POINT ptInvoke;
        }

        /// <summary>
        /// Size fixes the marshaled struct at 272 bytes, whatever the two declared fields take.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Size = 272)]
        public struct STRRET {
            public STRRET_TYPE uType;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string cStr;
        }

        public struct SHChangeNotifyEntry {
            public IntPtr pIdl;
            /// <summary>
            /// A bool field marshals as a 4-byte Win32 BOOL.
            /// </summary>
            public bool Recursively;
        }

        /// <summary>
        /// A class, so passing it by value already passes a pointer; callers set cbSize to its
        /// marshaled size first.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class SHELLEXECUTEINFO {
            public int cbSize;
            public uint fMask;
            public IntPtr hwnd;
            public string lpVerb;
            public string lpFile;
            public string lpParameters;
            public string lpDirectory;
            public int nShow;
            public long hInstApp;
            public IntPtr lpIDList;
            public string lpClass;
            public IntPtr hkeyClass;
            public uint dwHotKey;
            public IntPtr hIcon;
            public IntPtr hProcess;
        }

        public struct FILETIME {
            public uint dwLowDateTime;
            public uint dwHighDateTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct STATSTG {
            public string pwcsName;
            public uint type;
            public ulong cbSize;
            public FILETIME mtime;
            public FILETIME ctime;
            public FILETIME atime;
            public STGM grfMode;
            public uint grfLocksSupported;
            public Guid clsid;
            public uint grfStateBits;
            public uint reserved;
        }

        /// <summary>
        /// A class with an inline path: infoFile is copied into a fixed buffer of MAX_PATH
        /// characters, so a longer string is cut.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class RefreshInfo {
            public IntPtr lvHwnd;
            public IntPtr syncHwnd;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
            public string infoFile;
        }

        #endregion

        #region shell32

        /// <summary>
        /// Returns an AddRef'd allocator pointer that the caller releases.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern int SHGetMalloc(out IntPtr ppMalloc);

        [DllImport("shell32.dll")]
        public static extern int SHGetDesktopFolder(out IntPtr ppshf);

        /// <summary>
        /// The returned ID list belongs to the caller, who frees it with the task allocator.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern int SHGetSpecialFolderLocation(IntPtr hwndOwner, CSIDL nFolder, out IntPtr ppidl);

        /// <summary>
        /// Returns false for items outside the file system; pszPath needs room for MAX_PATH
        /// characters.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHGetPathFromIDListW", CharSet = CharSet.Unicode)]
        public static extern bool SHGetPathFromIDList(IntPtr pidl, StringBuilder pszPath);

        [DllImport("shell32.dll")]
        public static extern void SHChangeNotify(HChangeNotifyEventID wEventId, HChangeNotifyFlags uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// Returns a registration id, or 0 on failure, which SHChangeNotifyUnregister later takes;
        /// cEntries is the count of entries that pshcne points to.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern uint SHChangeNotifyRegister(IntPtr hwnd, SHCNRF fSources, SHCNE fEvents, WM wMsg, int cEntries, ref SHChangeNotifyEntry pshcne);

        /// <summary>
        /// EntryPoint maps the managed name to the exported SHChangeNotifyDeregister.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHChangeNotifyDeregister")]
        public static extern bool SHChangeNotifyUnregister(uint ulID);

        /// <summary>
        /// Returns a value greater than 32 on success; smaller values are error codes.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "ShellExecuteW", CharSet = CharSet.Unicode)]
        public static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, int nShowCmd);

        /// <summary>
        /// In and Out copy the object to native memory and back, so outputs such as hProcess reach
        /// the managed object.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "ShellExecuteExW", CharSet = CharSet.Unicode)]
        static extern bool ShellExecuteEx([In, Out] SHELLEXECUTEINFO lpExecInfo);

        /// <summary>
        /// Forwards to the private import. Since SHELLEXECUTEINFO is a class, the object is updated
        /// in place and the reference itself is not replaced.
        /// </summary>
        public static bool ShellExecuteEx(ref SHELLEXECUTEINFO lpExecInfo) {
            return ShellExecuteEx(lpExecInfo);
        }

        /// <summary>
        /// With iFile 0xFFFFFFFF it returns the number of files in the drop; with a null buffer, it
        /// returns the length of one name.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "DragQueryFileW", CharSet = CharSet.Unicode)]
        public static extern uint DragQueryFile(IntPtr hDrop, uint iFile, StringBuilder lpszFile, uint cch);

        #endregion

        #region shlwapi

        /// <summary>
        /// Copies the STRRET text into pszBuf; for a wide-string STRRET, it also frees that string.
        /// </summary>
        [DllImport("shlwapi.dll", EntryPoint = "StrRetToBufW", CharSet = CharSet.Unicode)]
        public static extern int StrRetToBuf(IntPtr pstr, IntPtr pidl, StringBuilder pszBuf, uint cchBuf);

        #endregion

        #region user32

        [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessageLong(IntPtr hWnd, WM Msg, long wParam, long lParam);

        [DllImport("user32.dll", EntryPoint = "PostMessageW", CharSet = CharSet.Unicode)]
        public static extern bool PostMessage(IntPtr hWnd, WM Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        /// <summary>
        /// Used with GWL.STYLE to read the style bits, for example to find the list view mode
        /// through LVSW.TYPEMASK.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW", CharSet = CharSet.Unicode)]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW", CharSet = CharSet.Unicode)]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, long hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")]
        static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// Returns the rectangle directly; in client coordinates, left and top are 0.
        /// </summary>
        public static RECT GetClientRect(IntPtr hWnd) {
            RECT rc;
            GetClientRect(hWnd, out rc);
            return rc;
        }

        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr CreateMenu();

        /// <summary>
        /// An empty popup menu, filled by IContextMenu.QueryContextMenu and freed with DestroyMenu.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr CreatePopupMenu();

        [DllImport("user32.dll")]
        public static extern bool DestroyMenu(IntPtr hMenu);

        [DllImport("user32.dll", EntryPoint = "InsertMenuW", CharSet = CharSet.Unicode)]
        public static extern bool InsertMenu(IntPtr hMenu, uint uPosition, MFT uFlags, ulong uIDNewItem, string lpNewItem);

        [DllImport("user32.dll", EntryPoint = "InsertMenuItemW", CharSet = CharSet.Unicode)]
        public static extern bool InsertMenuItem(IntPtr hMenu, uint uItem, bool fByPosition, ref MENUITEMINFO lpmii);

        [DllImport("user32.dll", EntryPoint = "GetMenuItemInfoW", CharSet = CharSet.Unicode)]
        public static extern bool GetMenuItemInfo(IntPtr hMenu, uint uItem, bool fByPosition, ref MENUITEMINFO lpmii);

        [DllImport("user32.dll")]
        public static extern bool SetMenuDefaultItem(IntPtr hMenu, uint uItem, bool fByPos);

        [DllImport("user32.dll")]
        public static extern bool SetMenuItemBitmaps(IntPtr hMenu, uint uPosition, uint uFlags, IntPtr hBitmapUnchecked, IntPtr hBitmapChecked);

        /// <summary>
        /// With TPM_RETURNCMD in fuFlags, it returns the chosen id rather than sending WM_COMMAND.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int TrackPopupMenuEx(IntPtr hmenu, uint fuFlags, int x, int y, IntPtr hwnd, IntPtr lptpm);

        /// <summary>
        /// Returns the same id for the same name in every process, or 0 on failure.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "RegisterClipboardFormatW", CharSet = CharSet.Unicode)]
        public static extern ushort RegisterClipboardFormat(string lpszFormat);

        [DllImport("user32.dll", EntryPoint = "GetClipboardFormatNameW", CharSet = CharSet.Unicode)]
        public static extern int GetClipboardFormatName(int format, StringBuilder lpszFormatName, int cchMaxCount);

        #endregion

        #region ole32

        /// <summary>
        /// Must run once on the calling thread, in a single-threaded apartment, before the
        /// clipboard and drag-and-drop calls below.
        /// </summary>
        [DllImport("ole32.dll")]
        public static extern int OleInitialize(IntPtr pvReserved);

        [DllImport("ole32.dll")]
        public static extern int OleSetClipboard(COMInterfaces.IDataObject pDataObj);

        [DllImport("ole32.dll")]
        public static extern int OleGetClipboard(out IntPtr ppDataObj);

        [DllImport("ole32.dll")]
        public static extern int RegisterDragDrop(IntPtr hwnd, COMInterfaces.IDropTarget pDropTarget);

        [DllImport("ole32.dll")]
        public static extern int RevokeDragDrop(IntPtr hwnd);

        /// <summary>
        /// Blocks with its own message loop until the drop ends; pdwEffect receives the effect
        /// performed.
        /// </summary>
        [DllImport("ole32.dll")]
        public static extern int DoDragDrop(COMInterfaces.IDataObject pDataObj, COMInterfaces.IDropSource pDropSource, uint dwOKEffects, out uint pdwEffect);

        #endregion

        #region kernel32

        [DllImport("kernel32.dll")]
        public static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

        /// <summary>
        /// GlobalLock turns a movable block into a pointer, and each lock pairs with a
        /// GlobalUnlock.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        public static extern bool GlobalUnlock(IntPtr hMem);

        #endregion
    }
}
