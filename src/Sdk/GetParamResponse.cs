/*
 * Reads the reply to a parameter request into typed properties, after the base class has checked
 * the status word. The text after the first space is split on commas into name=value pairs, and
 * names are matched regardless of case. Unknown names and pairs without '=' are skipped, and
 * absent parameters keep their defaults of null or 0.
 */
using System.Xml;

namespace GarvoNo.Sdk
{
    internal sealed class GetParamResponse : Response
    {
        public XmlDocument BitmapHeaderInfo { get; private set; }

        public string ChannelScaleLevel { get; private set; }

        public string Compression { get; private set; }

        public int Fps { get; private set; }

        public int VidX { get; private set; }

        public int VidY { get; private set; }

        public GetParamResponse(string connectionResult) : base(connectionResult)
        {
            // BaseIndex is the first space; for a reply with no space it is -1, and Substring(-1)
            // throws ArgumentOutOfRangeException.
            string resultString = connectionResult.Substring(BaseIndex).Trim();
            // Splitting on every comma means a value that itself holds a comma is cut into
            // separate entries.
            var paramsString = resultString.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (var paramString in paramsString)
            {
                if (!string.IsNullOrEmpty(paramString))
                {
                    // Only the text between the first and second '=' becomes the value, for
                    // example "A=B=C" gives "B", which is why DESCRIPTION rereads the whole entry.
                    var nameValue = paramString.Split('=');
                    if (nameValue.Length >= 2)
                    {
                        var paramName = nameValue[0].Trim();
                        var paramValue = nameValue[1].Trim();

                        switch (paramName.ToUpper())
                        {
                            case "CHANNELSCALELEVEL":
                                ChannelScaleLevel = paramValue.Trim('\"');
                                break;
                            case "COMPRESSION":
                                Compression = paramValue.Trim('\"');
                                break;
                            case "DESCRIPTION":
                                // Takes everything after the first '=', so '=' signs inside the
                                // XML are kept.
                                paramValue = paramString.Substring(paramString.IndexOf('=') + 1);
                                var sValue = paramValue.Trim('\"');
                                // The patterns are verbatim, so these remove the two-character
                                // sequences backslash-n and backslash-t, not real newline or tab
                                // characters.
                                sValue = sValue.Replace(@"\n\t", "");
                                sValue = sValue.Replace(@"\n", "");
                                // Drops everything up to and including the first '>', so "<?xml
                                // ...?><hdr/>" becomes "<hdr/>"; with no '>' IndexOf gives -1 and
                                // the whole string is kept.
                                sValue = sValue.Substring(sValue.IndexOf('>') + 1);
                                BitmapHeaderInfo = new XmlDocument();
                                // A null XmlResolver stops LoadXml from fetching external DTDs or
                                // entities.
                                BitmapHeaderInfo.XmlResolver = null;
                                BitmapHeaderInfo.LoadXml(sValue);
                                break;
                            case "FPS":
                                Fps = paramValue.IntValue();
                                break;
                            case "VIDX":
                                VidX = paramValue.IntValue();
                                break;
                            case "VIDY":
                                VidY = paramValue.IntValue();
                                break;
                        }
                    }
                }
            }
        }
    }
}
