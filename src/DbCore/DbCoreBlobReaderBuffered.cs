/*
 * Serves chunks of an in-memory byte array and moves a cursor forward on each call. GetCount
 * reports the full array length, not what is left unread.
 */
using System;

namespace Cydemex.TalroZa.Server.DbCore
{
	public class DbCoreBlobReaderBuffered : DbCoreBlobReader
	{
		private byte[] _Buffer;
		private int _Pointer;


		public DbCoreBlobReaderBuffered(byte[] buffer)
		{
			_Buffer = buffer;
			_Pointer = 0;
		}

		public override byte[] GetChunk(int Len)
		{
			if (_Buffer.Length - _Pointer < Len)
				Len = _Buffer.Length - _Pointer;

			// Example: a 10-byte buffer read with Len 4 gives 4, 4 and 2 bytes, then null.
			if (Len <= 0)
				return null;

			byte[] Temp = new byte[Len];
			Array.Copy(_Buffer, _Pointer, Temp, 0, Len);
			_Pointer += Len;

			return Temp;
		}

		public override int GetCount()
		{
			return _Buffer.Length;
		}
	}
}
