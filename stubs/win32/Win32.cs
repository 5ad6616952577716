// Stand-in for Windows' user32 on Linux: windows, messages and menus of libwin32stub.so, done with Mono's Windows Forms.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Win32Stub
{
    public static partial class Win32
    {
        const string Lib = "libwin32stub.so";
        delegate IntPtr Dispatch(string fn, IntPtr args);
        [DllImport(Lib)] static extern void win32stub_install(Dispatch d);
        [DllImport(Lib)] static extern int win32stub_call(IntPtr fn, IntPtr a, IntPtr b);
        [DllImport(Lib, EntryPoint = "GetClipboardFormatNameW", CharSet = CharSet.Unicode)] static extern int FormatName(uint cf, StringBuilder buf, int max);
        [DllImport(Lib)] static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
        [DllImport("libdl.so.2")] static extern IntPtr dlopen(string file, int mode);

        static Dispatch installed;
        static readonly object gate = new object();
        const string HResultFns = "SHGetSpecialFolderLocation SHGetDesktopFolder OleInitialize OleSetClipboard OleGetClipboard RegisterDragDrop RevokeDragDrop DoDragDrop";

        /// <summary>Installs the callbacks of libwin32stub.so (idempotent); call it from the UI thread at start.</summary>
        public static void Install()
        {
            lock (gate)
            {
                if (installed != null) return;
                // Loaded first from where the build put it: a shadow-copied assembly (xunit) does not find it
                // beside itself, and the library's soname then matches this loaded copy.
                dlopen(Path.Combine(Path.GetDirectoryName(new Uri(typeof(Win32).Assembly.CodeBase).LocalPath), Lib), 2);
                installed = Call;
                InstallNative();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)] // so that the library is resolved after dlopen
        static void InstallNative() => win32stub_install(installed);

        // Every forwarded function arrives here with its name and its arguments, each widened to 8 bytes.
        static IntPtr Call(string fn, IntPtr args)
        {
            Func<int, IntPtr> p = i => Marshal.ReadIntPtr(args, 8 * i);
            Func<int, int> n = i => (int)Marshal.ReadInt64(args, 8 * i);
            Func<int, string> s = i => p(i) == IntPtr.Zero ? null : Marshal.PtrToStringUni(p(i));
            try
            {
                switch (fn)
                {
                    case "SendMessageW": return Deliver(p(0), n(1), p(2), p(3), true);
                    case "PostMessageW": return Deliver(p(0), n(1), p(2), p(3), false);
                    case "SetParent": return SetParent(p(0), p(1));
                    // Only the position, size and show/hide flags are used here. The insert-after
                    // window p(1) and every other SWP flag are ignored, so unlike user32, z-order
                    // and activation never change.
                    case "SetWindowPos": return B(SetWindowPos(p(0), n(2), n(3), n(4), n(5), (uint)n(6)));
                    // Unlike user32, which reads real window data such as the style,
                    // GetWindowLongW here only returns what SetWindowLongW stored for that window
                    // and index, or 0 before any store. Setting a value changes nothing about the
                    // window itself.
                    case "GetWindowLongW": return (IntPtr)WindowLong(p(0), n(1), null);
                    case "SetWindowLongW": return (IntPtr)WindowLong(p(0), n(1), n(2));
                    case "GetClientRect": return B(ClientRect(p(0), p(1)));
                    case "GetClassNameW": { var c = Ctl(p(0)); return (IntPtr)(c == null ? 0 : Put(p(1), n(2), ClassOf(c))); }
                    // Unlike user32, only this process's open top-level forms are enumerated. The
                    // result is 1 even when the callback stops early by returning 0, whereas
                    // EnumWindows then returns 0.
                    case "EnumWindows": return B(Enum(TopForms(), p(0), p(1)));
                    case "EnumChildWindows": { var c = Ctl(p(0)); return B(c != null && Enum(Descendants(c), p(1), p(2))); }
                    case "CreateMenu": case "CreatePopupMenu": return NewMenu();
                    case "DestroyMenu": return B(DestroyMenu(p(0)));
                    case "InsertMenuW": return B(InsertMenu(p(0), (uint)n(1), (uint)n(2), p(3), s(4)));
                    case "InsertMenuItemW": return B(InsertMenuItem(p(0), (uint)n(1), n(2) != 0, p(3)));
                    case "GetMenuItemInfoW": return B(GetMenuItemInfo(p(0), (uint)n(1), n(2) != 0, p(3)));
                    case "SetMenuDefaultItem": return B(SetMenuDefaultItem(p(0), (uint)n(1), n(2) != 0));
                    // The bitmaps are dropped; this only reports whether the item exists. user32
                    // keeps the bitmaps and draws them as the item's check marks.
                    case "SetMenuItemBitmaps": return B(Find(p(0), (uint)n(1), (n(2) & 0x400) != 0) != null);
                    case "TrackPopupMenuEx": return (IntPtr)Track(p(0), (uint)n(1), n(2), n(3), p(4));
                    default: return Shell(fn, p, n, s);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("win32 stand-in: " + fn + ": " + e);
                return HResultFns.Contains(fn) ? (IntPtr)unchecked((int)0x80004005) : IntPtr.Zero;
            }
        }

        static IntPtr B(bool b) => (IntPtr)(b ? 1 : 0);

        // Writes s and a terminating zero into a UTF-16 buffer of max units; gives the units written.
        static int Put(IntPtr buf, int max, string s)
        {
            if (buf == IntPtr.Zero || max <= 0) return 0;
            s = s ?? "";
            if (s.Length > max - 1) s = s.Substring(0, max - 1);
            Marshal.Copy((s + "\0").ToCharArray(), 0, buf, s.Length + 1);
            return s.Length;
        }

        // ---- windows ----

        static Control Ctl(IntPtr h) => h == IntPtr.Zero ? null : Control.FromHandle(h);

        static void On(Control c, Action a, bool wait = true)
        {
            if (!c.InvokeRequired) a();
            else if (wait) c.Invoke(a);
            else c.BeginInvoke(a);
        }

        static readonly MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);

        // A message goes to the control's WndProc on the control's thread: waited for when sent, queued when posted.
        static IntPtr Deliver(IntPtr h, int msg, IntPtr w, IntPtr l, bool send)
        {
            var c = Ctl(h);
            if (c == null) return IntPtr.Zero;
            IntPtr result = IntPtr.Zero;
            Action a = () =>
            {
                var args = new object[] { Message.Create(h, msg, w, l) };
                wndProc.Invoke(c, args);
                result = ((Message)args[0]).Result;
            };
            if (send) On(c, a); else c.BeginInvoke(a);
            return send ? result : (IntPtr)1;
        }

        static IntPtr SetParent(IntPtr child, IntPtr parent)
        {
            Control c = Ctl(child), p = Ctl(parent);
            if (c == null || (parent != IntPtr.Zero && p == null)) return IntPtr.Zero;
            IntPtr old = c.Parent != null ? c.Parent.Handle : IntPtr.Zero;
            On(c, () => c.Parent = p);
            return old;
        }

        static bool SetWindowPos(IntPtr h, int x, int y, int cx, int cy, uint flags)
        {
            var c = Ctl(h);
            if (c == null) return false;
            On(c, () =>
            {
                if ((flags & 1) == 0) c.Size = new Size(cx, cy);      // SWP_NOSIZE
                if ((flags & 2) == 0) c.Location = new Point(x, y);   // SWP_NOMOVE
                if ((flags & 0x40) != 0) c.Show();                    // SWP_SHOWWINDOW
                if ((flags & 0x80) != 0) c.Hide();                    // SWP_HIDEWINDOW
            }, (flags & 0x4000) == 0);                                // SWP_ASYNCWINDOWPOS
            return true;
        }

        static readonly Dictionary<(IntPtr, int), int> longs = new Dictionary<(IntPtr, int), int>();

        // GetWindowLong (value null) and SetWindowLong keep each window's values; both give the value held before.
        static int WindowLong(IntPtr h, int index, int? value)
        {
            if (Ctl(h) == null) return 0;
            lock (gate)
            {
                longs.TryGetValue((h, index), out int old);
                if (value.HasValue) longs[(h, index)] = value.Value;
                return old;
            }
        }

        static bool ClientRect(IntPtr h, IntPtr rect)
        {
            var c = Ctl(h);
            if (c == null || rect == IntPtr.Zero) return false;
            var r = c.ClientRectangle;
            Marshal.Copy(new[] { r.Left, r.Top, r.Right, r.Bottom }, 0, rect, 4);
            return true;
        }

        // The class names Windows gives Windows Forms windows.
        static string ClassOf(Control c) => "WindowsForms10." +
            (c is ListView ? "SysListView32" : c is TreeView ? "SysTreeView32" : c is TextBoxBase ? "EDIT" :
             c is ButtonBase ? "BUTTON" : c is ComboBox ? "COMBOBOX" : c is ListBox ? "LISTBOX" : c is Label ? "STATIC" :
             "Window.8") + ".app.0.2bf8098_r6_ad1";

        static IEnumerable<Control> TopForms()
        {
            lock (gate) return Application.OpenForms.Cast<Form>().Where(f => f.TopLevel).ToArray();
        }

        static IEnumerable<Control> Descendants(Control c)
        {
            foreach (Control k in c.Controls.Cast<Control>().ToArray())
            {
                yield return k;
                foreach (var d in Descendants(k)) yield return d;
            }
        }

        static bool Enum(IEnumerable<Control> windows, IntPtr proc, IntPtr l)
        {
            foreach (var c in windows)
                if (c.IsHandleCreated && win32stub_call(proc, c.Handle, l) == 0) break;
            return true;
        }

        // ---- menus, kept in memory ----

        class Item { public string Text; public uint Id, Type, State; public IntPtr Sub; }
        static readonly Dictionary<IntPtr, List<Item>> menus = new Dictionary<IntPtr, List<Item>>();
        static int lastMenu = 0x100;
        const uint Separator = 0x800, Checked = 0x8, Disabled = 0x3, Default = 0x1000, ByPosition = 0x400, Popup = 0x10;

        static IntPtr NewMenu()
        {
            lock (gate) { var h = (IntPtr)(++lastMenu); menus[h] = new List<Item>(); return h; }
        }

        static List<Item> Items(IntPtr m)
        {
            lock (gate) return menus.TryGetValue(m, out var l) ? l : null;
        }

        static bool DestroyMenu(IntPtr m)
        {
            var l = Items(m);
            if (l == null) return false;
            lock (gate) menus.Remove(m);
            foreach (var i in l) if (i.Sub != IntPtr.Zero) DestroyMenu(i.Sub);
            return true;
        }

        // An item by position, or by command id (searching submenus too, as Windows does).
        static Item Find(IntPtr m, uint item, bool byPos)
        {
            var l = Items(m);
            if (l == null) return null;
            if (byPos) return item < l.Count ? l[(int)item] : null;
            foreach (var i in l)
            {
                if (i.Id == item && (i.Type & Separator) == 0) return i;
                var s = i.Sub != IntPtr.Zero ? Find(i.Sub, item, false) : null;
                if (s != null) return s;
            }
            return null;
        }

        static bool Insert(IntPtr m, uint before, bool byPos, Item it)
        {
            var l = Items(m);
            if (l == null) return false;
            int at = byPos ? (int)Math.Min(before, (uint)l.Count) : l.FindIndex(i => i.Id == before);
            l.Insert(at < 0 ? l.Count : at, it);
            return true;
        }

        static bool InsertMenu(IntPtr m, uint pos, uint flags, IntPtr id, string text)
        {
            var it = new Item { Text = text, Id = (uint)(long)id, Type = flags & (Separator | 0x200), State = flags & (Checked | Disabled) };
            if ((flags & Popup) != 0) it.Sub = id;
            return Insert(m, pos, (flags & ByPosition) != 0, it);
        }

        // MENUITEMINFOW, Windows x64 layout: cbSize 0, fMask 4, fType 8, fState 12, wID 16, hSubMenu 24, dwTypeData 56, cch 64.
        const uint MiimState = 1, MiimId = 2, MiimSubmenu = 4, MiimType = 0x10, MiimString = 0x40, MiimFType = 0x100;

        static bool InsertMenuItem(IntPtr m, uint item, bool byPos, IntPtr mii)
        {
            uint mask = (uint)Marshal.ReadInt32(mii, 4), type = (uint)Marshal.ReadInt32(mii, 8);
            var it = new Item
            {
                Type = (mask & (MiimType | MiimFType)) != 0 ? type : 0,
                State = (mask & MiimState) != 0 ? (uint)Marshal.ReadInt32(mii, 12) : 0,
                Id = (mask & MiimId) != 0 ? (uint)Marshal.ReadInt32(mii, 16) : 0,
                Sub = (mask & MiimSubmenu) != 0 ? Marshal.ReadIntPtr(mii, 24) : IntPtr.Zero,
            };
            IntPtr text = Marshal.ReadIntPtr(mii, 56);
            if ((mask & MiimString) != 0 || (mask & MiimType) != 0 && (type & (Separator | 4)) == 0) // not MFT_SEPARATOR/MFT_BITMAP
                it.Text = text == IntPtr.Zero ? null : Marshal.PtrToStringUni(text);
            return Insert(m, item, byPos, it);
        }

        static bool GetMenuItemInfo(IntPtr m, uint item, bool byPos, IntPtr mii)
        {
            var it = Find(m, item, byPos);
            if (it == null) return false;
            uint mask = (uint)Marshal.ReadInt32(mii, 4);
            if ((mask & (MiimType | MiimFType)) != 0) Marshal.WriteInt32(mii, 8, (int)it.Type);
            if ((mask & MiimState) != 0) Marshal.WriteInt32(mii, 12, (int)it.State);
            if ((mask & MiimId) != 0) Marshal.WriteInt32(mii, 16, (int)it.Id);
            if ((mask & MiimSubmenu) != 0) Marshal.WriteIntPtr(mii, 24, it.Sub);
            if ((mask & (MiimType | MiimString)) != 0)
            {
                IntPtr buf = Marshal.ReadIntPtr(mii, 56);
                int cch = buf == IntPtr.Zero ? (it.Text ?? "").Length : Put(buf, Marshal.ReadInt32(mii, 64), it.Text);
                Marshal.WriteInt32(mii, 64, cch);
            }
            return true;
        }

        static bool SetMenuDefaultItem(IntPtr m, uint item, bool byPos)
        {
            var l = Items(m);
            if (l == null) return false;
            var it = item == uint.MaxValue ? null : Find(m, item, byPos);
            if (it == null && item != uint.MaxValue) return false;
            foreach (var i in l) i.State &= ~Default;
            if (it != null) it.State |= Default;
            return true;
        }

        // The Windows Forms items of a menu; a chosen command calls onCommand with its id.
        static ToolStripItem[] FormsItems(IntPtr m, Action<uint> onCommand) =>
            (Items(m) ?? new List<Item>()).Select(i =>
            {
                if ((i.Type & Separator) != 0) return (ToolStripItem)new ToolStripSeparator();
                var t = new ToolStripMenuItem(i.Text ?? "") { Checked = (i.State & Checked) != 0, Enabled = (i.State & Disabled) == 0 };
                if ((i.State & Default) != 0) t.Font = new Font(t.Font, FontStyle.Bold);
                if (i.Sub != IntPtr.Zero) t.DropDownItems.AddRange(FormsItems(i.Sub, onCommand));
                else t.Click += (o, e) => onCommand(i.Id);
                return t;
            }).ToArray();

        /// <summary>A Windows Forms menu bar for a menu handle; a chosen item calls onCommand with its command id.</summary>
        public static MenuStrip ToMenuStrip(IntPtr hMenu, Action<uint> onCommand)
        {
            var s = new MenuStrip();
            s.Items.AddRange(FormsItems(hMenu, onCommand));
            return s;
        }

        static bool Inside(ToolStripDropDown d) => d.Visible && (d.Bounds.Contains(Control.MousePosition) ||
            d.Items.OfType<ToolStripMenuItem>().Any(i => i.HasDropDownItems && Inside(i.DropDown)));

        // TrackPopupMenuEx: shows the menu at the point until it closes; TPM_RETURNCMD gives the chosen id,
        // otherwise the id goes to the window as WM_COMMAND.
        static int Track(IntPtr m, uint flags, int x, int y, IntPtr h)
        {
            if (Items(m) == null) return 0;
            uint chosen = 0;
            // A modal loop of a tiny form at the point runs the menu, so clicks and keys reach it as in an application.
            using (var cms = new ContextMenuStrip())
            using (var host = new Form { FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(x, y, 1, 1) })
            {
                // Unlike user32, no WM_INITMENUPOPUP reaches the owner window before the menu
                // shows, so the owner cannot adjust items at that point.
                cms.Items.AddRange(FormsItems(m, id => chosen = id));
                cms.Closed += (o, e) => host.BeginInvoke((Action)host.Close);
                host.Shown += (o, e) => cms.Show(new Point(x, y));
                host.ShowDialog();
            }
            // Of the flags, only TPM_RETURNCMD (0x100) is read. Alignment flags and TPM_NONOTIFY
            // have no effect here, unlike user32.
            if ((flags & 0x100) != 0) return (int)chosen;
            if (chosen != 0) Deliver(h, 0x111, (IntPtr)chosen, IntPtr.Zero, false);
            return chosen != 0 ? 1 : 0;
        }
    }
}
