/*
 * Presents one folder of an info tree as a Windows Explorer view. CreateViewWindow builds a
 * WinForms list view, reparents it into the shell browser's window, sets its view style and fills
 * it from the folder's subfolders and items; the browser then drives it through the IShellView
 * members. uiActivate rebuilds the menus whenever activation or view mode changes, and renames are
 * saved to the tree and announced through SHChangeNotify. RefreshTree asks other open views to
 * reload by walking windows and matching the static list view class name. CreateViewWindow must
 * run first, because it sets the list view, handle and tree manager the other methods use.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text;
using System.Security.Permissions;

using static ValleTra.WinShell.ShellAPIs;
using ValleTra.WinShell.COMInterfaces;
using IDropTarget = ValleTra.WinShell.COMInterfaces.IDropTarget;
using ValleTra.Properties;


namespace ValleTra.InfoManager.ShellInterfaceImp
{
	/// <summary>
	/// COM-visible view object; each instance owns at most one list view window at a time, created
	/// in CreateViewWindow and torn down in DestroyViewWindow.
	/// </summary>
	[ComVisible(true), Guid("39258D07-3ECD-47ed-B067-B37A61BB04AC")]
    public class ShellViewImp : IShellView, IDisposable
	{
        /// <summary>
        /// Capacity of the StringBuilder buffers passed to GetClassName; longer class names are
        /// truncated to fit.
        /// </summary>
        private const int MAX_PATH = 260;
        /// <summary>
        /// Command identifier carried in the wParam of the WM_COMMAND messages that the refresh
        /// callbacks post to other views' list view windows.
        /// </summary>
        private const int WM_FOLDERCONTENTSCHANGED = 0x6400;

        internal IShellBrowser iShellBrowser;
        internal ShellFolderImp iShellFolder;
        internal IDropTarget iDropTarget;
		/// <summary>
		/// Static, so it is shared by every view in the process. It is empty until the first
		/// CreateViewWindow, which sets it to the list view's class name with its last two
		/// dot-separated parts cut off. The refresh callbacks match windows with Contains against
		/// this prefix, and EnumFuncRefreshTree only searches Explorer frames once it is non-empty.
		/// </summary>
		internal static string sLVClassName = String.Empty;

        internal FolderSettings folderSettings;  // most recent folder setting passed to IShellView::CreateView and others
        /// <summary>
        /// Last activation state given to uiActivate; UpdateViewMode passes it back in to rebuild
        /// the menu after a mode change.
        /// </summary>
        internal ActivationStates uiState;
        // lvWindow stores current viewing list view
        internal IntPtr hMenu;
        /// <summary>
        /// Null before CreateViewWindow and after DestroyViewWindow or Dispose; most members
        /// dereference it without a check.
        /// </summary>
        private LVWindow lvWindow;
		/// <summary>
		/// Looked up at the end of CreateViewWindow from ShellFolderImp.infoTrees by the folder's
		/// root ID; RefreshTree reads its FileName and CurrentView.
		/// </summary>
		private InfoTreeManager treeManager;
        // for shell change notification
        internal uint hChangeNotify = 0;
        private bool winIsSyncWin;

        /// <summary>
        /// Set to the list view's handle at the end of CreateViewWindow; RefreshTree uses it as the
        /// window to skip when except is true.
        /// </summary>
        private IntPtr handle;
        public IntPtr Handle
        {
            get
            {
                return this.handle;
            }
        }

        /// <summary>
        /// Only keeps the folder; no window exists until the browser calls CreateViewWindow.
        /// </summary>
        public ShellViewImp(ShellFolderImp iShellFolder)
        {
            this.iShellFolder = iShellFolder;
        }

		/// <summary>
		/// Runs the same cleanup as Dispose when the object is collected without being disposed.
		/// </summary>
		~ShellViewImp()
		{
			((IDisposable)this).Dispose();
		}
		//
		// IDisposable Members
		//

		void System.IDisposable.Dispose()
		{
            // Undoes the RegisterDragDrop done in CreateViewWindow. It does not destroy the menu
            // or the list view window; DestroyViewWindow handles those, and since it nulls
            // lvWindow, this check skips a second revoke.
            if (lvWindow != null)
                RevokeDragDrop(lvWindow.Handle);

            // Drops this wrapper's reference to the browser object taken in CreateViewWindow.
            if (iShellBrowser != null)
                Marshal.ReleaseComObject(iShellBrowser);

            if (iShellFolder != null)
            {
                iShellFolder = null;
            }
            lvWindow = null;
		}

        internal LVWindow ListView
        {
            get
            {
                return (lvWindow);
            }
        }

        public bool IsSyncWin
        {
            get
            {
                return winIsSyncWin;
            }
        }

        /// <summary>
        /// EnumChildWindows callback for one Explorer frame. It copies the RefreshInfo block that
        /// RefreshTree placed behind lParam into a managed object, then posts the reload command to
        /// the first child whose class contains sLVClassName and is not the excluded view.
        /// </summary>
        public static bool EnumFuncRefreshShellView2(IntPtr hwndShellView, IntPtr lParam)
        {
            StringBuilder w = new StringBuilder(MAX_PATH);
            GetClassName(hwndShellView, w, MAX_PATH);
            string className = w.ToString();

            RefreshInfo refreshInfo = new RefreshInfo();
            // The block is locked only while it is copied into the managed RefreshInfo; later
            // decisions use that copy.
            IntPtr temp1 = GlobalLock(lParam);
            Marshal.PtrToStructure(temp1, refreshInfo);
            GlobalUnlock(lParam);

            if (className.Contains(ShellViewImp.sLVClassName))
            {
                // Because a zero lvHwnd never equals a real window, the condition reduces to "this
                // child is not lvHwnd". Example: with lvHwnd = H1, child H1 is passed over and
                // enumeration goes on; child H2 gets the message and the walk of this frame stops.
                if (refreshInfo.lvHwnd != IntPtr.Zero && refreshInfo.lvHwnd != hwndShellView || refreshInfo.lvHwnd == IntPtr.Zero)
                {
                    // The posted message carries no pointer: a block of this process means
                    // nothing to a view in another Explorer process, and the view reloads from
                    // its own tree.
                    PostMessage(hwndShellView, WM.COMMAND, (IntPtr)WM_FOLDERCONTENTSCHANGED, IntPtr.Zero);
                    return false; // don't call this on other Message
                }

            }

            // True keeps EnumChildWindows going through the frame's remaining children.
            return true;
        }
		
		/// <summary>
		/// EnumWindows callback over top-level windows. Explorer frames (ExploreWClass or
		/// CabinetWClass) have their children searched by EnumFuncRefreshShellView2 once the class
		/// prefix is known. Any other top-level window is checked directly: the sync window is
		/// skipped, and the first match gets the reload command.
		/// </summary>
		public static bool EnumFuncRefreshTree(IntPtr hWnd, IntPtr lParam)
		{
			if (hWnd != IntPtr.Zero)
			{
				StringBuilder w = new StringBuilder(MAX_PATH);
				GetClassName(hWnd, w, MAX_PATH);
				string className = w.ToString();

				if ( (className.CompareTo("ExploreWClass") == 0) || (className.CompareTo("CabinetWClass") == 0))
				{
					// Until a view has recorded the class prefix there is nothing to match inside
					// a frame, so the frame falls through to the direct top-level check below.
					if (ShellViewImp.sLVClassName.CompareTo(String.Empty) != 0)
					{
						EnumWindowsProc myCallBack = new EnumWindowsProc(EnumFuncRefreshShellView2);
						EnumChildWindows(hWnd, myCallBack, lParam);
						return true; // go on with the other Explorer frames
					}
				}


                RefreshInfo refreshInfo = new RefreshInfo();
                IntPtr temp1 = GlobalLock(lParam);
                Marshal.PtrToStructure(temp1, refreshInfo);
                GlobalUnlock(lParam);


				// syncHwnd holds the calling view's own handle when RefreshTree was called with
				// except, so that view is not told to reload itself.
				if (refreshInfo.syncHwnd == hWnd)
					return true;

				if (className.Contains(ShellViewImp.sLVClassName))
				{
					PostMessage(hWnd, WM.COMMAND, (IntPtr)WM_FOLDERCONTENTSCHANGED, IntPtr.Zero);
					// Returning false ends EnumWindows as a whole, so no later top-level window or
					// Explorer frame is visited.
					return false; // don't call this on other Message
				}
			}
			return true;
		}

		/// <summary>
		/// except = true leaves out this view and the tree's current view; false notifies every
		/// match. Needs treeManager, so it is only valid after CreateViewWindow.
		/// </summary>
		public void RefreshTree(bool except)
		{
			EnumWindowsProc myCallBack = new EnumWindowsProc(EnumFuncRefreshTree);
			RefreshInfo refreshInfo = new RefreshInfo();
			refreshInfo.infoFile = treeManager.FileName;
            if (except)
            {
                refreshInfo.syncHwnd = this.handle;
                // CurrentView may be this view or another view registered on the same tree; either
                // way its list view is the one the child callback skips.
                if (treeManager.CurrentView != null)
                    refreshInfo.lvHwnd = treeManager.CurrentView.Handle;
            }
            else
            {
                refreshInfo.lvHwnd = IntPtr.Zero;
                refreshInfo.syncHwnd = IntPtr.Zero;
            }

            // The RefreshInfo block lives only while EnumWindows runs; the callbacks only read
            // it and post no pointer to it.
            IntPtr clipboard = Marshal.AllocHGlobal(Marshal.SizeOf(refreshInfo));
            // Copies the managed RefreshInfo into the unmanaged block whose address both callbacks
            // receive as lParam.
            IntPtr temp2 = GlobalLock(clipboard);
            Marshal.StructureToPtr(refreshInfo, temp2, true);
            GlobalUnlock(clipboard);

            // EnumWindows calls the callbacks on this thread and returns only after the last one,
            // so freeing the block on the next line comes after every read of it.
            EnumWindows(myCallBack, clipboard);
			Marshal.FreeHGlobal(clipboard);
		}

		/// <summary>
		/// Without registration every message gets the evaluation prefix, and an empty message
		/// shows the bare label. The early return keeps the unprefixed call below from overwriting
		/// it. With registration the message passes through unchanged.
		/// </summary>
		internal void SetStatusTextSB(string msg)
		{
			if (iShellBrowser != null && !InfoTreeManager.Registered())
			{
				if (msg != String.Empty)
					iShellBrowser.SetStatusTextSB("InfoSpace evaluation version: " + msg);
				else
					iShellBrowser.SetStatusTextSB("InfoSpace evaluation version");
				return;
			}
			iShellBrowser.SetStatusTextSB(msg);
		}

		/// <summary>
		/// Rebuilds the list from scratch while it is hidden: subfolders first, then items. Each
		/// row adds exactly one image to both image lists, so a running counter gives matching
		/// indexes. Example: 2 subfolders and 3 items get images 0 and 1, then 2 to 4. Sorting is
		/// off while rows are added and is applied once at the end.
		/// </summary>
		internal void LoadInfoFolderContent()
		{
			lvWindow.Hide();
			lvWindow.Items.Clear();
			lvWindow.Columns.Clear();
			lvWindow.SmallImageList.Images.Clear();
			lvWindow.LargeImageList.Images.Clear();

			// Sorting stays off while rows are added and image indexes are assigned in insertion
			// order; it is switched back on with a single Sort at the end.
			lvWindow.SetSorting(false);

			lvWindow.Columns.Add("Name");
			lvWindow.Columns.Add("Size");
			lvWindow.Columns.Add("Type");
			lvWindow.Columns.Add("Data Modified");
			lvWindow.Columns.Add("Data Created");

			lvWindow.AllowColumnReorder = true;

			ListViewItem.ListViewSubItem lvsi;
			int imageIdx = 0;
			ListViewItem item;

			// Get SubFolderss
			foreach (InfoNode subNode in iShellFolder.infoFolder.SubFolders)
			{
				// Clones are added so each image list holds its own Icon objects instead of
				// sharing the resource instance.
				lvWindow.SmallImageList.Images.Add(Resources.infoFolderClosed.Clone() as System.Drawing.Icon);
				lvWindow.LargeImageList.Images.Add(Resources.infoFolderClosed.Clone() as System.Drawing.Icon);

				item = new ListViewItem(subNode.Name);
				lvsi = new ListViewItem.ListViewSubItem();

				lvsi.Name = "size";
				lvsi.Text = String.Empty;
				item.SubItems.Add(lvsi);

				lvsi = new ListViewItem.ListViewSubItem();
				lvsi.Name = "typeName";
				lvsi.Text = "InfoSpace Folder";
				item.SubItems.Add(lvsi);

				lvsi = new ListViewItem.ListViewSubItem();
				lvsi.Name = "lastWriteTime";
				lvsi.Text = String.Empty;
				item.SubItems.Add(lvsi);

				lvsi = new ListViewItem.ListViewSubItem();
				lvsi.Name = "creationTime";
				lvsi.Text = String.Empty;
				item.SubItems.Add(lvsi);

                // Tag keeps the InfoNode so later actions on a row can reach the node. Sub-items
                // follow the column order added above: Name, Size, Type, Data Modified, Data
                // Created.
                item.ImageIndex = imageIdx;
                item.Tag = subNode;

                lvWindow.Items.Add(item);

                imageIdx++;
			}

			// Get File items
			ResExplorer re;
			ListViewItem lvWindowItem;
			foreach (InfoNode informationNode in iShellFolder.infoFolder.InfoItems)
			{
				re = new ResExplorer(informationNode);
				// When ResExplorer cannot describe the node, the fallback icon is used and both
				// date columns stay empty.
				lvWindow.SmallImageList.Images.Add(re.IsValid ? re.SmallIcon.Clone() as System.Drawing.Icon : Resources.none.Clone() as System.Drawing.Icon);
				lvWindow.LargeImageList.Images.Add(re.IsValid ? re.LargeIcon.Clone() as System.Drawing.Icon : Resources.none.Clone() as System.Drawing.Icon);

				lvWindowItem = new ListViewItem(informationNode.Name);
				lvsi = new ListViewItem.ListViewSubItem();

				lvsi.Name = "size";
				// A negative size leaves the column blank instead of printing a number.
				lvsi.Text = re.Size >= 0 ? re.Size.ToString() : String.Empty;
				lvWindowItem.SubItems.Add(lvsi);

				lvsi = new ListViewItem.ListViewSubItem();
				lvsi.Name = "typeName";
				lvsi.Text = re.TypeName;
				lvWindowItem.SubItems.Add(lvsi);

				lvsi = new ListViewItem.ListViewSubItem();
				lvsi.Name = "lastWriteTime";
				lvsi.Text = re.IsValid ? re.LastWriteTime.ToString() : String.Empty;
				lvWindowItem.SubItems.Add(lvsi);

				lvsi = new ListViewItem.ListViewSubItem();
				lvsi.Name = "creationTime";
				lvsi.Text = re.IsValid ? re.CreationTime.ToString() : String.Empty;
				lvWindowItem.SubItems.Add(lvsi);

                lvWindowItem.ImageIndex = imageIdx;
                lvWindowItem.Tag = informationNode;

				lvWindow.Items.Add(lvWindowItem);

				imageIdx++;
			}

			foreach (ColumnHeader colHeader in lvWindow.Columns)
			{
				// Width -2 makes the WinForms list view autosize the column to its content and
				// header; the next line then adds 20 pixels of padding to the resulting width.
				colHeader.Width = -2;
				colHeader.Width += 20;
			}
            lvWindow.SetSorting(true);
			lvWindow.Sort();
			lvWindow.Show();
		}

        // to set some text on the menu bar
        // optional: More complex, it can even remove some menu items and add some
        internal uint uiActivate(ActivationStates activationState)
        {
            // Always builds a new menu. The browser fills in its shared menus through
            // InsertMenusSB, and this view then adds its own entries to two submenus looked up by
            // command id. The mode items carry the radio check of the current
            // folderSettings.ViewMode. Returns 0 in every case.
            uiState = activationState;
            // Any menu installed earlier is detached from the browser, removed and destroyed
            // before a new one is built.
            if (hMenu != IntPtr.Zero)
            {
                iShellBrowser.SetMenuSB(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                iShellBrowser.RemoveMenusSB(hMenu);
                DestroyMenu(hMenu);
            }

            hMenu = CreateMenu();
            OLEMENUGROUPWIDTHS omw = new OLEMENUGROUPWIDTHS();   // not useful in this application, we are not a OLE server
            iShellBrowser.InsertMenusSB(hMenu, ref omw);

            MENUITEMINFO mii = new MENUITEMINFO();
            mii.cbSize = cbMenuItemInfo;
            mii.fMask = MIIM.SUBMENU;

            // With fByPosition false the lookup goes by command id; mii is reused for the second
            // lookup, and a failed lookup simply skips that submenu's additions.
            bool bRetVal = GetMenuItemInfo(hMenu, 32896 + 128, false, ref mii);
            if (bRetVal)
                InsertMenu(mii.hSubMenu, UInt32.MaxValue, MFT.BYPOSITION, 10, "InfoDrive");

            bRetVal = GetMenuItemInfo(hMenu, 32896, false, ref mii);
            if (bRetVal)
            {
                InsertMenu(mii.hSubMenu, UInt32.MaxValue, MFT.SEPARATOR | MFT.BYPOSITION, 0, null);
                
                InsertMenu(mii.hSubMenu, UInt32.MaxValue, 
                    MFT.BYPOSITION | MFT.RADIOCHECK | (folderSettings.ViewMode == FOLDERVIEWMODE.FVM_TILE ? MFT.CHECKED : MFT.UNCHECKED), 0x7029, "Tiles");
                
                InsertMenu(mii.hSubMenu, UInt32.MaxValue, 
                    MFT.BYPOSITION | MFT.RADIOCHECK | (folderSettings.ViewMode == FOLDERVIEWMODE.FVM_FIRST ? MFT.CHECKED : MFT.UNCHECKED), 0x702A, "Icons");
                
                InsertMenu(mii.hSubMenu, UInt32.MaxValue, 
                    MFT.BYPOSITION | MFT.RADIOCHECK | (folderSettings.ViewMode == FOLDERVIEWMODE.FVM_LIST ? MFT.CHECKED : MFT.UNCHECKED), 0x702B, "List");
                InsertMenu(mii.hSubMenu, UInt32.MaxValue, 
                    MFT.BYPOSITION | MFT.RADIOCHECK | (folderSettings.ViewMode == FOLDERVIEWMODE.FVM_DETAILS ? MFT.CHECKED : MFT.UNCHECKED), 0x702C, "Details");
            }
            // Installs the combined menu, with the list view as the window that receives its
            // commands.
            iShellBrowser.SetMenuSB(hMenu, IntPtr.Zero, lvWindow.Handle);

            switch (activationState)
            {
                case ActivationStates.SVUIA_ACTIVATE_NOFOCUS:
                    break;

                case ActivationStates.SVUIA_ACTIVATE_FOCUS:
                    break;

                case ActivationStates.SVUIA_INPLACEACTIVATE:
                    break;

                case ActivationStates.SVUIA_DEACTIVATE:
                    SetStatusTextSB(String.Empty);
                    break;
            }
            // Runs for every activation state, so deactivation clears the status text twice.
            SetStatusTextSB(String.Empty);
            return 0;
        }

        // really just update the listview's style/view (this is where view mode affects current shell view)
        internal void UpdateViewMode(FOLDERVIEWMODE viewMode)
        {
            // Does nothing when the mode is unchanged. Otherwise it sets both the WinForms View
            // and the raw list view style bits: it clears the type bits and ORs in the new ones.
            // Tile uses the report bits. A mode outside the four cases keeps LVS_ICON bits and
            // leaves View as it was. uiActivate then rebuilds the menu so the radio check follows
            // the new mode.
            if (folderSettings.ViewMode != viewMode)
            {
                LVS vs = LVS.LVS_ICON;
                int dwStyle;

                switch (viewMode)
                {
                    case FOLDERVIEWMODE.FVM_FIRST:
                        lvWindow.View = System.Windows.Forms.View.LargeIcon;
                        vs = LVS.LVS_ICON;
                        break;

                    case FOLDERVIEWMODE.FVM_DETAILS:
                        lvWindow.View = System.Windows.Forms.View.Details;
                        vs = LVS.LVS_REPORT;
                        break;

                    case FOLDERVIEWMODE.FVM_TILE:
                        lvWindow.View = System.Windows.Forms.View.Tile;
                        vs = LVS.LVS_REPORT;
                        break;

                    case FOLDERVIEWMODE.FVM_LIST:
                        lvWindow.View = System.Windows.Forms.View.List;
                        vs = LVS.LVS_LIST;
                        break;
                }

                dwStyle = GetWindowLong(lvWindow.Handle, (int)(GWL.STYLE));
                dwStyle &= ~(int)(LVSW.TYPEMASK);
                dwStyle |= (int)(vs);

                SetWindowLong(lvWindow.Handle, (int)(GWL.STYLE), dwStyle);
                folderSettings.ViewMode = viewMode;
                uiActivate(uiState);
            }
        }

        // should be called by all explorer view windows
        // @sameBrowser: false default browser, true Same window
        internal void RMT_EDT_DoVerb(InfoNode[] nodes, ObjectVerb[] verbs, bool sameBrowser)
        {
            // verbs is indexed alongside nodes and must be at least as long. Items run their own
            // verb. Only the first folder is browsed to; later folders are ignored. A node flagged
            // as both item and folder gets both. Any exception while getting the PIDL or browsing
            // is swallowed, and that folder still counts as the one browsed.
            int length = nodes.GetLength(0);
            bool bBrowsed = false;

            for (int idx = 0; idx < length; idx++)
            {
                if ((nodes[idx].NodeType & InfoNodeType.InfoItem) == InfoNodeType.InfoItem)
                    nodes[idx].DoVerb(verbs[idx]);

                if ((nodes[idx].NodeType & InfoNodeType.InfoFolder) == InfoNodeType.InfoFolder)
                {
                    if (!bBrowsed)
                    {
                        bBrowsed = true;
                        try
                        {
                            IntPtr p = ShellFolderImp.GetPIDLFromInfoNode(nodes[idx]);
                            iShellBrowser.BrowseObject(p, (uint)(sameBrowser ? SPPathFlags.SBSP_SAMEBROWSER : SPPathFlags.SBSP_DEFBROWSER));
                        }
                        catch (Exception)
                        { }
                    }
                }
            }
        }

        // should be called by all explorer view windows
        // @sameBrowser: false default browser, true Same window
        internal void RMT_EDT_DoVerb(InfoNode[] nodes, bool sameBrowser)
        {
            // Same walk as the overload above, but each item runs its default verb. The full PIDL
            // is freed after BrowseObject; a zero PIDL browses nowhere yet still uses up the
            // single browse.
            int length = nodes.GetLength(0);
            bool bBrowsed = false;

            for (int idx = 0; idx < length; idx++)
            {
                if ((nodes[idx].NodeType & InfoNodeType.InfoItem) == InfoNodeType.InfoItem)
                    nodes[idx].DoVerb();

                if ((nodes[idx].NodeType & InfoNodeType.InfoFolder) == InfoNodeType.InfoFolder)
                {
                    if (!bBrowsed)
                    {
                        bBrowsed = true;
                        IntPtr fullPIDL = InfoTreeManager.GetFullPIDLFromInfoNode(nodes[idx]);
                        if (fullPIDL != IntPtr.Zero)
                        {
                            iShellBrowser.BrowseObject(fullPIDL, (uint)(sameBrowser ? SPPathFlags.SBSP_SAMEBROWSER : SPPathFlags.SBSP_DEFBROWSER));
                            Marshal.FreeCoTaskMem(fullPIDL);
                        }

                    }
                }
            }
        }


        // should be called by all explorer view windows
        //
        internal bool RMT_EDT_Rename(InfoNode node, string newName)
        {
            // The old FullID is captured before rename so that, on success, Rename_Update can
            // announce both the old and the new location; a failed rename sends no notification.
            byte[] oldFullID = node.FullID;

            bool bResult = node.rename(newName);
            if (bResult)
            {
                Rename_Update(oldFullID, node);
            }

            return bResult;
        }

        /// <summary>
        /// Saves the tree before notifying, so the shell re-reading the folder sees the new name.
        /// SHCNF_FLUSH makes each SHChangeNotify wait until the notification is handled. Every PIDL
        /// created here is freed once the notifications are sent.
        /// </summary>
        private void Rename_Update(byte[] fullOldID, InfoNode node)
        {
            IntPtr pOld = IntPtr.Zero;

            iShellFolder.SaveInfoTree(true);

            pOld = ShellFolderImp.InfoIDToPidl(fullOldID, true);

            IntPtr item = ShellFolderImp.InfoIDToPidl(node.FullID, true);
            // Uses exact equality, so only a node whose type is exactly InfoFolder gets the folder
            // event; every other type is reported as an item.
            HChangeNotifyEventID eventId = (node.NodeType == InfoNodeType.InfoFolder ? HChangeNotifyEventID.SHCNE_RENAMEFOLDER : HChangeNotifyEventID.SHCNE_RENAMEITEM);
            SHChangeNotify(eventId, HChangeNotifyFlags.SHCNF_FLUSH, pOld, item);

            if (node.NodeType == InfoNodeType.InfoFolder)
            {
                // forces the parent folder to update itself, this is needed.
                IntPtr parent = ShellFolderImp.GetFullPIDLFromInfoNode(node.Parent);
                SHChangeNotify(HChangeNotifyEventID.SHCNE_UPDATEDIR, HChangeNotifyFlags.SHCNF_FLUSH, parent, IntPtr.Zero);
                Marshal.FreeCoTaskMem(parent);
            }
            Marshal.FreeCoTaskMem(item);
            Marshal.FreeCoTaskMem(pOld);
        }
		

		
		/// <summary>
		/// Event handler with the same notification sequence as Rename_Update. The sender must be
		/// the renamed InfoNode, and e must be a RenamedEventArgs carrying the old and new IDs.
		/// </summary>
		private void Rename_InfoSpaceEvent (object o, InfoSpaceEventArgs e)
		{
            IntPtr pOld = IntPtr.Zero;
            IntPtr pNew;
            InfoNode node = o as InfoNode;

            iShellFolder.SaveInfoTree(true);
            pOld = ShellFolderImp.InfoIDToPidl((e as RenamedEventArgs).oldID, true);
            pNew = ShellFolderImp.InfoIDToPidl((e as RenamedEventArgs).newID, true);
            HChangeNotifyEventID eventId = (node.NodeType == InfoNodeType.InfoFolder ? HChangeNotifyEventID.SHCNE_RENAMEFOLDER : HChangeNotifyEventID.SHCNE_RENAMEITEM);
            SHChangeNotify(eventId, HChangeNotifyFlags.SHCNF_FLUSH, pOld, pNew);

            if (node.NodeType == InfoNodeType.InfoFolder)
            {
                // forces the parent folder to update itself, this is needed.
                IntPtr parent = ShellFolderImp.GetFullPIDLFromInfoNode(node.Parent);
                SHChangeNotify(HChangeNotifyEventID.SHCNE_UPDATEDIR, HChangeNotifyFlags.SHCNF_FLUSH, parent, IntPtr.Zero);
                Marshal.FreeCoTaskMem(parent);
            }
            Marshal.FreeCoTaskMem(pNew);
            Marshal.FreeCoTaskMem(pOld);
		}

        #region IShellView Members

        /// <summary>
        /// Called by the browser to create the window. It keeps the browser and the settings, and
        /// builds the list view only when a folder is attached. It then reparents the list view
        /// into the browser's window and returns its handle, sets the style, size and position,
        /// loads the rows, and finally registers this view as its tree's current view.
        /// </summary>
        uint IShellView.CreateViewWindow([In, MarshalAs(UnmanagedType.Interface)] IShellView previousShellView,
            [In] ref FolderSettings folderSetting,
            [In, MarshalAs(UnmanagedType.Interface)] IShellBrowser shellBrowser,
            [In] ref RECT bounds,
            [In, Out] ref IntPtr handleOfCreatedWindow)
        {
            // The wrapper's reference keeps the browser available for menus, status text and
            // browsing until Dispose.
            iShellBrowser = shellBrowser;
            // The wrapper's reference keeps the browser alive for this view; Dispose releases it
            // through ReleaseComObject.
            
            // Store selected viewmode
            folderSettings = folderSetting;
            // create list view in here
            if (iShellFolder != null)
            {
                // Created hidden and forced to create its handle, so RegisterDragDrop and
                // GetClassName have a real window before any content is shown.
                lvWindow = new LVWindow();
                lvWindow.ShellView = this;
                lvWindow.Hide();
                lvWindow.CreateControl();

                iDropTarget = new IDropTargetImp(this);
                RegisterDragDrop (lvWindow.Handle, iDropTarget);

                //Get ClassName for custom control, need to remove last part from name.
                //this is needed because of internal explorers
                StringBuilder w = new StringBuilder(MAX_PATH);
                GetClassName(lvWindow.Handle, w, MAX_PATH);
                sLVClassName = w.ToString();
                // Cuts the last two dot-separated parts off the class name, so "a.b.c.d" becomes
                // "a.b"; the name needs at least two dots. The shortened prefix is what the
                // refresh callbacks look for in other windows.
                int fStr = sLVClassName.LastIndexOf(".");
                sLVClassName = sLVClassName.Substring(0, fStr);
                fStr = sLVClassName.LastIndexOf(".");
                sLVClassName = sLVClassName.Substring(0, fStr);
            }

            IntPtr hwnd = IntPtr.Zero;
            iShellBrowser.GetWindow(out hwnd);

            SetParent(lvWindow.Handle, hwnd);

            handleOfCreatedWindow = lvWindow.Handle;

            SendMessageLong(lvWindow.Handle, WM.LVM_SETEXTENDEDLISTVIEWSTYLE, 0, 0x40000000);

            LVS vs = LVS.LVS_ICON;

            // The view mode passed in by the browser is overridden here, so every view starts in
            // details mode and the switch below always takes the details branch.
            folderSettings.ViewMode = FOLDERVIEWMODE.FVM_DETAILS;

            switch (folderSettings.ViewMode)
            {
                case FOLDERVIEWMODE.FVM_FIRST:
                    lvWindow.View = System.Windows.Forms.View.LargeIcon;
                    vs = LVS.LVS_ICON;
                    break;

                case FOLDERVIEWMODE.FVM_DETAILS:
                    lvWindow.View = System.Windows.Forms.View.Details;
                    vs = LVS.LVS_REPORT;
                    break;

                case FOLDERVIEWMODE.FVM_TILE:
                    lvWindow.View = System.Windows.Forms.View.Tile;
                    vs = LVS.LVS_REPORT;
                    break;

                case FOLDERVIEWMODE.FVM_LIST:
                    lvWindow.View = System.Windows.Forms.View.List;
                    vs = LVS.LVS_LIST;
                    break;
            }

            Int32 dwStyle;
            dwStyle = GetWindowLong(lvWindow.Handle, (Int32)((GWL.STYLE)));
            dwStyle &= ~(Int32)(LVSW.TYPEMASK);
            dwStyle |= (Int32)(vs);

            SetWindowLong(lvWindow.Handle, (Int32)((GWL.STYLE)), dwStyle);

            // With no previous view, the list view fills the browser window's client area;
            // otherwise it takes the bounds the browser passed in.
            if (previousShellView == null)
            {
                RECT rc = GetClientRect(hwnd);
                SetWindowPos(lvWindow.Handle, 0/*HWND_TOP*/, rc.left, rc.top, rc.right - rc.left, rc.bottom - rc.top, 0x11);
            }
            else
            {
                Int32 dx = bounds.right - bounds.left;
                Int32 dy = bounds.bottom - bounds.top;
                SetWindowPos(lvWindow.Handle, 0/*HWND_TOP*/, bounds.left, bounds.top, dx, dy, 0x11);
            }

            lvWindow.Location = new System.Drawing.Point(bounds.left, bounds.top);
            lvWindow.Size = new System.Drawing.Size(bounds.right - bounds.left, bounds.bottom - bounds.top);

            // Sets the View again from the mode, and the default branch falls back to details for
            // any mode outside the four handled ones.
            switch (folderSettings.ViewMode)
            {
                case FOLDERVIEWMODE.FVM_DETAILS:
                    lvWindow.View = System.Windows.Forms.View.Details;
                    break;

                case FOLDERVIEWMODE.FVM_FIRST:
                    lvWindow.View = System.Windows.Forms.View.LargeIcon;
                    break;

                case FOLDERVIEWMODE.FVM_LIST:
                    lvWindow.View = System.Windows.Forms.View.List;
                    break;

                case FOLDERVIEWMODE.FVM_TILE:
                    lvWindow.View = System.Windows.Forms.View.Tile;
                    break;

                default:
                    folderSettings.ViewMode = FOLDERVIEWMODE.FVM_DETAILS;
                    lvWindow.View = System.Windows.Forms.View.Details;
                    break;
            }

            LoadInfoFolderContent();
            SetStatusTextSB(String.Empty);
            this.handle = lvWindow.Handle;
            // infoTrees must already hold an entry for this folder's root ID; RefreshTree and
            // DestroyViewWindow rely on this lookup.
            treeManager = ShellFolderImp.infoTrees[iShellFolder.infoFolder.Root.ID];
            treeManager.CurrentView = this;
            return 0;
        }

        /// <summary>
        /// Reports zero before CreateViewWindow and after DestroyViewWindow.
        /// </summary>
        void IShellView.GetWindow(out IntPtr windowHandle)
        {
            if (lvWindow == null)
            {
                windowHandle = IntPtr.Zero;
                return;
            }
            windowHandle = lvWindow.Handle;

            return;
        }

        void IShellView.ContextSensitiveHelp(bool fEnterMode)
        {
            return;
        }

        /// <summary>
        /// Only acts while a label is being edited. TAB, F4 and F5 are swallowed. BACKSPACE is
        /// forwarded to the edit control as a character, and ENTER as a key down and up pair so the
        /// edit commits. Returning 0 tells the browser the key was handled; S_FALSE lets the
        /// browser process it as usual.
        /// </summary>
        [PreserveSig]
        uint IShellView.TranslateAcceleratorA([In] ref Message message)
        {
            if (lvWindow.IsEditing)
            {
                if (message.Msg == (int)WM.KEYDOWN)
                {
                    switch ((int)message.WParam)
                    {
                        case (int)VirtualKey.TAB:    
                        case (int)VirtualKey.F4:
                        case (int)VirtualKey.F5:
                            return 0;

                        case (int)VirtualKey.BACKSPACE:
                            SendMessageLong(lvWindow.editHandler, WM.CHAR, (int)(VirtualKey.BACKSPACE), 0);
                            return 0;

                        case (int)VirtualKey.ENTER:
                            SendMessageLong(lvWindow.editHandler, WM.KEYDOWN, (int)(VirtualKey.ENTER), 0);
                            SendMessageLong(lvWindow.editHandler, WM.KEYUP, (int)(VirtualKey.ENTER), 0);
                            return 0;
                    }
                }
            }
            return (uint)HRESULT.S_FALSE;
        }

        /// <summary>
        /// Reports E_NOTIMPL, so modeless state is never tracked.
        /// </summary>
        uint IShellView.EnableModeless(bool enable)
        {
            return (uint)HRESULT.E_NOTIMPL;
        }

        uint IShellView.UIActivate([MarshalAs(UnmanagedType.U4)] ActivationStates activationState)
        {
            return uiActivate(activationState);
        }

        /// <summary>
        /// Reloads the tree through RestoreInfoTree and resyncs the folder root before the rows are
        /// rebuilt, so the list shows the restored tree.
        /// </summary>
        void IShellView.Refresh()
        {
            ShellFolderImp.infoTrees[iShellFolder.infoFolder.Root.ID].RestoreInfoTree();
            // Invalidate PIDL stored in shellFolder object, 
            // since underlying filesystem may have changed in the meantime.
            // Expensive, but rare operation anyway.
            byte[] temp = iShellFolder.FullPIDL;

            bool isSync;
            iShellFolder.SyncRoot(out isSync);
            // Wipe out all the entries in ViewList
            LoadInfoFolderContent();
            this.ListView.SetSorting(true);
        }


        void IShellView.DestroyViewWindow()
        {
            // Destroy window: clean up        
            RevokeDragDrop(lvWindow.Handle);
            // The drop target is revoked before the window is disposed, because the registration
            // belongs to its handle. CurrentView is cleared only when it still points here, so a
            // newer view of the same tree keeps its registration.
            lvWindow.Hide();
            lvWindow.Dispose();
            lvWindow = null;

            if (hChangeNotify != 0)
                SHChangeNotifyUnregister(hChangeNotify);

            if (hMenu != IntPtr.Zero)
            {
                iShellBrowser.SetMenuSB(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                iShellBrowser.RemoveMenusSB(hMenu);
                DestroyMenu(hMenu);
                hMenu = IntPtr.Zero;
            }

            if( ShellFolderImp.infoTrees[iShellFolder.infoFolder.Root.ID].CurrentView == this )
                ShellFolderImp.infoTrees[iShellFolder.infoFolder.Root.ID].CurrentView = null;
        }

        /// <summary>
        /// Returns the stored settings, whose view mode is the one CreateViewWindow forced or
        /// UpdateViewMode set last.
        /// </summary>
        uint IShellView.GetCurrentInfo(ref FolderSettings pfs)
        {
            pfs = folderSettings;
            return 0;
        }

        void IShellView.AddPropertySheetPages([In, MarshalAs(UnmanagedType.U4)] uint reserved, [In] ref IntPtr functionPointer, [In]IntPtr lparam)
        {
            return;
        }

        /// <summary>
        /// Writes the FolderSettings structure's raw bytes into the browser's view state stream;
        /// with no browser it returns 0 without writing. The structure is marshalled to unmanaged
        /// memory and copied into a byte array, and the memory is freed before the write.
        /// </summary>
        uint IShellView.SaveViewState()
        {
            if (iShellBrowser == null)
                return 0;

            System.Runtime.InteropServices.ComTypes.IStream retStream;
            iShellBrowser.GetViewStateStream(0x00000001 /*STGM_WRITE*/, out retStream);

            // just some session based viewmode storage system
            IntPtr intPtr = Marshal.AllocHGlobal(Marshal.SizeOf(folderSettings));
            Marshal.StructureToPtr(folderSettings, intPtr, false);
            byte[] settingsBytes = new byte[Marshal.SizeOf(folderSettings)];
            Marshal.Copy(intPtr, settingsBytes, 0, settingsBytes.GetLength(0));
            Marshal.FreeHGlobal(intPtr);

            retStream.Write(settingsBytes, settingsBytes.GetLength(0), IntPtr.Zero);

            return 0;
        }

        void IShellView.SelectItem(IntPtr pidlItem, [MarshalAs(UnmanagedType.U4)] uint flags)
        {

        }

        /// <summary>
        /// Always reports E_NOTIMPL, widened to the 64-bit return type.
        /// </summary>
        [PreserveSig]
        Int64 IShellView.GetItemObject([MarshalAs(UnmanagedType.U4)] SVGIO AspectOfView, ref Guid riid, ref IntPtr ppv)
        {
            return (uint)HRESULT.E_NOTIMPL;
        }
        #endregion
    }
}
