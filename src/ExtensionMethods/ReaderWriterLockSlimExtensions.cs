using System;
using System.Threading;

namespace Cydemex.TalroZa.ExtensionMethods
{
    public static class ReaderWriterLockSlimExtensions
    {
        /// <summary>
        /// Runs the action holding the write lock, and releases it even if the action throws.
        /// </summary>
        public static void EnterWriteLockScope(this ReaderWriterLockSlim Lock, Action Action)
        {
            Lock.EnterWriteLock();
            try
            {
                Action();
            }
            finally
            {
                Lock.ExitWriteLock();
            }
        }

        public static void EnterReadLockScope(this ReaderWriterLockSlim Lock, Action Action)
        {
            Lock.EnterReadLock();
            try
            {
                Action();
            }
            finally
            {
                Lock.ExitReadLock();
            }
        }
    }
}
