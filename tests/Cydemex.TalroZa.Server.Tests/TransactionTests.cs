/*
 * Tests how DbCoreConnection takes part in an ambient TransactionScope. Work inside one scope
 * shares a single persistent DataConnection, is committed only when the scope completes and is
 * rolled back otherwise. A rollback also undoes schema changes and in-memory record edits. Further
 * tests cover nested Required, RequiresNew and Suppress scopes and a completion handler that
 * throws.
 */
using System;
using System.Data;
using Cydemex.TalroZa.Server.DbCore;
using Cydemex.TalroZa.Server.Transactions;
using Xunit;

namespace Cydemex.TalroZa.Server.Tests
{
    /// <summary>Job 10: transactions.</summary>
    public class TransactionTests
    {
        /// <summary>
        /// Suppress runs the count outside any ambient transaction, so rows that are not yet
        /// committed read as 0.
        /// </summary>
        private static int Count(TestDatabase db)
        {
            using (new TransactionScope(TransactionScopeOption.Suppress))
                return Convert.ToInt32(db.Connection.ExecuteScalar("select count(*) from ITEM", false));
        }

        private static void Insert(TestDatabase db, string name)
        {
            db.Connection.ExecSQL("INSERT INTO ITEM (NAME) VALUES (@N)", false, new DbParam("N", ColumnTypes.DbString, name));
        }

        [Fact]
        public void ACompletedScopeCommitsEverythingOnOneConnection()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                // The recordset is made before the scope opens, yet its Save inside the scope
                // takes part in the same transaction.
                TableRecordset rs = Item.Factory(db.Connection).CreateEmptyRecordset();
                using (TransactionScope scope = new TransactionScope())
                {
                    Insert(db, "a");
                    Insert(db, "b");
                    rs.Add().SetAsString(Item.NAME, "c");
                    rs.Save();
                    // Each request within one scope returns the same DataConnection, which is how
                    // the inserts and the Save share one transaction.
                    Assert.Same(db.Connection.GetPersistentDataConnection(), db.Connection.GetPersistentDataConnection());
                    Assert.Equal(0, Count(db));
                    scope.Complete();
                }
                Assert.Equal(3, Count(db));
                // The saved record comes third after the two plain inserts, so it gets ID 3, and
                // the recordset keeps that key after commit.
                Assert.Equal(3, rs[0].GetAsLong(Item.ID));
            }
        }

        [Fact]
        public void AFailingCompletionHandlerStillCommitsTheRestAndIsReported()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                using (TransactionScope scope = new TransactionScope())
                {
                    // The handler throws only after the commit. Dispose reports it as
                    // TransactionException, but the insert stays committed and Transaction.Current
                    // is cleared.
                    Transaction.Current.TransactionCompleted += (sender, e) => { throw new InvalidOperationException("handler failed"); };
                    Insert(db, "a");
                    scope.Complete();
                    // The exception comes from this explicit Dispose; the using block's own
                    // Dispose afterwards does not throw again.
                    Assert.Throws<TransactionException>(() => scope.Dispose());
                }
                Assert.Null(Transaction.Current);
                Assert.Equal(1, Count(db));
            }
        }

        [Fact]
        public void AScopeLeftWithoutCompleteRollsBack()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                DataConnection shared;
                using (new TransactionScope())
                {
                    Insert(db, "a");
                    shared = db.Connection.GetPersistentDataConnection();
                    Assert.True(shared.IsInTransaction);
                }
                Assert.Equal(0, Count(db));
                // After the rollback, the shared connection's F38EF0A3BBEE4b88B03A638F2D938EE3 is
                // closed, and the next scope gets a different DataConnection.
                Assert.Equal(ConnectionState.Closed, shared.F38EF0A3BBEE4b88B03A638F2D938EE3.State);
                using (new TransactionScope())
                    Assert.NotSame(shared, db.Connection.GetPersistentDataConnection());
            }
        }

        [Fact]
        public void AnInnerScopeThatDoesNotCompleteAbortsTheOuter()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                using (TransactionScope outer = new TransactionScope())
                {
                    Insert(db, "a");
                    // Required joins the outer transaction. Leaving it without Complete aborts the
                    // whole transaction, so outer.Complete throws TransactionAbortedException and
                    // neither row is kept.
                    using (new TransactionScope(TransactionScopeOption.Required))
                        Insert(db, "b");
                    Assert.Throws<TransactionAbortedException>(() => outer.Complete());
                }
                Assert.Equal(0, Count(db));
            }
        }

        [Fact]
        public void RequiresNewCommitsAloneAndSuppressRunsOutside()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                using (new TransactionScope())
                {
                    // RequiresNew commits 'new' on its own, and Suppress writes 'suppressed'
                    // outside any transaction. Only 'outer' is lost when the outer scope ends
                    // without Complete, which leaves 2 rows.
                    using (TransactionScope inner = new TransactionScope(TransactionScopeOption.RequiresNew))
                    {
                        Insert(db, "new");
                        inner.Complete();
                    }
                    using (new TransactionScope(TransactionScopeOption.Suppress))
                    {
                        Assert.Null(Transaction.Current);
                        Insert(db, "suppressed");
                    }
                    Insert(db, "outer");
                    Assert.Equal(TransactionStatus.Active, Transaction.Current.TransactionInformation.Status);
                }
                Assert.Equal(2, Count(db));
                Assert.Equal(0, Convert.ToInt32(db.Connection.ExecuteScalar("select count(*) from ITEM where NAME = 'outer'", false)));
            }
        }

        [Fact]
        public void RecordsGetTheirValuesBackWhenTheScopeAborts()
        {
            using (var db = new TestDatabase(Item.Create))
            {
                Item.Insert(db.Connection, "a", 1, "b", 2);
                TableRecordset rs = Item.Factory(db.Connection).LoadRecordset("", "ID");
                using (new TransactionScope())
                {
                    // Everything done in the aborted scope is undone. The edited name, the delete
                    // mark, the added record and the new table all go, and the recordset returns
                    // to its two rows with their old values and flags.
                    rs[0].SetAsString(Item.NAME, "changed");
                    rs[1].Delete(false);
                    rs.Add();
                    db.Connection.ExecSQL("CREATE TABLE NEWT (A int)", false);
                    // Inside the scope, GetTableInfo still returns null for NEWT even though its
                    // CREATE TABLE has run.
                    Assert.Null(db.Connection.GetTableInfo("NEWT"));
                }
                Assert.Null(db.Connection.GetTableInfo("NEWT"));
                Assert.Equal(2, rs.Count);
                Assert.Equal("a", rs[0].GetAsString(Item.NAME));
                Assert.False(rs[0].IsChanged);
                Assert.False(rs[1].IsDeleted);

                // When the scope completes, the unsaved edits stay in memory: the added record
                // remains and rs[0] still counts as changed.
                using (TransactionScope scope = new TransactionScope())
                {
                    rs[0].SetAsString(Item.NAME, "kept");
                    rs.Add();
                    scope.Complete();
                }
                Assert.Equal(3, rs.Count);
                Assert.Equal("kept", rs[0].GetAsString(Item.NAME));
                Assert.True(rs[0].IsChanged);
            }
        }
    }
}
