/*
 * Builds and runs the shell context menu for an info folder, either for the folder background or
 * for a selection of info nodes. QueryContextMenu inserts items whose command ids are idCmdFirst
 * plus an RMTaskID value, and reports the largest task value plus one as the count. InvokeCommand
 * recovers that task value from a numeric offset or a verb string and hands it to
 * RMTasks.ProcessCmd. GetCommandString maps the same offsets to verb and help text. The internal
 * constructors set the folder, nodes and owner window for an in-process menu, while
 * IShellExtInit.Initialize sets them when the shell creates the handler, and the COM register and
 * unregister functions write and remove its registry entries.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

using System.Windows.Forms;
using System.Drawing;

using ValleTra.InfoManager;
using ValleTra.WinShell;
using static ValleTra.WinShell.ShellAPIs;
using ValleTra.WinShell.COMInterfaces;
using Microsoft.Win32;

namespace ValleTra.InfoManager.ShellInterfaceImp
{
	[ComVisible(true), Guid("40DBB940-530B-4113-BF6E-D11C610AE12C")]
	public class IContextMenuImp : IContextMenu, IShellExtInit
	{
		/// <summary>
		/// Same value as the Guid attribute on the class, without braces.
		/// </summary>
		public const string szContextMenuHandler = "40DBB940-530B-4113-BF6E-D11C610AE12C";

		/// <summary>
		/// Null means the menu is for the folder background, and non-null means it is for these
		/// selected nodes; QueryContextMenu branches on this throughout.
		/// </summary>
		InfoNode[] infoNodes;
		/// <summary>
		/// Owner window passed on to RMTasks.ProcessCmd when a command runs.
		/// </summary>
		IntPtr hWnd;
		ShellFolderImp iShellFolder;

		/// <summary>
		/// Packs severity into bit 31, facility into bits 16–30 and the code into the low bits;
		/// with severity and facility 0, MAKE_HRESULT(0, 0, 9) is simply 9, a success value
		/// carrying the command count.
		/// </summary>
		static uint MAKE_HRESULT(uint sev, uint fac, uint code)
		{
			return (((sev) << 31) | ((fac) << 16) | ((code)));
		}

		/// <summary>
		/// A command pointer whose bits above the low 16 are zero holds a numeric command offset,
		/// and anything higher is taken as a pointer to a verb string; for example 0x0003 is an
		/// offset, while 0x00A41230 shifts to 0xA4 and counts as a verb.
		/// </summary>
		public static bool ViaVerb(IntPtr ptr)
		{
			return (((long)ptr >> 16) != 0);
		}

		/// <summary>
		/// Returns the low 16 bits as the command offset, or 0 for a verb pointer, so 0 also stands
		/// for "no numeric id" in InvokeCommand.
		/// </summary>
		public static uint CmdID(IntPtr ptr)
		{
			if (ViaVerb(ptr))
				return 0;
			else
				return (uint)(int)ptr & 0xFFFF;
		}

		/// <summary>
		/// Set only by IShellExtInit.Initialize, and it keeps the node items out of
		/// QueryContextMenu for a handler created by the shell.
		/// </summary>
		bool fromShellExInit = false;

		public IContextMenuImp()
		{
		}

		/// <summary>
		/// When true, the Copy, Paste, Delete and Rename items get bitmaps drawn from project
		/// resources.
		/// </summary>
		bool withBitmap;

		internal IContextMenuImp(ShellFolderImp iShellFolder, InfoNode[] nodes, IntPtr hwndOwner)
		{
			infoNodes = nodes;
			hWnd = hwndOwner;
			this.iShellFolder = iShellFolder;
			withBitmap = false;
		} // IContextMenuImp

		internal IContextMenuImp(ShellFolderImp iShellFolder, InfoNode[] nodes, IntPtr hwndOwner, bool withBitmap)
		{
			infoNodes = nodes;
			hWnd = hwndOwner;
			this.iShellFolder = iShellFolder;
			this.withBitmap = withBitmap;
		} // IContextMenuImp

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
		uint IContextMenu.QueryContextMenu(IntPtr hMenu, uint iMenu,
			uint idCmdFirst, uint idCmdLast, CMF uFlags)
		{
			// Counts the inserted items, but the return value is built from uiCmd instead.
			uint count = 0;
			uint result = 0;
			MENUITEMINFO miInfo;

			MENUITEMINFO miView;
			// Tracks the largest RMTaskID offset inserted; the return value is uiCmd + 1, so the
			// shell reserves ids up to idCmdFirst + uiCmd.
			uint uiCmd = 0;

			// Holds the bitmaps for the menu items, and index points at the image just added, so
			// each GetHbitmap call reads the matching entry.
			ImageList list = new ImageList();
			list.ImageSize = new Size(16, 16);
			list.TransparentColor = Color.Transparent;
			int index = 0;

			// A verbs-only request gets a success result with no items added.
			if ((uFlags & CMF.VERBSONLY) == CMF.VERBSONLY)
			{
				return 0;
			}

			// The flags must equal DEFAULTONLY exactly; this path adds only the default Open item
			// and reports OpenTask + 1 as the count.
			if (uFlags == CMF.DEFAULTONLY)
			{
				if (infoNodes != null)
				{
					miInfo = new MENUITEMINFO("Open");
					miInfo.fMask = MIIM.ID | MIIM.TYPE;
					miInfo.wID = idCmdFirst + (uint)RMTaskID.OpenTask;
					ShellAPIs.InsertMenuItem(hMenu, iMenu, true, ref miInfo);

					iMenu++;
					count++;
					ShellAPIs.SetMenuDefaultItem(hMenu, 0, true);
					return MAKE_HRESULT(result, 0, (uint)RMTaskID.OpenTask + 1);
				}
				else
				{
					return unchecked((uint)Win32Errors.E_INVALIDARG);
				}
			}

			// Background menu: it needs a live list view, because its View items read the current
			// view mode to choose which radio item is checked.
			if (infoNodes == null &&
				iShellFolder.iShellView != null &&
				iShellFolder.iShellView.ListView != null)
			{
				miView = new MENUITEMINFO("View");
				miView.fMask = MIIM.STRING | MIIM.SUBMENU;
				miView.hSubMenu = ShellAPIs.CreatePopupMenu();

				miInfo = new MENUITEMINFO("Tiles");
				miInfo.fMask = MIIM.ID | MIIM.STATE | MIIM.TYPE;
				miInfo.wID = idCmdFirst + (uint)RMTaskID.Tiles;
				miInfo.fType = MFT.RADIOCHECK;
				miInfo.fState = iShellFolder.iShellView.folderSettings.ViewMode == FOLDERVIEWMODE.FVM_TILE ? MFS.CHECKED : MFS._DEFAULT;
				ShellAPIs.InsertMenuItem(miView.hSubMenu, 0, true, ref miInfo);
				uiCmd = Math.Max(uiCmd, (uint)RMTaskID.Tiles);

				count++;

				miInfo = new MENUITEMINFO("Icons");
				miInfo.fMask = MIIM.ID | MIIM.STATE | MIIM.TYPE;
				miInfo.wID = idCmdFirst + (uint)RMTaskID.SmallIcon;
				miInfo.fType = MFT.RADIOCHECK;
				miInfo.fState = iShellFolder.iShellView.folderSettings.ViewMode == FOLDERVIEWMODE.FVM_FIRST ? MFS.CHECKED : MFS._DEFAULT;
				ShellAPIs.InsertMenuItem(miView.hSubMenu, 1, true, ref miInfo);
				uiCmd = Math.Max(uiCmd, (uint)RMTaskID.SmallIcon);
				count++;

				miInfo = new MENUITEMINFO("List");
				miInfo.fMask = MIIM.ID | MIIM.STATE | MIIM.TYPE;
				miInfo.wID = idCmdFirst + (uint)RMTaskID.List;
				miInfo.fType = MFT.RADIOCHECK;
				miInfo.fState = iShellFolder.iShellView.folderSettings.ViewMode == FOLDERVIEWMODE.FVM_LIST ? MFS.CHECKED : MFS._DEFAULT;
				ShellAPIs.InsertMenuItem(miView.hSubMenu, 2, true, ref miInfo);
				uiCmd = Math.Max(uiCmd, (uint)RMTaskID.List);
				count++;

				miInfo = new MENUITEMINFO("Details");
				miInfo.fMask = MIIM.ID | MIIM.STATE | MIIM.TYPE;
				miInfo.wID = idCmdFirst + (uint)RMTaskID.View;
				miInfo.fType = MFT.RADIOCHECK;
				miInfo.fState = iShellFolder.iShellView.folderSettings.ViewMode == FOLDERVIEWMODE.FVM_DETAILS ? MFS.CHECKED : MFS._DEFAULT;
				ShellAPIs.InsertMenuItem(miView.hSubMenu, 3, true, ref miInfo);
				uiCmd = Math.Max(uiCmd, (uint)RMTaskID.View);
				count++;

				// The View submenu is inserted after its four children, so it appears with all of
				// them in place.
				ShellAPIs.InsertMenuItem(hMenu, iMenu++, true, ref miView);

				miInfo = new MENUITEMINFO("");
				miInfo.fMask = MIIM.TYPE;
				miInfo.fType = MFT.SEPARATOR;
				ShellAPIs.InsertMenuItem(hMenu, iMenu++, true, ref miInfo);

				miInfo = new MENUITEMINFO("Refresh");
				miInfo.fMask = MIIM.ID | MIIM.TYPE;
				miInfo.wID = idCmdFirst + (uint)RMTaskID.Refresh;
				ShellAPIs.InsertMenuItem(hMenu, iMenu, true, ref miInfo);
				uiCmd = Math.Max(uiCmd, (uint)RMTaskID.Refresh);
				count++;
				iMenu++;

				miInfo = new MENUITEMINFO("");
				miInfo.fMask = MIIM.TYPE;
				miInfo.fType = MFT.SEPARATOR;
				ShellAPIs.InsertMenuItem(hMenu, iMenu++, true, ref miInfo);

				miInfo = new MENUITEMINFO("Paste");
				miInfo.fMask = MIIM.ID | MIIM.STATE | MIIM.TYPE;
				miInfo.wID = idCmdFirst + (uint)RMTaskID.Paste;
				// Paste is enabled only when RMTasks reports usable clipboard data, and it is
				// shown disabled and grayed otherwise.
				miInfo.fState = RMTasks.IsClipboardDataAvailable() ? MFS._DEFAULT : MFS.DISABLED | MFS.GRAYED;
				ShellAPIs.InsertMenuItem(hMenu, iMenu, true, ref miInfo);
				uiCmd = Math.Max(uiCmd, (uint)RMTaskID.Paste);

				if (withBitmap)
				{
					list.Images.Add(global::ValleTra.Properties.Resources.Paste);
					IntPtr bitMapPtr = (list.Images[index] as System.Drawing.Bitmap).GetHbitmap();
					++index;
					// Set before iMenu is incremented, so it targets the Paste item just inserted
					// at that index.
					ShellAPIs.SetMenuItemBitmaps(hMenu, iMenu, 0x00000400, bitMapPtr, bitMapPtr);
				}

				iMenu++;
				count++;

				miInfo = new MENUITEMINFO("");
				miInfo.fMask = MIIM.TYPE;
				miInfo.fType = MFT.SEPARATOR;
				ShellAPIs.InsertMenuItem(hMenu, iMenu++, true, ref miInfo);

				miView = new MENUITEMINFO("New");
				miView.fMask = MIIM.STRING | MIIM.SUBMENU;
				miView.fState = MFS.ENABLED;
				miView.hSubMenu = ShellAPIs.CreatePopupMenu();

				miInfo = new MENUITEMINFO("InfoFolder");
				miInfo.fMask = MIIM.ID | MIIM.STATE | MIIM.TYPE;
				miInfo.wID = idCmdFirst + (uint)RMTaskID.AddFolder;
				miInfo.fState = MFS.ENABLED;
				ShellAPIs.InsertMenuItem(miView.hSubMenu, 0, true, ref miInfo);
				uiCmd = Math.Max(uiCmd, (uint)RMTaskID.AddFolder);

				count++;
				ShellAPIs.InsertMenuItem(hMenu, iMenu++, true, ref miView);


			} // if(infoNodes == null && iShellFolder.iShellView != null && iShellFolder.iShellView.ListView != null)



			// Node menu, which is skipped for a handler created through IShellExtInit even though
			// Initialize also clears infoNodes.
			if (infoNodes != null && !fromShellExInit)
			{

				// Open is offered only when a list view is showing the folder.
				if (iShellFolder.iShellView != null &&
					iShellFolder.iShellView.ListView != null)
				{
					miInfo = new MENUITEMINFO("Open");
					miInfo.fMask = MIIM.ID | MIIM.TYPE;
					miInfo.wID = idCmdFirst + (uint)RMTaskID.OpenTask;
					ShellAPIs.InsertMenuItem(hMenu, iMenu, true, ref miInfo);
					uiCmd = Math.Max(uiCmd, (uint)RMTaskID.OpenTask);
					iMenu++;
					count++;

					miInfo = new MENUITEMINFO("");
					miInfo.fMask = MIIM.TYPE;
					miInfo.fType = MFT.SEPARATOR;
					ShellAPIs.InsertMenuItem(hMenu, iMenu++, true, ref miInfo);
				}


				miInfo = new MENUITEMINFO("Copy");
				miInfo.fMask = MIIM.ID | MIIM.TYPE;
				miInfo.wID = idCmdFirst + (uint)RMTaskID.MarkedDataCopy;
				ShellAPIs.InsertMenuItem(hMenu, iMenu, true, ref miInfo);
				uiCmd = Math.Max(uiCmd, (uint)RMTaskID.MarkedDataCopy);

				if (withBitmap)
				{
					list.Images.Add(global::ValleTra.Properties.Resources.Copy);
					IntPtr bitMapPtr = (list.Images[index] as System.Drawing.Bitmap).GetHbitmap();
					++index;
					ShellAPIs.SetMenuItemBitmaps(hMenu, iMenu, 0x00000400, bitMapPtr, IntPtr.Zero);
				}
				iMenu++;
				count++;


				miInfo = new MENUITEMINFO("Paste");
				miInfo.fMask = MIIM.ID | MIIM.STATE | MIIM.TYPE;
				miInfo.wID = idCmdFirst + (uint)RMTaskID.Paste;
				// Reads only the first selected node, so the array must not be empty; Paste can be
				// enabled only when that node has the DropInfo flag.
				if ((infoNodes[0].NodeType & InfoNodeType.DropInfo) == InfoNodeType.DropInfo)
				{
					miInfo.fState = RMTasks.IsClipboardDataAvailable() ? MFS._DEFAULT : MFS.DISABLED | MFS.GRAYED;
				}
				else
				{
					miInfo.fState = MFS.GRAYED;
				}
				ShellAPIs.InsertMenuItem(hMenu, iMenu, true, ref miInfo);
				uiCmd = Math.Max(uiCmd, (uint)RMTaskID.Paste);

				if (withBitmap)
				{
					list.Images.Add(global::ValleTra.Properties.Resources.Paste);
					IntPtr bitMapPtr = (list.Images[index] as System.Drawing.Bitmap).GetHbitmap();
					++index;
					ShellAPIs.SetMenuItemBitmaps(hMenu, iMenu, 0x00000400, bitMapPtr, IntPtr.Zero);
				}
				iMenu++;
				count++;

				miInfo = new MENUITEMINFO("");
				miInfo.fMask = MIIM.TYPE;
				miInfo.fType = MFT.SEPARATOR;
				ShellAPIs.InsertMenuItem(hMenu, iMenu++, true, ref miInfo);



				miInfo = new MENUITEMINFO("Delete");
				miInfo.fMask = MIIM.ID | MIIM.TYPE;
				miInfo.wID = idCmdFirst + (uint)RMTaskID.Delete;
				ShellAPIs.InsertMenuItem(hMenu, iMenu, true, ref miInfo);
				uiCmd = Math.Max(uiCmd, (uint)RMTaskID.Delete);

				if (withBitmap)
				{
					list.Images.Add(global::ValleTra.Properties.Resources.Delete);
					IntPtr bitMapPtr = (list.Images[index] as System.Drawing.Bitmap).GetHbitmap();
					++index;
					ShellAPIs.SetMenuItemBitmaps(hMenu, iMenu, 0x00000400, bitMapPtr, IntPtr.Zero);
				}
				iMenu++;
				count++;

				miInfo = new MENUITEMINFO("Rename");
				miInfo.fMask = MIIM.ID | MIIM.TYPE;
				miInfo.wID = idCmdFirst + (uint)RMTaskID.Rename;
				ShellAPIs.InsertMenuItem(hMenu, iMenu, true, ref miInfo);
				uiCmd = Math.Max(uiCmd, (uint)RMTaskID.Rename);

				if (withBitmap)
				{
					list.Images.Add(global::ValleTra.Properties.Resources.Rename);
					IntPtr bitMapPtr = (list.Images[index] as System.Drawing.Bitmap).GetHbitmap();
					++index;
					ShellAPIs.SetMenuItemBitmaps(hMenu, iMenu, 0x00000400, bitMapPtr, IntPtr.Zero);
				}
				iMenu++;
				count++;

			}

			if (iShellFolder.infoFolder.IsRoot && infoNodes == null)
			{
				// Any flag above the low 16 bits ends the menu here, so the root items are not added;
				// the count still covers the items already inserted.
				if ((uFlags & (CMF)((uint)(0x0000FFFF))) != uFlags)
				{
					return MAKE_HRESULT(result, 0, uiCmd + 1);
				}

				// Register is offered only while InfoTreeManager reports the product as
				// unregistered.
				if (!InfoTreeManager.Registered())
				{
					miInfo = new MENUITEMINFO("Register");
					miInfo.fMask = MIIM.ID | MIIM.TYPE;
					miInfo.wID = idCmdFirst + (uint)RMTaskID.Register;
					ShellAPIs.InsertMenuItem(hMenu, iMenu, true, ref miInfo);
					uiCmd = Math.Max(uiCmd, (uint)RMTaskID.Register);
					iMenu++;
					count++;
				}

				miInfo = new MENUITEMINFO("Import");
				miInfo.fMask = MIIM.ID | MIIM.TYPE;
				miInfo.wID = idCmdFirst + (uint)RMTaskID.Import;
				ShellAPIs.InsertMenuItem(hMenu, iMenu, true, ref miInfo);
				uiCmd = Math.Max(uiCmd, (uint)RMTaskID.Import);
				iMenu++;
				count++;

				miInfo = new MENUITEMINFO("Export");
				miInfo.fMask = MIIM.ID | MIIM.TYPE;
				miInfo.wID = idCmdFirst + (uint)RMTaskID.Export;
				ShellAPIs.InsertMenuItem(hMenu, iMenu, true, ref miInfo);
				uiCmd = Math.Max(uiCmd, (uint)RMTaskID.Export);
				iMenu++;
				count++;
			}

			// Unless the caller forbids it, the item at position 0 becomes the default item.
			if ((uFlags & CMF.NODEFAULT) != CMF.NODEFAULT)
				ShellAPIs.SetMenuDefaultItem(hMenu, 0, true);

			return MAKE_HRESULT(result, 0, uiCmd + 1);


		} // QueryContextMenu

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
		uint IContextMenu.InvokeCommand(IntPtr ptrInfo)
		{
			uint uiCmdId = 0;

			// The leading cbSize field tells the plain structure apart from the extended one, so
			// the right layout is marshalled.
			int cbData = Marshal.ReadInt32(ptrInfo);
			if (cbData == Marshal.SizeOf(typeof(CMINVOKECOMMANDINFO)))
			{
				CMINVOKECOMMANDINFO ici = (CMINVOKECOMMANDINFO)Marshal.PtrToStructure(ptrInfo, typeof(CMINVOKECOMMANDINFO));

				// handle per verb
				if (ViaVerb(ici.lpVerb))
					uiCmdId = RMTasks.GetCmdIDFromVerb(ici.lpVerb);
				else
					uiCmdId = CmdID(ici.lpVerb);
			}
			else // CMINVOKECOMMANDINFOEX
			{
				CMINVOKECOMMANDINFOEX ici = (CMINVOKECOMMANDINFOEX)Marshal.PtrToStructure(ptrInfo, typeof(CMINVOKECOMMANDINFOEX));
				// The wide verb is used only when the Unicode flag is set and the pointer is
				// non-null.
				if ((ici.fMask & CMIC.UNICODE) == CMIC.UNICODE &&
					(ici.lpVerbW != IntPtr.Zero))
				{
					if (ViaVerb(ici.lpVerbW))
						uiCmdId = RMTasks.GetCmdIDFromVerb(ici.lpVerbW);
					else
						uiCmdId = CmdID(ici.lpVerbW);
				}
				// When the wide field yields nothing, the ANSI lpVerb field is tried as well.
				if (uiCmdId == 0)
				{
					if (ViaVerb(ici.lpVerb))
						uiCmdId = RMTasks.GetCmdIDFromVerb(ici.lpVerb);
					else
						uiCmdId = CmdID(ici.lpVerb);
				}
			}

			// A zero result means neither a verb nor an offset named a command.
			if (uiCmdId == 0)
				return unchecked((uint)Win32Errors.E_INVALIDARG);

			RMTasks.ProcessCmd(uiCmdId, iShellFolder, infoNodes, hWnd, IntPtr.Zero);
			return 0;

		} // InvokeCommand

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
		uint IContextMenu.GetCommandString(
			[In]int idcmd,
			[In]GCS uflags,
			[In]IntPtr reserved,
			[Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] pszName,
			[In]uint cchMax)
		{
			// idcmd is the offset relative to idCmdFirst, which equals the RMTaskID value used in
			// QueryContextMenu, so it is cast straight to that enum.
			string szCommand = string.Empty;

			switch (uflags)
			{
				case GCS.VERBA:
				case GCS.VERBW:
					szCommand = RMTasks.GetCommandString((RMTaskID)((uint)idcmd));
					break;
				case GCS.HELPTEXTA:
				case GCS.HELPTEXTW:
					szCommand = RMTasks.GetHelpString((RMTaskID)((uint)idcmd));
					break;
				case GCS.VALIDATEA:
				case GCS.VALIDATEW:
					// Validation requests succeed without looking up the command.
					return unchecked((uint)Win32Errors.S_OK);

				default:
					return unchecked((uint)Win32Errors.S_FALSE);
			}

			if (szCommand == null)
				return unchecked((uint)Win32Errors.E_INVALIDARG);

			byte[] bytes;

			// Wide requests get UTF-16 bytes and the rest get ASCII.
			bool unicode = ((uflags & GCS.HELPTEXTW) == GCS.HELPTEXTW |
				(uflags & GCS.VERBW) == GCS.VERBW);

			if (unicode)
				bytes = Encoding.Unicode.GetBytes(szCommand);
			else
				bytes = Encoding.ASCII.GetBytes(szCommand);

			// The copy is limited both by the buffer length minus one and by cchMax.
			int len = Math.Min(bytes.Length, pszName.Length - 1);
			if (len > 0)
			{
				Array.Copy(bytes, 0, pszName, 0, Math.Min(len, (long)cchMax));
			}
			else
			{
				// An empty string still leaves pszName as a zero-length string.
				pszName[0] = 0;
			}

			return unchecked((uint)Win32Errors.S_OK); ;
		} // GetCommandString

		/// <summary>
		/// When the shell supplies a folder pidl, nothing is set up and the call fails; otherwise the menu targets the
		/// root of the first info tree with no selected nodes.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
		uint IShellExtInit.Initialize(IntPtr pidlFolder, IntPtr lpdobj, uint hKeyProgID)
		{
			if (pidlFolder != IntPtr.Zero)
			{
				return unchecked((uint)Win32Errors.E_INVALIDARG);
			}				

			fromShellExInit = true;
			// Requires at least one loaded info tree, and uses the root of the first one.
			iShellFolder = new ShellFolderImp(ShellFolderImp.infoTrees[0].Root);
			infoNodes = null;

			return 0;
		} // Initialize

		[ComRegisterFunction]
		private static void RegisterFunction(Type t) 
		{ 
	
			// Failures here are ignored, so registration goes on to the approved list.
			try
			{
				RegistryKey key = Registry.ClassesRoot.OpenSubKey("CLSID", true);
				RegistryKey clsidKey = key.CreateSubKey("{" + t.GUID.ToString() + "}");			
				// The default value of the CLSID key holds the description text.
				clsidKey.SetValue("", "ValleTra context menu shell extension");					
				clsidKey.Close();
				key.Close();
			}
			catch (Exception)
			{
			}
		
			try
			{
				// Adds the braced CLSID as a value under the key named by APPROVED_REG, and a
				// failure here is reported in a message box.
				RegistryKey key = Registry.LocalMachine.OpenSubKey(ShellFolderImp.APPROVED_REG, true);			
				key.SetValue("{" + t.GUID.ToString() + "}", "ValleTra context menu shell extension");				
				key.Close();
			}
			catch(Exception ee)
			{
				MessageBox.Show(ee.Message + " ContextMenuHandlers 2 Approved");
			}
		} // RegisterFunction


		[ComUnregisterFunction]
		private static void UnregisterFunction(Type t) 
		{
			RegistryKey key = Registry.ClassesRoot.OpenSubKey("CLSID", true);

			key.DeleteSubKeyTree("{" + t.GUID.ToString()  + "}" );

			key.Close();

			key = Registry.LocalMachine.OpenSubKey(ShellFolderImp.APPROVED_REG, true);
			
			// The false argument lets unregistration go ahead when the value is already gone.
			key.DeleteValue("{" + t.GUID.ToString() + "}", false);

			key.Close();
		} // UnregisterFunction

	} // IContextMenuImp

} // ValleTra.InfoManager.ShellInterfaceImp
