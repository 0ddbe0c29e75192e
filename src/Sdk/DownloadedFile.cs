/*
 * Holds the local path and the requested start and end times of one downloaded file; ToString
 * returns the path.
 */
using System;

namespace GarvoNo.Sdk
{
    internal sealed class DownloadedFile
    {
        public DateTime EndTime { get; private set; }
        public string Name { get; private set; }
        public DateTime StartTime { get; private set; }

        public DownloadedFile(string name, DateTime startTime, DateTime endTime)
        {
            Name = name;
            StartTime = startTime;
            EndTime = endTime;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
