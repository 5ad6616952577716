/*
 * Declares the enums for node states, event kinds, icon sizes, verbs and command ids, and the
 * static RMTasks class that carries out those commands on an info tree shown in a Windows shell
 * view. Menu verbs become ids through the Command table, which Initialize must fill before
 * GetCmdIDFromVerb can resolve anything; GetCommandString and GetHelpString map ids back to text.
 * ProcessCmd is the dispatcher: it calls Copy, Paste and the tree and view methods, then saves the
 * tree and posts shell change notices. Incoming data is either packed subtrees in the program's
 * own clipboard format, which are moved into the target folder, or a file drop list, from which
 * new items are created; DropData accepts the same two forms for drag and drop. When the software
 * is unregistered, adding nodes past InfoTreeManager.MaxLevel asks the user to register and then
 * gives up.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Collections;
using System.IO;
using System.Xml.XPath;
using ValleTra.InfoManager.ShellInterfaceImp;
using ValleTra.WinShell;
using ValleTra.WinShell.COMInterfaces;

using DateInfo = System.String;
using HIGHLIGHTINFO = System.Collections.Hashtable;
using FORMATETC = System.Runtime.InteropServices.ComTypes.FORMATETC;
using STGMEDIUM = System.Runtime.InteropServices.ComTypes.STGMEDIUM;
using DVASPECT = System.Runtime.InteropServices.ComTypes.DVASPECT;
using TYMED = System.Runtime.InteropServices.ComTypes.TYMED;

namespace ValleTra.InfoManager 
{
	public enum NodeState{Normal, ShallowDeleted,  DeepDeleted, ShallowCut, DeepCut }
	/// <summary>
	/// Numbering starts at 1, so the eight members run from 1 to 8 in order and none of them is 0.
	/// </summary>
	public enum InfoEventType:uint {InfoNodeIDChanged=1, InfoNodeTypeChanged, InfoItemDataUpdated, InfoItemDataMissing,
										InfoNodeNameChanged, InfoNodeDeleted, InfoFolderContentChanged, InfoNodeCreated};
	public enum IconSize : uint {Large=0, Small=1}
	public enum ObjectVerb {edit, explore, find, open, print, NULL, properties, openwith}

	/// <summary>
	/// Several names share a value: IDM_RMT_CONTREL_OPEN and IDM_RMT_CONTREL_EDIT are both 0x6200,
	/// and IDM_RMT_VIEW_HELP and IDM_RMT_OPEN are both 10. Code that switches on the number cannot
	/// tell these pairs apart. The transaction codes 0 to 9 form a small range of their own below
	/// IDM_BASE.
	/// </summary>
	public enum RMTaskID : uint
	{
		IDM_BASE = 0x6000,
		IDM_RMT_DATATRANS_COPY = 0x7019,
		IDM_RMT_DATATRANS_CUT = 0x7018,
		IDM_RMT_DATATRANS_DEEP_CUT = 0x6301,
		IDM_RMT_DATATRANS_PASTE = 0x701A,
		IDM_RMT_VIEW_REFRESH = 0x7103,
		IDM_RMT_VIEW_SELECTALL = 0x7021,
		IDM_RMT_VIEW_INVERTSELECTION = 0x7022,
		IDM_RMT_VIEWMODE_TILES = 0x7029,
		IDM_RMT_VIEWMODE_ICONS = 0x702A,
		IDM_RMT_VIEWMODE_LIST = 0x702B,
		IDM_RMT_VIEWMODE_DETAILS = 0x702C,
		IDM_RMT_SPACEREL_DELETE = 0x7011,
		IDM_RMT_SPACEREL_DEEPT_DELETE = 0x6302,
		IDM_RMT_SPACEREL_RENAME = 0x7012,
		IDM_RMT_SPACEREL_FIND = 0x6110,
		IDM_RMT_CONTREL_PROPERTIES = 0x7013,
		IDM_RMT_CONTREL_OPEN = 0x6200,
		IDM_RMT_CONTREL_EXP = 0x6201,
		IDM_RMT_CONTREL_EDIT = 0x6200,
		IDM_RMT_COMBO_CREATEFOLDER = 0x6100,
		IDM_RMT_SYNC_VIEW = 0x6400,
		IDM_RMT_BASE_INFOTREE = 0x791C,
		IDM_RMT_REG_INFOTREE = 0x79F1,
		IDM_RMT_IMP_INFOTREE = 0x79F2,
		IDM_RMT_EXP_INFOTREE = 0x79F3,
		IDM_RMT_VIEW_HELP = 10,
		IDM_RMT_EDT_TRANSACTION_SHALLOW_CUT = 0,
		IDM_RMT_EDT_TRANSACTION_DEEP_CUT = 1,
		IDM_RMT_EDT_TRANSACTION_COPY = 2,
		IDM_RMT_EDT_TRANSACTION_PASTE = 3,
		IDM_RMT_EDT_TRANSACTION_CREATE = 4,
		IDM_RMT_EDT_TRANSACTION_RENAME = 5,
		IDM_RMT_EDT_TRANSACTION_DEEP_DELETE = 6,
		IDM_RMT_EDT_TRANSACTION_SHALLOW_DELETE = 7,
		IDM_RMT_EDT_TRANSACTION_CREATE_INFOFILE = 8,
		IDM_RMT_EDT_TRANSACTION_CREATE_INFOFOLDER = 9,
		IDM_RMT_OPEN = 10,
		/// <summary>
		/// These aliases reuse values that already exist, so ToString on such an id may return
		/// either name, and casts between the two spellings are free.
		/// </summary>
		OpenTask = IDM_RMT_CONTREL_OPEN,
		Tiles = IDM_RMT_VIEWMODE_TILES,
		SmallIcon = IDM_RMT_VIEWMODE_ICONS,
		List = IDM_RMT_VIEWMODE_LIST,
		View = IDM_RMT_VIEWMODE_DETAILS,
		Refresh = IDM_RMT_VIEW_REFRESH,
		Paste = IDM_RMT_DATATRANS_PASTE,
		AddFolder = IDM_RMT_COMBO_CREATEFOLDER,
		MarkedDataCopy = IDM_RMT_DATATRANS_COPY,
		Delete = IDM_RMT_SPACEREL_DELETE,
		Rename = IDM_RMT_SPACEREL_RENAME,
		Register = IDM_RMT_REG_INFOTREE,
		Import = IDM_RMT_IMP_INFOTREE,
		Export = IDM_RMT_EXP_INFOTREE
	}

	#region RMTasks class

	/// <summary>
	/// Static helpers that turn verbs into ids, ids into text, and clipboard or drag data into
	/// nodes. ProcessCmd is the single entry point that carries out a command for a shell folder.
	/// </summary>
	internal class RMTasks
	{
		/// <summary>
		/// Keys are compared ordinally with case ignored, so "Cut" and "CUT" both find the cut id.
		/// Values are boxed RMTaskID members.
		/// </summary>
		public static Hashtable Command = new Hashtable(13, StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Hashtable.Add throws ArgumentException on a key that is already present, so this must
		/// run exactly once, and before any verb lookup.
		/// </summary>
		public static void Initialize()
		{
			Command.Add("cut", RMTaskID.IDM_RMT_DATATRANS_CUT);
			Command.Add("deep cut", RMTaskID.IDM_RMT_DATATRANS_DEEP_CUT);
			Command.Add("copy", RMTaskID.IDM_RMT_DATATRANS_COPY);
			Command.Add("paste", RMTaskID.IDM_RMT_DATATRANS_PASTE);
			Command.Add("rename", RMTaskID.IDM_RMT_SPACEREL_RENAME);
			Command.Add("delete", RMTaskID.IDM_RMT_SPACEREL_DELETE);
			Command.Add("deep delete", RMTaskID.IDM_RMT_SPACEREL_DEEPT_DELETE);
			Command.Add("open", RMTaskID.IDM_RMT_CONTREL_OPEN);
			Command.Add("create", RMTaskID.IDM_RMT_COMBO_CREATEFOLDER);
			Command.Add("synchronize", RMTaskID.IDM_RMT_SYNC_VIEW);
			Command.Add("register", RMTaskID.IDM_RMT_REG_INFOTREE);
			Command.Add("export", RMTaskID.IDM_RMT_EXP_INFOTREE);
			Command.Add("import", RMTaskID.IDM_RMT_IMP_INFOTREE);
			Command.Add("help", RMTaskID.IDM_RMT_VIEW_HELP);

		}
		/// <summary>
		/// Gives the inverse of the Command table for the same fourteen ids. Any other id, such as
		/// IDM_RMT_VIEWMODE_TILES, falls to default and yields an empty string.
		/// </summary>
		public static string GetCommandString(RMTaskID id)
		{
			// The correpond of the command id and the helpstring is still depend on the
			// implement of the application
			string res = string.Empty;
			switch(id)
			{
				case RMTaskID.IDM_RMT_DATATRANS_CUT:
					res="cut";
					break;
				case RMTaskID.IDM_RMT_DATATRANS_DEEP_CUT:
					res="deep cut";
					break;
				case RMTaskID.IDM_RMT_DATATRANS_COPY:
					res="copy";
					break;
				case RMTaskID.IDM_RMT_DATATRANS_PASTE:
					res="paste";
					break;
				case RMTaskID.IDM_RMT_SPACEREL_RENAME:
					res="rename";
					break;
				case RMTaskID.IDM_RMT_SPACEREL_DELETE:
					res="delete";
					break;
				case RMTaskID.IDM_RMT_SPACEREL_DEEPT_DELETE:
					res="deep delete";
					break;
				case RMTaskID.IDM_RMT_CONTREL_OPEN:
					res="open";
					break;
				case RMTaskID.IDM_RMT_COMBO_CREATEFOLDER:
					res="create";
					break;
				case RMTaskID.IDM_RMT_SYNC_VIEW:
					res="synchronize";
					break;
				case RMTaskID.IDM_RMT_REG_INFOTREE:
					res="register";
					break;
				case RMTaskID.IDM_RMT_EXP_INFOTREE:
					res="export";
					break;
				case RMTaskID.IDM_RMT_IMP_INFOTREE:
					res="import";
					break;
				case RMTaskID.IDM_RMT_VIEW_HELP:
					res="help";
					break;
				default:
					break;
			}
			return res;
		}
		/// <summary>
		/// Covers the same ids as GetCommandString. Deep cut and deep delete return only their verb
		/// text, and an unknown id returns an empty string.
		/// </summary>
		public static string GetHelpString(RMTaskID id)
		{
			// The correpond of the command id and the helpstring is still depend on the
			// implement of the application
			string res = string.Empty;
			switch(id)
			{
				case RMTaskID.IDM_RMT_DATATRANS_CUT:
					res="Removes the selected items and copies them onto " +
						"the Clipboard. The related file system objects are kept unchanged.";
					break;
				case RMTaskID.IDM_RMT_DATATRANS_DEEP_CUT:
					res="deep cut";
					break;
				case RMTaskID.IDM_RMT_DATATRANS_COPY:
					res="Copies the selected items onto the Clipboard. To put them in the new " +
						"location, use the Paste command.";
					break;
				case RMTaskID.IDM_RMT_DATATRANS_PASTE:
					res="Inserts the items on the Clipboard to the selected location.";
					break;
				case RMTaskID.IDM_RMT_SPACEREL_RENAME:
					res="Renames the selected item.";
					break;
				case RMTaskID.IDM_RMT_SPACEREL_DELETE:
					res="Deletes the items in the Info tree file, " +
						"the correponding filesystem files are kept unchanged.";
					break;
				case RMTaskID.IDM_RMT_SPACEREL_DEEPT_DELETE:
					res="deep delete";
					break;
				case RMTaskID.IDM_RMT_CONTREL_OPEN:
					res="Opens the corresponding filesystem item or items.";
					break;
				case RMTaskID.IDM_RMT_COMBO_CREATEFOLDER:
					res="Creates a new, empty InfoSpace folder.";
					break;
				case RMTaskID.IDM_RMT_SYNC_VIEW:
					res="Synchronizes the Info tree file.";
					break;
				case RMTaskID.IDM_RMT_REG_INFOTREE:
					res="Registers the software.";
					break;
				case RMTaskID.IDM_RMT_EXP_INFOTREE:
					res="Exports the current displayed Info tree file";
					break;
				case RMTaskID.IDM_RMT_IMP_INFOTREE:
					res="Imports an Info tree file to display.";
					break;
				case RMTaskID.IDM_RMT_VIEW_HELP:
					res="Displays the help.";
					break;
				default:
					break;
			}
			return res;
		}
		public static UInt32 GetCmdIDFromVerb(IntPtr ptrVerb)
		{
			// Reads the native string at ptrVerb up to its terminator, using the platform's
			// default character set.
			string verb = Marshal.PtrToStringAuto(ptrVerb);
			// The lookup ignores case; an unknown verb gives 0, which the caller refuses.
			object id = Command[verb];
			// Unboxing the stored RMTaskID straight to uint is allowed because uint is the enum's
			// underlying type.
			return id == null ? 0 : (uint)id;
		}
		/// <summary>
		/// For a WinForms data object, returns true as soon as one listed format name equals the
		/// subtree format name. It is false when no listed name matches.
		/// </summary>
		public static bool IsDataFromInfoSpace(System.Windows.Forms.IDataObject data)
		{
			// Check if it is from another info space
			string[] formats = data.GetFormats();
			for(int i=0;i<formats.GetLength(0);i++)
			{
				if( formats[i].CompareTo(IDataObjectImp.CFSTR_INFOSPACESUBTREES)==0 )
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Asks the native data object whether it could supply packed subtrees, without fetching or
		/// allocating any data.
		/// </summary>
		public static bool IsDataFromInfoSpace(ValleTra.WinShell.COMInterfaces.IDataObject data)
		{
			// query if the data object is from InfoSpace
			FORMATETC fmteTest = new FORMATETC();
			// FORMATETC keeps cfFormat as a short, so the registered format number is narrowed
			// here. Content aspect, lindex -1 and HGLOBAL must match exactly how the subtrees are
			// offered.
			fmteTest.cfFormat = (short)IDataObjectImp.iCFInfoSpaceSubTrees;
			fmteTest.ptd = IntPtr.Zero;
			fmteTest.dwAspect = DVASPECT.DVASPECT_CONTENT;
			fmteTest.lindex = -1;
			fmteTest.tymed = TYMED.TYMED_HGLOBAL;
			uint res = data.QueryGetData(ref fmteTest);
			// Only S_OK counts. Every other HRESULT, including S_FALSE, gives false.
			return ( res == System.Convert.ToUInt32(HResult.S_OK) );
		}
		/// <summary>
		/// Checks the system clipboard itself rather than a supplied object. Paste relies on this.
		/// </summary>
		public static bool IsDataFromInfoSpace() 
		{
			return Clipboard.ContainsData(IDataObjectImp.CFSTR_INFOSPACESUBTREES);
		}
		public static bool IsDataFromOutside(System.Windows.Forms.IDataObject data)
		{
			// Check if it is from somewhere else
			return data.GetDataPresent(DataFormats.FileDrop);
		}
		public static bool IsDataFromOutside(ValleTra.WinShell.COMInterfaces.IDataObject data)
		{
			FORMATETC fmteTest = new FORMATETC();
			// 15 is the standard CF_HDROP clipboard format, the file list the shell puts on drag
			// and copy.
			fmteTest.cfFormat = 15; // FilenameDropList
			fmteTest.ptd = IntPtr.Zero;
			fmteTest.dwAspect = DVASPECT.DVASPECT_CONTENT;
			fmteTest.lindex = -1;
			fmteTest.tymed = TYMED.TYMED_HGLOBAL;
			uint res = data.QueryGetData(ref fmteTest);
			return ( res == System.Convert.ToUInt32(HResult.S_OK) );
		}
		public static bool IsDataFromOutside()
		{
			return Clipboard.ContainsFileDropList();
		}
		/// <summary>
		/// True when the clipboard holds either of the two forms Paste can use.
		/// </summary>
		public static bool IsClipboardDataAvailable() 
		{
			return ( Clipboard.ContainsData(IDataObjectImp.CFSTR_INFOSPACESUBTREES) || 
					Clipboard.ContainsFileDropList() );
		}
		/// <summary>
		/// The subtree form is tested first. If the clipboard carries both forms, the file drop is
		/// ignored. The result is null when nothing applies or the paste is refused, and an array,
		/// possibly empty, otherwise.
		/// </summary>
		public static InfoNode[] Paste(InfoFolder parent)
		{
			ArrayList arr = new ArrayList(10);
			// Check if data are from infospace
			if( IsDataFromInfoSpace() )
			{
				IntPtr p;
				// OleGetClipboard hands over a counted reference. GetObjectForIUnknown takes a
				// reference of its own for the wrapper, so releasing p straight away leaves
				// ptodata valid.
				ShellAPIs.OleGetClipboard(out p);
				ValleTra.WinShell.COMInterfaces.IDataObject ptodata = Marshal.GetObjectForIUnknown(p) as ValleTra.WinShell.COMInterfaces.IDataObject;
				Marshal.Release(p);

				FORMATETC fmte = new FORMATETC();
				fmte.cfFormat = (short)IDataObjectImp.iCFInfoSpaceSubTrees;
				fmte.ptd = IntPtr.Zero;
				fmte.dwAspect = DVASPECT.DVASPECT_CONTENT;
				fmte.lindex = -1;
				fmte.tymed = TYMED.TYMED_HGLOBAL;
				STGMEDIUM stgm;
				
				// The returned HRESULT is not examined. Only the medium type decides whether data
				// arrived.
				ptodata.GetData(ref fmte, out stgm);
				InfoFolder subtree = null;

				// Only an HGLOBAL medium is unpacked and freed here. With any other medium,
				// subtree stays null and the method returns null.
				if(stgm.tymed == TYMED.TYMED_HGLOBAL)
				{
					subtree = IDataObjectImp.UnPackSubTreeStream(stgm.unionmember);
					Marshal.FreeHGlobal(stgm.unionmember);
				}
				if(subtree == null)
					return null;

				// Saling restriction, need to register to create new object above the maximum level
				if( !InfoTreeManager.Registered() && parent.Level >= InfoTreeManager.MaxLevel )
				{
					// Whatever the user answers, the paste is abandoned and null is returned.
					// Example: with MaxLevel 3, a parent at level 3 is refused here, while the
					// file-drop branch below (strict >) still accepts level 3 and refuses only
					// from level 4.
					DialogResult choice = MessageBox.Show("You need to register the software to create " +
															"an InfoSpace directory above the level " +
															InfoTreeManager.MaxLevel + ".\n Do you want to register?" , "InfoSpace Drive",
															MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);
					if(choice == DialogResult.Yes)
					{
						RegBox regbox = new RegBox(false);
						regbox.ShowDialog();
					}
					return null;
				}

				// Use move, so that we can easily keep ID unchange
				while( subtree.Count > 0)
				{
					// The loop ends only because each pass shrinks subtree. A successful MoveTo
					// takes the node out of it, and a failed one is removed on the next line.
					// Moving rather than copying keeps each node's ID.
					InfoNode res = subtree[0].MoveTo(parent);
					if(res != null)
						arr.Add(res);
					else
						subtree.Remove(subtree[0]);
				}
				
				// The typed ToArray yields an InfoNode[] directly, so the as cast never produces
				// null here.
				return arr.ToArray(typeof(InfoNode)) as InfoNode[];
			}

			// Check if data is from outside
			if( IsDataFromOutside() )
			{
				// Saling restriction, need to register to create new object above the maximum level
				if( !InfoTreeManager.Registered() && parent.Level > InfoTreeManager.MaxLevel )
				{
					DialogResult choice = MessageBox.Show("You need to register the software to access " +
						"an InfoSpace directory above level " +
						 InfoTreeManager.MaxLevel + ".\n Do you want to register?" , "InfoSpace Drive",
						 MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);
					if(choice == DialogResult.Yes)
					{
						RegBox regbox = new RegBox(false);
						regbox.ShowDialog();
					}
					return null;
				}

				try
				{
					// If the data is not a string array, filedrops is null. The loop then throws,
					// the catch swallows the exception, and the empty arr is returned. A failure
					// partway keeps the items created before it.
					string[] filedrops = Clipboard.GetData(DataFormats.FileDrop) as string[];
					for(int i=0;i<filedrops.GetLength(0);i++)
					{
						// CreateItem returning null skips that path, so the result can be shorter
						// than the drop list.
						InfoItem item = parent.CreateItem(filedrops[i]);
						if(item != null)
							arr.Add(item);
					}

				}
				catch (Exception ex)
				{
					
				}
	
				return arr.ToArray(typeof(InfoNode)) as InfoNode[];
			}
			// Null here means the clipboard held neither form, unlike an empty array, which means
			// nothing could be created.
			return null;
		}
		/// <summary>
		/// Builds a data object over parent and nodes and makes it the clipboard content. The
		/// returned int is the HRESULT of OleSetClipboard.
		/// </summary>
		public static int Copy(InfoFolder parent, InfoNode[] nodes)
		{
			IDataObjectImp o = new IDataObjectImp(parent, nodes);
			// Register all needed formats
			ShellAPIs.RegisterClipboardFormat(IDataObjectImp.CFSTR_FILEDESCRIPTORA);
			ShellAPIs.RegisterClipboardFormat(IDataObjectImp.CFSTR_FILECONTENTS);
			ShellAPIs.RegisterClipboardFormat("Shell IDList Array");
			ShellAPIs.RegisterClipboardFormat(IDataObjectImp.CFSTR_INFOSPACESUBTREES);
			return ShellAPIs.OleSetClipboard( o );

		}
		/// <summary>
		/// Same flow as Paste but on a dropped data object. The two format checks are independent,
		/// so an object with both forms has its subtrees moved and its files turned into items, all
		/// in one result.
		/// </summary>
		public static InfoNode[] DropData(InfoFolder parent, ValleTra.WinShell.COMInterfaces.IDataObject dataobj)
		{
			// Check if it is from another info space
			ArrayList arr = new ArrayList(5);
			InfoNode res;
			int i;

			// Drop from InfoSpaceFolder
			if( IsDataFromInfoSpace(dataobj) )
			{
				FORMATETC fmte;
				fmte.cfFormat = (short)IDataObjectImp.iCFInfoSpaceSubTrees;
				fmte.ptd = IntPtr.Zero;
				fmte.dwAspect = DVASPECT.DVASPECT_CONTENT;
				fmte.lindex = -1;
				fmte.tymed = TYMED.TYMED_HGLOBAL;
				STGMEDIUM stgm;		
				// GetData runs before the registration check, so the refusal path below must free
				// the HGLOBAL before it returns.
				dataobj.GetData(ref fmte, out stgm);

				// Saling restriction, need to register to create new object above the maximum level
				if( !InfoTreeManager.Registered() && parent.Level >= InfoTreeManager.MaxLevel )
				{
					DialogResult choice = MessageBox.Show("You need to register the software to create " +
															"an InfoSpace directory above the level " +
															InfoTreeManager.MaxLevel + ".\n Do you want to register?" , "InfoSpace Drive",
															MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);
					if(choice == DialogResult.Yes)
					{
						RegBox regbox = new RegBox(false);
						regbox.ShowDialog();
					}
					Marshal.FreeHGlobal(stgm.unionmember);
					return null;
				}


				InfoFolder subtree = null;
				// The HGLOBAL from GetData is unpacked here and then freed, as in Paste.
				subtree = IDataObjectImp.UnPackSubTreeStream(stgm.unionmember);
				Marshal.FreeHGlobal(stgm.unionmember);
				if(subtree == null)
					return null;
						   
				// As in Paste: MoveTo removes the moved node from subtree, so always take the first.
				while(subtree.Count > 0)
				{
					res = subtree[0].MoveTo(parent);
					if(res != null)
						arr.Add(res);
					else
						subtree.Remove(subtree[0]);
				}
			}

			// Drop from outside directory
			if( IsDataFromOutside(dataobj) )
			{
				// Saling restriction, need to register to access object above the maximum level
				if( !InfoTreeManager.Registered() && parent.Level > InfoTreeManager.MaxLevel )
				{
					DialogResult choice = MessageBox.Show("You need to register the software to access " +
						"an InfoSpace directory above level " +
						 InfoTreeManager.MaxLevel + ".\n Do you want to register?" , "InfoSpace Drive",
						 MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);
					if(choice == DialogResult.Yes)
					{
						RegBox regbox = new RegBox(false);
						regbox.ShowDialog();
					}
					return null;
				}


				FORMATETC fmte;
				fmte.cfFormat = 15; // FilenameDropList
				fmte.ptd = IntPtr.Zero;
				fmte.dwAspect = DVASPECT.DVASPECT_CONTENT;
				fmte.lindex = -1;
				fmte.tymed = TYMED.TYMED_HGLOBAL;
				STGMEDIUM stgm;
				dataobj.GetData(ref fmte, out stgm);

				// The file list is copied into managed strings first, so the native block can be
				// freed before any item is created.
				string[] filedrops = IDataObjectImp.UnPackFileDropList(stgm.unionmember);
				Marshal.FreeHGlobal(stgm.unionmember);
				try
				{
					for(i=0;i<filedrops.GetLength(0);i++)
					{
						InfoItem item = parent.CreateItem(filedrops[i]);
						if(item != null)
							arr.Add(item);
					}
				}
				catch (Exception ex)
				{
					
				}
			}
			return arr.ToArray(typeof(InfoNode)) as InfoNode[];
		}
		public static InfoNode[] GetInfoNodeFromData()
		{
			return null;
		}

		/// <summary>
		/// Carries out one command for the folder behind iShellFolder. nodes is the selection, and
		/// hWnd is the owner window for shell execution. Most branches update both the in-memory
		/// tree and the optional list view, then persist with SaveInfoTree(true).
		/// </summary>
		public static void ProcessCmd(uint cmdID, ShellFolderImp iShellFolder, InfoNode[] nodes, IntPtr hWnd, IntPtr lParam)
		{
			ListViewItem item;
			int i;

			switch(cmdID)
			{
				case (uint)RMTaskID.IDM_RMT_DATATRANS_COPY: // Copy
					// The view and its list view may be absent, as when the command comes from a
					// context menu, so cursor changes are guarded.
					if( iShellFolder.iShellView != null && iShellFolder.iShellView.ListView != null)
						iShellFolder.iShellView.ListView.Cursor = Cursors.WaitCursor;
					Copy(iShellFolder.infoFolder, nodes);
					if( iShellFolder.iShellView != null && iShellFolder.iShellView.ListView != null)
					{
						iShellFolder.iShellView.ListView.Cursor = Cursors.Default;
					}
					break;
				case (uint)RMTaskID.IDM_RMT_DATATRANS_PASTE: // Paste
					if( !RMTasks.IsClipboardDataAvailable() )
						break;
					Cursor.Current = Cursors.WaitCursor;
					InfoNode[] newNode;
					// With a selected folder the paste goes into nodes[0]; with none, or with an
					// item selected, it goes into the current folder. The list view is only
					// updated when pasting into the current folder, since nodes pasted into a
					// subfolder are not shown here.
					if( null != nodes && nodes.GetLength(0) > 0 && nodes[0] is InfoFolder ) //Paste <g:file...>				
					{
						newNode = RMTasks.Paste(nodes[0] as InfoFolder); // Paste		
					}
					else // Paste [<g:file...> <i:item of InfoTree file...>]
					{
						newNode = 
							RMTasks.Paste(iShellFolder.infoFolder); // Paste
						if(iShellFolder.iShellView != null && iShellFolder.iShellView.ListView != null 
							&& newNode != null && newNode.GetLength(0) > 0)
							iShellFolder.iShellView.ListView.Add(newNode, false, true);
					}
					// Since shell's paste don't invoke notification, make modification here
					if(newNode != null && newNode.GetLength(0) > 0)
						iShellFolder.SaveInfoTree(true);
					Cursor.Current = Cursors.Default;
					break;
				case (uint)RMTaskID.IDM_RMT_SPACEREL_RENAME: // Rename
					if(iShellFolder.iShellView == null || iShellFolder.iShellView.ListView == null || null == nodes)
						break;
					// return and break have the same effect here. Renaming needs exactly one
					// selected node, and zero or several do nothing.
					if( nodes.GetLength(0) != 1 ) return;
					// Starting the label edit hands the rename over to the list view's own
					// editing.
					iShellFolder.iShellView.ListView.GetListItem(nodes[0], out item);
					item.BeginEdit();				
					break;
				case (uint)RMTaskID.IDM_RMT_SPACEREL_DELETE: // Delete
					// The nodes are first removed from the tree, then from the list view by their
					// looked-up index, then the tree is saved. Only after that are the shell
					// notices sent, one per node.
					for(i=0;i<nodes.GetLength(0);i++)
					{
						iShellFolder.infoFolder.Remove(nodes[i]);
					}
					if( iShellFolder.iShellView != null && iShellFolder.iShellView.ListView != null )
					{
						for(i=0;i<nodes.GetLength(0);i++)
						{
							iShellFolder.iShellView.ListView.Items.Remove(iShellFolder.iShellView.ListView.Items[
								iShellFolder.iShellView.ListView.GetItemIndex(nodes[i])]);
						}
					}
					iShellFolder.SaveInfoTree(true);
					for(i=0;i<nodes.GetLength(0);i++)
					{
						// Folders are reported as SHCNE_RMDIR and any other node as SHCNE_DELETE,
						// so the shell updates the right kind of entry.
						ShellAPIs.HChangeNotifyEventID id=ShellAPIs.HChangeNotifyEventID.SHCNE_DELETE;
						if(nodes[i].NodeType == InfoNodeType.InfoFolder)
							id = ShellAPIs.HChangeNotifyEventID.SHCNE_RMDIR;
						ShellAPIs.SHChangeNotify(id, ShellAPIs.HChangeNotifyFlags.SHCNF_FLUSH,
							ShellInterfaceImp.ShellFolderImp.GetFullPIDLFromInfoNode(nodes[i]), IntPtr.Zero);
					}
					break;
				case (uint)RMTaskID.IDM_RMT_CONTREL_OPEN: // Open
					// With no view, only nodes[0] is opened. A folder is detected by testing its
					// type bits against the InfoFolder flag.
					if( null == iShellFolder.iShellView )
					{

						if( ((byte)nodes[0].NodeType & (byte)InfoNodeType.InfoFolder) == (byte)InfoNodeType.InfoFolder )
						{
							ShellAPIs.SHELLEXECUTEINFO shexinfo = new ShellAPIs.SHELLEXECUTEINFO();
							shexinfo.fMask = 0x00000001 | 0x00000004; // SEE_MASK_CLASSNAME | SEE_MASK_IDLIST
							shexinfo.lpClass="folder";
							shexinfo.lpIDList=InfoTreeManager.GetFullPIDLFromInfoNode(nodes[0]);
							shexinfo.lpVerb="open";
							// 1 is SW_SHOWNORMAL, so the folder opens in a normal window.
							shexinfo.nShow = 1;
							shexinfo.hwnd = hWnd;
							shexinfo.cbSize = Marshal.SizeOf(shexinfo);
							bool bRes = ShellAPIs.ShellExecuteEx(ref shexinfo);
							// The PIDL built for lpIDList is owned here and freed once
							// ShellExecuteEx has returned.
							Marshal.FreeCoTaskMem(shexinfo.lpIDList);
						}
						else
						{
							nodes[0].DoVerb();
						}
					}
					else
					{
						// With a view, the whole selection goes to the view's verb handler.
						iShellFolder.iShellView.RMT_EDT_DoVerb(nodes, true);
					}
					break;
				case (uint)RMTaskID.IDM_RMT_COMBO_CREATEFOLDER: //Create
					// The depth limit is tested on the current folder, because the new folder is
					// created inside it.
					if( !InfoTreeManager.Registered() && iShellFolder.infoFolder.Level >= InfoTreeManager.MaxLevel )
					{
						DialogResult choice = MessageBox.Show("You need to register the software to create " +
							"an InfoSpace directory above level " +
							 InfoTreeManager.MaxLevel + ".\n Do you want to register?" , "InfoSpace Drive",
							 MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);
						if(choice == DialogResult.Yes)
						{
							RegBox regbox = new RegBox(false);
							regbox.ShowDialog();
						}
							break;
					}
					// CreateFolder returning null means the name could not be used, so numbered
					// names are tried in turn. Example: if "New Folder" and "New Folder0" exist,
					// the loop ends with "New Folder1".
					InfoFolder folder = iShellFolder.infoFolder.CreateFolder("New Folder");
					int n = 0;
					while(folder == null)
					{
						folder = iShellFolder.infoFolder.CreateFolder("New Folder" + n);
						n++;
					}
					// The tree is saved before the notice, so a shell that re-reads the tree on
					// SHCNE_MKDIR already finds the new folder.
					iShellFolder.SaveInfoTree(true);
					if( iShellFolder.iShellView != null && iShellFolder.iShellView.ListView != null )
						iShellFolder.iShellView.ListView.Add((InfoNode)folder);
					
					IntPtr ptrNewPIDL = InfoTreeManager.GetFullPIDLFromInfoNode(folder);
					// Notify a folder has been created
					ShellAPIs.SHChangeNotify(ShellAPIs.HChangeNotifyEventID.SHCNE_MKDIR, 
						ShellAPIs.HChangeNotifyFlags.SHCNF_FLUSH, ptrNewPIDL, IntPtr.Zero);
					Marshal.FreeCoTaskMem(ptrNewPIDL);
					if( iShellFolder.iShellView == null || iShellFolder.iShellView.ListView == null )
						break;
					// Starts label editing on the new folder, so the user can replace the
					// generated name at once.
					iShellFolder.iShellView.ListView.GetListItem(folder, out item);
					item.BeginEdit();
					break;
				case (uint)RMTaskID.IDM_RMT_SYNC_VIEW: // Sync
					byte[] ptr = iShellFolder.FullPIDL;;
					bool bRefreshed;
					// Re-syncs the root, reloads the folder content into the view and re-enables
					// sorting. These calls assume a view exists.
					iShellFolder.SyncRoot(out bRefreshed);
					iShellFolder.iShellView.LoadInfoFolderContent();
					iShellFolder.iShellView.ListView.SetSorting(true);
					break;
				case (uint)RMTaskID.IDM_RMT_VIEWMODE_TILES:
					iShellFolder.iShellView.UpdateViewMode(ShellAPIs.FOLDERVIEWMODE.FVM_TILE);
					break;
				case (uint)RMTaskID.IDM_RMT_VIEWMODE_ICONS:
					// FVM_FIRST is the first shell view mode, the icon mode.
					iShellFolder.iShellView.UpdateViewMode(ShellAPIs.FOLDERVIEWMODE.FVM_FIRST);
					break;
				case (uint)RMTaskID.IDM_RMT_VIEWMODE_LIST:
					iShellFolder.iShellView.UpdateViewMode(ShellAPIs.FOLDERVIEWMODE.FVM_LIST);
					break;
				case (uint)RMTaskID.IDM_RMT_VIEWMODE_DETAILS:
					iShellFolder.iShellView.UpdateViewMode(ShellAPIs.FOLDERVIEWMODE.FVM_DETAILS);
					break;
				case (uint)RMTaskID.IDM_RMT_VIEW_REFRESH: // Refresh
					// Refresh first reloads the whole tree, found through its root's ID, then runs
					// the same sync and reload as the Sync command.
					ValleTra.InfoManager.ShellInterfaceImp.ShellFolderImp.infoTrees[iShellFolder.infoFolder.Root.ID].RestoreInfoTree();
					// Use the following to make refresh
					ptr = iShellFolder.FullPIDL;;
					iShellFolder.SyncRoot(out bRefreshed);
					iShellFolder.iShellView.LoadInfoFolderContent();
					iShellFolder.iShellView.ListView.SetSorting(true);

					break;
				case (uint)RMTaskID.IDM_RMT_SPACEREL_FIND: // Find
					break;
				case (uint)RMTaskID.IDM_RMT_CONTREL_PROPERTIES: // Properties
					break;

				// Because IDM_RMT_VIEW_HELP and IDM_RMT_OPEN share the value 10, command 10 also
				// lands here and opens the registration dialog.
				case (uint)RMTaskID.IDM_RMT_VIEW_HELP:
				case (uint)RMTaskID.IDM_RMT_REG_INFOTREE:
					RegBox regDialog = new RegBox(InfoTreeManager.Registered());
					regDialog.ShowDialog();
					break;
				case (uint)RMTaskID.IDM_RMT_EXP_INFOTREE:
					SaveFileDialog saveFileDlg = new SaveFileDialog();
					saveFileDlg.Title = "Export";
					// Both dialogs start in the folder that holds the desktop target, and the
					// first filter entry selects .ivs files.
					saveFileDlg.InitialDirectory = 
						Path.GetDirectoryName(ShellFolderImp.GetDeskTopTarget());
					saveFileDlg.Filter = ShellFolderImp.FILE_TYPE_IDENT+"s (*.ivs)|*.ivs|All files (*.*)|*.*" ;
					saveFileDlg.FilterIndex = 1;
					saveFileDlg.RestoreDirectory = true;
					if( saveFileDlg.ShowDialog() != DialogResult.OK )
						break;
					ShellFolderImp.infoTrees[iShellFolder.infoFolder.Root.ID].ExportFile(saveFileDlg.FileName);
					break;
				case (uint)RMTaskID.IDM_RMT_IMP_INFOTREE:
					OpenFileDialog openFileDlg = new OpenFileDialog();
					// CheckFileExists is off, so a name that does not exist yet can reach
					// ImportFile. Only its folder has to exist.
					openFileDlg.CheckFileExists = false;
					openFileDlg.CheckPathExists = true;
					openFileDlg.Title = "Import";
					openFileDlg.InitialDirectory = 
						Path.GetDirectoryName(ShellFolderImp.GetDeskTopTarget());
					openFileDlg.Filter = ShellFolderImp.FILE_TYPE_IDENT+"s (*.ivs)|*.ivs|All files (*.*)|*.*" ;
					openFileDlg.FilterIndex = 1;
					openFileDlg.RestoreDirectory = true;
					if( openFileDlg.ShowDialog() != DialogResult.OK )
						break;

					// The tree is looked up by the ID of the current folder's root, so import
					// works on the whole tree, not only the shown folder.
					InfoTreeManager infoTree = ShellFolderImp.infoTrees[iShellFolder.infoFolder.Root.ID];
					infoTree.ImportFile(openFileDlg.FileName);
					break;
				default:
					break;
			}
		}
	}

	#endregion
}
