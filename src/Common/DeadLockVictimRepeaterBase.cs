using System;
using System.Data;
using System.Data.Common;

namespace Cydemex.TalroZa.Server.Common
{
    /// <summary>
    /// Shared state of the deadlock victim repeater: DbSqlFacade records here that a command lost
    /// a deadlock (SqlException 1205) or timed out, so that the work can be repeated.
    /// </summary>
    public abstract class DeadLockVictimRepeaterBase
    {
        private static bool m_DeadLockPending;
        private static Exception m_PendingDeadlockException;
        private static string m_StackTrace;

        public static bool DeadLockPending
        {
            get { return m_DeadLockPending; }
            set { m_DeadLockPending = value; }
        }

        public static Exception PendingDeadlockException
        {
            get { return m_PendingDeadlockException; }
            set { m_PendingDeadlockException = value; }
        }

        public static string StackTrace
        {
            get { return m_StackTrace; }
            set { m_StackTrace = value; }
        }

        /// <summary>
        /// Called for every new DataConnection. A connection that starts a new database
        /// transaction starts a new attempt, so an earlier pending deadlock is cleared.
        /// </summary>
        public static void RegisterConnection(DbConnection Connection, IDbTransaction Transaction)
        {
            if (Transaction != null)
            {
                m_DeadLockPending = false;
                m_PendingDeadlockException = null;
            }
        }
    }
}
