// Stands in for the video unit: a console program that serves the unit's ports until it is ended.
// Usage: VideoUnit [settings file] [address]; by default videounit.json beside it, on 127.0.0.1.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace VideoUnit
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string settingsPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "videounit.json");
            IPAddress address = IPAddress.Parse(args.Length > 1 ? args[1] : "127.0.0.1");

            UnitSettings settings = UnitSettings.Load(settingsPath);
            using (VideoUnitServer server = new VideoUnitServer(settings, address, Console.Out))
            {
                server.Start();
                Console.WriteLine("{0} ({1}) ready; Ctrl+C ends it", settings.Model, settings.Serial);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
