using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Ccr.Core;
using UnitDriverBase;
using UnitDriverCommon;
using VideoUnit;
using Xunit;

namespace GarvoNo.Tests
{
    /// <summary>
    /// Starts the video unit stand-in once, on 127.0.0.1, for every test of the "VideoUnit"
    /// collection, and keeps the lines that it prints.
    /// </summary>
    public sealed class VideoUnitFixture : IDisposable
    {
        private readonly VideoUnitServer m_server;

        public VideoUnitFixture()
        {
            // Each segment download holds a pool thread until the unit answers, as do the tests'
            // own waits, so the pool needs room for the downloads' socket callbacks
            ThreadPool.SetMinThreads(16, 16);
            Settings = UnitSettings.Load(Path.Combine(AppContext.BaseDirectory, "videounit.json"));
            m_server = new VideoUnitServer(Settings, IPAddress.Loopback, Log);
            m_server.Start();
        }

        public UnitSettings Settings { get; private set; }

        public LineLog Log { get; } = new LineLog();

        public void Dispose()
        {
            m_server.Dispose();
        }
    }

    [CollectionDefinition("VideoUnit")]
    public sealed class VideoUnitCollection : ICollectionFixture<VideoUnitFixture>
    {
    }

    /// <summary>
    /// Keeps each line written to it.
    /// </summary>
    public sealed class LineLog : TextWriter
    {
        private readonly List<string> m_lines = new List<string>();

        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }

        public override void WriteLine(string value)
        {
            lock (m_lines)
            {
                m_lines.Add(value);
            }
        }

        public List<string> Lines
        {
            get
            {
                lock (m_lines)
                {
                    return new List<string>(m_lines);
                }
            }
        }
    }

    /// <summary>
    /// The host's part: a dispatcher queue, a response message and running a job to completion.
    /// </summary>
    internal static class Host
    {
        public static readonly DispatcherQueue Queue = new DispatcherQueue();

        public static ResponseMsg Run(Func<ResponseMsg, IEnumerator<ITask>> job)
        {
            ResponseMsg responseMsg = new ResponseMsg();
            responseMsg.ResponseParams = new ResponseParams();
            Arbiter.ExecuteToCompletion(Queue, new IterativeTask(() => job(responseMsg)));
            return responseMsg;
        }

        public static Unit Connect(string address = "127.0.0.1")
        {
            Unit unit = new Unit(Queue);
            Assert.True(Run(responseMsg => unit.Connect(address, responseMsg)).IsOk());
            return unit;
        }

        public static DateTime Utc(string time)
        {
            return DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }
    }

    /// <summary>
    /// Passes connections to one port of 127.0.0.2 on to the stand-in on 127.0.0.1; disposing it
    /// drops them, as a lost network would.
    /// </summary>
    internal sealed class Relay : IDisposable
    {
        public const string Address = "127.0.0.2";

        private readonly TcpListener m_listener;
        private readonly List<TcpClient> m_clients = new List<TcpClient>();

        public Relay(int port)
        {
            m_listener = new TcpListener(IPAddress.Parse(Address), port);
            m_listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    TcpClient inbound = m_listener.AcceptTcpClient();
                    TcpClient outbound = new TcpClient("127.0.0.1", port);
                    lock (m_clients)
                    {
                        m_clients.Add(inbound);
                        m_clients.Add(outbound);
                    }
                    inbound.GetStream().CopyToAsync(outbound.GetStream());
                    outbound.GetStream().CopyToAsync(inbound.GetStream());
                }
            });
        }

        public void Dispose()
        {
            m_listener.Stop();
            lock (m_clients)
            {
                m_clients.ForEach(client => client.Close());
            }
        }
    }

    /// <summary>
    /// A storage port on 127.0.0.2 that answers its copies in the given order: the reply first,
    /// then, if there is one, the data sent over a connection to the requester's port.
    /// </summary>
    internal sealed class CopyingStorage : IDisposable
    {
        private readonly TcpListener m_listener = new TcpListener(IPAddress.Parse(Relay.Address), 11001);

        public CopyingStorage(params (string Reply, Action<TcpClient> Send)[] copies)
        {
            m_listener.Start();
            Task.Run(() =>
            {
                using (TcpClient client = m_listener.AcceptTcpClient())
                using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII))
                {
                    int copy = 0;
                    for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                    {
                        bool isCopy = line.StartsWith("RemoteCopy");
                        byte[] reply = Encoding.ASCII.GetBytes((isCopy ? copies[copy].Reply : "OK Pong") + "\n");
                        client.GetStream().Write(reply, 0, reply.Length);
                        if (isCopy && copies[copy].Send != null)
                        {
                            using (TcpClient data = new TcpClient("127.0.0.1", int.Parse(Regex.Match(line, "Port=(\\d+)").Groups[1].Value)))
                            {
                                copies[copy].Send(data);
                            }
                        }
                        copy += isCopy ? 1 : 0;
                    }
                }
            });
        }

        public void Dispose()
        {
            m_listener.Stop();
        }
    }
}
