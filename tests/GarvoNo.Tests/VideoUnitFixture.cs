using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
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

        public static Unit Connect()
        {
            Unit unit = new Unit(Queue);
            Assert.True(Run(responseMsg => unit.Connect("127.0.0.1", responseMsg)).IsOk());
            return unit;
        }

        public static DateTime Utc(string time)
        {
            return DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }
    }
}
