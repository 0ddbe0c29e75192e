/*
 * Lets an object report info, warning and error messages through three events, each formatted with
 * String.Format before it is raised. A parent passes a child to RegisterDebugCallbacks, and the
 * child's events are then re-raised through the parent's own events, so messages climb a chain of
 * owners. UnregisterDebugCallbacks removes those links. Once m_isDisposed is set, forwarded
 * messages are dropped, and an exception from a handler is swallowed if disposal happened while it
 * ran. Subclasses implement Dispose(bool) and must set m_isDisposed there.
 */
using System;

using Microsoft.Ccr.Core;

namespace GarvoNo
{
    public abstract class DebugTraceBase : IDisposable
    {
        /// <summary>
        /// Set by the subclass's Dispose(bool); the forwarding methods read it to stop passing
        /// messages on after disposal.
        /// </summary>
        protected bool m_isDisposed;

        public event DebugDelegates.DebugInfoDelegate onDebugInfoEvent;
        public event DebugDelegates.DebugWarningDelegate onDebugWarningEvent;
        public event DebugDelegates.DebugErrorDelegate onDebugErrorEvent;

        protected void FireOnDebugInfo(string message, params object[] args)
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // between the check and the call cannot leave a null to invoke.
            DebugDelegates.DebugInfoDelegate handler = onDebugInfoEvent;
            if (null != handler)
            {
                // The message is a format string, so braces in it must be doubled or match args,
                // or String.Format throws FormatException.
                handler(String.Format(message, args));
            }

        }
        protected void FireOnDebugWarning(string message, params object[] args)
        {
            DebugDelegates.DebugWarningDelegate handler = onDebugWarningEvent;
            if (null != handler)
            {
                handler(String.Format(message, args));
            }
        }
        protected void FireOnDebugError(string message, params object[] args)
        {
            DebugDelegates.DebugErrorDelegate handler = onDebugErrorEvent;
            if (null != handler)
            {
                handler(String.Format(message, args));
            }
        }

        

        protected void onDebugInfoFromMember(string message)
        {
            if (m_isDisposed) return;
            try
            {
                // The child's text is passed as the argument to "{0}", so braces it already
                // contains are not read as placeholders a second time.
                FireOnDebugInfo("{0}", message);
            }
            catch (Exception ex)
            {
                // The handler's exception is dropped only when this object was disposed while the
                // handler ran; otherwise it goes back to the child that raised the event.
                if (!m_isDisposed)
                {
                    throw ex;
                }
            }
        }

        protected void onDebugWarningFromMember(string message)
        {
            if (m_isDisposed) return;
            try
            {
                FireOnDebugWarning("{0}", message);
            }
            catch (Exception ex)
            {
                if (!m_isDisposed)
                {
                    throw ex;
                }
            }
        }

        protected void onDebugErrorFromMember(string message)
        {
            if (m_isDisposed) return;
            try
            {
                FireOnDebugError("{0}", message);
            }
            catch (Exception ex)
            {
                if (!m_isDisposed)
                {
                    throw ex;
                }
            }
        }

        protected void RegisterDebugCallbacks(DebugTraceBase debugTraceBase)
        {
            if (debugTraceBase != null)
            {
                // Each of the child's three events gets one of this object's forwarders, so the
                // child's messages come out of this object's events.
                debugTraceBase.onDebugInfoEvent += new DebugDelegates.DebugInfoDelegate(onDebugInfoFromMember);
                debugTraceBase.onDebugWarningEvent += new DebugDelegates.DebugWarningDelegate(onDebugWarningFromMember);
                debugTraceBase.onDebugErrorEvent += new DebugDelegates.DebugErrorDelegate(onDebugErrorFromMember);
            }
        }

        protected void UnregisterDebugCallbacks(DebugTraceBase debugTraceBase)
        {
            if (debugTraceBase != null)
            {
                // Fresh delegate instances still remove the earlier ones, because delegates
                // compare equal by target and method.
                debugTraceBase.onDebugInfoEvent -= new DebugDelegates.DebugInfoDelegate(onDebugInfoFromMember);
                debugTraceBase.onDebugWarningEvent -= new DebugDelegates.DebugWarningDelegate(onDebugWarningFromMember);
                debugTraceBase.onDebugErrorEvent -= new DebugDelegates.DebugErrorDelegate(onDebugErrorFromMember);
            }
        }

        #region IDisposable

        /// <summary>
        /// disposing is false when called from the finalizer, where other managed objects must not
        /// be touched.
        /// </summary>
        protected abstract void Dispose(bool dispose);

        ~DebugTraceBase()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer has nothing left to do, so it is skipped.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
