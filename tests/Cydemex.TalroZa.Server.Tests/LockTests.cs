/*
 * Tests DbLockBase named locks on one test connection: acquiring, extending and releasing a lock;
 * exclusion between threads; reuse of a held key by a second instance on the same thread; expiry
 * after a timeout; release by a finalizer; and refusal inside a transaction. OrderLock is a
 * minimal subclass that passes a fresh Guid and a fixed number to the base constructor. Contention
 * is checked from a separate thread through TryFromAnotherThread, because a second instance on the
 * owning thread shares the held lock instead of competing for it.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Cydemex.TalroZa.Server.DbCore;
using Cydemex.TalroZa.Server.Transactions;
using Xunit;

namespace Cydemex.TalroZa.Server.Tests
{
    /// <summary>Job 11: database locks.</summary>
    public class LockTests
    {
        /// <summary>The library's callers subclass DbLockBase for each kind of lock.</summary>
        private sealed class OrderLock : DbLockBase
        {
            public OrderLock(DbCoreConnection connection, string key)
                : base(connection, Guid.NewGuid(), key, 7)
            {
            }

            /// <summary>
            /// This overload takes an expiry span; the timeout test uses it to make a lock lapse
            /// after 50 ms.
            /// </summary>
            public OrderLock(DbCoreConnection connection, string key, TimeSpan expires)
                : base(connection, Guid.NewGuid(), key, expires, 7)
            {
            }
        }

        /// <summary>Tries the key from a thread of its own, whose held locks are its own.</summary>
        private static bool TryFromAnotherThread(DbCoreConnection connection, string key)
        {
            // The lambda captures acquired and sets it on the worker thread. Join waits for that
            // thread to finish before the value is returned.
            bool acquired = false;
            // The using block disposes the lock on the worker thread, so a successful try does not
            // leave the key held once the thread ends.
            Thread thread = new Thread(() => { using (OrderLock other = new OrderLock(connection, key)) acquired = other.TryAquireLock(); });
            thread.Start();
            thread.Join();
            return acquired;
        }

        [Fact]
        public void ALockIsTakenExtendedAndReleased()
        {
            using (var db = new TestDatabase())
            {
                OrderLock held = new OrderLock(db.Connection, "order-1");
                held.AquireLock();
                Assert.True(held.HasLock());
                Assert.True(held.IsLocked());
                // TryExtendTimeout succeeds while the lock is held and returns false after it has
                // been released.
                Assert.True(held.TryExtendTimeout(TimeSpan.FromMinutes(5)));
                held.ReleaseLock();
                Assert.False(held.HasLock());
                Assert.False(held.IsLocked());
                Assert.False(held.TryExtendTimeout(TimeSpan.FromMinutes(5)));
            }
        }

        [Fact]
        public void AnotherThreadCannotTakeAHeldKeyUntilItIsReleased()
        {
            using (var db = new TestDatabase())
            {
                OrderLock held = new OrderLock(db.Connection, "order-2");
                Assert.True(held.TryAquireLock());
                // The same key is refused from another thread while it is held, a different key is
                // granted, and after Dispose the first key is free again.
                Assert.False(TryFromAnotherThread(db.Connection, "order-2"));
                Assert.True(TryFromAnotherThread(db.Connection, "order-3"));
                held.Dispose();
                Assert.True(TryFromAnotherThread(db.Connection, "order-2"));
            }
        }

        [Fact]
        public void ASecondInstanceOnTheSameThreadReusesTheHeldLock()
        {
            using (var db = new TestDatabase())
            {
                OrderLock first = new OrderLock(db.Connection, "order-4");
                first.AquireLock();
                OrderLock second = new OrderLock(db.Connection, "order-4");
                // The second AquireLock on the same thread and key returns with the lock held.
                // Disposing that second instance leaves the first still holding, and the key is
                // free only after the first is disposed too.
                second.AquireLock();
                Assert.True(second.HasLock());
                second.Dispose();
                Assert.True(first.HasLock());
                first.Dispose();
                Assert.False(first.IsLocked());
            }
        }

        [Fact]
        public void AnExpiredLockNoLongerHoldsAndTimesOut()
        {
            using (var db = new TestDatabase())
            {
                OrderLock brief = new OrderLock(db.Connection, "order-5", TimeSpan.FromMilliseconds(50));
                brief.AquireLock();
                // Sleeping for twice the 50 ms expiry lets the lock lapse. The instance then
                // reports no lock, a new AquireLock on it throws DbLockTimeoutException, and
                // another thread can take the key.
                Thread.Sleep(100);
                Assert.False(brief.HasLock());
                Assert.False(brief.IsLocked());
                Assert.Throws<DbLockTimeoutException>(() => brief.AquireLock());
                Assert.True(TryFromAnotherThread(db.Connection, "order-5"));
                brief.Dispose();
            }
        }

        /// <summary>
        /// NoInlining keeps the lock instance in this method's own frame. Once the method returns,
        /// no reference is left for the GC to find, and the lock's finalizer can run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void TakeAndForget(DbCoreConnection connection, string key)
        {
            new OrderLock(connection, key).AquireLock();
        }

        [Fact]
        public void ALockNobodyDisposesIsReleasedByItsFinalizer()
        {
            using (var db = new TestDatabase())
            {
                TakeAndForget(db.Connection, "order-7");
                // Collect followed by WaitForPendingFinalizers runs the forgotten lock's finalizer
                // before the key is checked.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                OrderLock next = new OrderLock(db.Connection, "order-7");
                Assert.False(next.IsLocked());
                next.AquireLock();
                Assert.True(next.HasLock());
                next.Dispose();
            }
        }

        [Fact]
        public void ALockCannotBeMadeInsideATransaction()
        {
            // Constructing a lock while a TransactionScope is active is expected to throw
            // TransactionException.
            using (var db = new TestDatabase())
            using (new TransactionScope())
                Assert.Throws<TransactionException>(() => new OrderLock(db.Connection, "order-6"));
        }
    }
}
