// Stand-in for Windows' shell32/shlwapi on Linux: pidls, the desktop folder, change notifications and ShellExecute of libwin32stub.so.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ValleTra.WinShell;
using ValleTra.WinShell.COMInterfaces;

namespace Win32Stub
{
    public static partial class Win32
    {
        static IntPtr Shell(string fn, Func<int, IntPtr> p, Func<int, int> n, Func<int, string> s)
        {
            switch (fn)
            {
                case "SHGetSpecialFolderLocation": return (IntPtr)SpecialFolder(n(1), p(2));
                case "SHGetDesktopFolder": Marshal.WriteIntPtr(p(0), Marshal.GetComInterfaceForObject(desktop, typeof(IShellFolder))); return IntPtr.Zero;
                case "SHGetPathFromIDListW":
                    {
                        string name = NameOf(p(0));
                        bool ok = name.Length > 0 && Path.IsPathRooted(name) && (File.Exists(name) || Directory.Exists(name));
                        Put(p(1), 260, ok ? name : "");
                        return B(ok);
                    }
                case "SHChangeNotify": Notify(n(0), (uint)n(1), p(2), s(2)); return IntPtr.Zero;
                // The sources argument is not read, and each notification carries a pointer to two
                // pidls. Windows filters by the SHCNRF source flags and, with SHCNRF_NewDelivery,
                // passes a handle that SHChangeNotification_Lock opens.
                case "SHChangeNotifyRegister": return (IntPtr)Register(p(0), n(2), n(3), n(4), p(5));
                case "SHChangeNotifyDeregister": lock (gate) return B(registrations.Remove(n(0)));
                case "ShellExecuteW":
                    {
                        string f = s(2), d = s(4);
                        if (f != null && d != null && d.Length > 0 && !Path.IsPathRooted(f)) f = Path.Combine(d, f);
                        return (IntPtr)Execute(s(1), f);
                    }
                case "ShellExecuteExW": return B(ShellExecuteEx(p(0)));
                default: return Ole(fn, p, n, s);
            }
        }

        // ---- pidls: each item a 16-bit byte count (itself included) and a UTF-16 name, ended by a zero count ----

        /// <summary>A pidl (AllocCoTaskMem) of the stand-in's own format, one item per name; PidlOf(path) names a file-system path.</summary>
        public static IntPtr PidlOf(params string[] names)
        {
            var b = new List<byte>();
            foreach (var name in names)
            {
                var u = Encoding.Unicode.GetBytes(name);
                b.AddRange(BitConverter.GetBytes((ushort)(u.Length + 2)));
                b.AddRange(u);
            }
            b.Add(0); b.Add(0);
            return ToCoTaskMem(b.ToArray());
        }

        /// <summary>The names of a stand-in pidl joined with Path.DirectorySeparatorChar.</summary>
        public static string NameOf(IntPtr pidl) =>
            string.Join(Path.DirectorySeparatorChar.ToString(), Items(PidlBytes(pidl)).Select(i => Encoding.Unicode.GetString(i)));

        static IntPtr ToCoTaskMem(byte[] b)
        {
            IntPtr p = Marshal.AllocCoTaskMem(b.Length);
            Marshal.Copy(b, 0, p, b.Length);
            return p;
        }

        // The bytes of a pidl, its terminating zero count left out.
        static byte[] PidlBytes(IntPtr pidl)
        {
            int len = 0, cb;
            while (pidl != IntPtr.Zero && (cb = (ushort)Marshal.ReadInt16(pidl, len)) >= 2 && len < 0x10000) len += cb;
            var b = new byte[len];
            if (len > 0) Marshal.Copy(pidl, b, 0, len);
            return b;
        }

        // The items' payloads (without their counts) of pidl bytes.
        static IEnumerable<byte[]> Items(byte[] b)
        {
            for (int o = 0, cb; o + 2 <= b.Length && (cb = BitConverter.ToUInt16(b, o)) >= 2 && o + cb <= b.Length; o += cb)
                yield return b.Skip(o + 2).Take(cb - 2).ToArray();
        }

        static int SpecialFolder(int csidl, IntPtr ppidl)
        {
            csidl &= 0xFF;
            string path = csidl == 0 || csidl == 0x11 || !System.Enum.IsDefined(typeof(Environment.SpecialFolder), csidl) ? null
                : Environment.GetFolderPath((Environment.SpecialFolder)csidl);
            IntPtr pidl = csidl == 0 ? PidlOf() : csidl == 0x11 ? PidlOf("My Computer") : string.IsNullOrEmpty(path) ? IntPtr.Zero : PidlOf(path);
            Marshal.WriteIntPtr(ppidl, pidl);
            return pidl == IntPtr.Zero ? unchecked((int)0x80004005) : 0;
        }

        // ---- the desktop folder: names a pidl, nothing more ----

        static readonly Desktop desktop = new Desktop();

        [ComVisible(true)]
        class Desktop : IShellFolder
        {
            /// <summary>
            /// Every method but GetDisplayNameOf returns E_NOTIMPL, and GetDisplayNameOf gives the
            /// joined names for any flags. The shell's desktop folder parses names, enumerates its
            /// children and binds to them.
            /// </summary>
            const uint NotImpl = 0x80004001;
            public uint ParseDisplayName(IntPtr hwnd, IntPtr pbc, string name, out IntPtr eaten, out IntPtr ppidl, uint[] attrs) { eaten = ppidl = IntPtr.Zero; return NotImpl; }
            public uint EnumObjects(IntPtr hwnd, ShellAPIs.SHCONTF flags, out IntPtr e) { e = IntPtr.Zero; return NotImpl; }
            public uint BindToObject(IntPtr pidl, IntPtr pbc, ref Guid riid, out IntPtr ppv) { ppv = IntPtr.Zero; return NotImpl; }
            public uint BindToStorage(IntPtr pidl, IntPtr pbc, ref Guid riid, out IntPtr ppv) { ppv = IntPtr.Zero; return NotImpl; }
            public long CompareIDs(IntPtr lParam, IntPtr pidl1, IntPtr pidl2) => NotImpl;
            public uint CreateViewObject(IntPtr hwnd, ref Guid riid, out IntPtr ppv) { ppv = IntPtr.Zero; return NotImpl; }
            public uint GetAttributesOf(uint cidl, IntPtr[] apidl, ref ShellAPIs.SFGAO attrs) => NotImpl;
            public uint GetUIObjectOf(IntPtr hwnd, uint cidl, IntPtr[] apidl, ref Guid riid, IntPtr r, out IntPtr ppv) { ppv = IntPtr.Zero; return NotImpl; }
            public uint SetNameOf(IntPtr hwnd, IntPtr pidl, string name, ShellAPIs.SHGNO flags, ref IntPtr ppidlOut) => NotImpl;
            public uint GetDisplayNameOf(IntPtr pidl, ShellAPIs.SHGNO flags, out ShellAPIs.STRRET name)
            {
                name = new ShellAPIs.STRRET();
                name.uType = ShellAPIs.STRRET_TYPE.STRRET_WSTR;
                name.cStr = NameOf(pidl);
                return 0;
            }
        }

        // ---- change notifications ----

        class Registration { public IntPtr Window; public int Events, Message; public byte[][] Pidls; public bool[] Recursive; }
        static readonly Dictionary<int, Registration> registrations = new Dictionary<int, Registration>();
        static int lastRegistration;

        // SHChangeNotifyEntry, Windows x64 layout: pidl 0, fRecursive 8; 16 bytes each.
        static int Register(IntPtr h, int events, int msg, int count, IntPtr entries)
        {
            if (Ctl(h) == null || count < 1) return 0;
            var r = new Registration { Window = h, Events = events, Message = msg, Pidls = new byte[count][], Recursive = new bool[count] };
            for (int i = 0; i < count; i++)
            {
                r.Pidls[i] = PidlBytes(Marshal.ReadIntPtr(entries, 16 * i));
                r.Recursive[i] = Marshal.ReadInt32(entries, 16 * i + 8) != 0;
            }
            lock (gate) { registrations[++lastRegistration] = r; return lastRegistration; }
        }

        // A registration gets an event in its mask for its own pidl, for a pidl right below it, or for any
        // pidl below it when recursive: its message, wParam two pidl copies, lParam the event; sent (waited for)
        // with SHCNF_FLUSH, else posted.
        static void Notify(int ev, uint flags, IntPtr item1, string path1)
        {
            uint type = flags & 0xFF;
            // Only SHCNF_IDLIST and SHCNF_PATHW are handled, and the second pidl sent is always
            // null. Windows takes other item types too and passes both items, as for a rename.
            byte[] pidl = type == 0 ? PidlBytes(item1) : type == 5 && path1 != null ? PathPidl(path1) : null; // SHCNF_IDLIST, SHCNF_PATHW
            if (pidl == null) return;
            Registration[] all;
            lock (gate) all = registrations.Values.ToArray();
            foreach (var r in all)
            {
                if ((r.Events & ev) == 0) continue;
                for (int i = 0; i < r.Pidls.Length; i++)
                {
                    if (!Below(pidl, r.Pidls[i], r.Recursive[i])) continue;
                    IntPtr pair = Marshal.AllocCoTaskMem(2 * IntPtr.Size);
                    Marshal.WriteIntPtr(pair, ToCoTaskMem(pidl.Concat(new byte[2]).ToArray()));
                    Marshal.WriteIntPtr(pair, IntPtr.Size, IntPtr.Zero);
                    Deliver(r.Window, r.Message, pair, (IntPtr)ev, (flags & 0x1000) != 0);
                    break;
                }
            }
        }

        static byte[] PathPidl(string path)
        {
            IntPtr p = PidlOf(path);
            try { return PidlBytes(p); } finally { Marshal.FreeCoTaskMem(p); }
        }

        static bool Below(byte[] pidl, byte[] reg, bool recursive)
        {
            if (pidl.Length < reg.Length || !pidl.Take(reg.Length).SequenceEqual(reg)) return false;
            return recursive || Items(pidl.Skip(reg.Length).ToArray()).Count() <= 1;
        }

        // ---- ShellExecute: only an existing target opens; it is reported on standard output ----

        static int Execute(string verb, string file)
        {
            if (string.IsNullOrEmpty(file)) return 2;
            if (File.Exists(file) || Directory.Exists(file))
            {
                // No program is started: an existing target is only printed, and 42 is returned as
                // the instance value. Windows opens the target with its associated application.
                Console.Out.WriteLine("ShellExecute: " + (verb ?? "open") + " " + file);
                Console.Out.Flush();
                return 42;
            }
            string dir;
            try { dir = Path.GetDirectoryName(file); } catch (ArgumentException) { return 3; }
            return !string.IsNullOrEmpty(dir) && Directory.Exists(dir) ? 2 : 3; // ERROR_FILE_NOT_FOUND : ERROR_PATH_NOT_FOUND
        }

        // SHELLEXECUTEINFOW, Windows x64 layout: lpVerb 16, lpFile 24, lpDirectory 40, hInstApp 56.
        static bool ShellExecuteEx(IntPtr info)
        {
            Func<int, string> str = o => Marshal.ReadIntPtr(info, o) == IntPtr.Zero ? null : Marshal.PtrToStringUni(Marshal.ReadIntPtr(info, o));
            string f = str(24), d = str(40);
            if (f != null && d != null && d.Length > 0 && !Path.IsPathRooted(f)) f = Path.Combine(d, f);
            int r = Execute(str(16), f);
            // Only the verb, file and directory are read, and no process handle is written.
            // Windows fills hProcess when SEE_MASK_NOCLOSEPROCESS is set.
            Marshal.WriteIntPtr(info, 56, (IntPtr)r);
            return r > 32;
        }
    }
}
