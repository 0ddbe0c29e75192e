/*
 * Builds the ASCII command lines that the driver writes to a unit as ready-to-send byte arrays,
 * and recognises the reply to a ping. Commands without arguments are encoded once into static
 * fields. Commands with arguments are built on each call by the Get methods. Both kinds go through
 * Command, which joins the name and arguments and ends the line with a newline, while Source
 * quotes source names and Time converts times with Converter.
 */
using System;
using System.Net;
using System.Text;

namespace GarvoNo.Sdk
{
    /// <summary>
    /// The unit's commands. Each is one ASCII line: its name, a space, then its arguments as
    /// name=value pairs separated by ", ", with times in the unit's own measure. A reply is a status
    /// word ("OK" on success), a space, then its body.
    /// </summary>
    internal static class Protocol
    {
        #region Constants

        private const string PingReply = "OK Pong";

        #endregion

        #region Commands

        /// <summary>
        /// These arrays are shared by reference with every caller, so writing into one would change
        /// the command for all later sends.
        /// </summary>
        public static readonly byte[] PingCommand = Command("Ping");

        public static readonly byte[] GetSystemInfosCommand = Command("GetSystemInfo");

        public static readonly byte[] ReadVideoPortsStatsCommand = Command("ReadVideoPortStats");

        public static readonly byte[] NetworkAdapterInfosCommand = Command("GetNetworkAdapterInfo");

        public static readonly byte[] GetParamsCommand = Command("GetParams");

        public static readonly byte[] PtzHomeCommand = Command("PtzHome");

        public static readonly byte[] PtzStopFocusCommand = Command("PtzStopFocus");

        public static readonly byte[] PtzStopIrisCommand = Command("PtzStopIris");

        #endregion

        #region Methods

        /// <summary>
        /// The empty reply of a closed socket is no ping reply.
        /// </summary>
        public static bool IsPingReply(string reply)
        {
            // Trim removes the line ending, so "OK Pong\r\n" matches. The comparison is otherwise
            // exact and case-sensitive, and a null reply throws rather than returning false.
            return reply.Trim() == PingReply;
        }

        public static byte[] GetAddUdpClient(IPAddress address, int port)
        {
            return Command("AddUdpClient", "Address=" + address, "Port=" + port);
        }

        public static byte[] GetSequenceQuery(string source, DateTime start, DateTime stop)
        {
            return Command("QuerySequences", Source(source), Time("Start", start), Time("Stop", stop));
        }

        public static byte[] GetProtectionQuery(string source, int fps)
        {
            return Command("QueryProtection", Source(source), "FPS=" + fps);
        }

        public static byte[] GetProtectCommand(string source, DateTime start, DateTime stop, int fps)
        {
            return Command("Protect", Source(source), Time("Start", start), Time("Stop", stop), "FPS=" + fps);
        }

        public static byte[] GetUnProtectCommand(string source, DateTime start, DateTime stop, int fps)
        {
            return Command("Unprotect", Source(source), Time("Start", start), Time("Stop", stop), "FPS=" + fps);
        }

        public static byte[] GetRemoteCopyCommand(string source, DateTime start, DateTime stop, int fps, int port)
        {
            return Command("RemoteCopy", Source(source), Time("Start", start), Time("Stop", stop), "FPS=" + fps, "Port=" + port);
        }

        public static byte[] GetPtzGotoPresetCommand(int preset)
        {
            return Command("PtzGotoPreset", "Preset=" + preset);
        }

        public static byte[] GetPtzSetPresetCommand(int preset)
        {
            return Command("PtzSetPreset", "Preset=" + preset);
        }

        public static byte[] GetPtzFocusCommand(int speed)
        {
            return Command("PtzFocus", "Speed=" + speed);
        }

        public static byte[] GetPtzIrisCommand(int speed)
        {
            return Command("PtzIris", "Speed=" + speed);
        }

        public static byte[] GetPtzMoveCameraCommand(int pan, int tilt, int zoom)
        {
            return Command("PtzMove", "Pan=" + pan, "Tilt=" + tilt, "Zoom=" + zoom);
        }

        private static byte[] Command(string name, params string[] arguments)
        {
            // With no arguments the joined text is empty and the name ends in a space, which Trim
            // removes, so "Ping" becomes "Ping\n". With arguments, Command("PtzMove", "Pan=1",
            // "Tilt=2", "Zoom=0") gives "PtzMove Pan=1, Tilt=2, Zoom=0\n". Characters outside
            // ASCII are encoded as '?'.
            return Encoding.ASCII.GetBytes((name + " " + string.Join(", ", arguments)).Trim() + "\n");
        }

        private static string Source(string source)
        {
            // Source("Cam") gives Source="Cam", with the quotes sent as part of the value.
            return "Source=\"" + source + "\"";
        }

        private static string Time(string name, DateTime time)
        {
            return name + "=" + Converter.DateTimeToLong(time);
        }

        #endregion
    }
}
