/*
 * Keeps one process-wide stack of cleanup handlers that run when the current AppDomain unloads or
 * the process exits. The static constructor creates the lock and the single instance, whose
 * constructor hooks one callback to both events. AddHandler pushes handlers under that lock, and
 * the callback walks and invokes them under the same lock. Because a Stack enumerates from the
 * top, handlers run in reverse order of registration.
 */
using System;
using System.Threading;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using System.Collections;

namespace RuntimeSupport
{
    [Serializable]
    internal class OpenMPWithMultipleAppdomainsException : Exception
    {
        /// <summary>
        /// Serialization constructor, needed so the exception can be rebuilt from serialized data.
        /// </summary>
        protected OpenMPWithMultipleAppdomainsException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }

        public OpenMPWithMultipleAppdomainsException() {}
    }

    internal class ModuleUninitializer : Stack
    {
        /// <summary>
        /// Guards the stack so registration and unload never touch it at the same time.
        /// </summary>
        static object @lock;

        internal static ModuleUninitializer _ModuleUninitializer;

        [System.Security.SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            // The constrained region makes the finally block run reliably, so the lock is released
            // even under asynchronous aborts.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                // Prepares the handler ahead of time so it can run during unload without needing
                // compilation then.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [System.Security.SecurityCritical]
        static ModuleUninitializer()
        {
            @lock = new object();
            // The lock is assigned first so it already exists when anything calls AddHandler on
            // the new instance.
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [System.Security.SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler eventHandler = SingletonDomainUnload;

            AppDomain.CurrentDomain.DomainUnload += eventHandler;
            // Both events route to one method, so the handlers run whether the domain unloads or
            // the whole process exits.
            AppDomain.CurrentDomain.ProcessExit += eventHandler;
        }

        [System.Security.SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(Object source, EventArgs arguments)
        {
            bool lockTaken = false;

            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                // The last pushed handler runs first; an exception from one stops the rest, while
                // finally still releases the lock.
                foreach (EventHandler handler in this)
                    handler(source, arguments);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }
    }
}
