namespace Cydemex.TalroZa.Server.Transactions
{
	/// <summary>
	/// Hantering av transaktioner i TransScope. Privat
	/// </summary>
	static class TransScopeExecuter
	{
		/// <summary>
		/// Knyter objektet till aktuell transaktion, eller kontrollerar att det redan är knutet till den
		/// </summary>
		/// <param name="serTransactionLevel">
		/// Transaktionsnivå som jämförs med transactionLevel
		/// </param>
		/// <param name="transObject">
		/// TransObject som skall bli giltig under transaktionen
		/// </param>
		/// <param name="transactionLevel">
		/// Högsta nivå för vilken objektet knyts till transaktionen
		/// </param>
		/// <param name="transScopeObject">
		/// Föregående transaktionsobjekt, null om nytt
		/// </param>
		public static void prepareTransScope(TransactionLevel serTransactionLevel, TransactionalObject transObject,
			TransactionLevel transactionLevel, ref TransactionScopedObject transScopeObject)
		{
			// Objects are bound only when the level passed in does not exceed the object's own
			// level.
			if (serTransactionLevel <= transactionLevel)
			{
				Transaction trans = Transaction.Current;
				// Binding happens once, on first use inside a transaction; later calls only verify
				// it is the same transaction.
				if ((transScopeObject == null) && (trans != null))
				{
					TransactionsUtil.checkSetupTransObject(trans, transObject);
					transScopeObject = new TransactionScopedObject(trans, transObject);
				}
				else
					if (transScopeObject != null)
					{
						transScopeObject.CheckSetup(trans);
					}
			}
		}
		/// <summary>
		/// Rensa ev transaktionsobjekt genom att sätta variabeln i argumentet till null.
		/// </summary>
		public static void clearTransScope(ref TransactionScopedObject transScopeObject)
		{
			transScopeObject = null;
		}

		/// <summary>
		/// Markerade objekt återställs till transaktionsstarten
		/// </summary>
		public static void discardTransObject(ref TransactionScopedObject TransScopeObject)
		{
			if (TransScopeObject != null)
			{
				try
				{
					TransScopeObject.ResetData();
				}
				finally
				{
					// The reference is cleared even if restoring throws, so the object is never
					// restored twice.
					TransScopeObject = null;
				}
			}
		}
	}
}
