namespace Cydemex.TalroZa.Server.Transactions
{
	/// <summary>
	/// Hjälpfunktioner för transaktionsobjekt
	/// </summary>
	static class TransactionsUtil
	{
		/// <summary>
		/// Anmäler objektet till transaktionen så att det får veta när den genomförs eller avbryts
		/// </summary>
		public static void checkSetupTransObject(Transaction transaction, TransactionalObject transObject)
		{
			TransactionWatcher.EnlistIn(transaction, transObject);
		}
	}
}
