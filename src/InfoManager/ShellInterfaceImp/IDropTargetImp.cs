/*
 * Receives OLE drag and drop onto an info folder, bound either to a shell view or directly to a
 * shell folder. DragEnter sorts the data into info-space data (copy or move), outside data (copy)
 * or unusable data (none), and caches that effect, which DragOver then repeats for each mouse
 * move. DragDrop passes the data to RMTasks.DropData for the target folder, shows the new nodes in
 * the list view when bound to a view, and saves the info tree. ParentFolder and ShellFolder prefer
 * the direct folder and otherwise fall back to the view's folder.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using ValleTra.InfoManager;
using ValleTra.WinShell;
using static ValleTra.WinShell.ShellAPIs;
using ValleTra.WinShell.COMInterfaces;
using IDataObject = ValleTra.WinShell.COMInterfaces.IDataObject;
using IDropTarget = ValleTra.WinShell.COMInterfaces.IDropTarget;


namespace ValleTra.InfoManager.ShellInterfaceImp
{
	[ComVisible(false)]
	internal class IDropTargetImp : IDropTarget, IDisposable
	{

		ShellViewImp iShellView;
		ShellFolderImp iShellFolder;
		/// <summary>
		/// The effect chosen in DragEnter, returned unchanged by every DragOver call.
		/// </summary>
		DragDropEffects dragEffect;


		internal InfoFolder ParentFolder
		{
			get
			{
				if (iShellFolder != null)
					return iShellFolder.infoFolder;
				else
					return iShellView.iShellFolder.infoFolder;
			}
		} // ParentFolder

		internal ShellFolderImp ShellFolder
		{
			get
			{
				if (iShellFolder != null)
					return iShellFolder;
				else
					return iShellView.iShellFolder;
			}
		} // ShellFolder

		public IDropTargetImp(ShellViewImp shellView)
		{
			iShellView = shellView;
			iShellFolder = null;
		} // IDropTargetImp

		public IDropTargetImp(ShellFolderImp iFolder)
		{
			iShellView = null;
			iShellFolder = iFolder;
		} // IDropTargetImp

		void IDisposable.Dispose()
		{			
		} // Dispose

		~IDropTargetImp()
		{
			((IDisposable)this).Dispose();
		} // ~IDropTargetImp



	#region IDropTarget Members

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
		int IDropTarget.DragEnter(IntPtr pDataObj, MK grfKeyState, POINT pt,
			ref DragDropEffects pdwEffect)
		{
			// Wraps the incoming COM pointer, and iDataObj is null when the object lacks the
			// expected interface.
			Object oDataObj = Marshal.GetObjectForIUnknown(pDataObj);
			IDataObject iDataObj = oDataObj as IDataObject;


			if (RMTasks.IsDataFromInfoSpace(iDataObj))
			{
				pdwEffect = DragDropEffects.Copy | DragDropEffects.Move;
			}
			else if (RMTasks.IsDataFromOutside(iDataObj))
			{
				pdwEffect = DragDropEffects.Copy;
			}
			else
			{
				pdwEffect = DragDropEffects.None;
			}
			dragEffect = pdwEffect;


			return Win32Errors.S_OK;
		} // DragEnter

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
		int IDropTarget.DragOver(MK grfKeyState, POINT pt, ref DragDropEffects pdwEffect)
		{
			pdwEffect = dragEffect;
			return Win32Errors.S_OK;
		} // DragOver

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
		int IDropTarget.DragLeave()
		{
			return Win32Errors.S_OK;
		} // DragLeave

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
		int IDropTarget.DragDrop(IntPtr pDataObj, MK grfKeyState, POINT pt, ref DragDropEffects pdwEffect)
		{
			// The wait cursor stays up while nodes are created and the tree is saved, and it is
			// reset on both return paths.
			Cursor.Current = Cursors.WaitCursor;

			Object oDataObj = Marshal.GetObjectForIUnknown(pDataObj);
			IDataObject iDataObj = oDataObj as IDataObject;

			InfoNode[] nodes = RMTasks.DropData(ParentFolder, iDataObj);
			// No nodes created means nothing to show or save, yet the call still reports success.
			if (nodes == null || nodes.GetLength(0) == 0)
			{
				Cursor.Current = Cursors.Default;
				return Win32Errors.S_OK;
			}

			if (iShellView != null)
				iShellView.ListView.Add(nodes, false, true);

			if (nodes != null)
				ShellFolder.SaveInfoTree(true);

			Cursor.Current = Cursors.Default;

			return Win32Errors.S_OK;
		} // DragDrop

		#endregion
	} // class IDropTargetImp.
} // ValleTra.InfoManager.ShellInterfaceImp
