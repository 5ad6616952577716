/*
 * Data object that offers two formats, FileGroupDescriptor and FileContents. The constructor packs
 * the parent and nodes into descriptor bytes through IDataObjectImp.PackIntoFileGroupDescriptor.
 * That call also returns the nodes whose contents are exposed through FileContents. Every GetData
 * request for the descriptor returns the same MemoryStream. No overload here returns data for
 * FileContents, and the SetData overloads have no effect.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ValleTra.InfoManager.ShellInterfaceImp
{
	public class MDataObjectImp:IDataObject
	{
		private DataFormats.Format[] dFormats;
		private InfoNode[] nFileContents;
		private InfoFolder nParent;
		/// <summary>
		/// One stream shared by all GetData calls, so reading it moves its position for every later
		/// caller.
		/// </summary>
		private MemoryStream ms;

		public MDataObjectImp(InfoFolder parent, InfoNode[] nodes)
		{
			dFormats=new DataFormats.Format[2];
			dFormats[0]=DataFormats.GetFormat("FileContents");
			dFormats[1]=DataFormats.GetFormat("FileGroupDescriptor");
				

            byte[] data=IDataObjectImp.PackIntoFileGroupDescriptor(parent,nodes,out nFileContents);
			ms=new MemoryStream(data);
		}

		public InfoNode[] FileContents
		{
			get{return nFileContents;}
		}

		#region IDataObject Members
		/// <summary>
		/// Finds the format's index in dFormats by its exact name. Index 1 is the descriptor;
		/// FileContents and unknown names both give null.
		/// </summary>
		object IDataObject.GetData(string format)
		{
			int idx=-1;
			for(int i=0;i<dFormats.GetLength(0);i++)
			{
				if(dFormats[i].Name.CompareTo(format)==0)
				{
					idx=i;
					break;
				}
			}
			switch(idx)
			{
				case 0:
					// File Contents
					return null;
				case 1:
					return this.ms;
				default:
					return null;
			}
		}

		/// <summary>
		/// Matches on the type's simple Name only, ignoring its namespace.
		/// </summary>
		object IDataObject.GetData(Type format)
		{
			// Name of the Type class is FileGroupDescriptor 
			
			if(format.Name.CompareTo("FileGroupDescriptor")==0)
			{
				return this.ms;
			}
			return null;
		}

		/// <summary>
		/// autoConvert is ignored, and only the descriptor name yields data.
		/// </summary>
		object IDataObject.GetData(string format, bool autoConvert)
		{
			if(format.CompareTo("FileGroupDescriptor")==0)
			{
				return ms;
			}
			return null;
		}

		bool IDataObject.GetDataPresent(string format)
		{
			for(int i=0;i<dFormats.GetLength(0);i++)
			{
				if(format.CompareTo(dFormats[i].Name)==0)
					return true;
			}
			return false;
			
		}

		/// <summary>
		/// Compares the type's simple Name with the format names, so any type named FileContents or
		/// FileGroupDescriptor counts as present.
		/// </summary>
		bool IDataObject.GetDataPresent(Type format)
		{
			for(int i=0;i<dFormats.GetLength(0);i++)
			{
				if(format.Name.CompareTo(dFormats[i].Name)==0)
					return true;
			}
			return false;
		}

		bool IDataObject.GetDataPresent(string format, bool autoConvert)
		{
			
			for(int i=0;i<dFormats.GetLength(0);i++)
			{
				if(format.CompareTo(dFormats[i].Name)==0)
					return true;
			}
			return false;
		}

		string[] IDataObject.GetFormats()
		{
			string[] rtn=new string[dFormats.GetLength(0)];
			for(int i=0;i<dFormats.GetLength(0);i++)
			{
				rtn[i]=dFormats[i].Name;
			}
			
			return rtn;
		}

		string[] IDataObject.GetFormats(bool autoConvert)
		{
			string[] rtn=new string[dFormats.GetLength(0)];
			for(int i=0;i<dFormats.GetLength(0);i++)
			{
				rtn[i]=dFormats[i].Name;
			}
			return rtn;
		}

		void IDataObject.SetData(object data)
		{
			
		}

		void IDataObject.SetData(string format, object data)
		{
			
		}

		void IDataObject.SetData(Type format, object data)
		{
		
		}

		void IDataObject.SetData(string format, bool autoConvert, object data)
		{
			
		}
		#endregion
	}
}
