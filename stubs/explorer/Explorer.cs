// Stand-in for Windows Explorer: a Windows Forms window that loads InfoSpace Drive through its COM interfaces as Explorer does.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using Microsoft.Win32;
using ValleTra.InfoManager.ShellInterfaceImp;
using ValleTra.WinShell;
using ValleTra.WinShell.COMInterfaces;
using Win32Stub;
using ComDataObject = ValleTra.WinShell.COMInterfaces.IDataObject;
using ComDropTarget = ValleTra.WinShell.COMInterfaces.IDropTarget;

namespace InfoSpaceExplorer
{
    static class Program
    {
        internal static string FilesDir;
        static int windows;

        // Explorer.exe [path of an .ivs file or a folder to open instead of the drive] [folder of the file pane]
        [STAThread]
        static void Main(string[] args)
        {
            Win32.Install();
            Application.AddMessageFilter(new Input());
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            Register(home);
            IntPtr pidl = args.Length > 0 ? Win32.PidlOf(Path.GetFullPath(args[0])) : Win32.PidlOf("My Computer", "InfoSpace Drive");
            FilesDir = args.Length > 1 ? Path.GetFullPath(args[1]) : home;
            byte[] hook = ShellFolderImp.PidlToBytes(pidl);
            Marshal.FreeCoTaskMem(pidl);
            if (Open(hook, new byte[0]))
                Application.Run();
            Environment.Exit(0); // the drive's notification threads run their own message loops
        }

        // A browser window on the hook-up point, showing the folder ids names below it.
        internal static bool Open(byte[] hook, byte[] ids)
        {
            var w = new Browser(hook);
            if (!w.Start(ids))
            {
                w.Dispose();
                return false;
            }
            windows++;
            w.FormClosed += (o, e) => { if (--windows == 0) Application.ExitThread(); };
            return true;
        }

        // regasm's part, done while the drive is not registered: Mono does not implement RegisterAssembly.
        static void Register(string home)
        {
            using (var k = Registry.ClassesRoot.OpenSubKey(@"CLSID\{40DBB940-530B-4113-BF6E-D11C610AE12B}\Settings\InfoSpaceDrive"))
                if (k != null) return;
            // Windows' own keys, which the registration functions open
            Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved").Close();
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\MyComputer\Namespace").Close();
            // as the installer does with TARGETDIR
            ShellFolderImp.INFO_DRIVE_DIR = Path.Combine(home, "tree.ivs");
            Assembly asm = typeof(ShellFolderImp).Assembly;
            // the classes regasm registers: public, visible to COM, made with a public constructor
            foreach (Type t in asm.GetTypes().Where(t => t.IsPublic && t.IsClass && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null
                && (t.GetCustomAttribute<ComVisibleAttribute>()?.Value ?? true)))
            {
                MethodInfo f = t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.IsDefined(typeof(ComRegisterFunctionAttribute), false));
                if (f == null) continue;
                // what regasm writes itself for a class, before it calls the class's function
                using (var k = Registry.ClassesRoot.CreateSubKey(@"CLSID\{" + t.GUID.ToString().ToUpper() + "}"))
                {
                    k.SetValue("", t.FullName);
                    using (var s = k.CreateSubKey("InprocServer32"))
                    {
                        s.SetValue("", "mscoree.dll");
                        s.SetValue("ThreadingModel", "Both");
                        s.SetValue("Class", t.FullName);
                        s.SetValue("Assembly", asm.FullName);
                        s.SetValue("CodeBase", asm.CodeBase);
                    }
                }
                f.Invoke(null, new object[] { t });
            }
        }
    }

    // Remembers the control of a browser window that last got a mouse button or a key.
    class Input : IMessageFilter
    {
        internal static Control Last;

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg == 0x100 || m.Msg == 0x201 || m.Msg == 0x204) // WM_KEYDOWN, WM_LBUTTONDOWN, WM_RBUTTONDOWN
                if (Control.FromHandle(m.HWnd) is Control c && c.FindForm() is Browser) Last = c;
            return false;
        }
    }

    // Explorer's browser window: folder tree, address box, the extension's view, a file pane and a status bar.
    class Browser : Form, IShellBrowser
    {
        const uint FileMenu = 0x8000, EditMenu = 0x8040, ViewMenu = 0x8080, HelpMenu = 0x8100, NewWindow = 0x8001, CloseWindow = 0x8002;
        const int ChangeMessage = 0x8101;                // WM_APP + 0x101: the open folder changed
        const int S_OK = 0, E_NOTIMPL = unchecked((int)0x80004001), E_FAIL = unchecked((int)0x80004005);
        const uint SBSP_SAMEBROWSER = 1;

        readonly byte[] hook;              // the pidl the drive is hooked up at
        IShellFolder root;                 // the drive's root folder
        IShellFolder folder;               // the folder shown
        byte[] ids = new byte[0];          // its ids below the root
        IShellView view;
        IntPtr viewWindow, menuTarget;
        uint notification;
        MenuStrip menuBar;

        readonly Panel host = new Panel { Dock = DockStyle.Fill };
        readonly TreeView tree = new TreeView { Dock = DockStyle.Left, Width = 220, HideSelection = false };
        readonly TextBox address = new TextBox { Dock = DockStyle.Top };
        readonly ListView files = new ListView { Dock = DockStyle.Bottom, Height = 130, View = View.List, AllowDrop = true };
        readonly StatusBar status = new StatusBar();
        readonly ImageList icons = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(16, 16) };

        public Browser(byte[] hook)
        {
            this.hook = hook;
            Text = DriveName + " - Explorer";
            Size = new Size(960, 640);
            icons.Images.Add(SystemIcons.Application); // the drive itself: its icon is shell32's, which is not here
            tree.ImageList = icons;
            Controls.AddRange(new Control[] { host, new Splitter { Dock = DockStyle.Left }, tree, new Splitter { Dock = DockStyle.Bottom }, files, address, status });

            host.Resize += (o, e) => { if (viewWindow != IntPtr.Zero) ShellAPIs.SetWindowPos(viewWindow, 0, 0, 0, host.ClientSize.Width, host.ClientSize.Height, 0x14); };
            tree.BeforeExpand += (o, e) => { tree.BeginUpdate(); if (e.Node.Nodes.Count == 1 && e.Node.Nodes[0].Tag == null) AddChildren(e.Node); };
            // Mono's TreeView scrolls on expand and collapse by waiting for an X event that another
            // thread's message loop (the drive's SyncForm) can take first: it redraws instead while updates are held.
            tree.AfterExpand += (o, e) => tree.EndUpdate();
            tree.BeforeCollapse += (o, e) => tree.BeginUpdate();
            tree.AfterCollapse += (o, e) => tree.EndUpdate();
            tree.AfterSelect += (o, e) => { if (e.Action != TreeViewAction.Unknown) Browse((byte[])e.Node.Tag); };
            tree.NodeMouseClick += (o, e) => { if (e.Button == MouseButtons.Right && e.Node.Parent == null) DriveMenu(tree.PointToScreen(e.Location)); };
            address.KeyPress += (o, e) => { if (e.KeyChar == '\r') { e.Handled = true; GoTo(address.Text.Trim()); } };
            tree.HandleCreated += (o, e) => ShellAPIs.RegisterDragDrop(tree.Handle, new TreeDrop(this));
            files.KeyDown += (o, e) => { if (e.Control && e.KeyCode == Keys.C) CopyFiles(); };
            files.ItemDrag += (o, e) => files.DoDragDrop(new DataObject(DataFormats.FileDrop, SelectedFiles()), DragDropEffects.Copy | DragDropEffects.Link);
            files.DragEnter += (o, e) => e.Effect = Win32.ComDataOf(e.Data) != null ? DragDropEffects.Copy : DragDropEffects.None;
            files.DragDrop += (o, e) => WriteFiles(Win32.ComDataOf(e.Data));
            FormClosing += (o, e) => { CloseView(); if (notification != 0) ShellAPIs.SHChangeNotifyUnregister(notification); };
        }

        // Opens the drive, as Explorer does on a namespace extension: the object, then IPersistFolder.Initialize.
        IShellFolder OpenDrive()
        {
            var drive = new ShellFolderImp();
            IntPtr p = Pidl(hook);
            try
            {
                // IPersistFolder is internal to the extension: Explorer reaches it through QueryInterface.
                typeof(ShellFolderImp).Assembly.GetType("ValleTra.WinShell.COMInterfaces.IPersistFolder")
                    .GetMethod("Initialize").Invoke(drive, new object[] { p });
                return drive;
            }
            catch (TargetInvocationException e)
            {
                MessageBox.Show(e.InnerException.Message, "Explorer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            finally { Marshal.FreeCoTaskMem(p); }
        }

        internal bool Start(byte[] start)
        {
            root = OpenDrive();
            if (root == null) return false;
            Show();
            FillTree();
            FillFiles();
            Browse(start);
            return true;
        }

        // ---- browsing ----

        // The desktop's name of the hook-up point, and its last part
        string HookName { get { IntPtr p = Pidl(hook); try { return Win32.NameOf(p); } finally { Marshal.FreeCoTaskMem(p); } } }
        string DriveName => Path.GetFileName(HookName);

        static IntPtr Pidl(byte[] ids)
        {
            IntPtr p = Marshal.AllocCoTaskMem(ids.Length + 2);
            Marshal.Copy(ids.Concat(new byte[2]).ToArray(), 0, p, ids.Length + 2);
            return p;
        }

        static byte[] Bytes(IntPtr pidl) => ShellFolderImp.PidlToBytes(pidl);

        static T Com<T>(IntPtr p) where T : class
        {
            var o = Marshal.GetObjectForIUnknown(p) as T;
            Marshal.Release(p);
            return o;
        }

        // The folder of ids below the root, bound from the root as Explorer binds through a junction.
        IShellFolder Bind(byte[] below)
        {
            if (below.Length == 0) return root;
            IntPtr p = Pidl(below);
            Guid iid = ShellGUIDs.IID_IShellFolder;
            uint hr = root.BindToObject(p, IntPtr.Zero, ref iid, out IntPtr ppv);
            Marshal.FreeCoTaskMem(p);
            return hr == 0 && ppv != IntPtr.Zero ? Com<IShellFolder>(ppv) : null;
        }

        // The drop target of the folder under a screen point in the tree pane (the drive itself takes drops in its view).
        internal ComDropTarget DropTargetAt(ShellAPIs.POINT pt)
        {
            TreeNode node = tree.GetNodeAt(tree.PointToClient(new Point(pt.x, pt.y)));
            byte[] ids = node == null ? null : (byte[])node.Tag;
            if (ids == null || ids.Length == 0) return null;
            int last = 0;
            for (int cb; last + (cb = BitConverter.ToUInt16(ids, last)) < ids.Length; last += cb) { }
            IShellFolder parent = Bind(ids.Take(last).ToArray());
            IntPtr child = Pidl(ids.Skip(last).ToArray());
            Guid iid = ShellGUIDs.IID_IDropTarget;
            IntPtr p = IntPtr.Zero;
            uint hr = parent == null ? 1 : parent.GetUIObjectOf(Handle, 1, new[] { child }, ref iid, IntPtr.Zero, out p);
            Marshal.FreeCoTaskMem(child);
            return hr == 0 && p != IntPtr.Zero ? Com<ComDropTarget>(p) : null;
        }

        internal void Browse(byte[] below)
        {
            IShellFolder f = Bind(below);
            Guid iid = ShellGUIDs.IID_IShellView;
            if (f == null || f.CreateViewObject(Handle, ref iid, out IntPtr pv) != 0 || pv == IntPtr.Zero)
            {
                status.Text = "The folder cannot be opened.";
                return;
            }
            var next = Com<IShellView>(pv);
            var settings = new ShellAPIs.FolderSettings { ViewMode = ShellAPIs.FOLDERVIEWMODE.FVM_DETAILS };
            var bounds = new ShellAPIs.RECT { right = host.ClientSize.Width, bottom = host.ClientSize.Height };
            IntPtr window = IntPtr.Zero;
            IShellView previous = view;
            CloseView();
            if (next.CreateViewWindow(previous, ref settings, this, ref bounds, ref window) != 0)
            {
                status.Text = "The folder cannot be shown.";
                return;
            }
            view = next;
            viewWindow = window;
            folder = f;
            ids = below;
            view.UIActivate(ShellAPIs.ActivationStates.SVUIA_ACTIVATE_FOCUS);
            address.Text = AddressOf(ids);
            Watch();
            SelectInTree();
        }

        void CloseView()
        {
            if (view == null) return;
            view.UIActivate(ShellAPIs.ActivationStates.SVUIA_DEACTIVATE);
            view.DestroyViewWindow();
            // Under Mono the view's finalizer would call ReleaseComObject on this managed browser, which throws.
            GC.SuppressFinalize(view);
            view = null;
            viewWindow = IntPtr.Zero;
        }

        // The address of the folder of ids below the root: the desktop names the hook-up point, the root its folders.
        string AddressOf(byte[] below)
        {
            if (below.Length == 0) return HookName;
            IntPtr p = Pidl(below);
            string name = NameOf(root, p, ShellAPIs.SHGNO.FORADDRESSBAR);
            Marshal.FreeCoTaskMem(p);
            return name;
        }

        static string NameOf(IShellFolder f, IntPtr pidl, ShellAPIs.SHGNO flags) =>
            f.GetDisplayNameOf(pidl, flags, out ShellAPIs.STRRET s) == 0 ? s.cStr : null;

        // A child's name typed in the address box: parsed by the open folder, then browsed into.
        void GoTo(string name)
        {
            if (folder.ParseDisplayName(Handle, IntPtr.Zero, name, out IntPtr eaten, out IntPtr child, null) != 0 || child == IntPtr.Zero)
            {
                MessageBox.Show("Cannot find '" + name + "'.", "Explorer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            var attributes = ShellAPIs.SFGAO.FOLDER;
            folder.GetAttributesOf(1, new[] { child }, ref attributes);
            byte[] at = ids.Concat(Bytes(child)).ToArray();
            Marshal.FreeCoTaskMem(child);
            if ((attributes & ShellAPIs.SFGAO.FOLDER) != 0) Browse(at);
            else MessageBox.Show("'" + name + "' is not a folder.", "Explorer", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        // The open folder's change notifications come to this window as ChangeMessage.
        void Watch()
        {
            if (notification != 0) ShellAPIs.SHChangeNotifyUnregister(notification);
            var entry = new ShellAPIs.SHChangeNotifyEntry { pIdl = Pidl(hook.Concat(ids).ToArray()), Recursively = false };
            notification = ShellAPIs.SHChangeNotifyRegister(Handle, ShellAPIs.SHCNRF.InterruptLevel | ShellAPIs.SHCNRF.ShellLevel,
                ShellAPIs.SHCNE.UPDATEDIR, (ShellAPIs.WM)ChangeMessage, 1, ref entry);
            Marshal.FreeCoTaskMem(entry.pIdl);
        }

        void Changed()
        {
            if (view == null) return;
            // A change right after input in the view is the view's own (it may be editing the new name): it shows it already.
            Control v = Control.FromHandle(viewWindow), last = Input.Last;
            if (v == null || last == null || (last != v && !v.Contains(last)))
                view.Refresh();
            root = OpenDrive() ?? root; // a refresh reads the tree anew: the tree pane binds from the new root
            FillTree();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == ChangeMessage && view != null)
            {
                // the notification comes inside the change (SHCNF_FLUSH): refresh once it is done
                BeginInvoke((Action)Changed);
                return;
            }
            base.WndProc(ref m);
        }

        // ---- the folder tree pane ----

        void FillTree()
        {
            tree.BeginUpdate();
            tree.Nodes.Clear();
            var top = new TreeNode(DriveName) { Tag = new byte[0], ImageIndex = 0, SelectedImageIndex = 0 };
            tree.Nodes.Add(top);
            AddChildren(top);
            top.Expand();
            tree.EndUpdate();
            SelectInTree();
        }

        // The subfolders of a node: enumerated, named, ordered, marked expandable and given their icons.
        void AddChildren(TreeNode node)
        {
            node.Nodes.Clear();
            byte[] below = (byte[])node.Tag;
            IShellFolder f = Bind(below);
            if (f == null || f.EnumObjects(Handle, ShellAPIs.SHCONTF.FOLDERS, out IntPtr pe) != 0 || pe == IntPtr.Zero) return;
            var e = Com<IEnumIDList>(pe);
            var children = new List<IntPtr>();
            var one = new IntPtr[1];
            IntPtr fetched = Marshal.AllocCoTaskMem(4);
            while (e.Next(1, one, fetched) == 0 && Marshal.ReadInt32(fetched) == 1)
                children.Add(one[0]);
            Marshal.FreeCoTaskMem(fetched);
            children.Sort((a, b) => (short)(f.CompareIDs(IntPtr.Zero, a, b) & 0xFFFF));
            foreach (IntPtr child in children)
            {
                var attributes = ShellAPIs.SFGAO.FOLDER | ShellAPIs.SFGAO.CONTENTSMASK;
                f.GetAttributesOf(1, new[] { child }, ref attributes);
                var n = new TreeNode(NameOf(f, child, ShellAPIs.SHGNO.INFOLDER))
                {
                    Tag = below.Concat(Bytes(child)).ToArray(),
                    ImageIndex = IconOf(f, child, 0),
                    SelectedImageIndex = IconOf(f, child, ExtractIconOptions.GIL_OPENICON),
                };
                if ((attributes & ShellAPIs.SFGAO.CONTENTSMASK) != 0) n.Nodes.Add(new TreeNode("...")); // expand mark
                node.Nodes.Add(n);
                Marshal.FreeCoTaskMem(child);
            }
        }

        // A folder's icon through its IExtractIcon, kept by location and index as Explorer's icon cache does.
        int IconOf(IShellFolder f, IntPtr child, ExtractIconOptions options)
        {
            Guid iid = ShellGUIDs.IID_IExtractIcon;
            if (f.GetUIObjectOf(Handle, 1, new[] { child }, ref iid, IntPtr.Zero, out IntPtr p) != 0 || p == IntPtr.Zero) return 0;
            var x = Com<IExtractIcon>(p);
            IntPtr file = Marshal.AllocCoTaskMem(2 * ShellAPIs.MAX_PATH);
            try
            {
                if (x.GetIconLocation(options, file, ShellAPIs.MAX_PATH, out int index, out ExtractIconFlags flags) != 0) return 0;
                string location = Marshal.PtrToStringUni(file), key = location + "," + index;
                if (!icons.Images.ContainsKey(key))
                {
                    Icon large = null, small = null;
                    if (x.Extract(location, (uint)index, ref large, ref small, (16u << 16) | 32) != 0 || (small ?? large) == null) return 0;
                    icons.Images.Add(key, small ?? large);
                }
                return icons.Images.IndexOfKey(key);
            }
            finally { Marshal.FreeCoTaskMem(file); }
        }

        // Shows the open folder's node, expanding the nodes above it.
        void SelectInTree()
        {
            if (tree.Nodes.Count == 0) return;
            tree.BeginUpdate();
            TreeNode n = tree.Nodes[0];
            while (n != null && !((byte[])n.Tag).SequenceEqual(ids))
            {
                n.Expand();
                n = n.Nodes.Cast<TreeNode>().FirstOrDefault(c => c.Tag is byte[] b && ids.Length >= b.Length && ids.Take(b.Length).SequenceEqual(b));
            }
            if (n != null) tree.SelectedNode = n;
            tree.EndUpdate();
        }

        // The drive's own context menu, asked of its context menu handler as Explorer asks one.
        void DriveMenu(Point at)
        {
            var handler = new IContextMenuImp();
            ((IShellExtInit)handler).Initialize(IntPtr.Zero, IntPtr.Zero, 0);
            IContextMenu menu = handler;
            const uint first = 1;
            IntPtr hMenu = ShellAPIs.CreatePopupMenu();
            menu.QueryContextMenu(hMenu, 0, first, 0x7FFF, ShellAPIs.CMF.NORMAL);
            int id = ShellAPIs.TrackPopupMenuEx(hMenu, 0x100 /*TPM_RETURNCMD*/, at.X, at.Y, Handle, IntPtr.Zero);
            ShellAPIs.DestroyMenu(hMenu);
            if (id < first) return;
            var info = new ShellAPIs.CMINVOKECOMMANDINFO
            {
                cbSize = Marshal.SizeOf(typeof(ShellAPIs.CMINVOKECOMMANDINFO)),
                hwnd = Handle,
                lpVerb = (IntPtr)(id - first),
                nShow = 1,
            };
            IntPtr p = Marshal.AllocCoTaskMem(info.cbSize);
            Marshal.StructureToPtr(info, p, false);
            menu.InvokeCommand(p);
            Marshal.FreeCoTaskMem(p);
        }

        // ---- the file pane: Explorer's view of an ordinary folder ----

        void FillFiles()
        {
            files.Items.Clear();
            if (!Directory.Exists(Program.FilesDir)) return;
            foreach (string f in Directory.GetFiles(Program.FilesDir).Where(f => (File.GetAttributes(f) & FileAttributes.Hidden) == 0).OrderBy(f => f))
                files.Items.Add(new ListViewItem(Path.GetFileName(f)) { Tag = f });
        }

        string[] SelectedFiles() => files.SelectedItems.Cast<ListViewItem>().Select(i => (string)i.Tag).ToArray();

        // As .NET's Clipboard.SetFileDropList does (Mono's stores a StringCollection instead of the string[])
        void CopyFiles()
        {
            string[] list = SelectedFiles();
            if (list.Length > 0) Clipboard.SetData(DataFormats.FileDrop, list);
        }

        // Items dropped from the drive: each file of FileGroupDescriptor written from its FileContents stream.
        void WriteFiles(ComDataObject data)
        {
            if (data == null) return;
            var format = new FORMATETC
            {
                cfFormat = (short)ShellAPIs.RegisterClipboardFormat("FileGroupDescriptor"),
                dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = TYMED.TYMED_HGLOBAL,
            };
            if (data.GetData(ref format, out STGMEDIUM group) != 0 || group.unionmember == IntPtr.Zero) return;
            // FILEGROUPDESCRIPTOR: a count, then FILEDESCRIPTORs of 332 bytes (attributes at 36, the name at 72)
            IntPtr g = ShellAPIs.GlobalLock(group.unionmember);
            int count = Marshal.ReadInt32(g);
            var names = new string[count];
            var isFolder = new bool[count];
            for (int i = 0; i < count; i++)
            {
                IntPtr d = g + 4 + 332 * i;
                isFolder[i] = (Marshal.ReadInt32(d, 36) & 0x10) != 0;
                names[i] = Marshal.PtrToStringAnsi(d + 72);
            }
            ShellAPIs.GlobalUnlock(group.unionmember);
            Marshal.FreeHGlobal(group.unionmember);

            format.cfFormat = (short)ShellAPIs.RegisterClipboardFormat("FileContents");
            format.tymed = TYMED.TYMED_ISTREAM;
            var buffer = new byte[65536];
            IntPtr read = Marshal.AllocCoTaskMem(4);
            for (int i = 0; i < count; i++)
            {
                string path = Path.Combine(Program.FilesDir, names[i].Replace('\\', Path.DirectorySeparatorChar));
                if (isFolder[i]) { Directory.CreateDirectory(path); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                format.lindex = i;
                if (data.GetData(ref format, out STGMEDIUM contents) != 0 || contents.unionmember == IntPtr.Zero) continue;
                var stream = Com<IStream>(contents.unionmember);
                using (var file = File.Create(path))
                    while (true)
                    {
                        stream.Read(buffer, buffer.Length, read);
                        int n = Marshal.ReadInt32(read);
                        if (n <= 0) break;
                        file.Write(buffer, 0, n);
                    }
            }
            Marshal.FreeCoTaskMem(read);
            FillFiles();
        }

        // ---- IShellBrowser ----

        public int GetWindow(out IntPtr phwnd) { phwnd = host.Handle; return S_OK; }

        public int ContextSensitiveHelp(bool fEnterMode) => E_NOTIMPL;

        // Explorer's popups File, Edit, View and Help, with its own items in File.
        public int InsertMenusSB(IntPtr hmenuShared, ref ShellAPIs.OLEMENUGROUPWIDTHS lpMenuWidths)
        {
            foreach (var (text, id) in new[] { ("File", FileMenu), ("Edit", EditMenu), ("View", ViewMenu), ("Help", HelpMenu) })
            {
                var item = new ShellAPIs.MENUITEMINFO(text)
                {
                    fMask = ShellAPIs.MIIM.ID | ShellAPIs.MIIM.SUBMENU | ShellAPIs.MIIM.STRING,
                    wID = id,
                    hSubMenu = ShellAPIs.CreatePopupMenu(),
                };
                if (id == FileMenu)
                {
                    ShellAPIs.InsertMenu(item.hSubMenu, uint.MaxValue, ShellAPIs.MFT.BYPOSITION, NewWindow, "New window");
                    ShellAPIs.InsertMenu(item.hSubMenu, uint.MaxValue, ShellAPIs.MFT.BYPOSITION, CloseWindow, "Close");
                }
                ShellAPIs.InsertMenuItem(hmenuShared, uint.MaxValue, true, ref item);
            }
            return S_OK;
        }

        // The shared menu becomes the menu bar; a chosen view command goes to the window named here as WM_COMMAND.
        public int SetMenuSB(IntPtr hmenuShared, IntPtr holemenuRes, IntPtr hwndActiveObject)
        {
            if (menuBar != null)
            {
                Controls.Remove(menuBar);
                menuBar.Dispose();
                menuBar = null;
            }
            menuTarget = hwndActiveObject;
            if (hmenuShared != IntPtr.Zero)
            {
                menuBar = Win32.ToMenuStrip(hmenuShared, Command);
                Controls.Add(menuBar);
                MainMenuStrip = menuBar;
            }
            return S_OK;
        }

        void Command(uint id)
        {
            if (id == NewWindow) Program.Open(hook, ids);
            else if (id == CloseWindow) Close();
            else if (menuTarget != IntPtr.Zero) ShellAPIs.SendMessageLong(menuTarget, ShellAPIs.WM.COMMAND, id, 0);
        }

        public int RemoveMenusSB(IntPtr hmenuShared)
        {
            foreach (uint id in new[] { FileMenu, EditMenu, ViewMenu, HelpMenu })
            {
                var item = new ShellAPIs.MENUITEMINFO("") { fMask = ShellAPIs.MIIM.SUBMENU };
                if (ShellAPIs.GetMenuItemInfo(hmenuShared, id, false, ref item)) ShellAPIs.DestroyMenu(item.hSubMenu);
            }
            return S_OK;
        }

        public int SetStatusTextSB(string pszStatusText) { status.Text = pszStatusText; return S_OK; }

        // A full pidl: the hook-up point's, then the ids below it.
        public int BrowseObject(IntPtr pidl, uint wFlags)
        {
            byte[] full = Bytes(pidl);
            if (full.Length < hook.Length || !full.Take(hook.Length).SequenceEqual(hook)) return E_FAIL;
            byte[] below = full.Skip(hook.Length).ToArray();
            // after the caller returns, as Explorer does: the call comes from the view that is replaced
            if ((wFlags & SBSP_SAMEBROWSER) != 0) BeginInvoke((Action)(() => Browse(below)));
            else BeginInvoke((Action)(() => Program.Open(hook, below))); // SBSP_DEFBROWSER, SBSP_NEWBROWSER: a new window
            return S_OK;
        }

        public int EnableModelessSB(bool fEnable) => E_NOTIMPL;
        public int TranslateAcceleratorSB(IntPtr pmsg, ushort wID) => E_NOTIMPL;
        public int GetViewStateStream(uint grfMode, out IStream ppStrm) { ppStrm = null; return E_NOTIMPL; }
        public int GetControlWindow(uint id, out IntPtr phwnd) { phwnd = IntPtr.Zero; return E_NOTIMPL; }
        public int SendControlMsg(uint id, uint uMsg, IntPtr wParam, IntPtr lParam, out IntPtr pret) { pret = IntPtr.Zero; return E_NOTIMPL; }
        public int QueryActiveShellView(out IShellView ppshv) { ppshv = null; return E_NOTIMPL; }
        public int OnViewWindowActive(IShellView pshv) => E_NOTIMPL;
        public int SetToolbarItems(IntPtr lpButtons, uint nButtons, uint uFlags) => E_NOTIMPL;
    }

    // The folder tree pane as a drop target: a drop on a folder goes to that folder's own drop target, as in Explorer's tree.
    class TreeDrop : ComDropTarget
    {
        readonly Browser browser;

        internal TreeDrop(Browser browser) { this.browser = browser; }

        public int DragEnter(IntPtr pDataObj, ShellAPIs.MK grfKeyState, ShellAPIs.POINT pt, ref DragDropEffects pdwEffect) => 0;
        public int DragOver(ShellAPIs.MK grfKeyState, ShellAPIs.POINT pt, ref DragDropEffects pdwEffect) => 0;
        public int DragLeave() => 0;

        public int DragDrop(IntPtr pDataObj, ShellAPIs.MK grfKeyState, ShellAPIs.POINT pt, ref DragDropEffects pdwEffect)
        {
            ComDropTarget target = browser.DropTargetAt(pt);
            if (target == null) { pdwEffect = DragDropEffects.None; return 0; }
            target.DragEnter(pDataObj, grfKeyState, pt, ref pdwEffect);
            return target.DragDrop(pDataObj, grfKeyState, pt, ref pdwEffect);
        }
    }
}
