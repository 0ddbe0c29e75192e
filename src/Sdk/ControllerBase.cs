using System;
using System.Collections.Generic;
using System.Net;

using Microsoft.Ccr.Core;
using UnitDriverBase;

namespace GarvoNo.Sdk
{
    /// <summary>
    /// base class that implements all common function to communicate with any server
    /// </summary>
    internal abstract class ControllerBase : DebugTraceBase
    {
        private readonly ProtocolClient m_protocolClient;
        /// <summary>
        /// The port use by this controller
        /// </summary>
        private readonly int m_controlPort;
        /// <summary>
        /// the debuggable name of this object
        /// </summary>
        private readonly string m_name;

        /// <summary>
        /// Gets the protocol client used by this instance
        /// </summary>
        /// <value>
        /// The protocol client.
        /// </value>
        protected ProtocolClient ProtocolClient { get { return m_protocolClient; } }

        /// <summary>
        /// Gets the flag indicating whether we are connected to the camera or not.
        /// </summary>
        /// <value>
        /// True if the driver is connected, false otherwise.
        /// </value>
        public bool IsConnected { get { return m_protocolClient.IsConnected; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="ControllerBase" /> class.
        /// </summary>
        /// <param name="name">The SDK component name to use for debugging.</param>
        /// <param name="controlPort">The control port used bu this sdk component (NG2 or Trinity)</param>
        /// <param name="dispatcherQueue">The dispatcher queue.</param>
        /// <param name="disconnectOnInactivity">If true, the client will automatically get disconnected after some amount of inactivity.</param>
        protected ControllerBase(string name, int controlPort, DispatcherQueue dispatcherQueue, bool disconnectOnInactivity = false)
        {
            m_name = name;
            m_controlPort = controlPort;
            // Create protocol
            m_protocolClient = new ProtocolClient(name, dispatcherQueue, disconnectOnInactivity);
            // Debug callbacks are registered here and removed in Dispose before the client is
            // disposed.
            RegisterDebugCallbacks(m_protocolClient);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing.
            if (!m_isDisposed)
            {
                if (disposing && m_protocolClient != null)
                {
                    UnregisterDebugCallbacks(m_protocolClient);
                    m_protocolClient.Dispose();
                }
                m_isDisposed = true;
            }
        }

        /// <summary>
        /// Called when [connected]. Implementers should call this base method and override it only if they need to do something
        /// specific on connection.
        /// </summary>
        /// <returns>The enumerator used to enumerate the number of steps to carry out the command.</returns>
        protected virtual IEnumerator<ITask> OnConnected(ResponseMsg responseMsg)
        {
            FireOnDebugInfo("Connected");
            yield break;
        }

        /// <summary>
        /// Called when [disconnected]. Implementers should call this base method and override it only if they need to do something
        /// specific on disconnection.
        /// </summary>
        protected virtual void OnDisconnected()
        {
            FireOnDebugInfo("Disconnected");
        }

        /// <summary>
        /// Connects to the server using the specified server and control port.
        /// </summary>
        /// <param name="server">he IP address of the server.</param>
        /// <param name="responseMsg">The response message to use.</param>
        /// <param name="skipError">if set to <c>true</c> the connect call won't raise an error when connect fails.</param>
        /// <param name="timeoutInSeconds">The timeout in seconds.</param>
        /// <returns>The enumerator used to enumerate the number of steps to carry out the command.</returns>
        public IEnumerator<ITask> Connect(string server, ResponseMsg responseMsg, bool skipError = false,
            double timeoutInSeconds = 120.0)
        {
            FireOnDebugInfo("{0}: Connecting to {1}", m_name, server);
            // Parse throws on a host name or malformed address, before any connection attempt.
            IPAddress serverAddress = IPAddress.Parse(server);
            yield return new IterativeTask(() => m_protocolClient.Connect(serverAddress, m_controlPort, responseMsg,
                skipError, timeoutInSeconds));
            // OnConnected runs only on success; with skipError set, a failed connect ends the task
            // without raising.
            if (responseMsg.IsOk())
            {
                FireOnDebugInfo("{0}: Connected to {1}" ,m_name, server);
                // Overrides run inside this iterator, so their steps complete before Connect's
                // task finishes.
                yield return new IterativeTask(() => OnConnected(responseMsg));
            }
        }

        /// <summary>
        /// Disconnects this instance to the server.
        /// </summary>
        public void Disconnect()
        {
            FireOnDebugInfo("{0}: Disconnecting", m_name);
            m_protocolClient.Disconnect();
            FireOnDebugInfo("{0}: Disconnected", m_name);
            // OnDisconnected runs after the client disconnect returns, so overrides see the
            // connection already closed.
            OnDisconnected();
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            // Used as the debug name, combining component name and control port.
            return string.Format("{0} [port:{1}]", m_name, m_controlPort);
        }
    }
}
