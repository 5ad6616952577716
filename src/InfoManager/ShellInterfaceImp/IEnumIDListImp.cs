/*
 * Lists a shell folder's children as PIDLs for the shell. The constructor builds the whole list
 * once from the folder's subfolders and items, chosen by the SHCONTF flags. Next, Skip and Reset
 * then move a single cursor over that list. Clone copies the list and the cursor position, so the
 * copy can advance on its own.
 */
using System;
using System.Collections;
using ValleTra.InfoManager.ShellInterfaceImp;
using ValleTra.WinShell;
using ValleTra.WinShell.COMInterfaces;

namespace ValleTra.InfoManager.ShellInterfaceImp

{
	//====================================================IEnumIDList===========================
	public class IEnumIDListImp:IEnumIDList
	{
		/// <summary>
		/// PIDLs built at construction; the list does not change afterwards, and current indexes
		/// the next one to hand out, from 0 to Count.
		/// </summary>
		private ArrayList pidl_list;
		private int current;
		//---------------------------
		private IEnumIDListImp(IEnumIDListImp cpy)
		{
			// The list is cloned so the copy has its own list object and cursor. The PIDL pointers
			// inside it are the same ones.
			pidl_list=(ArrayList)cpy.pidl_list.Clone();
			current=cpy.current;
		}

		internal IEnumIDListImp(ShellFolderImp iShellFolder, ShellAPIs.SHCONTF grfFlags)
		{
			pidl_list=new ArrayList(15);
			try
			{
				// ShellAPIs.SHCONTF.SHCONTF_FOLDERS is 32
				if(grfFlags==(grfFlags | ShellAPIs.SHCONTF.SHCONTF_FOLDERS))
				{
					for(int i=0;i<iShellFolder.infoFolder.SubFolders.Count;i++)
					{
						// SetID runs before the PIDL is built from each node.
						iShellFolder.infoFolder.SubFolders[i].SetID();
						pidl_list.Add(ShellFolderImp.GetPIDLFromInfoNode(iShellFolder.infoFolder.SubFolders[i]));
					}
				}
				// ShellAPIs.SHCONTF.SHCONTF_NONFOLDERS is 64
				if(grfFlags==(grfFlags | ShellAPIs.SHCONTF.SHCONTF_NONFOLDERS))
				{
					for(int i=0;i<iShellFolder.infoFolder.InfoItems.Count;i++)
					{
						iShellFolder.infoFolder.InfoItems[i].SetID();
						pidl_list.Add(ShellFolderImp.GetPIDLFromInfoNode(iShellFolder.infoFolder.InfoItems[i]));
					}
				}
			}
			catch(Exception)
			{
			}

			current=0;
		}

		#region IEnumIDList Members
			
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
			int IEnumIDList.Next([System.Runtime.InteropServices.In] uint celt,      //Number of elements requested, usually 1
								      [System.Runtime.InteropServices.Out,System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex=0)] IntPtr[] rgelt,  
									  [System.Runtime.InteropServices.In] IntPtr pceltFetchedPtr)  // Number of elements sent
		{
			uint ret=(uint)NextReturn.NR_OK;
			bool pcelFetchedValid=false;
			try
			{
				pcelFetchedValid=pceltFetchedPtr!=IntPtr.Zero;
			}
			catch
			{}
			// Asking for more than one element needs somewhere to report the count, so without
			// that pointer the call is rejected.
			if(celt>1 && !pcelFetchedValid)
			{
				return unchecked((int)0x80070057); // E_INVALIDARG
			}

			// An exhausted cursor reports zero fetched and end of queue, without touching rgelt.
			if(current==pidl_list.Count)
			{
				// fetched 0 element
				if(pcelFetchedValid)
					System.Runtime.InteropServices.Marshal.WriteInt32(pceltFetchedPtr,0);
				return (int)NextReturn.NR_EOQUEUE;
			}

			uint fetched;
			// Example: 5 PIDLs, current 3, celt 4 gives newInd 7, which is past the end. So
			// fetched is 2, the call returns NR_EOQUEUE, and current ends at 5.
			int newInd=(int)(current+celt);
			if(newInd>pidl_list.Count)
			{
				ret=(int)NextReturn.NR_EOQUEUE;
				fetched=(uint)(pidl_list.Count-current);
			}
			else
			{
				ret=(int)NextReturn.NR_OK;
				fetched=celt;
			}

			for(int i=current;i<current+fetched;i++)
			{
				// Each returned PIDL is an ILClone copy, so the caller gets its own PIDL while the
				// list keeps the original.
				rgelt[i-current]=PIDL.ILClone((IntPtr)pidl_list[i]);
			}

			current+=(int)fetched;

			if(pcelFetchedValid)
			{
				try
				{
					System.Runtime.InteropServices.Marshal.WriteInt32(pceltFetchedPtr,(int)fetched);
				}
				catch
				{}
			}
			return (int)ret;
		}
		
		
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
			int IEnumIDList.Skip(int celt)
		{
			// Skipping past the end clamps the cursor at Count and reports end of queue. Example:
			// Count 5, current 4, celt 3 leaves current at 5.
			int newComb=current+celt;
			if(newComb>pidl_list.Count)
			{
				current=pidl_list.Count;
				return (int)NextReturn.NR_EOQUEUE;
			}
			else
			{
				current=newComb;
				return (int)NextReturn.NR_OK;
			}
		}
		
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
			int IEnumIDList.Reset()
		{
			current=0;
			return	(int)NextReturn.NR_OK;
		}   		
		
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
			int IEnumIDList.Clone(out IEnumIDList ppenum)
		{
			ppenum=new IEnumIDListImp(this);
			return (int)S_OK.S_OK;
		}		

		#endregion
}
}
