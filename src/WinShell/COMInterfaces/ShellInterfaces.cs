/*
 * Declares the COM interfaces that the shell extension implements or calls. Each Guid is the
 * interface ID that QueryInterface matches. Members must keep the order of the native vtable,
 * since COM calls them by slot, not by name. Methods marked PreserveSig hand back the raw HRESULT;
 * on the rest, the runtime turns a failing HRESULT into an exception. IconMarshaler converts the
 * icon handles passed through IExtractIcon.Extract to Icon objects and back.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ValleTra.WinShell.COMInterfaces {

    #region Unmanaged Interface Declarations

    /// <summary>
    /// The view a folder shows inside the browser. GetWindow and ContextSensitiveHelp come from
    /// IOleWindow and so take the first slots.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("000214E3-0000-0000-C000-000000000046")]
    public interface IShellView {
        void GetWindow(out IntPtr windowHandle);

        void ContextSensitiveHelp([MarshalAs(UnmanagedType.Bool)] bool fEnterMode);

        [PreserveSig]
        uint TranslateAcceleratorA([In] ref System.Windows.Forms.Message message);

        [PreserveSig]
        uint EnableModeless([MarshalAs(UnmanagedType.Bool)] bool enable);

        [PreserveSig]
        uint UIActivate([MarshalAs(UnmanagedType.U4)] ShellAPIs.ActivationStates activationState);

        void Refresh();

        /// <summary>
        /// The view writes the handle of its new window into handleOfCreatedWindow, which is why
        /// that argument is passed in and out.
        /// </summary>
        [PreserveSig]
        uint CreateViewWindow([In, MarshalAs(UnmanagedType.Interface)] IShellView previousShellView,
                              [In] ref ShellAPIs.FolderSettings folderSetting,
                              [In, MarshalAs(UnmanagedType.Interface)] IShellBrowser shellBrowser,
                              [In] ref ShellAPIs.RECT bounds,
                              [In, Out] ref IntPtr handleOfCreatedWindow);

        void DestroyViewWindow();

        [PreserveSig]
        uint GetCurrentInfo(ref ShellAPIs.FolderSettings pfs);

        void AddPropertySheetPages([In, MarshalAs(UnmanagedType.U4)] uint reserved, [In] ref IntPtr functionPointer, [In] IntPtr lparam);

        [PreserveSig]
        uint SaveViewState();

        void SelectItem(IntPtr pidlItem, [MarshalAs(UnmanagedType.U4)] uint flags);

        [PreserveSig]
        Int64 GetItemObject([MarshalAs(UnmanagedType.U4)] ShellAPIs.SVGIO AspectOfView, ref Guid riid, ref IntPtr ppv);
    }

    /// <summary>
    /// The hosting browser as a view sees it; every member returns its HRESULT as an int for the
    /// caller to check.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("000214E2-0000-0000-C000-000000000046")]
    public interface IShellBrowser {
        [PreserveSig]
        int GetWindow(out IntPtr phwnd);

        [PreserveSig]
        int ContextSensitiveHelp([MarshalAs(UnmanagedType.Bool)] bool fEnterMode);

        [PreserveSig]
        int InsertMenusSB(IntPtr hmenuShared, ref ShellAPIs.OLEMENUGROUPWIDTHS lpMenuWidths);

        [PreserveSig]
        int SetMenuSB(IntPtr hmenuShared, IntPtr holemenuRes, IntPtr hwndActiveObject);

        [PreserveSig]
        int RemoveMenusSB(IntPtr hmenuShared);

        [PreserveSig]
        int SetStatusTextSB([MarshalAs(UnmanagedType.LPWStr)] String pszStatusText);

        [PreserveSig]
        int EnableModelessSB([MarshalAs(UnmanagedType.Bool)] bool fEnable);

        [PreserveSig]
        int TranslateAcceleratorSB(IntPtr pmsg, UInt16 wID);

        [PreserveSig]
        int BrowseObject(IntPtr pidl, UInt32 wFlags);

        [PreserveSig]
        int GetViewStateStream(UInt32 grfMode, out IStream ppStrm);

        [PreserveSig]
        int GetControlWindow(UInt32 id, out IntPtr phwnd);

        [PreserveSig]
        int SendControlMsg(UInt32 id, UInt32 uMsg, IntPtr wParam, IntPtr lParam, out IntPtr pret);

        [PreserveSig]
        int QueryActiveShellView(out IShellView ppshv);

        [PreserveSig]
        int OnViewWindowActive(IShellView pshv);

        [PreserveSig]
        int SetToolbarItems(IntPtr lpButtons, UInt32 nButtons, UInt32 uFlags);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("000214F2-0000-0000-C000-000000000046")]
    public interface IEnumIDList {
        /// <summary>
        /// Next fills rgelt with up to celt pointers, and SizeParamIndex 0 ties the array length to
        /// celt. The fetched count goes through pceltFetchedPtr, which stays a raw pointer so a
        /// caller can pass zero. A short batch returns S_FALSE.
        /// </summary>
        [PreserveSig]
        int Next([In] uint celt,
                 [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IntPtr[] rgelt,
                 [In] IntPtr pceltFetchedPtr);

        [PreserveSig]
        int Skip(int celt);

        [PreserveSig]
        int Reset();

        [PreserveSig]
        int Clone(out IEnumIDList ppenum);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("000214E4-0000-0000-C000-000000000046")]
    public interface IContextMenu {
        /// <summary>
        /// Items go into hMenu from position iMenu, with ids from idCmdFirst to idCmdLast. The low
        /// word of the result is one more than the largest id offset used.
        /// </summary>
        [PreserveSig]
        uint QueryContextMenu(IntPtr hMenu, uint iMenu, uint idCmdFirst, uint idCmdLast, ShellAPIs.CMF uFlags);

        /// <summary>
        /// ptrInfo points to a CMINVOKECOMMANDINFO or the larger CMINVOKECOMMANDINFOEX, which the
        /// callee tells apart by cbSize.
        /// </summary>
        [PreserveSig]
        uint InvokeCommand(IntPtr ptrInfo);

        /// <summary>
        /// SizeParamIndex 4 sizes pszName by cchMax, the fifth parameter. The GCS flag picks a
        /// verb, help text or validity check, in ANSI or wide form.
        /// </summary>
        [PreserveSig]
        uint GetCommandString([In] int idcmd,
                              [In] ShellAPIs.GCS uflags,
                              [In] IntPtr reserved,
                              [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] pszName,
                              [In] uint cchMax);
    }

    /// <summary>
    /// Passed into GetIconLocation to ask for the icon of the open state.
    /// </summary>
    [Flags]
    public enum ExtractIconOptions : uint {
        GIL_OPENICON = 0x0001
    }

    /// <summary>
    /// Set by GetIconLocation when the location isn't a file name, so that Extract, not the system,
    /// has to produce the icon.
    /// </summary>
    [Flags]
    public enum ExtractIconFlags : uint {
        GIL_NOTFILENAME = 0x0008
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("000214FA-0000-0000-C000-000000000046")]
    public interface IExtractIcon {
        /// <summary>
        /// szIconFile is a caller's buffer of cchMax characters, which the callee fills with the
        /// icon location; piIndex gives the icon within it.
        /// </summary>
        [PreserveSig]
        uint GetIconLocation([In] ExtractIconOptions uFlags,
                             [In] IntPtr szIconFile,
                             [In] UInt32 cchMax,
                             out int piIndex,
                             out ExtractIconFlags pwFlags);

        /// <summary>
        /// Both icon arguments pass through IconMarshaler as raw handles. nIconSize carries the
        /// large size in its low word and the small size in its high word.
        /// </summary>
        [PreserveSig]
        uint Extract([In, MarshalAs(UnmanagedType.LPWStr)] string pszFile,
                     UInt32 nIconIndex,
                     [In, Out, MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ValleTra.WinShell.COMInterfaces.IconMarshaler")] ref Icon phiconLarge,
                     [In, Out, MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ValleTra.WinShell.COMInterfaces.IconMarshaler")] ref Icon phiconSmall,
                     [In] uint nIconSize);
    }

    /// <summary>
    /// Data offered to the clipboard and to drag-and-drop; all members except EnumFormatEtc and
    /// DUnadvise return raw HRESULTs.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("0000010E-0000-0000-C000-000000000046")]
    public interface IDataObject {
        [PreserveSig]
        uint GetData([In] ref FORMATETC format, out STGMEDIUM medium);

        [PreserveSig]
        uint GetDataHere([In] ref FORMATETC format, ref STGMEDIUM medium);

        [PreserveSig]
        uint QueryGetData([In] ref FORMATETC format);

        [PreserveSig]
        uint GetCanonicalFormatEtc([In] ref FORMATETC formatIn, out FORMATETC formatOut);

        [PreserveSig]
        uint SetData([In] ref FORMATETC formatIn, [In] ref STGMEDIUM medium, [MarshalAs(UnmanagedType.Bool)] bool release);

        IEnumFORMATETC EnumFormatEtc(DATADIR direction);

        [PreserveSig]
        uint DAdvise([In] ref FORMATETC pFormatetc, ShellAPIs.ADVF advf, IAdviseSink adviseSink, out int connection);

        void DUnadvise(int connection);

        [PreserveSig]
        uint EnumDAdvise(out IEnumSTATDATA enumAdvise);
    }

    /// <summary>
    /// Declared without members, so it can be passed along but not called through.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("0000010F-0000-0000-C000-000000000046")]
    public interface IAdviseSink {
    }

    /// <summary>
    /// pDataObj comes as a raw pointer. pdwEffect carries in the effects the source allows and
    /// carries out the effect the target chooses.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("00000122-0000-0000-C000-000000000046")]
    public interface IDropTarget {
        [PreserveSig]
        int DragEnter(IntPtr pDataObj, ShellAPIs.MK grfKeyState, ShellAPIs.POINT pt, ref System.Windows.Forms.DragDropEffects pdwEffect);

        [PreserveSig]
        int DragOver(ShellAPIs.MK grfKeyState, ShellAPIs.POINT pt, ref System.Windows.Forms.DragDropEffects pdwEffect);

        [PreserveSig]
        int DragLeave();

        [PreserveSig]
        int DragDrop(IntPtr pDataObj, ShellAPIs.MK grfKeyState, ShellAPIs.POINT pt, ref System.Windows.Forms.DragDropEffects pdwEffect);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("00000121-0000-0000-C000-000000000046")]
    public interface IDropSource {
        /// <summary>
        /// Return S_OK to keep dragging, or DRAGDROP_S_DROP or DRAGDROP_S_CANCEL to end the drag.
        /// </summary>
        [PreserveSig]
        UInt32 QueryContinueDrag([MarshalAs(UnmanagedType.Bool)] bool fEscapePressed, ShellAPIs.MK grfKeyState);

        [PreserveSig]
        UInt32 GiveFeedback(System.Windows.Forms.DragDropEffects dwEffect);
    }

    /// <summary>
    /// The COM task allocator that SHGetMalloc hands out; each block from Alloc pairs with a call
    /// to Free.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("00000002-0000-0000-C000-000000000046")]
    public interface IMalloc {
        [PreserveSig]
        IntPtr Alloc(UInt64 cb);

        [PreserveSig]
        IntPtr Realloc(IntPtr pv, UInt64 cb);

        [PreserveSig]
        void Free(IntPtr pv);

        [PreserveSig]
        UInt64 GetSize(IntPtr pv);

        [PreserveSig]
        int DidAlloc(IntPtr pv);

        [PreserveSig]
        void HeapMinimize();
    }
    #endregion

    public class IconMarshaler : ICustomMarshaler {
        /// <summary>
        /// The runtime calls this static factory by name to get a marshaler; each new instance
        /// holds no state.
        /// </summary>
        public static ICustomMarshaler GetInstance(string cookie) {
            return new IconMarshaler();
        }

        public object MarshalNativeToManaged(IntPtr pNativeData) {
            // Icon.FromHandle wraps the native handle without owning it, so disposing the Icon
            // leaves the handle alive.
            return pNativeData == IntPtr.Zero ? null : Icon.FromHandle(pNativeData);
        }

        public IntPtr MarshalManagedToNative(object ManagedObj) {
            return ManagedObj == null ? IntPtr.Zero : ((Icon)ManagedObj).Handle;
        }

        /// <summary>
        /// No memory is allocated in either direction, so there is nothing to free.
        /// </summary>
        public void CleanUpNativeData(IntPtr pNativeData) {
        }

        public void CleanUpManagedData(object ManagedObj) {
        }

        public int GetNativeDataSize() {
            // -1 is the value that a custom marshaler for a reference type returns.
            return -1;
        }
    }
}
