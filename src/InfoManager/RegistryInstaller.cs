/*
 * Registers the executing assembly for COM on install and unregisters it on uninstall, refreshing
 * the shell's drives view after each. Install first points ShellFolderImp's data path at the
 * install directory. It then copies a link file from that directory into desktop and Programs-menu
 * shortcuts and deletes the source. Uninstall deletes those shortcuts. After each folder change,
 * ShellNotify tells the shell to refresh that folder.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Configuration.Install;
using ValleTra.InfoManager.ShellInterfaceImp;
using ValleTra.WinShell;

namespace ValleTra.InfoManager
{
	[RunInstaller(true)]
	public class RegistryInstaller : Installer
	{
		private System.ComponentModel.IContainer components;

		public RegistryInstaller()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Resolves the special folder to a PIDL, posts a flushed update-directory notification for
		/// it, then frees the PIDL; a nonzero HRESULT returns early with nothing to free.
		/// </summary>
		private void ShellNotify(ShellAPIs.CSIDL specialFolderCSIDL)
		{
			IntPtr ppidl;
			uint hr = (uint)ShellAPIs.SHGetSpecialFolderLocation(IntPtr.Zero, specialFolderCSIDL, out ppidl);
			if (hr != 0)
			{
				return;
			}
			ShellAPIs.SHChangeNotify(ShellAPIs.HChangeNotifyEventID.SHCNE_UPDATEDIR, ShellAPIs.HChangeNotifyFlags.SHCNF_FLUSH, ppidl, IntPtr.Zero);
			Marshal.FreeCoTaskMem(ppidl);
		}

		public override void Install(IDictionary stateSaver)
		{
			Assembly curAssembly = Assembly.GetExecutingAssembly();
			// TARGETDIR is joined with no separator, so it must end in a backslash: "C:\App\"
			// yields "C:\App\tree.ivs".
			ShellFolderImp.INFO_DRIVE_DIR = this.Context.Parameters["TARGETDIR"] + @"tree.ivs";

			RegistrationServices regSrv = new RegistrationServices();
			regSrv.RegisterAssembly(curAssembly, AssemblyRegistrationFlags.None);

			// Runs after registration so the drives view shows the new registration state.
			ShellNotify(ShellAPIs.CSIDL.DRIVES);

			string src = this.Context.Parameters["TARGETDIR"] + @"InfoSpace Drive.vlk";
			string pathDesktop = System.Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + @"\" + ShellFolderImp.INFO_DRIVE_DESCR + ".lnk";
			string pathPrograms = System.Environment.GetFolderPath(Environment.SpecialFolder.Programs) + @"\" + ShellFolderImp.INFO_DRIVE_DESCR + ".lnk";

			// Overwriting lets a reinstall replace existing shortcuts; if either copy throws, the
			// source delete below is skipped.
			File.Copy(src, pathDesktop, true);
			File.Copy(src, pathPrograms, true);
			File.Delete(src);

			ShellNotify(ShellAPIs.CSIDL.DESKTOP);
			ShellNotify(ShellAPIs.CSIDL.PROGRAMS);
 		}

		public override void Uninstall(IDictionary savedState)
		{
			Assembly curAssembly = Assembly.GetExecutingAssembly();
			RegistrationServices regSrv = new RegistrationServices();
			regSrv.UnregisterAssembly(curAssembly);

			ShellNotify(ShellAPIs.CSIDL.DRIVES);

			string pathDesktop = System.Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + @"\" + ShellFolderImp.INFO_DRIVE_DESCR + ".lnk";
			string pathPrograms = System.Environment.GetFolderPath(Environment.SpecialFolder.Programs) + @"\" + ShellFolderImp.INFO_DRIVE_DESCR + ".lnk";
			// File.Delete does not throw when the file is absent, so a shortcut the user already
			// removed does not stop uninstall.
			File.Delete(pathDesktop);
			File.Delete(pathPrograms);

			ShellNotify(ShellAPIs.CSIDL.DESKTOP);
			ShellNotify(ShellAPIs.CSIDL.PROGRAMS);
  		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
