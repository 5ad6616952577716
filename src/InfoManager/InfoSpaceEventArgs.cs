/*
 * Event argument types pair an object with an InfoEventType. The rename variant also carries its
 * own copies of the old and new ID bytes, and the verb variant always reports InfoItemDataUpdated.
 */
namespace ValleTra.InfoManager
{
	using System;

	public class InfoSpaceEventArgs : EventArgs
	{
		public readonly object o;
		public readonly InfoEventType eID;

		public InfoSpaceEventArgs(object o,InfoEventType eID)
		{
			this.eID=eID;
			this.o = o;
		}
	}

	class RenamedEventArgs:InfoSpaceEventArgs
	{
		public readonly byte[] oldID,newID;
		public RenamedEventArgs(object o,byte[] oldID, byte[] newID):base(o,InfoEventType.InfoNodeNameChanged)
		{
			// Each ID is copied into a new array, so later changes to the caller's arrays do not
			// show through oldID or newID.
			int len=oldID.GetLength(0);
            this.oldID=new byte[len];
            System.Array.Copy(oldID,0,this.oldID,0,len);

            len=newID.GetLength(0);
			this.newID=new byte[len];
			System.Array.Copy(newID,0,this.newID,0,len);
		}
	}

	class DoVerbEventArgs:InfoSpaceEventArgs
	{
		public DoVerbEventArgs(object o):base(o,InfoEventType.InfoItemDataUpdated)
		{
			
		}
	}
}
