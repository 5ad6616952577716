/*
 * Tests the shell folder's commands, renaming, view modes, clipboard copy and paste, drag and
 * drop, data-object formats, registration and tree import. Each test works on a fresh tree file
 * from Host.NewTree and opens it through a pidl, often also showing it in a TestBrowser so that a
 * view exists. A command is invoked either by verb string or by a numeric offset placed in lpVerb,
 * and all calls on the folder's COM objects run on Host's UI thread. Most tests then reload the
 * file with a new InfoTreeManager, so the assertions check what was saved to disk rather than the
 * in-memory tree.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using ValleTra.InfoManager;
using ValleTra.InfoManager.ShellInterfaceImp;
using ValleTra.WinShell;
using ValleTra.WinShell.COMInterfaces;
using Win32Stub;
using Xunit;
using ComTypes = System.Runtime.InteropServices.ComTypes;
using IDataObject = ValleTra.WinShell.COMInterfaces.IDataObject;
using IDropTarget = ValleTra.WinShell.COMInterfaces.IDropTarget;

namespace InfoSpaceDrive.Tests
{
	public class CommandTests
	{
		static string Dir
		{
			get { return ShellFolderTests.Dir; }
		}

		static string NewFile(string name)
		{
			return ShellFolderTests.NewFile(name);
		}

		/// <summary>
		/// With no nodes the menu is given null rather than an empty array; the tests build the
		/// folder's own background menu this way.
		/// </summary>
		static IContextMenu Menu(ShellFolderImp folder, params InfoNode[] nodes)
		{
			return new IContextMenuImp(folder, nodes.Length == 0 ? null : nodes, IntPtr.Zero);
		}

		/// <summary>
		/// The verb string lives in unmanaged memory only for the one call and is freed even if
		/// InvokeCommand throws. The result is the HRESULT, where 0 means success.
		/// </summary>
		static uint Verb(IContextMenu menu, string verb)
		{
			IntPtr p = Marshal.StringToHGlobalAuto(verb);
			try
			{
				return Host.Invoke(menu, p);
			}
			finally
			{
				Marshal.FreeHGlobal(p);
			}
		}

		/// <summary>
		/// The command id is widened into lpVerb as a small integer instead of a pointer. A value
		/// with a zero high word is the Windows form of a command offset, as opposed to a verb
		/// string.
		/// </summary>
		static uint Offset(IContextMenu menu, RMTaskID id)
		{
			return Host.Invoke(menu, (IntPtr)(uint)id);
		}

		// Mono's X11 clipboard now and then misses its own reply (another thread's message loop takes the
		// X event): it gives no data, or fails inside, and the paste is tried again as a user would
		static void Paste(Func<IContextMenu> menu, Func<bool> done)
		{
			// Each of up to five tries builds a fresh menu and stops once done() reports the paste
			// has landed. Only IndexOutOfRangeException thrown from inside XplatUIX11 is
			// swallowed; assertion failures and other errors still fail the test. The loop asserts
			// nothing when it ends, so each caller checks the saved tree afterwards.
			for (int i = 0; i < 5 && !done(); i++)
				try
				{
					Assert.Equal(0u, Offset(menu(), RMTaskID.Paste));
				}
				catch (IndexOutOfRangeException e) when (e.StackTrace.Contains("XplatUIX11"))
				{
				}
		}

		/// <summary>
		/// A new manager reads the file back, so the returned root reflects only what was saved.
		/// </summary>
		static InfoFolder Saved(string ivs)
		{
			InfoTreeManager tm = new InfoTreeManager(ivs);
			tm.RestoreInfoTree();
			return tm.Root;
		}

		/// <summary>
		/// Opening and showing both run on the UI thread, and showing creates the view window that
		/// ViewNames and the view-mode tests read.
		/// </summary>
		static ShellFolderImp Shown(string ivs)
		{
			ShellFolderImp folder = Host.Open(Win32.PidlOf(ivs));
			TestBrowser.Show(folder);
			return folder;
		}

		static string[] ViewNames(ShellFolderImp folder)
		{
			return Host.Run(() => ShellFolderTests.ViewNames(folder));
		}

		[Fact]
		public void CreateAddsNewFolderThenNewFolder0AndSaves()
		{
			string ivs = Host.NewTree(Dir);
			ShellFolderImp root = Shown(ivs);
			Assert.Equal(0u, Verb(Menu(root), "create"));
			// A second create while "New Folder" already exists must give "New Folder0"; both
			// names are then checked in the saved file.
			Assert.Equal(0u, Offset(Menu(root), RMTaskID.AddFolder));
			InfoFolder saved = Saved(ivs);
			Assert.NotNull(saved.SubFolders["New Folder"]);
			Assert.NotNull(saved.SubFolders["New Folder0"]);
			Assert.Contains("New Folder0", ViewNames(root));
		}

		[DllImport("libc")]
		static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

		[Fact]
		public void AVerbAtAHighAddressRunsAndAFolderPidlIsRefused()
		{
			// a verb string at an address whose low 32 bits are clear, as a 64-bit shell may pass it
			IntPtr verb = mmap((IntPtr)(1L << 40), (UIntPtr)4096, 3, 0x22, -1, IntPtr.Zero);
			// The mmap call above asks for one read/write (prot 3), private anonymous (flags
			// 0x22), page at the hint 1 << 40 = 0x10000000000. If lpVerb were cut to 32 bits it
			// would read as 0, a command offset, instead of a pointer to "create".
			byte[] create = Encoding.ASCII.GetBytes("create\0");
			Marshal.Copy(create, 0, verb, create.Length);
			string ivs = Host.NewTree(Dir);
			Assert.Equal(0u, Host.Invoke(Menu(Shown(ivs)), verb));
			Assert.NotNull(Saved(ivs).SubFolders["New Folder"]);
			// A default-constructed menu asked to initialize from the pidl of a plain directory
			// must return a failure HRESULT, i.e. nonzero.
			IShellExtInit init = new IContextMenuImp();
			Assert.NotEqual(0u, init.Initialize(Win32.PidlOf(Dir), IntPtr.Zero, 0));
		}

		[Fact]
		public void CreateIsRefusedAtMaxLevelWhenUnregistered()
		{
			ShellFolderImp root = Host.Open(Win32.PidlOf(Host.NewTree(Dir)));
			InfoFolder b = (InfoFolder)((InfoFolder)root.infoFolder.SubFolders["A"]).SubFolders["B"];
			Assert.Equal(InfoTreeManager.MaxLevel, b.Level);
			// Dialogs is shared by every test, so the count is taken first and only the one dialog
			// this create raises is checked. Host's timer closes that dialog and records it.
			int dialogs = Host.Dialogs.Count;
			Verb(Menu(new ShellFolderImp(b)), "create");
			Assert.Equal(0, b.SubFolders.Count);
			Assert.Equal(dialogs + 1, Host.Dialogs.Count);
		}

		[Fact]
		public void DeleteRemovesTheNodesAndSaves()
		{
			string ivs = Host.NewTree(Dir, NewFile("del.txt"));
			ShellFolderImp root = Shown(ivs);
			InfoFolder r = root.infoFolder;
			// One Delete command removes a folder and an item together. Only folder C remains in
			// the view and in the saved tree.
			Assert.Equal(0u, Offset(Menu(root, r.SubFolders["A"], r.InfoItems["del.txt"]), RMTaskID.Delete));
			Assert.Equal(new[] { "C" }, ViewNames(root));
			InfoFolder saved = Saved(ivs);
			Assert.Null(saved.SubFolders["A"]);
			Assert.Equal(0, saved.InfoItems.Count);
		}

		[Fact]
		public void VerbsIgnoreCaseAnUnknownOneFailsAndCreateNeedsNoView()
		{
			string ivs = Host.NewTree(Dir);
			ShellFolderImp root = Host.Open(Win32.PidlOf(ivs));
			// "Create" in capitals must succeed, and no view is needed because the folder was
			// opened but never shown.
			Assert.Equal(0u, Verb(Menu(root), "Create"));
			Assert.NotEqual(0u, Verb(Menu(root), "unknown"));
			Assert.NotNull(Saved(ivs).SubFolders["New Folder"]);
		}

		[Fact]
		public void RenameSavesAndRefusesADuplicate()
		{
			string ivs = Host.NewTree(Dir);
			ShellFolderImp root = Shown(ivs);
			InfoNode a = root.infoFolder.SubFolders["A"];
			// The second rename targets the same node, now named Z, and must fail because a
			// sibling named C already exists.
			Assert.True(Host.Run(() => root.iShellView.RMT_EDT_Rename(a, "Z")));
			Assert.False(Host.Run(() => root.iShellView.RMT_EDT_Rename(a, "C")));
			InfoFolder saved = Saved(ivs);
			Assert.NotNull(saved.SubFolders["Z"]);
			Assert.Null(saved.SubFolders["A"]);
		}

		[Fact]
		public void OpenRunsTheTargetButNotAMissingOne()
		{
			string present = NewFile("open.txt"), missing = NewFile("gone.txt");
			ShellFolderImp root = Shown(Host.NewTree(Dir, present, missing));
			// The tree still holds an item for gone.txt, but its file no longer exists on disk.
			File.Delete(missing);
			StringWriter output = new StringWriter();
			TextWriter stdout = Console.Out;
			Console.SetOut(output);
			try
			{
				Verb(Menu(root, root.infoFolder.InfoItems["open.txt"]), "open");
				Verb(Menu(root, root.infoFolder.InfoItems["gone.txt"]), "open");
			}
			finally
			{
				Console.SetOut(stdout);
			}
			// Console.Out was captured and then restored in the finally block. The opened path
			// must appear in that output and the missing one must not.
			Assert.Contains(present, output.ToString());
			Assert.DoesNotContain(missing, output.ToString());
		}

		[Fact]
		public void ViewModesFollowTheMenuBarAndTheBackgroundMenu()
		{
			ShellFolderImp root = Shown(Host.NewTree(Dir));
			// A WM_COMMAND is sent to the view window as the menu bar would send it; the next
			// assertion expects the list view to be in List mode afterwards.
			Host.Run(() => ShellAPIs.SendMessageLong(root.iShellView.Handle, ShellAPIs.WM.COMMAND, 0x702B, 0));
			Assert.Equal(View.List, Host.Run(() => root.iShellView.ListView.View));
			Offset(Menu(root), RMTaskID.Tiles);
			Assert.Equal(View.Tile, Host.Run(() => root.iShellView.ListView.View));
		}

		[Fact]
		public void CopyThenPasteIntoAnotherFolderCopiesTheSubtree()
		{
			string file = NewFile("copy.txt");
			string ivs = Host.NewTree(Dir, file);
			ShellFolderImp root = Shown(ivs);
			InfoFolder r = root.infoFolder;
			// Copy marks folder A (with its child B) and copy.txt, and the paste into C then
			// places the whole subtree there. The item keeps its file path, and the originals stay
			// in the root, so this is a copy and not a move.
			Assert.Equal(0u, Offset(Menu(root, r.SubFolders["A"], r.InfoItems["copy.txt"]), RMTaskID.MarkedDataCopy));
			Paste(() => Menu(root, r.SubFolders["C"]), () => ((InfoFolder)r.SubFolders["C"]).SubFolders["A"] != null);
			InfoFolder saved = Saved(ivs);
			InfoFolder c = (InfoFolder)saved.SubFolders["C"];
			Assert.NotNull(((InfoFolder)c.SubFolders["A"]).SubFolders["B"]);
			Assert.Equal(file, ((InfoItem)c.InfoItems["copy.txt"]).Data.Path);
			Assert.NotNull(saved.SubFolders["A"]);
			Assert.NotNull(saved.InfoItems["copy.txt"]);
		}

		[Fact]
		public void PasteWithAnItemSelectedGoesIntoTheCurrentFolder()
		{
			string ivs = Host.NewTree(Dir);
			ShellFolderImp root = Shown(ivs);
			InfoFolder c = (InfoFolder)root.infoFolder.SubFolders["C"];
			InfoNode item = c.CreateItem(NewFile("sel.txt"));
			Assert.Equal(0u, Offset(Menu(root, root.infoFolder.SubFolders["A"]), RMTaskID.MarkedDataCopy));
			// The menu belongs to folder C with one of C's items selected. The pasted folder must
			// still land in C itself.
			Paste(() => Menu(new ShellFolderImp(c), item), () => c.SubFolders["A"] != null);
			Assert.NotNull(((InfoFolder)Saved(ivs).SubFolders["C"]).SubFolders["A"]);
		}

		[Fact]
		public void SubtreeDataOfOtherObjectsIsRefusedUnmade()
		{
			// Eight zero bytes are placed ahead of each serialized object. An InfoItem must unpack
			// to null. An object of another type must throw before any instance is made, which
			// Foreign.Made == 0 checks.
			byte[] item = new byte[8].Concat(InfoTreeTests.Serialized(new InfoItem())).ToArray();
			Assert.Null(Host.Run(() => IDataObjectImp.UnPackSubTreeStream(item)));
			byte[] foreign = new byte[8].Concat(InfoTreeTests.Serialized(new InfoTreeTests.Foreign())).ToArray();
			Assert.ThrowsAny<SerializationException>(() => IDataObjectImp.UnPackSubTreeStream(foreign));
			Assert.Equal(0, InfoTreeTests.Foreign.Made);
		}

		[Fact]
		public void PasteOfCopiedFilesAddsLinkedItems()
		{
			string f1 = NewFile("p1.txt"), f2 = NewFile("p2.txt");
			string ivs = Host.NewTree(Dir);
			ShellFolderImp root = Shown(ivs);
			// Clipboard calls need an STA thread, so the file list is set on Host's UI thread.
			Host.Run(() => Clipboard.SetData(DataFormats.FileDrop, new[] { f1, f2 }));
			Paste(() => Menu(root), () => root.infoFolder.InfoItems.Count > 0);
			InfoFolder saved = Saved(ivs);
			Assert.Equal(f1, ((InfoItem)saved.InfoItems["p1.txt"]).Data.Path);
			Assert.Equal(f2, ((InfoItem)saved.InfoItems["p2.txt"]).Data.Path);
			Assert.Contains("p2.txt", ViewNames(root));
		}

		[Fact]
		public void ItemsOfTheDriveDraggedOverAFolderMayMoveIntoIt()
		{
			string ivs = Host.NewTree(Dir, NewFile("m1.txt"), NewFile("m2.txt"));
			ShellFolderImp root = Host.Open(Win32.PidlOf(ivs));
			InfoFolder r = root.infoFolder;
			// The data object holds two items of the root and is handed to the drop target as a
			// raw COM interface pointer. The target itself is fetched for folder C through
			// GetUIObjectOf.
			IntPtr data = Marshal.GetComInterfaceForObject(new IDataObjectImp(r, new[] { r.InfoItems["m1.txt"], r.InfoItems["m2.txt"] }), typeof(IDataObject));
			Guid iid = ShellGUIDs.IID_IDropTarget;
			IntPtr ppv;
			((IShellFolder)root).GetUIObjectOf(IntPtr.Zero, 1, new[] { ShellFolderImp.GetPIDLFromInfoNode(r.SubFolders["C"]) }, ref iid, IntPtr.Zero, out ppv);
			IDropTarget target = (IDropTarget)Marshal.GetObjectForIUnknown(ppv);
			DragDropEffects effect = DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link;
			Host.Run(() => target.DragEnter(data, 0, new ShellAPIs.POINT(), ref effect));
			effect = DragDropEffects.Link;
			Host.Run(() => target.DragOver(0, new ShellAPIs.POINT(), ref effect));
			// DragEnter offered copy, move and link. When DragOver then asks for Link alone, the
			// target answers with Copy | Move instead.
			Assert.Equal(DragDropEffects.Copy | DragDropEffects.Move, effect);
			effect = DragDropEffects.Move;
			Host.Run(() => target.DragDrop(data, 0, new ShellAPIs.POINT(), ref effect));
			InfoFolder c = (InfoFolder)Saved(ivs).SubFolders["C"];
			Assert.NotNull(c.InfoItems["m1.txt"]);
			Assert.NotNull(c.InfoItems["m2.txt"]);
		}

		[Fact]
		public void TheDataObjectDescribesAndGivesTheFile()
		{
			string file = NewFile("fc.txt");
			File.WriteAllText(file, "contents");
			// The linked directory holds in.txt, so its item must be described with that file
			// under the directory's name.
			string linked = Directory.CreateDirectory(Path.Combine(Dir, Guid.NewGuid().ToString("N"))).FullName;
			File.WriteAllText(Path.Combine(linked, "in.txt"), "in");
			ShellFolderImp root = Host.Open(Win32.PidlOf(Host.NewTree(Dir, file, linked)));
			IDataObject data = new IDataObjectImp(root.infoFolder, new[] { root.infoFolder.InfoItems["fc.txt"], root.infoFolder.InfoItems[Path.GetFileName(linked)] });
			ComTypes.FORMATETC format = new ComTypes.FORMATETC();
			format.cfFormat = (short)IDataObjectImp.iCFFileDescriptorA;
			format.dwAspect = ComTypes.DVASPECT.DVASPECT_CONTENT;
			format.lindex = -1;
			format.tymed = ComTypes.TYMED.TYMED_HGLOBAL;
			ComTypes.STGMEDIUM medium;
			Assert.Equal(0u, data.GetData(ref format, out medium));
			IDataObjectImp.FILEDESCRIPTOR[] described = IDataObjectImp.UnPackFGDPtr(medium.unionmember);
			// an item linking a directory is described with the directory's files
			Assert.Contains(Path.Combine(Path.GetFileName(linked), "in.txt"), described.Select(d => d.cFileName));

			format.cfFormat = (short)IDataObjectImp.iCFFileContents;
			// lindex selects the descriptor entry of fc.txt, and the contents come back as an
			// IStream. Up to 64 bytes are read, and the count actually read is written to the
			// 4-byte buffer at read.
			format.lindex = Array.FindIndex(described, d => d.cFileName == "fc.txt");
			format.tymed = ComTypes.TYMED.TYMED_ISTREAM;
			Assert.Equal(0u, data.GetData(ref format, out medium));
			ComTypes.IStream stream = (ComTypes.IStream)Marshal.GetObjectForIUnknown(medium.unionmember);
			byte[] buffer = new byte[64];
			IntPtr read = Marshal.AllocHGlobal(4);
			stream.Read(buffer, buffer.Length, read);
			Assert.Equal("contents", Encoding.ASCII.GetString(buffer, 0, Marshal.ReadInt32(read)));
			Marshal.FreeHGlobal(read);
		}

		[Fact]
		public void AWrongKeyIsRefusedAndHelpShowsTheRegistrationDialog()
		{
			Assert.False(InfoTreeManager.Register("user", "ABCDE-12345-FGHIJ-67890-00000"));
			Assert.False(InfoTreeManager.Registered());
			// After the refused key, RegKey must be the empty string.
			Assert.Equal("", InfoTreeManager.RegKey);
			ShellFolderImp root = Shown(Host.NewTree(Dir));
			// WM_COMMAND with id 10 must raise a dialog. Host's timer closes it and records its
			// type name, RegBox, last in Dialogs.
			Host.Run(() => ShellAPIs.SendMessageLong(root.iShellView.Handle, ShellAPIs.WM.COMMAND, 10, 0));
			Assert.Equal("RegBox", Host.Dialogs[Host.Dialogs.Count - 1]);
		}

		[Fact]
		public void AnExportedTreeImportsWithItsFoldersAndItems()
		{
			string ivs = Host.NewTree(Dir, NewFile("x1.txt"));
			Host.Target = ivs;
			ShellFolderImp root = Host.Open(Win32.PidlOf(ivs));
			InfoTreeManager tree = ShellFolderImp.infoTrees[root.infoFolder.Root.ID];
			string exported = Path.Combine(Dir, Guid.NewGuid().ToString("N") + ".ivs");
			tree.ExportFile(exported);
			// Exporting must not change the file the tree is saved to. Folder Later is then added
			// and saved only to the original file after the export.
			Assert.Equal(ivs, tree.FileName);
			tree.Root.CreateFolder("Later");
			tree.SaveInfoTree();

			// Import must succeed, point the registry Target at the exported file, and bring back
			// the exported folders and items without Later.
			Assert.True(Host.Run(() => tree.ImportFile(exported)));
			Assert.Equal(exported, Registry.ClassesRoot.OpenSubKey(@"CLSID\{" + typeof(ShellFolderImp).GUID + @"}\Settings\InfoSpaceDrive").GetValue("Target"));
			Assert.NotNull(((InfoFolder)tree.Root.SubFolders["A"]).SubFolders["B"]);
			Assert.NotNull(tree.Root.InfoItems["x1.txt"]);
			Assert.Null(tree.Root.SubFolders["Later"]);
		}

		[Fact]
		public void ARefreshOfASecondViewShowsAFolderCreatedInTheFirst()
		{
			Host.Target = Host.NewTree(Dir);
			// Both folders are opened at the same new plain directory while Target names the tree
			// file. The first view creates a folder, and a refresh of the second must then list
			// it.
			IntPtr hookUp = Win32.PidlOf(Directory.CreateDirectory(Path.Combine(Dir, Guid.NewGuid().ToString("N"))).FullName);
			ShellFolderImp first = Host.Open(hookUp);
			TestBrowser.Show(first);
			ShellFolderImp second = Host.Open(hookUp);
			TestBrowser browser = TestBrowser.Show(second);
			Verb(Menu(first), "create");
			Host.Run(() => browser.View.Refresh());
			Assert.Contains("New Folder", ViewNames(second));
		}
	}
}
