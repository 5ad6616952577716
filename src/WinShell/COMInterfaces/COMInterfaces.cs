using System;
using System.Runtime.InteropServices;

namespace ValleTra.WinShell.COMInterfaces {
    // The CLSCompliant(false) on types is used to avoid warnings where the
    // CLR doesn't have a concept of unsigned types. These specs were developed
    // without reference to the CLS spec, so they don't follow it exactly
    //
    // Where the interface PreserveSig behavior is not standard, the MethodImpl(MethodImplOptions.PreserveSig)
    // attribute is used to ensure the correct method signature

    #region Unmanaged Interface Declarations

    /// <summary>
    /// Exposes an architecture-neutral means of intercepting an 
    /// action for a namespace extension.
    ///
    /// MIDL_INTERFACE("000214FB-0000-0000-C000-000000000046")
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("000214FB-0000-0000-C000-000000000046")]
    public interface IShellExecuteHook {
        /// <summary>
        /// psei points to the caller's SHELLEXECUTEINFO. S_OK means the hook handled the launch and
        /// the shell stops; S_FALSE lets the shell carry on.
        /// </summary>
        [PreserveSig]
        UInt32 Execute(
            [In, Out]
            IntPtr psei
        );
    }

    /// <summary>
    /// Exposes a method that gets tooltip text for a Shell item.
    ///
    /// MIDL_INTERFACE("00021500-0000-0000-C000-000000000046")
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("00021500-0000-0000-C000-000000000046"),
    ]
    public interface IQueryInfo {
        /// <summary>
        /// The returned string is freed by the marshaller after copying, so it must be
        /// callee-allocated with CoTaskMemAlloc. Failures come back as HRESULTs, not exceptions.
        /// </summary>
        [PreserveSig]
        Int32 GetInfoTip(ShellAPIs.QITIPF dwFlags,
                         [MarshalAs(UnmanagedType.LPWStr)] out String ppwszTip);

        [PreserveSig]
        Int32 GetInfoFlags([Out] out IntPtr pdwFlags);
    }

    /// <summary>
    /// Initializes a Shell extension.
    ///
    /// When initializing a property sheet extension and a context menu extension,
    /// the parameters passed to Initialize are as follows:
    ///
    ///  pidlFolder -- The address of an ITEMIDLIST structure that specifies the folder that contains the selected items.
    ///  lpdobj -- The address of an IDataObject interface on the selected item's data object.
    ///  hkeyProgID -- The registry key for the file object or folder type.
    ///
    /// When initializing a drag-and-drop or Clipboard-related context menu 
    /// extension, the handler parameter passed to Initialize is a reference 
    /// to the interface. After the context menu has been displayed, the 
    /// IDataObject interface is released so that successful calls to the 
    /// TrackPopupMenuEx function return to the caller before the application 
    /// that has placed data on the Clipboard or is being dragged gets 
    /// notification that its data have been pasted into another container.
    ///
    /// MIDL_INTERFACE("000214e8-0000-0000-c000-000000000046")
    /// </summary>
    [ComImport,
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("000214e8-0000-0000-c000-000000000046"),
    ]
    public interface IShellExtInit {
        [PreserveSig]
        UInt32 Initialize(IntPtr pidlFolder, IntPtr lpdobj, UInt32 hKeyProgID);
    }

    /// <summary>
    /// Provides a way to access interface members without using aggregation.
    /// </summary>
    [ComImport, GuidAttribute("6d5140c1-7436-11ce-8034-00aa006009fa"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IServiceProvider {
        /// <summary>
        /// Without PreserveSig, a failing HRESULT here is thrown as an exception, unlike the other
        /// declarations in this file.
        /// </summary>
        void QueryService(ref Guid guidService, ref Guid riid,
                          out IntPtr ppvObject);
    }

    /// <summary>
    /// Enables the persistance of an object which implements this interface
    /// and is aggregated as a non-delegating outer unknown within an 
    /// implementation of IPersistFolder.
    /// </summary>
    [ComImport,
    GuidAttribute("000214EA-0000-0000-C000-000000000046"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPersistFolder {
        [PreserveSig]
        void GetClassID(ref Guid pClassID);

        /// <summary>
        /// The pidl belongs to the caller, so an implementation must copy it rather than keep the
        /// pointer.
        /// </summary>
        [PreserveSig]
        Int64 Initialize(IntPtr pidl);
    }

    /// <summary>
    /// The IShellFolder interface is used to manage folders. It is exposed by all 
    /// Shell namespace folder objects, and a pointer to it is passed to the Shell 
    /// extensions that extend the Shell's Courier, Explorer bands and Control 
    /// Panel. Implement this interface to create a namespace extension. (The owner 
    /// of each folder in the namespace must also implement this interface.)
    ///
    /// MIDL_INTERFACE("000214E6-0000-0000-C000-000000000046")
    /// </summary>
    [ComImport,
    Guid("000214E6-0000-0000-C000-000000000046"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [CLSCompliant(false)]
    public interface IShellFolder {
        /// <summary>
        /// Members must stay in vtable order, because COM calls by slot. Reordering or removing one
        /// shifts every later call. The returned pidl is owned by the caller and freed with
        /// CoTaskMemFree.
        /// </summary>
        [PreserveSig]
        UInt32 ParseDisplayName
        (
            [In]IntPtr hwnd,
            [In]IntPtr pbc,
            [In, MarshalAs(UnmanagedType.LPWStr)] String pszDisplayName,
            [Out] out IntPtr pchEaten,
            [Out] out IntPtr ppidl,
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 1)] UInt32[] pdwAttributes
        );

        /// <summary>
        /// enumIDList is a raw IEnumIDList pointer carrying a reference the caller must Release.
        /// S_FALSE can mean there is nothing to enumerate and the pointer may be null.
        /// </summary>
        [PreserveSig]
        UInt32 EnumObjects
        (
            IntPtr hwnd,
            ShellAPIs.SHCONTF grfFlags,
            out IntPtr enumIDList
        );

        /// <summary>
        /// ppv holds one reference on success that the caller must Release.
        /// </summary>
        [PreserveSig]
        UInt32 BindToObject
        (
            IntPtr pidl,
            IntPtr pbc,
            ref Guid riid,
            out IntPtr ppv
        );

        [PreserveSig]
        UInt32 BindToStorage
        (
            IntPtr pidl,
            IntPtr pbc,
            ref Guid riid,
            out IntPtr ppv
        );

        /// <summary>
        /// lParam's low word picks the sort column. The sign of the result's code part gives the
        /// order.
        /// </summary>
        [PreserveSig]
        Int64 CompareIDs
        (
            IntPtr lParam,
            IntPtr pidl1,
            IntPtr pidl2
        );

        [PreserveSig]
        UInt32 CreateViewObject
        (
            IntPtr hwndOwner,
            ref Guid riid,
            out IntPtr ppv
        );

        /// <summary>
        /// cidl must equal the number of pidls in apidl. On return, rgfInOut keeps only the
        /// requested attributes shared by every item.
        /// </summary>
        [PreserveSig]
        UInt32 GetAttributesOf
        (
            [In]UInt32 cidl,
            [In, MarshalAs(UnmanagedType.LPArray)] IntPtr[] apidl,
            [In, Out] ref ShellAPIs.SFGAO rgfInOut
        );

        [PreserveSig]
        UInt32 GetUIObjectOf
        (
            IntPtr hwndOwner,
            UInt32 cidl,
            [MarshalAs(UnmanagedType.LPArray)] IntPtr[] apidl,
            ref Guid riid,
            IntPtr rgfReserved,
            out IntPtr ppv
        );

        /// <summary>
        /// A STRRET may carry a callee-allocated string, which must be freed once it has been
        /// converted.
        /// </summary>
        [PreserveSig]
        UInt32 GetDisplayNameOf
        (
            [In]
            IntPtr pidl,
            [In]
            ShellAPIs.SHGNO uFlags,
            [Out]
            out ShellAPIs.STRRET pName
        );

        [PreserveSig]
        UInt32 SetNameOf
        (
            [In]IntPtr hwnd,
            [In]IntPtr pidl,
            [In, MarshalAs(UnmanagedType.LPWStr)] String pszName,
            [In]ShellAPIs.SHGNO uFlags,
            [In, Out]ref IntPtr ppidlOut
        );
    }

    /// <summary>
    /// The IStorage interface provides methods for creating and managing 
    /// structured storage objects
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("0000000b-0000-0000-C000-000000000046")]
    public interface IStorage {  // MIDL_INTERFACE("0000000b-0000-0000-C000-000000000046")
        /// <summary>
        /// Reserved arguments must be zero or null. Members follow vtable order, as in
        /// IShellFolder.
        /// </summary>
        [PreserveSig]
        int CreateStream([MarshalAs(UnmanagedType.LPWStr)] String pwcsName,
                         ShellAPIs.STGM grfMode, int reserved1, int reserved2,
                         out IntPtr ppstm);

        [PreserveSig]
        int OpenStream([MarshalAs(UnmanagedType.LPWStr)] String pwcsName,
                       IntPtr reserved1, ShellAPIs.STGM grfMode,
                       int reserved2, out IntPtr ppstm);

        [PreserveSig]
        int CreateStorage([MarshalAs(UnmanagedType.LPWStr)] String pwcsName,
                          ShellAPIs.STGM grfMode, int reserved1,
                          int reserved2, out IntPtr ppstg);

        [PreserveSig]
        int OpenStorage([MarshalAs(UnmanagedType.LPWStr)] String pwcsName,
                        IStorage pstgPriority, ShellAPIs.STGM grfMode,
                        IntPtr snbExclude, int reserved, out IntPtr ppstg);

        /// <summary>
        /// With ciidExclude at zero, rgiidExclude is ignored.
        /// </summary>
        [PreserveSig]
        int CopyTo(int ciidExclude, ref Guid rgiidExclude,
                   IntPtr snbExclude, IStorage pstgDest);

        [PreserveSig]
        int MoveElementTo([MarshalAs(UnmanagedType.LPWStr)] String pwcsName,
                          IStorage pstgDest, [MarshalAs(UnmanagedType.LPWStr)] String pwcsNewName,
                          ShellAPIs.STGMOVE grfFlags);

        /// <summary>
        /// In transacted mode, changes are not persisted until this call. Revert discards them
        /// instead.
        /// </summary>
        [PreserveSig]
        int Commit(ShellAPIs.STGC grfCommitFlags);

        [PreserveSig]
        int Revert();

        [PreserveSig]
        int EnumElements(int reserved1, IntPtr reserved2,
                         int reserved3, out IntPtr ppenum);

        [PreserveSig]
        int DestroyElement([MarshalAs(UnmanagedType.LPWStr)] String pwcsName);

        [PreserveSig]
        int RenameElement([MarshalAs(UnmanagedType.LPWStr)] String pwcsOldName,
                          [MarshalAs(UnmanagedType.LPWStr)] String pwcsNewName);

        [PreserveSig]
        int SetElementTimes([MarshalAs(UnmanagedType.LPWStr)] String pwcsName,
                            ShellAPIs.FILETIME pctime, ShellAPIs.FILETIME patime, ShellAPIs.FILETIME pmtime);

        [PreserveSig]
        int SetClass(ref Guid clsid);

        [PreserveSig]
        int SetStateBits(
            int grfStateBits,
            int grfMask);

        /// <summary>
        /// Unless STATFLAG_NONAME is passed, pwcsName in the result is allocated by the callee and
        /// must be freed with CoTaskMemFree.
        /// </summary>
        [PreserveSig]
        int Stat(
            out ShellAPIs.STATSTG pstatstg,
            ShellAPIs.STATFLAG grfStatFlag);
    }
    #endregion
}
