/*
 * Keeps a per-thread stack of switches that DbSqlStatement.IsModifyStatement reads: while the top
 * entry is enabled, no statement is classed as modifying. Each instance pushes its entry when it
 * is built and removes it on Dispose, so nested using blocks on one thread restore the outer
 * setting when the inner one ends.
 */
using System;
using System.Collections.Generic;

namespace Cydemex.TalroZa.Server.DbCore
{
    public class ModifyStatementsWithoutLogging : IDisposable
    {
        /// <summary>
        /// ThreadStatic gives each thread its own stack. The field initializer does not run again
        /// for each new thread, so NestedInstancesStack creates the stack lazily on every thread.
        /// </summary>
        [ThreadStatic]
        static Stack<NestedInstance> _nestedInstancesStack = null;

        public ModifyStatementsWithoutLogging(bool enable)
        {
            NestedInstancesStack.Push(new NestedInstance() { Owner = this, Enabled = enable });
        }

        class NestedInstance
        {
            public ModifyStatementsWithoutLogging Owner;
            public bool Enabled;
        }

        /// <summary>
        /// Returns false when this thread has no stack or an empty one.
        /// </summary>
        public static bool ModifyStatementsEnabled
        {
            get
            {   
                bool enabled = false;
                if (_nestedInstancesStack != null && NestedInstancesStack.Count > 0)
                {
                    enabled = NestedInstancesStack.Peek().Enabled;
                }
                return enabled;
            }
        }

        private static Stack<NestedInstance> NestedInstancesStack
        {
            get
            {   
                if (_nestedInstancesStack == null)
                {
                    _nestedInstancesStack = new Stack<NestedInstance>();
                }

                return _nestedInstancesStack;
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            if (_nestedInstancesStack != null && NestedInstancesStack.Count > 0)
            {   
                var current = NestedInstancesStack.Peek();

                // Pops entries until it reaches this instance's own, discarding entries of inner
                // instances left undisposed. If this instance's entry is not on the stack, as
                // after a second Dispose or on another thread, the whole stack is emptied.
                while (current.Owner != this)
                {
                    _nestedInstancesStack.Pop();
                    if (_nestedInstancesStack.Count == 0)
                        break;

                    current = NestedInstancesStack.Peek();
                }

                if (_nestedInstancesStack.Count > 0)
                {
                    _nestedInstancesStack.Pop();
                }
            }
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
