// Stand-in for Windows' ole32 on Linux: the OLE clipboard and drag and drop of libwin32stub.so, bridged with Mono's Windows Forms.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows.Forms;
using ValleTra.WinShell;
using ComDataObject = ValleTra.WinShell.COMInterfaces.IDataObject;
using IDropTarget = ValleTra.WinShell.COMInterfaces.IDropTarget;
using IDropSource = ValleTra.WinShell.COMInterfaces.IDropSource;

namespace Win32Stub
{
    public static partial class Win32
    {
        /// <summary>The Windows Forms data format that carries the COM IDataObject pointer (an IntPtr) of the clipboard or of a drag.</summary>
        public const string ComDataFormat = "Win32Stub.ComDataObject";

        /// <summary>The COM IDataObject behind Windows Forms data from the clipboard or a drag, or null.</summary>
        public static ComDataObject ComDataOf(System.Windows.Forms.IDataObject data) =>
            data != null && data.GetDataPresent(ComDataFormat) ? Marshal.GetObjectForIUnknown((IntPtr)data.GetData(ComDataFormat)) as ComDataObject : null;

        [DllImport("libc")] static extern UIntPtr malloc_usable_size(IntPtr p);

        const int EFail = unchecked((int)0x80004005), DvEFormatEtc = unchecked((int)0x80040064);
        static IntPtr clip;

        static IntPtr Ole(string fn, Func<int, IntPtr> p, Func<int, int> n, Func<int, string> s)
        {
            switch (fn)
            {
                // OleInitialize does nothing here and returns S_OK every time, while ole32 sets up
                // the thread's apartment and returns S_FALSE when the thread was already
                // initialized.
                case "OleInitialize": return IntPtr.Zero;
                case "OleSetClipboard": return (IntPtr)SetClipboard(p(0));
                case "OleGetClipboard": return (IntPtr)GetClipboard(p(0));
                case "RegisterDragDrop": return (IntPtr)RegisterDragDrop(p(0), p(1));
                case "RevokeDragDrop": return (IntPtr)RevokeDragDrop(p(0));
                case "DoDragDrop": return (IntPtr)DoDragDrop(p(0), p(1), n(2), p(3));
                default: throw new EntryPointNotFoundException(fn);
            }
        }

        static string NameOfFormat(short cf)
        {
            var b = new StringBuilder(260);
            return FormatName((ushort)cf, b, b.Capacity) > 0 ? b.ToString() : null;
        }

        // Windows Forms data holding the COM object's pointer and the bytes of each HGLOBAL format it enumerates.
        static DataObject ToForms(IntPtr p)
        {
            var o = (ComDataObject)Marshal.GetObjectForIUnknown(p);
            var d = new DataObject();
            d.SetData(ComDataFormat, p);
            IEnumFORMATETC e = o.EnumFormatEtc(DATADIR.DATADIR_GET);
            var f = new FORMATETC[1];
            for (int k = 0; e != null && k < 64 && e.Next(1, f, null) == 0; k++)
            {
                string name = NameOfFormat(f[0].cfFormat);
                if (name == null || name == "FileContents" || (f[0].tymed & TYMED.TYMED_HGLOBAL) == 0) continue;
                FORMATETC fe = f[0];
                STGMEDIUM m;
                try { if (o.GetData(ref fe, out m) != 0 || m.tymed != TYMED.TYMED_HGLOBAL || m.unionmember == IntPtr.Zero) continue; }
                catch (Exception) { continue; } // a format that cannot be given now is left out, as Windows would render it later
                var bytes = new byte[(long)malloc_usable_size(m.unionmember)];
                Marshal.Copy(m.unionmember, bytes, 0, bytes.Length);
                if (m.pUnkForRelease == null) Marshal.FreeHGlobal(m.unionmember);
                d.SetData(name, new MemoryStream(bytes));
            }
            return d;
        }

        static int SetClipboard(IntPtr p)
        {
            if (p != IntPtr.Zero && !(Marshal.GetObjectForIUnknown(p) is ComDataObject)) return EFail;
            if (p != IntPtr.Zero) Marshal.AddRef(p);
            if (clip != IntPtr.Zero) Marshal.Release(clip);
            clip = p;
            if (p == IntPtr.Zero) Clipboard.Clear(); else Clipboard.SetDataObject(ToForms(p), false);
            return 0;
        }

        // The object put there with OleSetClipboard while the clipboard still holds it; otherwise one over the clipboard's data.
        static int GetClipboard(IntPtr pp)
        {
            var data = Clipboard.GetDataObject();
            IntPtr p = data != null && data.GetDataPresent(ComDataFormat) && (IntPtr)data.GetData(ComDataFormat) == clip ? clip : IntPtr.Zero;
            if (p != IntPtr.Zero) Marshal.AddRef(p);
            else if (data != null) p = Marshal.GetComInterfaceForObject(new FormsData(data), typeof(ComDataObject));
            Marshal.WriteIntPtr(pp, p);
            return p == IntPtr.Zero ? EFail : 0;
        }

        // A COM IDataObject over Windows Forms data: a file drop list as CF_HDROP, and registered formats held as bytes.
        [ComVisible(true)]
        class FormsData : ComDataObject
        {
            readonly System.Windows.Forms.IDataObject data;
            public FormsData(System.Windows.Forms.IDataObject data) { this.data = data; }

            byte[] Bytes(short cf)
            {
                if (cf == 15)
                {
                    if (!(data.GetData(DataFormats.FileDrop) is string[] files)) return null;
                    var b = new List<byte>(new byte[20]) { [0] = 20, [16] = 1 }; // DROPFILES: pFiles 20, pt, fNC, fWide 1
                    foreach (var f in files) b.AddRange(Encoding.Unicode.GetBytes(f + "\0"));
                    b.AddRange(new byte[2]);
                    return b.ToArray();
                }
                string name = NameOfFormat(cf);
                object o = name != null && data.GetDataPresent(name) ? data.GetData(name) : null;
                return o is MemoryStream ms ? ms.ToArray() : o as byte[];
            }

            public uint GetData(ref FORMATETC format, out STGMEDIUM medium)
            {
                medium = new STGMEDIUM();
                var b = (format.tymed & TYMED.TYMED_HGLOBAL) != 0 ? Bytes(format.cfFormat) : null;
                if (b == null) return unchecked((uint)DvEFormatEtc);
                medium.tymed = TYMED.TYMED_HGLOBAL;
                medium.unionmember = GlobalAlloc(0, (UIntPtr)b.Length);
                Marshal.Copy(b, 0, medium.unionmember, b.Length);
                return 0;
            }
            public uint QueryGetData(ref FORMATETC format) =>
                (format.tymed & TYMED.TYMED_HGLOBAL) != 0 && Bytes(format.cfFormat) != null ? 0 : unchecked((uint)DvEFormatEtc);
            public uint GetDataHere(ref FORMATETC format, ref STGMEDIUM medium) => 0x80004001;
            public uint GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut) { formatOut = formatIn; return 0x00040130; }
            public uint SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release) => 0x80004001;
            /// <summary>
            /// Enumerating formats throws NotImplementedException here, so a consumer cannot list
            /// what the clipboard or a drag offers. The object that Windows' OleGetClipboard
            /// returns enumerates the clipboard's formats.
            /// </summary>
            public IEnumFORMATETC EnumFormatEtc(DATADIR direction) => throw new NotImplementedException();
            public uint DAdvise(ref FORMATETC f, ShellAPIs.ADVF advf, ValleTra.WinShell.COMInterfaces.IAdviseSink sink, out int connection) { connection = 0; return 0x80004001; }
            public void DUnadvise(int connection) { }
            public uint EnumDAdvise(out IEnumSTATDATA e) { e = null; return 0x80004001; }
        }

        // ---- drag and drop ----

        class Target { public IDropTarget Com; public IntPtr Data; public DragEventHandler Enter, Over, Drop; public EventHandler Leave; }
        static readonly Dictionary<IntPtr, Target> targets = new Dictionary<IntPtr, Target>();

        // The COM data object of a Windows Forms drag: the original one when it came from DoDragDrop, else one over the data.
        static IntPtr ComOf(System.Windows.Forms.IDataObject data)
        {
            if (data.GetDataPresent(ComDataFormat)) { var p = (IntPtr)data.GetData(ComDataFormat); Marshal.AddRef(p); return p; }
            return Marshal.GetComInterfaceForObject(new FormsData(data), typeof(ComDataObject));
        }

        // The effect a drop makes among those allowed: copy with Ctrl, otherwise move, copy or link, in that order.
        static DragDropEffects Pick(DragDropEffects e, int keys) =>
            (keys & 8) != 0 && (e & DragDropEffects.Copy) != 0 ? DragDropEffects.Copy :
            new[] { DragDropEffects.Move, DragDropEffects.Copy, DragDropEffects.Link }.FirstOrDefault(x => (e & x) != 0);

        // MK_ key state: Mono's drag events leave the buttons out, so they are read here too.
        static ShellAPIs.MK Keys(int state)
        {
            MouseButtons b = Control.MouseButtons;
            Keys k = Control.ModifierKeys;
            return (ShellAPIs.MK)(state | ((b & MouseButtons.Left) != 0 ? 1 : 0) | ((b & MouseButtons.Right) != 0 ? 2 : 0) |
                ((k & System.Windows.Forms.Keys.Shift) != 0 ? 4 : 0) | ((k & System.Windows.Forms.Keys.Control) != 0 ? 8 : 0) |
                ((b & MouseButtons.Middle) != 0 ? 0x10 : 0) | ((k & System.Windows.Forms.Keys.Alt) != 0 ? 0x20 : 0));
        }

        static ShellAPIs.POINT Pt(DragEventArgs e) => new ShellAPIs.POINT { x = e.X, y = e.Y };

        static int RegisterDragDrop(IntPtr h, IntPtr pTarget)
        {
            var c = Ctl(h);
            if (c == null) return unchecked((int)0x80040102);                        // DRAGDROP_E_INVALIDHWND
            lock (gate) if (targets.ContainsKey(h)) return unchecked((int)0x80040101); // DRAGDROP_E_ALREADYREGISTERED
            var t = new Target { Com = (IDropTarget)Marshal.GetObjectForIUnknown(pTarget) };
            Action release = () => { if (t.Data != IntPtr.Zero) Marshal.Release(t.Data); t.Data = IntPtr.Zero; };
            t.Enter = (o, e) =>
            {
                release();
                t.Data = ComOf(e.Data);
                var eff = e.AllowedEffect;
                t.Com.DragEnter(t.Data, Keys(e.KeyState), Pt(e), ref eff);
                e.Effect = Pick(eff & e.AllowedEffect, (int)Keys(e.KeyState));
            };
            t.Over = (o, e) =>
            {
                var eff = e.AllowedEffect;
                t.Com.DragOver(Keys(e.KeyState), Pt(e), ref eff);
                e.Effect = Pick(eff & e.AllowedEffect, (int)Keys(e.KeyState));
            };
            t.Leave = (o, e) => { t.Com.DragLeave(); release(); };
            t.Drop = (o, e) =>
            {
                if (t.Data == IntPtr.Zero) t.Data = ComOf(e.Data);
                var eff = e.AllowedEffect;
                t.Com.DragDrop(t.Data, Keys(e.KeyState), Pt(e), ref eff);
                e.Effect = Pick(eff & e.AllowedEffect, (int)Keys(e.KeyState));
                release();
            };
            lock (gate) targets[h] = t;
            On(c, () => { c.AllowDrop = true; c.DragEnter += t.Enter; c.DragOver += t.Over; c.DragLeave += t.Leave; c.DragDrop += t.Drop; });
            return 0;
        }

        static int RevokeDragDrop(IntPtr h)
        {
            Target t;
            lock (gate) if (!targets.TryGetValue(h, out t) || !targets.Remove(h)) return unchecked((int)0x80040100); // DRAGDROP_E_NOTREGISTERED
            var c = Ctl(h);
            if (c != null) On(c, () => { c.DragEnter -= t.Enter; c.DragOver -= t.Over; c.DragLeave -= t.Leave; c.DragDrop -= t.Drop; c.AllowDrop = false; });
            return 0;
        }

        // A Windows Forms drag of the data object from the control under the mouse (or the active form), asking the drop source.
        static int DoDragDrop(IntPtr pData, IntPtr pSource, int ok, IntPtr pEffect)
        {
            var src = (IDropSource)Marshal.GetObjectForIUnknown(pSource);
            // The drag starts from the visible top-level form under the mouse, at its deepest
            // child, or else from the active form. With no form at all it fails with E_FAIL,
            // whereas ole32's DoDragDrop runs its own loop and needs no window under the mouse.
            Control c = null;
            foreach (Form f in TopForms())
                if (f.Visible && f.Bounds.Contains(Control.MousePosition))
                    for (c = f; c.GetChildAtPoint(c.PointToClient(Control.MousePosition)) is Control k; ) c = k;
            c = c ?? Form.ActiveForm ?? TopForms().FirstOrDefault();
            if (c == null) return EFail;
            QueryContinueDragEventHandler q = (o, e) =>
            {
                uint r = src.QueryContinueDrag(e.EscapePressed, Keys(e.KeyState));
                e.Action = r == 0x40100 ? DragAction.Drop : r == 0x40101 ? DragAction.Cancel : DragAction.Continue;
            };
            GiveFeedbackEventHandler g = (o, e) => e.UseDefaultCursors = src.GiveFeedback(e.Effect) == 0x40102;
            c.QueryContinueDrag += q;
            c.GiveFeedback += g;
            DragDropEffects done;
            try { done = c.DoDragDrop(ToForms(pData), (DragDropEffects)ok); }
            finally { c.QueryContinueDrag -= q; c.GiveFeedback -= g; }
            Marshal.WriteInt32(pEffect, (int)done);
            // A drop that ends with no effect is reported here as DRAGDROP_S_CANCEL. ole32 returns
            // DRAGDROP_S_DROP when a target took the drop but set no effect, and keeps
            // DRAGDROP_S_CANCEL for a cancelled drag.
            return done == DragDropEffects.None ? 0x40101 : 0x40100; // DRAGDROP_S_CANCEL : DRAGDROP_S_DROP
        }
    }
}
