/*
 * Transaction states; TransactionWatcher treats any state but Committed as aborted.
 */
namespace Cydemex.TalroZa.Server.Transactions
{
	public enum TransactionStatus{ Aborted, Active, Committed }
}
