/*
 * Relays the outcome of a transaction to the listeners enlisted in it. Each thread keeps one
 * watcher per transaction, created on first enlistment; the watcher subscribes to the completion
 * event, tells every listener whether the transaction committed or aborted, and then removes
 * itself from the thread's map.
 */
using System;
using System.Collections.Generic;
using Cydemex.TalroZa.Server.Transactions;

internal class TransactionWatcher
{
	/// <summary>
	/// Thread-static, so each thread creates its own map lazily and one thread's watchers are
	/// unknown to the others.
	/// </summary>
	[ThreadStatic]
	private static Dictionary<Transaction, TransactionWatcher> s_Watchers;
	/// <summary>
	/// Used as a set, so enlisting the same listener twice still notifies it once.
	/// </summary>
	private Dictionary<ITransactionListener, object> m_Listeners;

	public TransactionWatcher(Transaction transaction)
	{
		this.m_Listeners = new Dictionary<ITransactionListener, object>();
		transaction.TransactionCompleted += new TransactionCompletedEventHandler(this.OnTransactionCompleted);
	}

	private void AddListener(ITransactionListener listener)
	{
		this.m_Listeners[listener] = null;
	}

	private void OnTransactionCompleted(object sender, TransactionEventArgs e)
	{
		try
		{
			// Any status other than Committed is reported as an abort.
			if(e.Transaction.TransactionInformation.Status == TransactionStatus.Committed)
				this.NotifyCommitted();
			else
				this.NotifyAborted();
		}
		finally
		{
			s_Watchers.Remove(e.Transaction);
		}
	}

	private void NotifyCommitted()
	{
		foreach(ITransactionListener listener in this.m_Listeners.Keys)
		{
			// A throwing listener is ignored so the remaining listeners are still notified.
			try
			{
				listener.TransactionCommitted();
			}
			catch
			{
			}
		}
	}

	private void NotifyAborted()
	{
		foreach(ITransactionListener listener in this.m_Listeners.Keys)
		{
			try
			{
				listener.TransactionAborted();
			}
			catch(Exception)
			{
			}
		}
	}

	private static TransactionWatcher GetWatcher(Transaction transaction)
	{
		if(transaction != null)
		{
			if(s_Watchers == null)
				s_Watchers = new Dictionary<Transaction, TransactionWatcher>();
			if(s_Watchers.ContainsKey(transaction))
				return s_Watchers[transaction];
			else
			{
				TransactionWatcher watcher = new TransactionWatcher(transaction);
				s_Watchers[transaction] = watcher;
				return watcher;
			}
		}
		else
			return null;
	}

	private static TransactionWatcher GetCurrentWatcher()
	{
		return GetWatcher(Transaction.Current);
	}

	public static void Enlist(ITransactionListener listener)
	{
		TransactionWatcher watcher = GetCurrentWatcher();
		// With no ambient transaction the listener is not enlisted and is never called.
		if(watcher != null)
			watcher.AddListener(listener);
	}

	public static void EnlistIn(Transaction transaction, ITransactionListener listener)
	{
		TransactionWatcher watcher = GetWatcher(transaction);
		if(watcher != null)
			watcher.AddListener(listener);
	}
}
