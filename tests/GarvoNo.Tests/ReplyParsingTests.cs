using System;
using System.Collections.Generic;
using System.Reflection;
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
                unit.ParseVideoPortStats("OK nVideoPortCount=3, vpDirection[1]=\"INPUT\", vpDirection[2]=\"OUTPUT\", vpDirection[3]=\"DISABLED\", vpTcpPort[1]=5001");

                UnitConfiguration.VideoPort[] ports = unit.Capabilites.VideoPorts;
                Assert.True(ports[0].Enabled && ports[0].IsInput && !ports[0].IsOutput);
                Assert.True(ports[1].Enabled && !ports[1].IsInput && ports[1].IsOutput);
                Assert.False(ports[2].Enabled || ports[2].IsInput || ports[2].IsOutput);
                Assert.NotNull(ports[0].LiveVideoController);
            }
        }

        [Fact]
        public void RepliesThatAreNotOkOrOverstateTheirCountAreRefused()
        {
            using (Unit unit = new Unit(Host.Queue))
            {
                Assert.Throws<Exception>(() => unit.ParseSystemInfo("ERROR szModelName=\"X\""));
                Assert.Throws<Exception>(() => unit.ParseVideoPortStats("OK nVideoPortCount=5, vpLabel[1]=\"A\""));
                Assert.Throws<Exception>(() => unit.ParseNetworkAdapterInfos("OK networkAdapterCount=4, name[0]=\"LAN1\""));
            }
        }

        [Fact]
        public void QueryRepliesWithAWrongOrMissingSizeFieldAreRefused()
        {
            using (StorageController storageController = new StorageController(Host.Queue))
            {
                MethodInfo parse = typeof(StorageController).GetMethod("ParseSequenceQueryResponse", BindingFlags.NonPublic | BindingFlags.Instance);
                string group = "StorageSearchResultSet_0_SourceName=\"Lobby\", StorageSearchResultSet_0_StartDate=13440585600000000, " +
                               "StorageSearchResultSet_0_EndDate=13440589200000000, StorageSearchResultSet_0_FPS=25, StorageSearchResultSet_0_DataType=\"Video\"";

                List<Sequence> sequences = (List<Sequence>)parse.Invoke(storageController, new object[] { "OK " + group + ", StorageSearchResultSet_StorageSearchResultSet__size=1" });

                Sequence sequence = Assert.Single(sequences);
                Assert.Equal(Host.Utc("2026-12-01T08:00:00Z"), sequence.Start);
                Assert.Equal(Host.Utc("2026-12-01T09:00:00Z"), sequence.End);
                Assert.Equal(25, sequence.Fps);
                foreach (string reply in new[] { "OK " + group, "OK " + group + ", StorageSearchResultSet_StorageSearchResultSet__size=one" })
                {
                    TargetInvocationException refused = Assert.Throws<TargetInvocationException>(() => parse.Invoke(storageController, new object[] { reply }));
                    Assert.IsType<Exception>(refused.InnerException);
                }
            }
        }

        [Fact]
        public void GetParamResponseReadsTheDescriptionAfterItsFirstTag()
        {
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
            StartDeviceResponse response = new StartDeviceResponse("OK SessionId=7, isMaster=1, Quality=80, StreamInfo=a=b, Type=UDP");

            Assert.True(response.IsOk);
            Assert.Equal(7, response.SessionId);
            Assert.True(response.IsMaster);
            Assert.Equal(80, response.Quality);
            Assert.Equal("a", response.StreamInfo);
            Assert.Equal("UDP", response.Type);
            Assert.False(new StartDeviceResponse("ERROR Busy").IsOk);
        }

        [Fact]
        public void AFrameWithANegativeDataSizeIsRefused()
        {
            byte[] header = new byte[CaldaroFrameInfo.HeaderSize];
            BitConverter.GetBytes(-1).CopyTo(header, 12);

            Assert.Throws<ArgumentException>(() => CaldaroFrameInfo.GetFrameInfo(header));
        }
    }
}
