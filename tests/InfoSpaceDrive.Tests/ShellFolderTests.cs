/*
 * Drives the shell-namespace side through COM interfaces: opening a tree file or the registered
 * drive as an IShellFolder, enumerating and naming children, attributes, icons, renaming,
 * registration and the view. Host and Win32 supply the tree files, item ID lists and calls; the
 * tests expect a new tree to hold folders A (containing B) and C plus any file passed in.
 * Children, Name and Names wrap EnumObjects and GetDisplayNameOf so assertions compare plain
 * strings. Parallel runs are disabled for the assembly because tests change shared state: registry
 * keys, Host.Target and the static ShellFolderImp.INFO_DRIVE_DIR.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using ValleTra.InfoManager;
using ValleTra.InfoManager.ShellInterfaceImp;
using ValleTra.WinShell;
using ValleTra.WinShell.COMInterfaces;
using Win32Stub;
using Xunit;
using SHGNO = ValleTra.WinShell.ShellAPIs.SHGNO;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InfoSpaceDrive.Tests
{
	public class ShellFolderTests
	{
		/// <summary>
		/// Created once when the class is first used and shared by every test; the GUID keeps it
		/// apart from other runs.
		/// </summary>
		internal static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ivs" + Guid.NewGuid().ToString("N"))).FullName;

		internal static string NewFile(string name)
		{
			string path = Path.Combine(Dir, name);
			File.WriteAllText(path, name);
			return path;
		}

		internal static List<IntPtr> Children(IShellFolder folder, ShellAPIs.SHCONTF flags)
		{
			IntPtr p;
			folder.EnumObjects(IntPtr.Zero, flags, out p);
			// EnumObjects hands back a raw interface pointer, which is wrapped as IEnumIDList
			// before items are pulled.
			IEnumIDList list = (IEnumIDList)Marshal.GetObjectForIUnknown(p);
			List<IntPtr> pidls = new List<IntPtr>();
			IntPtr[] one = new IntPtr[1];
			// Fetches one ID list per call; any result other than 0 (S_OK) ends the loop, so both
			// the end of the list and a failure stop it.
			while (list.Next(1, one, IntPtr.Zero) == 0)
				pidls.Add(one[0]);
			return pidls;
		}

		internal static string Name(IShellFolder folder, IntPtr pidl, SHGNO flags)
		{
			ShellAPIs.STRRET s;
			folder.GetDisplayNameOf(pidl, flags, out s);
			// Reads only cStr, so the implementation must return the name in that field of the
			// STRRET.
			return s.cStr;
		}

		internal static List<string> Names(IShellFolder folder)
		{
			// INFOLDER asks for each name relative to this folder; folders and non-folders are
			// both listed, in the enumerator's order.
			return Children(folder, ShellAPIs.SHCONTF.FOLDERS | ShellAPIs.SHCONTF.SHCONTF_NONFOLDERS).ConvertAll(p => Name(folder, p, SHGNO.INFOLDER));
		}

		[Fact]
		public void AnIvsFileOpensAsItsTree()
		{
			string ivs = Host.NewTree(Dir, NewFile("a.txt"));
			IShellFolder root = Host.Open(Win32.PidlOf(ivs));
			// Folders come first, then items, each group by name.
			Assert.Equal(new[] { "A", "C", "a.txt" }, Names(root));

			// With only folders requested, the first child is A.
			IntPtr a = Children(root, ShellAPIs.SHCONTF.FOLDERS)[0];
			// For the address bar the name is the full path through the tree file, here the .ivs
			// path joined with "A".
			Assert.Equal(Path.Combine(ivs, "A"), Name(root, a, SHGNO.FORADDRESSBAR));
			Guid iid = ShellGUIDs.IID_IShellFolder;
			IntPtr ppv;
			// Binding to A as IShellFolder must return S_OK and give a folder whose only child is
			// B.
			Assert.Equal(0u, root.BindToObject(a, IntPtr.Zero, ref iid, out ppv));
			Assert.Equal(new[] { "B" }, Names((IShellFolder)Marshal.GetObjectForIUnknown(ppv)));

			IntPtr eaten, c;
			// Parsing a child's name gives an ID list that names C; a name not in the folder makes
			// the call return a non-zero HRESULT.
			Assert.Equal(0u, root.ParseDisplayName(IntPtr.Zero, IntPtr.Zero, "C", out eaten, out c, null));
			Assert.Equal("C", Name(root, c, SHGNO.INFOLDER));
			Assert.NotEqual(0u, root.ParseDisplayName(IntPtr.Zero, IntPtr.Zero, "Z", out eaten, out c, null));
		}

		[Fact]
		public void AttributesMarkFoldersAndSubfolders()
		{
			IShellFolder root = Host.Open(Win32.PidlOf(Host.NewTree(Dir, NewFile("b.txt"))));
			List<IntPtr> all = Children(root, ShellAPIs.SHCONTF.FOLDERS | ShellAPIs.SHCONTF.SHCONTF_NONFOLDERS);
			ShellAPIs.SFGAO a = 0, c = 0, item = 0;
			// Children come back as A, C, then b.txt, so indexes 0 to 2 map to those three.
			root.GetAttributesOf(1, new[] { all[0] }, ref a);
			root.GetAttributesOf(1, new[] { all[1] }, ref c);
			root.GetAttributesOf(1, new[] { all[2] }, ref item);
			// A contains B, so it carries the CONTENTSMASK bit with FOLDER; C is empty and has
			// FOLDER alone; the file item has no FOLDER bit.
			Assert.Equal(ShellAPIs.SFGAO.FOLDER | ShellAPIs.SFGAO.CONTENTSMASK, a & (ShellAPIs.SFGAO.FOLDER | ShellAPIs.SFGAO.CONTENTSMASK));
			Assert.Equal(ShellAPIs.SFGAO.FOLDER, c & (ShellAPIs.SFGAO.FOLDER | ShellAPIs.SFGAO.CONTENTSMASK));
			Assert.Equal((ShellAPIs.SFGAO)0, item & ShellAPIs.SFGAO.FOLDER);
		}

		[Fact]
		public void FolderIconsComeThroughIExtractIcon()
		{
			IShellFolder root = Host.Open(Win32.PidlOf(Host.NewTree(Dir)));
			Guid iid = ShellGUIDs.IID_IExtractIcon;
			IntPtr ppv;
			Assert.Equal(0u, root.GetUIObjectOf(IntPtr.Zero, 1, new[] { Children(root, ShellAPIs.SHCONTF.FOLDERS)[0] }, ref iid, IntPtr.Zero, out ppv));
			IExtractIcon icon = (IExtractIcon)Marshal.GetObjectForIUnknown(ppv);
			// MAX_PATH UTF-16 characters take two bytes each; the buffer is freed once the string
			// has been read out.
			IntPtr file = Marshal.AllocCoTaskMem(2 * ShellAPIs.MAX_PATH);
			int index;
			ExtractIconFlags flags;
			Assert.Equal(0u, icon.GetIconLocation(ExtractIconOptions.GIL_OPENICON, file, ShellAPIs.MAX_PATH, out index, out flags));
			// GIL_NOTFILENAME says the location is not a file path, so the icon must come from
			// Extract given that location and index.
			Assert.Equal(ExtractIconFlags.GIL_NOTFILENAME, flags);
			string location = Marshal.PtrToStringUni(file);
			Marshal.FreeCoTaskMem(file);
			Assert.StartsWith("ValleTra1", location);
			System.Drawing.Icon large = null, small = null;
			Assert.Equal(0u, icon.Extract(location, (uint)index, ref large, ref small, 0));
			Assert.Equal(16, small.Width);
		}

		[Fact]
		public void SetNameOfRenamesAndSaves()
		{
			string ivs = Host.NewTree(Dir);
			IShellFolder root = Host.Open(Win32.PidlOf(ivs));
			IntPtr a = Children(root, ShellAPIs.SHCONTF.FOLDERS)[0];
			IntPtr renamed = IntPtr.Zero;
			// renamed receives the ID list of the item under its new name.
			Assert.Equal(0u, Host.Run(() => root.SetNameOf(IntPtr.Zero, a, "Z", SHGNO.INFOLDER, ref renamed)));
			Assert.Equal("Z", Name(root, renamed, SHGNO.INFOLDER));
			// A separate manager reloads the .ivs file to show the rename was written to disk, not
			// only applied in memory.
			InfoTreeManager saved = new InfoTreeManager(ivs);
			saved.RestoreInfoTree();
			Assert.NotNull(saved.Root.SubFolders["Z"]);
			Assert.Null(saved.Root.SubFolders["A"]);
		}

		[Fact]
		public void TheDriveOpensTheTreeNamedInTheRegistry()
		{
			// The drive is reached by its place under My Computer, not a file path; the listing
			// must match the tree Host.Target was just set to.
			Host.Target = Host.NewTree(Dir, NewFile("d.txt"));
			IShellFolder root = Host.Open(Win32.PidlOf("My Computer", "InfoSpace Drive"));
			Assert.Equal(new[] { "A", "C", "d.txt" }, Names(root));
			IntPtr a = Children(root, ShellAPIs.SHCONTF.FOLDERS)[0];
			// Address-bar names of the drive's children build on its My Computer path instead of
			// the .ivs path.
			Assert.Equal(Path.Combine("My Computer", "InfoSpace Drive", "A"), Name(root, a, SHGNO.FORADDRESSBAR));
		}

		[Fact]
		public void WithoutTheSettingsKeyTheDriveAndAFolderHookUpFailToOpen()
		{
			// Deleting the Settings key (false: no error if absent) leaves no target, so
			// Initialize returns E_FAIL for both a drive ID list and a plain directory.
			Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\{" + typeof(ShellFolderImp).GUID + @"}\Settings", false);
			IntPtr drive = Win32.PidlOf("My Computer", "Unset Drive");
			IntPtr folder = Win32.PidlOf(Directory.CreateDirectory(Path.Combine(Dir, Guid.NewGuid().ToString("N"))).FullName);
			Assert.Equal((long)ShellAPIs.HResult.E_FAIL, Host.Run(() => ((IPersistFolder)new ShellFolderImp()).Initialize(drive)));
			Assert.Equal((long)ShellAPIs.HResult.E_FAIL, Host.Run(() => ((IPersistFolder)new ShellFolderImp()).Initialize(folder)));
		}

		[Fact]
		public void RegistrationFunctionsWriteAndRemoveTheKeys()
		{
			string clsid = @"CLSID\{" + typeof(ShellFolderImp).GUID + "}";
			// The parent keys must exist before registration writes under them.
			Registry.ClassesRoot.CreateSubKey(clsid).Close();
			Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved").Close();
			Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\MyComputer\Namespace").Close();
			// INFO_DRIVE_DIR is static, so it is saved here and restored in finally to keep the
			// temporary path from reaching other tests.
			string target = ShellFolderImp.INFO_DRIVE_DIR;
			ShellFolderImp.INFO_DRIVE_DIR = Path.Combine(Dir, "tree.ivs");
			// The register and unregister functions are static and non-public, so they are reached
			// through reflection.
			BindingFlags f = BindingFlags.Static | BindingFlags.NonPublic;
			try
			{
				Host.Run(() => typeof(ShellFolderImp).GetMethod("RegisterFunction", f).Invoke(null, new object[] { typeof(ShellFolderImp) }));
				// Registration stores the drive's tree path as the Target value and adds the .ivs
				// key.
				Assert.Equal(ShellFolderImp.INFO_DRIVE_DIR, Registry.ClassesRoot.OpenSubKey(clsid + @"\Settings\InfoSpaceDrive").GetValue("Target"));
				Assert.NotNull(Registry.ClassesRoot.OpenSubKey(".ivs"));

				Host.Run(() => typeof(ShellFolderImp).GetMethod("UnregisterFunction", f).Invoke(null, new object[] { typeof(ShellFolderImp) }));
				// Unregistration removes the whole CLSID key along with the .ivs key.
				Assert.Null(Registry.ClassesRoot.OpenSubKey(clsid));
				Assert.Null(Registry.ClassesRoot.OpenSubKey(".ivs"));
			}
			finally
			{
				ShellFolderImp.INFO_DRIVE_DIR = target;
			}
		}

		[Fact]
		public void TheViewListsTheFolderAndShowsTheEvaluationNotice()
		{
			ShellFolderImp root = Host.Open(Win32.PidlOf(Host.NewTree(Dir, NewFile("e.txt"))));
			TestBrowser browser = TestBrowser.Show(root);
			// The list view shows the same three entries as the folder, read through Host.Run.
			Assert.Equal(new[] { "A", "C", "e.txt" }, Host.Run(() => ViewNames(root)));
			// The view writes this notice to the browser's status text.
			Assert.Equal("InfoSpace evaluation version", browser.Status);
			// the view adds no reference of its own to the browser: none is left but the one taken here
			Assert.Equal(0, Marshal.Release(Marshal.GetIUnknownForObject(browser)));
		}

		internal static string[] ViewNames(ShellFolderImp folder)
		{
			List<string> names = new List<string>();
			// Collects the text of each row of the view's list control in the order the control
			// holds them.
			foreach (System.Windows.Forms.ListViewItem item in folder.iShellView.ListView.Items)
				names.Add(item.Text);
			return names.ToArray();
		}
	}
}
