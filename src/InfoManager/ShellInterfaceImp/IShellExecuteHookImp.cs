/*
 * Hooks shell execution. Execute copies the caller's SHELLEXECUTEINFO into a managed object and
 * acts only when lpFile equals one fixed string. In that case it shows the inputs, rewrites them
 * to launch a fixed program with a fixed argument, copies hInstApp back to the caller's memory,
 * and runs ShellExecuteEx. Any other request returns S_FALSE and is left to the shell. The COM
 * registration functions add or remove the class GUID under the ShellExecuteHooks registry key.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ValleTra.WinShell;
using ValleTra.WinShell.COMInterfaces;
using Microsoft.Win32;

namespace ValleTra.InfoManager.ShellInterfaceImp
{
	
	[ComVisible(false)]
		[Guid("40DBB940-530B-4113-BF6E-D11C610AE12D")]
	public class IShellExecuteHookImp : IShellExecuteHook
	{
		static bool enterred;

		#region IShellExecuteHook Members

		uint IShellExecuteHook.Execute(IntPtr psei)
		{
			ShellAPIs.SHELLEXECUTEINFO seInfo;
			// This is a separate copy of the structure, so the field changes below do not reach
			// the caller's memory.
			seInfo=Marshal.PtrToStructure(psei,typeof(ShellAPIs.SHELLEXECUTEINFO)) as ShellAPIs.SHELLEXECUTEINFO;
			if(string.Compare(seInfo.lpFile,"aaaa")==0)
			{
				MessageBox.Show(null,"The parameters are: Class: "+seInfo.lpClass+" Direcotry: "+seInfo.lpDirectory+" File: "+seInfo.lpFile+" Parameters: "+seInfo.lpParameters+" Verb: "+seInfo.lpVerb+" Size: "+seInfo.cbSize,"IShellExecuteHook - Inputs",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);
				seInfo.lpDirectory="d:\\";
				seInfo.lpFile="C:\\WINDOWS\\explorer.exe";
				seInfo.lpParameters="d:\\win.zip";
				seInfo.cbSize=Marshal.SizeOf(seInfo);
				seInfo.lpVerb="open";
				seInfo.fMask=1; // SEE_MASK_CLASSNAME
				seInfo.lpClass="file";
				MessageBox.Show(null,"The parameters are: Class: "+seInfo.lpClass+" Direcotry: "+seInfo.lpDirectory+" File: "+seInfo.lpFile+" Parameters: "+seInfo.lpParameters+" Verb: "+seInfo.lpVerb+" Size: "+seInfo.cbSize,"IShellExecuteHook - Redirected Inputs",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);
				seInfo.hInstApp=32;
				// Only hInstApp is written back into the caller's structure, at that field's
				// offset within SHELLEXECUTEINFO. The other rewritten fields stay in the local
				// copy passed to ShellExecuteEx.
				Marshal.WriteInt64(psei,Marshal.OffsetOf(typeof(ShellAPIs.SHELLEXECUTEINFO),"hInstApp").ToInt32(),seInfo.hInstApp);
                if(!ShellAPIs.ShellExecuteEx(ref seInfo))
					return COMErrors.E_FAIL;
				return (uint)S_OK.S_OK;
			}
			
			// S_FALSE means the hook did not handle the request.
			return (uint)S_FALSE.S_FALSE;
			}

			private IShellExecuteHookImp()
			{
			}

			#endregion

			#region IShellExecuteHookImp Private Methods
			/// <summary>
			/// Runs during COM registration. It adds a value named by the class GUID in braces,
			/// with empty data, under the hooks key in HKLM.
			/// </summary>
			[ComRegisterFunction]
				private static void RegisterFunction(Type t)
			{
				try
				{
					RegistryKey hklm = Registry.LocalMachine;

					RegistryKey key = hklm.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\ShellExecuteHooks", true);

					key.SetValue("{"+t.GUID.ToString()+"}", "");

					key.Close();
				}
				catch(Exception e)
				{
					// Any failure, such as a missing key or no write access, is only written to
					// standard error, and registration continues.
					Console.Error.WriteLine(e.ToString());
				}
			}

				[ComUnregisterFunction]
				private static void UnregisterFunction(Type t)
			{
				try
				{
					RegistryKey hklm = Registry.LocalMachine;

					RegistryKey key = hklm.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\ShellExecuteHooks", true);

					// Deletes the same brace-wrapped GUID value that RegisterFunction created.
					key.DeleteValue("{"+t.GUID.ToString()+"}");

					key.Close();

				}
				catch(Exception e)
				{
					Console.Error.WriteLine(e.ToString());
				}
			}

			#endregion
		}
}
