/*
 * Provokes a real deadlock and a real lock timeout on a TestDatabase and checks how the server
 * layer reports them. A TraceListener subclass gathers trace output, so the tests can assert on
 * the messages written for each failure. In the deadlock test, two threads run ReadThenUpdate on
 * the same ITEM row and meet at a Barrier between their read and their update. Each test adds its
 * listener to the global Trace.Listeners and removes it in finally, so later tests never see it.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Cydemex.TalroZa.Server.Common;
using Cydemex.TalroZa.Server.DbCore;
using Cydemex.TalroZa.Server.Transactions;
using Xunit;

namespace Cydemex.TalroZa.Server.Tests
{
    /// <summary>Job 16: deadlock and timeout diagnostics.</summary>
    public class DeadlockTests
    {
        /// <summary>Collects what is written to the event log.</summary>
        private sealed class EventLog : TraceListener
        {
            /// <summary>
            /// Both worker threads may trace at once, so every access locks the builder.
            /// </summary>
            private readonly StringBuilder m_Text = new StringBuilder();
            public string Text { get { lock (m_Text) return m_Text.ToString(); } }
            public override void Write(string message) { lock (m_Text) m_Text.Append(message); }
            public override void WriteLine(string message) { lock (m_Text) m_Text.AppendLine(message); }
        }

        /// <summary>
        /// Returns the SqlException instead of throwing it, so the thread's outcome can be stored
        /// and checked. Null means the update went through and the scope was completed.
        /// </summary>
        private static SqlException ReadThenUpdate(TestDatabase db, Barrier barrier, string name)
        {
            try
            {
                using (TransactionScope scope = new TransactionScope())
                {
                    db.Connection.ExecuteScalar("select NAME from ITEM where ID = 1", false);
                    // Both reads finish before either thread updates. Without the barrier, one
                    // thread could finish alone and no deadlock would arise.
                    barrier.SignalAndWait();
                    db.Connection.ExecSQL("UPDATE ITEM SET NAME = @N WHERE ID = 1", false, new DbParam("N", ColumnTypes.DbString, name));
                    scope.Complete();
                }
                return null;
            }
            catch (SqlException e)
            {
                return e;
            }
        }

        [Fact]
        public void TheLosingTransactionIsTheDeadlockVictim()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                Item.Insert(db.Connection, "a", 1);
                EventLog log = new EventLog();
                Trace.Listeners.Add(log);
                try
                {
                    Barrier barrier = new Barrier(2);
                    SqlException[] results = new SqlException[2];
                    // Each thread writes only its own slot of results, and Join makes the writes
                    // visible before they are read.
                    Thread first = new Thread(() => results[0] = ReadThenUpdate(db, barrier, "first"));
                    Thread second = new Thread(() => results[1] = ReadThenUpdate(db, barrier, "second"));
                    first.Start();
                    second.Start();
                    first.Join();
                    second.Join();
                    SqlException victim = results[0] ?? results[1];
                    Assert.NotNull(victim);
                    // Exactly one thread must fail: at least one by the NotNull above, at most one
                    // here.
                    Assert.True(results[0] == null || results[1] == null);
                    // 1205 is SQL Server's deadlock victim error number.
                    Assert.Equal(1205, victim.Number);
                    // The victim is also recorded in static state on DeadLockVictimRepeaterBase,
                    // and the same exception object must be stored there.
                    Assert.True(DeadLockVictimRepeaterBase.DeadLockPending);
                    Assert.Same(victim, DeadLockVictimRepeaterBase.PendingDeadlockException);
                    Assert.Contains("Deadlock exception", log.Text);
                    string winner = results[0] == null ? "first" : "second";
                    // Only the surviving thread's update is committed, so the row holds its name.
                    Assert.Equal(winner, db.Connection.ExecuteScalar("select NAME from ITEM where ID = 1", false));
                }
                finally
                {
                    Trace.Listeners.Remove(log);
                }
            }
        }

        [Fact]
        public void AWaitLongerThanTheCommandTimeoutIsATimeout()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                Item.Insert(db.Connection, "a", 1);
                // Going by the constructor use in the connect tests, this passes no connect
                // timeout and a command timeout of one second.
                DbCoreConnection impatient = new DbCoreConnection(db.Folder, "db1", "sa", "", null, 1);
                EventLog log = new EventLog();
                Trace.Listeners.Add(log);
                try
                {
                    // The scope is never completed, so the 'locked' update stays uncommitted and
                    // keeps its locks until the scope ends.
                    using (new TransactionScope())
                    {
                        db.Connection.ExecSQL("UPDATE ITEM SET NAME = 'locked'", false);
                        // Suppress takes the impatient commands out of the ambient transaction, so
                        // they wait on its locks instead of sharing them.
                        using (new TransactionScope(TransactionScopeOption.Suppress))
                        {
                            SqlException e = Assert.Throws<SqlException>(() => impatient.ExecSQL("UPDATE ITEM SET NAME = 'waiting'", false));
                            // -2 is the number SqlClient gives a command timeout.
                            Assert.Equal(-2, e.Number);
                            Assert.Throws<SqlException>(() => impatient.ExecuteScalar("UPDATE ITEM SET NAME = 'waiting'", false));
                        }
                    }
                    // Each of the two timed-out calls must log the text once. Two occurrences
                    // split the log into three pieces, so the count minus one gives 2.
                    Assert.Equal(2, log.Text.Split("Timeout inträffade").Length - 1);
                }
                finally
                {
                    Trace.Listeners.Remove(log);
                }
            }
        }
    }
}
