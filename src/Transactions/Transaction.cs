/*
 * Defines the transaction object that scopes hand out, its completion event and its exceptions. A
 * Transaction starts Active with Serializable isolation. Commit or Aborted sets its status and
 * then calls every TransactionCompleted handler, such as a DataConnection that commits or rolls
 * back its database transaction depending on that status.
 */
using System;
using System.Data;
namespace Cydemex.TalroZa.Server.Transactions
{
	/// <summary>
	/// Argument till transaktionsavslutande händelse
	/// </summary>
	public class TransactionEventArgs : EventArgs
	{
		Transaction transaction;
		public Transaction Transaction
		{
			get { return transaction; }
		}

		internal TransactionEventArgs(Transaction transaction)
		{
			this.transaction = transaction;
		}
	}

	/// <summary>
	/// Representerar en databastransaktion
	/// </summary>
	public class Transaction
	{
		private IsolationLevel isolationLevel;
		private TransactionInformation transactionInformation;
		public event TransactionCompletedEventHandler TransactionCompleted;


		public TransactionInformation TransactionInformation
		{
			get
			{
				return transactionInformation;
			}
		}
		public IsolationLevel IsolationLevel
		{
			get
			{
				return isolationLevel;
			}
		}

		internal Transaction(string localIdentifier)
		{
			// The field has no setter, so every database transaction begun for this object is
			// Serializable.
			isolationLevel = IsolationLevel.Serializable;
			transactionInformation = new TransactionInformation(localIdentifier);
		}

        /// <summary>
        /// Each scope that rolls back calls this, and so does Commit on an aborted transaction, so
        /// handlers can see Aborted more than once.
        /// </summary>
        internal void Aborted()
        {
            this.TransactionInformation.Status = TransactionStatus.Aborted;
            // A failing handler does not keep the others from rolling back.
            RaiseTransactionCompleted();
        }
		internal void Commit()
		{
            // A transaction already aborted by an inner scope is not committed: its handlers run
            // again with Aborted status and no exception is thrown.
            if (this.TransactionInformation.Status == TransactionStatus.Aborted)
                this.Aborted();
            else
            {
                this.TransactionInformation.Status = TransactionStatus.Committed;
                // The status is Committed before the handlers run and stays so if one fails. With
                // three handlers where the second throws, the third still runs and the second's
                // exception becomes the inner exception.
                Exception failure = RaiseTransactionCompleted();
                if (failure != null)
                    throw new TransactionException("The transaction could not be committed.", failure);
            }
		}

        /// <summary>
        /// Runs every handler, even after one fails, and returns the first failure or null.
        /// </summary>
        private Exception RaiseTransactionCompleted()
        {
            Exception failure = null;
            if (this.TransactionCompleted != null)
            {
                foreach (TransactionCompletedEventHandler handler in this.TransactionCompleted.GetInvocationList())
                {
                    try
                    {
                        handler(this, new TransactionEventArgs(this));
                    }
                    catch (Exception ex)
                    {
                        if (failure == null)
                            failure = ex;
                    }
                }
            }
            return failure;
        }

		/// <summary>
		/// Returnera aktuell transaktion
		/// </summary>
		public static Transaction Current
		{
			get
			{
				// Scoped to the thread: null when no scope is open or the innermost scope
				// suppresses transactions.
				return TransactionManager.GetCurrentTransaction();
			}
		}
	}

	/// <summary>
	/// transaktionsfel
	/// </summary>
	public class TransactionException : System.SystemException
	{
		public TransactionException(string message)
			:base(message)
		{

		}
		public TransactionException()
		{
		}

		public TransactionException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}

	/// <summary>
	/// Transaktionsavbrottsfel
	/// </summary>
	public class TransactionAbortedException : TransactionException
	{
		public TransactionAbortedException(string message) : base(message) { }
		public TransactionAbortedException() { }
		public TransactionAbortedException(string message, Exception innerException) : base(message, innerException) { }
	}
}
