// Stand-in for Microsoft's CCR runtime (Microsoft.Ccr.Core), which no package registry serves.
// Tasks and the arbiter: only the members that the driver calls. A task runs on the thread that
// waits for it, so the timer's, the pool's and the host's threads can each run one at once.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Microsoft.Ccr.Core
{
    public interface ITask
    {
        /// <summary>
        /// Runs the task and returns once it has finished; an exception inside it reaches the caller.
        /// </summary>
        void Execute();
    }

    /// <summary>
    /// The host makes one and hands it on. Tasks run on the thread that waits for them, so the
    /// queue holds no threads of its own.
    /// </summary>
    public sealed class DispatcherQueue
    {
    }

    /// <summary>
    /// Runs an iterator: each task that it yields completes before the iterator goes on.
    /// </summary>
    public sealed class IterativeTask : ITask
    {
        #region Fields

        private readonly Func<IEnumerator<ITask>> m_handler;

        #endregion

        #region Constructors

        public IterativeTask(Func<IEnumerator<ITask>> handler)
        {
            m_handler = handler;
        }

        #endregion

        #region Methods

        public void Execute()
        {
            // Disposing the iterator runs its finally blocks, also when a step throws
            using (IEnumerator<ITask> steps = m_handler())
            {
                while (steps.MoveNext())
                {
                    steps.Current.Execute();
                }
            }
        }

        #endregion
    }

    public static class Arbiter
    {
        #region Fields

        /// <summary>
        /// Guards every port, so a receiver can wait for the first message on any of its ports.
        /// </summary>
        internal static readonly object SyncRoot = new object();

        #endregion

        #region Methods

        public static void ExecuteToCompletion(DispatcherQueue dispatcherQueue, ITask task)
        {
            task.Execute();
        }

        /// <summary>
        /// Only one-shot receivers are used, so persist is not kept.
        /// </summary>
        public static Receiver<T> Receive<T>(bool persist, Port<T> port, Handler<T> handler)
        {
            return new Receiver<T>(port, handler);
        }

        public static ITask Choice(params ReceiverTask[] receivers)
        {
            return new ChoiceTask(receivers);
        }

        public static ITask Choice<T0, T1>(PortSet<T0, T1> portSet, Handler<T0> handler0, Handler<T1> handler1)
        {
            return Choice(Receive(false, portSet.P0, handler0), Receive(false, portSet.P1, handler1));
        }

        #endregion

        #region ChoiceTask

        /// <summary>
        /// Waits for the first message on any of its receivers' ports and runs only that handler.
        /// </summary>
        private sealed class ChoiceTask : ITask
        {
            private readonly ReceiverTask[] m_receivers;

            public ChoiceTask(ReceiverTask[] receivers)
            {
                m_receivers = receivers;
            }

            public void Execute()
            {
                Handler received = null;
                lock (SyncRoot)
                {
                    while (received == null)
                    {
                        foreach (ReceiverTask receiver in m_receivers)
                        {
                            received = receiver.TryReceive();
                            if (received != null)
                            {
                                break;
                            }
                        }
                        if (received == null)
                        {
                            Monitor.Wait(SyncRoot);
                        }
                    }
                }
                // The handler runs outside the lock, so it may post in turn
                received();
            }
        }

        #endregion
    }
}
