/*
 * Three transaction levels, from none through durable-related to full.
 */
namespace Cydemex.TalroZa.Server.Transactions
{
	public enum TransactionLevel
	{
		None = 0,
		DurableRelated = 1,
		Full = 2
	}
}
