/*
 * Parses the text reply returned when a device stream is started into typed properties. The text
 * after the base Response's BaseIndex is read as comma-separated name=value pairs, and names are
 * matched without regard to case. Each recognised name sets one property. Unrecognised names are
 * ignored, a name that appears twice keeps its last value, and properties never named keep their
 * defaults.
 */
using System;

namespace GarvoNo.Sdk
{
    internal sealed class StartDeviceResponse: Response
    {
        public int Channel { get; private set; }
        public string ChannelScaleLevel { get; private set; }
        public string Driver { get; private set; }
        public string InputConnector { get; private set; }
        public bool IsMaster { get; private set; }
        public int MaxFrameSize { get; private set; }
        public string ProtocolVersion { get; private set; }
        public int Quality { get; private set; }
        public int RangeMaxFrameSize { get; private set; }
        public int RangeMinFrameSize { get; private set; }
        public int SessionId { get; private set; }
        public int Skip { get; private set; }
        public string StreamInfo { get; private set; }
        public string SupportedProtocols { get; private set; }
        public string Type { get; private set; }

        public StartDeviceResponse(string connectionResult)
            : base(connectionResult)
        {
            string messageBody = connectionResult.Substring(this.BaseIndex).Trim();
            // RemoveEmptyEntries drops only zero-length pieces, so a doubled comma is skipped
            // here; a whitespace-only piece survives, then splits into one part and is dropped by
            // the length check.
            string[] props = messageBody.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach(var p in props)
            {
                if(!string.IsNullOrEmpty(p))
                {
                    string[] nvPair = p.Split('=');
                    // Pieces without '=' are skipped; with more than one '=' only the first two
                    // parts count, so "Type=a=b" sets Type to "a".
                    if(nvPair.Length >= 2)
                    {
                        string name = nvPair[0].Trim();
                        string value = nvPair[1].Trim();
                        {
                            // Example: "Channel=2, IsMaster=1, quality=80" sets Channel to 2,
                            // IsMaster to true and Quality to 80, since names are upper-cased
                            // before matching.
                            switch(name.ToUpper())
                            {
                                case "CHANNELSCALELEVEL":
                                    ChannelScaleLevel = value;
                                    break;

                                case "ISMASTER":
                                    // BoolValue parses an integer and is true only for 1, so "0"
                                    // or "2" gives false and "true" throws FormatException.
                                    IsMaster = value.BoolValue(); 
                                    break;

                                case "MAXFRAMESIZE":
                                    // Numeric values go through int.Parse, here directly and
                                    // elsewhere through IntValue, so a non-numeric value throws
                                    // and the constructor does not complete.
                                    MaxFrameSize = int.Parse(value);
                                    break;

                                case "PROTOCOLVERSION":
                                    ProtocolVersion = value;
                                    break;

                                case "QUALITY":
                                    Quality = value.IntValue();
                                    break;

                                case "SESSIONID":
                                    SessionId = value.IntValue();
                                    break;

                                case "SKIP":
                                    Skip = value.IntValue();
                                    break;

                                case "STREAMINFO":
                                    StreamInfo = value;
                                    break;

                                case "SUPPORTEDPROTOCOLS":
                                    SupportedProtocols = value;
                                    break;

                                case "CHANNEL":
                                    Channel = value.IntValue();
                                    break;

                                case "DRIVER":
                                    Driver = value;
                                    break;

                                case "INPUTCONNECTOR":
                                    InputConnector = value;
                                    break;

                                case "RANGEMAXFRAMESIZE":
                                    RangeMaxFrameSize = value.IntValue();
                                    break;

                                case "RANGEMINFRAMESIZE":
                                    RangeMinFrameSize = value.IntValue();
                                    break;

                                case "TYPE":
                                    Type = value;
                                    break;

                            }
                        }
                    }
                }
            }


        }

    }
}
