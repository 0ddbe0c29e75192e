/*
 * Runs each job of Unit, PlaybackController and DownloadManager against the video unit server held
 * by VideoUnitFixture, comparing results with its settings and its log. Host helpers connect, and
 * Host.Run turns each callback-style call into the ResponseMsg it produced. Tests that need a link
 * to fail, or to come back, connect through Relay.Address and open or dispose a Relay for the port
 * involved. The xUnit collection keeps these tests from running in parallel with each other. The
 * unit is shared, so protections and log lines from one test remain for the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GarvoNo.Sdk;
using GarvoNo.Sdk.Playback;
using UnitDriverBase;
using UnitDriverCommon;
using VideoUnit;
using Xunit;

namespace GarvoNo.Tests
{
    /// <summary>
    /// One test per job of Unit and PlaybackController, against the video unit stand-in.
    /// </summary>
    [Collection("VideoUnit")]
    public sealed class UnitJobTests
    {
        /// <summary>
        /// Shared by every test in the collection. Its log grows across tests, so a test reads only
        /// the lines added after its own start.
        /// </summary>
        private readonly VideoUnitFixture m_unit;

        public UnitJobTests(VideoUnitFixture unit)
        {
            m_unit = unit;
        }

        [Fact]
        public void ConnectReadsCapabilitiesAndRaisesOnConnect()
        {
            using (Unit unit = new Unit(Host.Queue))
            {
                bool connected = false;
                unit.OnConnect += () => connected = true;

                // Connect must raise OnConnect and fill Capabilites from the unit's replies, which
                // should match the fixture's settings.
                Assert.True(Host.Run(responseMsg => unit.Connect("127.0.0.1", responseMsg)).IsOk());

                Assert.True(connected);
                Assert.Equal(m_unit.Settings.Model, unit.Capabilites.ModelName);
                Assert.Equal(m_unit.Settings.Serial, unit.Capabilites.SerialNumber);
                Assert.Equal(m_unit.Settings.SoftwareRevision, unit.Capabilites.SoftwareVersion);
                // The unit has four ports, and the second one listens on TCP port 5002.
                Assert.Equal(new[] { "Lobby", "Parking", "Wall monitor", "Spare" }, unit.Capabilites.VideoPorts.Select(port => port.Name));
                Assert.Equal(5002, unit.Capabilites.VideoPorts[1].TcpPort);
                Assert.Equal("00:1B:44:11:3A:B7", unit.MacAddress);
                unit.Disconnect();
            }

            // Traces of the unit's replies are passed on as they are, braces and all
            UnitSettings settings = UnitSettings.Load(Path.Combine(AppContext.BaseDirectory, "videounit.json"));
            // A model name containing braces, served by a second server built from videounit.json
            // on the relay address.
            settings.Model = "VX {4200}";
            // TextWriter.Null discards the server's own output.
            using (VideoUnitServer server = new VideoUnitServer(settings, IPAddress.Parse(Relay.Address), TextWriter.Null))
            {
                server.Start();
                using (Unit unit = Host.Connect(Relay.Address))
                {
                    // The name is expected to come through unchanged, braces included.
                    Assert.Equal("VX {4200}", unit.Capabilites.ModelName);
                    unit.Disconnect();
                }
            }
        }

        [Fact]
        public void DisconnectRaisesOnDisconnect()
        {
            using (Unit unit = Host.Connect())
            {
                string reason = null;
                unit.OnDisconnect += message => reason = message;

                unit.Disconnect();

                // A deliberate Disconnect reports an empty string as the reason.
                Assert.Equal(string.Empty, reason);
                Assert.False(unit.IsConnected);
            }
        }

        [Fact]
        public void PingAnswersOnlyWhileConnected()
        {
            using (Unit unit = Host.Connect())
            {
                unit.Ping();
                unit.Disconnect();

                // After a local disconnect, Ping fails at once with "Not connected to the unit".
                Assert.Equal("Not connected to the unit", Assert.Throws<Exception>(() => unit.Ping()).Message);
            }

            // Here the connection runs through a relay on port 4001, so the test can cut it.
            using (Relay relay = new Relay(4001))
            using (Unit unit = Host.Connect(Relay.Address))
            {
                string reason = null;
                unit.OnDisconnect += message => reason = message;

                // Disposing the relay cuts the link. SpinUntil waits up to 10 seconds for the unit
                // to notice.
                relay.Dispose();

                Assert.True(SpinWait.SpinUntil(() => !unit.IsConnected, TimeSpan.FromSeconds(10)));
                // A lost link gives a different Ping message and the disconnect reason "Ping
                // operation failed".
                Assert.Equal("Unit unreachable", Assert.Throws<Exception>(() => unit.Ping()).Message);
                Assert.Equal("Ping operation failed", reason);
            }
        }

        [Fact]
        public void PtzCarriesSpeedsAndRefusesAnUnknownPreset()
        {
            using (Unit unit = Host.Connect())
            {
                // Marks the log's length so that only lines from this test are compared.
                int logged = m_unit.Log.Lines.Count;

                // Traced through the expected log: wide zoom gives -30 and tele gives +30. A
                // StartZoom without a speed reuses the last one. Pan and tilt speeds survive zoom
                // commands, and StopPanTilt zeroes pan and tilt but leaves zoom at 30.
                Assert.True(Ptz(unit, CommandType.StartPanTilt, ParameterType.PanSpeed, "20", ParameterType.TiltSpeed, "10").IsOk());
                Assert.True(Ptz(unit, CommandType.StartZoom, ParameterType.ZoomDirection, "wide", ParameterType.ZoomSpeed, "30").IsOk());
                Assert.True(Ptz(unit, CommandType.StartZoom, ParameterType.ZoomDirection, "wide").IsOk());
                Assert.True(Ptz(unit, CommandType.StartZoom, ParameterType.ZoomDirection, "tele").IsOk());
                Assert.True(Ptz(unit, CommandType.StopPanTilt).IsOk());
                Assert.True(Ptz(unit, CommandType.SetPreset, ParameterType.PanTiltPresetCurrentIndex, "4").IsOk());
                Assert.True(Ptz(unit, CommandType.GotoPreset, ParameterType.PanTiltPresetCurrentIndex, "4").IsOk());

                Assert.Equal(
                    new[] { "PTZ 1: move pan=20 tilt=10 zoom=0", "PTZ 1: move pan=20 tilt=10 zoom=-30", "PTZ 1: move pan=20 tilt=10 zoom=-30",
                        "PTZ 1: move pan=20 tilt=10 zoom=30", "PTZ 1: move pan=0 tilt=0 zoom=30", "PTZ 1: preset 4 stored", "PTZ 1: went to preset 4" },
                    m_unit.Log.Lines.Skip(logged).Where(line => line.StartsWith("PTZ 1: ") && !line.EndsWith("ping answered")));
                // Preset 77 was never stored, so the unit refuses it and ControlPtz throws.
                Assert.Equal("PTZ command failed", Assert.Throws<Exception>(() => Ptz(unit, CommandType.GotoPreset, ParameterType.PanTiltPresetCurrentIndex, "77")).Message);
                unit.Disconnect();
            }
        }

        [Fact]
        public void CheckPtzPortIsNotOkWithoutAPtzHead()
        {
            using (Unit unit = Host.Connect())
            {
                // Port 1 has a PTZ head. Port 2 has none, which gives a response with tcpError
                // instead of an exception.
                Assert.True(Host.Run(responseMsg => unit.CheckPTZPort(1, responseMsg)).IsOk());

                ResponseMsg noHead = Host.Run(responseMsg => unit.CheckPTZPort(2, responseMsg));

                Assert.Equal(StatusCode.tcpError, noHead.ResponseParams.StatusCode);
                unit.Disconnect();
            }
        }

        [Fact]
        public void GetBitmapHeaderDescribesTheInputImage()
        {
            using (Unit unit = Host.Connect())
            {
                BITMAPINFOHEADER header = new BITMAPINFOHEADER();

                Assert.True(Host.Run(responseMsg => unit.GetBitmapHeader(2, bitmapHeader => header = bitmapHeader, responseMsg)).IsOk());

                // A 1280×720 image at 24 bits per pixel gives a biSizeImage of 1280 × 720 × 3 =
                // 2,764,800 bytes.
                Assert.Equal(1280, header.biWidth);
                Assert.Equal(720, header.biHeight);
                Assert.Equal(24, header.biBitCount);
                Assert.Equal(1280 * 720 * 3, header.biSizeImage);
                unit.Disconnect();
            }
        }

        [Fact]
        public void LiveVideoReachesTheUdpDestinationUntilStopped()
        {
            using (Unit unit = Host.Connect())
            using (UdpClient destination = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // With a 5000 ms timeout, Receive throws instead of blocking the test forever.
                destination.Client.ReceiveTimeout = 5000;
                // The socket was bound to port 0, so the actual port is read back and passed to
                // the unit.
                int port = ((IPEndPoint)destination.Client.LocalEndPoint).Port;

                Assert.True(Host.Run(responseMsg => unit.StartVideoInput(1, "127.0.0.1", port, responseMsg)).IsOk());
                unit.PingVideoInput(1);
                IPEndPoint sender = null;
                byte[] datagram = destination.Receive(ref sender);
                unit.StopVideoInput(1);

                CaldaroVideoFrame frame = new CaldaroVideoFrame(datagram);
                // One datagram carries one frame, so its data size is the datagram length minus
                // the header.
                Assert.Equal(datagram.Length - CaldaroFrameInfo.HeaderSize, frame.DataSize);
                // A live frame is expected to be stamped within the last 10 seconds.
                Assert.InRange(frame.Timestamp, DateTime.UtcNow.AddSeconds(-10), DateTime.UtcNow);
                // Once stopped, the input refuses PingVideoInput.
                Assert.Equal("Video input not running", Assert.Throws<Exception>(() => unit.PingVideoInput(1)).Message);
                unit.Disconnect();
            }
        }

        [Fact]
        public void QueryListsTheRecordingsInTheRange()
        {
            using (Unit unit = Host.Connect())
            {
                List<ISequence> sequences = new List<ISequence>();

                // The recording found runs from 07:00 to 12:00. It is returned whole, not clipped
                // to the 11:00–13:00 query range.
                Assert.True(Host.Run(responseMsg => unit.QuerySequences(2, Host.Utc("2026-12-01T11:00:00Z"), Host.Utc("2026-12-01T13:00:00Z"), sequences, responseMsg)).IsOk());

                ISequence sequence = Assert.Single(sequences);
                Assert.Equal("Parking", sequence.SourceName);
                Assert.Equal(Host.Utc("2026-12-01T07:00:00Z"), sequence.Start);
                Assert.Equal(Host.Utc("2026-12-01T12:00:00Z"), sequence.End);
                Assert.Equal(10, sequence.Fps);
                Assert.False(sequence.IsProtected);
                unit.Disconnect();
            }

            // Storage out of reach at first, then back
            using (Relay system = new Relay(4001))
            using (Unit unit = Host.Connect(Relay.Address))
            {
                List<ISequence> sequences = new List<ISequence>();

                // Only port 4001 is relayed at first, so the storage query fails with tcpError.
                Assert.Equal(StatusCode.tcpError, Host.Run(responseMsg => unit.QuerySequences(2, Host.Utc("2026-12-01T11:00:00Z"), Host.Utc("2026-12-01T13:00:00Z"), sequences, responseMsg)).ResponseParams.StatusCode);
                using (Relay storage = new Relay(11001))
                {
                    // Once a relay for port 11001 is open, the same query on the same connection
                    // succeeds.
                    Assert.True(Host.Run(responseMsg => unit.QuerySequences(2, Host.Utc("2026-12-01T11:00:00Z"), Host.Utc("2026-12-01T13:00:00Z"), sequences, responseMsg)).IsOk());
                }

                // The failed query added nothing, so the list holds just the one recording.
                Assert.Single(sequences);
                unit.Disconnect();
            }
        }

        [Fact]
        public void ProtectShowsTheRangeAsProtected()
        {
            using (Unit unit = Host.Connect())
            {
                DateTime start = Host.Utc("2026-12-01T08:10:00Z");
                DateTime end = Host.Utc("2026-12-01T08:20:00Z");
                List<ISequence> sequences = new List<ISequence>();

                // Protecting 08:10–08:20 splits the 08:00–09:00 recording into three sequences,
                // with only the middle one protected.
                Assert.True(Host.Run(responseMsg => unit.ProtectSequence(1, start, end, responseMsg)).IsOk());
                Assert.True(Host.Run(responseMsg => unit.QuerySequences(1, Host.Utc("2026-12-01T08:00:00Z"), Host.Utc("2026-12-01T09:00:00Z"), sequences, responseMsg)).IsOk());

                Assert.Equal(
                    new[] { "08:00 08:10 False", "08:10 08:20 True", "08:20 09:00 False" },
                    sequences.Select(sequence => string.Format("{0:HH:mm} {1:HH:mm} {2}", sequence.Start, sequence.End, sequence.IsProtected)));
                unit.Disconnect();
            }
        }

        [Fact]
        public void UnprotectOnAFreshConnectionLiftsTheProtection()
        {
            DateTime start = Host.Utc("2026-12-01T10:05:00Z");
            DateTime end = Host.Utc("2026-12-01T10:10:00Z");
            using (Unit earlier = Host.Connect())
            {
                // The protection is set on one connection, which is then closed, and lifted on a
                // new one.
                Assert.True(Host.Run(responseMsg => earlier.ProtectSequence(1, start, end, responseMsg)).IsOk());
                earlier.Disconnect();
            }

            using (Unit unit = Host.Connect())
            {
                List<ISequence> sequences = new List<ISequence>();

                Assert.True(Host.Run(responseMsg => unit.UnprotectSequence(1, start, end, responseMsg)).IsOk());
                Assert.True(Host.Run(responseMsg => unit.QuerySequences(1, start, end, sequences, responseMsg)).IsOk());

                // Checks only that no protected sequence starts at the lifted range's start.
                Assert.DoesNotContain(sequences, sequence => sequence.IsProtected && sequence.Start == start);
                unit.Disconnect();
            }
        }

        [Fact]
        public void PlaybackGivesFramesInTimeOrderAtTheRecordingFps()
        {
            DateTime start = Host.Utc("2026-12-01T10:00:03Z");
            using (Unit unit = Host.Connect())
            using (PlaybackController playback = new PlaybackController(Host.Queue))
            {
                // OpenSequence attaches the recording to the playback controller, which then
                // reports the recording's 25 fps.
                Assert.True(Host.Run(responseMsg => unit.OpenSequence(1, start, playback, responseMsg)).IsOk());
                Assert.Equal(25, playback.Fps);
                playback.Seek(start);

                List<IVideoFrame> frames = new List<IVideoFrame>();
                // 300 frames is 12 seconds at 25 fps.
                for (int i = 0; i < 300; i++)
                {
                    frames.Add(playback.GetFrame());
                }
                playback.Stop();
                playback.Close();

                Assert.Equal(start, frames[0].Timestamp);
                for (int i = 1; i < frames.Count; i++)
                {
                    // Each frame must follow the one before it by exactly 1/25 s, which is 40 ms.
                    Assert.Equal(TimeSpan.FromSeconds(1.0 / 25), frames[i].Timestamp - frames[i - 1].Timestamp);
                }
                unit.Disconnect();
            }
        }

        [Fact]
        public void ASegmentIsHandedOnOnlyOnceAllOfItsDataArrived()
        {
            byte[] segment = new byte[100000];
            string folder = Directory.CreateTempSubdirectory().FullName;
            List<DownloadCompleted> completed = new List<DownloadCompleted>();
            // Three scripted copy replies. The first is OK with the full data sent after 300 ms.
            // The second is OK, but only 1000 bytes are sent before Close(0) resets the link. The
            // third is ERROR Busy with no data.
            using (CopyingStorage storage = new CopyingStorage(
                ("OK Copied", data => { Thread.Sleep(300); data.GetStream().Write(segment, 0, segment.Length); }),
                ("OK Copied", data => { data.Client.Send(segment, 1000, SocketFlags.None); data.Client.Close(0); }),
                ("ERROR Busy", null)))
            using (DownloadManager download = new DownloadManager(folder, "Lobby", 25, 57500, Host.Queue))
            {
                // The event may come from another thread, so the list is locked.
                download.DownloadCompleted += (sender, done) => { lock (completed) completed.Add(done); };
                Assert.True(Host.Run(responseMsg => download.Init(Relay.Address, responseMsg)).IsOk());

                // The data comes after the reply, then a reset cuts the next one short, then a copy fails
                for (int id = 1; id <= 3; id++)
                {
                    // Each Setup asks for a 10-second segment with its own id. The loop waits
                    // until that download has stopped before starting the next.
                    download.Setup(Host.Utc("2026-12-01T10:00:00Z"), Host.Utc("2026-12-01T10:00:10Z"), 1, id);
                    Assert.True(SpinWait.SpinUntil(() => !download.DownloadStarted, TimeSpan.FromSeconds(10)));
                }
                // Gives any late completion events time to arrive before counting.
                Thread.Sleep(300);

                // Only download 1 completes, and its file on disk holds all 100,000 bytes. The
                // cut-short and refused copies raise no completion.
                DownloadCompleted first = Assert.Single(completed);
                Assert.Equal(1, first.DownloadId);
                Assert.Equal(segment.Length, new FileInfo(first.File.Name).Length);
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void HarmlessMistakesAreRefused()
        {
            using (Unit unit = Host.Connect())
            {
                // The unit has only ports 1–4, so input 5 is invalid. Port 4 is disabled, and a
                // non-IP destination is refused. Each error comes out of Host.Run as an exception.
                Assert.Equal("Invalid video input", Assert.Throws<Exception>(() => Host.Run(responseMsg => unit.StartVideoInput(5, "127.0.0.1", 6000, responseMsg))).Message);
                Assert.Equal("Selected input is disabled", Assert.Throws<Exception>(() => Host.Run(responseMsg => unit.StartVideoInput(4, "127.0.0.1", 6000, responseMsg))).Message);
                Assert.Equal("Invalid destination IP", Assert.Throws<Exception>(() => Host.Run(responseMsg => unit.StartVideoInput(1, "not-an-address", 6000, responseMsg))).Message);
                unit.Disconnect();
            }
        }

        /// <summary>
        /// Takes parameters as alternating ParameterType and string values. Each value is wrapped
        /// in a ParamValuePair, and the command always goes to PTZ port 1.
        /// </summary>
        private static ResponseMsg Ptz(Unit unit, CommandType command, params object[] parameters)
        {
            ParamValuePairContainer ptzParams = new ParamValuePairContainer();
            for (int i = 0; i < parameters.Length; i += 2)
            {
                ptzParams.Add((ParameterType)parameters[i], new ParamValuePair((string)parameters[i + 1]));
            }
            return Host.Run(responseMsg => unit.ControlPtz(1, command, ptzParams, responseMsg));
        }
    }
}
