/*
 * Drives a device's live video over the control connection from ControllerBase, with CCR iterator
 * methods that yield one IterativeTask per command round trip. StartDevice registers a UDP
 * destination and keeps the parsed reply that IsVideoConnected checks. GetBitmapHeader turns the
 * XML bitmap description from the parameter reply into a BITMAPINFOHEADER for a callback, and
 * StopDevice drops the connection.
 */
using System;
using System.Collections.Generic;
using Microsoft.Ccr.Core;
using System.Net;
using UnitDriverBase;
using System.Xml;

namespace GarvoNo.Sdk.Live
{
    internal sealed class LiveVideoController : ControllerBase
    {
        public delegate void ResponseCallback(BITMAPINFOHEADER bitMapInfoHeader);
        private StartDeviceResponse m_connectionResponse;
        private GetParamResponse m_getParamResponse;
        private IPAddress m_receptionAddress;
        private int m_udpReceptionPort;

        /// <summary>
        /// True only after an OK StartDevice reply while the base connection is up; StopDevice
        /// leaves the stored reply in place, so after it the answer rests on IsConnected.
        /// </summary>
        public bool IsVideoConnected
        {
            get
            {
                if (m_connectionResponse == null)
                    return false;
                if (!m_connectionResponse.IsOk)
                    return false;
                return IsConnected;
            }
        }

        public LiveVideoController(string name, int controlPort, DispatcherQueue dispatcherQueue)
            : base(name, controlPort, dispatcherQueue, false)
        {
        }

        /// <summary>
        /// This method will retrieve the  BITMAPINFOHEADER for the stream
        /// </summary>
        public IEnumerator<ITask> GetBitmapHeader(ResponseCallback responseCallback, ResponseMsg responseMsg)
        {
            String getParamsResults = null;
            // The delegate stores the reply in a local that is read only after the yielded task
            // finishes and the iterator resumes.
            yield return new IterativeTask(() => ProtocolClient.SendReceiveCommand(Protocol.GetParamsCommand,
                    delegate(String s) { getParamsResults = s;}, responseMsg, true, false));

            // Left default when the command fails or no bitmap description is present, and the
            // callback receives it in those cases too.
            BITMAPINFOHEADER bitmapHeaderInfo = new BITMAPINFOHEADER();
            if (responseMsg.IsOk())
            {
                m_getParamResponse = new GetParamResponse(getParamsResults);

                XmlDocument bmpInfo = m_getParamResponse.BitmapHeaderInfo;
                if (bmpInfo != null)
                {
                    bitmapHeaderInfo = GetBitmapInfoHeader(bmpInfo);
                }
            }
            responseCallback(bitmapHeaderInfo);
        }

        public IEnumerator<ITask> StartDevice(IPAddress destination, int udpPort, ResponseMsg responseMsg)
        {
            String connectionResult = null;
            // Stored before sending, so they hold the new values even if the device rejects the
            // command.
            m_receptionAddress = destination;
            m_udpReceptionPort = udpPort;
            yield return new IterativeTask(() => ProtocolClient.SendReceiveCommand(Protocol.GetAddUdpClient(m_receptionAddress, m_udpReceptionPort),
                    delegate(String s) { connectionResult = s;}, responseMsg, true, false));

            // On failure any earlier reply is kept.
            if (responseMsg.IsOk())
            {
                m_connectionResponse = new StartDeviceResponse(connectionResult);
            }
        }

        public void StopDevice()
        {
            ProtocolClient.Disconnect();
        }

        private BITMAPINFOHEADER GetBitmapInfoHeader(XmlDocument bmpInfo)
        {
            // biBitCount and biPlanes are narrowed from the parsed int to Int16.
            return new BITMAPINFOHEADER()
            {
                biBitCount = (Int16) this.GetIntValue(bmpInfo, "biBitCount"),
                biClrImportant = GetIntValue(bmpInfo, "biClrImportant"),
                biClrUsed = GetIntValue(bmpInfo, "biClrUsed"),
                biCompression = GetIntValue(bmpInfo, "biCompression"),
                biHeight = GetIntValue(bmpInfo, "biHeight"),
                biPlanes = (Int16) this.GetIntValue(bmpInfo, "biPlanes"),
                biSize = GetIntValue(bmpInfo, "biSize"),
                biSizeImage = GetIntValue(bmpInfo, "biSizeImage"),
                biWidth = GetIntValue(bmpInfo, "biWidth"),
                biXPelsPerMeter = GetIntValue(bmpInfo, "biXPelsPerMeter"),
                biYPelsPerMeter = GetIntValue(bmpInfo, "biYPelsPerMeter")
            };
        }

        /// <summary>
        /// Reads only the first element with that tag and parses its text as an int, so non-numeric
        /// text throws FormatException.
        /// </summary>
        private int GetIntValue(XmlDocument doc, String tagName)
        {
            var nodeList = doc.GetElementsByTagName(tagName);
            XmlNode xmlNode = nodeList[0];
            return xmlNode.InnerText.IntValue();
        }
    }
}
