/*
 * Holds one tree of InfoFolder nodes for a shell namespace extension, loads it from and saves it
 * to a BinaryFormatter file, and turns node IDs into shell item ID lists (PIDLs). Saving calls
 * DeParenting before serializing and ReParenting afterwards, and loading calls ReParenting on the
 * restored root, while InfoTreeBinder limits which types a file may produce. SyncInitialize starts
 * an STA thread whose hidden SyncForm listens for shell UPDATEDIR notices on the root's full PIDL
 * and reloads the tree through SyncTreeReceive unless IsInitiator marks the notice to be skipped.
 * Static helpers allocate PIDLs with the shell IMalloc, and registry members keep the Target,
 * RegUser and RegKey values under the ShellFolderImp CLSID key. InfoTreeManagerCollection looks
 * managers up by file name or by ID.
 */
using System;
using System.IO;
using System.Collections;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using ValleTra.WinShell;
using ValleTra.WinShell.COMInterfaces;
using ValleTra.InfoManager.ShellInterfaceImp;
using ValleTra.Registration;

namespace ValleTra.InfoManager
{
	/// <summary>
	/// treeRoot stays null until CreateInfoTree or RestoreInfoTree runs, and several members such
	/// as UpdateFolderCache and SaveInfoTree use it without a null check.
	/// </summary>
	public class InfoTreeManager
	{
		static readonly string version = "1.00";
		System.Threading.Thread mythread;
		string szFileName;
		string szRootPath;
		protected ArrayList browser;
		/// <summary>
		/// Root ID of this tree; RestoreInfoTree puts it back onto the new or loaded root whenever
		/// a previous root existed, and the collection matches managers by it.
		/// </summary>
		byte[] bID;
		InfoFolder treeRoot;
		/// <summary>
		/// Compared only against FileSysFile, in SyncTreeReceive, to decide which file a reload
		/// reads.
		/// </summary>
		HookUpType tHookUp;
		SyncForm syncWin;
		/// <summary>
		/// When true, SyncForm ignores the next SHNOTIFY message and resets it to false.
		/// </summary>
		bool bIsInitiator;
		ShellViewImp curView;

		/// <summary>
		/// The values are distinct bits (1, 16 and 256), not consecutive ones.
		/// </summary>
		[Flags] public enum HookUpType : uint
		{
			NoHookUp = 0x00,
			VirtualFolder = 0x01,
			FileSysFolder = 0x010,
			FileSysFile = 0x0100
		}

		public InfoTreeManager(string szFileName)
		{
			this.szFileName = szFileName;
		}

		public InfoTreeManager()
		{
			this.szFileName = null;
			this.treeRoot = null;
		}

		public string FileName
		{
			get{return szFileName;}
			set{szFileName = value;}
		}

		public byte[] ID
		{
			get {return bID;}
			set
			{
				// An empty array is ignored and keeps the current ID, and a null value throws on
				// the Length read. Non-empty values are copied, so later changes to the caller's
				// array do not reach bID.
				if (value.Length == 0) return;
				bID = new byte[value.Length];
				for (int x=0; x<value.Length; x++)
					bID[x] = value[x];
			}
		}

		public HookUpType HookUpPoint
		{
			get {return tHookUp;}
			set {tHookUp = value;}
		}

		public InfoFolder Root
		{
			get {return treeRoot;}
		}

		public string RootPath
		{
			get{return szRootPath;}
			set{szRootPath = value;}
		}

		/// <summary>
		/// Replaces any current tree with an empty root named sName and returns SetRoot's result.
		/// </summary>
		public bool CreateInfoTree(string sName)
		{
			treeRoot = new InfoFolder(null, sName);
			return treeRoot.SetRoot();
		}

		/// <summary>
		/// Returns true with a fresh empty root when the file does not exist, false with a fresh
		/// root when the file cannot be opened or deserialized, and true with the loaded tree
		/// otherwise. When a root already existed, a fresh root reuses its name and bID.
		/// </summary>
		public bool RestoreInfoTree()
		{	
			if (File.Exists(szFileName) == false)
			{
				if (Root != null)
				{
					treeRoot = new InfoFolder(null, Root.Name);
					treeRoot.SetRoot();
					treeRoot.SetRootID(bID);
				}
				else
				{
					treeRoot = new InfoFolder(null, "root");
					treeRoot.SetRoot();
				}
				return true;
			}

			Stream TestFileStream;
			try 
			{
				TestFileStream = File.Open(szFileName, FileMode.Open, FileAccess.Read);
			}
			catch (Exception)
			{
				if (Root != null)
				{
					treeRoot = new InfoFolder(null, Root.Name);
					treeRoot.SetRoot();
					treeRoot.SetRootID(bID);
				}
				else
				{
					treeRoot = new InfoFolder(null, "root");
					treeRoot.SetRoot();
				}
				return false;
			}
			
			BinaryFormatter deSerializeBinFormatter = new BinaryFormatter();
			deSerializeBinFormatter.Binder = new InfoTreeBinder();
			if (Root != null)
			{
				// The name is saved before Deserialize replaces treeRoot, so the loaded tree keeps
				// the current root's name and ID rather than those stored in the file.
				string s = Root.Name;
				
				try 
				{
					treeRoot = (InfoFolder) deSerializeBinFormatter.Deserialize(TestFileStream);
				}
				catch
				{
					// Only a reload over an existing root shows this message; a failed first load
					// returns false silently.
					MessageBox.Show("Incompatible file format", "InfoSpace Drive", MessageBoxButtons.OK, MessageBoxIcon.Hand);

					if (Root != null)
					{
						treeRoot = new InfoFolder(null, Root.Name);
						treeRoot.SetRoot();
						treeRoot.SetRootID(bID);
					}
					else
					{
						treeRoot = new InfoFolder(null, "root");
						treeRoot.SetRoot();
					}

					TestFileStream.Close();
					TestFileStream.Dispose();
					GC.WaitForPendingFinalizers();
					return false;
				}
				treeRoot.Name = s;
				treeRoot.SetRootID(bID);
			}
			else
			{
				try 
				{
					treeRoot = (InfoFolder) deSerializeBinFormatter.Deserialize(TestFileStream);
				}
				catch
				{
					if (Root != null)
					{
						treeRoot = new InfoFolder(null, Root.Name);
						treeRoot.SetRoot();
						treeRoot.SetRootID(bID);
					}
					else
					{
						treeRoot = new InfoFolder(null, "root");
						treeRoot.SetRoot();
					}
					TestFileStream.Close();
					TestFileStream.Dispose();
					GC.WaitForPendingFinalizers();

					return false;
				}
			}
			
			TestFileStream.Close();
			TestFileStream.Dispose();
			GC.WaitForPendingFinalizers();

			// The restored root is detached from any parent before ReParenting runs, matching the
			// DeParenting done before serializing in SaveInfoTree.
			treeRoot.Parent = null;
			treeRoot.ReParenting();
			return true;
		}

		/// <summary>
		/// Writes to a temporary file and copies it over szFileName only after serializing
		/// succeeds, so a failed serialization leaves the old file untouched. Once serializing has
		/// started, ReParenting follows on success, after a serialize failure and in the finally
		/// block after the copy.
		/// </summary>
		public bool SaveInfoTree()
		{
            Stream TestFileStream;
			string tmpfn;
			try 
			{
				tmpfn = Path.GetTempFileName();
				TestFileStream = File.Open(tmpfn,  FileMode.Create, FileAccess.Write);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
				return false;
			}
			
			BinaryFormatter bfSerialize = new BinaryFormatter();
			treeRoot.DeParenting();
			try 
			{
				bfSerialize.Serialize(TestFileStream, treeRoot);
			}
			catch(Exception)
			{
				TestFileStream.Close();
				File.Delete(tmpfn);
				treeRoot.ReParenting();
				return false;
			}
			
			TestFileStream.Close();
			try 
			{
				// Overwrites an existing target. Only IOException is reported here, while the
				// finally block deletes the temp file and re-parents the tree on every exit.
				File.Copy(tmpfn, szFileName, true);
			}
			catch (IOException iEx)
			{
				MessageBox.Show(iEx.Message);
				return false;
			}
			finally 
			{
				File.Delete(tmpfn);
				treeRoot.ReParenting();
			}
			return true;
		}
		
		/// <summary>
		/// Changes FileName for later saves as well, unlike ExportFile, which restores it.
		/// </summary>
		public bool SaveInfoTree(string szFileName)
		{
			this.szFileName = szFileName;
			return SaveInfoTree();
		}

		/// <summary>
		/// Saves only when both a tree and a file name exist; a second call does nothing because
		/// treeRoot is then null.
		/// </summary>
		public void Close()
		{
			if (treeRoot != null)
			{
				if (szFileName != null)
					SaveInfoTree();

				szFileName = null;
				treeRoot = null;
			}
		}

		internal class SyncForm : Form
		{
			internal uint hChangeNotify;
			internal InfoTreeManager tm;

			public SyncForm(InfoTreeManager tm, ShellAPIs.WM msg)
			{
				this.tm = tm;

				// CreateControl makes the window handle exist, since Handle is passed to
				// SetWindowPos and SHChangeNotifyRegister.
				CreateControl();
				ShellAPIs.SetWindowPos(Handle, 0, 0, 0, 100, 100, (uint)(ShellAPIs.SWP.ASYNCWINDOWPOS | ShellAPIs.SWP.NOACTIVATE | ShellAPIs.SWP.NOSIZE));
				
				ShellAPIs.SHChangeNotifyEntry ntr = new ShellAPIs.SHChangeNotifyEntry();
				// Watches the root's full PIDL recursively, so tm.Root must be set before
				// SyncInitialize creates this form.
				ntr.pIdl = InfoTreeManager.GetFullPIDLFromInfoNode(tm.Root);
				ntr.Recursively = true;
                
				// Only UPDATEDIR events are requested; the returned registration handle is kept in
				// hChangeNotify.
				hChangeNotify = ShellAPIs.SHChangeNotifyRegister(Handle, ShellAPIs.SHCNRF.InterruptLevel | ShellAPIs.SHCNRF.ShellLevel, ShellAPIs.SHCNE.UPDATEDIR, msg, 1, ref ntr);
			}

			protected override void WndProc(ref Message m)
			{
                int msg = m.Msg;
				if (msg == (uint)ShellAPIs.WM.SHNOTIFY)
				{
					// A notice marked by the flag is skipped once, and the flag is cleared so the
					// next notice reloads the tree.
					if (tm.IsInitiator)
					{
						tm.IsInitiator = false;
						return;
					}
					tm.SyncTreeReceive();
					return;
				}
				
				base.WndProc (ref m);
			}
		}

		public bool IsInitiator
		{
			get {return bIsInitiator;}
			set {bIsInitiator = value;}
		}

		/// <summary>
		/// baseID and Saving share the value 0.
		/// </summary>
		public enum SyncMsg: uint
		{
			baseID = 0,
			Saving = 0,
			Importing = 1,
		}

		/// <summary>
		/// Runs on the STA thread: the form is created here so its window belongs to this thread,
		/// and Application.Run keeps a message loop going so WndProc receives notices.
		/// </summary>
		private static void ThreadFunc(Object obj)
		{
			InfoTreeManager tm = obj as InfoTreeManager;
			
			tm.syncWin = new SyncForm(tm, ShellAPIs.WM.SHNOTIFY);
			tm.syncWin.Hide();
			
			Application.Run();
		}

		/// <summary>
		/// Call only after a root exists, since SyncForm reads tm.Root; syncWin is assigned on the
		/// new thread, possibly after this method returns.
		/// </summary>
		public void SyncInitialize()
		{
			mythread = new System.Threading.Thread( new System.Threading.ParameterizedThreadStart(ThreadFunc));
			mythread.SetApartmentState(System.Threading.ApartmentState.STA);
			mythread.Start(this);
		}

		public void SyncTreeReceive()
		{
			// an .ivs hook-up keeps its own file; the others follow the registry Target
			if (tHookUp != HookUpType.FileSysFile)
				szFileName = ShellFolderImp.GetDeskTopTarget();
			RestoreInfoTree();

			if(CurrentView != null)
			{
				// PostMessage queues the command for the view's thread and does not wait for it to
				// be handled.
				ShellAPIs.PostMessage(CurrentView.Handle, ShellAPIs.WM.COMMAND, (IntPtr)25600, IntPtr.Zero);
			}
		}

		public void SyncTreeRequest()
		{
		}

		public ShellViewImp CurrentView
		{
			get{return curView;}
			set{curView = value;}
		}

		/// <summary>
		/// Walks folderFullPIDL from the byte after the root ID, reads each item's size from its
		/// first two bytes (low byte first) and uses the whole item, size field included, as the
		/// SubFolders key. Returns the deepest folder found; changed is true only when an item has
		/// no matching subfolder. Example: with a 20-byte root ID and bytes 20 and 21 equal to 18
		/// and 0, bytes 20 to 37 are looked up under the root and the walk continues at byte 38.
		/// </summary>
		public InfoFolder UpdateFolderCache(byte[] folderFullPIDL, out bool changed)
		{
			InfoFolder folder, prevFolder, rootFolder;
			int index;

			rootFolder = Root;
			index = Root.ID.GetLength(0);

			prevFolder  = rootFolder;
			
			// A zero size, or fewer than two bytes left, ends the walk at once.
			int idSize = index + 1 < folderFullPIDL.GetLength(0) ? (int)(folderFullPIDL[index] + 256 * folderFullPIDL[index+1]) : 0;
			while (idSize != 0 && index < folderFullPIDL.GetLength(0))
			{
				byte[] tmp = new byte[idSize];
				System.Buffer.BlockCopy(folderFullPIDL, index, tmp, 0, idSize);
				folder = (InfoFolder)prevFolder.SubFolders[tmp];
				if (folder == null)
				{
					changed = true;
					return prevFolder;
				}
				prevFolder = folder;
				index += idSize;
				idSize = index + 1 < folderFullPIDL.GetLength(0) ? (int)(folderFullPIDL[index] + 256 * folderFullPIDL[index+1]) : 0;
			}
			changed = false;
			return prevFolder;
		}

		/// <summary>
		/// Saves under fn and then restores FileName; the save result is discarded.
		/// </summary>
		public void ExportFile(string fn)
		{
			string tmp = szFileName;
			szFileName = fn;
			
			SaveInfoTree();
			szFileName = tmp;
		}

		/// <summary>
		/// Writes fn to the registry Target value before loading, so a registry failure leaves the
		/// current tree as it was. After the reload, the shell is told of UPDATEDIR with flush on
		/// this tree's ID.
		/// </summary>
		public bool ImportFile(string fn)
		{
			RegistryKey rk;
			try
			{
				rk = Registry.ClassesRoot.OpenSubKey("CLSID\\{" + typeof(ShellFolderImp).GUID.ToString() + "}\\" + ShellFolderImp.LOCALFOLDERSETTINGS_REG + "\\" + ShellFolderImp.INFO_DRIVE_KEY, true);
				rk.SetValue("Target", fn);
				rk.Close();
			}
			catch
			{
				MessageBox.Show("Access Windows registry", "ValleTra Drive", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return false;
			}

			szFileName = fn;
			RestoreInfoTree();
			
			// this.ID with a zero terminator, allocated through the shell IMalloc and freed right
			// after the notify call.
			IntPtr pidl = InfoIDToPidl(this.ID, true);

			ShellAPIs.SHChangeNotify(ShellAPIs.HChangeNotifyEventID.SHCNE_UPDATEDIR, ShellAPIs.HChangeNotifyFlags.SHCNF_FLUSH, pidl, IntPtr.Zero);
			Marshal.FreeCoTaskMem(pidl);

			return true;
		}

		public void ChangeNotification(SyncMsg syncMsg)
		{
			ChangeNotification(syncMsg, true);
		}

		public void ChangeNotification(SyncMsg syncMsg, bool except)
		{
			switch(syncMsg)
			{
				case SyncMsg.Saving:
				{
					break;
				}
				case SyncMsg.Importing:
				{
					break;
				}
			}
		}

		private void UpdateTree()
		{
			RestoreInfoTree();
		}

		/// <summary>
		/// Adds up the leading size of each item until it reads a zero size, so the result holds
		/// all items but not the 2-byte terminator. Example: items of 14 and 20 bytes give a
		/// 34-byte array.
		/// </summary>
		public static byte[] PidlToBytes(IntPtr pidl)
		{
			ushort retValue = 0;
			ushort cb = (ushort)Marshal.ReadInt16(pidl);
			while (cb != 0)
			{
				retValue += cb;
				cb = (ushort)Marshal.ReadInt16(pidl, retValue);
			}
			byte [] bytes = new byte[retValue];
			Marshal.Copy(pidl, bytes, 0, retValue);
			return bytes;	
		}

		/// <summary>
		/// Appends a 2-byte terminator, which is zero because new arrays start zeroed.
		/// </summary>
		public static byte[] FullIDToPIDL(byte[] infoID)
		{
			byte[] pidl = new byte[infoID.GetLength(0) + 2];
			System.Buffer.BlockCopy(infoID, 0, pidl, 0, infoID.GetLength(0));
			
			return pidl;
		}

		/// <summary>
		/// Copies infoID into memory from the shell allocator and adds a zero ushort after it when
		/// withEnd is set; the caller owns the block. Any failure returns IntPtr.Zero.
		/// </summary>
		public static IntPtr InfoIDToPidl(byte[] infoID, bool withEnd)
		{
			IntPtr pMalloc = IntPtr.Zero, pNew;
			int idSize;

			idSize = infoID.GetLength(0);

			try
			{
				ShellAPIs.SHGetMalloc(out pMalloc);
				IMalloc iMalloc = null;
				Type tyMalloc = Type.GetType("ValleTra.WinShell.COMInterfaces.IMalloc");
				Object oMalloc = Marshal.GetObjectForIUnknown(pMalloc);
				iMalloc = oMalloc as IMalloc;		
				
				pNew = iMalloc.Alloc((uint)(withEnd ? idSize + 2 : idSize));
				
				Marshal.ReleaseComObject(iMalloc);
				Marshal.ReleaseComObject(oMalloc);
				if (withEnd)
					Marshal.WriteInt16(pNew, idSize, 0);
				for (int i=0; i<infoID.GetLength(0); i++)
					Marshal.WriteByte(pNew, i, infoID[i]);
				return pNew;
			}
			catch 
			{
				pNew = IntPtr.Zero;
				return pNew;
			}
		}

		/// <summary>
		/// Builds a single-item, terminated PIDL from the node's own ID only, or IntPtr.Zero on
		/// failure.
		/// </summary>
		public static IntPtr GetPIDLFromInfoNode(InfoNode infoNode)
		{
			int idSize = infoNode.ID.GetLength(0);
			IntPtr pMalloc = IntPtr.Zero, pNew;
			try
			{
				ShellAPIs.SHGetMalloc(out pMalloc);
				IMalloc iMalloc = null;
				Type tyMalloc = Type.GetType("ValleTra.WinShell.COMInterfaces.IMalloc");
				Object oMalloc = Marshal.GetObjectForIUnknown(pMalloc);
				iMalloc = oMalloc as IMalloc;		
				
				pNew = iMalloc.Alloc((uint)idSize + 2);
				
				Marshal.ReleaseComObject(iMalloc);
				Marshal.ReleaseComObject(oMalloc);
				Marshal.WriteInt16(pNew, idSize, 0);
				for (int i=0; i<infoNode.ID.GetLength(0); i++)
					Marshal.WriteByte(pNew, i, infoNode.ID[i]);
			}
			catch 
			{
				pNew = IntPtr.Zero;
			}
			
			return pNew;
		}

		/// <summary>
		/// Builds a PIDL from the IDs of the node and each ancestor, root first: lengths are summed
		/// going up, then a second walk writes each ID ending where the previous one started.
		/// Example: root 20, folder 18 and item 16 bytes give 54 bytes with the terminator at 54;
		/// the item goes to 38, the folder to 20 and the root to 0.
		/// </summary>
		public static IntPtr GetFullPIDLFromInfoNode(InfoNode infoNode)
		{
			InfoNode	node = infoNode;
			int			byteSize = 0;
			
			while (node != null)
			{
				byteSize += node.ID.GetLength(0);
				node = node.Parent;
			}

			// A chain whose IDs are all empty yields IntPtr.Zero rather than a bare terminator.
			if (byteSize == 0)
				return IntPtr.Zero;

			IntPtr pNew;
			try
			{
				IntPtr pMalloc = IntPtr.Zero;
				ShellAPIs.SHGetMalloc(out pMalloc);
				IMalloc iMalloc = null;
				Type tyMalloc = Type.GetType("ValleTra.WinShell.COMInterfaces.IMalloc");
				Object oMalloc = Marshal.GetObjectForIUnknown(pMalloc);
				iMalloc = oMalloc as IMalloc;		
				
				pNew = iMalloc.Alloc((uint)byteSize + 2);
				
				Marshal.ReleaseComObject(iMalloc);
				Marshal.ReleaseComObject(oMalloc);
				Marshal.WriteInt16(pNew, byteSize, 0);

				node = infoNode;
				while (node != null)
				{
					byteSize -= node.ID.GetLength(0);
					for (int i = 0; i < node.ID.GetLength(0); i++)
						Marshal.WriteByte(pNew, byteSize + i, node.ID[i]);
					
					node = node.Parent;
				}
			}
			catch 
			{
				pNew = IntPtr.Zero;
			}
			
			return pNew;
		}

        // concatenate infoID-s to get full PIDL-s
		public static IntPtr ConcatenatePIDLFromInfoNode(InfoNode infoNode)
		{
			// Puts the root ID at offset 0, a ushort equal to 2 plus the below-root length just
			// before eoDrivePIDL, and the below-root IDs from eoDrivePIDL, ending with two zero
			// bytes. Example: root 20, folder 18 and item 16 bytes give byteSize 34, eoDesktopPIDL
			// 36, eoDrivePIDL 42 and a 78-byte array, with the root at 0, zeros at 20 to 39, 36 at
			// 40, the folder at 42, the item at 60 and zeros at 76. The root node itself gives
			// IntPtr.Zero.
			InfoNode node = infoNode;
			int byteSize = 0;
			while (node != infoNode.Root)
			{
				byteSize += node.ID.GetLength(0);
				node = node.Parent;
			}

			if (byteSize == 0)
				return IntPtr.Zero;

			int eoDesktopPIDL = 2 + byteSize;
			int eoDrivePIDL = 2 * infoNode.Root.ID.GetLength(0) + 2;
			
			byte[] pNew = new byte[eoDrivePIDL + byteSize + 2];

			node = infoNode;
			while (node != infoNode.Root)
			{
				byteSize -= node.ID.GetLength(0);
				node.ID.CopyTo(pNew, byteSize + eoDrivePIDL);
				node = node.Parent;
			}
			// Concatenate Desktop and "Drive" PIDL-s
			infoNode.Root.ID.CopyTo(pNew, 0);
			// BitConverter writes the ushort in the machine's byte order.
			BitConverter.GetBytes((ushort)eoDesktopPIDL).CopyTo(pNew,eoDrivePIDL-2);

			IntPtr pMalloc = IntPtr.Zero, retIntPtr;
			try
			{
				ShellAPIs.SHGetMalloc(out pMalloc);
				IMalloc iMalloc = null;
				Type tyMalloc = Type.GetType("ValleTra.WinShell.COMInterfaces.IMalloc");
				Object oMalloc = Marshal.GetObjectForIUnknown(pMalloc);
				iMalloc = oMalloc as IMalloc;		
				
				retIntPtr = iMalloc.Alloc((uint)pNew.GetLength(0));
				
				Marshal.ReleaseComObject(iMalloc);
				Marshal.ReleaseComObject(oMalloc);

				Marshal.Copy(pNew, 0, retIntPtr, pNew.GetLength(0));
			}
			catch 
			{
				retIntPtr = IntPtr.Zero;
			}
			
			return retIntPtr;
		}

		/// <summary>
		/// Two nulls count as equal; a single null does not.
		/// </summary>
		public static bool ByteContentEqual(byte[] a, byte[] b)
		{
			if (a == null && b == null) return true;
			if (a == null || b == null) return false;
			if (a.GetLength(0) != b.GetLength(0)) return false;
			for (int x=0; x < a.GetLength(0); x++)
				if (a[x] != b[x]) return false;

			return true;
		}

		/// <summary>
		/// Splits pidl into its items and resolves them against parent. An empty pidl returns
		/// parent.Root, and a first item matching parent itself returns parent but throws if more
		/// items follow. Otherwise each item but the last selects a subfolder, returning null when
		/// one is missing, and the last item goes to that folder's byte[] indexer.
		/// </summary>
		public static InfoNode GetInfoNodeFromPIDL(IntPtr pidl, InfoFolder parent)
		{
			// First decompress the pidl -seems we have no other choice
			ArrayList beginsAt = new ArrayList(15);
			ArrayList endsAt = new ArrayList(15);
			
			// and the ids
			ArrayList idList = new ArrayList(15);

			uint byteCount = 0;

			ushort cb = (ushort)Marshal.ReadInt16(pidl);
			if (cb == 0)
				return parent.Root;
			while (cb != 0)
			{
				// beginsAt and endsAt hold boxed uint offsets, so later reads unbox them as uint
				// before any cast to int.
				byteCount += cb;
				beginsAt.Add(byteCount - cb);
				endsAt.Add(byteCount);
				cb = (ushort)Marshal.ReadInt16(pidl, (int)byteCount);
			}

			byte [] bytes = new byte[(int)byteCount];
			Marshal.Copy(pidl, bytes, 0, (int)byteCount);
			
			// Separates the PIDL into infoIDs
			for (int x=0; x < beginsAt.Count; x++)
			{
				byte[] tmp = (byte[])new byte[(uint)endsAt[x]-(uint)beginsAt[x]];
				for (int j = (int)(uint)beginsAt[x]; j < (int)(uint)endsAt[x]; j++)
					tmp[j-(uint)beginsAt[x]] = bytes[j];
				idList.Add(tmp);
			}

			InfoFolder tmpFolder = (InfoFolder)parent;
			if (tmpFolder.HasID((byte[])idList[0]))
			{
				if (idList.Count > 1)
					throw new Exception("InfoTree::GetInfoNodeFromPIDL exception");
				return tmpFolder;
			}
			int i;
			for (i=0; i < idList.Count - 1; i++)
			{
				tmpFolder = (InfoFolder)tmpFolder.SubFolders[(byte[])idList[i]];
				if (tmpFolder == null)
					return null;
			}

			return tmpFolder[(byte[])idList[i]];
		}

		/// <summary>
		/// A missing key or any error reads as an empty string, and a failed write is ignored.
		/// </summary>
		public static string RegUser
		{
			get
			{
				string tmp = "";
				try 
				{
					RegistryKey mk = Registry.ClassesRoot.OpenSubKey("CLSID\\{" + typeof(ShellFolderImp).GUID.ToString() + "}\\" + ShellFolderImp.LOCALFOLDERSETTINGS_REG, true);
					tmp = (string)mk.GetValue("RegUser", "");
				}
				catch
				{
					return "";
				}
				return tmp;
			}
			set
			{
				try 
				{
					RegistryKey mk = Registry.ClassesRoot.OpenSubKey("CLSID\\{" + typeof(ShellFolderImp).GUID.ToString() + "}\\" + ShellFolderImp.LOCALFOLDERSETTINGS_REG, true);
					mk.SetValue("RegUser", value);
				}
				catch
				{ 
				}
			}
		}

		public static string RegKey
		{
			get
			{
				string tmp = "";
				try 
				{
					RegistryKey mk = Registry.ClassesRoot.OpenSubKey("CLSID\\{" + typeof(ShellFolderImp).GUID.ToString() + "}\\" + ShellFolderImp.LOCALFOLDERSETTINGS_REG, true);
					tmp = (string)mk.GetValue("RegKey", "");
				}
				catch
				{
					return "";
				}
				return tmp;
			}
			set
			{
				try 
				{
					RegistryKey mk = Registry.ClassesRoot.OpenSubKey("CLSID\\{" + typeof(ShellFolderImp).GUID.ToString() + "}\\" + ShellFolderImp.LOCALFOLDERSETTINGS_REG, true);
					mk.SetValue("RegKey", value);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Both values must be non-empty before KeyMonitor.AuthKey is asked.
		/// </summary>
		public static bool Registered()
		{
			string regKey = RegKey;
			string regUser = RegUser;
			if (regKey == String.Empty || regUser == String.Empty) return false;
			return KeyMonitor.AuthKey(regKey, regUser);
		}

		public static int MaxLevel
		{
			// Evaluates to 2 + 1 - 1 = 2.
			get {return (int)Math.Pow(2,1) + (int)Math.Pow(1,2) - 1;}
		}

		/// <summary>
		/// Stores the pair in the registry only when AuthKey accepts it; a failed store goes
		/// unreported because the setters ignore errors.
		/// </summary>
		public static bool Register(string regUser, string regKey)
		{
			RegBox rb = new RegBox(false);
			bool authKey = KeyMonitor.AuthKey(regKey, regUser);
			if (authKey == true)
			{
				RegKey = regKey;
				RegUser = regUser;
			}
			return authKey;
		}
	}

	/// <summary>
	/// Lets BinaryFormatter make only the types that a tree file or a copied subtree holds.
	/// </summary>
	internal class InfoTreeBinder : SerializationBinder
	{
		static readonly Type[] types = {typeof(InfoFolder), typeof(InfoItem), typeof(InfoNodeCollection), typeof(InfoContent),
			typeof(InfoNodeType), typeof(InfoNode.InfoSpaceEventHandler), typeof(ArrayList)};

		/// <summary>
		/// Matches on the full type name only and ignores assemblyName. Any other type throws
		/// SerializationException, which RestoreInfoTree's catch turns into a fresh root.
		/// </summary>
		public override Type BindToType(string assemblyName, string typeName)
		{
			foreach (Type type in types)
				if (type.FullName == typeName)
					return type;
			throw new SerializationException("Incompatible type " + typeName);
		}
	}

	/// <summary>
	/// An ArrayList of InfoTreeManager, searched by object, by FileName (ignoring case) or by ID
	/// bytes.
	/// </summary>
	internal class InfoTreeManagerCollection: IEnumerable
	{
		ArrayList items;

		public InfoTreeManagerCollection()
		{
			items = new ArrayList(5);
		}
 
		public int Count
		{
			get{return items.Count;}
		}

		internal int Capacity
		{
			get {return items.Capacity;}
			set {items.Capacity = value;}
		}

		public int Add(InfoTreeManager value)
		{
			return items.Add(value);
		}
    
		public void Clear()
		{
			items.Clear();
		}

		public bool Contains(InfoTreeManager value)
		{
			return (items.Contains(value));
		}

		public bool Contains(string name)
		{
			for (int i=0; i<items.Count; i++)
				if (string.Compare(((InfoTreeManager)items[i]).FileName, name, true) == 0)
					return true;
			return false;
		}

		public bool Contains(byte[] bPidl)
		{
			for (int i=0; i<items.Count; i++)
				if (InfoTreeManager.ByteContentEqual(((InfoTreeManager)items[i]).ID, bPidl))
					return true;
			return false;
		}

		public int IndexOf(InfoTreeManager value)
		{
			return items.IndexOf(value);
		}

		public int IndexOf(string name)
		{
			for (int i=0; i<items.Count; i++)
				if (string.Compare(((InfoTreeManager)items[i]).FileName, name, true) == 0)
					return i;
			return -1;
		}

		/// <summary>
		/// Matches like ByteContentEqual, except that a null bPidl finds nothing and managers whose
		/// ID is null are skipped.
		/// </summary>
		public int IndexOf(byte[] bPidl)
		{
			if (bPidl == null) return -1;

			for (int i=0; i<items.Count; i++)
			{
				byte[] tmp = ((InfoTreeManager)items[i]).ID;
				if (tmp != null && tmp.Length == bPidl.Length)
				{
					bool found = true;
					for (int j=0; j<tmp.Length; j++)
						if (tmp[j] != bPidl[j])
						{
							found = false;
							break;
						}
					if (found)
						return i;
				}
			}
			return -1;
		}

		public void Insert(int index, InfoTreeManager value)
		{
			items.Insert(index, value);
		}
 
		public bool IsFixedSize
		{
			get{return items.IsFixedSize;}
		}

		public bool IsReadOnly
		{
			get{return items.IsReadOnly;}
		}

		public void Remove(InfoTreeManager value)
		{
			items.Remove(value);
		}

		public void Remove(string name)
		{
			int i = IndexOf(name);
			if (i > -1)
				RemoveAt(i);
		}

		public void RemoveAt(int index)
		{
			items.RemoveAt(index);
		}
 
		public InfoTreeManager this[int index]
		{
			get
			{
				// An out-of-range index reads as null, while the setter still throws for one.
				try {return (InfoTreeManager)items[index];}
				catch (ArgumentOutOfRangeException) {return null;}
			}
			set {items[index] = value;}
		}

		public InfoTreeManager this[string name]
		{
			get
			{
				int i = IndexOf(name);
				if (i>-1)
					return items[i] as InfoTreeManager;
				else
					return null;
			}
			set
			{
				// Setting an unknown name does nothing.
				int i = IndexOf(name);
				if (i>-1)
					items[i] = value;
			}
		}

		public InfoTreeManager this[byte[] infoID]
		{
			get
			{
				int i = IndexOf(infoID);
				if (i>-1)
					return items[i] as InfoTreeManager;
				else
					return null;
			}
			set
			{
				// Adds value only when no manager has infoID and never replaces one. infoID is not
				// written onto value, so value is found later only by its own ID.
				if (IndexOf(infoID) == -1)
					items.Add(value);
			}
		}
		
		// Interface implementation for foreach capability
		public IEnumerator GetEnumerator()
		{
			return items.GetEnumerator();
		}
	}
}
