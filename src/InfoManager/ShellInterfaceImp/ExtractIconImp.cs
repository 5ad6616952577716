/*
 * Supplies Windows Shell icons for the nodes of an info tree through IExtractIcon. The shell first
 * calls GetIconLocation, which picks an index and writes a null-terminated UTF-16 location string
 * into the caller's buffer. It then passes that index back to Extract. Folder nodes get a
 * generated name flagged GIL_NOTFILENAME with index 0 or 1, which Extract turns into embedded
 * folder images. File items report their own icon path and index, but Extract returns no icons for
 * them. Root, item-folder and other node types fail in both calls.
 */
namespace ValleTra.InfoManager.ShellInterfaceImp
{
    using System;
    using System.Runtime.InteropServices;
    using ValleTra.InfoManager;
    using ValleTra.Properties;
    using ValleTra.WinShell.COMInterfaces;
    using System.Drawing;

    [ComVisible(false)]
    public class ExtractIconImp : IExtractIcon
    {    //Icons Images should be at the index
        /// <summary>
        /// GetIconLocation reports these values through piIndex and Extract switches on them as
        /// nIconIndex, so both places must stay in step.
        /// </summary>
        public const int ICON_INDEX_FOLDER = 0;
        public const int ICON_INDEX_FOLDER_OPEN = 1;

        /// <summary>
        /// Captured at construction; its NodeType decides every branch below, and GetIconLocation
        /// fails when it is null.
        /// </summary>
        InfoNode node;

        internal ExtractIconImp(InfoNode node)
        {
            this.node = node;
        }

        #region IExtractIcon Members

        [PreserveSig]
        uint IExtractIcon.GetIconLocation (
             [In] ExtractIconOptions uFlags,
    [In] IntPtr szIconFile,
    [In]    UInt32 cchMax,
    out int piIndex,
          out ExtractIconFlags pwFlags)
        {
            
            IntPtr iconHandle = IntPtr.Zero;
            // The out parameters are set before any early return, so failure paths still hand back
            // -1 and no flags.
            piIndex = -1;
            pwFlags = 0;            

            if (node == null)
            {
                return COMErrors.E_FAIL;
            }

            switch (node.NodeType)
            {
                case InfoNodeType.InfoFolder:
                    {
                        pwFlags = ExtractIconFlags.GIL_NOTFILENAME;
                        // GIL_OPENICON in uFlags asks for the open-folder look, giving index 1;
                        // otherwise the index is 0.
                        piIndex = ((uFlags & ExtractIconOptions.GIL_OPENICON) != 0) ? ICON_INDEX_FOLDER_OPEN : ICON_INDEX_FOLDER;
                        string iconName = string.Format("{0}{1}{2}", "ValleTra", piIndex, pwFlags);
                        // cchMax counts characters including the terminator, so the name may be at
                        // most cchMax - 1 long; for example, cchMax 10 allows 9 characters.
                        if (szIconFile == IntPtr.Zero || (uint)iconName.Length >= cchMax)
                        {
                            return COMErrors.E_FAIL;
                        }
                        // Makes an unmanaged UTF-16 copy with a trailing null character, which the
                        // byte loop below uses as its end marker; the block is freed after
                        // copying.
                        iconHandle = Marshal.StringToHGlobalUni(iconName);
                        byte b = Marshal.ReadByte(iconHandle);
                        int loop = 0;
                        // Copies byte by byte, holding the current byte in b and peeking at the
                        // next, until two zero bytes meet. The terminator is then written
                        // explicitly as two zero bytes.
                        for (; ; )
                        {
                            byte b2 = Marshal.ReadByte(iconHandle, loop + 1);
                            if ((b == 0) && (b2 == 0))
                            {
                                break;                                
                            }

                            Marshal.WriteByte(szIconFile, loop, (b));
                            b = b2;
                            loop++;
                        }                        
                        Marshal.WriteByte(szIconFile, loop, 0);
                        Marshal.WriteByte(szIconFile, loop + 1, 0);
                        Marshal.FreeHGlobal(iconHandle);
                        return COMErrors.NOERROR;
                    }
                case InfoNodeType.InfoRoot:
                    return COMErrors.E_FAIL;
                case InfoNodeType.InfoItemFile:
                    {
                        pwFlags = 0;
                        // The index and path come straight from the item's data with no GIL flags,
                        // so the shell treats the string as a real file location.
                        piIndex = ((InfoItem)node).Data.IconIndex;
                        string iconPath = ((InfoItem)node).Data.IconPath;
                        if (iconPath == null || szIconFile == IntPtr.Zero || (uint)iconPath.Length >= cchMax)
                        {
                            return COMErrors.E_FAIL;
                        }
                        iconHandle = Marshal.StringToHGlobalUni(iconPath);
                        byte b = Marshal.ReadByte(iconHandle);
                        int loop = 0;
                        for (; ; )
                        {
                            byte b2 = Marshal.ReadByte(iconHandle, loop + 1);
                            // Matching only at even offsets keeps the test on a character
                            // boundary. For example, "C:\a.ico" has 8 characters, so bytes 0 to 15
                            // are copied, the loop ends at 16, and the terminator goes at bytes 16
                            // and 17.
                            if ((loop % 2 == 0) && (b == 0) && (b2 == 0))
                            {
                                break;
                            }

                            Marshal.WriteByte(szIconFile, loop, (b));
                            b = b2;
                            loop++;
                        }
                        Marshal.WriteByte(szIconFile, loop, 0);
                        Marshal.WriteByte(szIconFile, loop + 1, 0);
                        Marshal.FreeHGlobal(iconHandle);

                        return COMErrors.NOERROR; 
                    }
                case InfoNodeType.InfoItemFolder:
                    return COMErrors.E_FAIL;
                default:
                    return COMErrors.E_FAIL;
            }                        
        }

        [PreserveSig]
        uint IExtractIcon.Extract (
    [In, MarshalAs( UnmanagedType.LPWStr)] string pszFile,
    UInt32 nIconIndex,
    [In, Out, MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ValleTra.WinShell.COMInterfaces.IconMarshaler")] ref Icon
phiconLarge,
    [In, Out, MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "ValleTra.WinShell.COMInterfaces.IconMarshaler")] ref Icon phiconSmall,
    [In] uint nIconSize)
        {

            // Both icons are cleared first, so every failing branch returns nulls through the
            // custom marshaler.
            phiconLarge = null;
            phiconSmall = null;
            switch (node.NodeType)
            {
                case InfoNodeType.InfoFolder:
                    switch (nIconIndex)
                    {
                        case ICON_INDEX_FOLDER:
                            phiconLarge = (Icon)Resources.infoFolderClosed.Clone();
                            // The small icon is derived from the large one at 16x16, and nIconSize
                            // is not consulted.
                            phiconSmall = new Icon(phiconLarge, 16, 16);
                            return COMErrors.NOERROR;
                        case ICON_INDEX_FOLDER_OPEN:
                            phiconLarge = (Icon)Resources.infoFolderOpen.Clone();
                            phiconSmall = new Icon(phiconLarge, 16, 16);
                            return COMErrors.NOERROR;
                        default:
                            return COMErrors.E_FAIL;
                    }
                    
                case InfoNodeType.InfoRoot:
                    return COMErrors.E_FAIL;
                case InfoNodeType.InfoItemFile:
                    return COMErrors.E_FAIL;
                case InfoNodeType.InfoItemFolder:
                    return COMErrors.E_FAIL;
                default:
                    return COMErrors.E_FAIL;
            }
        }

        #endregion
    }
}
