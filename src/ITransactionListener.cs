/// <summary>
/// Receives commit or abort notice for a transaction it was enlisted in.
/// </summary>
internal interface ITransactionListener
{
	void TransactionCommitted();
	void TransactionAborted();
}
