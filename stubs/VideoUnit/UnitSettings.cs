// Stands in for the video unit: its identity, ports and recordings, read from the settings file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace VideoUnit
{
    public sealed class UnitSettings
    {
        public string Model { get; set; }

        public string Serial { get; set; }

        public string SoftwareRevision { get; set; }

        public List<AdapterSettings> NetworkAdapters { get; set; }

        public List<VideoPortSettings> VideoPorts { get; set; }

        public List<RecordingSettings> Recordings { get; set; }

        public static UnitSettings Load(string path)
        {
            return JsonSerializer.Deserialize<UnitSettings>(File.ReadAllText(path));
        }
    }

    public sealed class AdapterSettings
    {
        public string Name { get; set; }

        public string IpAddress { get; set; }

        public string SubnetMask { get; set; }

        public string Gateway { get; set; }

        public string MacAddress { get; set; }
    }

    public sealed class VideoPortSettings
    {
        public string Label { get; set; }

        /// <summary>
        /// INPUT, OUTPUT or DISABLED.
        /// </summary>
        public string Direction { get; set; }

        public int TcpPort { get; set; }

        /// <summary>
        /// Width and height, such as 704x480.
        /// </summary>
        public string ImageSize { get; set; }

        public string VideoFormat { get; set; }

        public int Fps { get; set; }

        public bool Ptz { get; set; }
    }

    /// <summary>
    /// A recorded span of one port, in UTC.
    /// </summary>
    public sealed class RecordingSettings
    {
        public string Port { get; set; }

        public int Fps { get; set; }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }
    }
}
