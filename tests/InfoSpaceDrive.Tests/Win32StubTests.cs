// Checks that the win32 stand-in (stubs/win32) exports every function InfoSpaceDrive.dll imports, and maps each imported DLL.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

namespace InfoSpaceDrive.Tests
{
	public class Win32StubTests
	{
		[DllImport("libdl.so.2")] static extern IntPtr dlopen(string file, int mode);
		[DllImport("libdl.so.2")] static extern IntPtr dlsym(IntPtr handle, string name);

		[Fact]
		public void EveryImportOfTheProjectIsInTheLibrary()
		{
			Assembly project = typeof(ValleTra.WinShell.ShellAPIs).Assembly;
			string dir = Path.GetDirectoryName(new Uri(project.CodeBase).LocalPath);
			IntPtr lib = dlopen(Path.Combine(dir, "libwin32stub.so"), 2);
			Assert.NotEqual(IntPtr.Zero, lib);
			string map = File.ReadAllText(Path.Combine(dir, "InfoSpaceDrive.dll.config"));

			var imports = project.GetTypes()
				.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				.Where(m => (m.Attributes & MethodAttributes.PinvokeImpl) != 0)
				.Select(m => (method: m, import: (DllImportAttribute)m.GetCustomAttributes(typeof(DllImportAttribute), false).Single()))
				.ToList();
			Assert.True(imports.Count > 30, imports.Count + " imports found");

			string[] missing = imports
				.Where(i => !map.Contains("dll=\"" + i.import.Value.ToLowerInvariant() + "\"") || dlsym(lib, i.import.EntryPoint ?? i.method.Name) == IntPtr.Zero)
				.Select(i => i.method.DeclaringType.Name + "." + i.method.Name + " = " + i.import.Value + "!" + (i.import.EntryPoint ?? i.method.Name))
				.ToArray();
			Assert.True(missing.Length == 0, "not in the stand-in: " + string.Join(", ", missing));
		}
	}
}
