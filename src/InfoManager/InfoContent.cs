/*
 * Records what an item starts: a full target path plus the working directory and icon derived from
 * it. SetPath is the one place that fills path, isFolder, workingDirectory and the icon fields, so
 * CreateLink and Update both go through it to keep them consistent. Update rechecks the disk and,
 * for a link when ui is true, lets the user pick a new target. DeepCopy clones every field.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ValleTra.InfoManager
{
	/// <summary>
	/// What an InfoItem links to: the target on disk and how it is started.
	/// </summary>
	[Serializable]
	public class InfoContent
	{
		private string path;
		private string arguments=string.Empty;
		private string workingDirectory;
		private int showCmd=1;
		private string iconPath;
		private int iconIndex;
		private bool isFolder;
		/// <summary>
		/// a link follows its target: Update offers to find it again when it is missing
		/// </summary>
		private bool link;

		public void CreateLink(string szPath)
		{
			CreateLink(szPath,true);
		}

		public void CreateLink(string szPath,bool link)
		{
			this.link=link;
			SetPath(szPath);
		}

		private void SetPath(string szPath)
		{
			path=System.IO.Path.GetFullPath(szPath);
			isFolder=Directory.Exists(path);
			workingDirectory=isFolder ? path : System.IO.Path.GetDirectoryName(path);
			iconPath=path;
			iconIndex=0;
		}

		private bool Exists
		{
			get{return File.Exists(path) || Directory.Exists(path);}
		}

		public bool Update(bool ui)
		{
			// An existing target, a non-link or a call with ui false returns here without
			// prompting.
			if(Exists || !link || !ui)
				return Exists;
			if(MessageBox.Show("The target \""+path+"\" cannot be found.\nDo you want to locate it?","InfoSpace Drive",
				MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)
				return false;
			if(isFolder){
				FolderBrowserDialog dlg=new FolderBrowserDialog();
				if(dlg.ShowDialog()==DialogResult.OK)
					SetPath(dlg.SelectedPath);
			}else{
				OpenFileDialog dlg=new OpenFileDialog();
				dlg.FileName=System.IO.Path.GetFileName(path);
				if(dlg.ShowDialog()==DialogResult.OK)
					SetPath(dlg.FileName);
			}
			return Exists;
		}

		public InfoContent DeepCopy(bool cpylink)
		{
			InfoContent content=(InfoContent)MemberwiseClone();
			// Link survives only when this content is a link and cpylink is true.
			content.link=link && cpylink;
			return content;
		}

		public string Path
		{
			get{return path;}
		}

		public string Arguments
		{
			get{return arguments;}
		}

		public string WorkingDirectory
		{
			get{return workingDirectory;}
		}

		public int ShowCmd
		{
			get{return showCmd;}
		}

		public string IconPath
		{
			get{return iconPath;}
		}

		public int IconIndex
		{
			get{return iconIndex;}
		}
	}
}
