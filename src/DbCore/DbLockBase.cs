using System.Collections.Generic;
using System;
using Cydemex.TalroZa.Server.Transactions;
using Cydemex.TalroZa.Tools;
using Cydemex.TalroZa.Server.Diagnostics;
using Cydemex.TalroZa.ExtensionMethods;
using System.Threading;

namespace Cydemex.TalroZa.Server.DbCore
{
    /// <summary>
    /// A short-lived lock stored as a row in the database, with a timeout; it must not be created
    /// inside an ambient transaction.
    /// </summary>
    public abstract class DbLockBase : IDisposable
    {
        /// <summary>
        /// Holds the collection of active locks of the current thread. 
        /// Add, Remove and Find methods are multithreaded safe.
        /// </summary>
        [ThreadStatic]
        private static DbLockInstances _CurrentLocks;
        /// <summary>
        /// Per-thread registry of the locks held, keyed by lock key and lock type, so a second
        /// instance with the same key on the same thread can reuse the held lock instead of asking
        /// the database again. It holds its locks weakly, so a lock nobody disposes is still
        /// released by its finalizer and is not reused after that.
        /// </summary>
        protected sealed class DbLockInstances
        {
            private readonly System.Threading.ReaderWriterLockSlim syncLock =
                new System.Threading.ReaderWriterLockSlim(System.Threading.
                                                              LockRecursionPolicy.
                                                              NoRecursion);

            private Dictionary<string, WeakReference> locks =
                new Dictionary<string, WeakReference>();

            public DbLockInstances()
            {
                
            }

            public void Add(DbLockBase dbLock)
            {
                syncLock.EnterWriteLockScope(
                    () =>
                    {
                        var key = ResolveLockKey(dbLock);
                        // The first live lock registered for a key stays; a later instance with
                        // the same key is not stored.
                        if (!locks.ContainsKey(key) || locks[key].Target == null)
                            locks[key] = new WeakReference(dbLock);
                    });
            }

            public void Remove(DbLockBase dbLock)
            {
                syncLock.EnterWriteLockScope(
                    () =>
                    {
                        var key = ResolveLockKey(dbLock);
                        if (locks.ContainsKey(key))
                        {
                            // Only the instance that registered the key may remove it, so disposing
                            // a reusing instance leaves the entry in place.
                            if (locks[key].Target == dbLock)
                            {
                                locks.Remove(key);
                            }
                        }
                    });
            }

            public void Clear()
            {
                syncLock.EnterWriteLockScope(
                    () =>
                    {
                        locks.Clear();
                    });
            }

            public DbLockBase Find(DbLockBase dbLock)
            {
                DbLockBase result = null;
                // The key is built outside the read lock; it only reads the lock's own fields.
                string key = ResolveLockKey(dbLock);

                syncLock.EnterReadLockScope(
                    () =>
                    {
                        if (locks.ContainsKey(key))
                            result = locks[key].Target as DbLockBase;
                    });

                return result;
            }

            public bool IsLockOwner(DbLockBase dbLock)
            {
                DbLockBase registered = Find(dbLock);

                // Returns true when nobody on this thread holds the key, meaning this instance may
                // go to the database itself.
                if (registered == null)
                    return true;

                // False here means another instance on this thread already holds the same key.
                return registered.InternalLockID == dbLock.InternalLockID;
            }

            public static string ResolveLockKey(DbLockBase dbLock)
            {
                // Example: key "Order42" on type "X.MyLock" gives "Order42.X.MyLock".
                return String.Format("{0}.{1}", dbLock.LockKey, dbLock.LockType);
            }
        }
        protected static DbLockInstances CurrentLocks
        {
            get
            {
                // No locking needed: the field is ThreadStatic, so each thread creates its own
                // registry.
                if (_CurrentLocks == null)
                    _CurrentLocks = new DbLockInstances();

                return _CurrentLocks;
            }
        }

        /// <summary>
        /// Values must match the status code returned by spiDbLockAquire.
        /// </summary>
        protected enum DbLockStatus
        {
            /// <summary>
            /// Zero means the lock is held by someone else; the caller may try again.
            /// </summary>
            NotAquired = 0,
            Aquired = 1,
            Timeout = 2,
            NestedTransaction = 3
        }

        static TimeSpan AquirePingIntervalTime = TimeSpan.FromMilliseconds(300.0);
        static TimeSpan MinLockTimeout = TimeSpan.FromMinutes(1.0);
        static TimeSpan MaxLockTimeout = TimeSpan.FromDays(2.0);

        TimeSpan _LockTimeout;
        static TimeSpan DefLockTimeout = TimeSpan.FromMinutes(1.0);

        /// <summary>
        /// Gets the interval waited between consecutive attempts to aquire the lock.
        /// </summary>
        protected virtual TimeSpan AquirePingInterval
        {
            get { return AquirePingIntervalTime; }
        }

        // The registered instance whose lock this one reuses, kept alive as long as this one.
        DbLockBase _ReusedLock;

        Guid _InternalLockID;
        private Guid InternalLockID
        {
            get { return _InternalLockID; }
            set { _InternalLockID = value; }
        }

        bool _isLockRegistered;
        protected bool IsLockRegistered
        {
            get { return _isLockRegistered; }
            set { _isLockRegistered = value; }
        }

        DbCoreConnection _DbCoreConnection;
        private DbCoreConnection DbCoreConnection
        {
            get { return _DbCoreConnection; }
            set { _DbCoreConnection = value; }
        }

        Guid _SessionId;
        private Guid SessionID
        {
            get { return _SessionId; }
            set { _SessionId = value; }
        }

        Guid _LockID;
        protected Guid LockID
        {
            get { return _LockID; }
            private set { _LockID = value; }
        }

        int _LockedBy;
        protected int LockedBy
        {
            get { return _LockedBy; }
            private set { _LockedBy = value; }
        }

        string _LockKey;
        /// <summary>
        /// Gets or sets a string value used to identify the lock. Recommended length of 255 characters.
        /// </summary>
        public string LockKey
        {
            get { return _LockKey; }
            private set { _LockKey = value; }
        }

        string _LockType;
        protected string LockType
        {
            get { return _LockType; }
            private set { _LockType = value; }
        }

        string _LockScopeKey;
        protected string LockScopeKey
        {
            get { return _LockScopeKey; }
            private set { _LockScopeKey = value; }
        }

        /// <summary>
        /// Gets the lock timeout expire time
        /// </summary>
        public virtual TimeSpan LockTimeout
        {
            get { return _LockTimeout; }
            private set { _LockTimeout = value; }
        }

        int _AquiredTries;
        protected int AquiredTries
        {
            get { return _AquiredTries; }
            set { _AquiredTries = value; }
        }

        /// <summary>
        /// Initializes a non persistent instance of the databaselock using the specified current database connection.
        /// </summary>
        /// <param name="connection">A valid open database connection. The connection may not be setup to run inside a transaction-scope.</param>
        private DbLockBase(DbCoreConnection connection)
        {
            // Locks are taken in their own RequiresNew transactions and must be short, so creating
            // one under an ambient transaction is refused.
            if (Transaction.Current != null)
                throw 
                    new TransactionException(
                        string.Format("En instans av {0} får inte förekomma inom en transaktion", GetType().FullName));

            InternalLockID = Guid.NewGuid();
            // SessionID and LockedBy are still unset here because the chained constructor assigns
            // them after this one runs, so the key holds their default values.
            LockScopeKey = Environment.MachineName + "." +
                           AppDomain.CurrentDomain.Id + "." +
                           SessionID + "." +
                           LockedBy + "." +
                           Thread.CurrentThread.GetHashCode();

            DbCoreConnection = connection;
            // Old lock rows are purged once per process, on the first lock created.
            CheckCleanUpOfLockQueue();
        }

        /// <summary>
        /// Initializes a non persistent instance of the database lock using the specified connection and the default lock timeout delay.
        /// </summary>
        /// <param name="connection">A valid open database connection. The connection may not be setup to run inside a transaction-scope.</param>
        /// <param name="sessionID">The sessionID creating the lock</param>
        /// <param name="key">A string key used to determine the lock status. The recommended length is 255 chars.</param>
        /// <param name="activeUserID">Indicates the current user</param>
        public DbLockBase(DbCoreConnection connection,
                            Guid sessionID,
                            string key,
                            int activeUserID)
            : this(connection, sessionID, key, DefLockTimeout, activeUserID)
        {

        }

        /// <summary>
        /// Initializes a non persistent instance of the database lock using the specified connection.
        /// </summary>
        /// <param name="connection">A valid open database connection. The connection may not be setup to run inside a transaction-scope.</param>
        /// <param name="sessionID">The sessionID creating the lock</param>
        /// <param name="key">A string key used to determine the lock status. The recommended length is 255 chars.</param>
        /// <param name="activeUserID">Indicates the current user</param>
        /// <param name="expires">A timespan defining the timeout delay of the lock.</param>
        public DbLockBase(DbCoreConnection connection,
                            Guid sessionID,
                            string key,
                            TimeSpan expires,
                            int activeUserID)
            : this(connection)
        {
            SessionID = sessionID;
            LockID = Guid.NewGuid();
            LockKey = key;
            LockType = this.GetType().ToString();
            LockedBy = activeUserID;
            LockTimeout = expires;
        }


        /// <summary>
        /// Checks if this lock is the current owner of the database lock
        /// </summary>
        /// <returns>true if the lock exists, or false if the lock has passed its timeout limit</returns>
        public bool HasLock()
        {
            return HasLock(LockID.ToString(), LockKey, LockType);
        }

        /// <summary>
        /// Checks if the lock with the specified lock key and type has been obtained.
        /// </summary>
        /// <returns>true if the lock exists, or false if the lock has passed its timeout limit</returns>
        public bool IsLocked()
        {
            // Passing no lock id asks whether any holder has this key and type, not whether this
            // instance holds it.
            return HasLock(null, LockKey, LockType);
        }

        /// <summary>
        /// Checks if the lock with the specified lock id has obtained the lock.
        /// </summary>
        /// <param name="lockId">The lock if to look for</param>
        /// <param name="key">The generic lock key</param>
        /// <param name="type">The type of lock</param>
        /// <returns>true if the lock exists, or false if the lock has passed its timeout limit</returns>
        bool HasLock(string lockId, string key, string type)
        {
            bool lockEstablished = false;

            try
            {
                // RequiresNew so the query neither joins nor is rolled back by a caller's
                // transaction.
                using (TransactionScope ts = new TransactionScope(TransactionScopeOption.RequiresNew))
                {
                    DbParam[] parameters = 
                    {
                        new DbParam("@LOCK_ID", ColumnTypes.DbString, lockId),
                        new DbParam("@LOCK_KEY", ColumnTypes.DbString, key),
                        new DbParam("@LOCK_TYPE", ColumnTypes.DbString, type)
                    };

                    using (DataConnection dc = CreateDataConnection())
                    {
                        DbRecordset rs = dc.GetRecordset(new DbSqlStoredProc("spiDbLockQuery", parameters), false);

                        if(rs != null)
                            lockEstablished = ((rs.Count > 0) && rs[0].GetAsLong(0) == 1);
                    }

                    ts.Complete();
                }
            }
            catch (DbLockTimeoutException)
            {
                lockEstablished = false;
            }
            catch (Exception e)
            {
                // Rethrowing with "throw e" resets the stack trace of the original exception.
                throw e;
            }

            return lockEstablished;
        }

        /// <summary>
        /// Attempts to acquire the lock by trying repeatedly until the lock has been acquired or a timeout exception occours.
        /// </summary>
        public void AquireLock()
        {
            // Loops until acquired; a DbLockTimeoutException or any other failure ends the loop by
            // propagating.
            while (!InternalAquireLock())
            {
                Thread.Sleep(AquirePingInterval);
            }
        }

        /// <summary>
        /// Releases the lock if established
        /// </summary>
        /// <remarks>Note that the resulting lock information is lost and a lock cannot restablish/restore </remarks>
        public void ReleaseLock()
        {
            InternalReleaseLock();
        }

        /// <summary>
        /// Attempts to acquire the lock once. No repeated attempts are made, a lock timeout is returned as false.
        /// </summary>
        /// <returns>true if the lock was acquired, otherwise false</returns>
        public bool TryAquireLock()
        {
            bool lockAcquired = false;
            try
            {
                lockAcquired = InternalAquireLock();
            }
            catch (DbLockTimeoutException)
            {
                lockAcquired = false;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // Any failure or refusal also runs the release, which only acts if the lock got
                // registered.
                if (!lockAcquired)
                    InternalReleaseLock();
            }

            return lockAcquired;
        }

        /// <summary>
        /// Attempts to extend the time before this lock will expire.
        /// </summary>
        /// <param name="timeout">If extended the lock will persist this timeout span amount from now.</param>
        /// <returns>true if the timeout was extended</returns>
        public bool TryExtendTimeout(TimeSpan timeout)
        {
            bool isExtended = false;
            try
            {
                using (TransactionScope ts = new TransactionScope(TransactionScopeOption.RequiresNew))
                {
                    DbParam[] parameters = 
                    {
                        new DbParam("@LOCK_ID", ColumnTypes.DbString, LockID.ToString()),
                        new DbParam("@LOCK_EXPIRES_TIMEOUT", ColumnTypes.DbInteger, timeout.TotalMilliseconds)
                    };
                    using (DataConnection dataConnection = CreateDataConnection())
                    {
                        DbRecordset rs = dataConnection.GetRecordset(new DbSqlStoredProc("spiDbLockExtendTimeout", parameters), false);

                        if (rs != null)
                            isExtended = (rs[0].GetAsLong(0) == 0) ? false : true;
                    }

                    ts.Complete();
                }
            }
            catch
            {
                // Every failure, including an empty recordset, reads as not extended.
                isExtended = false;
            }

            return isExtended;
        }

        /// <summary>
        /// Override this method to provide alternative implementations of how the lock is being acquired. Needs to call base.InternalAquireLock();
        /// </summary>
        /// <returns>True if the database lock request was successfull, otherwise False.</returns>        
        protected virtual bool InternalAquireLock()
        {
            bool wasLockSuccessfull = false;

            try
            {
                /*
                * Check if we already have the lock
                */
                if(!CurrentLocks.IsLockOwner(this))
                {
                    var registered = CurrentLocks.Find(this);

                    // Sharing the LockID means both instances refer to the same database row.
                    LockID = registered.LockID;
                    _ReusedLock = registered;
                    return true;
                }

                /*
                 * Otherwise request the lock from the database.
                 */

                using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.RequiresNew))
                {
                    DbParam[] parameters = 
                    {
                        new DbParam("@LOCK_ID", ColumnTypes.DbString, LockID.ToString()),
                        new DbParam("@LOCK_KEY", ColumnTypes.DbString, LockKey),
                        new DbParam("@LOCK_TYPE", ColumnTypes.DbString, LockType),
                        new DbParam("@LOCK_EXPIRES_TIMEOUT", ColumnTypes.DbInteger, LockTimeout.TotalMilliseconds),
                        new DbParam("@LOCKED_BY_LOP_NR_ANV", ColumnTypes.DbInteger, LockedBy)
                    };

                    using (DataConnection dataConnection = CreateDataConnection())
                    {
                        DbRecordset rs = dataConnection.GetRecordset(new DbSqlStoredProc("spiDbLockAquire", parameters), false);

                        if (rs != null && rs.Count > 0)
                        {
                            var status = (DbLockStatus)rs[0].GetAsLong(0);

                            if (status == DbLockStatus.Timeout)
                            {
                                var ex = new DbLockTimeoutException();

                                Diagnostics.CydemexEventLog.EventLogWriteWarning(ex.Message + "\n\nLåsinfo: " + ToString());

                                // Logged as a warning first so the lock details are kept even if
                                // the caller swallows the exception.
                                throw ex;
                            }
                            else if (status == DbLockStatus.NestedTransaction)
                            {
                                throw new DbLockException(
                                    string.Format("Ett lås har påträffats inuti en annan transaktion vilket inte är tillåtet då ett lås ska tas under kort tid! {0}",
                                        ToString()));
                            }
                            else if (status == DbLockStatus.Aquired)
                            {
                                wasLockSuccessfull = true;
                                CurrentLocks.Add(this);
                            }

                            // Set for every status returned, including NotAquired, so a later
                            // release still runs for this instance.
                            IsLockRegistered = true;
                        }
                    }

                    transactionScope.Complete();
                }

            }
            catch (DbLockTimeoutException tex)
            {
                // Timeouts are passed on as they are, while every other failure is wrapped in
                // DbLockException.
                throw tex;
            }
            catch (Exception ex)
            {
                throw new DbLockException("Ett fel uppstod i samband med databaslås hanteringen.", ex);
            }
            finally
            {
                // Counts every attempt, successful or not; the count shows up in ToString.
                AquiredTries++;
            }

            return wasLockSuccessfull;
        }

        /// <summary>
        /// Releases the lock if established.
        /// </summary>
        /// <remarks>The lock is also released by the finalizer if it has not been released before.</remarks>        
        protected virtual void InternalReleaseLock()
        {
            if (IsLockRegistered)
            {
                bool released = false;

                try
                {
                    // A non-owner on this thread never deletes the row, so only the registering
                    // instance removes it.
                    if (CurrentLocks.IsLockOwner(this))
                    {
                        using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.RequiresNew))
                        {
                            DbParam[] parameters = { new DbParam("@LOCK_ID", ColumnTypes.DbString, LockID.ToString()) };

                            using (DataConnection dataConnection = CreateDataConnection())
                            {
                                dataConnection.ExecSQL(new DbSqlStoredProc("spiDbLockRemove", parameters), true);
                            }

                            transactionScope.Complete();
                        }

                        CurrentLocks.Remove(this);

                        released = true;
                    }
                    else
                    {
                        released = false;
                    }
                }
                catch
                {
                    released = false;
                }
                finally
                {
                    // Stays registered if deletion failed, so Dispose or the finalizer may try
                    // again.
                    IsLockRegistered = !released;
                }
            }
        }

        /// <summary>
        /// Creates a database connection for this instance
        /// </summary>
        protected DataConnection CreateDataConnection()
        {
            // Each lock call opens its own persistent connection rather than using the caller's.
            return DbCoreConnection.GetPersistentDataConnection();
        }

        private static bool _CleanUpLockQueue = false;
        private void CheckCleanUpOfLockQueue()
        {
            if (!_CleanUpLockQueue)
            {
                using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.RequiresNew))
                {
                    using (DataConnection dataConnection = CreateDataConnection())
                    {
                        // TABLOCKX takes an exclusive table lock while deleting rows expired more
                        // than one day ago.
                        dataConnection
                            .ExecSQL(
                                        @"DELETE FROM BA_DB_LOCKS WITH(TABLOCKX) " +
                                        @"WHERE EXPIRES_DATE <= DATEADD(day, -1, getDate());",
                                        true
                        );
                    }
                    transactionScope.Complete();
                }
                // Set only after success; if the purge throws, the next constructed lock retries
                // it.
                _CleanUpLockQueue = true;
            }
        }

       
        public override string ToString()
        {
            // The hash code of the current thread, not of the thread that created the lock.
            return string.Format("ThreadID: {0}, Key: {1}, Id: {2}, AquiredTries: {3}",
                    Thread.CurrentThread.GetHashCode(),
                    LockKey,
                    InternalLockID,
                    AquiredTries);
        }


        public virtual void Dispose()
        {
            InternalReleaseLock();

            // Release has run, so the finalizer is skipped.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Desctructor - releases the lock form the database if possible and assosiated resources
        /// </summary>        
        ~DbLockBase()
        {
            try
            {
                // A finalizer must not throw; also it runs on the finalizer thread, whose
                // ThreadStatic registry differs from the creator's.
                InternalReleaseLock();
            }
            catch{}
        }
    }
}
