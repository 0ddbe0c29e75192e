// Stands in for the video unit: it answers the driver's commands on the unit's ports, from the
// settings file, and prints one line for each command that it handles.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VideoUnit
{
    public sealed class VideoUnitServer : IDisposable
    {
        #region Constants

        private const int SystemPort = 4001;
        private const int StoragePort = 11001;
        private const int PtzBasePort = 8000;
        private const int FrameHeaderSize = 24;
        private const int FrameDataSize = 1000;
        private const int CopyWindDown = 1000;

        #endregion

        #region Fields

        private static readonly DateTime UnitTimeBase = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly UnitSettings m_settings;
        private readonly IPAddress m_address;
        private readonly TextWriter m_log;
        private readonly List<TcpListener> m_listeners = new List<TcpListener>();
        private readonly List<RecordingSettings> m_protections = new List<RecordingSettings>();

        #endregion

        #region Constructors

        public VideoUnitServer(UnitSettings settings, IPAddress address, TextWriter log)
        {
            m_settings = settings;
            m_address = address;
            m_log = TextWriter.Synchronized(log);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Listens on every port of the unit; each connection is served on its own thread.
        /// </summary>
        public void Start()
        {
            Listen(SystemPort, "System", HandleSystem);
            Listen(StoragePort, "Storage", HandleStorage);
            for (int i = 0; i < m_settings.VideoPorts.Count; i++)
            {
                VideoPortSettings port = m_settings.VideoPorts[i];
                Listen(port.TcpPort, "Video " + (i + 1), (connection, command) => HandleVideo(port, connection, command));
                if (port.Ptz)
                {
                    PtzHead head = new PtzHead { Name = "PTZ " + (i + 1) };
                    Listen(PtzBasePort + i + 1, head.Name, (connection, command) => HandlePtz(head, command));
                }
            }
        }

        public void Dispose()
        {
            foreach (TcpListener listener in m_listeners)
            {
                listener.Stop();
            }
        }

        #endregion

        #region Connections

        private void Listen(int port, string name, Func<Connection, Command, string> handler)
        {
            TcpListener listener = new TcpListener(m_address, port);
            listener.Start();
            m_listeners.Add(listener);
            m_log.WriteLine("{0}: listening on {1}:{2}", name, m_address, port);

            StartThread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        StartThread(() => Serve(client, name, handler));
                    }
                }
                catch (Exception exception) when (exception is SocketException || exception is InvalidOperationException)
                {
                    // The listener was stopped, while waiting or before
                }
            });
        }

        /// <summary>
        /// Reads one command per line and writes one reply per command, until the driver closes.
        /// </summary>
        private void Serve(TcpClient client, string name, Func<Connection, Command, string> handler)
        {
            Connection connection = new Connection { Name = name, Address = ((IPEndPoint)client.Client.RemoteEndPoint).Address };
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.ASCII))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string reply = Reply(connection, Command.Parse(line), handler);
                        byte[] bytes = Encoding.ASCII.GetBytes(reply + "\n");
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException || exception is SocketException)
            {
                // The driver dropped the connection
            }
            finally
            {
                connection.Closed.Set();
            }
        }

        private string Reply(Connection connection, Command command, Func<Connection, Command, string> handler)
        {
            if (command.Name == "Ping")
            {
                return Log(connection.Name, "ping answered", "OK Pong");
            }
            try
            {
                return handler(connection, command) ?? Log(connection.Name, "unknown command " + command.Name, "ERROR Unknown command");
            }
            catch (Exception exception)
            {
                return Log(connection.Name, command.Name + " refused: " + exception.Message, "ERROR " + exception.Message);
            }
        }

        private string Log(string name, string action, string reply)
        {
            m_log.WriteLine("{0}: {1}", name, action);
            return reply;
        }

        private static void StartThread(ThreadStart start)
        {
            new Thread(start) { IsBackground = true }.Start();
        }

        #endregion

        #region System port

        private string HandleSystem(Connection connection, Command command)
        {
            switch (command.Name)
            {
                case "GetSystemInfo":
                    return Log(connection.Name, "system info sent", string.Format(
                        "OK szModelName=\"{0}\", szSerialNumber=\"{1}\", szSoftwareRevision=\"{2}\"",
                        m_settings.Model, m_settings.Serial, m_settings.SoftwareRevision));

                case "ReadVideoPortStats":
                    List<string> ports = new List<string> { "nVideoPortCount=" + m_settings.VideoPorts.Count };
                    for (int i = 1; i <= m_settings.VideoPorts.Count; i++)
                    {
                        VideoPortSettings port = m_settings.VideoPorts[i - 1];
                        ports.Add(string.Format(
                            "vpLabel[{0}]=\"{1}\", vpDirection[{0}]=\"{2}\", vpActiveInput[{0}]={3}, vpPortNumber[{0}]={0}, " +
                            "vpImageSize[{0}]=\"{4}\", vpVideoFormat[{0}]=\"{5}\", vpTcpPort[{0}]={6}",
                            i, port.Label, port.Direction, port.Direction == "INPUT" ? 1 : 0, port.ImageSize, port.VideoFormat, port.TcpPort));
                    }
                    return Log(connection.Name, "video port stats sent", "OK " + string.Join(", ", ports));

                case "GetNetworkAdapterInfo":
                    List<string> adapters = new List<string> { "networkAdapterCount=" + m_settings.NetworkAdapters.Count };
                    for (int i = 0; i < m_settings.NetworkAdapters.Count; i++)
                    {
                        AdapterSettings adapter = m_settings.NetworkAdapters[i];
                        adapters.Add(string.Format(
                            "name[{0}]=\"{1}\", ipAddress[{0}]=\"{2}\", subnetMask[{0}]=\"{3}\", gateway[{0}]=\"{4}\", macAddress[{0}]=\"{5}\"",
                            i, adapter.Name, adapter.IpAddress, adapter.SubnetMask, adapter.Gateway, adapter.MacAddress));
                    }
                    return Log(connection.Name, "network adapter info sent", "OK " + string.Join(", ", adapters));
            }
            return null;
        }

        #endregion

        #region Video ports

        private string HandleVideo(VideoPortSettings port, Connection connection, Command command)
        {
            switch (command.Name)
            {
                case "GetParams":
                    string[] size = port.ImageSize.Split('x');
                    int width = int.Parse(size[0]);
                    int height = int.Parse(size[1]);
                    string header = string.Format(
                        "<biSize>40</biSize><biWidth>{0}</biWidth><biHeight>{1}</biHeight><biPlanes>1</biPlanes>" +
                        "<biBitCount>24</biBitCount><biCompression>{2}</biCompression><biSizeImage>{3}</biSizeImage>" +
                        "<biXPelsPerMeter>0</biXPelsPerMeter><biYPelsPerMeter>0</biYPelsPerMeter><biClrUsed>0</biClrUsed><biClrImportant>0</biClrImportant>",
                        width, height, BinaryPrimitives.ReadInt32LittleEndian(Encoding.ASCII.GetBytes(port.VideoFormat.PadRight(4))), width * height * 3);
                    return Log(connection.Name, string.Format("params sent ({0}x{1} {2} at {3} fps)", width, height, port.VideoFormat, port.Fps), string.Format(
                        "OK Fps={0}, VidX={1}, VidY={2}, Compression=\"{3}\", Description=\"<?xml version=\"1.0\"?><BITMAPINFOHEADER>{4}</BITMAPINFOHEADER>\"",
                        port.Fps, width, height, port.VideoFormat, header));

                case "AddUdpClient":
                    IPEndPoint destination = new IPEndPoint(IPAddress.Parse(command.Text("Address")), command.Int("Port"));
                    StartThread(() => SendLiveFrames(port, destination, connection));
                    return Log(connection.Name, string.Format("streaming {0} fps to {1}", port.Fps, destination), string.Format(
                        "OK SessionId={0}, Channel={1}, Type=UDP, IsMaster=1, MaxFrameSize={2}, StreamInfo={3}",
                        destination.Port, port.TcpPort, FrameHeaderSize + FrameDataSize, port.VideoFormat));
            }
            return null;
        }

        /// <summary>
        /// Sends one frame per 1/fps to the destination until the control connection closes.
        /// </summary>
        private void SendLiveFrames(VideoPortSettings port, IPEndPoint destination, Connection connection)
        {
            int sequenceNumber = 1;
            using (UdpClient udpClient = new UdpClient())
            {
                do
                {
                    byte[] frame = Frame(DateTime.UtcNow, sequenceNumber++);
                    udpClient.Send(frame, frame.Length, destination);
                }
                while (!connection.Closed.WaitOne(1000 / port.Fps));
            }
            m_log.WriteLine("{0}: stream to {1} stopped after {2} frames", connection.Name, destination, sequenceNumber - 1);
        }

        #endregion

        #region Storage port

        private string HandleStorage(Connection connection, Command command)
        {
            string source = command.Text("Source");
            switch (command.Name)
            {
                case "QuerySequences":
                    DateTime start = command.Time("Start");
                    DateTime stop = command.Time("Stop");
                    List<RecordingSettings> found = m_settings.Recordings
                        .Where(r => r.Port == source && r.Start < stop && r.End > start)
                        .OrderBy(r => r.Start).ToList();
                    return Log(connection.Name, string.Format("{0} sequences of {1} found", found.Count, source),
                        QueryReply("StorageSearchResultSet", "StartDate", "EndDate", found));

                case "QueryProtection":
                    List<RecordingSettings> protections;
                    lock (m_protections)
                    {
                        protections = m_protections
                            .Where(p => p.Port == source && p.Fps == command.Int("FPS"))
                            .OrderBy(p => p.Start).ToList();
                    }
                    return Log(connection.Name, string.Format("{0} protected ranges of {1} at {2} fps found", protections.Count, source, command.Int("FPS")),
                        QueryReply("ProtectedLog", "ProtectedStartDate", "ProtectedEndDate", protections));

                case "Protect":
                    RecordingSettings range = Range(source, command);
                    if (range.End <= range.Start)
                    {
                        throw new ArgumentException("The range ends before it starts");
                    }
                    lock (m_protections)
                    {
                        m_protections.Add(range);
                    }
                    return Log(connection.Name, "protected " + Describe(range), "OK Protected");

                case "Unprotect":
                    RecordingSettings bounds = Range(source, command);
                    int removed;
                    lock (m_protections)
                    {
                        removed = m_protections.RemoveAll(p => p.Port == bounds.Port && p.Fps == bounds.Fps && p.Start >= bounds.Start && p.End <= bounds.End);
                    }
                    if (removed == 0)
                    {
                        throw new ArgumentException("No protected range in " + Describe(bounds));
                    }
                    return Log(connection.Name, string.Format("unprotected {0} ranges in {1}", removed, Describe(bounds)), "OK Unprotected");

                case "RemoteCopy":
                    return RemoteCopy(connection, source, command);
            }
            return null;
        }

        /// <summary>
        /// Writes the recorded frames that fall inside [Start, Stop) to the requester at the given
        /// port, closes that connection, then replies.
        /// </summary>
        private string RemoteCopy(Connection connection, string source, Command command)
        {
            DateTime start = command.Time("Start");
            DateTime stop = command.Time("Stop");
            int fps = command.Int("FPS");
            int frames = 0;
            using (TcpClient copyClient = new TcpClient())
            {
                copyClient.Connect(connection.Address, command.Int("Port"));
                NetworkStream stream = copyClient.GetStream();
                foreach (RecordingSettings recording in m_settings.Recordings.Where(r => r.Port == source && r.Fps == fps).OrderBy(r => r.Start))
                {
                    for (int index = 0; ; index++)
                    {
                        DateTime time = recording.Start.AddTicks(index * TimeSpan.TicksPerSecond / fps);
                        if (time >= recording.End || time >= stop)
                        {
                            break;
                        }
                        if (time >= start)
                        {
                            byte[] frame = Frame(time, index + 1);
                            stream.Write(frame, 0, frame.Length);
                            frames++;
                        }
                    }
                }
            }
            // A unit answers once its copy job has wound down, by when the requester has taken in
            // the last bytes
            Thread.Sleep(CopyWindDown);
            return Log(connection.Name, string.Format("copied {0} frames of {1} from {2:u} to {3:u} to {4}:{5}",
                frames, source, start, stop, connection.Address, command.Int("Port")), "OK Copied " + frames);
        }

        /// <summary>
        /// Groups of five fields per sequence, then the size entry.
        /// </summary>
        private static string QueryReply(string set, string startField, string endField, List<RecordingSettings> ranges)
        {
            List<string> fields = new List<string>();
            for (int i = 0; i < ranges.Count; i++)
            {
                fields.Add(string.Format(
                    "{0}_{1}_SourceName=\"{2}\", {0}_{1}_{3}={4}, {0}_{1}_{5}={6}, {0}_{1}_FPS={7}, {0}_{1}_DataType=\"Video\"",
                    set, i, ranges[i].Port, startField, ToUnitTime(ranges[i].Start), endField, ToUnitTime(ranges[i].End), ranges[i].Fps));
            }
            fields.Add(string.Format("{0}_{0}__size={1}", set, ranges.Count));
            return "OK " + string.Join(", ", fields);
        }

        /// <summary>
        /// The range of a source at one fps that a protect or unprotect command names.
        /// </summary>
        private static RecordingSettings Range(string source, Command command)
        {
            return new RecordingSettings { Port = source, Fps = command.Int("FPS"), Start = command.Time("Start"), End = command.Time("Stop") };
        }

        private static string Describe(RecordingSettings range)
        {
            return string.Format("{0} at {1} fps from {2:u} to {3:u}", range.Port, range.Fps, range.Start, range.End);
        }

        #endregion

        #region PTZ ports

        private string HandlePtz(PtzHead head, Command command)
        {
            lock (head)
            {
                switch (command.Name)
                {
                    case "PtzMove":
                        head.Pan = command.Int("Pan");
                        head.Tilt = command.Int("Tilt");
                        head.Zoom = command.Int("Zoom");
                        string speeds = string.Format("pan={0} tilt={1} zoom={2}", head.Pan, head.Tilt, head.Zoom);
                        return Log(head.Name, "move " + speeds, "OK " + speeds);

                    case "PtzFocus":
                    case "PtzStopFocus":
                        int focus = command.Name == "PtzFocus" ? command.Int("Speed") : 0;
                        return Log(head.Name, "focus " + focus, "OK focus=" + focus);

                    case "PtzIris":
                    case "PtzStopIris":
                        int iris = command.Name == "PtzIris" ? command.Int("Speed") : 0;
                        return Log(head.Name, "iris " + iris, "OK iris=" + iris);

                    case "PtzHome":
                        head.Pan = head.Tilt = head.Zoom = 0;
                        return Log(head.Name, "home", "OK home");

                    case "PtzSetPreset":
                        head.Presets.Add(command.Int("Preset"));
                        return Log(head.Name, "preset " + command.Int("Preset") + " stored", "OK preset=" + command.Int("Preset"));

                    case "PtzGotoPreset":
                        if (!head.Presets.Contains(command.Int("Preset")))
                        {
                            throw new ArgumentException("Preset " + command.Int("Preset") + " was never set");
                        }
                        return Log(head.Name, "went to preset " + command.Int("Preset"), "OK preset=" + command.Int("Preset"));
                }
            }
            return null;
        }

        #endregion

        #region Frames

        /// <summary>
        /// The 24-byte little-endian header (time in the unit's measure, sequence number, data
        /// size, 8 unused bytes), then the data.
        /// </summary>
        private static byte[] Frame(DateTime time, int sequenceNumber)
        {
            byte[] frame = new byte[FrameHeaderSize + FrameDataSize];
            BinaryPrimitives.WriteInt64LittleEndian(frame.AsSpan(0), ToUnitTime(time));
            BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(8), sequenceNumber);
            BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(12), FrameDataSize);
            for (int i = FrameHeaderSize; i < frame.Length; i++)
            {
                frame[i] = (byte)(sequenceNumber + i);
            }
            return frame;
        }

        /// <summary>
        /// Microseconds since 1601-01-01 UTC.
        /// </summary>
        private static long ToUnitTime(DateTime time)
        {
            return (time.ToUniversalTime() - UnitTimeBase).Ticks / 10;
        }

        #endregion

        #region Nested types

        private sealed class Connection
        {
            public string Name;
            public IPAddress Address;
            public readonly ManualResetEvent Closed = new ManualResetEvent(false);
        }

        private sealed class PtzHead
        {
            public string Name;
            public int Pan;
            public int Tilt;
            public int Zoom;
            public readonly HashSet<int> Presets = new HashSet<int>();
        }

        /// <summary>
        /// One command line: its name, then name=value arguments separated by ", ".
        /// </summary>
        private sealed class Command
        {
            public string Name;
            public readonly Dictionary<string, string> Arguments = new Dictionary<string, string>();

            public static Command Parse(string line)
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, 2);
                Command command = new Command { Name = parts[0] };
                if (parts.Length > 1)
                {
                    foreach (string argument in parts[1].Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] nameValue = argument.Split(new[] { '=' }, 2);
                        command.Arguments[nameValue[0]] = nameValue.Length > 1 ? nameValue[1] : string.Empty;
                    }
                }
                return command;
            }

            public string Text(string name)
            {
                return Arguments[name].Trim('"');
            }

            public int Int(string name)
            {
                return int.Parse(Arguments[name]);
            }

            public DateTime Time(string name)
            {
                return UnitTimeBase.AddTicks(long.Parse(Arguments[name]) * 10);
            }
        }

        #endregion
    }
}
