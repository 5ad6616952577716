/*
 * Shows the children of a shell view as list items and sends user actions back to that view. Add
 * builds one row per node from a ResExplorer and appends one icon to each image list. Double-click
 * and Enter pass the selection to the view's RMT_EDT_DoVerb, and label edits go to its rename. A
 * right click builds a shell context menu, dragging starts an OLE drag, and WM_COMMAND menu ids go
 * to RMTasks.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using ValleTra.WinShell;
using ValleTra.WinShell.COMInterfaces;
using ValleTra.Properties;

namespace ValleTra.InfoManager.ShellInterfaceImp
{
	/// <summary>
	/// The list of a ShellViewImp; each item's Tag is its InfoNode.
	/// </summary>
	internal class LVWindow : ListView, IComparer
	{
		internal ShellViewImp ShellView;
		internal bool IsEditing;
		/// <summary>
		/// Holds the native edit box while a label is being edited, and zero otherwise.
		/// </summary>
		internal IntPtr editHandler;

		public LVWindow()
		{
			SmallImageList = new ImageList();
			SmallImageList.ColorDepth = ColorDepth.Depth32Bit;
			SmallImageList.ImageSize = new Size(16, 16);
			LargeImageList = new ImageList();
			LargeImageList.ColorDepth = ColorDepth.Depth32Bit;
			LargeImageList.ImageSize = new Size(32, 32);
			LabelEdit = true;
		}

		internal InfoNode[] SelectedNodes
		{
			get
			{
				// Null rather than an empty array when nothing is selected.
				if (SelectedItems.Count == 0)
					return null;
				InfoNode[] nodes = new InfoNode[SelectedItems.Count];
				for (int i = 0; i < nodes.Length; i++)
					nodes[i] = SelectedItems[i].Tag as InfoNode;
				return nodes;
			}
		}

		internal void Add(InfoNode node)
		{
			Add(new InfoNode[] { node }, true, true);
		}

		/// <summary>
		/// Adds items the way ShellViewImp.LoadInfoFolderContent fills them; select makes the new
		/// items the selection, sort puts them in their place.
		/// </summary>
		internal void Add(InfoNode[] nodes, bool select, bool sort)
		{
			if (select)
				SelectedItems.Clear();
			foreach (InfoNode node in nodes)
			{
				ResExplorer re = new ResExplorer(node);
				bool folder = (node.NodeType & InfoNodeType.InfoFolder) == InfoNodeType.InfoFolder;
				Icon icon = folder ? Resources.infoFolderClosed : (re.IsValid ? re.LargeIcon : Resources.none);
				// Folders and missing targets put the same icon in both lists; a valid target gets
				// a separate 16x16 copy.
				SmallImageList.Images.Add(folder || !re.IsValid ? icon : re.SmallIcon);
				LargeImageList.Images.Add(icon);

				ListViewItem item = new ListViewItem(node.Name);
				item.SubItems.Add(re.Size >= 0 ? re.Size.ToString() : String.Empty).Name = "size";
				item.SubItems.Add(folder ? "InfoSpace Folder" : re.TypeName).Name = "typeName";
				item.SubItems.Add(re.IsValid ? re.LastWriteTime.ToString() : String.Empty).Name = "lastWriteTime";
				item.SubItems.Add(re.IsValid ? re.CreationTime.ToString() : String.Empty).Name = "creationTime";
				// Both lists just grew by one, so the last index is this node's icon in either
				// view mode.
				item.ImageIndex = LargeImageList.Images.Count - 1;
				item.Tag = node;
				Items.Add(item);
				item.Selected = select;
			}
			if (sort)
				Sort();
		}

		internal int GetItemIndex(InfoNode node)
		{
			for (int i = 0; i < Items.Count; i++)
			{
				if (Items[i].Tag == node)
					return i;
			}
			return -1;
		}

		internal void GetListItem(InfoNode node, out ListViewItem item)
		{
			int i = GetItemIndex(node);
			item = i < 0 ? null : Items[i];
		}

		internal void SetSorting(bool sorting)
		{
			ListViewItemSorter = sorting ? this : null;
		}

		// folders first, then by name: the nodes' own order
		int IComparer.Compare(object x, object y)
		{
			return ((x as ListViewItem).Tag as InfoNode).CompareTo((y as ListViewItem).Tag);
		}

		protected override void OnMouseDoubleClick(MouseEventArgs e)
		{
			base.OnMouseDoubleClick(e);
			if (e.Button == MouseButtons.Left && SelectedItems.Count > 0)
				ShellView.RMT_EDT_DoVerb(SelectedNodes, true);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			if (e.KeyCode == Keys.Enter && SelectedItems.Count > 0)
				ShellView.RMT_EDT_DoVerb(SelectedNodes, true);
		}

		protected override void OnBeforeLabelEdit(LabelEditEventArgs e)
		{
			base.OnBeforeLabelEdit(e);
			IsEditing = !e.CancelEdit;
			// Sent straight to DefWndProc so the native control answers, leaving the edit box
			// handle in m.Result.
			Message m = Message.Create(Handle, 0x1018 /*LVM_GETEDITCONTROL*/, IntPtr.Zero, IntPtr.Zero);
			DefWndProc(ref m);
			editHandler = m.Result;
		}

		protected override void OnAfterLabelEdit(LabelEditEventArgs e)
		{
			// Editing ends here whatever the outcome. A null Label, from a cancelled edit, skips
			// the rename below.
			IsEditing = false;
			editHandler = IntPtr.Zero;
			// a refused name leaves the old label in place
			if (e.Label != null && !ShellView.RMT_EDT_Rename(Items[e.Item].Tag as InfoNode, e.Label))
				e.CancelEdit = true;
			base.OnAfterLabelEdit(e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			if (e.Button != MouseButtons.Right)
				return;
			ListViewItem hit = GetItemAt(e.X, e.Y);
			// Right-clicking an unselected item makes it the only selection. Right-clicking empty
			// space clears the selection, so the menu then gets null nodes.
			if (hit == null || !hit.Selected)
				SelectedItems.Clear();
			if (hit != null)
				hit.Selected = true;
			IntPtr hwnd = Handle;
			Point pt = PointToScreen(e.Location);
			IContextMenu menu = new IContextMenuImp(ShellView.iShellFolder, SelectedNodes, hwnd);
			IntPtr hMenu = ShellAPIs.CreatePopupMenu();
			// Items may take command ids 0 through 0x7FFF. With TPM_RETURNCMD, the chosen id comes
			// back as the return value, and 0 when the menu is dismissed.
			menu.QueryContextMenu(hMenu, 0, 0, 0x7FFF, ShellAPIs.CMF.NORMAL);
			int cmd = ShellAPIs.TrackPopupMenuEx(hMenu, 0x100 /*TPM_RETURNCMD*/, pt.X, pt.Y, hwnd, IntPtr.Zero);
			if (cmd != 0)
			{
				ShellAPIs.CMINVOKECOMMANDINFO ici = new ShellAPIs.CMINVOKECOMMANDINFO();
				ici.cbSize = Marshal.SizeOf(ici);
				ici.hwnd = hwnd;
				// The command id travels in lpVerb as an integer rather than a string pointer,
				// which CMINVOKECOMMANDINFO allows for ids whose high word is zero.
				ici.lpVerb = (IntPtr)cmd;
				ici.nShow = 1;
				// InvokeCommand takes a raw pointer, so the struct is copied to unmanaged memory
				// and freed as soon as the call returns.
				IntPtr p = Marshal.AllocHGlobal(ici.cbSize);
				Marshal.StructureToPtr(ici, p, false);
				menu.InvokeCommand(p);
				Marshal.FreeHGlobal(p);
			}
			ShellAPIs.DestroyMenu(hMenu);
		}

		protected override void OnItemDrag(ItemDragEventArgs e)
		{
			base.OnItemDrag(e);
			uint effect;
			// Blocks until the drop finishes or is cancelled, offering copy or move.
			ShellAPIs.DoDragDrop(new IDataObjectImp(ShellView.iShellFolder.infoFolder, SelectedNodes), new IDropSourceImp(),
				1 | 2 /*DROPEFFECT_COPY | DROPEFFECT_MOVE*/, out effect);
		}

		protected override void WndProc(ref Message m)
		{
			// menu commands (high word 0) go to the view's tasks; notifications from child controls do not
			if (m.Msg == 0x0111 /*WM_COMMAND*/ && ((long)m.WParam >> 16) == 0 && ShellView != null)
			{
				RMTasks.ProcessCmd((uint)(long)m.WParam & 0xFFFF, ShellView.iShellFolder, SelectedNodes, Handle, IntPtr.Zero);
				return;
			}
			base.WndProc(ref m);
		}
	}
}
