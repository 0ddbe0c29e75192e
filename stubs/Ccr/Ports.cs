// Stand-in for Microsoft's CCR runtime (Microsoft.Ccr.Core), which no package registry serves.
// Ports and receivers: only the members that the driver calls. A port keeps what is posted to it
// until a receiver takes it.
using System.Collections.Generic;
using System.Threading;

namespace Microsoft.Ccr.Core
{
    public delegate void Handler();

    public delegate void Handler<T>(T message);

    /// <summary>
    /// The message of an operation that succeeds without a value.
    /// </summary>
    public sealed class EmptyValue
    {
    }

    public class Port<T>
    {
        #region Fields

        private readonly Queue<T> m_messages = new Queue<T>();

        #endregion

        #region Methods

        public void Post(T message)
        {
            lock (Arbiter.SyncRoot)
            {
                m_messages.Enqueue(message);
                // Wakes every receiver that waits, so each one looks at its own ports again
                Monitor.PulseAll(Arbiter.SyncRoot);
            }
        }

        /// <summary>
        /// Called under Arbiter.SyncRoot.
        /// </summary>
        internal bool TryTake(out T message)
        {
            return m_messages.TryDequeue(out message);
        }

        #endregion
    }

    public class PortSet<T0, T1>
    {
        public readonly Port<T0> P0 = new Port<T0>();

        public readonly Port<T1> P1 = new Port<T1>();
    }

    public abstract class ReceiverTask
    {
        /// <summary>
        /// Takes one waiting message, if any, and returns the call that hands it to the handler.
        /// Called under Arbiter.SyncRoot.
        /// </summary>
        internal abstract Handler TryReceive();
    }

    public sealed class Receiver<T> : ReceiverTask
    {
        #region Fields

        private readonly Port<T> m_port;
        private readonly Handler<T> m_handler;

        #endregion

        #region Constructors

        internal Receiver(Port<T> port, Handler<T> handler)
        {
            m_port = port;
            m_handler = handler;
        }

        #endregion

        #region Methods

        internal override Handler TryReceive()
        {
            T message;
            if (!m_port.TryTake(out message))
            {
                return null;
            }
            return () => m_handler(message);
        }

        #endregion
    }
}
