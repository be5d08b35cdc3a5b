/*
 * Signature of the handler raised when a transaction completes.
 */
namespace Cydemex.TalroZa.Server.Transactions
{
	public delegate void TransactionCompletedEventHandler(object sender, TransactionEventArgs e);
}
