/*
 * Collects chunks into a buffer of fixed size, then stores that buffer in one binary column of a
 * record and saves the record.
 */
using System;

namespace Cydemex.TalroZa.Server.DbCore
{
	public class DbCoreBlobWriterBuffered : DbCoreBlobWriter
	{
		private byte[] _Buffer;
		private int _Pointer;
		private DbRecord _Record;
		private int _Index;

		public DbCoreBlobWriterBuffered(DbRecord rec, int Index, int FileSize)
		{
			_Record = rec;
			_Index = Index;
			_Buffer = new byte[FileSize];
			_Pointer = 0;
		}

		public override void AppendChunk(byte[] Data)
		{
			int Len = Data.Length;

			// Bytes beyond FileSize are dropped without any error.
			if (_Buffer.Length - _Pointer < Len)
				Len = _Buffer.Length - _Pointer;

			if (Len > 0)
			{
				Array.Copy(Data, 0, _Buffer, _Pointer, Len);
				_Pointer += Len;
			}
		}

		public override void Save()
		{
			// The whole buffer is stored, so any tail that was never filled stays zero.
			_Record.SetAsBinary(_Index, _Buffer);
			_Record.Save();
			_Buffer = null;
		}
	}
}
