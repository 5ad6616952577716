/*
 * Classifies a disk path and supplies its size, type name, times and icons for display. The
 * constructor reads a path only from an InfoItem that has data, and classifies it once with
 * ObjectType; any other node keeps Invalid. The properties branch on the stored flags, and those
 * that read the disk or registry do so again on each read.
 */
using System;
using System.IO;
using System.Drawing;
using Microsoft.Win32;
using ValleTra.Properties;

namespace ValleTra.InfoManager
{
	/// <summary>
	/// Kind of a disk object. Only the low byte goes into an InfoNodeType; Drive and Link stay
	/// above it.
	/// </summary>
	[Flags]
	public enum ObjectType:uint{Invalid=0x04, File=0x10, Folder=0x20, Drive=0x100, Link=0x200};

	/// <summary>
	/// Facts about the disk object an InfoItem links to; other nodes have none and are not valid.
	/// </summary>
	public class ResExplorer
	{
		private string path;
		private InfoManager.ObjectType type=InfoManager.ObjectType.Invalid;

		public ResExplorer(InfoNode node)
		{
			InfoItem item=node as InfoItem;
			if(item!=null && item.Data!=null){
				path=item.Data.Path;
				type=ObjectType(path);
			}
		}

		public static InfoManager.ObjectType ObjectType(string path)
		{
			// A .lnk name in any letter case also gets Link, so C:\a.LNK gives File|Link.
			if(File.Exists(path))
				return path.EndsWith(".lnk",StringComparison.OrdinalIgnoreCase) ? InfoManager.ObjectType.File|InfoManager.ObjectType.Link : InfoManager.ObjectType.File;
			// A folder equal to its own root, such as C:\, also gets Drive.
			if(Directory.Exists(path))
				return Path.GetPathRoot(path)==path ? InfoManager.ObjectType.Folder|InfoManager.ObjectType.Drive : InfoManager.ObjectType.Folder;
			return InfoManager.ObjectType.Invalid;
		}

		public bool IsValid
		{
			get{return (type&InfoManager.ObjectType.Invalid)==0;}
		}

		private bool IsFile
		{
			get{return (type&InfoManager.ObjectType.File)!=0;}
		}

		public long Size
		{
			// -1 stands for a folder or a missing target; LVWindow shows it as an empty cell.
			get{return IsFile ? new FileInfo(path).Length : -1;}
		}

		public string TypeName
		{
			get
			{
				if(!IsValid)
					return "Missing target";
				if(!IsFile)
					return "File Folder";
				string ext=Path.GetExtension(path);
				// The extension's default value names a class whose default value is the readable
				// name. If either lookup fails, .xyz gives XYZ File and no extension gives File.
				RegistryKey key=Registry.ClassesRoot.OpenSubKey(ext);
				string progID=key==null ? null : key.GetValue("") as string;
				key=progID==null ? null : Registry.ClassesRoot.OpenSubKey(progID);
				string name=key==null ? null : key.GetValue("") as string;
				if(name!=null && name!="")
					return name;
				return ext.Length>1 ? ext.Substring(1).ToUpper()+" File" : "File";
			}
		}

		public DateTime LastWriteTime
		{
			get{return IsFile ? File.GetLastWriteTime(path) : Directory.GetLastWriteTime(path);}
		}

		public DateTime CreationTime
		{
			get{return IsFile ? File.GetCreationTime(path) : Directory.GetCreationTime(path);}
		}

		public Icon LargeIcon
		{
			get{return IsFile ? Icon.ExtractAssociatedIcon(path) : Resources.infoFolderClosed;}
		}

		public Icon SmallIcon
		{
			get{return new Icon(LargeIcon,16,16);}
		}
	}
}
