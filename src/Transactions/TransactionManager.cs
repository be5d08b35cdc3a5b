/*
 * Keeps a stack of transaction scopes for each thread and decides which transaction each scope
 * runs in. AddScope pushes a new entry or joins the top one, depending on the scope option, and
 * Transaction.Current reads the top entry. The exit methods remove a scope from the top entry,
 * abort or commit its transaction, and pop the entry once no scope holds it. Scopes must exit on
 * the thread that opened them while their entry is on top.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
namespace Cydemex.TalroZa.Server.Transactions
{
	/// <summary>
	/// status på ett transaktionsobjekt
	/// </summary>
	public class TransactionInformation
	{
		private TransactionStatus status;
		private string localIdentifer;
		public string LocalIdentifier
		{
			get
			{
				return localIdentifer;
			}
		}
		public TransactionStatus Status
		{
			get
			{
				return status;
			}
			internal set
			{
				status = value;
			}
		}

		internal TransactionInformation(string localIdentifier)
		{
			this.status = TransactionStatus.Active;
			this.localIdentifer = localIdentifier;
		}
	}
	public class TransactionManager
	{
		private class StackObject
		{
			public Transaction transaction;
			/// <summary>
			/// Used as a set of the scopes sharing this entry: every value is null and only the
			/// keys count.
			/// </summary>
			public Dictionary<TransactionScope, object> transactionScopes;

			public StackObject(Transaction transaction)
			{
				this.transaction = transaction;
				transactionScopes = new Dictionary<TransactionScope, object>();
			}

			public StackObject(Transaction transaction, TransactionScope transactionScope)
				: this(transaction)
			{
				transactionScopes[transactionScope] = null;
			}



			public void AddTransScope(TransactionScope ts)
			{
				transactionScopes[ts] = null;
			}

			public bool ExitTransScopeRollback(TransactionScope ts)
			{
				// Any scope that rolls back aborts the shared transaction at once, even while
				// other scopes still hold the entry, which stays until the last of them exits.
				if (transaction != null) transaction.Aborted();
				transactionScopes.Remove(ts);
				return transactionScopes.Count == 0;
			}
			public bool ExitTransScopeCommit(TransactionScope ts)
			{
				transactionScopes.Remove(ts);
				bool removeFromStack = transactionScopes.Count == 0;
				// Only the last scope to leave commits, so two Required scopes sharing one entry
				// commit once, when the second of them exits.
				if (removeFromStack)
				{
					if (transaction != null)
						transaction.Commit();
				}
				return removeFromStack;
			}

		}

		/// <summary>
		/// ThreadStatic gives each thread its own manager, created on first use by GetManager, so
		/// scopes never see another thread's stack.
		/// </summary>
		[ThreadStatic]
		static TransactionManager transactionManager = null;

		Stack<StackObject> transactionStack;
		/// <summary>
		/// Objektets identitet
		/// </summary>
		string localIdentifier = Guid.NewGuid().ToString();
		/// <summary>
		/// Objektets identitet
		/// </summary>
		public string LocalIdentifier
		{
			get
			{
				return localIdentifier;
			}
		}
		/// <summary>
		/// Konstruktor
		/// </summary>
		private TransactionManager()
		{
			transactionStack = new Stack<StackObject>();
		}

		/// <summary>
		/// Returnerar enda instansen per tråd av denna klass
		/// </summary>
		private static TransactionManager GetManager()
		{
			if (transactionManager == null)
				transactionManager = new TransactionManager();

			return transactionManager;

		}
		/// <summary>
		/// Returnera unik identitet ur egen generator
		/// </summary>
		private string GetLocalIdentifier()
		{
			// Manager id plus the depth the new entry will have, so with two entries on the stack
			// the new transaction gets the id followed by ":3". Entries on the stack at the same
			// time never share one, but a number can recur after a pop.
			return LocalIdentifier + ":" + (transactionStack.Count + 1).ToString();
		}
		/// <summary>
		/// Lägg till en transaktion i stacken och hur den skall hanteras.
		/// </summary>
		private void PushScope(TransactionScope transactionScope)
		{
			switch (transactionScope.ScopeOption)
			{
			case TransactionScopeOption.Required:
				StackObject so = CurrentScope();
				// Required joins the top transaction when there is one; on an empty stack or under
				// a Suppress entry it starts a new one.
				if (so == null || so.transaction == null)
				{
					transactionStack.Push(new StackObject(new Transaction(GetLocalIdentifier()), transactionScope));
				}
				else
					so.AddTransScope(transactionScope);
				break;
			case TransactionScopeOption.RequiresNew:
				transactionStack.Push(new StackObject(new Transaction(GetLocalIdentifier()), transactionScope));
				break;
			case TransactionScopeOption.Suppress:
				// A null transaction makes Transaction.Current return null until this scope exits.
				transactionStack.Push(new StackObject(null, transactionScope));
				break;
			}

		}

		private StackObject CurrentScope()
		{
			if (transactionStack.Count == 0)
				return null;
			else
				return transactionStack.Peek();
		}

		private void ExitScopeRollback(TransactionScope transactionScope)
		{
			// The exiting scope must belong to the top entry; on an empty stack so is null.
			StackObject so = CurrentScope();
			if (so.ExitTransScopeRollback(transactionScope))
				transactionStack.Pop();
		}

		private void ExitScopeCommit(TransactionScope transactionScope)
		{
			StackObject so = CurrentScope();
			try
			{
				if (so.ExitTransScopeCommit(transactionScope))
					transactionStack.Pop();
			}
			catch
			{
				// Only the last scope commits, so a failed commit has ended the transaction too.
				transactionStack.Pop();
				throw;
			}
		}
		static internal void AddScope(TransactionScope transactionScope)
		{
			GetManager().PushScope(transactionScope);
		}

		static internal Transaction GetCurrentTransaction()
		{
			StackObject transactionStackTop = GetManager().CurrentScope();
			return transactionStackTop == null ? null : transactionStackTop.transaction;
		}

		static internal void ExitCurrentTransactionScopeRollback(TransactionScope transactionScope)
		{
			GetManager().ExitScopeRollback(transactionScope);
		}

		static internal void ExitCurrentTransactionScopeCommit(TransactionScope transactionScope)
		{
			GetManager().ExitScopeCommit(transactionScope);
		}
	}

	/// <summary>
	/// Marks fields only, and with no argument the copy method is Copy. FieldAttrCache finds these
	/// fields by reflection, and TransactionScopedObject saves their values when an object joins a
	/// transaction.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
    public sealed class TransactionSensitiveAttribute : Attribute
    {
        private TransactionSensitiveCopyMethod copyMethod;

        public TransactionSensitiveCopyMethod CopyMethod
        {
            get
            {
                return copyMethod;
            }

            set
            {
                copyMethod = value;
            }
        }

		public TransactionSensitiveAttribute(TransactionSensitiveCopyMethod copyMethod)
		{
			this.copyMethod = copyMethod;
		}
		public TransactionSensitiveAttribute() : this(TransactionSensitiveCopyMethod.Copy)
		{
		}
    }
}
