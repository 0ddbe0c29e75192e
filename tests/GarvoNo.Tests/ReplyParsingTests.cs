/*
 * Checks how replies from the unit are parsed. Hand-written reply strings go to the parsers of
 * Unit, StorageController and the response classes, raw frame bytes go to the frame reader and
 * stream analyzer, and one reply goes over a loopback socket to ProtocolClient. A reply starts
 * with a status word such as OK, followed by comma-separated name=value pairs. Indexed names carry
 * a count that the parsers check against the entries present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using GarvoNo.Sdk;
using GarvoNo.Sdk.Playback;
using Xunit;

namespace GarvoNo.Tests
{
    /// <summary>
    /// The rules by which the driver reads the unit's replies.
    /// </summary>
    public sealed class ReplyParsingTests
    {
        [Fact]
        public void VideoPortDirectionsAreRead()
        {
            using (Unit unit = new Unit(Host.Queue))
            {
                // Ports are numbered from 1 in the reply and land at array indexes 0 to 2. INPUT,
                // OUTPUT and DISABLED decide Enabled, IsInput and IsOutput, and only port 1 gets a
                // TCP port.
                unit.ParseVideoPortStats("OK nVideoPortCount=3, vpDirection[1]=\"INPUT\", vpDirection[2]=\"OUTPUT\", vpDirection[3]=\"DISABLED\", vpTcpPort[1]=5001");

                UnitConfiguration.VideoPort[] ports = unit.Capabilites.VideoPorts;
                Assert.True(ports[0].Enabled && ports[0].IsInput && !ports[0].IsOutput);
                Assert.True(ports[1].Enabled && !ports[1].IsInput && ports[1].IsOutput);
                Assert.False(ports[2].Enabled || ports[2].IsInput || ports[2].IsOutput);
                // The input port is expected to come with a LiveVideoController.
                Assert.NotNull(ports[0].LiveVideoController);
            }
        }

        [Fact]
        public void RepliesThatAreNotOkOrOverstateTheirCountAreRefused()
        {
            using (Unit unit = new Unit(Host.Queue))
            {
                // Any status other than OK is refused with a plain Exception.
                Assert.Throws<Exception>(() => unit.ParseSystemInfo("ERROR szModelName=\"X\""));
                // A count of 5 ports with one label given, or 4 adapters with one name, is
                // refused.
                Assert.Throws<Exception>(() => unit.ParseVideoPortStats("OK nVideoPortCount=5, vpLabel[1]=\"A\""));
                Assert.Throws<Exception>(() => unit.ParseNetworkAdapterInfos("OK networkAdapterCount=4, name[0]=\"LAN1\""));
            }
            // Response.Validate with BUSY throws the more specific InvalidResponseException, not
            // the plain Exception seen above.
            Assert.Throws<InvalidResponseException>(() => Response.Validate("BUSY", "Could not protect sequence for the specified time range."));
        }

        [Fact]
        public void AReplyThatJustFillsTheReceptionBufferEndsThere()
        {
            // Port 0 lets the system choose a free loopback port, which is read back from
            // LocalEndpoint.
            TcpListener unit = new TcpListener(IPAddress.Loopback, 0);
            unit.Start();
            using (ProtocolClient client = new ProtocolClient("Test", Host.Queue))
            {
                Assert.True(Host.Run(responseMsg => client.Connect(IPAddress.Loopback, ((IPEndPoint)unit.LocalEndpoint).Port, responseMsg, false, 2)).IsOk());
                using (TcpClient peer = unit.AcceptTcpClient())
                {
                    // "OK " is 3 bytes, so with 10237 x's the reply is 10240 bytes, with no
                    // terminator. It is written before the command is sent, so it is already
                    // waiting in the socket.
                    byte[] reply = Encoding.ASCII.GetBytes("OK " + new string('x', 10237));
                    peer.GetStream().Write(reply, 0, reply.Length);
                    string received = null;

                    Assert.True(Host.Run(responseMsg => client.SendReceiveCommand(Encoding.ASCII.GetBytes("GetParams\n"), s => received = s, responseMsg)).IsOk());

                    // The whole 10240-byte reply is expected back, ending at the buffer's edge
                    // instead of waiting for more bytes.
                    Assert.Equal(10240, received.Length);
                }
            }
            unit.Stop();
        }

        [Fact]
        public void QueryRepliesWithAWrongOrMissingSizeFieldAreRefused()
        {
            using (StorageController storageController = new StorageController(Host.Queue))
            {
                // The parser is private and is reached by reflection, so anything it throws
                // arrives wrapped in TargetInvocationException.
                MethodInfo parse = typeof(StorageController).GetMethod("ParseSequenceQueryResponse", BindingFlags.NonPublic | BindingFlags.Instance);
                // One result group with index 0. The asserts below give the start and end times
                // the test expects these date numbers to read as.
                string group = "StorageSearchResultSet_0_SourceName=\"Lobby\", StorageSearchResultSet_0_StartDate=13440585600000000, " +
                               "StorageSearchResultSet_0_EndDate=13440589200000000, StorageSearchResultSet_0_FPS=25, StorageSearchResultSet_0_DataType=\"Video\"";

                // The size field states one group, matching the single group given.
                List<Sequence> sequences = (List<Sequence>)parse.Invoke(storageController, new object[] { "OK " + group + ", StorageSearchResultSet_StorageSearchResultSet__size=1" });

                Sequence sequence = Assert.Single(sequences);
                Assert.Equal(Host.Utc("2026-12-01T08:00:00Z"), sequence.Start);
                Assert.Equal(Host.Utc("2026-12-01T09:00:00Z"), sequence.End);
                Assert.Equal(25, sequence.Fps);
                // A reply with no size field, and one whose size is not a number, must both be
                // refused.
                foreach (string reply in new[] { "OK " + group, "OK " + group + ", StorageSearchResultSet_StorageSearchResultSet__size=one" })
                {
                    TargetInvocationException refused = Assert.Throws<TargetInvocationException>(() => parse.Invoke(storageController, new object[] { reply }));
                    // IsType requires the inner exception to be exactly Exception, not a subclass.
                    Assert.IsType<Exception>(refused.InnerException);
                }
            }
        }

        [Fact]
        public void GetParamResponseReadsTheDescriptionAfterItsFirstTag()
        {
            // The Description value is an XML document with its own quotes and escaped \n and \t.
            // The test expects it to be taken whole and loaded into BitmapHeaderInfo.
            GetParamResponse response = new GetParamResponse(
                "OK Fps=25, VidX=704, VidY=480, Compression=\"H264\", Description=\"<?xml version=\"1.0\"?>\\n<BITMAPINFOHEADER>\\n\\t<biWidth>704</biWidth></BITMAPINFOHEADER>\"");

            Assert.True(response.IsOk);
            Assert.Equal(25, response.Fps);
            Assert.Equal(704, response.VidX);
            Assert.Equal(480, response.VidY);
            Assert.Equal("H264", response.Compression);
            Assert.Equal("704", response.BitmapHeaderInfo.GetElementsByTagName("biWidth")[0].InnerText);
        }

        [Fact]
        public void StartDeviceResponseReadsItsFields()
        {
            // isMaster=1 reads as true. From "StreamInfo=a=b" only "a" is expected, the text
            // before the second '='.
            StartDeviceResponse response = new StartDeviceResponse("OK SessionId=7, isMaster=1, Quality=80, StreamInfo=a=b, Type=UDP");

            Assert.True(response.IsOk);
            Assert.Equal(7, response.SessionId);
            Assert.True(response.IsMaster);
            Assert.Equal(80, response.Quality);
            Assert.Equal("a", response.StreamInfo);
            Assert.Equal("UDP", response.Type);
            // A non-OK status sets IsOk to false instead of throwing.
            Assert.False(new StartDeviceResponse("ERROR Busy").IsOk);
        }

        [Fact]
        public void AFrameWithANegativeDataSizeIsRefused()
        {
            byte[] header = new byte[CaldaroFrameInfo.HeaderSize];
            // Only the data-size field at offset 12 is set, to -1. Everything else stays zero.
            BitConverter.GetBytes(-1).CopyTo(header, 12);

            Assert.Throws<ArgumentException>(() => CaldaroFrameInfo.GetFrameInfo(header));
        }

        [Fact]
        public void TheStreamAnalyzerFollowsAHeaderSplitOverBuffersAndDropsItOnStopOrStart()
        {
            // A header split 10 and 14 bytes, its 100 data bytes running into a third buffer, then a header there
            byte[] stream = Frame(1, 100).Concat(Frame(2, 0)).ToArray();
            // The stream is 148 bytes: frame 1 is a 24-byte header plus 100 data bytes, and frame
            // 2 is a bare 24-byte header.
            CaldaroStreamAnalyzer analyzer = new CaldaroStreamAnalyzer();
            analyzer.Start();
            // The three buffers are 10 bytes of header, then 100 bytes (the header's last 14 and
            // the first 86 data bytes), then 38 bytes (the last 14 data bytes and frame 2's
            // header).
            analyzer.Analyze(stream.Take(10).ToArray(), 10);
            analyzer.Analyze(stream.Skip(10).Take(100).ToArray(), 100);
            analyzer.Analyze(stream.Skip(110).ToArray(), 38);

            // EndTime follows the last complete header, which is stamped second 2.
            Assert.Equal(Host.Utc("2026-12-01T10:00:02Z"), analyzer.EndTime);

            // Leaves a partial 14-byte header pending, then stops. Frame 3 sent afterwards must be
            // read on its own, giving EndTime at second 3.
            analyzer.Analyze(stream.Take(14).ToArray(), 14);
            analyzer.Stop();
            analyzer.Analyze(Frame(3, 0), 24);

            Assert.Equal(Host.Utc("2026-12-01T10:00:03Z"), analyzer.EndTime);

            // The same pending partial header, now dropped by Start. The next whole frame then
            // sets StartTime to second 3.
            analyzer.Analyze(stream.Take(14).ToArray(), 14);
            analyzer.Start();
            analyzer.Analyze(Frame(3, 0), 24);

            Assert.Equal(Host.Utc("2026-12-01T10:00:03Z"), analyzer.StartTime);
        }

        /// <summary>
        /// A frame stamped the given second after 10:00, with that sequence number.
        /// </summary>
        private static byte[] Frame(int second, int dataSize)
        {
            // Same layout as the segment frames: timestamp at offset 0, sequence number at offset
            // 8, data size at offset 12.
            byte[] frame = new byte[CaldaroFrameInfo.HeaderSize + dataSize];
            BitConverter.GetBytes(Converter.DateTimeToLong(Host.Utc("2026-12-01T10:00:00Z").AddSeconds(second))).CopyTo(frame, 0);
            BitConverter.GetBytes(second).CopyTo(frame, 8);
            BitConverter.GetBytes(dataSize).CopyTo(frame, 12);
            return frame;
        }
    }
}
