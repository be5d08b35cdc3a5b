/*
 * Abstract reader that hands out a binary value in chunks and reports its size.
 */
namespace Cydemex.TalroZa.Server.DbCore
{
	public abstract class DbCoreBlobReader
	{
		public abstract byte[] GetChunk(int Len);
		public abstract int GetCount();
	}
}
