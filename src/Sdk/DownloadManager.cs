/*
 * Downloads one recorded time span at a time from a remote unit into a local file. The constructor
 * opens a TCP listener on the first free port at or above the one it is given. Init starts
 * accepting connections and then connects the storage controller. Setup stores the span and ids
 * and queues OnStartTransfer on the thread pool. That method creates the file and asks the storage
 * controller to copy the span to this port, while OnReceiveCompleted writes what arrives until the
 * sender closes. The file is then closed and DownloadCompleted raised, and Close waits for any
 * running transfer before stopping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Microsoft.Ccr.Core;

using GarvoNo.Sdk.Playback;

namespace GarvoNo.Sdk
{
    internal sealed class DownloadManager : DebugTraceBase
    {
        /// <summary>
        /// Shared by all instances and incremented in the constructor, so each manager gets its own
        /// m_id for log messages.
        /// </summary>
        private static int m_counter = 1;

        public const int BaseListeningPort = 57000;
        /// <summary>
        /// A single receive buffer serves every accepted socket; each completed receive writes up
        /// to 50000 bytes of it to the file.
        /// </summary>
        private readonly byte[] m_payloadBuffer = new byte[50000];
        private readonly string m_localInputCachePath;

        private readonly System.Diagnostics.Stopwatch m_stopwatch;

        private readonly Playback.StorageController m_storageController;
        private readonly TcpListener m_tcpListener;
        private DateTime m_endTime;
        private FileStream m_fileStream;

        private int m_id;

        private int m_sequenceId;
        private int m_downloadId;

        private DateTime m_startTime;

        /// <summary>
        /// Signaled while no transfer runs: Setup resets it and OnStartTransfer sets it when done,
        /// which is what Close waits on.
        /// </summary>
        private ManualResetEvent m_downloadInProgress = new ManualResetEvent(true);

        // Set once the unit has closed the data connection of the current transfer, or it failed
        private ManualResetEvent m_transferDone = new ManualResetEvent(true);
        /// <summary>
        /// Set on a socket error and read once m_transferDone is signaled, deciding whether
        /// DownloadCompleted is raised.
        /// </summary>
        private bool m_transferFailed;

        private DispatcherQueue m_dispatcherQueue;

        public event EventHandler<DownloadCompleted> DownloadCompleted;

        /// <summary>
        /// True from Setup until OnStartTransfer finishes; while it is true, further Setup calls
        /// are ignored.
        /// </summary>
        public bool DownloadStarted { get; private set; }

        public TimeSpan Duration
        {
            get { return m_stopwatch.Elapsed; }
        }

        public int Fps { get; private set; }

        public string InputName { get; private set; }

        public int Port { get; private set; }

        public DownloadManager(string downloadLocation, string inputName, int fps, int port, DispatcherQueue dispatcherQueue)
        {
            m_dispatcherQueue = dispatcherQueue;
            m_id = m_counter++;

            // Raised inside the constructor, before any handler can subscribe, so this message
            // reaches no one.
            FireOnDebugInfo("DownloadManager {1} created for location {0}", downloadLocation, m_id);

            InputName = inputName;
            Fps = fps;
            DownloadStarted = false;
            m_stopwatch = new System.Diagnostics.Stopwatch();
            Port = port;

            bool listenerReady = false;
            // Tries ports upward until a Start succeeds, whatever the exception; for example, with
            // 57000 and 57001 taken, Port ends as 57002.
            while (!listenerReady)
            {
                try
                {
                    m_tcpListener = new TcpListener(IPAddress.Any, Port);
                    m_tcpListener.Start();
                    listenerReady = true;
                }
                catch (Exception)
                {
                    Port = Port + 1;
                }
            }

            m_localInputCachePath = downloadLocation;
            m_storageController = new Playback.StorageController(m_dispatcherQueue);
            // Messages from the storage controller are re-raised through this manager's own
            // events.
            RegisterDebugCallbacks(m_storageController);
        }

        #region Members

        /// <summary>
        /// The listener, file and storage controller are released only on an explicit Dispose; from
        /// the finalizer the object is just marked disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!m_isDisposed)
            {
                if (disposing)
                {
                    if (m_stopwatch != null)
                    {
                        m_stopwatch.Stop();
                    }
                    if (m_storageController != null)
                    {
                        UnregisterDebugCallbacks(m_storageController);
                        m_storageController.Dispose();
                    }
                    if (m_tcpListener != null)
                    {
                        m_tcpListener.Stop();
                    }
                    if (m_fileStream != null)
                    {
                        m_fileStream.Dispose();
                    }
                }
                m_isDisposed = true;
            }
        }

        public void OnStartTransfer(object threadContext)
        {
            try
            {
                string localInputNameAndPath = string.Empty;
                string fileName;
                bool downloaded = false;
                try
                {
                    // The name joins the start time, end time and a new GUID. "hh" is the 12-hour
                    // clock, so morning and afternoon times print alike, and the GUID keeps names
                    // unique.
                    fileName = string.Format("{0}__{1}_{2}.wavelet", m_startTime.ToString("yyyyMMdd-hhmmss"), m_endTime.ToString("yyyyMMdd-hhmmss"), Guid.NewGuid());
                    localInputNameAndPath = System.IO.Path.Combine(m_localInputCachePath, fileName);

                    m_fileStream = File.OpenWrite(localInputNameAndPath);

                    FireOnDebugInfo("DownloadManager {3} setup Start={0} End={1} File={2}", m_startTime.ToString("u"), m_endTime.ToString("u"), fileName, m_id);

                    UnitDriverBase.ResponseMsg resultMsg = new UnitDriverBase.ResponseMsg();
                    resultMsg.ResponseParams = new UnitDriverCommon.ResponseParams();

                    string result = null;
                    m_transferFailed = false;
                    // Reset before the copy is requested, so that the end of this transfer's
                    // connection is what signals it.
                    m_transferDone.Reset();
                    // Runs the remote copy on the dispatcher queue and blocks this pool thread
                    // until it finishes; the callback stores the unit's reply text in result.
                    Arbiter.ExecuteToCompletion(m_dispatcherQueue, new IterativeTask(() => m_storageController.RemoteCopy(InputName, m_startTime, m_endTime, Fps, Port, (s) => result = s, resultMsg)));
                    // A reply not starting with OK, or no reply at all, throws here: the wait is
                    // skipped, downloaded stays false and the catch logs the error.
                    Response.Validate(result, "Could not seek sequence at the specified time.");

                    // The unit may answer before its data is all taken in, so the file is closed
                    // only once the data connection has ended
                    m_transferDone.WaitOne();
                    downloaded = !m_transferFailed;
                }
                catch (Exception ex)
                {
                    FireOnDebugError("Error while downloading.  Details: {0}", ex.ToString());
                }
                finally
                {
                    m_stopwatch.Stop();
                    // Signaled even after an error, so Close is not left waiting on a failed
                    // transfer.
                    m_downloadInProgress.Set();
                }
                FireOnDebugInfo("DownloadManager {3} complete Start={0} End={1} File={2}", m_startTime.ToString("u"), m_endTime.ToString("u"), localInputNameAndPath, m_id);

                // On success this runs after the data connection has ended, so no receive is still
                // writing to the stream.
                if (m_fileStream != null)
                {
                    m_fileStream.Dispose();
                    m_fileStream = null;
                }
                DownloadedFile file = new DownloadedFile(localInputNameAndPath, m_startTime, m_endTime);
                
                // Cleared before the event is raised, so a handler can call Setup for the next
                // span.
                DownloadStarted = false;
                var handler = DownloadCompleted;
                // A failed download is not handed on
                if (null != handler && downloaded)
                {
                    handler(this, new DownloadCompleted(file, m_sequenceId, m_downloadId));
                }
            }
            catch (Exception ex)
            {
                FireOnDebugError("Error on OnStartTransfer.  {0}", ex.ToString());
            }
        }

        private void OnReceiveCompleted(IAsyncResult ar)
        {
            try
            {
                var socket = (Socket)ar.AsyncState;
                // EndReceive returns 0 when the sender has shut down its side, which marks the end
                // of the transfer.
                int count = socket.EndReceive(ar);
                if (count > 0)
                {
                    m_fileStream.Write(m_payloadBuffer, 0, count);
                    // The next receive is started from this callback, so one socket's reads happen
                    // one after another and are written in order.
                    socket.BeginReceive(m_payloadBuffer, 0, m_payloadBuffer.Length, System.Net.Sockets.SocketFlags.None, OnReceiveCompleted, socket);
                }
                else
                {
                    socket.Close();
                    m_transferDone.Set();
                }
            }
            catch (Exception ex)
            {
                FireOnDebugError("Error on socket async operation.  {0}", ex.ToString());
                // Marks the download as failed, so OnStartTransfer does not hand on the partial
                // file.
                m_transferFailed = true;
                ((Socket)ar.AsyncState).Close();
                m_transferDone.Set();
            }
        }

        private void OnSocketConnected(IAsyncResult ar)
        {
            try
            {
                var listener = (TcpListener)ar.AsyncState;
                var socket = listener.EndAcceptSocket(ar);
                FireOnDebugInfo("DownloadManager {1} received connection from {0}", socket.RemoteEndPoint.ToString(), m_id);
                socket.BeginReceive(m_payloadBuffer, 0, m_payloadBuffer.Length, System.Net.Sockets.SocketFlags.None, OnReceiveCompleted, socket);
                // Accepts again so a later transfer's connection is also taken; once the listener
                // is stopped, EndAcceptSocket throws, the error is logged, and accepting ends.
                m_tcpListener.BeginAcceptSocket(OnSocketConnected, m_tcpListener);
            }
            catch (Exception ex)
            {
                FireOnDebugError("Error on socket connection.  {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Must run before the first Setup, since connections are only accepted from here on.
        /// </summary>
        public IEnumerator<ITask> Init(string serverAddress, UnitDriverBase.ResponseMsg responseMsg)
        {
            m_tcpListener.BeginAcceptSocket(OnSocketConnected, m_tcpListener);
            yield return new IterativeTask(() => m_storageController.Connect(serverAddress, responseMsg, false, 120));
        }

        public void Close()
        {
            // Waits for any running transfer to finish before the listener and controller are shut
            // down.
            m_downloadInProgress.WaitOne();
            m_tcpListener.Stop();
            m_storageController.Disconnect();
            if (m_fileStream != null)
            {
                m_fileStream.Dispose();
                m_fileStream = null;
            }
        }

        public void Setup(DateTime startTime, DateTime endTime, int sequenceId, int downloadId)
        {
            // A second Setup while a transfer runs is dropped without notice, and its span and ids
            // are lost.
            if (DownloadStarted)
            {
                return;
            }
            DownloadStarted = true;
            m_startTime = startTime;
            m_endTime = endTime;
            m_sequenceId = sequenceId;
            m_downloadId = downloadId;
            // Restart zeroes Elapsed, so Duration measures this transfer alone.
            m_stopwatch.Restart();
            m_downloadInProgress.Reset();
            // Passes this as the state, but OnStartTransfer ignores it and reads the fields set
            // above.
            ThreadPool.QueueUserWorkItem(OnStartTransfer, this);
        }

        #endregion
    }
}
