/*
 * Abstract writer that collects a binary value chunk by chunk, then stores it.
 */
namespace Cydemex.TalroZa.Server.DbCore
{
	public abstract class DbCoreBlobWriter
	{
		public abstract void AppendChunk(byte[] Data);
		public abstract void Save();
	}
}
