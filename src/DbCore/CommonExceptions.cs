/*
 * Defines a three-level exception hierarchy for the database layer: DbLockTimeoutException derives
 * from DbLockException, which derives from DbCoreException, so catching a base type also catches
 * the derived ones. The protected constructors taking SerializationInfo let these [Serializable]
 * exceptions be rebuilt when they are deserialized.
 */
using System;

namespace Cydemex.TalroZa.Server.DbCore
{
    [Serializable]
    public class DbCoreException : Exception
    {
        public DbCoreException(String message) : base(message) { }
        public DbCoreException(String message,Exception innerException) : base(message,innerException) { }

        protected DbCoreException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class DbLockException : DbCoreException
    {
        public DbLockException(String message) : base(message) { }
        public DbLockException(String message, Exception innerException) : base(message,innerException) { }

        protected DbLockException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class DbLockTimeoutException : DbLockException
    {
        /// <summary>
        /// DbLockBase throws the parameterless form, with this fixed user message, when the lock
        /// procedure reports a timeout status. HasLock and TryAquireLock catch this type and return
        /// false instead of passing it on.
        /// </summary>
        public DbLockTimeoutException() : this("Ett lås har påträffats som har upphört att gälla. Detta kan vara ett resultat av att servern är belastad. Var god försök igen eller prova vid ett senare tillfälle.") { }
        public DbLockTimeoutException(String message) : base(message) { }
        public DbLockTimeoutException(String message, Exception innerException) : base(message,innerException) { }

        protected DbLockTimeoutException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
