/*
 * Drag-source callbacks for OLE drag-and-drop: a drag is cancelled on Escape, dropped once the
 * left button is up, and otherwise continued, with the system's default cursors as feedback.
 */
using System;
using System.Windows.Forms;

using ValleTra.WinShell;
using ValleTra.WinShell.COMInterfaces;

namespace ValleTra.InfoManager.ShellInterfaceImp
{
    #region IDropSourceImp
    [System.Runtime.InteropServices.ComVisible(false)]
    class IDropSourceImp : IDropSource
    {

        /// <summary>
        /// PreserveSig hands the returned value to the COM caller as the raw HRESULT.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        UInt32 IDropSource.QueryContinueDrag(bool fEscapePressed, ShellAPIs.MK grfKeyState)
        {
            // Escape is tested first, so it cancels even if the button was released in the same
            // poll.
            if (fEscapePressed)
            {
                return unchecked((UInt32)COMResult.DRAGDROP_S_CANCEL);
            }
            else if ((ShellAPIs.MK.LBUTTON & grfKeyState) == 0)
            {
                return unchecked((UInt32)COMResult.DRAGDROP_S_DROP);
            }
            else
            {
                return unchecked((UInt32)COMResult.S_OK);
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        UInt32 IDropSource.GiveFeedback(DragDropEffects dwEffect)
        {
            return unchecked((UInt32)COMResult.DRAGDROP_S_USEDEFAULTCURSORS);
        }
    }
    #endregion
}
