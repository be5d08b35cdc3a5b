/*
 * Gives an object a transaction sensitivity level, Full unless a subclass passes another, and a
 * transaction node. CheckTransaction passes the requested level, the object, its own level and the
 * node by reference to TransScopeExecuter.prepareTransScope. A commit later clears the node, and
 * an abort discards it, both through TransScopeExecuter.
 */
namespace Cydemex.TalroZa.Server.Transactions
{
  public class TransactionalObject : ITransactionListener
  {

    private TransactionScopedObject m_TransactionNode;
    private TransactionLevel m_SensitiveLevel;

    protected TransactionalObject(TransactionLevel transactionSensitiveLevel)
    {
      m_SensitiveLevel = transactionSensitiveLevel;
    }

    protected TransactionalObject()
      : this(TransactionLevel.Full)
    {
      ;
    }

    protected void CheckTransaction(TransactionLevel transactionSensitiveLevel)
    {
      TransScopeExecuter.prepareTransScope(transactionSensitiveLevel, this, m_SensitiveLevel, ref m_TransactionNode);
    }

    protected void CheckTransaction()
    {
      CheckTransaction(TransactionLevel.Full);
    }

    #region ITransactionListener Members

    void ITransactionListener.TransactionCommitted()
    {
      TransScopeExecuter.clearTransScope(ref m_TransactionNode);
    }

    void ITransactionListener.TransactionAborted()
    {
      TransScopeExecuter.discardTransObject(ref m_TransactionNode);
    }

    #endregion

  }
}
