// Test host: one UI thread with a message loop and the win32 stand-in installed on it, a browser
// for views (IShellBrowser), and modal dialogs closed and counted as the user would close them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using ValleTra.InfoManager;
using ValleTra.InfoManager.ShellInterfaceImp;
using ValleTra.WinShell;
using ValleTra.WinShell.COMInterfaces;

namespace InfoSpaceDrive.Tests
{
	/// <summary>
	/// Runs every UI call of the tests on one STA thread with a message loop, and closes each modal
	/// dialog that appears while recording its type name. The static constructor starts that thread
	/// and waits for it. Run then marshals work to it through the hidden form ui, and Invoke uses
	/// Run to call InvokeCommand with a packed CMINVOKECOMMANDINFO.
	/// </summary>
	static class Host
	{
		static readonly Form ui;
		public static readonly List<string> Dialogs = new List<string>();

		static Host()
		{
			// the UI thread touches no static of Host: it runs while Host is being initialized
			ManualResetEvent ready = new ManualResetEvent(false);
			// The list and the form are captured as locals: the thread fills form, and ui is
			// assigned from it only after ready is set.
			List<string> dialogs = Dialogs;
			Form form = null;
			Thread thread = new Thread(() => {
				Win32Stub.Win32.Install();
				form = new Form();
				// Reading Handle creates the window, which Control.Invoke needs before other
				// threads can call into it.
				IntPtr handle = form.Handle;
				System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
				timer.Interval = 100;
				// Every 100 ms, each modal form is recorded and closed, which ends its ShowDialog
				// call.
				timer.Tick += (s, e) => {
					foreach (Form f in Application.OpenForms.OfType<Form>().ToList())
						if (f.Modal) {
							dialogs.Add(f.GetType().Name);
							f.Close();
						}
				};
				timer.Start();
				ready.Set();
				Application.Run();
			});
			// STA is required for the clipboard and OLE calls. As a background thread it does not
			// keep the test process alive.
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
			ready.WaitOne();
			ui = form;
		}

		public static T Run<T>(Func<T> f)
		{
			// Invoke blocks until f has run on the UI thread, and an exception thrown there is
			// raised again in the caller.
			return (T)ui.Invoke(f);
		}

		public static void Run(Action a)
		{
			ui.Invoke(a);
		}

		public static string Target
		{
			set
			{
				// The registry value is set under the folder class's CLSID key; the import test
				// reads it back from the same path.
				Registry.ClassesRoot.CreateSubKey(@"CLSID\{" + typeof(ShellFolderImp).GUID + @"}\Settings\InfoSpaceDrive").SetValue("Target", value);
			}
		}

		public static ShellFolderImp Open(IntPtr pidl)
		{
			return Run(() => {
				ShellFolderImp folder = new ShellFolderImp();
				((IPersistFolder)folder).Initialize(pidl);
				return folder;
			});
		}

		/// <summary>A new tree file with folders A (holding B) and C, and items for the given files.</summary>
		public static string NewTree(string dir, params string[] files)
		{
			InfoTreeManager tm = new InfoTreeManager();
			tm.CreateInfoTree("root");
			tm.Root.CreateFolder("A").CreateFolder("B");
			tm.Root.CreateFolder("C");
			foreach (string f in files)
				tm.Root.CreateItem(f);
			string ivs = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".ivs");
			tm.SaveInfoTree(ivs);
			return ivs;
		}

		public static uint Invoke(IContextMenu menu, IntPtr verb)
		{
			ShellAPIs.CMINVOKECOMMANDINFO ici = new ShellAPIs.CMINVOKECOMMANDINFO();
			ici.cbSize = Marshal.SizeOf(ici);
			ici.lpVerb = verb;
			// The struct is copied to fresh unmanaged memory, so StructureToPtr has no old
			// contents to free. The memory is released once InvokeCommand returns.
			IntPtr p = Marshal.AllocHGlobal(ici.cbSize);
			Marshal.StructureToPtr(ici, p, false);
			uint hr = Run(() => menu.InvokeCommand(p));
			Marshal.FreeHGlobal(p);
			return hr;
		}
	}

	/// <summary>The browser window a view is shown in, as Explorer's frame is.</summary>
	class TestBrowser : Form, IShellBrowser
	{
		/// <summary>
		/// Status holds the last text set through SetStatusTextSB, and Browsed holds the bytes of
		/// the last pidl passed to BrowseObject.
		/// </summary>
		public string Status;
		public byte[] Browsed;
		public IShellView View;

		public static TestBrowser Show(ShellFolderImp folder)
		{
			return Host.Run(() => {
				TestBrowser b = new TestBrowser();
				// The handle is created here because it is passed to CreateViewObject and the
				// view's window is created inside this one.
				IntPtr handle = b.Handle;
				Guid iid = ShellGUIDs.IID_IShellView;
				IntPtr ppv;
				((IShellFolder)folder).CreateViewObject(b.Handle, ref iid, out ppv);
				b.View = (IShellView)Marshal.GetObjectForIUnknown(ppv);
				// the view's finalizer releases its browser as a COM object; this browser is a managed one
				GC.SuppressFinalize(b.View);
				ShellAPIs.FolderSettings fs = new ShellAPIs.FolderSettings();
				ShellAPIs.RECT rc = new ShellAPIs.RECT();
				rc.right = 400;
				rc.bottom = 300;
				IntPtr hwnd = IntPtr.Zero;
				// There is no previous view (null), and the view area is 400 by 300.
				b.View.CreateViewWindow(null, ref fs, b, ref rc, ref hwnd);
				b.View.UIActivate(ShellAPIs.ActivationStates.SVUIA_ACTIVATE_FOCUS);
				return b;
			});
		}

		public int GetWindow(out IntPtr phwnd) { phwnd = Handle; return 0; }
		public int ContextSensitiveHelp(bool fEnterMode) { return 0; }
		public int InsertMenusSB(IntPtr hmenuShared, ref ShellAPIs.OLEMENUGROUPWIDTHS lpMenuWidths) { return 0; }
		public int SetMenuSB(IntPtr hmenuShared, IntPtr holemenuRes, IntPtr hwndActiveObject) { return 0; }
		public int RemoveMenusSB(IntPtr hmenuShared) { return 0; }
		public int SetStatusTextSB(string pszStatusText) { Status = pszStatusText; return 0; }
		public int EnableModelessSB(bool fEnable) { return 0; }
		public int TranslateAcceleratorSB(IntPtr pmsg, ushort wID) { return 0; }
		public int BrowseObject(IntPtr pidl, uint wFlags) { Browsed = ShellFolderImp.PidlToBytes(pidl); return 0; }
		/// <summary>
		/// This and the next two methods return E_NOTIMPL, with their out values set to null or
		/// zero.
		/// </summary>
		public int GetViewStateStream(uint grfMode, out System.Runtime.InteropServices.ComTypes.IStream ppStrm) { ppStrm = null; return unchecked((int)0x80004001); }
		public int GetControlWindow(uint id, out IntPtr phwnd) { phwnd = IntPtr.Zero; return unchecked((int)0x80004001); }
		public int SendControlMsg(uint id, uint uMsg, IntPtr wParam, IntPtr lParam, out IntPtr pret) { pret = IntPtr.Zero; return unchecked((int)0x80004001); }
		/// <summary>
		/// The active view is the one made in Show, and it is null before Show sets it.
		/// </summary>
		public int QueryActiveShellView(out IShellView ppshv) { ppshv = View; return 0; }
		public int OnViewWindowActive(IShellView pshv) { return 0; }
		public int SetToolbarItems(IntPtr lpButtons, uint nButtons, uint uFlags) { return 0; }
	}
}
