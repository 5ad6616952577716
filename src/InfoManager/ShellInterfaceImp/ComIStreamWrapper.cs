/*
 * Exposes a managed Stream to native code as a COM IStream. Reading, writing, seeking, resizing
 * and committing all forward to the wrapped stream. Where COM passes an optional out pointer, the
 * byte count or the new position is written through it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace ValleTra.InfoManager.ShellInterfaceImp
{
	/// <summary>
	/// A .NET stream handed to the shell as a COM IStream.
	/// </summary>
	class ComIStreamWrapper : IStream
	{
		private Stream stream;

		public ComIStreamWrapper(Stream stream)
		{
			this.stream = stream;
		}

		public void Read(byte[] pv, int cb, IntPtr pcbRead)
		{
			int n = stream.Read(pv, 0, cb);
			// COM lets callers pass a null pointer when they don't want the count, so the count is
			// written only when a pointer is given.
			if (pcbRead != IntPtr.Zero)
				Marshal.WriteInt32(pcbRead, n);
		}

		public void Write(byte[] pv, int cb, IntPtr pcbWritten)
		{
			stream.Write(pv, 0, cb);
			if (pcbWritten != IntPtr.Zero)
				Marshal.WriteInt32(pcbWritten, cb);
		}

		public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
		{
			// The cast works because STREAM_SEEK_SET, CUR and END are 0, 1 and 2, the same values
			// as SeekOrigin's Begin, Current and End.
			long pos = stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
			if (plibNewPosition != IntPtr.Zero)
				Marshal.WriteInt64(plibNewPosition, pos);
		}

		public void SetSize(long libNewSize)
		{
			stream.SetLength(libNewSize);
		}

		public void Stat(out STATSTG pstatstg, int grfStatFlag)
		{
			pstatstg = new STATSTG();
			pstatstg.type = 2; // STGTY_STREAM
			pstatstg.cbSize = stream.Length;
		}

		public void Commit(int grfCommitFlags)
		{
			stream.Flush();
		}

		public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
		{
			throw new NotImplementedException();
		}

		public void Revert()
		{
			throw new NotImplementedException();
		}

		public void LockRegion(long libOffset, long cb, int dwLockType)
		{
			throw new NotImplementedException();
		}

		public void UnlockRegion(long libOffset, long cb, int dwLockType)
		{
			throw new NotImplementedException();
		}

		public void Clone(out IStream ppstm)
		{
			throw new NotImplementedException();
		}
	}
}
