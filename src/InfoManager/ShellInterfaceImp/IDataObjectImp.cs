/*
 * Exposes a selection of InfoFolder and InfoNode trees to the Windows shell as a COM data object,
 * and also unpacks the same formats when they arrive from elsewhere. On the first GetData call the
 * object packs three byte blocks from the parent folder and the chosen nodes: an ANSI file group
 * descriptor listing files and empty folders, a serialized copy of the subtree, and a Shell IDList
 * Array of the nodes' IDs. Later calls copy the block that matches the requested format into fresh
 * global memory, or open a read-only stream for a FileContents request. That request's lindex
 * indexes the node array built alongside the descriptor. IEnumFORMATETCImp lists the four offered
 * formats in a fixed order, and the static UnPack helpers read back the descriptor, subtree and
 * file drop list formats.
 */
using System;
using System.Collections;
using System.Text;
using System.Runtime.InteropServices;
using ValleTra.WinShell;
using ValleTra.WinShell.COMInterfaces;
using System.Windows.Forms;
using System.Security.Permissions;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Generic;
using ObjectData = ValleTra.InfoManager.InfoContent;

namespace ValleTra.InfoManager.ShellInterfaceImp
{
    /// <summary>
    /// Enumerator over the four formats GetData serves, in a fixed order: file group descriptor,
    /// file contents, subtrees and ID list. File contents is offered as an IStream and the others
    /// as HGLOBAL. iPosition is the index of the next format to hand out; 4 or more means the list
    /// is exhausted.
    /// </summary>
    class IEnumFORMATETCImp : System.Runtime.InteropServices.ComTypes.IEnumFORMATETC
    {
        private int iPosition;
        /// <summary>
        /// Must equal the number of cases in Next, because Skip clamps to it.
        /// </summary>
        private readonly int numberOfFormats = 4;

        public IEnumFORMATETCImp()
        {
            this.iPosition = 0;
        }

        /// <summary>
        /// The clone starts at the same position but moves independently afterwards.
        /// </summary>
        void System.Runtime.InteropServices.ComTypes.IEnumFORMATETC.Clone(out System.Runtime.InteropServices.ComTypes.IEnumFORMATETC newEnum)
        {
            IEnumFORMATETCImp clone = new IEnumFORMATETCImp();
            clone.iPosition = this.iPosition;
            newEnum = clone;
        }

        /// <summary>
        /// Writes at most one entry per call, always into rgelt[0], whatever celt asks for. Returns
        /// 0 (S_OK) when one entry was requested and filled, and 1 (S_FALSE) when the list is
        /// exhausted or more than one entry was requested. pceltFetched is optional, so it is
        /// written only when it is non-null and non-empty.
        /// </summary>
        int System.Runtime.InteropServices.ComTypes.IEnumFORMATETC.Next(int celt, FORMATETC[] rgelt, int[] pceltFetched)
        {
            switch(iPosition)
            {
                case 0:
                    // Registered format IDs lie at or above 0xC000, so the cast to short gives a
                    // negative value. GetData and QueryGetData compare using the same cast, so the
                    // values still match.
                    rgelt[0].cfFormat = (short)IDataObjectImp.iCFFileDescriptorA;
                    rgelt[0].ptd = IntPtr.Zero;
                    rgelt[0].dwAspect = DVASPECT.DVASPECT_CONTENT;
                    // lindex -1 means all items; a FileContents consumer then asks for one entry
                    // at a time by index.
                    rgelt[0].lindex = -1;
                    rgelt[0].tymed = TYMED.TYMED_HGLOBAL;
                    if (pceltFetched != null && pceltFetched.GetLength(0) > 0)
                        pceltFetched[0] = 1;
                    break;
                case 1:
                    rgelt[0].cfFormat = (short)IDataObjectImp.iCFFileContents;
                    rgelt[0].ptd = IntPtr.Zero;
                    rgelt[0].dwAspect = DVASPECT.DVASPECT_CONTENT;
                    rgelt[0].lindex = -1;
                    rgelt[0].tymed = TYMED.TYMED_ISTREAM;
                    if (pceltFetched!=null && pceltFetched.GetLength(0) > 0)
                        pceltFetched[0] = 1;
                    break;
                case 2:
                    rgelt[0].cfFormat = (short)IDataObjectImp.iCFInfoSpaceSubTrees;
                    rgelt[0].ptd = IntPtr.Zero;
                    rgelt[0].dwAspect = DVASPECT.DVASPECT_CONTENT;
                    rgelt[0].lindex = -1;
                    rgelt[0].tymed = TYMED.TYMED_HGLOBAL;
                    if (pceltFetched != null && pceltFetched.GetLength(0) > 0)
                        pceltFetched[0] = 1;
                    break;
                case 3:
                    rgelt[0].cfFormat = (short)IDataObjectImp.iCFShellIDListArry;
                    rgelt[0].ptd = IntPtr.Zero;
                    rgelt[0].dwAspect = DVASPECT.DVASPECT_CONTENT;
                    rgelt[0].lindex = -1;
                    rgelt[0].tymed = TYMED.TYMED_HGLOBAL;
                    if (pceltFetched != null && pceltFetched.GetLength(0) > 0)
                        pceltFetched[0] = 1;
                    break;
                default:
                    if (pceltFetched != null && pceltFetched.GetLength(0) > 0)
                        pceltFetched[0] = 0;
                    // Leaves iPosition unchanged, so later calls keep returning 1 until Reset.
                    return 1;
            }
            // Advances only after a real entry was written. Example: at position 3 one call writes
            // the ID list format, the position becomes 4, and the next call hits default.
            iPosition = iPosition + 1;
            if (celt > 1)
                return 1;
            return 0;
        }

        int System.Runtime.InteropServices.ComTypes.IEnumFORMATETC.Reset()
        {
            this.iPosition = 0;
            return 0;
        }

        int System.Runtime.InteropServices.ComTypes.IEnumFORMATETC.Skip(int celt)
        {
            // Clamps instead of overflowing. From position 2, Skip(3) sets the position to 4 and
            // returns 1 (S_FALSE). Skip(2) also moves to 4 but returns 0, after which Next reports
            // the end.
            if (iPosition + celt > numberOfFormats)
            {
                iPosition = numberOfFormats;
                return 1;
            }
            iPosition = iPosition + celt;
            return 0;
        }
    }

    /// <summary>
    /// Data object holding a parent folder and an optional node selection. The packed blocks and
    /// the node array are cached after the first GetData and reused, so tree changes made after
    /// that call are not reflected; bPrepared guards this.
    /// </summary>
    [ComVisible(false)]
    class IDataObjectImp : ValleTra.WinShell.COMInterfaces.IDataObject
    {
        /// <summary>
        /// Shell flags telling the receiver which FILEDESCRIPTOR fields hold valid data; packing
        /// sets attributes and file size, plus progress UI for files.
        /// </summary>
        [Flags]
        public enum FD_FLAGS : uint
        {
            FD_CLSID = 0x00000001,
            FD_SIZEPOINT = 0x00000002,
            FD_ATTRIBUTES = 0x00000004,
            FD_CREATETIME = 0x00000008,
            FD_ACCESSTIME = 0x00000010,
            FD_WRITESTIME = 0x00000020,
            FD_FILESIZE = 0x00000040,
            FD_PROGRESSUI = 0x00004000,
            FD_LINKUI = 0x00008000
        }

        /// <summary>
        /// The explicit 332-byte size matches the ANSI FILEDESCRIPTOR record: 72 bytes of fixed
        /// fields plus 260 bytes for the inline name, marshaled as single-byte characters under the
        /// default ANSI char set. Pack and unpack step through blocks in strides of Marshal.SizeOf
        /// of this type, so that size must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size=332)]
        [Serializable]
        public sealed class FILEDESCRIPTOR
        {
            public uint dwFlags;
            public System.Guid clsid;
            public Size sizel;
            public Point pointl;
            public uint dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            /// <summary>
            /// Holds the node's path relative to the packed root folder, which lets the receiver
            /// rebuild the tree.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=ShellAPIs.MAX_PATH)]
            public string cFileName;
        }

        /// <summary>
        /// Values match the directory and normal attributes written as literals 0x10 and 0x80 in
        /// PackIntoFileGroupDescriptor.
        /// </summary>
        [Flags]
        enum FILE_ATTRIBUTE:ulong
        {
            FILE_ATTRIBUTE_DIRECTORY =  0x00000010,
            FILE_ATTRIBUTE_ARCHIVE   =  0x00000020,
            FILE_ATTRIBUTE_DEVICE    =  0x00000040,
            FILE_ATTRIBUTE_NORMAL    =  0x00000080
        }

        /// <summary>
        /// Shell IDList Array header: an item count followed by count+1 offsets from the block
        /// start, where the first offset points at the parent ID list. PackIntoCIDA writes this
        /// layout byte by byte.
        /// </summary>
        public struct CIDA
        {
            public uint cidl;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public uint[] aoffset;
        }

        /// <summary>
        /// Names of shell clipboard formats and of this program's own InfoSpace formats; the
        /// InfoSpace ones mean something only to a receiver that knows the same names.
        /// </summary>
        internal static readonly string CFSTR_FILECONTENTS = "FileContents";
        internal static readonly string CFSTR_FILEDESCRIPTORA = "FileGroupDescriptor";
        internal static readonly string CFSTR_FILEDESCRIPTORW = "FileGroupDescriptorW";
        internal static readonly string CFSTR_INFOSPACE = "InfoSpaceNSE";
        internal static readonly string CFSTR_INFOSPACESUBTREES = "InfoSpaceSubTrees";
        internal static readonly string CFSTR_INFOSPACESUBTREESTREAMS = "IinfoSpaceSubTreeStreams";
        internal static readonly string CFSTR_SHELLIDLISTARRAY = "Shell IDList Array";
        internal static readonly string CFSTR_PREFERREDDROPEFFECT = "Preferred DropEffect";
        /// <summary>
        /// Registered once at type initialization. Registering the same name returns the same ID in
        /// every process of the session, which is how a receiver in another process recognizes the
        /// format.
        /// </summary>
        internal static readonly ushort iCFShellIDListArry =
            ShellAPIs.RegisterClipboardFormat(CFSTR_SHELLIDLISTARRAY);
        internal static readonly ushort iCFFileDescriptorA =
            ShellAPIs.RegisterClipboardFormat(CFSTR_FILEDESCRIPTORA);
        internal static readonly ushort iCFFileContents =
            ShellAPIs.RegisterClipboardFormat(CFSTR_FILECONTENTS);
        internal static readonly ushort iCFInfoSpaceSubTrees =
            ShellAPIs.RegisterClipboardFormat(CFSTR_INFOSPACESUBTREES);
        /// <summary>
        /// nodes is the selection passed in and may be null or empty, meaning the whole parent
        /// folder. nodeArray is filled by PackIntoFileGroupDescriptor in the same order as the
        /// descriptors, so FileContents' lindex picks the matching node.
        /// </summary>
        internal InfoNode[] nodes;
        internal InfoFolder parent;
        internal byte[] fileGroupDescriptor;
        internal InfoNode[] nodeArray;
        internal byte[] subtrees;
        internal byte[] cida;

        [DllImport("kernel32.dll")]
        static extern IntPtr GlobalAlloc(uint uFlags, int dwBytes);

        [DllImport("kernel32.dll")]
        static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        static extern int GlobalUnLock(IntPtr hMem);

        /// <summary>
        /// Builds a Shell IDList Array; with no nodes given, every child of parent is used. Folders
        /// are kept; items are refreshed and kept unless their path is a drive; other node types
        /// are dropped. The parent entry is an empty ID list (just a two-byte zero terminator), and
        /// each kept ID is followed by its own two zero bytes. Example: kept IDs of 10 and 6 bytes
        /// give a 16-byte header, wCount 2+12+8 = 22, offsets 16, 18 and 30, and a 38-byte block.
        /// </summary>
        internal static byte[] PackIntoCIDA(InfoFolder parent, InfoNode[] nodes)
        {
            int cCount = 0;
            int wCount = 0;
            ArrayList nList = new ArrayList(5);
            if ((nodes == null) || (nodes.GetLength(0) == 0))
            {
                nodes = new InfoNode[parent.Count];
                for (int i = 0; i < parent.Count; i++)
                    nodes[i] = parent[i];
            }

            // Starts at 2 to cover the empty parent ID list written below.
            wCount = 2;
            for (int i = 0; i < nodes.GetLength(0); i++)
            {
                if ((nodes[i].NodeType & InfoNodeType.Folder) == InfoNodeType.Folder)
                {
                    nList.Add(nodes[i]);
                    wCount += (nodes[i].ID.GetLength(0) + 2);
                    cCount++;
                }
                else if ((nodes[i].NodeType & InfoNodeType.Item) == InfoNodeType.Item)
                {
                    ((nodes[i] as InfoItem).Data as ObjectData).Update(false);
                    if ((ResExplorer.ObjectType(((nodes[i] as InfoItem).Data as ObjectData).Path) & ObjectType.Drive) != ObjectType.Drive)
                    {
                        nList.Add(nodes[i]);
                        wCount += (nodes[i].ID.GetLength(0) + 2);
                        cCount++;
                    }
                }
            }
            // The header holds 4 bytes for the count, one 4-byte offset for the parent and one per
            // kept node.
            byte[] cidas = new byte[4 + 4 * (1 + nList.Count)];
            BitConverter.GetBytes((uint)nList.Count).CopyTo(cidas, 0);
            // offset[0] points at the empty parent ID list, which sits directly after the header.
            BitConverter.GetBytes((uint)(4 + 4 * (1 + nList.Count))).CopyTo(cidas, 4);
            byte[] idlist = new byte[wCount];
            int pointer = 0;
            idlist[pointer] = 0;
            idlist[pointer + 1] = 0;
            pointer += 2;
            for (int i = 0; i < nList.Count; i++)
            {
                // Offsets count from the block start, so the header size is added to the position
                // inside idlist.
                BitConverter.GetBytes((uint)(4 + 4 * (1 + nList.Count) + pointer)).CopyTo(cidas, 4 + 4 * (i + 1));
                (nList[i] as InfoNode).ID.CopyTo(idlist, pointer);
                pointer += (nList[i] as InfoNode).ID.GetLength(0);
                idlist[pointer] = 0;
                idlist[pointer + 1] = 0;
                pointer += 2;
            }
            byte[] block = new byte[4 + 4 * (1 + nList.Count) + wCount];
            cidas.CopyTo(block, 0);
            idlist.CopyTo(block, 4 + 4 * (1 + nList.Count));
            nList.Clear();
            return block;
        }

        /// <summary>
        /// Flattens the selection into an ANSI file group descriptor: a 4-byte count followed by
        /// one FILEDESCRIPTOR per file or empty folder. It works on a deep copy of parent, whole or
        /// restricted to nodes, and relative paths are measured from that copy. Traversal is
        /// depth-first with a stack. Non-empty folders contribute only their children, links are
        /// skipped, file items get their on-disk size, and container items are converted to folders
        /// and expanded. nodeArray receives the nodes in descriptor order.
        /// </summary>
        internal static byte[] PackIntoFileGroupDescriptor(InfoFolder parent, InfoNode[] nodes, out InfoNode[] nodeArray)
        {
            ArrayList fdArray = new ArrayList(10);
            ArrayList nArray = new ArrayList(10);
            if (nodes == null || nodes.GetLength(0) == 0)
            {
                parent = parent.DeepCopy(null, false) as InfoFolder;
            }
            else
                parent = parent.DeepCopy(null, nodes, false);

            // Children are pushed in index order and popped in reverse, so siblings are listed
            // last-first. nodeArray follows the same order, which keeps lindex lookups consistent.
            Stack<InfoNode> nStack = new Stack<InfoNode>();
            for (int i = 0; i < parent.Count; i++)
                nStack.Push(parent[i]);
            InfoNode itrNode;
            while (nStack.Count != 0)
            {
                itrNode = nStack.Pop();
                if ((itrNode.NodeType & InfoNodeType.Folder) == InfoNodeType.Folder)
                {
                    // An empty folder must be listed explicitly or the receiver would not create
                    // it; non-empty folders are implied by their children's relative paths.
                    if ((itrNode as InfoFolder).Count == 0)
                    {
                        FILEDESCRIPTOR itrDesc = new FILEDESCRIPTOR();
                        itrDesc.dwFlags = (uint)(FD_FLAGS.FD_ATTRIBUTES | FD_FLAGS.FD_FILESIZE);
                        itrDesc.nFileSizeLow = 0;
                        itrDesc.nFileSizeHigh = 0;
                        itrDesc.clsid = Guid.Empty;
                        // Directory attribute with size zero.
                        itrDesc.dwFileAttributes = 0x00000010;
                        itrDesc.cFileName = itrNode.RelativePath(parent);
                        fdArray.Add(itrDesc);
                        nArray.Add(itrNode);
                    }
                    else
                    {
                        for (int i = 0; i < (itrNode as InfoFolder).Count; i++)
                            nStack.Push((itrNode as InfoFolder)[i]);
                    }
                }
                else if ((itrNode.NodeType & InfoNodeType.Item) == InfoNodeType.Item)
                {
                    (itrNode as InfoItem).Update(false);
                    if ((itrNode.NodeType & InfoNodeType.Link) != InfoNodeType.Link) // simply ignore
                    {
                        // An item flagged both File and Container yields its own descriptor and
                        // also has its converted contents expanded below.
                        if ((itrNode.NodeType & InfoNodeType.File) == InfoNodeType.File) // handling file
                        {
                            FILEDESCRIPTOR itrDesc = new FILEDESCRIPTOR();
                            itrDesc.dwFlags = (uint)(FD_FLAGS.FD_ATTRIBUTES | FD_FLAGS.FD_PROGRESSUI | FD_FLAGS.FD_FILESIZE);
                            long fileLen = new FileInfo(((itrNode as InfoItem).Data as ObjectData).Path).Length;
                            // Splits the 64-bit length into two 32-bit halves: 5,000,000,000 bytes
                            // (0x12A05F200) gives low 0x2A05F200 and high 1.
                            itrDesc.nFileSizeLow = (uint)fileLen & 0xFFFFFFFFU;
                            itrDesc.nFileSizeHigh = (uint)((long)fileLen >> 32);
                            itrDesc.clsid = Guid.Empty;
                            // Normal file attribute.
                            itrDesc.dwFileAttributes = 0x00000080;
                            itrDesc.cFileName = itrNode.RelativePath(parent);
                            fdArray.Add(itrDesc);
                            nArray.Add(itrNode);
                        }
                        if ((itrNode.NodeType & InfoNodeType.Container) == InfoNodeType.Container) // Handling container
                        {
                            // A null result means the container could not be turned into a folder,
                            // so it adds nothing beyond any File descriptor above.
                            InfoFolder tp = (itrNode as InfoItem).ConvertToInfoFolder();
                            if (tp != null)
                                nStack.Push(tp);
                        }
                    }
                }
            }

            nodeArray = nArray.ToArray(typeof(InfoNode)) as InfoNode[];
            // Each record is copied through one reusable unmanaged buffer of the struct's
            // marshaled size and placed after the 4-byte count. The buffer is freed once all
            // records are copied.
            int blockLength = 4 + fdArray.Count * Marshal.SizeOf(typeof(FILEDESCRIPTOR));
            byte[] rs = new byte[blockLength];
            BitConverter.GetBytes((uint)fdArray.Count).CopyTo(rs, 0);
            IntPtr ptr = Marshal.AllocHGlobal(
                Marshal.SizeOf(typeof(FILEDESCRIPTOR)));
            for (int i = 0; i < fdArray.Count; i++)
            {
                Marshal.StructureToPtr(fdArray[i], ptr, false);
                Marshal.Copy(ptr, rs, i * Marshal.SizeOf(typeof(FILEDESCRIPTOR)) + 4, Marshal.SizeOf(typeof(FILEDESCRIPTOR)));
            }
            Marshal.FreeHGlobal(ptr);
            return rs;
        }

        /// <summary>
        /// Reads a file group descriptor directly at ptr. The count in the first 4 bytes decides
        /// how many bytes to copy, so ptr must address a complete, readable block. Returns null if
        /// reading raises an access violation.
        /// </summary>
        internal static FILEDESCRIPTOR[] UnPackFGDPtr(IntPtr ptr)
        {
            try
            {
                uint cItems = (uint)Marshal.ReadInt32(ptr);
                // Example: 3 items copy 4 + 3 × 332 = 1000 bytes.
                int l = (int)(4L + cItems * Marshal.SizeOf(typeof(FILEDESCRIPTOR)));
                byte[] block = new byte[l];
                System.Runtime.InteropServices.Marshal.Copy(ptr, block, 0, l);
                return UnPackFGDByteBlock(block);
            }
            catch (AccessViolationException)
            {
                return null;
            }
            
        }

        internal static FILEDESCRIPTOR[] UnPackFGDByteBlock(byte[] block)
        {
            // Assembles the little-endian count from the four header bytes; block must hold at
            // least 4 + count × record size bytes.
            uint cItems = block[0] + (uint)(block[1] * Math.Pow(2, 8)) + (uint)(block[2] * Math.Pow(2, 16)) + (uint)(block[3] * Math.Pow(2, 24));
            FILEDESCRIPTOR[] rs = new FILEDESCRIPTOR[cItems];
            FILEDESCRIPTOR ffd;
            IntPtr ptr = Marshal.AllocHGlobal(
                Marshal.SizeOf(typeof(FILEDESCRIPTOR)));
            for (int i = 0; i < cItems; i++)
            {
                ffd = new FILEDESCRIPTOR();
                Marshal.Copy(block, i * Marshal.SizeOf(typeof(FILEDESCRIPTOR)) + 4, ptr, Marshal.SizeOf(typeof(FILEDESCRIPTOR)));
                // Each record is round-tripped through unmanaged memory so the marshaller rebuilds
                // the name string from its fixed-width field.
                Marshal.PtrToStructure(ptr, ffd);
                rs[i] = ffd;
            }
            Marshal.FreeHGlobal(ptr);
            return rs;
        }

        /// <summary>
        /// Serializes a deep copy of the selection with BinaryFormatter, prefixed by an 8-byte
        /// length that counts the prefix itself. DeParenting runs on the copy before serialization,
        /// and UnPackSubTreeStream calls ReParenting after deserialization, so the two must stay
        /// paired. Example: a 1000-byte serialization gives a 1008-byte block whose header holds
        /// 1008.
        /// </summary>
        internal static byte[] PackIntoSubTreeStreamBlock(InfoFolder parent, InfoNode[] nodes)
        {
            InfoFolder f = null;
            if (nodes == null || nodes.GetLength(0) == 0)
            {
                f = parent.DeepCopy(null, true) as InfoFolder;
            }
            else
                f = parent.DeepCopy(null, nodes, true);

            MemoryStream ms = new MemoryStream();
            BinaryFormatter bf = new BinaryFormatter();

            f.DeParenting();
            bf.Serialize(ms, f);          
            long l = ms.Length;
            byte[] p = new byte[8 + l];
            BitConverter.GetBytes(l + 8).CopyTo(p, 0);
            Buffer.BlockCopy(ms.ToArray(), 0, p, 8, (int)l);
            return p;
        }

        internal static InfoFolder UnPackSubTreeStream(byte[] block)
        {
            InfoFolder f;
            // The stored length is not consulted here; everything after the 8-byte prefix goes to
            // the formatter.
            int l = block.GetLength(0) - 8;
            byte[] b = new byte[l];
            Buffer.BlockCopy(block, 8, b, 0, l);
            MemoryStream ms = new MemoryStream(b);         
            BinaryFormatter bf = new BinaryFormatter();
            // InfoTreeBinder takes part in resolving the serialized types during deserialization.
            bf.Binder = new InfoTreeBinder();
            // Returns null if the stream holds something other than an InfoFolder, and ReParenting
            // is then skipped.
            f = bf.Deserialize(ms) as InfoFolder;
            if (f != null)
                f.ReParenting();
            return f;
        }

        /// <summary>
        /// Reads a subtree block from a global memory handle. It locks the handle, reads the 8-byte
        /// length (which includes the prefix), copies that many bytes and unlocks before
        /// deserializing. Returns null on an access violation.
        /// </summary>
        internal static InfoFolder UnPackSubTreeStream(IntPtr ptr)
        {
            try
            {
                IntPtr tptr = ShellAPIs.GlobalLock(ptr);
                long l = Marshal.ReadInt64(tptr);
                byte[] block = new byte[l];
                Marshal.Copy(tptr, block, 0, (int)l);
                ShellAPIs.GlobalUnlock(ptr);
                return UnPackSubTreeStream(block);
            }
            catch (AccessViolationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the stream's whole buffer as the block, so the stream must begin at the 8-byte
        /// prefix.
        /// </summary>
        internal static InfoFolder UnPackSubTreeStream(MemoryStream ms)
        {
            try
            {
                byte[] block = ms.ToArray();
                return UnPackSubTreeStream(block);
            }
            catch (AccessViolationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Extracts paths from a file drop list handle. DragQueryFile with index 0xFFFFFFFF returns
        /// the count, then each index fills tstr with one path. Entries for which DragQueryFile
        /// returns 0 are left out.
        /// </summary>
        internal static string[] UnPackFileDropList(IntPtr ptr)
        {
            ArrayList ar = new ArrayList(5);
            IntPtr m = ShellAPIs.GlobalLock(ptr);
            StringBuilder tstr = new StringBuilder(ShellAPIs.MAX_PATH);
            uint names = ShellAPIs.DragQueryFile(m, 0xFFFFFFFF, tstr, 0);
            for (uint i = 0; i < names; i++)
            {
                if (ShellAPIs.DragQueryFile(m, i, tstr, ShellAPIs.MAX_PATH) != 0)
                    ar.Add(tstr.ToString());
            }
            ShellAPIs.GlobalUnlock(ptr);
            return ar.ToArray(typeof(string)) as string[];
        }

        /// <summary>
        /// Only stores the inputs; no file system or serialization work happens until the first
        /// GetData.
        /// </summary>
        internal IDataObjectImp(InfoFolder parent, InfoNode[] nodes)
        {
            this.parent = parent;
            this.nodes = nodes;
            bPrepared = false;
        }
        internal bool bPrepared;
        [SecurityPermissionAttribute(SecurityAction.Demand, UnmanagedCode = true)]
        [PreserveSig]
        uint ValleTra.WinShell.COMInterfaces.IDataObject.GetData([In] ref FORMATETC format, out STGMEDIUM medium)
        {
            // All three blocks are built together on the first request, whatever format it asks
            // for. nodeArray must exist before any FileContents request indexes into it.
            if (!bPrepared)
            {
                fileGroupDescriptor = PackIntoFileGroupDescriptor(parent, nodes, out nodeArray);
                subtrees = PackIntoSubTreeStreamBlock(parent, nodes);
                cida = PackIntoCIDA(parent, nodes);
                bPrepared = true;
            }
            StringBuilder tstr = new StringBuilder(ShellAPIs.MAX_PATH);
            // The name lookup is needed only for Preferred DropEffect, which has no registered ID
            // cached here.
            ShellAPIs.GetClipboardFormatName(format.cfFormat, tstr, ShellAPIs.MAX_PATH);
            if (format.cfFormat == (short)iCFFileDescriptorA)
            {
                medium = new STGMEDIUM();
                medium.tymed = TYMED.TYMED_HGLOBAL;
                // With no release object, the receiver owns the returned memory and frees it.
                medium.pUnkForRelease = IntPtr.Zero;
                medium.unionmember = Marshal.AllocHGlobal(fileGroupDescriptor.GetLength(0));
                Marshal.Copy(fileGroupDescriptor, 0, medium.unionmember, fileGroupDescriptor.GetLength(0));
                return Win32ShellHresults.S_OK;
            }
            else if (format.cfFormat == (short)iCFFileContents)
            {
                medium = new STGMEDIUM();
                // lindex comes from the receiver and indexes nodeArray in descriptor order. Folder
                // entries have no contents, so they get a null stream pointer.
                if ((nodeArray[format.lindex].NodeType & InfoNodeType.Folder) == InfoNodeType.Folder)
                {
                    medium.unionmember = System.IntPtr.Zero;
                }
                else
                {
                    System.IO.Stream isdr;
                    InfoItem infotmp = nodeArray[format.lindex] as InfoItem;
                    // Opened read-only with shared read, so other readers of the file are not
                    // blocked; the wrapper hands it to COM as an IStream.
                    isdr = new System.IO.FileStream((infotmp.Data as ObjectData).Path
                        , System.IO.FileMode.Open
                        , System.IO.FileAccess.Read
                        , System.IO.FileShare.Read);
                    ComIStreamWrapper iws = new ComIStreamWrapper(isdr);
                    medium.unionmember = Marshal.GetComInterfaceForObject(iws, typeof(IStream));
                }
                medium.tymed = TYMED.TYMED_ISTREAM;
                medium.pUnkForRelease = System.IntPtr.Zero;
                return Win32ShellHresults.S_OK;
            }
            else if (format.cfFormat == (short)iCFInfoSpaceSubTrees)
            {
                medium = new STGMEDIUM();
                medium.pUnkForRelease = IntPtr.Zero;
                medium.tymed = TYMED.TYMED_HGLOBAL;
                medium.unionmember = Marshal.AllocHGlobal(subtrees.GetLength(0));
                Marshal.Copy(subtrees, 0, medium.unionmember, subtrees.GetLength(0));
                return Win32ShellHresults.S_OK;
            }
            else if (format.cfFormat == (short)iCFShellIDListArry)
            {
                medium = new STGMEDIUM();
                medium.tymed = TYMED.TYMED_HGLOBAL;
                medium.pUnkForRelease = IntPtr.Zero;
                medium.unionmember = Marshal.AllocHGlobal(cida.GetLength(0));
                Marshal.Copy(cida, 0, medium.unionmember, cida.GetLength(0));
                return Win32ShellHresults.S_OK;
            }
            else if (tstr.ToString().CompareTo(CFSTR_PREFERREDDROPEFFECT) == 0)
            {
                medium = new STGMEDIUM();
                medium.tymed = TYMED.TYMED_HGLOBAL;
                medium.pUnkForRelease = IntPtr.Zero;
                bool move = false;

                byte[] ba = new byte[4];
                // DROPEFFECT values: 5 is copy plus link and 2 is move. move is fixed at false, so
                // the receiver is told copy plus link.
                ba[0] = (byte)(move ? 2 : 5);
                medium.unionmember = Marshal.AllocHGlobal(ba.GetLength(0));
                Marshal.Copy(ba, 0, medium.unionmember, ba.GetLength(0));
                return Win32ShellHresults.S_OK;
            }

            medium = new STGMEDIUM();
            // Any other format is refused with DV_E_FORMATETC and an empty medium.
            return Win32ShellHresults.DV_E_FORMATETC;
        }

        [PreserveSig]
        uint ValleTra.WinShell.COMInterfaces.IDataObject.GetDataHere([In] ref FORMATETC format, ref STGMEDIUM medium)
        {
            // GetDataHere and SetData are not supported, so receivers must use GetData.
            return Win32ShellHresults.E_NOTIMPL;
        }

        [PreserveSig]
        uint ValleTra.WinShell.COMInterfaces.IDataObject.QueryGetData(
            [In] ref FORMATETC format)
        {
            StringBuilder tstr = new StringBuilder(ShellAPIs.MAX_PATH);
            ShellAPIs.GetClipboardFormatName(format.cfFormat, tstr, ShellAPIs.MAX_PATH);
            // Preferred DropEffect is served by GetData but is not accepted here, so a receiver
            // that queries first will not see it.
            if (format.cfFormat != (short)iCFFileDescriptorA &&
                format.cfFormat != (short)iCFFileContents &&
                format.cfFormat != (short)iCFShellIDListArry && 
                format.cfFormat != (short)iCFInfoSpaceSubTrees)
                return Win32ShellHresults.DV_E_FORMATETC;

            // 0x80070057 is E_INVALIDARG; only device-independent requests are accepted.
            if (format.ptd != IntPtr.Zero)
                return 0x80070057;

            // The bit test accepts any aspect mask that includes content.
            if ((format.dwAspect & DVASPECT.DVASPECT_CONTENT) != DVASPECT.DVASPECT_CONTENT)
                return Win32ShellHresults.DV_E_DVASPECT;

            return Win32ShellHresults.S_OK;
        }

        [PreserveSig]
        uint ValleTra.WinShell.COMInterfaces.IDataObject.GetCanonicalFormatEtc(
            [In] ref FORMATETC formatIn, out FORMATETC formatOut)
        {
            // Every format is reported as its own canonical form, with all fields copied
            // unchanged.
            formatOut = new FORMATETC();
            formatOut.cfFormat = formatIn.cfFormat;
            formatOut.dwAspect = formatIn.dwAspect;
            formatOut.lindex = formatIn.lindex;
            formatOut.ptd = formatIn.ptd;
            formatOut.tymed = formatIn.tymed;
            return Win32ShellHresults.DATA_S_SAMEFORMATETC;
        }

        [PreserveSig]
        uint ValleTra.WinShell.COMInterfaces.IDataObject.SetData(
            [In] ref FORMATETC formatIn, [In] ref STGMEDIUM medium, [MarshalAs(UnmanagedType.Bool)] bool release)
        {
            return Win32ShellHresults.E_NOTIMPL;
        }

        System.Runtime.InteropServices.ComTypes.IEnumFORMATETC ValleTra.WinShell.COMInterfaces.IDataObject.EnumFormatEtc(DATADIR direction)
        {
            // Formats can only be read, so there is nothing to list for the set direction.
            if (direction == DATADIR.DATADIR_SET)
                return null;
            // Returns a fresh enumerator on each call, starting at the first format.
            IEnumFORMATETCImp tp = new IEnumFORMATETCImp();
            return tp;
        }

        [PreserveSig]
        uint ValleTra.WinShell.COMInterfaces.IDataObject.DAdvise(
            [In] ref FORMATETC pFormatetc, ShellAPIs.ADVF advf, ValleTra.WinShell.COMInterfaces.IAdviseSink adviseSink, out int connection)
        {
            // Change notifications are not supported; the connection is zeroed because out
            // parameters must be assigned.
            connection = 0;
            return Win32ShellHresults.E_NOTIMPL;
        }

        void ValleTra.WinShell.COMInterfaces.IDataObject.DUnadvise(int connection)
        {
            return;
        }

        [PreserveSig]
        uint ValleTra.WinShell.COMInterfaces.IDataObject.EnumDAdvise(out System.Runtime.InteropServices.ComTypes.IEnumSTATDATA enumAdvise)
        {
            enumAdvise = null;
            return Win32ShellHresults.E_NOTIMPL;
        }
    }
}
