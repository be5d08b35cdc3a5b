using Cydemex.TalroZa.Server.Transactions;

namespace Cydemex.TalroZa.Server.Transactions
{
	/// <summary>
	/// Members are numbered implicitly from 0, so their order sets their values.
	/// </summary>
	public enum TransactionSensitiveCopyMethod { Copy, Clone, DeepCopy, RestoreNull }

	// 	Interface för att definiera djupkopiering
	public interface IDeepCopyable
	{
		// Should return a deep copy of this
		object DeepCopy();
	}

}
