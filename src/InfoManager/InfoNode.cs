using System;
using System.IO;
using WinShell = ValleTra.WinShell;

namespace ValleTra.InfoManager
{
	/// <summary>
	/// the type of node in the InfoSpace
	/// InfoRoot InfoFolder InfoItemFolder InfoItemFile and InfoItem must be defined in one byte because of they will be used as part of ID value
	/// </summary>
	[Serializable, Flags]
	public enum InfoNodeType:byte{
		/// <summary>
		/// Values are bit patterns combined with | and tested with &amp;: InfoItem (0x01) ORed with
		/// a disk type gives InfoItemFile (0x11) or InfoItemFolder (0x21), and InfoFolder (0x02)
		/// also matches InfoRoot (0x0A).
		/// </summary>
		Unknown	 = 0x00,
		InfoNode = 0x00,
		InfoRoot = 0x0A,	
		InfoFolder = 0x02,
		InfoItemFolder = 0x21,
		InfoItemFile = 0x11,
		InfoItem = 0x01,
		ResFolder = 0x04,
		Invalid = 0x04,
		ResFile = 0x10,
		Item = 0x01,
		Folder = 0x02,
		FOLDER = 0x02,
		DropInfo = 0x02,
		File = 0x10,
		Container = 0x20,
		Link = 0x40
	};

	/// <summary>
	/// the basic class of node
	/// </summary>
	[Serializable]
	public abstract class InfoNode
	{
		#region fields
		/// <summary>
		/// name of the node, cannot be null
		/// </summary>
		protected string sName=string.Empty;
		/// <summary>
		/// pointer to parent node
		/// </summary>
		[NonSerialized]
		protected InfoFolder infoParent;
		/// <summary>
		/// byte array that idetify the location of the node in the InfoSapce
		/// </summary>
		protected byte[] infoID;
		/// <summary>
		/// node type
		/// </summary>
		protected InfoNodeType nNodeType;
		/// <summary>
		/// create time
		/// </summary>
		protected DateTime dCreateTime;
		/// <summary>
		/// last access time
		/// </summary>
		protected DateTime dLastAccessTime;
		/// <summary>
		/// last modified time
		/// </summary>
		protected DateTime dLastModifiedTime;
		/// <summary>
		/// sort state
		/// </summary>
		[NonSerialized]
		protected bool sorted;
		[NonSerialized]
		protected NodeState state;
		//---------------------------------------------------------------------
		[NonSerialized]
		protected static string[] verbStr = {"edit","explore","find","open","print",null,"properties","openwith"};
		public delegate void InfoSpaceEventHandler(object o,InfoSpaceEventArgs e);
		private event InfoSpaceEventHandler infoSpaceEvent;

		#endregion

		#region constructor
		/// <summary>
		/// A null name throws, but an empty name is accepted; SetID later refuses empty names, so
		/// such a node keeps a null ID.
		/// </summary>
		public InfoNode(InfoFolder infoParent,string sName)
		{
			if(sName==null)throw new Exception("InfoNode must have a name");
			this.infoParent=infoParent;
			this.sName=sName;
			this.dCreateTime=DateTime.Now;
			this.dLastModifiedTime=DateTime.Now;
			this.dLastAccessTime=DateTime.Now;
		}

		/// <summary>
		/// Parameterless constructor for creating a node before its name and data are set;
		/// timestamps stay at their default values.
		/// </summary>
		public InfoNode()
		{
			infoParent=null;
			infoID=null;
			sName=string.Empty;
		}

		#endregion
		
		#region method
		/// <summary>
		/// the root of node
		/// </summary>
		public InfoFolder Root{
			// Walks parent links up to the top node; returns null when the top node is not an
			// InfoFolder.
			get{
				if(infoParent!=null){
					return infoParent.Root;
				}
				return this as InfoFolder ;
			}
		}

		public InfoFolder Parent{
			get{
				return infoParent;
			}
			set
			{
				infoParent=value;
			}
		}
		//----------------------------------------------------------------------------
		/// <summary>
		/// if the node is ancestor the node is true
		/// </summary>
		/// <param name="node"></param>
		/// <returns></returns>
		public abstract bool IsAncestorOf(InfoNode node);

		public abstract bool DoVerb();

		public abstract bool DoVerb(ObjectVerb verb);

		public abstract InfoNode DeepCopy(InfoFolder parent,bool cpylink);

		public DateTime CreateTime{
			get {
				return dCreateTime;
			}
		}
	
		public DateTime LastAccessTime{
			get
			{
				return dLastAccessTime;
			}
		}

		public DateTime LastModifiedTime{
			get
			{
				return dLastModifiedTime;
			}
		}

		public long Size{
			get
			{
				// True only for InfoItemFile or ResFile; every other type reports -1.
				if(nNodeType==InfoNodeType.InfoItemFile || nNodeType==InfoNodeType.ResFile){
					ResExplorer res=new ResExplorer(this);
					return res.Size;
				}else
					return -1;
			}
		}
	
		/// <summary>
		/// the relative path of node relative to the root infofolder
		/// </summary>
		public string FilePath{
			get
			{
				if(infoParent==null)
					return sName;
				return infoParent.FilePath+Path.DirectorySeparatorChar+sName;
			}
		}
		/// <summary>
		/// the infoID
		/// </summary>
		public byte[] ID{
			get
			{
				return infoID;
			}
		}
		
		/// <summary>
		/// Concatenates the IDs from root to this node; e.g. root ID of 4 bytes plus child ID of 9
		/// bytes gives 13 bytes, root first. Every node on the path must have a non-null ID.
		/// </summary>
		public byte[] FullID{
			get{
				InfoNode node=this;
				int len=0;
				while(node!=null){
					len+=node.ID.GetLength(0);
					node=node.Parent;
				}

				// The second pass fills from the end backwards, so the root's bytes end up at
				// offset 0.
				byte[] id=new byte[len];
				int start=len;
				node=this;
				while(node!=null){
					start-=node.ID.GetLength(0);
					Array.Copy(node.ID,0,id,start,node.ID.GetLength(0));
					node=node.Parent;
				}
				return id;
			}
		}

		/// <summary>
		/// the name of node
		/// </summary>
		public string Name
		{
			get
			{
				return sName;
			}
			set
			{
				sName=value;
			}
		}

		public InfoNodeType NodeType{
			get
			{
				return nNodeType;
			}
		}

		public int Level{
			get{
				InfoFolder parent=this.Parent ;
				int i=0;
				while(parent!=null){
					parent=parent.Parent ;
					i++;
				}
				return i;
			}
		}

		/// <summary>
		/// Returns the folder level steps above this node; level 0 returns Parent, the same as
		/// level 1.
		/// </summary>
		public InfoFolder Ancestor(int level)
		{
			if(level<0 || level>Level)
				return null;
			InfoFolder parent=Parent;
			level=level-1;
			while(level>0){
				parent=parent.Parent;
				level=level-1;
			}
			return parent;
		}


		/// <summary>
		/// Gives a sort rank for CompareTo, in the order Unknown, InfoRoot, InfoFolder,
		/// InfoItemFolder, InfoItemFile, InfoItem, then ResFile and any type with the ResFolder bit;
		/// anything else throws.
		/// </summary>
		protected static int TypeCardinal(InfoNodeType ntype)
		{
			int id=-1;
			id++;
			if(InfoNodeType.Unknown==ntype)
				return id;
			id++;
			if(InfoNodeType.InfoRoot==ntype)
				return id;
			id++;
			if(InfoNodeType.InfoFolder==ntype)
				return id;
			id++;
			if(InfoNodeType.InfoItemFolder==ntype)
				return id;
			id++;
			if(InfoNodeType.InfoItemFile==ntype)
				return id;
			id++;
			if(InfoNodeType.InfoItem==ntype)
				return id;
			id++;
			if((ntype & InfoNodeType.ResFolder)==InfoNodeType.ResFolder || ntype==InfoNodeType.ResFile)
				return id;
			throw new Exception("Unknown InfoNode type");
		}

		public bool HasID(byte[] id)
		{
			if(id==null || infoID ==null)
				return false;
			if(id.Length!=infoID.Length)
				return false;
			bool flag=true;
			for(int i=0;i<id.Length;i++){
				if(id[i]!=infoID[i]){
					flag=false;
					break;
				}
			}
			if(flag)
				return true;
			return false;
		}

		/// <summary>
		/// Ancestors sort before their descendants. Otherwise both nodes are brought to the same
		/// depth and climbed until they share a parent; siblings of the same type compare by name,
		/// and siblings of different types compare by TypeCardinal.
		/// </summary>
		public int CompareTo(object obj)
		{
			if(this.IsAncestorOf(obj as InfoNode))
				return -1;
			if((obj as InfoNode).IsAncestorOf(this) )
				return 1;
			
			InfoNode node1,node2;
			node1=this;node2=obj as InfoNode;
			if(node1.Level<node2.Level){
				node2=node2.Ancestor(node2.Level-node1.Level);
			}
			if(node1.Level>node2.Level){
				node1=node1.Ancestor(node1.Level-node2.Level);
			};
			while(node1.Parent!=node2.Parent){
				node1=node1.Parent;
				node2=node2.Parent;
			}
			if(node1.nNodeType==node2.NodeType){
				return String.Compare(node1.sName,node2.Name);
			}else if(InfoNode.TypeCardinal(node1.nNodeType)>InfoNode.TypeCardinal(node2.NodeType)){
				return 1;
			}else {
				return -1;
			}
		}

		static private  string Str(string str)
		{
			if(str==null)
				return string.Empty;
			return str;
		}

		/// <summary>
		/// The ID layout is a 2-byte little-endian total length, then the type byte, then the
		/// UTF-16 name. For example, the name "ab" gives 4 + 3 = 7 bytes, starting 07 00 and then
		/// the type. The ID is kept only if the parent has no child with the same ID.
		/// </summary>
		public bool SetID()
		{
			if(sName==null || sName=="")
				return false;
			byte[] bn=System.Text.Encoding.Unicode.GetBytes(sName);
			// The length is stored in two bytes, so names longer than 32766 characters wrap the
			// stored length.
			int len=bn.GetLength(0)+2+1;
			byte[] id=new byte[len];
			id[0]=(byte)len;
			id[1]=(byte)(len>>8);
			id[2]=(byte)nNodeType;
			for(int i=0;i<bn.GetLength(0);i++){
				id[i+3]=Convert.ToByte(bn[i]);
			}
			// When this is a rename or move, a sibling with the same ID makes the call fail and
			// leaves the old ID in place.
			if(infoParent!=null && infoParent[id]!=null)
				return false;
			infoID=new byte[len];
			for(int i=0;i<len;i++){
				infoID[i]=id[i];
			}
			return true;
		}

		public event InfoSpaceEventHandler InfoSpaceEvent{
			add{
				infoSpaceEvent+=value;
			}
			remove{
				infoSpaceEvent-=value;
			}
		}

		protected void FireInfoSpaceEvent(object o, InfoSpaceEventArgs e)
		{
			if(infoSpaceEvent!=null)
				infoSpaceEvent(o,e);	
		}

		public string RelativePath(InfoFolder parent)
		{
			InfoFolder temp=infoParent;
			string str=sName;
			// Stops at parent, leaving it out of the result; if parent is not an ancestor, the
			// walk reaches the top and gives the same string as FilePath.
			while(temp!=parent && temp!=null){
				str=temp.Name + Path.DirectorySeparatorChar + str;
				temp=temp.Parent;
			}
			return str;
		}


		/// <summary>
		/// move to a infofolder
		/// </summary>
		/// <param name="parent"></param>
		/// <returns></returns>
		public InfoNode MoveTo(InfoFolder parent)
		{
			if(this.Parent==parent)
				return this;
			if(parent==null)
				return null;
			// The new parent is set before SetID so the duplicate check runs against the
			// destination folder's children.
			InfoFolder temp=infoParent;
			infoParent=parent;
			if(this.SetID()){
				// temp is null when the node had no parent; a detached node is only added.
				if(temp!=null)
					temp.Remove(this);
				infoParent.Add(this);
				return this ;
			}else{//不能移动，恢复到原来的infoparent
				infoParent=temp;
				return null;
			}
		}
		
		public NodeState State{
			get{
				return state;
			}
			set{
				state=value;
			}
		}

		public bool rename(string newName)
		{
			if(newName.Equals(sName))return false;
			string oldname=sName;
			sName=newName;
			// The old full ID is captured after the name change. Only this node's own segment is
			// recomputed by SetID, so the value still holds the previous ID bytes.
			byte[] oldid=this.FullID ;
			if(this.SetID()){
				this.FireInfoSpaceEvent(this,new RenamedEventArgs(this,oldid,this.FullID));
				return true;
			}else{
				sName=oldname;
				return false;
			}
		}
		#endregion
	}
}
