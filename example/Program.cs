/*
 * Runs one job against one Unit from the command line and sets the exit code. Main checks that an
 * address and a job name were given. It builds the Unit on the shared dispatcher queue, routes its
 * traces and connection events to the console, and connects. Then RunJob picks the job from
 * args[1] and runs it. The unit's iterator methods all run through Run, which blocks until each
 * one finishes. Connect and the job write their outcome into one shared ResponseMsg, so its final
 * state alone decides whether the host returns 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using GarvoNo;
using GarvoNo.Sdk.Playback;
using Microsoft.Ccr.Core;
using UnitDriverBase;
using UnitDriverCommon;

namespace Example
{
    /// <summary>
    /// Does the host's part: connects a Unit, runs the one job named on the command line, prints
    /// its result, then disconnects. Times are in UTC.
    /// </summary>
    public static class Program
    {
        #region Fields

        /// <summary>
        /// One queue serves the Unit, the PlaybackController and every iterator that Run executes,
        /// so they all schedule their tasks on the same dispatcher.
        /// </summary>
        private static readonly DispatcherQueue m_dispatcherQueue = new DispatcherQueue();

        #endregion

        #region Main

        public static int Main(string[] args)
        {
            // Only the address and the job name are checked here. A job that reads args[3] or
            // later without them throws IndexOutOfRangeException, and the catch below reports that
            // as a failure with exit code 1.
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Example <address> info | header <input> | live <input> <ip> <port> <seconds>");
                Console.WriteLine("       | ptz <input> <CommandType> [Parameter=value ...] | checkptz <input>");
                Console.WriteLine("       | query|protect|unprotect <input> <start> <end> | play <input> <start> <frames>");
                // Exit code 2 marks a usage error, apart from 1 for a failed connect or job.
                return 2;
            }

            // Each segment download holds a pool thread until the unit answers, so a small machine's
            // pool needs room for the downloads' socket callbacks
            ThreadPool.SetMinThreads(16, 16);

            // The using block disposes the unit after the Disconnect below, on every path,
            // including one that caught an exception.
            using (Unit unit = new Unit(m_dispatcherQueue))
            {
                Trace(unit);
                unit.OnConnect += () => Console.WriteLine("Connected to {0}", args[0]);
                unit.OnDisconnect += reason => Console.WriteLine("Disconnected {0}", reason);

                // The same response object goes to Connect and then to the job, so a job failure
                // overwrites a successful connect status and is what the exit code sees.
                ResponseMsg responseMsg = NewResponseMsg();
                try
                {
                    Run(() => unit.Connect(args[0], responseMsg));
                    if (responseMsg.IsOk())
                    {
                        RunJob(unit, args, responseMsg);
                    }
                    // This is a separate check rather than an else, so it reports a failed connect
                    // and a failed job alike.
                    if (!responseMsg.IsOk())
                    {
                        Console.WriteLine("Failed: {0} {1}", responseMsg.ResponseParams.StatusCode, responseMsg.ResponseParams.ErrorInfo);
                    }
                }
                catch (Exception exception)
                {
                    Console.WriteLine("Failed: {0}", exception.Message);
                    // Records the exception on the shared response with INVALIDSTATE, which the
                    // return below reads to choose the exit code.
                    responseMsg.SetErrorInfo(StatusCode.INVALIDSTATE, exception.Message);
                }

                // The unit may already have dropped the connection, for example after a failure,
                // so Disconnect is only called while it still reports being connected.
                if (unit.IsConnected)
                {
                    unit.Disconnect();
                }
                return responseMsg.IsOk() ? 0 : 1;
            }
        }

        #endregion

        #region Jobs

        private static void RunJob(Unit unit, string[] args, ResponseMsg responseMsg)
        {
            // Jobs such as info, given only the address and the name, get input 0. A non-numeric
            // input makes int.Parse throw FormatException, which Main catches.
            int input = args.Length > 2 ? int.Parse(args[2]) : 0;
            switch (args[1])
            {
                case "info":
                    UnitConfiguration configuration = unit.Capabilites;
                    Console.WriteLine("Model {0}, serial {1}, software {2}", configuration.ModelName, configuration.SerialNumber, configuration.SoftwareVersion);
                    foreach (UnitConfiguration.NetworkAdapter adapter in configuration.NetworkAdapters)
                    {
                        Console.WriteLine("Adapter {0}: {1} mask {2} gateway {3} MAC {4}", adapter.Name, adapter.IpAddress, adapter.SubnetMask, adapter.DefaultGateway, adapter.MacAddress);
                    }
                    foreach (UnitConfiguration.VideoPort port in configuration.VideoPorts)
                    {
                        Console.WriteLine("Port {0} \"{1}\": {2}, {3} {4}, control port {5}", port.InputId, port.Name,
                            port.IsInput ? "input" : port.IsOutput ? "output" : "disabled", port.ImageSize, port.Format, port.TcpPort);
                    }
                    Console.WriteLine("MAC address {0}", unit.MacAddress);
                    // Ping returns nothing, so "reachable" is printed whenever it returns without
                    // throwing.
                    unit.Ping();
                    Console.WriteLine("Ping: reachable");
                    break;

                case "header":
                    Run(() => unit.GetBitmapHeader(input, header => Console.WriteLine(
                        "Bitmap header: {0}x{1}, {2} bits, {3} planes, compression 0x{4:X8}, image size {5}, header size {6}",
                        header.biWidth, header.biHeight, header.biBitCount, header.biPlanes, header.biCompression, header.biSizeImage, header.biSize), responseMsg));
                    break;

                case "live":
                    // args[3] is the destination IP and args[4] its port. The stream is then left
                    // running for args[5] seconds before the input is checked and stopped.
                    Run(() => unit.StartVideoInput(input, args[3], int.Parse(args[4]), responseMsg));
                    if (responseMsg.IsOk())
                    {
                        Console.WriteLine("Streaming input {0} to {1}:{2}", input, args[3], args[4]);
                        // The invariant culture makes "1.5" mean one and a half seconds whatever
                        // the machine's locale.
                        Thread.Sleep(TimeSpan.FromSeconds(double.Parse(args[5], CultureInfo.InvariantCulture)));
                        // PingVideoInput and StopVideoInput are plain calls, not iterators, so
                        // they run on this thread without Run.
                        unit.PingVideoInput(input);
                        Console.WriteLine("Input {0} is running", input);
                        unit.StopVideoInput(input);
                        Console.WriteLine("Stream stopped");
                    }
                    break;

                case "ptz":
                    // Enum.Parse is case-sensitive and also accepts a numeric value. An unknown
                    // name throws ArgumentException, which Main reports.
                    CommandType command = (CommandType)Enum.Parse(typeof(CommandType), args[3]);
                    ParamValuePairContainer ptzParams = new ParamValuePairContainer();
                    for (int i = 4; i < args.Length; i++)
                    {
                        // "Speed=5" splits into "Speed" and "5". An argument without '=' has no
                        // pair[1] and throws, and text after a second '=' is dropped.
                        string[] pair = args[i].Split('=');
                        ptzParams.Add((ParameterType)Enum.Parse(typeof(ParameterType), pair[0]), new ParamValuePair(pair[1]));
                    }
                    Run(() => unit.ControlPtz(input, command, ptzParams, responseMsg));
                    if (responseMsg.IsOk())
                    {
                        Console.WriteLine("PTZ {0} on input {1} done", command, input);
                    }
                    break;

                case "checkptz":
                    Run(() => unit.CheckPTZPort(input, responseMsg));
                    if (responseMsg.IsOk())
                    {
                        Console.WriteLine("PTZ port of input {0} answers", input);
                    }
                    break;

                case "query":
                    List<ISequence> sequences = new List<ISequence>();
                    // The count is printed even when the query failed, because there is no IsOk
                    // check here. Main reports the failure afterwards.
                    Run(() => unit.QuerySequences(input, Time(args[3]), Time(args[4]), sequences, responseMsg));
                    Console.WriteLine("{0} sequences", sequences.Count);
                    foreach (ISequence sequence in sequences)
                    {
                        Console.WriteLine("{0} {1:u} to {2:u} at {3} fps{4}", sequence.SourceName, sequence.Start, sequence.End, sequence.Fps, sequence.IsProtected ? " (protected)" : string.Empty);
                    }
                    break;

                case "protect":
                case "unprotect":
                    // Both job names share this case, and args[1] picks which iterator runs. It
                    // also builds the printed verb, so "protect" with "ed" added gives
                    // "protected".
                    if (args[1] == "protect")
                    {
                        Run(() => unit.ProtectSequence(input, Time(args[3]), Time(args[4]), responseMsg));
                    }
                    else
                    {
                        Run(() => unit.UnprotectSequence(input, Time(args[3]), Time(args[4]), responseMsg));
                    }
                    if (responseMsg.IsOk())
                    {
                        Console.WriteLine("{0}ed input {1} from {2:u} to {3:u}", args[1], input, Time(args[3]), Time(args[4]));
                    }
                    break;

                case "play":
                    // The controller is opened by OpenSequence at args[3], moved to that same
                    // time, and then read frame by frame. Stop runs only after a successful open,
                    // while Close runs in every case.
                    using (PlaybackController playback = new PlaybackController(m_dispatcherQueue))
                    {
                        Trace(playback);
                        Run(() => unit.OpenSequence(input, Time(args[3]), playback, responseMsg));
                        if (responseMsg.IsOk())
                        {
                            Console.WriteLine("Playing {0} at {1} fps", playback.InputName, playback.Fps);
                            playback.Seek(Time(args[3]));
                            // Counts down from args[4], so a count of zero or less reads no
                            // frames.
                            for (int i = int.Parse(args[4]); i > 0; i--)
                            {
                                IVideoFrame frame = playback.GetFrame();
                                Console.WriteLine("Frame {0:yyyy-MM-dd HH:mm:ss.fff}Z #{1} {2} bytes", frame.Timestamp, frame.SequenceNumber, frame.DataSize);
                            }
                            playback.Stop();
                        }
                        playback.Close();
                    }
                    break;

                default:
                    // Main catches this exception, prints the unknown name and exits with 1.
                    throw new ArgumentException("Unknown job " + args[1]);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Wraps the iterator in an IterativeTask and blocks the calling thread until every step
        /// has finished on the shared queue, so results are ready on the next line.
        /// </summary>
        private static void Run(Func<IEnumerator<ITask>> job)
        {
            Arbiter.ExecuteToCompletion(m_dispatcherQueue, new IterativeTask(job));
        }

        /// <summary>
        /// Debug traces go to the error stream, results to the output.
        /// </summary>
        private static void Trace(DebugTraceBase traced)
        {
            traced.onDebugInfoEvent += message => Console.Error.WriteLine("[info] " + message);
            traced.onDebugWarningEvent += message => Console.Error.WriteLine("[warning] " + message);
            traced.onDebugErrorEvent += message => Console.Error.WriteLine("[error] " + message);
        }

        /// <summary>
        /// ResponseParams is created up front so that Main can read StatusCode and ErrorInfo
        /// without a null check.
        /// </summary>
        private static ResponseMsg NewResponseMsg()
        {
            ResponseMsg responseMsg = new ResponseMsg();
            responseMsg.ResponseParams = new ResponseParams();
            return responseMsg;
        }

        private static DateTime Time(string text)
        {
            // AssumeUniversal treats text without an offset as UTC, and AdjustToUniversal converts
            // text with one. So "10:00+02:00" gives 08:00 UTC, and "10:00" gives 10:00 UTC, both
            // with Kind Utc.
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        #endregion
    }
}
