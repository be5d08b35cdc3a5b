/*
 * A scope that registers with the transaction manager when created and, when disposed, exits with
 * commit if Complete was called and with rollback otherwise; the usual pattern is using, work,
 * then Complete.
 */
using System;
using Cydemex.TalroZa.Server.Transactions;
using Cydemex.TalroZa.Server.DbCore;

namespace Cydemex.TalroZa.Server.Transactions
{
	public enum TransactionScopeOption
	{
		Required = 0,
		RequiresNew = 1,
		Suppress = 2
	}
	
	public class TransactionScope : IDisposable
	{
		private TransactionScopeOption m_ScopeOption;
		private bool m_Completed;

        private bool m_Disposed;

        /// <summary>
        /// Vilken option med vilken detta TransactionScope instansierades
        /// </summary>
        internal TransactionScopeOption ScopeOption
        {
            get { return this.m_ScopeOption; }
        }

		public TransactionScope(TransactionScopeOption scopeOption)
		{
			// Create the scope
			this.m_ScopeOption = scopeOption;
			this.m_Completed = false;
            this.m_Disposed = false;
			TransactionManager.AddScope(this);
		}
		
		public TransactionScope() : this(TransactionScopeOption.Required)
		{}
		
		public void Complete()
		{
			// Complete may be called only once per scope; it only records the vote, and the commit
			// happens in Dispose.
			if(this.m_Completed)
				throw new System.InvalidOperationException("A call to Completed() has already been done");
				
            Transaction current = Transaction.Current;
			// An ambient transaction that has already aborted refuses the commit vote.
			if(current != null && current.TransactionInformation.Status == TransactionStatus.Aborted)
				throw new TransactionAbortedException("The transaction has aborted.");

			this.m_Completed = true;
		}

		public void Dispose()
		{
            if (!this.m_Disposed)
            {
                try
                {
                    if (this.m_Completed) 
                        TransactionManager.ExitCurrentTransactionScopeCommit(this);
                    else 
                        TransactionManager.ExitCurrentTransactionScopeRollback(this);
                }
                finally
                {
                    // Set even if the exit throws, so a second Dispose does nothing.
                    this.m_Disposed = true;
                }
            }
		}
    }
}
