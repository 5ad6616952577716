/*
 * Implements an Explorer shell namespace folder (IShellFolder and IPersistFolder) over in-memory
 * trees of InfoFolder and InfoNode objects, which are loaded from tree files and saved back to
 * them. Explorer first calls IPersistFolder.Initialize with the folder's absolute pidl. RootInit
 * then loads or reuses the tree for that pidl in the shared static infoTrees collection, keyed by
 * the pidl's bytes, and points this instance at its root. Later calls turn incoming relative pidls
 * back into nodes by splitting them into per-item byte IDs and walking SubFolders, and build pidls
 * from nodes by joining node IDs in memory from the shell allocator. Child folders, views,
 * enumerators, menus, data objects and drop targets are new wrapper objects handed out as COM
 * interface pointers, and static registration functions write and remove the registry keys the
 * shell reads.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Diagnostics;
using System.Configuration.Install;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using ValleTra.WinShell;
using ValleTra.WinShell.COMInterfaces;
using ValleTra.InfoManager.ShellInterfaceImp;


namespace ValleTra.InfoManager.ShellInterfaceImp
{
	[GuidAttribute("40DBB940-530B-4113-BF6E-D11C610AE12B")]
	[ComVisible(true)]
	public class ShellFolderImp : IDisposable, IShellFolder, IPersistFolder
	{   

		#region "OLE32 Imports "

		/// <summary>
		/// Desktop IShellFolder, fetched once and cached for the process; GetPIDLOfInfoSpaceDrive
		/// fills it when null, and RootInit replaces it during the first root initialisation.
		/// </summary>
		internal static IShellFolder iDeskTopFolder = null; 
		/// <summary>
		/// Every loaded tree, shared by all instances in the process and looked up both by a root
		/// ID byte array and by integer position. It is created by the first RootInit, so a null
		/// value means the one-time static setup has not run yet.
		/// </summary>
		internal static InfoTreeManagerCollection infoTrees;
		/// <summary>
		/// Guards RootInit, called from IPersistFolder.Initialize, because infoTrees and the other
		/// statics are reached from more than one Explorer window.
		/// </summary>
		private static readonly object rootInitLock = new object();
		internal static FileVersionInfo shell32Version;
		/// <summary>
		/// Passed unchanged to child folders made by BindToObject; it stays -1 for instances built
		/// by the other constructors.
		/// </summary>
		int treeIndex = -1;
		internal InfoFolder infoFolder;     
		internal IntPtr parentWindow = IntPtr.Zero;
		/// <summary>
		/// Static initializer, so OleInitialize runs on the thread that first touches the type, and
		/// its result is kept here.
		/// </summary>
		internal static int oleInitialized = ShellAPIs.OleInitialize(IntPtr.Zero);
		/// <summary>
		/// Not a COM interface ID: BindToObject treats a request for this GUID as asking for the
		/// full pidl of the tree root, and GetPIDLOfInfoSpaceDrive uses it that way.
		/// </summary>
		internal static Guid RootPIDLGuid = new Guid("40DBB940-530B-4113-BF6E-D11C610AE12F");
		/// <summary>
		/// Byte form of this folder's full ID; it is the key SyncRoot hands to UpdateFolderCache,
		/// and FullPIDL only gives out copies of it.
		/// </summary>
		private byte[] nodeFullPIDL;
		internal ValleTra.WinShell.COMInterfaces.IDataObject iDataObject;
		/// <summary>
		/// Set by CreateViewObject; SaveInfoTree compares it with the tree's CurrentView to decide
		/// whether this folder started the update.
		/// </summary>
		internal ShellViewImp iShellView;

		// self clsid & Names
		internal readonly static Guid IID_InfoSpaceDriveNamespaceExt = new Guid("{40DBB940-530B-4113-BF6E-D11C610AE12B}");
		internal readonly static string INFO_CLSID_REG = "{40DBB940-530B-4113-BF6E-D11C610AE12B}";
		internal readonly static string DEFAULT_DRIVE_ICON = @"%SystemRoot%\System32\shell32.dll,8";
		internal readonly static string INPROCSERVER32_REG = @"{40DBB940-530B-4113-BF6E-D11C610AE12B}\\InprocServer32";

		// reg key values
		internal readonly static string LOCALFOLDERSETTINGS_REG = @"Settings";
		internal readonly static string DEFAULT_REG =  "";
		internal readonly static string DEFAULTICON_REG = "DefaultIcon";
		internal readonly static string THREADINGMODEL_REG = "ThreadingModel";
		internal readonly static string APARTMENT_REG = "Apartment";
		internal readonly static string SHELLFOLDER_REG = @"{40DBB940-530B-4113-BF6E-D11C610AE12B}\\ShellFolder";
		internal readonly static string ATTRIBUTES_REG = "Attributes";
		internal readonly static string APPROVED_REG = @"Software\\Microsoft\\Windows\\CurrentVersion\\Shell Extensions\\Approved";	
		
		//descriptor
		internal readonly static string ERRMSG_REG = "Unable to add ClassId {40DBB940-530B-4113-BF6E-D11C610AE12B} to Registry\\nAdministrative Privileges Needed";
		internal readonly static string ERROR_REG = "Error";
		internal readonly static string NAMESPACE_DT_REG = @"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Desktop\\Namespace";
		internal readonly static string NAMESAPCE_MC_REG = @"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\MyComputer\\Namespace";
		internal readonly static string INFO_DESCR_REG = "InfoSpace Drive Namespace Extenstion";
		internal readonly static string INFO_DRIVE_DESCR = "InfoSpace Drive";
		internal readonly static string INFO_DRIVE_KEY = "InfoSpaceDrive";
		internal readonly static string FILE_EXT =".ivs";
		internal readonly static string FILE_TYPE_IDENT = "InfoSpace Drive File";
		internal readonly static string INFO_TIPS = "Contains organized shortcuts.";

		/// <summary>
		/// Written to the registry as the Target value by RegisterFunction; GetDeskTopTarget reads
		/// that value back when a root is not itself a tree file.
		/// </summary>
		public static string INFO_DRIVE_DIR =  @"d:\treetmp.ivs";

		#endregion

		#region "Disposal members"
		~ShellFolderImp() 
		{ 
			((IDisposable)this).Dispose(); 
		}
		void IDisposable.Dispose() 
		{
		}
		#endregion
		/// <summary>
		/// Each call returns a fresh copy, so callers may change the array without touching
		/// nodeFullPIDL.
		/// </summary>
		public byte[] FullPIDL { 
		get { byte[] pcopy = new byte[nodeFullPIDL.GetLength(0)];		
				Buffer.BlockCopy(nodeFullPIDL,0,pcopy,0,nodeFullPIDL.GetLength(0));
			return pcopy;
			}
		}

		#region "General"
		public ShellFolderImp()
		{
			iShellView = null;
			infoFolder = null;
		}

		/// <summary>
		/// Unlike the (InfoFolder, int) constructor, this leaves treeIndex at -1; GetUIObjectOf
		/// uses it to build drop targets for subfolder items.
		/// </summary>
		public ShellFolderImp(InfoFolder infoFolder)
		{
			iShellView = null;
			this.infoFolder = infoFolder;
			this.nodeFullPIDL = InfoTreeManager.FullIDToPIDL(infoFolder.FullID);
		}

		/// <summary>
		/// Used by BindToObject so a child folder shares its parent's treeIndex; the pidl key comes
		/// from the folder's own full ID.
		/// </summary>
		internal ShellFolderImp(InfoFolder infoFolder, int treeIndex)
		{
			this.infoFolder = infoFolder;
			this.treeIndex = treeIndex;
			this.nodeFullPIDL = InfoTreeManager.FullIDToPIDL(this.infoFolder.FullID);
		}

		#endregion

		#region "Utility Members"
		
		/// <summary>
		/// Re-fetches this folder from its tree's cache by nodeFullPIDL and replaces infoFolder
		/// with the result, so later calls see the cached object. The tree is chosen through the
		/// current infoFolder, so infoFolder must already be set; changed is passed straight
		/// through from UpdateFolderCache.
		/// </summary>
		internal InfoFolder SyncRoot(out bool changed){
			infoFolder = infoTrees[ infoFolder.Root.ID ].UpdateFolderCache( nodeFullPIDL, out changed);
			return infoFolder;
		}

		/// <summary>
		/// Saves this folder's tree, then tells the shell the folder changed. When inProcUpdate is
		/// true, every other tree in infoTrees is also saved, its open view gets a posted command
		/// message, and a change notice is sent for its root.
		/// </summary>
		internal void SaveInfoTree(bool inProcUpdate)
		{
			infoTrees[infoFolder.Root.ID].SaveInfoTree();
			// notify everyone else of update
			if ((infoTrees[infoFolder.Root.ID].CurrentView != null) && (this.iShellView == infoTrees[infoFolder.Root.ID].CurrentView)){
				// The tree is marked as the source of the change only when the view showing it is
				// the one this folder created.
				infoTrees[infoFolder.Root.ID].IsInitiator = true;
			}

			// The full pidl built here is shell-allocated memory, freed as soon as SHChangeNotify
			// returns.
			IntPtr pidl = InfoTreeManager.GetFullPIDLFromInfoNode(infoFolder);
			ShellAPIs.SHChangeNotify(ShellAPIs.HChangeNotifyEventID.SHCNE_UPDATEDIR,
				ShellAPIs.HChangeNotifyFlags.SHCNF_FLUSH,
				pidl,
				IntPtr.Zero);
			Marshal.FreeCoTaskMem(pidl);
			
			// With inProcUpdate false, only this folder's tree is saved and announced.
			if (!inProcUpdate)
				return;

			InfoTreeManager infoTree;
			for (int i=0; i<infoTrees.Count;i++){
				infoTree = infoTrees[i];
				// Skips the tree already saved above; the test compares references to the
				// collection entries.
				if ( infoTree == infoTrees[infoFolder.Root.ID])
					continue;

				infoTree.SaveInfoTree();
				
				// notify everyone else of update
				if (infoTree.CurrentView != null){
					// PostMessage queues the command and returns at once, so this loop does not
					// wait on another view's window.
					ShellAPIs.PostMessage(infoTree.CurrentView.Handle, ShellAPIs.WM.COMMAND, (IntPtr)25600, IntPtr.Zero);
				}
				// Here IsInitiator is set on every other tree, whether or not it has a view.
				infoTree.IsInitiator = true;

				pidl = InfoTreeManager.GetFullPIDLFromInfoNode(infoTree.Root);
				ShellAPIs.SHChangeNotify(ShellAPIs.HChangeNotifyEventID.SHCNE_UPDATEDIR,
					ShellAPIs.HChangeNotifyFlags.SHCNF_FLUSH,
					pidl,
					IntPtr.Zero);
				Marshal.FreeCoTaskMem(pidl);
			}
		}

		/// <summary>
		/// Finds the InfoSpace Drive item under My Computer by its display name, then asks that
		/// folder for the full pidl of its tree root. Returns IntPtr.Zero when no item has that
		/// name or when binding to it fails; otherwise the result is whatever the drive folder's
		/// BindToObject put in ppv.
		/// </summary>
		public static IntPtr GetPIDLOfInfoSpaceDrive()
		{
			IntPtr pidl, pEnum, pchEatenPtr;
			IEnumIDList infoDriveEnumList;
			
			// The desktop folder is created once and reused on later calls; the desktop pidl
			// fetched alongside it is only freed.
			if ( iDeskTopFolder == null)
			{
				// get desktop
				pidl = IntPtr.Zero;
				ShellAPIs.SHGetSpecialFolderLocation(IntPtr.Zero,ShellAPIs.CSIDL.DESKTOP,out pidl);
				
				IntPtr iDeskTopFolderPtr;
				ShellAPIs.SHGetDesktopFolder(out iDeskTopFolderPtr);
				iDeskTopFolder = Marshal.GetObjectForIUnknown(iDeskTopFolderPtr) as IShellFolder;
				// Free PIDL
				Marshal.FreeCoTaskMem(pidl);
			}

			// get pidl to my computer

			ShellAPIs.SHGetSpecialFolderLocation(IntPtr.Zero, ShellAPIs.CSIDL.DRIVES, out pidl);
			IntPtr rootFolderPtr;
			Guid iidShellFolder = new Guid("000214E6-0000-0000-C000-000000000046");
			// My Computer is bound through the desktop because its pidl is relative to the
			// desktop.
			iDeskTopFolder.BindToObject(pidl, IntPtr.Zero, ref iidShellFolder, out rootFolderPtr);
			IShellFolder myComputerFolder =  Marshal.GetObjectForIUnknown(rootFolderPtr) as IShellFolder;


			// Free PIDL
			Marshal.FreeCoTaskMem(pidl);

			// find info drive pidl
			myComputerFolder.EnumObjects(IntPtr.Zero, ShellAPIs.SHCONTF.FOLDERS, out pEnum);
			// Only folder items are enumerated, since the drive is registered as a folder under My
			// Computer.
			infoDriveEnumList = Marshal.GetObjectForIUnknown(pEnum) as IEnumIDList;
			
			ShellAPIs.STRRET strRet = new ShellAPIs.STRRET();
			strRet.uType = ShellAPIs.STRRET_TYPE.STRRET_WSTR;
			
			IntPtr[] cPidl = new IntPtr[1];
			IntPtr  infoDrivePidl = IntPtr.Zero;
			// loop all items of folder
			pchEatenPtr = Marshal.AllocCoTaskMem(4);
			// The third argument of Next receives the fetched count, and this one buffer is reused
			// for every call.
			Marshal.WriteInt32(pchEatenPtr, 0);
			// Next returns 0 while it yields an item. Each child pidl that does not match is
			// freed; the matching one is kept until the end of the method.
			while (infoDriveEnumList.Next(1, cPidl,pchEatenPtr) == 0  ){
				
				myComputerFolder.GetDisplayNameOf(cPidl[0], ShellAPIs.SHGNO.INFOLDER, out strRet);
				// INFO_DRIVE_DESCR is the same text RegisterFunction writes as the default value
				// of the drive's My Computer namespace key.
				if ( strRet.cStr.CompareTo(INFO_DRIVE_DESCR) == 0)
				{
					infoDrivePidl = cPidl[0];
					break;
				}else{
					// continue enum;
					Marshal.FreeCoTaskMem(cPidl[0]);
				}
			}

			Marshal.FreeCoTaskMem(pchEatenPtr);

			// No item with that display name exists under My Computer.
			if (infoDrivePidl == IntPtr.Zero)
			{
				return IntPtr.Zero;
			}

			IntPtr infoSpaceDrivePidl = IntPtr.Zero;

			IntPtr driveFolderPtr = IntPtr.Zero;
			Guid iidShellFolder2 = new Guid("000214E6-0000-0000-C000-000000000046");

			if (myComputerFolder.BindToObject(infoDrivePidl, 
				IntPtr.Zero, 
				ref iidShellFolder2,
				out driveFolderPtr) != 0) 
			{
				return IntPtr.Zero;
			}

			// get a instance of this shell object
			IShellFolder driveFolder =  Marshal.GetObjectForIUnknown(driveFolderPtr) as IShellFolder;
			// The runtime callable wrapper holds its own reference, so the raw pointer's reference
			// is released at once.
			Marshal.Release(driveFolderPtr);
			if ( driveFolder == null) 
			{	
				return IntPtr.Zero;
			}


			// request the root pidl from the drive folder
			IntPtr ptrRootID = Marshal.AllocCoTaskMem(2);
			// Two zero bytes form an empty item list, meaning the folder itself; only the riid
			// matters to BindToObject here.
			Marshal.WriteInt16(ptrRootID, 0);
			Guid pPidlOut = new Guid("40DBB940-530B-4113-BF6E-D11C610AE12F");
			// With RootPIDLGuid as riid, this class's BindToObject returns a pidl in the out
			// parameter rather than an interface pointer.
			driveFolder.BindToObject(ptrRootID, IntPtr.Zero, ref pPidlOut, out infoSpaceDrivePidl);
			Marshal.FreeCoTaskMem(ptrRootID);

			Marshal.FreeCoTaskMem(infoDrivePidl);
			return infoSpaceDrivePidl;
		}

		/// <summary>
		/// Reads the tree file path stored as the Target value under HKCR\CLSID\{class
		/// GUID}\Settings\InfoSpaceDrive, where RegisterFunction puts it.
		/// </summary>
		internal static string GetDeskTopTarget()
		{
			RegistryKey infospaceSettings = null;
			RegistryKey sourceKey = Registry.ClassesRoot;
			// The key is only read. When the key is missing, OpenSubKey returns null, and so does
			// this method.
			infospaceSettings = sourceKey.OpenSubKey(@"CLSID\{" + typeof(ShellFolderImp).GUID.ToString() + @"}\" + LOCALFOLDERSETTINGS_REG+@"\"+INFO_DRIVE_KEY);
			if (infospaceSettings == null)
				return null;
			// GetValue gives null when the key exists without a Target value, and that null is
			// returned too.
			string fileName = (string)infospaceSettings.GetValue("Target");
			infospaceSettings.Close();
			return fileName;

		}

		/// <summary>
		/// Loads or reuses the tree for the absolute pidl Explorer passed to Initialize, and makes
		/// this instance point at its root. Returns false only when a registry Target is needed and
		/// missing, and throws when the tree file cannot be restored. Its one caller here,
		/// Initialize, holds rootInitLock.
		/// </summary>
		bool RootInit( IntPtr pidl){

			// One-time process setup: the collection, the shell32 version (left null when the DLL
			// file is not found), the desktop folder and RMTasks.
			if ( infoTrees == null) 
			{
				infoTrees = new InfoTreeManagerCollection();
				try{
					shell32Version = FileVersionInfo.GetVersionInfo(Environment.SystemDirectory + @"\shell32.dll");
				}catch(FileNotFoundException ){
					shell32Version = null;
				}
				// get desktop
				IntPtr pidlOld = IntPtr.Zero;
				ShellAPIs.SHGetSpecialFolderLocation(IntPtr.Zero,ShellAPIs.CSIDL.DESKTOP,out pidlOld);
				
				IntPtr iDeskTopFolderPtr;
				ShellAPIs.SHGetDesktopFolder(out iDeskTopFolderPtr);
				iDeskTopFolder = Marshal.GetObjectForIUnknown(iDeskTopFolderPtr) as IShellFolder;
				
				RMTasks.Initialize();

				// this must be changed if we use a non-HD root area
				RootPIDLGuid = new Guid("40DBB940-530B-4113-BF6E-D11C610AE12F");
			}

			// The raw bytes of the absolute pidl, without terminator, identify the tree, so the
			// same hook point opened in two windows reuses one tree.
			byte[] key = ShellFolderImp.PidlToBytes( pidl );

			// load it first from disk
			if (infoTrees[key] == null)		// use real pidl to fetch tree
			{
				// There are three ways to find the tree file. If the pidl names an existing file,
				// that file is the tree. If it names an existing folder, the registry Target is
				// used. If it has no file system path, Target is used and the name comes from the
				// address-bar display name.
				InfoTreeManager infoTree = null;
				string realpath = null;
				string folder = null;
				string name = null;

				// Fetch file system path
				StringBuilder pDisplayName = new StringBuilder(ShellAPIs.MAX_PATH);
				// SHGetPathFromIDList fails for pidls outside the file system, which sends control
				// to the virtual branch.
				if (ShellAPIs.SHGetPathFromIDList(pidl, pDisplayName) )
				{
					realpath = pDisplayName.ToString();
					if ( File.Exists( realpath ) ) 
					{
						folder = Path.GetDirectoryName(realpath);
						name = Path.GetFileName(realpath);
						infoTree = new InfoTreeManager(realpath);
						infoTree.HookUpPoint = InfoTreeManager.HookUpType.FileSysFile;
					}else if ( Directory.Exists(realpath) )
					{
						// Example: "C:\Data\Trees" gives folder "C:\Data" and name "Trees", which
						// become the tree's RootPath and root Name.
						folder = Path.GetDirectoryName(realpath);
						name = Path.GetFileName(realpath);
						string target = ShellFolderImp.GetDeskTopTarget();
						if (target == null)
							return false;
						infoTree = new InfoTreeManager(target);
						infoTree.HookUpPoint = InfoTreeManager.HookUpType.FileSysFolder;
					}
				}else{
					// Get Folder path name
					ShellAPIs.STRRET pName;
					// The STRRET is copied to unmanaged memory because StrRetToBuf takes a pointer
					// to it, along with the pidl, to read offset-type results.
					iDeskTopFolder.GetDisplayNameOf(pidl, ShellAPIs.SHGNO.FORADDRESSBAR, out pName);
					
					IntPtr strret = Marshal.AllocCoTaskMem(Marshal.SizeOf(pName));
					Marshal.StructureToPtr(pName, strret, false);
					
					ShellAPIs.StrRetToBuf(strret, pidl, pDisplayName, ShellAPIs.MAX_PATH);
					realpath = pDisplayName.ToString();
					Marshal.FreeCoTaskMem(strret);
					// Path parsing throws on display names that are not valid paths; the root is
					// then named "Root" with an empty folder.
					try{
						folder = Path.GetDirectoryName(realpath);
						name = Path.GetFileName(realpath);
					}
					catch(Exception ){ folder = ""; name= "Root"; }

					string target = ShellFolderImp.GetDeskTopTarget();
					if (target == null)
						return false;
					infoTree = new InfoTreeManager(target);
					infoTree.HookUpPoint = InfoTreeManager.HookUpType.VirtualFolder;
				}

				// load file
				if (!infoTree.RestoreInfoTree())
					throw new Exception("the infoTree file "+ infoTree.FileName + " cannot be open!");
			
				// reset the id of Root to real pidl
				infoTree.ID = key;
				// The collection key and the tree's ID are the same bytes.
				infoTrees[key] = infoTree;

				infoTree.RootPath = folder;
				infoTree.Root.Name = name;

				// The root node takes its ID from the pidl itself. SyncInitialize runs only after
				// the tree is registered and named.
				infoTree.Root.SetRootID(pidl);

				infoTree.SyncInitialize();
			}

			// set it up
			infoFolder = infoTrees[key].Root;
			// Every instance initialised at the same hook point shares one root object;
			// nodeFullPIDL is built from the same pidl key.
			this.nodeFullPIDL = InfoTreeManager.FullIDToPIDL(key);
			return true;
		}

		/// <summary>
		/// Only checks that this instance already has a folder; the pidl is not read.
		/// </summary>
		bool SubFolderInit(IntPtr pidl)
		{
			if (this.infoFolder == null)
				throw new Exception("An InfoNode from different tree");
			return true;
		}

		/// <summary>
		/// Walks the item list by the 16-bit size field at the start of each item until it reaches
		/// a zero size. Example: items of 10 and 6 bytes give i = 16, the zero at offset 16 ends
		/// the loop, and 16 bytes are copied.
		/// </summary>
		public static Byte[] PidlToBytes(IntPtr pidl)
		{
			// Returns a copy of the id list without the nullterm
			UInt16 i = 0;
			UInt16 cb = (UInt16)Marshal.ReadInt16(pidl);
			while (cb != 0)
			{
				i += cb;
				cb = (UInt16)Marshal.ReadInt16(pidl, i);
			}

			Byte[] buffer = new Byte[i];
			Marshal.Copy(pidl, buffer, 0, i);
			return buffer;
		}

		/// <summary>
		/// Copies infoID into memory from the shell allocator; withEnd appends a two-byte zero
		/// terminator, making a complete one-level pidl. Returns IntPtr.Zero if allocation or
		/// copying throws; otherwise the caller owns the block.
		/// </summary>
		public static IntPtr InfoIDToPidl(byte[] infoID, bool withEnd)
		{
			IntPtr pidl = IntPtr.Zero;
			IntPtr pTemp;
			int infoIdLength = infoID.GetLength(0);

			try{
				ShellAPIs.SHGetMalloc(out pidl);

				IMalloc iMalloc;
				Type type = Type.GetType("ValleTra.WinShell.COMInterfaces.IMalloc");
				object obj = Marshal.GetObjectForIUnknown(pidl);
				iMalloc = obj as IMalloc;

				// Example: a 12-byte ID with withEnd allocates 14 bytes, and the terminator is
				// written at offset 12.
				pTemp = iMalloc.Alloc((uint)(withEnd? infoIdLength + 2: infoIdLength));

				Marshal.ReleaseComObject(iMalloc);
				Marshal.ReleaseComObject(obj);

				// Without withEnd the block holds only the ID bytes and is not a terminated item
				// list.
				if (withEnd)
					Marshal.WriteInt16(pTemp, infoIdLength,(short)0);

				for(int i=0; i<infoID.GetLength(0); i++)
				{
					Marshal.WriteByte(pTemp,i,infoID[i]);
				}
				return pTemp;
			}catch {
				pTemp = IntPtr.Zero;
				return pTemp;
			}

		}

		/// <summary>
		/// Works like InfoIDToPidl with withEnd true, taking the bytes from the node's ID. The
		/// result is a single-item, terminated, relative pidl the caller must free.
		/// </summary>
		public static IntPtr GetPIDLFromInfoNode(InfoNode infoNode)
		{
			byte[] infoID = infoNode.ID;
			int infoIdLength = infoID.GetLength(0);

			IntPtr pidl = IntPtr.Zero;
			IntPtr pTemp;
			try{
				ShellAPIs.SHGetMalloc(out pidl);

				IMalloc iMalloc;
				Type type = Type.GetType("ValleTra.WinShell.COMInterfaces.IMalloc");
				object obj = Marshal.GetObjectForIUnknown(pidl);
				iMalloc = obj as IMalloc;

				pTemp = iMalloc.Alloc((uint)infoIdLength + 2);

				Marshal.ReleaseComObject(iMalloc);
				Marshal.ReleaseComObject(obj);

				Marshal.WriteInt16(pTemp, infoIdLength,(short)0);

				for(int i=0; i<infoNode.ID.GetLength(0); i++)
				{
					Marshal.WriteByte(pTemp,i,infoNode.ID[i]);
				}
				return pTemp;
			}catch {
				pTemp = IntPtr.Zero;
				return pTemp;
			}

		}

		/// <summary>
		/// Builds an absolute pidl by joining the IDs of the node and all its ancestors, root
		/// first, up to a node without a parent. Returns IntPtr.Zero when every ID is empty or
		/// allocation fails.
		/// </summary>
		public static IntPtr GetFullPIDLFromInfoNode(InfoNode infoNode)
		{
			InfoNode currNode= infoNode;
			int pidlLength=0;
			// This first pass only totals the lengths, so that one block can be allocated.
			while (currNode != null)
			{
				pidlLength += currNode.ID.GetLength(0);
				currNode = currNode.Parent;
			}

			if (pidlLength == 0)
				return IntPtr.Zero;

			IntPtr pidl = IntPtr.Zero;
			IntPtr pTemp;
			try{
				ShellAPIs.SHGetMalloc(out pidl);

				IMalloc iMalloc;
				Type type = Type.GetType("ValleTra.WinShell.COMInterfaces.IMalloc");
				object obj = Marshal.GetObjectForIUnknown(pidl);
				iMalloc = obj as IMalloc;

				pTemp = iMalloc.Alloc((uint)pidlLength + 2);

				Marshal.ReleaseComObject(iMalloc);
				Marshal.ReleaseComObject(obj);

				// put the last empty shellid
				Marshal.WriteInt16(pTemp, pidlLength,(short)0);
				int cFillIdx = pidlLength;

				// The block is filled from the end backwards because the walk starts at the
				// deepest node. Example: a root ID of 4 bytes and a child ID of 6 bytes give
				// pidlLength 10 and a 12-byte block, with the terminator at 10, child bytes at 4–9
				// and root bytes at 0–3.
				for(currNode = infoNode; currNode != null; currNode = currNode.Parent)
				{
					cFillIdx -= currNode.ID.GetLength(0);
					for(int i=0; i<currNode.ID.GetLength(0); i++)
					{
						Marshal.WriteByte(pTemp, cFillIdx + i, currNode.ID[i]);
					}

				}
				return pTemp;
			}catch {
				pTemp = IntPtr.Zero;
			
			}
			return pTemp;

		}

		/// <summary>
		/// Builds a block that begins with the root ID. A 16-bit size field follows, then the IDs
		/// of the nodes below the root in root-to-leaf order, then a trailing zero. Returns
		/// IntPtr.Zero when infoNode is the root or the path IDs are all empty.
		/// </summary>
		public static IntPtr ConcatenatePIDLFromInfoNode(InfoNode infoNode)
		{
			InfoNode currNode= infoNode;
			int totalPidlLength=0;
			while (currNode != infoNode.Root)
			{
				totalPidlLength += currNode.ID.GetLength(0);
				currNode = currNode.Parent;
			}

			if (totalPidlLength == 0)
				return IntPtr.Zero;


			// Example: root ID 4 bytes, path IDs of 6 and 8 bytes. That gives total 14,
			// selfRootPidlLength 16, singleRootPidlLength 10 and pidlLength 26. The root fills
			// 0–3, bytes 4–7 stay zero, 16 goes to 8–9, the 6-byte ID to 10–15, the 8-byte ID to
			// 16–23, and 24–25 stay zero.
			int selfRootPidlLength = 2 + totalPidlLength;
			int singleRootPidlLength = 2*infoNode.Root.ID.GetLength(0)+2;
			int pidlLength = singleRootPidlLength + totalPidlLength + 2;
			byte[] fullPIDL = new byte[pidlLength];

			currNode = infoNode;
			while (currNode != infoNode.Root)
			{
				totalPidlLength -= currNode.ID.GetLength(0);
				currNode.ID.CopyTo(fullPIDL,totalPidlLength+singleRootPidlLength);
				currNode = currNode.Parent;
			}
			infoNode.Root.ID.CopyTo(fullPIDL,0);
			// The size field counts its own two bytes plus the path IDs.
			BitConverter.GetBytes((ushort)selfRootPidlLength).CopyTo(fullPIDL,singleRootPidlLength-2);
			
			IntPtr pidl = IntPtr.Zero;
			IntPtr pTemp;
			try{
				ShellAPIs.SHGetMalloc(out pidl);

				IMalloc iMalloc;
				Type type = Type.GetType("ValleTra.WinShell.COMInterfaces.IMalloc");
				object obj = Marshal.GetObjectForIUnknown(pidl);
				iMalloc = obj as IMalloc;

				pTemp = iMalloc.Alloc((uint)fullPIDL.GetLength(0));

				Marshal.ReleaseComObject(iMalloc);
				Marshal.ReleaseComObject(obj);

				Marshal.Copy(fullPIDL,0,pTemp,fullPIDL.GetLength(0));

				return pTemp;
			}catch {
				pTemp = IntPtr.Zero;
			}
			return pTemp;

		}

		/// <summary>
		/// Resolves a pidl relative to this folder into a node. The item list is cut into per-item
		/// byte arrays, every item but the last selects a subfolder, and the last is looked up in
		/// the folder reached. Returns null for an empty pidl or when an intermediate folder is
		/// missing.
		/// </summary>
		public InfoNode GetInfoNodeFromPIDL(IntPtr pidl)
		{
			ArrayList pszIdStart = new ArrayList(15);
			ArrayList pszIdEnd = new ArrayList(15);
			ArrayList ids = new ArrayList(15);

			uint cPos =0;
			uint cb;
			cb = (uint)Marshal.ReadInt16(pidl, 0);
			if (cb == 0)
				return null;   // root

			// Records the start and end offsets of each item. Example: sizes 8 then 6 give items
			// [0,8) and [8,14), and cPos ends at 14.
			while(cb!=0)
			{
				cPos += cb;
				pszIdStart.Add(cPos - cb);
				pszIdEnd.Add(cPos);
				cb = (uint)Marshal.ReadInt16(pidl, (int)cPos);
			}

			byte[] idBuffer = new byte[cPos];

			Marshal.Copy(pidl, idBuffer, 0, (int)cPos);

			int i;
			byte[] idPart;
			int j;

			for (i = 0; i < pszIdStart.Count; i++)
			{
				idPart = new byte[(uint)pszIdEnd[i] - (uint)pszIdStart[i]];
				for (j = (int)(uint)pszIdStart[i]; j < (uint)pszIdEnd[i]; j++)
					idPart[j - (uint)pszIdStart[i]] = idBuffer[j];
				ids.Add(idPart);
			}

			InfoFolder infoFolderTemp = infoFolder;
			// In a root folder (no Parent), a first item that matches no subfolder is taken to
			// name the root itself, and the walk stays at this folder.
			for (i = 0; i < ids.Count - 1; i++)
			{
				infoFolderTemp = (InfoFolder)infoFolderTemp.SubFolders[(byte[])ids[i]];
				if (infoFolderTemp == null)  
					if(infoFolder.Parent==null && i==0)
						infoFolderTemp = infoFolder;
					else
						return null;  // should not be the null situation
			}

			// return the item
			InfoNode infoNode = infoFolderTemp[(byte[])ids[i]];
			// The result is whatever the reached folder's byte-array indexer returns for the last
			// item.
			return infoNode;

		}
		#endregion

		#region "Shell Interface Implementations"
		/// <summary>
		/// Gives Explorer the registered CLSID of this class.
		/// </summary>
		void IPersistFolder.GetClassID(ref Guid pClassID)
		{
			pClassID = new Guid(ShellFolderImp.INFO_CLSID_REG);
		}

		/// <summary>
		/// RootInit runs only on the first call for an instance; once infoFolder is set, later
		/// calls succeed without work. E_FAIL comes back when RootInit returns false, for example
		/// when no registry Target exists.
		/// </summary>
		long IPersistFolder.Initialize(IntPtr pidl)
		{
			// should not be called more than once
			if (this.infoFolder == null)
			{
				// Set the static variables or compare, one thread at a time, as they are shared by
				// every Explorer window of the process
				lock (rootInitLock)
				{
					if ( this.RootInit(pidl) ) { return (int)ShellAPIs.HResult.NOERROR; 
					}
				}

				return (uint)ShellAPIs.HResult.E_FAIL;	
			}
			return (int)ShellAPIs.HResult.NOERROR;
		}



		/// <summary>
		/// Matches the whole display name against this folder's children through the folder's
		/// string indexer, with no path splitting. On success it returns 0 with a single-item pidl;
		/// otherwise it returns 1 with zeroed outputs.
		/// </summary>
		uint IShellFolder.ParseDisplayName([In] IntPtr hwnd, [In] IntPtr pbc,
			[In, MarshalAs(UnmanagedType.LPWStr)] string pszDisplayName, out IntPtr pchEaten, out IntPtr ppidl, [Out] uint[] pdwAttributes)
		{
			// if allid return root area, first find the name
			ppidl = IntPtr.Zero;	
			pchEaten = IntPtr.Zero;
			InfoNode node = infoFolder[pszDisplayName];
			if (node != null)
			{
				// The attribute array is filled only when exactly one slot is passed, and it gets
				// a fixed value whatever the node's type.
				if ( pdwAttributes != null && pdwAttributes.GetLength(0)==1 ){
					pdwAttributes[0] = 134217761;
				}
				// pchEaten is given the whole input length as the count of characters eaten.
				pchEaten = (IntPtr)pszDisplayName.Length;

				ppidl = InfoTreeManager.GetPIDLFromInfoNode(node);

				return 0;
			}
			return 1;
		}
		/// <summary>
		/// Every call makes a new enumerator over this folder filtered by grfFlags, and returns it
		/// as a COM pointer.
		/// </summary>
		uint IShellFolder.EnumObjects([In] IntPtr hwnd, [In] ShellAPIs.SHCONTF grfFlags, out IntPtr enumIDList)
		{
			uint scode = 0;
			IEnumIDListImp pEnum = new IEnumIDListImp(this, (ShellAPIs.SHCONTF) grfFlags);
			enumIDList = Marshal.GetComInterfaceForObject(pEnum, typeof (IEnumIDList));
			if(enumIDList == IntPtr.Zero)
				scode = (uint)ShellAPIs.HResult.E_OUTOFMEMORY;
			return scode;
		}

		/// <summary>
		/// Answers two kinds of request. RootPIDLGuid returns a pidl, not an interface, for this
		/// tree's root; IShellFolder wraps the child folder named by pidl in a new ShellFolderImp.
		/// Any other riid gets E_NOINTERFACE.
		/// </summary>
		uint IShellFolder.BindToObject(IntPtr pidl, IntPtr pbc, ref Guid riid, out IntPtr ppv)
		{
			ppv = IntPtr.Zero;

			// request for the root pidl
			if ( riid.Equals( ShellFolderImp.RootPIDLGuid) ){
				// The pidl argument is not used for this request, and the returned memory comes
				// from the shell allocator.
				ppv = InfoTreeManager.GetFullPIDLFromInfoNode(this.infoFolder.Root);
				return 0;
			}

			if (!riid.Equals( ShellGUIDs.IID_IShellFolder ) )
			{
				return (uint)ShellAPIs.HResult.E_NOINTERFACE;								
			}

			// The node is cast to InfoFolder below, so pidl must name a folder.
			InfoNode node = InfoTreeManager.GetInfoNodeFromPIDL(pidl, infoFolder);
			if ( node == null) 
			{
				return 1;
			}

			ShellFolderImp tmp = new ShellFolderImp((InfoFolder)node, this.treeIndex);
			ppv = Marshal.GetComInterfaceForObject(tmp, typeof(IShellFolder));
			return 0;
		}

		uint IShellFolder.BindToStorage([In] IntPtr pidl, [In] IntPtr pbc, [In] ref Guid riid, out IntPtr ppv)
		{
			ppv = IntPtr.Zero;
			return (uint)ShellAPIs.HResult.E_NOTIMPL;
		}


		/// <summary>
		/// Two pidls that both fail to resolve compare equal; when only one fails, a fixed value is
		/// returned without a byte compare.
		/// </summary>
		long IShellFolder.CompareIDs([In] IntPtr lParam, [In] IntPtr pidl1, [In] IntPtr pidl2)
		{
			// return 0 if match, < 0; 1st smaller, > 0; 1st bigger

			InfoNode infoNode1 = InfoTreeManager.GetInfoNodeFromPIDL(pidl1, infoFolder);
			InfoNode infoNode2 = InfoTreeManager.GetInfoNodeFromPIDL(pidl2, infoFolder);
			if (infoNode1 == null && infoNode2 == null)
				return 0;
			if (infoNode1 == null)
				return 0xFFFF;  
			if (infoNode2 == null)
				return 1; // second bigger, so move up
			return infoNode1.CompareTo(infoNode2);		// do the byte compare

		}
		/// <summary>
		/// Creates either the folder's view or a drop target for hwndOwner. The view is kept in
		/// iShellView so SaveInfoTree can recognise it, and parentWindow is set only when the view
		/// pointer was obtained.
		/// </summary>
		uint IShellFolder.CreateViewObject([In] IntPtr hwndOwner, [In] ref Guid riid, out IntPtr ppv)
		{
			uint scode = 0;	

			parentWindow = IntPtr.Zero;
			ppv = IntPtr.Zero;

			if (riid.Equals(ShellGUIDs.IID_IShellView))
			{
				ShellViewImp pShellView = new ShellViewImp(this);
				iShellView = pShellView;

				ppv = Marshal.GetComInterfaceForObject(iShellView, typeof (IShellView));
				if (ppv == IntPtr.Zero)
					scode = (uint)ShellAPIs.HResult.E_OUTOFMEMORY;
				else
					this.parentWindow = hwndOwner;

			}
			else if (riid.Equals(ShellGUIDs.IID_IDropTarget))
			{
				// The drop target is registered with OLE on the owner window as well as returned
				// to the caller.
				IDropTargetImp pDropTarget = new IDropTargetImp(this);
				ShellAPIs.RegisterDragDrop(hwndOwner, pDropTarget);
				ppv = Marshal.GetComInterfaceForObject(pDropTarget, typeof (ValleTra.WinShell.COMInterfaces.IDropTarget));
				if(ppv == IntPtr.Zero)
					scode = (uint)ShellAPIs.HResult.E_OUTOFMEMORY;
			}
			else
			{
				scode = (uint)ShellAPIs.HResult.E_NOTIMPL;
			}
			return scode;
		}

		/// <summary>
		/// With cidl 0 it reports the attributes of this folder itself. Otherwise it starts from
		/// all bits set and ANDs in each item's set, so only attributes shared by every item
		/// remain. Example: one folder item and one leaf leave CANCOPY, CANDELETE, CANMOVE and
		/// CANRENAME. An item that does not resolve sets E_INVALIDARG, but the loop goes on.
		/// </summary>
		uint IShellFolder.GetAttributesOf([In] uint cidl, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] apidl, [In, Out] ref ShellAPIs.SFGAO rgfInOut)
		{
			rgfInOut = (ShellAPIs.SFGAO)0xFFFFFFFF;

			// asking for folder, then just return one
			if (cidl == 0 )
			{
				// root can copy out, delete, rename and be a dragDropTarget(for root), be folder, and be browsable 
				rgfInOut = ShellAPIs.SFGAO.BROWSABLE | ShellAPIs.SFGAO.CANCOPY |
					ShellAPIs.SFGAO.CANDELETE | ShellAPIs.SFGAO.CANRENAME |
					ShellAPIs.SFGAO.DROPTARGET | ShellAPIs.SFGAO.FOLDER;

				// CONTENTSMASK is added only when the folder has subfolders.
				if ( this.infoFolder.SubFolders.Count != 0)
				{
					rgfInOut |= ShellAPIs.SFGAO.CONTENTSMASK;
				}
				return 0;
			}


			uint scode = 0;
			ShellAPIs.SFGAO rgAttribute;
			for (uint i = 0; i < cidl; i++ )
			{
				InfoNode fileItem = GetInfoNodeFromPIDL(apidl[i]);
				if (fileItem == null)
					scode = (uint)ShellAPIs.HResult.E_INVALIDARG;
				else{
					if( InfoNodeType.FOLDER == (fileItem.NodeType & InfoNodeType.FOLDER) )
					{
						rgAttribute = ShellAPIs.SFGAO.BROWSABLE |
							ShellAPIs.SFGAO.CANCOPY | ShellAPIs.SFGAO.CANDELETE |
							ShellAPIs.SFGAO.CANMOVE | ShellAPIs.SFGAO.CANRENAME |
							ShellAPIs.SFGAO.DROPTARGET | ShellAPIs.SFGAO.FOLDER;

						if( ((InfoFolder)fileItem).SubFolders.Count != 0)
						{
							rgAttribute |= ShellAPIs.SFGAO.CONTENTSMASK;
						}
					}
					else
						rgAttribute = ShellAPIs.SFGAO.CANCOPY | ShellAPIs.SFGAO.CANDELETE |
							ShellAPIs.SFGAO.CANMOVE | ShellAPIs.SFGAO.CANRENAME ;
					
					rgfInOut = rgfInOut & rgAttribute;
				}
			}
			return scode;
		}

		/// <summary>
		/// Creates per-item UI objects: an icon extractor for one item, a context menu and a data
		/// object for all items, and a drop target for one folder item. Each branch resolves its
		/// pidls first, and a pidl that does not resolve gives E_INVALIDARG. Other interfaces,
		/// including IContextMenu2, IContextMenu3 and IQueryInfo, get E_NOTIMPL.
		/// </summary>
		uint IShellFolder.GetUIObjectOf([In] IntPtr hwndOwner, [In] uint cidl, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] apidl,
			[In] ref Guid riid, [In] IntPtr rgfReserved, out IntPtr ppv)			
		{
			ppv = IntPtr.Zero;

			if (cidl == 0)
				return (uint)ShellAPIs.HResult.E_INVALIDARG;

			if (riid.Equals(ShellGUIDs.IID_IExtractIcon))
			{
				// we cannot deal with this interface even the cidl is greater than 1
				if(cidl != 1){
					return (uint)ShellAPIs.HResult.E_FAIL;
				}

				InfoNode infoItem = GetInfoNodeFromPIDL(apidl[0]);
				if (infoItem == null)
					return (uint)ShellAPIs.HResult.E_INVALIDARG;

				ExtractIconImp exIcon = new ExtractIconImp(infoItem);
				ppv = Marshal.GetComInterfaceForObject(exIcon, typeof (IExtractIcon));
				return 0;
			}

			if (riid.Equals(ShellGUIDs.IID_IContextMenu))
			{

				if (cidl < 1){
					return (uint)ShellAPIs.HResult.E_FAIL;
				}

				// The node array is sized from the length of apidl, not from cidl.
				InfoNode[] nodeArray = new InfoNode[ apidl.GetLength(0)];
				InfoNode infoItemTmp;
				for(int i = 0; i< nodeArray.GetLength(0); i++)
				{
					infoItemTmp = GetInfoNodeFromPIDL(apidl[i]);
					if (infoItemTmp == null)
						return (uint)ShellAPIs.HResult.E_INVALIDARG;
					nodeArray[i] = infoItemTmp;
				}

				IContextMenuImp cxMenu = new IContextMenuImp(this, nodeArray, hwndOwner);
				ppv = Marshal.GetComInterfaceForObject(cxMenu, typeof (IContextMenu));
				return 0;
			}
			if (riid.Equals(ShellGUIDs.IID_IContextMenu2))
			{
				return (uint)ShellAPIs.HResult.E_NOTIMPL;
			}
			if (riid.Equals(ShellGUIDs.IID_IContextMenu3))
			{
				return (uint)ShellAPIs.HResult.E_NOTIMPL;
			}
			if (riid.Equals(ShellGUIDs.IID_IDataObject))
			{

				if (cidl < 1){
					return (uint)ShellAPIs.HResult.E_FAIL;
				}

				InfoNode[] nodeArray = new InfoNode[ apidl.GetLength(0)];
				InfoNode infoItemTmp;
				for(int i = 0; i< nodeArray.GetLength(0); i++)
				{
					infoItemTmp = GetInfoNodeFromPIDL(apidl[i]);
					if (infoItemTmp == null)
						return (uint)ShellAPIs.HResult.E_INVALIDARG;
					nodeArray[i] = infoItemTmp;
				}

				// The data object also receives this folder as the source of the items.
				IDataObjectImp pDataObject	= new IDataObjectImp(this.infoFolder, nodeArray);
				ppv = Marshal.GetComInterfaceForObject(pDataObject, typeof (ValleTra.WinShell.COMInterfaces.IDataObject));
				return 0;
			}
			if (riid.Equals(ShellGUIDs.IID_IQueryInfo))
			{
				return (uint)ShellAPIs.HResult.E_NOTIMPL;
			}
			if (riid.Equals(ShellGUIDs.IID_IDropTarget))
			{
				// a drop target is only given for a single folder item
				if (cidl != 1){
					return (uint)ShellAPIs.HResult.E_FAIL;
				}

				IDropTargetImp pDropTarget;
				InfoNode curNode = GetInfoNodeFromPIDL(apidl[0]);

				if( InfoNodeType.FOLDER == (curNode.NodeType & InfoNodeType.FOLDER) ){
					pDropTarget = new IDropTargetImp(new ShellFolderImp(curNode as InfoFolder));

					ppv = Marshal.GetComInterfaceForObject(pDropTarget, typeof (ValleTra.WinShell.COMInterfaces.IDropTarget));
					if(ppv == IntPtr.Zero)
						return (uint)ShellAPIs.HResult.E_OUTOFMEMORY;
					return 0;
				}
				return (uint)ShellAPIs.HResult.E_INVALIDARG;
			}

			return (uint)ShellAPIs.HResult.E_NOTIMPL;
		}

		/// <summary>
		/// Chooses between the bare name and a full path. With the in-folder flag (0x1) the node's
		/// Name is returned; without it the result is RootPath joined with the node's FilePath. A
		/// pidl that resolves to no node returns 0x80004004 with no string set.
		/// </summary>
		uint IShellFolder.GetDisplayNameOf([In] IntPtr pidl, [In] ShellAPIs.SHGNO uFlags, out ShellAPIs.STRRET pName)
		{
			// no display for pidl == 0
			
			InfoNode infoNode = this.GetInfoNodeFromPIDL(pidl);
			ShellAPIs.STRRET strRet = new ShellAPIs.STRRET();
			strRet.uType = ShellAPIs.STRRET_TYPE.STRRET_WSTR;


			if ( infoNode == null ) {
				pName = strRet;
				return 0x80004004;
			}

			// SHGDN_FORADDRESSBAR
			if (((int)uFlags & 0x4000) == 0x4000){

				// SHGDN_INFOLDER
				if (((int)uFlags & 0x1) == 0x1) {
					strRet.cStr = infoNode.Name;

				}else{
					// All three hook-up types produce the same combined path; a type outside these
					// leaves cStr unset.
					switch (infoTrees[infoNode.Root.ID].HookUpPoint)
					{
						case InfoTreeManager.HookUpType.VirtualFolder:
							strRet.cStr = Path.Combine(infoTrees[infoNode.Root.ID].RootPath,infoNode.FilePath);
							break;
						case InfoTreeManager.HookUpType.FileSysFile:
							strRet.cStr = Path.Combine(infoTrees[infoNode.Root.ID].RootPath,infoNode.FilePath);
							break;
						case InfoTreeManager.HookUpType.FileSysFolder:
							strRet.cStr = Path.Combine(infoTrees[infoNode.Root.ID].RootPath,infoNode.FilePath);
							break;
					}
				}

				pName = strRet;
				return 0;
			}

			// in explorer view
			// Windows Explorer asks for SHGDN_FORPARSING|SHGDN_INFOLDER right after enumeration time
			// it thinks this is the file system
			// and asks if we write to directory with FILE_ATTRIBUTE_DIRECTORY
			// SHGDN_FORPARSING
			if (((int)uFlags & 0x8000) == 0x8000)
			{
				// Parsing requests get the name for in-folder use and the full combined path
				// otherwise.
				if (((int)uFlags & 0x1) == 0x1) {
					strRet.cStr = infoNode.Name;
				}else{
					strRet.cStr = Path.Combine(infoTrees[infoNode.Root.ID].RootPath,infoNode.FilePath);
				}
			}else if (((int)uFlags & 0x1) == 0x1) {
				strRet.cStr = infoNode.Name;
			}else{
					
				strRet.cStr = Path.Combine(infoTrees[infoNode.Root.ID].RootPath,infoNode.FilePath);
			}
			pName = strRet;
			return 0;
		}

		/// <summary>
		/// Renames the node named by pidl, saves every tree and notifies the shell, then returns a
		/// new single-item pidl built from the renamed node. Returns E_FAIL when rename reports
		/// false.
		/// </summary>
		uint IShellFolder.SetNameOf([In] IntPtr hwnd, [In] IntPtr pidl, 
			[In, MarshalAs(UnmanagedType.LPWStr)] string pszName, 
			[In] ShellAPIs.SHGNO uFlags, 
			ref IntPtr ppidlOut)
		{
			bool bReturnToNewPIDL = true;
			// The write to ppidlOut is wrapped so that if it fails, only the return of a new pidl
			// is turned off.
			try{
				ppidlOut = IntPtr.Zero;
			}catch{
				bReturnToNewPIDL = false; 
			}

			InfoNode infonode = GetInfoNodeFromPIDL(pidl);
			bool found = infonode.rename(pszName);
			if (!found)
				return (uint)ShellAPIs.HResult.E_FAIL;

			// true means the other trees are also saved and their views told to refresh.
			this.SaveInfoTree(true);
			if ( bReturnToNewPIDL )
			ppidlOut = GetPIDLFromInfoNode(infonode);

			return 0;

		}
		#endregion

		#region "regFunctions"
		/// <summary>
		/// Runs at COM registration. It fills in the class's CLSID key, the Settings\InfoSpaceDrive
		/// Target read by GetDeskTopTarget, the ShellFolder attributes and the .ivs file type, then
		/// approves the extension and adds it under My Computer. Each of the three stages has its
		/// own try block. A failure shows a message box; a failure in the first stage also skips
		/// the rest.
		/// </summary>
		[ComRegisterFunction]
		#region ComRegisterFunction
		static void RegisterFunction(Type t)
		{
			
			// Register CLSID_ShellFolder Settings
			try
			{
				RegistryKey clsidKey = Registry.ClassesRoot.OpenSubKey("CLSID");
				RegistryKey infospaceKey = null;

				// Opened for writing. The CLSID\{GUID} key must already exist, because it is
				// opened here rather than created.
				infospaceKey = clsidKey.OpenSubKey("{" + t.GUID.ToString() + "}", true);

				// INFO_DRIVE_DESCR is also the text GetPIDLOfInfoSpaceDrive compares display names
				// against.
				infospaceKey.SetValue(DEFAULT_REG, INFO_DRIVE_DESCR);
				infospaceKey.SetValue("InfoTip", INFO_TIPS);
				RegistryKey defaultIconKey = infospaceKey.CreateSubKey(ShellFolderImp.DEFAULTICON_REG);
				defaultIconKey.SetValue(ShellFolderImp.DEFAULT_REG, DEFAULT_DRIVE_ICON);
				defaultIconKey.Close();

				// Add the CLSID
				RegistryKey subKey = infospaceKey.CreateSubKey("CLSID");
				subKey.SetValue(DEFAULT_REG, "{" + t.GUID.ToString() + "}");  // Already a GUID
				subKey.Close();

				// Namespace Context menu handlers
				// required to install properly
				RegistryKey shellexKey = infospaceKey.CreateSubKey("ShellEx");
				RegistryKey handlerKey = shellexKey.CreateSubKey("ContextMenuHandlers");
				RegistryKey nsKey = handlerKey.CreateSubKey("{40DBB940-530B-4113-BF6E-D11C610AE12C}"); // demand
				nsKey.Close();
				handlerKey.Close(); 
				shellexKey.Close();

				// LocalFolderSettings - settings key contains a subkey holding the target file
				RegistryKey localfolderKey = null;
				localfolderKey = infospaceKey.CreateSubKey(ShellFolderImp.LOCALFOLDERSETTINGS_REG);
				RegistryKey infoFSKey = localfolderKey.CreateSubKey(ShellFolderImp.INFO_DRIVE_KEY);
				
				// The tree file path comes from the static INFO_DRIVE_DIR, so assigning that field
				// before registration changes the Target.
				infoFSKey.SetValue("Target", INFO_DRIVE_DIR);
				infoFSKey.Close();
				localfolderKey.Close();

				// Set ShellFolder Attributes
				RegistryKey shellFolderKey = infospaceKey.CreateSubKey("ShellFolder");
				int dwAttributes;
				// SFGAO_HASSUBFOLDER | SFGAO_FOLDER | SFGAO_BROWSABLE | SFGAO_DROPTARGET | SFGAO_CANLINK | SFGAO_CANCOPY
				dwAttributes = unchecked((int)0xA8000105);

				// Stored as a DWORD; unchecked keeps the high bit when the constant is cast to
				// int.
				shellFolderKey.SetValue(ATTRIBUTES_REG, dwAttributes, RegistryValueKind.DWord);
				shellFolderKey.Close();				

				infospaceKey.Close();
				clsidKey.Close();

				// Register the file extension
				RegistryKey fileExtKey = null;
				// Gives .ivs files the same icon as the drive.
				fileExtKey = Registry.ClassesRoot.CreateSubKey(FILE_EXT);
				fileExtKey.SetValue(DEFAULT_REG, FILE_TYPE_IDENT);
				defaultIconKey = fileExtKey.CreateSubKey(ShellFolderImp.DEFAULTICON_REG);
				defaultIconKey.SetValue(ShellFolderImp.DEFAULT_REG, DEFAULT_DRIVE_ICON);
				defaultIconKey.Close();
				fileExtKey.Close();
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message + " 1 clsid setting");
				return;
			}
 

			// Add it to preapproved namespace extensions
			try
			{
				// This writes under HKLM; a failure here is reported but does not stop the My
				// Computer stage.
				RegistryKey preKey = Registry.LocalMachine.OpenSubKey(APPROVED_REG, true);
				preKey.SetValue("{" + t.GUID.ToString() + "}", t.FullName);
				preKey.SetValue("{40DBB940-530B-4113-BF6E-D11C610AE12C}", "InfoSpace Drive context menu shell extension");
				preKey.Close();
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message +" 2 Approved");
			}

			// Add it to My comptuer
			try{
				// The CLSID subkey under My Computer's namespace key is what makes the drive
				// appear there.
				RegistryKey mycomputerKey = Registry.LocalMachine.OpenSubKey(NAMESAPCE_MC_REG,true);
				RegistryKey mycomputerKeyCLSID = mycomputerKey.CreateSubKey(ShellFolderImp.INFO_CLSID_REG);
				mycomputerKeyCLSID.SetValue(ShellFolderImp.DEFAULT_REG, ShellFolderImp.INFO_DRIVE_DESCR);
				mycomputerKeyCLSID.Close();
				mycomputerKey.Close();
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message +" 3 Desktop");
				return;
			}

		}
		#endregion

		#region ComUnregisterFunction
		// To be run only on uninstallation.  Removes entries
		// that were created during RegisterFunction
		[ComUnregisterFunction]
		static void UnregisterFunction(Type t)
		{
			// Delete our entries
			RegistryKey clsidKey = Registry.ClassesRoot.OpenSubKey("CLSID",true);

			//Delete the clsid
			clsidKey.DeleteSubKeyTree("{" + t.GUID.ToString() + "}");

			// UnregisterFunction has no try blocks, so an exception in any step stops the removals
			// after it.
			clsidKey.Close();

			//Delete it from preaprovedKey
			RegistryKey preKey = Registry.LocalMachine.OpenSubKey(APPROVED_REG, true);
			// false makes DeleteValue ignore a value that is not there.
			preKey.DeleteValue("{" + t.GUID.ToString() + "}", false);
			preKey.Close();

			// Remove from my computer
			Registry.LocalMachine.DeleteSubKeyTree(NAMESAPCE_MC_REG+@"\{"+t.GUID.ToString()+@"}");

			// DeleteSubKeyTree throws when the key does not exist.
			Registry.ClassesRoot.DeleteSubKeyTree( FILE_EXT );
		}

		#endregion
		#endregion
	}
}
