/*
 * Holds what the driver learns about a unit on connecting: its identity strings, its network
 * adapters and its video ports. Every setter is internal, so the driver assembly fills these
 * objects and the host only reads them. Each VideoPort keeps the dispatcher queue given to its
 * constructor, so that assigning TcpPort can build a LiveVideoController bound to that port and
 * queue.
 */
using Microsoft.Ccr.Core;
using GarvoNo.Sdk.Live;

namespace GarvoNo
{
    /// <summary>
    /// The capabilities that a unit reports when the driver connects.
    /// </summary>
    public class UnitConfiguration
    {
        #region Public Properties

        public string ModelName { get; internal set; }

        public string SerialNumber { get; internal set; }

        public string SoftwareVersion { get; internal set; }

        public NetworkAdapter[] NetworkAdapters { get; internal set; }

        public VideoPort[] VideoPorts { get; internal set; }

        #endregion

        #region NetworkAdapter

        public class NetworkAdapter
        {
            public string IpAddress { get; internal set; }

            public string DefaultGateway { get; internal set; }

            public string SubnetMask { get; internal set; }

            public string Name { get; internal set; }

            public string MacAddress { get; internal set; }
        }

        #endregion

        #region VideoPort

        public class VideoPort
        {
            private readonly DispatcherQueue m_dispatcherQueue;
            private int m_tcpPort;

            /// <summary>
            /// The constructor is internal because a port needs the driver's dispatcher queue, so
            /// host code cannot create ports itself.
            /// </summary>
            internal VideoPort(DispatcherQueue dispatcherQueue)
            {
                m_dispatcherQueue = dispatcherQueue;
            }

            public int InputId { get; internal set; }

            public bool ActiveInput { get; internal set; }

            public bool Enabled { get; internal set; }

            public bool IsInput { get; internal set; }

            public bool IsOutput { get; internal set; }

            public int Bandwidth { get; internal set; }

            public string ImageSize { get; internal set; }

            public string Name { get; internal set; }

            public int PortNumber { get; internal set; }

            public int SlotNumber { get; internal set; }

            public int Status { get; internal set; }

            public string Format { get; internal set; }

            /// <summary>
            /// The port's control port; setting it creates the port's live video controller on it.
            /// </summary>
            public int TcpPort
            {
                get { return m_tcpPort; }
                // Each assignment replaces the controller with a new one named after InputId.
                // InputId must therefore be set first, or the name carries its earlier value (0 by
                // default).
                internal set
                {
                    m_tcpPort = value;
                    LiveVideoController = new LiveVideoController("LiveVideoController " + InputId, value, m_dispatcherQueue);
                }
            }

            /// <summary>
            /// Stays null until TcpPort has been assigned.
            /// </summary>
            internal LiveVideoController LiveVideoController { get; private set; }
        }

        #endregion
    }
}
