/*
 * A TCP client sends byte commands to a remote unit and reads back ASCII replies, with every
 * network step running as a CCR iterative task on the given dispatcher queue. Connect opens the
 * socket and, if it succeeds, starts a one-shot timer that pings the unit. Each successful ping
 * re-arms the timer. Pings and ordinary commands pass through SendReceiveCommand, which holds the
 * shared lock port so that one write and its read finish before the next begins. The m_disconnect
 * flag is shared by the ping loop and by every non-ping send or receive, and it lets an idle
 * session close itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Ccr.Core;
using UnitDriverBase;
using UnitDriverBase.CCR;
using UnitDriverBase.UnitControlProtocol.Source;
using UnitDriverCommon;
using Handler = Microsoft.Ccr.Core.Handler;

namespace GarvoNo.Sdk
{
    /// <summary>
    /// Implementation of the TCP client for the Protocol API
    /// </summary>
    public class ProtocolClient : DebugTraceBase
    {
        #region constants

        /// <summary>
        /// A reply that fills this many bytes in one read triggers further reads in ReceiveCommand.
        /// </summary>
        private const int ReceptionBufferSize = 10240;
        /// <summary>
        /// Delay in milliseconds before each ping; the timer is re-armed only after a ping
        /// succeeds, so pings never overlap.
        /// </summary>
        private const int PingTimeout = 3000;

        #endregion

        #region properties

        public bool IsConnected
        {
            // False before the first Connect and after Disconnect, because Disconnect closes the
            // client but keeps it.
            get { return (m_tcpClient != null && m_tcpClient.Connected); }
        }
        public string Name { get; private set; }

        public ILockPort LockingPort { get { return m_lockingPort; } }
        /// <summary>
        /// SendReceiveCommand takes this lock, so ping traffic and other commands do not interleave
        /// their writes and reads on the same stream.
        /// </summary>
        private ILockPort m_lockingPort = CcrLock.BuildLockPort();

        #endregion

        #region fields and delegates

        public delegate void ResponseCallback(string s);

        /// <summary>
        /// Runs as a one-shot timer; every Change call uses Timeout.Infinite as the period.
        /// </summary>
        private readonly Timer m_pingTimer;
        /// <summary>
        /// Every receive starts with a read into this buffer, so its contents are valid only up to
        /// the byte count of the latest read.
        /// </summary>
        private readonly byte[] m_receptionBuffer;

        private IPEndPoint m_remoteEndPoint;
        private TcpClient m_tcpClient;
        /// <summary>
        /// Set by StartTimer and cleared by StopTimer; both the timer callback and DoPing check it
        /// before going on.
        /// </summary>
        private bool m_isRunning = false;
        private DispatcherQueue m_dispatcherQueue;

        // Determines if a disconnect was asked.
        private bool m_disconnect = false;
        // Determines if the driver needs to stop its communication when in inactivity.
        private bool m_disconnectOnInactivity = false;

        #endregion

        public ProtocolClient(string name, DispatcherQueue dispatcherQueue, bool disconnectOnInactivity = false)
        {
            Name = name;
            m_disconnectOnInactivity = disconnectOnInactivity;
            m_dispatcherQueue = dispatcherQueue;

            m_receptionBuffer = new byte[ReceptionBufferSize];
            // A timer created without a due time does not fire until StartTimer calls Change.
            m_pingTimer = new Timer(OnPingExpired);
        }

        protected override void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing; the socket and timer are released
            // only when disposing is true.
            if (!m_isDisposed)
            {
                if (disposing)
                {
                    if (m_pingTimer != null)
                        m_pingTimer.Dispose();

                    if (m_tcpClient != null)
                        m_tcpClient.Close();
                }
                m_isDisposed = true;
            }
        }

        #region handling of periodic ping

        /// <summary>
        /// Runs on a thread-pool timer thread and hands the ping over to the dispatcher queue, so
        /// the ping runs as a CCR task like any other command.
        /// </summary>
        private void OnPingExpired(object state)
        {
            if (!m_isRunning || m_isDisposed)
            {
                return;
            }

            Arbiter.ExecuteToCompletion(m_dispatcherQueue,
                new IterativeTask(
                    () => DoPing()
                )
            );
        }

        /// <summary>
        /// Handles inactivity: each ping sets m_disconnect to true, and any non-ping send or
        /// receive clears it. For example, a ping sets the flag, no command follows, and the next
        /// ping about 3 s later still finds it set, so the session closes when
        /// disconnectOnInactivity is enabled.
        /// </summary>
        private IEnumerator<ITask> DoPing()
        {
            var responseMsg = new ResponseMsg();
            responseMsg.ResponseParams = new ResponseParams();
            string pingResponse = null;
            // If the send fails, no reply is read and the callback is never called, so
            // pingResponse stays null and the check below fails.
            yield return new IterativeTask(() => SendReceiveCommand(Protocol.PingCommand,
                                                                    s => pingResponse = s,
                                                                    responseMsg,
                                                                    outputTrace: false,
                                                                    isPing: true));

            if (!m_isRunning)
            {
                // Stop timer if session has been disconnected while pinging.
                yield break;
            }

            if (responseMsg.IsOk() && Protocol.IsPingReply(pingResponse))
            {
                // Start new timer if last ping was successfull.
                m_pingTimer.Change(PingTimeout, Timeout.Infinite);
            }
            else
            {
                // Disconnect stops the timer, so no more pings follow. The inactivity check below
                // still runs.
                Disconnect();
                FireOnDebugWarning("{0} - Ping failed.", Name);
            }

            if (m_disconnectOnInactivity && m_disconnect)
            {
                // Stop communication after ping if not being used anymore.
                Disconnect();
            }
            else
            {
                m_disconnect = true;
            }
        }

        public void StartTimer()
        {
            m_isRunning = true;
            // Fires once after PingTimeout; DoPing schedules each later ping.
            m_pingTimer.Change(PingTimeout, Timeout.Infinite);
        }

        public void StopTimer()
        {
            m_isRunning = false;
            m_pingTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        #endregion

        #region connecting and disconnecting

        /// <summary>
        /// Builds a new TcpClient for every call and clears the inactivity flag. Failures are
        /// written to responseMsg as tcpError, and skipError only suppresses the error trace.
        /// Pinging starts only if responseMsg is still OK afterwards, so a message that already
        /// carries an error also prevents it.
        /// </summary>
        public IEnumerator<ITask> Connect(IPAddress remoteIp, int controlPort, ResponseMsg responseMsg,
                                          bool skipError = false, Double timeoutInSeconds = 120)
        {
            m_disconnect = false;

            m_remoteEndPoint = new IPEndPoint(remoteIp, controlPort);

            FireOnDebugInfo("{0} - Connecting session to {1}:{2}", Name, remoteIp, controlPort);
            m_tcpClient = new TcpClient();
            // With the default of 120 seconds this is 120000 ms. A timeout above about 24.8 days
            // exceeds Int32 and makes Convert.ToInt32 throw OverflowException.
            m_tcpClient.ReceiveTimeout = Convert.ToInt32(TimeSpan.FromSeconds(timeoutInSeconds).TotalMilliseconds);

            Port<EmptyValue> resultOk;
            Port<Exception> resultFailure = new Port<Exception>();
            ApmToCcrAdapters.Connect(m_tcpClient, remoteIp, controlPort,
                out resultOk, resultFailure);

            // Resumes on whichever port is posted first, the success port or the failure port.
            yield return Arbiter.Choice(
                Arbiter.Receive(false, resultOk, emptyValue => { }),
                Arbiter.Receive(false, resultFailure, (exception) =>
                {
                    responseMsg.SetErrorInfo(StatusCode.tcpError, exception.Message);

                    if (!skipError)
                    {
                        FireOnDebugError(exception.Message);
                    }
                })
            );

            if (responseMsg.IsOk())
            {
                StartTimer();
                FireOnDebugInfo("{0} - Session established with {1}:{2}", Name, remoteIp, controlPort);
            }
        }

        public void Disconnect()
        {
            FireOnDebugInfo("{0} - Disconnecting session from {1}", Name, m_remoteEndPoint);

            // Stopping the timer first keeps a pending ping from running against the closed
            // socket.
            StopTimer();

            // The TcpClient object is kept after closing, and IsConnected then reports false.
            // Connect replaces it with a new one. One that lost or never made its connection is
            // closed too.
            if (m_tcpClient != null)
                m_tcpClient.Close();

            FireOnDebugInfo("{0} - Session disconnected", Name);
        }

        #endregion

        #region sending and receiving commands

        /// <summary>
        /// Reads once, then keeps reading while the last read filled the whole buffer and the
        /// stream reports more data. For example, 25000 bytes already waiting arrive as 10240 +
        /// 10240 + 4520. Data that has not arrived yet is not waited for. When not connected, the
        /// callback gets an empty string and responseMsg is left unchanged. Connect must have run
        /// first, because m_tcpClient is used without a null check.
        /// </summary>
        public IEnumerator<ITask> ReceiveCommand(ResponseCallback responseCallback, ResponseMsg responseMsg, bool outputTrace = true, bool isPing = false)
        {
            if (!isPing)
            {
                // Any non-ping traffic counts as activity and keeps the next ping from ending the
                // session.
                m_disconnect = false;
            }

            if (!m_tcpClient.Connected)
            {
                responseCallback(string.Empty);
            }
            else
            {
                NetworkStream stream = m_tcpClient.GetStream();

                int bytesRead = 0;
                PortSet<int, Exception> portSet = ApmToCcrAdapters.Read(stream, m_receptionBuffer, 0, m_receptionBuffer.Length);

                yield return Arbiter.Choice(portSet,
                    (numberOfBytes) => { bytesRead = numberOfBytes; },
                    (exception) =>
                    {
                        responseMsg.SetErrorInfo(StatusCode.tcpError, exception.Message);

                        FireOnDebugError(exception.Message);
                    });


                if (!responseMsg.IsOk())
                {
                    responseCallback(string.Empty);
                }
                else
                {
                    List<byte> bytes = null;
                    int totalBytesRead = bytesRead;
                    // We need t recieve all the bytes, even if next packet will be empty but available
                    // A reply that just fills the buffer has nothing more available
                    if (bytesRead == ReceptionBufferSize && stream.DataAvailable)
                    {
                        bytes = new List<byte>();
                        // The first read filled the buffer exactly, so all of it is kept.
                        bytes.AddRange(m_receptionBuffer);

                        do
                        {
                            byte[] buffer = new byte[ReceptionBufferSize];

                            portSet = ApmToCcrAdapters.Read(stream, buffer, 0, buffer.Length);

                            yield return Arbiter.Choice(portSet,
                                (numberOfBytes) => { bytesRead = numberOfBytes; },
                                (exception) =>
                                {
                                    responseMsg.SetErrorInfo(StatusCode.tcpError, exception.Message);

                                    FireOnDebugError(exception.Message);
                                });

                            if (!responseMsg.IsOk())
                            {
                                responseCallback(string.Empty);
                                yield break;
                            }

                            // Take trims the last chunk, which can be shorter than the buffer.
                            bytes.AddRange(buffer.Take(bytesRead));
                            totalBytesRead += bytesRead;
                        }
                        while (bytesRead == ReceptionBufferSize && stream.DataAvailable);
                    }

                    // A reply that needed only one read is decoded straight from the shared buffer
                    // without copying it.
                    var info = bytes == null ? m_receptionBuffer : bytes.ToArray();

                    // Bytes above 127 decode as '?' with ASCII encoding. totalBytesRead stops the
                    // decode from reaching stale data beyond the reply.
                    var response = Encoding.ASCII.GetString(info, 0, totalBytesRead);

                    if (outputTrace)
                        FireOnDebugInfo("{1} Received: {0}", response, Name);

                    responseCallback(response);
                }
            }
        }

        /// <summary>
        /// Writes the whole array in one operation. When not connected it writes nothing and leaves
        /// responseMsg OK, so SendReceiveCommand still calls ReceiveCommand, which then returns an
        /// empty string.
        /// </summary>
        public IEnumerator<ITask> SendCommand(byte[] commandData, ResponseMsg responseMsg, bool outputTrace = true, bool isPing = false)
        {
            if (!isPing)
            {
                m_disconnect = false;
            }

            // Connect must have run first, because m_tcpClient is used without a null check.
            if (m_tcpClient.Connected)
            {
                if (outputTrace)
                    FireOnDebugInfo("{1} Sending: {0}", Encoding.ASCII.GetString(commandData), Name);

                var stream = m_tcpClient.GetStream();
                
                PortSet<EmptyValue, Exception> result = ApmToCcrAdapters.Write(stream, commandData, 0, commandData.Length);

                yield return Arbiter.Choice(result,
                                            emptyValue => { },
                                            exception =>
                                                {
                                                    // A write failure marks responseMsg with tcpError;
                                                    // this makes SendReceiveCommand skip the read.
                                                    responseMsg.SetErrorInfo(StatusCode.tcpError, exception.Message);

                                                    FireOnDebugError(exception.Message);
                                                });
            }
        }

        /// <summary>
        /// Holds the lock from before the write until the read finishes. The using block releases
        /// the lock when the iterator ends, including the early exit when a read fails.
        /// </summary>
        public IEnumerator<ITask> SendReceiveCommand(byte[] commandData, ResponseCallback responseCallback, ResponseMsg responseMsg, bool outputTrace = true, bool isPing = false)
        {
            CcrLock cLock = new CcrLock(m_lockingPort);
            using (cLock)
            {
                // Suspends until the lock port grants the lock; other SendReceiveCommand calls
                // wait here meanwhile.
                yield return cLock.Lock();
                yield return new IterativeTask(() => SendCommand(commandData, responseMsg, outputTrace, isPing));
                if (responseMsg.IsOk())
                    yield return new IterativeTask(() => ReceiveCommand(responseCallback, responseMsg, outputTrace, isPing));
            }
        }

        #endregion
    }
}
