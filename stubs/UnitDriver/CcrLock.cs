// Stand-in for the host's driver framework (UnitDriverBase.CCR), which no package registry
// serves: a lock that CCR iterators take by waiting on a port that holds one token.
using System;
using Microsoft.Ccr.Core;

namespace UnitDriverBase.CCR
{
    public interface ILockPort
    {
    }

    public sealed class CcrLock : IDisposable
    {
        #region Fields

        private readonly LockPort m_port;
        private bool m_isHeld;

        #endregion

        #region Constructors

        public CcrLock(ILockPort lockPort)
        {
            m_port = (LockPort)lockPort;
        }

        #endregion

        #region Methods

        public static ILockPort BuildLockPort()
        {
            LockPort port = new LockPort();
            port.Post(new EmptyValue());
            return port;
        }

        /// <summary>
        /// Completes once this lock holds the port's token.
        /// </summary>
        public ITask Lock()
        {
            return Arbiter.Choice(Arbiter.Receive(false, m_port, token => m_isHeld = true));
        }

        /// <summary>
        /// Gives the token back, if this lock took it.
        /// </summary>
        public void Dispose()
        {
            if (m_isHeld)
            {
                m_isHeld = false;
                m_port.Post(new EmptyValue());
            }
        }

        #endregion

        #region LockPort

        private sealed class LockPort : Port<EmptyValue>, ILockPort
        {
        }

        #endregion
    }
}
