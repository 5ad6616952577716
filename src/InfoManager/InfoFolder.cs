/*
 * Builds an in-memory tree of folders and items that mirrors files and directories on disk, and
 * runs shell verbs on the items. Each folder keeps two collections: subfolders and items. Its flat
 * index, count and enumerator list the subfolders first and then the items. Items hold content
 * that points at a disk path, and their node type combines the InfoItem bit with the on-disk
 * object type. A node's ID is built by SetID from its type byte and name and must be unique within
 * its parent, so any change to the type or name is followed by SetID. Folder-shaped items can be
 * expanded into real subfolders by walking the directory they point at, and changes raise
 * InfoSpaceEvent on the folder or item involved.
 */
using System;
using System.IO;
using System.Collections;
using ValleTra.InfoManager.ShellInterfaceImp;

namespace ValleTra.InfoManager
{

	/// <summary>
	/// Summary description for InfoFolderEnumerator.
	/// </summary>
	public class InfoFolderEnumerator:IEnumerator
	{
		///<summary>
		///the parent infofolder of this enumerator
		///</summary>
		private InfoFolder infoParent;
		///<summary>
		///current index
		///</summary>
		private int index;
		
		///<summary>
		///constructor
		///</summary>
		///<remarks>
		///the initial index is -1
		///</remarks>
		public InfoFolderEnumerator(InfoFolder infoParent)
		{
			this.infoParent=infoParent;
			// Starting at -1 makes the first MoveNext land on element 0.
			this.index=-1;
		}
		
		public object Current{
			get
			{
				// Reads through the folder's flat indexer, so reading Current before the first
				// MoveNext or after the end throws IndexOutOfRangeException.
				return (infoParent[index]);
			}
		}

		public bool MoveNext()
		{
			index++;
			// Count is read again on every call, so nodes added or removed during enumeration
			// change what is visited; there is no version check.
			return index<infoParent.Count ;
		}

		public void Reset()
		{
			index=-1;
		}
	}

	[Serializable]
	public class InfoItem:InfoNode
	{
		#region field
		/// <summary>
		/// Stays null until CreateData runs; Data, DoVerb, DeepCopy and Update all dereference it.
		/// </summary>
		private InfoContent data=null;
		#endregion

		#region constructor
		public InfoItem(InfoFolder infoParent,string sName):base(infoParent,sName)
		{
			// The type must be set before SetID because the type byte is part of the ID; on a name
			// clash SetID leaves the ID null.
			nNodeType=InfoNodeType.InfoItem;
			SetID();
		}

		public InfoItem()
		{
			nNodeType=InfoNodeType.InfoItem;
		}


		#endregion

		#region method
		public bool CreateData(string szPath,bool createLink)
		{
			if(createLink)
				return CreateData(szPath);
			data=new InfoContent();
			data.CreateLink(szPath,false);
			// Casting through byte keeps only the low 8 bits of ObjectType, which are ORed onto
			// the InfoItem bit 0x01.
			nNodeType=InfoNodeType.InfoItem|(InfoNodeType)(byte)ResExplorer.ObjectType(szPath);
			// The ID is rebuilt because its type byte has changed; SetID itself refuses an empty
			// name.
			if(sName!=null)
				SetID();
			return true;
		}

		public bool CreateData(string szPath)
		{
			data=new InfoContent();
			data.CreateLink(szPath);
			nNodeType=InfoNodeType.InfoItem|(InfoNodeType)(byte)ResExplorer.ObjectType(szPath);
			if(sName!=null)
				SetID();
			return true;
		}

		public void RemoveData()
		{
			data=null;
		}

		/// <summary>
		/// Items have no children, so they are never an ancestor.
		/// </summary>
		public override bool IsAncestorOf(InfoNode node){
			return false;
		}

		public override bool DoVerb(){
			// Matches exact values only, so a type with extra bits, such as InfoItemFile plus
			// Link, falls through to the default branch.
			switch(NodeType )
			{
				case InfoNodeType.InfoItemFile:
					return this.DoVerb(ObjectVerb.open );
				case InfoNodeType.InfoItemFolder:
					return this.DoVerb(ObjectVerb.explore );
				default :
					if( (NodeType & InfoNodeType.ResFolder) !=InfoNodeType.ResFolder )
						return this.DoVerb(ObjectVerb.open );
					else
						return false;
			}
		}

		public override bool DoVerb(ObjectVerb verb){
			bool bn=false;
			bool bUpdated=false;
			// The verb string is taken from verbStr at the enum's integer value; Win32
			// ShellExecute returns a value greater than 32 on success.
			int n=(int)ValleTra.WinShell.ShellAPIs.ShellExecute(System.IntPtr.Zero,verbStr[(int)verb],Data.Path,Data.Arguments,Data.WorkingDirectory,Data.ShowCmd);
			if(n>32){
				bn=true;
			}else{
				// Only codes 2 and 3 (file or path not found) get one retry, after
				// Data.Update(true) has refreshed the content; every other error returns false.
				switch(n)
				{
					case 0:
					case 1:
					case 11:
					case 31:
						break;
					case 2:
						if(Data.Update(true)){
							n=(int)ValleTra.WinShell.ShellAPIs.ShellExecute(System.IntPtr.Zero,verbStr[(int)verb],Data.Path,Data.Arguments,Data.WorkingDirectory,Data.ShowCmd);
							bUpdated=true;
							bn=n>32;
						}
						break;
					case 3:
						if(Data.Update(true)){
							n=(int)ValleTra.WinShell.ShellAPIs.ShellExecute(System.IntPtr.Zero,verbStr[(int)verb],Data.Path,Data.Arguments,Data.WorkingDirectory,Data.ShowCmd);
							bUpdated=true;
							bn=n>32;
						}
						break;
					default:
						break;
				}
			}
			// The type is worked out again from the current path; a change resets the ID and
			// raises an event, and an unchanged type still raises one if the content was
			// refreshed.
			InfoNodeType nt=InfoNodeType.InfoItem|(InfoNodeType)(byte)ResExplorer.ObjectType(Data.Path);
			if(this.nNodeType!=nt){
				nNodeType=nt;
				this.SetID();
				FireInfoSpaceEvent(this,new DoVerbEventArgs(this));
			}else if(bUpdated)
				FireInfoSpaceEvent(this,new DoVerbEventArgs(this));
			return bn;
		}


		/// <summary>
		/// convert this itemfolder into an infofolder, do not remove datacontent
		/// </summary>
		/// <returns></returns>
		public InfoFolder ConvertToInfoFolder()
		{
			// Refuses any type with the ResFolder bit, and any type missing either the InfoItem
			// bit or the InfoItemFolder bits, so only item-folders (0x21) are converted.
			if((NodeType & InfoNodeType.ResFolder)==InfoNodeType.ResFolder)
				return null;
			if((NodeType & (InfoNodeType.InfoItem|InfoNodeType.InfoItemFolder))!=(InfoNodeType.InfoItem|InfoNodeType.InfoItemFolder))
				return null;
			DirectoryInfo dirInfo=new DirectoryInfo(data.Path);
			InfoFolder infoParent=FileFolderToInfoInfoder(dirInfo);
			if(infoParent==null)
				return null;
			if(this.Parent!=null){
				int ic=0;
				// Renames the new folder until its ID is free under this item's parent, and each
				// suffix builds on the previous name: "Docs" becomes "Docs0", then "Docs01", then
				// "Docs012".
				while(this.Parent.SubFolders[infoParent.ID]!=null){
					infoParent.rename(infoParent.Name+ic);
					ic++;
				}

				// The original item stays in the parent, so afterwards the parent holds both the
				// item and the new folder.
				this.Parent.Add(infoParent);
				infoParent.Parent=this.Parent;
			}
			return infoParent;
		}

		public static InfoFolder FileFolderToInfoInfoder(DirectoryInfo dirInfo)
		{
			// Recursive, and subfolders come before files; each folder is created with no parent,
			// so its SetID never meets a clash. Errors from GetDirectories and GetFiles propagate
			// to the caller.
			InfoFolder infoParent=new InfoFolder(null,dirInfo.Name);
			DirectoryInfo[] subFolders=dirInfo.GetDirectories();
			if(subFolders!=null && subFolders.GetLength(0)!=0){
				for(int i=0;i<subFolders.GetLength(0);i++){
					InfoFolder subfolder=InfoItem.FileFolderToInfoInfoder(subFolders[i]);
					subfolder.Parent=infoParent;
					infoParent.Add(subfolder);
				}
			}

			FileInfo[] files=dirInfo.GetFiles();
			if(files!=null && files.GetLength(0)!=0){
				for(int i=0;i<files.GetLength(0);i++){
					InfoItem item=new InfoItem(infoParent,files[i].Name);
					item.CreateData(files[i].FullName,true);
					infoParent.Add(item);
				}
			}
			return infoParent;
		}

		/// <summary>
		/// The copy's ID is checked against the target parent, but the copy is not added to it; the
		/// caller must Add it.
		/// </summary>
		public override InfoNode DeepCopy(InfoFolder parent,bool cpylink)
		{
			InfoItem itn=new InfoItem(parent,this.Name);
			itn.data=this.Data.DeepCopy(cpylink);
			itn.nNodeType=this.nNodeType;
			itn.SetID();
			return itn;
		}

		public void Update(bool bUI)
		{	
			// Throws if the item has no data yet.
			Data.Update(bUI);
			// As in CreateData, the type is InfoItem with the disk type, and the ID follows it.
			nNodeType=InfoNodeType.InfoItem|(InfoNodeType)(byte)ResExplorer.ObjectType(Data.Path);
			SetID();
		}
		#endregion
		#region property
		public InfoContent Data{
			get{return data;}
		}
		#endregion
	}

	/// <summary>
	/// Summary description for InfoFolder.
	/// </summary>
	[Serializable]
	public class InfoFolder:InfoNode,IEnumerable,IComparable
	{
		#region field
		/// <summary>
		/// This collection's type mask is InfoFolder (0x02), so Add also accepts InfoRoot (0x0A),
		/// which contains that bit.
		/// </summary>
		private InfoNodeCollection subFolders;
		private InfoNodeCollection infoItems;
		
		//-----------------------------------
		private int imageIndex;
		private int selectedImageIndex;
		
		/// <summary>
		/// Meaningful only on a root; the getter returns null otherwise and hands out a copy.
		/// </summary>
		private byte[] insideRootID;
		#endregion

		#region constructor
		public InfoFolder()
		{
			nNodeType=InfoNodeType.InfoFolder;
			subFolders=new InfoNodeCollection(InfoNodeType.InfoFolder);
			infoItems=new InfoNodeCollection(InfoNodeType.InfoItem);
		}
    	
		/// <summary>
		/// SetID only looks at the parent's collections, so it can run before this folder's own
		/// collections exist.
		/// </summary>
		public InfoFolder(InfoFolder infoParent,string sName):base(infoParent,sName)
		{
			nNodeType=InfoNodeType.InfoFolder;
			SetID();
			subFolders=new InfoNodeCollection(InfoNodeType.InfoFolder);
			infoItems=new InfoNodeCollection(InfoNodeType.InfoItem);
		}

		~InfoFolder()
		{
		}
		#endregion
		#region method
		public InfoNodeCollection SubFolders
		{
			get{return subFolders;}
		}
		public InfoNodeCollection InfoItems
		{
			get{return infoItems;}
		}
		internal bool IsRoot
		{
			get
			{
				return nNodeType==InfoNodeType.InfoRoot;
			}
		}

		internal bool SetRoot()
		{
			// Only a parentless folder can become the root; its ID keeps the type byte it was
			// given earlier.
			if(infoParent==null){
				nNodeType=InfoNodeType.InfoRoot;
				return true;
			}
			return false;
		}

		public bool SetRootID(IntPtr pidl)
		{
			// Replaces the name-based ID with the bytes of the shell item ID list, bypassing
			// SetID.
			this.infoID=ShellFolderImp.PidlToBytes(pidl);
			return true;
		}

		public bool SetRootID(byte[] bID)
		{
			// Copies the bytes so later changes to the caller's array do not affect this ID.
			infoID=new byte[bID.GetLength(0)];	
			Buffer.BlockCopy(bID,0,infoID,0,bID.GetLength(0));
			return true;
		}

		public bool SetInsideRootID(IntPtr pidl)
		{
			if(nNodeType!=InfoNodeType.InfoRoot)
				return false;
			insideRootID=InfoTreeManager.PidlToBytes(pidl);
			return true;;
		}

		public bool SetInsideRootID(byte[] bID)
		{
			// A null argument clears the value; unlike the pidl overload, this one does not
			// require the folder to be a root.
			if(bID==null){
				insideRootID=null;
				return true;
			}
			insideRootID=new byte[bID.GetLength(0)];	
			Buffer.BlockCopy(bID,0,this.insideRootID,0,bID.GetLength(0));
			return true;
		}

		public byte[] InsideRootID{
			get{
				if(!IsRoot)
					return null;
				if(insideRootID==null)
					return null;
				byte[] _insideRootID=new byte[insideRootID.GetLength(0)];
				Buffer.BlockCopy(insideRootID,0,_insideRootID,0,_insideRootID.GetLength(0));
				return _insideRootID;
			}
		}

		/// <summary>
		/// check if node is the ancestor of current node, and node not the same
		/// </summary>
		/// <param name="node"></param>
		/// <returns></returns>
		public override bool IsAncestorOf(InfoNode node)
		{
			// Starts at the node's parent, so a.IsAncestorOf(a) is false.
			if(node==null)
				return false;
			InfoNode temp=node;
			while(temp!=null){
				if(this==temp.Parent)
					return true;
				temp=temp.Parent;
			}
			return false;
		}
		#endregion

		#region interface
		/// <summary>
		/// reinitable, implement for IEnumerable
		/// </summary>
		/// <returns></returns>
		public IEnumerator GetEnumerator()
		{
			return new InfoFolderEnumerator(this);
		}

		public bool ReParenting()
		{
			// infoParent is NonSerialized, so after deserialization the links must be rebuilt
			// here. The casts throw if a collection holds the wrong node class.
			foreach(InfoItem item in infoItems){
				item.Parent=this;
			}
			foreach(InfoFolder folder in subFolders){
				folder.Parent=this;
				folder.ReParenting();
			}
			return true;
		}

		/// <summary>
		/// Clears the links of every descendant, but leaves this folder's own Parent in place.
		/// </summary>
		public bool DeParenting()
		{
			foreach(InfoItem item in infoItems){
				item.Parent=null;
			}
			foreach(InfoFolder folder in subFolders){
				folder.Parent=null;
				folder.DeParenting();
			}
			return true;		
		}
		#endregion

		#region IList
		internal bool Contains(InfoNode value)
		{
			return subFolders.Contains(value) || infoItems.Contains(value);
		}

		internal bool Contains(string name)
		{
			return subFolders.Contains(name) || infoItems.Contains(name);
		}

		internal bool Contains(byte[] infoID)
		{
			return subFolders.Contains(infoID) || infoItems.Contains(infoID);
		}

		internal int IndexOf(InfoNode value)
		{
			// Positions are flat: with 3 subfolders, the item at position 1 in its collection
			// reports 4.
			int index=subFolders.IndexOf(value);
			if(index>-1)
				return index;

			index=infoItems.IndexOf(value);
			if(index>-1)
				return subFolders.Count+index;

			return -1;
		}

		internal int IndexOf(string name)
		{
			int index=subFolders.IndexOf(name);
			if(index>-1)
				return index;
			
			index=infoItems.IndexOf(name);
			if(index>-1)
				return subFolders.Count+index;

			return -1;
		}

		internal int IndexOf(byte[] infoID)
		{
			int index=subFolders.IndexOf(infoID);
			if(index>-1)
				return index;
			
			index=infoItems.IndexOf(infoID);
			if(index>-1)
				return subFolders.Count+index;

			return -1;
		}

		internal InfoNode this[int index]
		{
			get
			{
				// With 2 subfolders and 3 items, index 4 maps to infoItems[2], while index 5 gives
				// 5-2=3, which is not less than 3, and throws.
				if(index>=0 && index<subFolders.Count)
					return subFolders[index];
				if(index>=0 && index-subFolders.Count<infoItems.Count)
					return infoItems[index-subFolders.Count];
				throw new IndexOutOfRangeException();
			}
			set
			{
				if(index>=0 && index<subFolders.Count){
					subFolders[index]=value;
					return;
				}
				if(index>=0 && index-subFolders.Count<infoItems.Count){
					infoItems[index-subFolders.Count]=value;
					return;
				}
				throw new IndexOutOfRangeException();
			}
		}

		internal InfoNode this[string name]
		{
			get
			{
				// Names are compared case-insensitively, and when a folder and an item share a
				// name the folder wins.
				InfoNode node=subFolders[name];
				if(node!=null)
					return node;
				node=infoItems[name];
				return node;
			}
			set
			{
				InfoNode node=subFolders[name];
				if(node!=null){
					subFolders[name]=value;
					return;
				}
				// Reached when no folder has the name; it does nothing unless an item with that
				// name and the exact same type exists.
				infoItems[name]=value;
			}
		}

		internal InfoNode this[byte[] infoID]
		{
			get
			{
				InfoNode node=subFolders[infoID];
				if(node!=null)
					return node;
				node=infoItems[infoID];
				return node;
			}
			set
			{
				InfoNode node=subFolders[infoID];
				if(node!=null){
					subFolders[infoID]=value;
					return;
				}
				// The collection's ID setter adds value when no node has that ID and otherwise
				// does nothing, so nothing is replaced here.
				infoItems[infoID]=value;
			}
		}

		public int Add(InfoNode value)
		{
			// Returns the index within whichever collection took the node, not the flat index, or
			// -1 if neither mask matches. Duplicates are not checked.
			int index=subFolders.Add(value);
			if(index==-1)
				index=infoItems.Add(value);
			return index;
		}

		public void Clear()
		{
			subFolders.Clear();
			infoItems.Clear();
		}

		public void Insert(int index, InfoNode value)
		{
			if( (value.NodeType & InfoNodeType.InfoFolder) ==InfoNodeType.InfoFolder ){
				subFolders.Insert(index,value);
				return;
			}
			// The item index is shifted back by the folder count. The collection inserts only
			// exact type matches, so an InfoRoot or an InfoItemFile (0x11) is dropped silently.
			infoItems.Insert(index-subFolders.Count,value);
		}

		public bool IsFixedSize
		{
			get
			{
				return false;
			}
		}

		public bool IsReadOnly
		{
			get
			{
				return false;
			}
		}

		public void Remove(InfoNode value)
		{
			// Removal is by reference; a node that is not present is ignored.
			if( (value.NodeType &InfoNodeType.InfoFolder)==InfoNodeType.InfoFolder )
				subFolders.Remove(value);
			else
				infoItems.Remove(value);
			return;
		}

		public void Remove(string name)
		{
			int index;
			if((index=IndexOf(name))>-1)
				RemoveAt(index);
		}

		public void RemoveAt(int index)
		{
			// A negative index goes to subFolders.RemoveAt and throws.
			if(index<subFolders.Count)
				subFolders.RemoveAt(index);
			else
				infoItems.RemoveAt(index-subFolders.Count);
		}

		internal int Count
		{
			get
			{
				return subFolders.Count+infoItems.Count;
			}
		}
		#endregion		
		#region virtual method
		public InfoFolder CreateFolder(string name)
		{
			InfoFolder infoFolder=new InfoFolder(this,name);
			// The ID includes the type byte and the name bytes, so the clash check is
			// case-sensitive and an item with the same name does not block the folder, unlike the
			// case-insensitive name lookups.
			if(infoFolder.ID==null){
				return null;
			}
			{
				subFolders.Add(infoFolder);
				InfoSpaceEventArgs e=new InfoSpaceEventArgs(this,InfoEventType.InfoFolderContentChanged);
				FireInfoSpaceEvent(this,e);
			}
			return infoFolder;
		}

		public InfoItem CreateItem(string datapath,bool createLink)
		{
			// The item's name is the file name from the path; the item is added and an event
			// raised only if its ID is unique among the items.
			InfoItem infoItem=new InfoItem(this,Path.GetFileName(datapath));
			infoItem.CreateData(datapath,createLink);
			if(!infoItem.SetID())
				return null;
			if(!this.infoItems.Contains(infoItem.ID)){
				this.infoItems.Add(infoItem);
				InfoSpaceEventArgs e=new InfoSpaceEventArgs(this,InfoEventType.InfoFolderContentChanged);
				FireInfoSpaceEvent(this,e);
				return infoItem;
			}
			return null;
		}

		public InfoItem CreateItem(string datapath)
		{
			return CreateItem(datapath,true);
		}



		#endregion


		public override bool DoVerb()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override bool DoVerb( ObjectVerb verb)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// convert node to infofolder
		/// </summary>
		/// <param name="node"></param>
		/// <returns></returns>
		public InfoNode InfoNodeToInfoFolder(InfoNode node)
		{
			// A folder has its item-folder children expanded in place. An item-folder is replaced
			// by a new subfolder filled from disk. Any other node is returned unchanged.
			if((node.NodeType & InfoNodeType.InfoFolder)==InfoNodeType.InfoFolder){
				(node as InfoFolder).ItemFolderToInfoFolder();
				return node;
			}else if ((node.NodeType & (InfoNodeType.InfoItem|InfoNodeType.InfoItemFolder))==(InfoNodeType.InfoItem|InfoNodeType.InfoItemFolder)){
				InfoFolder infoParent=new InfoFolder(this,node.Name);
				int ic=0;
				// On a clash it tries names like "Pics.copy0", "Pics.copy1", and gives up with
				// null after 100 attempts.
				while(infoParent.ID==null && ic<100){
					infoParent.sName=node.Name+".copy"+ic.ToString() ;
					infoParent.SetID();
					ic++;
				}
				if(ic>=100)
					return null;
				// Added before filling; the ContentChanged events raised while filling go to the
				// new folder, which has no handlers yet.
				this.SubFolders.Add(infoParent);
				DirectoryInfo dirInfo=new DirectoryInfo((node as InfoItem).Data.Path);
                infoParent.FileSystemFolderToInfoFolder(dirInfo);
				// Removed by reference from this folder's items; if the node belongs elsewhere,
				// nothing is removed.
				InfoItems.Remove(node);
				return infoParent;
			}else
				return node;
		}

		public void ItemFolderToInfoFolder()
		{
			for(int i=0;i<InfoItems.Count;i++){
				InfoItem file=this.InfoItems[i] as InfoItem;
				if((file.NodeType & (InfoNodeType.InfoItem |InfoNodeType.InfoItemFolder))==(InfoNodeType.InfoItem |InfoNodeType.InfoItemFolder)){
					InfoFolder infoParent=new InfoFolder(this,file.Name);
					int ic=0;
					// ID is null only when the first name clashed. i steps back after RemoveAt,
					// so the element that shifts into position i is looked at too.
					while(infoParent.ID==null && ic<100){
						// No separator goes before "convert", so "Pics" is tried as
						// "Picsconvert.0", then "Picsconvert.1".
						infoParent.sName=file.Name+"convert."+ic.ToString() ;
						infoParent.SetID();
						ic++;
					}
					// After 100 failed names the item is kept and the loop moves on.
					if(ic>=100)
						continue;
					this.SubFolders.Add(infoParent);
					DirectoryInfo dirInfo=new DirectoryInfo(file.Data.Path);
                    infoParent.FileSystemFolderToInfoFolder(dirInfo);
					InfoItems.RemoveAt(i--);
				}
			}
		}

		/// <summary>
		/// 文件系统中的目录转换成infospace中的infofolders
		/// </summary>
		/// <param name="dirInfo"></param>
		public void FileSystemFolderToInfoFolder(DirectoryInfo dirInfo)
		{
			{
				// Files are added before subfolders; files whose ID already exists and subfolders
				// whose name clashes are skipped. Each addition raises ContentChanged on this
				// folder, and disk errors propagate.
				FileInfo[] files=dirInfo.GetFiles();
				for(int i=0;i<files.GetLength(0);i++){
					CreateItem(files[i].FullName,false);
				}
				DirectoryInfo[] subFolders=dirInfo.GetDirectories();
				for(int i=0;i<subFolders.GetLength(0);i++){
					InfoFolder infoFolder=CreateFolder(subFolders[i].Name);
					if(infoFolder!=null){
						infoFolder.FileSystemFolderToInfoFolder(subFolders[i]);
					}
				}
			}
		}

		public override InfoNode DeepCopy(InfoFolder parent,bool cpylink)
		{
			// The constructor sets the type to InfoFolder, so copying a root gives a plain folder;
			// insideRootID is not copied. The copy is not added to parent.
			InfoFolder fn=new InfoFolder(parent,this.Name);
			int i=0;
			for(;i<this.SubFolders.Count;i++){
				InfoNode child=this.SubFolders[i].DeepCopy(fn,cpylink);
				fn.SubFolders.Add(child);
			}
			i=0;
			for(;i<infoItems.Count;i++){
				InfoNode item=infoItems[i].DeepCopy(fn,cpylink);
				fn.infoItems.Add(item);
			}
			return fn;
		}
		/// <summary>
		/// copy parent‘s other node 
		/// </summary>
		/// <param name="parent"></param>
		/// <returns></returns>
		public InfoFolder DeepCopy(InfoFolder parent,InfoNode[] nodes,bool cpylink)
		{
			// A null or empty list copies everything. Otherwise only the given nodes are copied,
			// each sorted by its InfoFolder bit, and they need not be children of this folder.
			if(nodes==null || nodes.GetLength(0)==0)
				return DeepCopy(parent,cpylink) as InfoFolder ;
			InfoFolder fn=new InfoFolder(parent,this.Name);
			for(int i=0;i<nodes.GetLength(0);i++){
				InfoNode child=nodes[i].DeepCopy(fn,cpylink);
				if((nodes[i].NodeType & InfoNodeType.InfoFolder)==InfoNodeType.InfoFolder){
					fn.SubFolders.Add(child);
				}else{
					fn.InfoItems.Add(child);
				}
			}
			return fn;
		}

	}

	[Serializable]
	public class InfoNodeCollection:IEnumerable
	{
		/// <summary>
		/// Add tests that every bit of this mask is set in the node's type, while Insert and the
		/// setters require an exact type match.
		/// </summary>
		private InfoNodeType nNodeType;
		/// <summary>
		/// 存放
		/// </summary>
		ArrayList items;

		public InfoNodeCollection(InfoNodeType type)
		{
			nNodeType=type;
			items=new ArrayList();
		}

		/// <summary>
		/// 集合中的元素个数
		/// </summary>
		public int Count{
			get{
				return items.Count;
			}
		}

		/// <summary>
		/// 按照InfoNode的名字进行排序
		/// </summary>
		public void Sort()
		{
			// Uses ArrayList's default comparer, so every element must implement IComparable.
			items.Sort();
		}


		#region IList接口成员
		internal int Capacity
		{
			get{
				return items.Capacity;
			}
			set{
				items.Capacity=value;
			}
		}

		public int Add(InfoNode value)
		{
			// In an item collection (mask 0x01), InfoItemFile 0x11 passes because 0x11&0x01 is
			// 0x01, while InfoFolder 0x02 gives 0 and is rejected with -1.
			if((nNodeType&value.NodeType)==nNodeType){
				return  items.Add(value);
			}
			return -1;
		}

		public void Clear()
		{
			items.Clear();
		}
		
		public bool Contains(InfoNode value)
		{
			return items.Contains(value);
		}

		public bool Contains(string name)
		{
			for(int i=0;i<items.Count;i++){
				if(String.Compare((items[i] as InfoNode).Name, name,true)==0){
					return true;
				}
			}
			return false;
		}

		public bool Contains(byte[] infoID)
		{
			// Compares the length first, then each byte, and returns on the first node that
			// matches.
			bool pde=false;
			for(int i=0;i<items.Count;i++){
				if(infoID.GetLength(0)==(items[i] as InfoNode).ID.GetLength(0)){
					pde=true;
					for(int j=0;j<infoID.GetLength(0);j++){
						if(infoID[j]!=(items[i] as InfoNode).ID[j]){
							pde=false;
							break;
						}
					}
					if(pde)return true;
				}
			}
			return false;
		}

		public int IndexOf(InfoNode value)
		{
			return items.IndexOf(value);
		}

		public int IndexOf(string name)
		{
			for(int i=0;i<items.Count;i++){
				if(String.Compare((items[i] as InfoNode).Name,name,true)==0){
					return i;
				}
			}
			return -1;
		}

		public int IndexOf(byte[] infoID)
		{
			for(int i=0;i<items.Count;i++){
				byte[] theID=(items[i] as InfoNode).ID;
				// Nodes with a null ID are skipped, and a null key always gives -1.
				if(theID!=null && infoID!=null && theID.Length==infoID.Length){
					bool isequal=true;
					for(int j=0;j<theID.Length;j++){
						if(theID[j]!=infoID[j]){
							isequal=false;
							break;
						}
					}
					if(isequal)
						return i;
				}
			}
			return -1;
		}

		public void Insert(int index, InfoNode value)
		{
			if(nNodeType==value.NodeType){
				items.Insert(index,value);
			}
		}

		public bool IsFixedSize
		{
			get
			{
				return items.IsFixedSize;
			}
		}

		public bool IsReadOnly
		{
			get
			{
				return items.IsReadOnly;
			}
		}

		public void Remove(InfoNode value)
		{
			items.Remove(value);
		}

		public void Remove(string name)
		{
			int index;
			if((index=IndexOf(name))>-1)
				RemoveAt(index);
		}

		public void RemoveAt(int index)
		{
			items.RemoveAt(index);
		}
		#endregion

		public InfoNode this[int index]
		{
			get
			{
				// ArrayList throws ArgumentOutOfRangeException for an out-of-range index; it is
				// caught so that such an index returns null.
				try{
					return (InfoNode)items[index];
				}catch(ArgumentOutOfRangeException){
					return null;
				}
			}
			set
			{
				if(nNodeType==value.NodeType){
					items[index]=value;
				}
			}
		}

		public InfoNode this[string name]
		{
			get
			{
				int index;
				if((index=IndexOf(name))>-1){
					return (InfoNode)items[index];
				}
				return null;
			}
			set
			{
				int index;
				// Only replaces an existing entry, and only when the new node's type matches the
				// mask exactly.
				if((index=IndexOf(name))>-1 && (nNodeType==value.NodeType)){
					items[index]=value;
				}
			}
		}

		public InfoNode this[byte[] infoID]
		{
			get
			{
				int index;
				if((index=IndexOf(infoID))>-1){
					return (InfoNode)items[index];
				}
				return null;
			}
			set
			{
				// Appends value when no node has that ID; the value's own ID and type are not
				// checked against the key.
				if(IndexOf(infoID)==-1)
					items.Add(value);
			}
		}

		public IEnumerator GetEnumerator(){
			// The ArrayList enumerator throws if the list changes during enumeration, which is why
			// the conversion loops above use indexes.
			return items.GetEnumerator();
		}
	}
}
