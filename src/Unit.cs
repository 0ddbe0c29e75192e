/*
 * Wraps one networked video unit behind the IUnit interface. It drives a video equipment
 * controller, a storage controller created on first use, one PTZ controller per id and one live
 * video controller per video port, and all of them share the dispatcher queue given to the
 * constructor. Connect must run first: it connects the equipment controller, records the unit
 * address and parses the unit's reply strings into Configuration, whose VideoPorts array then
 * backs every input-based operation. The asynchronous operations are CCR iterators that yield
 * nested IterativeTasks and pass a single ResponseMsg through each step, checking IsOk before
 * moving on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Ccr.Core;
using GarvoNo.Sdk;
using System.Net;
using System.Net.Sockets;
using UnitDriverBase;
using UnitDriverCommon;
using GarvoNo.Sdk.Configuration;
using GarvoNo.Sdk.Playback;
using GarvoNo.Sdk.Live;
using GarvoNo.Sdk.Ptz;

namespace GarvoNo
{
    /// <summary>
    /// Each controller created here has its debug callbacks registered when it is created and
    /// unregistered before it is disposed, so its trace output reaches the callbacks of this
    /// object.
    /// </summary>
    public class Unit : DebugTraceBase, IUnit
    {
        #region Public Delegates

        /// <summary>
        /// Used by GetBitmapHeader to hand the stream header to the caller, and only after every
        /// step has succeeded.
        /// </summary>
        public delegate void ResponseCallback(BITMAPINFOHEADER bitMapInfoHeader);

        #endregion

        #region Private Members

        // Data members
        private ThreadSafeDictionary<int, PtzController> m_ptzControllerDict;
        /// <summary>
        /// Created on first use by OpenSequence, ProtectSequence, QuerySequences or
        /// UnprotectSequence and shared by all of them afterwards; each of them reconnects it when
        /// IsConnected is false, and Dispose releases it only if it was ever created.
        /// </summary>
        private StorageController m_storageController;
        /// <summary>
        /// Handed to every controller and video port this class creates, so all of their tasks run
        /// on the same queue.
        /// </summary>
        private DispatcherQueue m_dispatcherQueue;

        #endregion

        #region Public Properties

        /// <summary>
        /// Returns the same object as Configuration, so its contents are only filled in after
        /// Connect has parsed the unit's capabilities.
        /// </summary>
        public UnitConfiguration Capabilites
        {
            get { return Configuration; }
        }

        /// <summary>
        /// Reflects only the video equipment controller; the storage, PTZ and live video
        /// connections play no part in this value.
        /// </summary>
        public bool IsConnected
        {
            get { return VideoEquipementController.IsConnected; }
        }

        /// <summary>
        /// Finds the adapter whose IpAddress equals the address passed to Connect, ignoring case,
        /// and returns its MacAddress. If no adapter matches, the guard is given a false condition
        /// and the getter falls back to an empty string.
        /// </summary>
        public string MacAddress
        {
            get
            {
                Guard.Validate(Configuration.NetworkAdapters != null, "Invalid network configuration", onDebugErrorFromMember);
                foreach (var networkAdapter in Configuration.NetworkAdapters)
                {
                    // The comparison is textual, so the unit must report its address in the same
                    // written form as the one used in Connect.
                    if (networkAdapter.IpAddress.Equals(this.UnitAddress, StringComparison.CurrentCultureIgnoreCase))
                        return networkAdapter.MacAddress;
                }
                Guard.Validate(false, "Invalid network configuration", onDebugErrorFromMember);
                return string.Empty;
            }
        }

        #endregion

        #region Internal Properties

        /// <summary>
        /// Set only in the constructor; the parse methods fill its ModelName, VideoPorts,
        /// NetworkAdapters and related fields in place.
        /// </summary>
        internal UnitConfiguration Configuration
        {
            get;
            private set;
        }

        /// <summary>
        /// Set only after a successful equipment connect and cleared by Disconnect; every later
        /// controller connect uses it, and Ping rejects an empty value.
        /// </summary>
        private string UnitAddress
        {
            get;
            set;
        }

        /// <summary>
        /// Created in the constructor; it supplies the connection state and the three raw
        /// capability strings that ParseCapabilities reads.
        /// </summary>
        private VideoEquipementController VideoEquipementController
        {
            get;
            set;
        }
        #endregion

        #region Events

        /// <summary>
        /// Raised by Connect only after all capability strings parse without error.
        /// </summary>
        public event OnConnectDelegate OnConnect;
        /// <summary>
        /// Raised with an empty reason by Disconnect and with a failure text by Ping.
        /// </summary>
        public event OnDisconnectDelegate OnDisconnect;

        #endregion

        #region Constructor

        /// <summary>
        /// Only the equipment controller, the configuration and the PTZ dictionary are created
        /// here. The storage controller and the PTZ controllers are created on demand, and the
        /// video ports come from ParseVideoPortStats during Connect.
        /// </summary>
        public Unit(DispatcherQueue dispatcherQueue)
        {
            // Save dispatcher queue
            m_dispatcherQueue = dispatcherQueue;

            // Create video equipement controller
            VideoEquipementController = new VideoEquipementController(m_dispatcherQueue);
            RegisterDebugCallbacks(VideoEquipementController);

            // Create unit configuration
            Configuration = new UnitConfiguration();

            // Create the PTZ controller dictionary
            m_ptzControllerDict = new ThreadSafeDictionary<int, PtzController>();
        }

        #endregion

        #region DebugTraceBase Overrides

        /// <summary>
        /// The m_isDisposed flag makes repeated calls do nothing. Each controller has its debug
        /// callbacks unregistered before its Dispose, matching the registration made when it was
        /// created. Live video controllers are reached through Configuration.VideoPorts, so only
        /// ports created by a parse are released.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!m_isDisposed)
            {
                // If disposing equals true, dispose all managed 
                // and unmanaged resources.
                if (disposing)
                {
                    if (m_storageController != null)
                    {
                        UnregisterDebugCallbacks(m_storageController);
                        m_storageController.Dispose();
                    }

                    // Dispose video equipement controller
                    if (VideoEquipementController != null)
                    {
                        UnregisterDebugCallbacks(VideoEquipementController);
                        VideoEquipementController.Dispose();
                    }

                    // Dispose ptz controllers
                    if (m_ptzControllerDict != null)
                    {
                        foreach (var ptzController in m_ptzControllerDict.Values)
                        {
                            UnregisterDebugCallbacks(ptzController);
                            ptzController.Dispose();
                        }
                        // Cleared after disposal so the dictionary holds no disposed controllers.
                        m_ptzControllerDict.Clear();
                    }

                    // Dispose video port controllers
                    if (Configuration != null && Configuration.VideoPorts != null)
                    {
                        foreach (var videoPort in Configuration.VideoPorts)
                        {
                            if (videoPort != null && videoPort.LiveVideoController != null)
                            {
                                UnregisterDebugCallbacks(videoPort.LiveVideoController);
                                videoPort.LiveVideoController.Dispose();
                            }
                        }
                    }
                }

                // Set even when disposing is false, in which case no managed controller is
                // touched.
                m_isDisposed = true;
            }
        }

        #endregion

        #region IUnit Implementation

        /// <summary>
        /// Yielding the IterativeTask lets the CCR run the equipment connect to its end before this
        /// iterator resumes, so responseMsg already holds the outcome when it is checked. Only on
        /// success is the address stored and are the capabilities parsed. Any exception from
        /// parsing or from an OnConnect handler is turned into an INVALIDSTATE error on responseMsg
        /// instead of leaving the iterator.
        /// </summary>
        public IEnumerator<ITask> Connect(
            string ipAddress,
            ResponseMsg responseMsg)
        {
            FireOnDebugInfo("Connecting to unit at {0}...", ipAddress);

            // Connect on channel
            yield return new IterativeTask(() => VideoEquipementController.Connect(ipAddress, responseMsg));

            // Now parse capabilities
            if (responseMsg.IsOk())
            {
                // Set unit address
                UnitAddress = ipAddress;

                // Parse capabilities
                try
                {
                    FireOnDebugInfo("Getting capabilities...");
                    // UnitAddress is stored before this call, and MacAddress relies on both it and
                    // the adapters parsed here.
                    ParseCapabilities();
                    FireOnDebugInfo("Raising connection event...");
                    // Raised only after parsing succeeds, so handlers can rely on Configuration
                    // being filled.
                    RaiseConnectEvent();
                }
                catch (Exception exception)
                {
                    // Only the exception message is kept. The equipment controller stays
                    // connected, so IsConnected can still be true after this error.
                    responseMsg.SetErrorInfo(StatusCode.INVALIDSTATE, exception.Message);
                }
            }
            FireOnDebugInfo("Unit {0} at {1} is {2}", Configuration.ModelName, ipAddress, IsConnected ? "connected" : "not connected");
        }

        /// <summary>
        /// PreparePTZPort creates or reconnects the controller for inputId with the default 120
        /// second timeout and without skipping errors. On success the command and its parameters go
        /// to that controller. On failure the controller is disconnected, unregistered and removed,
        /// so the next call starts with a new one.
        /// </summary>
        public IEnumerator<ITask> ControlPtz(
            int inputId,
            CommandType command,
            ParamValuePairContainer ptzParams,
            ResponseMsg responseMsg)
        {
            // Drive PTZ
            Guard.Validate(IsConnected, "Not connected to unit", onDebugErrorFromMember);
            Guard.Validate(Configuration.VideoPorts != null, "Invalid configuration", onDebugErrorFromMember);

            // Connect if not connected
            yield return new IterativeTask(() => PreparePTZPort(inputId, responseMsg));

            // If successful
            if (responseMsg.IsOk())
            {
                // Control PTZ
                yield return new IterativeTask(() => m_ptzControllerDict[inputId].ControlPtz(command, ptzParams, responseMsg));
            }
            else
            {
                // Removing the controller here means a failed connect is never retried on the same
                // instance.
                m_ptzControllerDict[inputId].Disconnect();
                UnregisterDebugCallbacks(m_ptzControllerDict[inputId]);
                m_ptzControllerDict.Remove(inputId);
            }
        }

        /// <summary>
        /// Disconnects the equipment controller and every PTZ controller but keeps the PTZ
        /// controllers in the dictionary, so PreparePTZPort can reconnect them later. The storage
        /// controller and the live video controllers are not touched here.
        /// </summary>
        public void Disconnect()
        {
            FireOnDebugInfo("Disconnecting from video equipement at {0}", UnitAddress);
            VideoEquipementController.Disconnect();

            foreach (var ptzController in m_ptzControllerDict.Values)
            {
                ptzController.Disconnect();
            }

            // IsConnected is read after the disconnect call, so the log shows whether the
            // disconnect took effect.
            FireOnDebugInfo("Video equipement at {0} is {1}", UnitAddress, IsConnected ? "still connected" : "disconnected");

            // Passes an empty reason, whereas Ping passes a failure text. The address is cleared
            // only afterwards, so the log lines above still show it.
            RaiseDisconnectEvent(string.Empty);

            // Clear unit address
            UnitAddress = string.Empty;
        }

        /// <summary>
        /// Looks up the sequences on the selected port from startDate onward, using
        /// DateTime.MaxValue as the end bound. It then initialises playback with the port name, the
        /// Fps of the first returned sequence and the unit address. inputId is 1-based: input 1
        /// maps to VideoPorts[0].
        /// </summary>
        public IEnumerator<ITask> OpenSequence(
            int inputId,
            DateTime startDate,
            IPlayback playback,
            ResponseMsg responseMsg)
        {

            Guard.Validate(IsConnected, "Not connected to unit", onDebugErrorFromMember);
            Guard.Validate((inputId <= Configuration.VideoPorts.Length), "Invalid video input", onDebugErrorFromMember);

            // Set input
            var videoPort = Configuration.VideoPorts[inputId - 1];
            Guard.Validate(videoPort.Enabled, "Selected input is disabled", onDebugErrorFromMember);
            Guard.Validate(videoPort.IsInput, "Selected input is not and input", onDebugErrorFromMember);

            // Create storage controller if required, and connect it if it is not connected
            if (m_storageController == null || m_storageController.IsConnected == false)
            {
                if (m_storageController == null)
                {
                    m_storageController = new StorageController(m_dispatcherQueue);
                    RegisterDebugCallbacks(m_storageController);
                }

                // Connect to the storage
                yield return new IterativeTask(() => m_storageController.Connect(UnitAddress, responseMsg));
            }

            // Check if successful
            if (responseMsg.IsOk())
            {
                List<Sequence> allSequences = new List<Sequence>();

                // Get sequences at requested date
                yield return new IterativeTask(() => m_storageController.GetSequences(videoPort.Name, startDate, DateTime.MaxValue, allSequences, responseMsg));

                // If successful
                if (responseMsg.IsOk())
                {
                    // Validate if we have sequences
                    Guard.Validate(allSequences.Count > 0, "No sequences available at for the specified time", onDebugErrorFromMember);

                    // Get playback info
                    Sequence sequence = allSequences[0];

                    // Init playback
                    yield return new IterativeTask(() => playback.Init(videoPort.Name, sequence.Fps, UnitAddress, responseMsg));
                }
            }
        }

        /// <summary>
        /// Decides reachability from the equipment controller's IsConnected. When that is false it
        /// raises OnDisconnect with a reason, logs a warning and throws, so callers get both the
        /// event and the exception.
        /// </summary>
        public void Ping()
        {
            FireOnDebugInfo("Pinging video equipement at {0}", UnitAddress);
            // An empty address means Connect never succeeded or Disconnect has already cleared it.
            Guard.Validate(!string.IsNullOrEmpty(UnitAddress), "Not connected to the unit", onDebugErrorFromMember);

            if (VideoEquipementController.IsConnected == false)
            {
                // Raise that we have become disconnected
                RaiseDisconnectEvent("Ping operation failed");
                FireOnDebugWarning("Video equipement at {0} is unreachable", UnitAddress);
                throw new Exception("Unit unreachable");
            }

            FireOnDebugInfo("Video equipement at {0} is reachable", UnitAddress);
        }

        /// <summary>
        /// Connects the port's live video controller, asks it for the stream's BITMAPINFOHEADER,
        /// then disconnects it again, so the port is left disconnected after the query. The header
        /// reaches the caller through responseCallback, which is called only when both steps
        /// succeed; otherwise only responseMsg reports the outcome.
        /// </summary>
        public IEnumerator<ITask> GetBitmapHeader(
            int inputId,
            ResponseCallback responseCallback,
            ResponseMsg responseMsg)
        {
            FireOnDebugInfo("Setting up stream on video input #{0}", inputId);
            Guard.Validate(IsConnected, "Not connected to the unit", onDebugErrorFromMember);
            Guard.Validate((inputId <= Configuration.VideoPorts.Length), "Invalid video input", onDebugErrorFromMember);

            // Set input
            var videoPort = Configuration.VideoPorts[inputId - 1];
            FireOnDebugInfo("Selected video input={0}", videoPort.Name);
            Guard.Validate(videoPort.Enabled, "Selected input is disabled", onDebugErrorFromMember);
            Guard.Validate(videoPort.IsInput, "Selected input is not and input", onDebugErrorFromMember);

            // Connect video port to unit
            FireOnDebugInfo("Connecting video controller to unit {0}", UnitAddress);
            yield return new IterativeTask(() => videoPort.LiveVideoController.Connect(UnitAddress, responseMsg));

            // On successful connection setup the video controller
            if (responseMsg.IsOk())
            {
                // Initialised so the local is definitely assigned before use; the anonymous
                // delegate overwrites it when the controller reports a header.
                BITMAPINFOHEADER bmpHeader = new BITMAPINFOHEADER();
                FireOnDebugInfo("Setting up stream on video controller");
                yield return new IterativeTask(() =>
                        videoPort.LiveVideoController.GetBitmapHeader(
                            delegate(BITMAPINFOHEADER bmih)
                            {
                                bmpHeader = bmih;
                            },
                            responseMsg
                            )
                    );

                // Runs whether or not the header request succeeded, but only when the connect
                // above succeeded.
                videoPort.LiveVideoController.Disconnect();
                if (responseMsg.IsOk())
                {
                    FireOnDebugInfo("Stream setup on video input #{0}", inputId);
                    responseCallback(bmpHeader);
                }
            }
        }

        /// <summary>
        /// The guards carry the whole result, since nothing is returned. The input must exist, be
        /// an enabled input, and its live controller must report both a connection and a video
        /// connection.
        /// </summary>
        public void PingVideoInput(int inputId)
        {
            Guard.Validate(IsConnected, "Not connected to the unit", onDebugErrorFromMember);
            Guard.Validate((inputId <= Configuration.VideoPorts.Length), "Invalid video input", onDebugErrorFromMember);

            var videoPort = Configuration.VideoPorts[inputId - 1];

            Guard.Validate(videoPort.Enabled, "Selected input is disabled", onDebugErrorFromMember);
            Guard.Validate(videoPort.IsInput, "Selected input is not and input", onDebugErrorFromMember);
            // A port that GetBitmapHeader has queried is disconnected afterwards, so only a stream
            // started by StartVideoInput passes these two checks.
            Guard.Validate(videoPort.LiveVideoController.IsConnected, "Video input not running", onDebugErrorFromMember);
            Guard.Validate(videoPort.LiveVideoController.IsVideoConnected, "Video input not running", onDebugErrorFromMember);
        }

        /// <summary>
        /// Calls PreparePTZPort with skipError true and a 1 second timeout instead of the 120
        /// second default, so the probe returns quickly. Unlike ControlPtz it never removes the
        /// controller when the connect fails, so a controller created here stays in the dictionary.
        /// </summary>
        public IEnumerator<ITask> CheckPTZPort(int ptzId, ResponseMsg responseMsg)
        {
            Guard.Validate(ptzId <= Configuration.VideoPorts.Length, "Invalid ptz port", onDebugErrorFromMember);

            // Prepare ptz port
            yield return new IterativeTask(() => PreparePTZPort(ptzId, responseMsg, true, 1d));

        }

        /// <summary>
        /// Sequences in the range are fetched first only to learn which frame rates occur.
        /// Protection is then requested once per distinct Fps, each time over the whole range. For
        /// example, sequences at 25, 25 and 12 fps give the list [25, 12] and two protect calls.
        /// </summary>
        public IEnumerator<ITask> ProtectSequence(
            int inputId,
            DateTime sequenceProtectionStart,
            DateTime sequenceProtectionEnd,
            ResponseMsg responseMsg)
        {

            Guard.Validate(IsConnected, "Not connected to unit", onDebugErrorFromMember);
            Guard.Validate((inputId <= Configuration.VideoPorts.Length), "Invalid video input", onDebugErrorFromMember);
            
            // Set input
            var videoPort = Configuration.VideoPorts[inputId - 1];
            Guard.Validate(videoPort.Enabled, "Selected input is disabled", onDebugErrorFromMember);
            Guard.Validate(videoPort.IsInput, "Selected input is not and input", onDebugErrorFromMember);

            // Create storage controller if required, and connect it if it is not connected
            if (m_storageController == null || m_storageController.IsConnected == false)
            {
                if (m_storageController == null)
                {
                    m_storageController = new StorageController(m_dispatcherQueue);
                    RegisterDebugCallbacks(m_storageController);
                }
                
                // Connect to the storage
                yield return new IterativeTask(() => m_storageController.Connect(UnitAddress, responseMsg));
            }

            // Check if successful
            if (responseMsg.IsOk())
            {
                List<Sequence> allSequences = new List<Sequence>();

                // Get sequences within sequence protection bounds
                yield return new IterativeTask(() =>
                        m_storageController.GetSequences(
                            videoPort.Name, 
                            sequenceProtectionStart, 
                            sequenceProtectionEnd, 
                            allSequences, 
                            responseMsg)
                    );

                // If successful
                if (responseMsg.IsOk())
                {
                    // Build list of unique fps
                    List<int> uniqueFps = new List<int>();
                    // Keeps the rates in order of first appearance; Contains makes this quadratic,
                    // which matters only for long sequence lists.
                    foreach (var sequence in allSequences)
                    {
                        if (uniqueFps.Contains(sequence.Fps) == false)
                        {
                            uniqueFps.Add(sequence.Fps);
                        }
                    }

                    // Now iterate over existing FPS and call fps protect sequence
                    foreach (var fps in uniqueFps)
                    {
                        // Reset for every rate, so a callback that never fires leaves null instead
                        // of the result from the previous rate.
                        string result = null;
                        // Call protect with the sequence filter fps
                        yield return new IterativeTask(() =>
                                m_storageController.ProtectSequence(
                                    videoPort.Name,
                                    fps,
                                    sequenceProtectionStart,
                                    sequenceProtectionEnd,
                                    delegate(string s)
                                    {
                                        result = s;
                                    },
                                    responseMsg
                                )
                            );

                        // Validate the response
                        Response.Validate(result, "Could not protect sequence for the specified time range.");
                    }
                }
            }
        }

        /// <summary>
        /// Fetches the sequences between startDate and endDate, then fetches the protected
        /// sequences for each distinct Fps; that storage call takes no time range. The protected
        /// lists are joined and passed with the full list to SequenceMerger.Merge. The merged
        /// result is appended to the caller's sequences list, which is not cleared first.
        /// </summary>
        public IEnumerator<ITask> QuerySequences(
            int inputId,
            DateTime startDate,
            DateTime endDate,
            List<ISequence> sequences,
            ResponseMsg responseMsg)
        {
            Guard.Validate(IsConnected, "Not connected to unit", onDebugErrorFromMember);
            Guard.Validate((inputId <= Configuration.VideoPorts.Length), "Invalid video input", onDebugErrorFromMember);

            // Set input
            var videoPort = Configuration.VideoPorts[inputId - 1];
            Guard.Validate(videoPort.Enabled, "Selected input is disabled", onDebugErrorFromMember);
            Guard.Validate(videoPort.IsInput, "Selected input is not and input", onDebugErrorFromMember);

            // Create storage controller if required, and connect it if it is not connected
            if (m_storageController == null || m_storageController.IsConnected == false)
            {
                if (m_storageController == null)
                {
                    m_storageController = new StorageController(m_dispatcherQueue);
                    RegisterDebugCallbacks(m_storageController);
                }

                // Connect to the storage
                yield return new IterativeTask(() => m_storageController.Connect(UnitAddress, responseMsg));
            }

            if (responseMsg.IsOk())
            {
                List<Sequence> allSequences = new List<Sequence>();

                // Get sequences within the requested bounds
                yield return new IterativeTask(() =>
                        m_storageController.GetSequences(
                            videoPort.Name,
                            startDate,
                            endDate,
                            allSequences,
                            responseMsg)
                    );

                // Validate that we have sequences
                if (responseMsg.IsOk())
                {
                    // Build list of unique fps
                    var uniqueFps = new List<int>();
                    // Same first-appearance rate list as in ProtectSequence.
                    foreach (var sequence in allSequences)
                    {
                        if (uniqueFps.Contains(sequence.Fps) == false)
                        {
                            uniqueFps.Add(sequence.Fps);
                        }
                    }

                    // Define all protected sequences
                    var allProtectedSequences = new List<Sequence>();

                    // Get protected sequences for each FPS
                    foreach (var fps in uniqueFps)
                    {
                        // Get protected sequences of fps
                        var sequencesAtSpecifiedFrameRate = new List<Sequence>();
                        // A fresh list per rate keeps the output of a failed call out of the
                        // combined list.
                        yield return new IterativeTask(() =>
                                m_storageController.GetProtectedSequences(
                                    videoPort.Name,
                                    fps,
                                    sequencesAtSpecifiedFrameRate,
                                    responseMsg
                                )
                            );
                        // On success aggregate to the sequence list
                        if (responseMsg.IsOk())
                        {
                            allProtectedSequences.AddRange(sequencesAtSpecifiedFrameRate);
                        }
                        else
                        {
                            // Stops at the first failing rate; the failure stays in responseMsg,
                            // and the merge below is skipped.
                            break;
                        }
                    }

                    // Merge the results
                    if (responseMsg.IsOk())
                    {
                        // Appends, so anything already in the caller's list is kept and is also
                        // logged below.
                        sequences.AddRange(SequenceMerger.Merge(allProtectedSequences, allSequences));
                        // Numbering starts at 1 and covers everything in the caller's list,
                        // including entries it held before this call.
                        int count = 1;
                        foreach (Sequence seq in sequences)
                        {
                            // The "u" format prints each time as a sortable universal date and
                            // time.
                            FireOnDebugInfo("{0} Sequence from {1} to {2} (Protected {3})", count, seq.Start.ToString("u"), seq.End.ToString("u"), seq.IsProtected);
                            count++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Validates the input and the destination, connects the port's live controller to the unit
        /// and starts the stream to destinationIp and destinationPort. The controller stays
        /// connected afterwards until StopVideoInput disconnects it.
        /// </summary>
        public IEnumerator<ITask> StartVideoInput(int inputId, string destinationIp, int destinationPort, ResponseMsg responseMsg)
        {
            FireOnDebugInfo("Setting up stream on video input #{0} to destination {1}:{2}", inputId, destinationIp, destinationPort);
            Guard.Validate(IsConnected, "Not connected to the unit", onDebugErrorFromMember);
            Guard.Validate((inputId <= Configuration.VideoPorts.Length), "Invalid video input", onDebugErrorFromMember);

            // Set input
            var videoPort = Configuration.VideoPorts[inputId - 1];
            FireOnDebugInfo("Selected video input={0}", videoPort.Name);
            Guard.Validate(videoPort.Enabled, "Selected input is disabled", onDebugErrorFromMember);
            Guard.Validate(videoPort.IsInput, "Selected input is not and input", onDebugErrorFromMember);

            // Set destination IP
            IPAddress destination;
            // TryParse both validates the text and produces the IPAddress passed to StartDevice. A
            // host name is rejected, since TryParse only accepts literal IPv4 or IPv6 text.
            Guard.Validate(IPAddress.TryParse(destinationIp, out destination), "Invalid destination IP", onDebugErrorFromMember);

            // Connect video port to unit
            FireOnDebugInfo("Connecting video controller to unit {0}", UnitAddress);
            yield return new IterativeTask(() => videoPort.LiveVideoController.Connect(UnitAddress, responseMsg));

            // On successful connection setup the video controller
            if (responseMsg.IsOk())
            {
                FireOnDebugInfo("Setting up stream on video controller to {0}:{1}", destination, destinationPort);
                yield return new IterativeTask(() => videoPort.LiveVideoController.StartDevice(destination, destinationPort, responseMsg));

                if (responseMsg.IsOk())
                {
                    FireOnDebugInfo("Stream setup on video input #{0}", inputId);
                }
            }
        }

        /// <summary>
        /// Unlike StartVideoInput it does not check Enabled or IsInput, so any port in range has
        /// its live controller disconnected.
        /// </summary>
        public void StopVideoInput(int inputId)
        {
            FireOnDebugInfo("Stopping stream on video input #{0}", inputId);
            Guard.Validate(IsConnected, "Not connected to the unit", onDebugErrorFromMember);
            Guard.Validate((inputId <= Configuration.VideoPorts.Length), "Invalid video input", onDebugErrorFromMember);

            var videoPort = Configuration.VideoPorts[inputId - 1];

            videoPort.LiveVideoController.Disconnect();
            FireOnDebugInfo("Stream stopped on video input #{0}", inputId);
        }

        /// <summary>
        /// Follows the same steps as ProtectSequence, but passes fps after the time range to the
        /// storage UnprotectSequence. It also checks the callback result only when responseMsg is
        /// ok.
        /// </summary>
        public IEnumerator<ITask> UnprotectSequence(
            int inputId, 
            DateTime sequenceProtectionStart,
            DateTime sequenceProtectionEnd,
            ResponseMsg responseMsg)
        {

            Guard.Validate(IsConnected, "Not connected to unit", onDebugErrorFromMember);
            Guard.Validate((inputId <= Configuration.VideoPorts.Length), "Invalid video input", onDebugErrorFromMember);

            // Set input
            var videoPort = Configuration.VideoPorts[inputId - 1];
            Guard.Validate(videoPort.Enabled, "Selected input is disabled", onDebugErrorFromMember);
            Guard.Validate(videoPort.IsInput, "Selected input is not and input", onDebugErrorFromMember);

            // Create storage controller if required, and connect it if it is not connected
            if (m_storageController == null || m_storageController.IsConnected == false)
            {
                if (m_storageController == null)
                {
                    m_storageController = new StorageController(m_dispatcherQueue);
                    RegisterDebugCallbacks(m_storageController);
                }

                // Connect to the storage
                yield return new IterativeTask(() => m_storageController.Connect(UnitAddress, responseMsg));
            }

            List<Sequence> allSequences = new List<Sequence>();

            // Get sequences within sequence protection bounds
            yield return new IterativeTask(() =>
                    m_storageController.GetSequences(
                        videoPort.Name,
                        sequenceProtectionStart,
                        sequenceProtectionEnd,
                        allSequences,
                        responseMsg)
                );

            // Check if successful
            if (responseMsg.IsOk())
            {
                // Build list of unique fps
                List<int> uniqueFps = new List<int>();
                foreach (Sequence sequence in allSequences)
                {
                    if (uniqueFps.Contains(sequence.Fps) == false)
                    {
                        uniqueFps.Add(sequence.Fps);
                    }
                }
                foreach (var fps in uniqueFps)
                {
                    // Reset for every rate, as in ProtectSequence.
                    string result = null;
                    // Call unprotect with the sequence filter fps
                    yield return new IterativeTask(() =>
                            m_storageController.UnprotectSequence(videoPort.Name,
                                                                sequenceProtectionStart,
                                                                sequenceProtectionEnd,
                                                                fps,
                                                                delegate(string s)
                                                                {
                                                                    result = s;
                                                                },
                                                                responseMsg
                                                            )
                        );

                    // Validate the response
                    if (responseMsg.IsOk())
                    {
                        Response.Validate(result, "Could not unprotect sequence for the specified time range.");
                    }
                }
            }

        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Creates and registers a controller for ptzId when none exists, and connects it when it
        /// is new or has lost its connection. A controller that is already connected is left as it
        /// is, and responseMsg is not touched. The second constructor argument is 8000 plus the id,
        /// so id 3 gives 8003, and skipError and timeoutInSeconds go unchanged to the controller's
        /// Connect.
        /// </summary>
        private IEnumerator<ITask> PreparePTZPort(
            int ptzId,
            ResponseMsg responseMsg,
            bool skipError = false,
            double timeoutInSeconds = 120d
            )
        {
            // Check for existing ptz controller
            bool controllerExisted = m_ptzControllerDict.ContainsKey(ptzId);

            // Check if ptz controller is not yet connected
            if (controllerExisted == false || m_ptzControllerDict[ptzId].IsConnected == false)
            {
                if (controllerExisted == false)
                {
                    // Create a new PTZ controller
                    m_ptzControllerDict[ptzId] = new PtzController("PTZ", 8000 + ptzId, m_dispatcherQueue);
                    RegisterDebugCallbacks(m_ptzControllerDict[ptzId]);
                }
                // Connect the ptz controller
                yield return new IterativeTask(() => m_ptzControllerDict[ptzId].Connect(UnitAddress, responseMsg, skipError, timeoutInSeconds));
            }
        }

        /// <summary>
        /// Splits a key of the form name[n] into its name and index, so "vpLabel[2]" gives keyValue
        /// "vpLabel" and index 2. It returns false with index -1 when there is no '[' or no ']'
        /// after it. Text after ']' is ignored, and "x[a]" still returns true, with index 0,
        /// because TryParse writes 0 on failure.
        /// </summary>
        private static bool ExtractIndexedSetting(string key, out string keyValue, out int index)
        {
            int indexStart = key.IndexOf('[');

            // Check if existing
            if (indexStart == -1)
            {
                keyValue = string.Empty;
                index = -1;
                return false;
            }

            // Find  index end
            var indexEnd = key.IndexOf(']', indexStart + 1);

            // Check if terminated
            if (indexEnd == -1)
            {
                keyValue = string.Empty;
                index = -1;
                return false;
            }

            // Extract sub section
            var indexStr = key.Substring(indexStart + 1, indexEnd - indexStart - 1);

            // The parse result is not checked; callers reject an index outside their array's range
            // instead.
            int.TryParse(indexStr, out index);

            keyValue = key.Substring(0, indexStart);

            return true;
        }

        /// <summary>
        /// Uses Response to decide whether the reply succeeded, then drops everything up to the
        /// first space and splits the rest on ", ". For a reply Response accepts, such as S
        /// nVideoPortCount=2, vpLabel[1]="Cam", the settings are nVideoPortCount=2 and
        /// vpLabel[1]="Cam".
        /// </summary>
        private static bool IsResultValid(string resultString, out string[] settings)
        {
            Response response = new Response(resultString);

            // Validate if ok
            if (response.IsOk == false)
            {
                settings = null;
                return false;
            }

            // Remove response and return settings
            var result = resultString.Substring(resultString.IndexOf(' ')).Trim();
            // RemoveEmptyEntries drops the empty pieces left by doubled or trailing separators.
            settings = result.Split(new string[] { ", " }, StringSplitOptions.RemoveEmptyEntries);

            return true;
        }

        /// <summary>
        /// Reads the three reply strings exposed by the equipment controller and fills
        /// Configuration from them. Any of the parsers may throw, and Connect turns that into an
        /// error response; video ports are parsed before network adapters.
        /// </summary>
        private void ParseCapabilities()
        {
            // Parse system 
            this.ParseSystemInfo(VideoEquipementController.SystemInfo);

            // Parse video port stats
            this.ParseVideoPortStats(VideoEquipementController.VideoPortStats);

            // Parse network adapter info
            this.ParseNetworkAdapterInfos(VideoEquipementController.NetworkAdapterInfos);
        }

        /// <summary>
        /// Works in two passes, so the count can appear anywhere in the reply. The first pass finds
        /// networkAdapterCount and allocates that many empty adapters; the second fills them from
        /// keys such as ipAddress[0]. Adapter indexes are 0-based, unlike the 1-based video port
        /// indexes. Without a count entry, NetworkAdapters keeps whatever array it already held.
        /// </summary>
        internal void ParseNetworkAdapterInfos(string networkAdapterInfos)
        {
            string[] settings = null;

            // Parse string
            if (IsResultValid(networkAdapterInfos, out settings) == false)
            {
                throw new Exception("Network adapter info returned are invalid");
            }

            // Extract information
            foreach (var item in settings)
            {
                var keyValue = item.Split('=');

                // Get key
                if (keyValue.Length != 2) continue;

                var key = keyValue[0];

                // Check for system information
                if (key.Equals("networkAdapterCount", StringComparison.InvariantCultureIgnoreCase))
                {
                    var value = keyValue[1];
                    var adapterCount = value.IntValue();

                    // The count can't exceed the number of entries in the reply; for example, 3
                    // entries with a count of 5 throws.
                    if (adapterCount < 0 || adapterCount > settings.Length)
                    {
                        throw new Exception("Network adapter info returned are invalid");
                    }

                    // Create nvr adapters
                    Configuration.NetworkAdapters = new UnitConfiguration.NetworkAdapter[adapterCount];

                    for (int i = 0; i < adapterCount; i++)
                    {
                        Configuration.NetworkAdapters[i] = new UnitConfiguration.NetworkAdapter();
                    }
                    // Stops at the first count entry, so a repeated count is ignored.
                    break;
                }
            }

            foreach (var item in settings)
            {
                var keyValue = item.Split('=');

                // Get key
                if (keyValue.Length != 2) continue;

                var key = keyValue[0];
                var value = keyValue[1];

                string indexedValueKey;
                int index;

                if (ExtractIndexedSetting(key, out indexedValueKey, out index))
                {
                    // Indexes outside 0 to count-1 are skipped silently, and so is every indexed
                    // key when no adapter array exists.
                    if (Configuration.NetworkAdapters == null || index < 0 || index >= Configuration.NetworkAdapters.Length)
                    {
                        continue;
                    }

                    var networkAdapter = Configuration.NetworkAdapters[index];

                    // Names are matched case-sensitively here, while the count key above ignores
                    // case; unknown names are ignored.
                    switch (indexedValueKey)
                    {
                        case "ipAddress":
                            // Surrounding double quotes are stripped from each text value, so
                            // "Lan" in quotes becomes Lan.
                            networkAdapter.IpAddress = value.Trim(new char[] { '\"' });
                            break;
                        case "gateway":
                            networkAdapter.DefaultGateway = value.Trim(new char[] { '\"' });
                            break;
                        case "subnetMask":
                            networkAdapter.SubnetMask = value.Trim(new char[] { '\"' });
                            break;
                        case "name":
                            networkAdapter.Name = value.Trim(new char[] { '\"' });
                            break;
                        case "macAddress":
                            networkAdapter.MacAddress = value.Trim(new char[] { '\"' });
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads only unindexed keys and copies the model name, serial number and software revision
        /// into Configuration, stripping the surrounding quotes. Indexed and unknown keys are
        /// ignored.
        /// </summary>
        internal void ParseSystemInfo(string systemInfo)
        {
            string[] settings = null;

            // Parse string
            if (IsResultValid(systemInfo, out settings) == false)
            {
                throw new Exception("System info returned are invalid");
            }

            // Extract information
            foreach (var item in settings)
            {
                var keyValue = item.Split('=');

                // Get key
                if (keyValue.Length != 2) continue;

                var key = keyValue[0];
                var value = keyValue[1];

                // Check for indexed setting (should be an index!!!

                int index;
                string indexedValueKey;
                var indexed = ExtractIndexedSetting(key, out indexedValueKey, out index);

                if (indexed == false)
                {
                    switch (key)
                    {
                        case "szModelName":
                            Configuration.ModelName = value.Trim(new char[] { '\"' });
                            break;
                        case "szSerialNumber":
                            Configuration.SerialNumber = value.Trim(new char[] { '\"' });
                            break;
                        case "szSoftwareRevision":
                            Configuration.SoftwareVersion = value.Trim(new char[] { '\"' });
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// A single pass both allocates ports when it meets nVideoPortCount and fills them from
        /// indexed keys. Indexed entries that come before the count are therefore skipped when no
        /// array exists yet. Port indexes are 1-based: vpLabel[1] fills VideoPorts[0], whose
        /// InputId is 1, matching the inputId rule of the public methods.
        /// </summary>
        internal void ParseVideoPortStats(string videoPortStats)
        {
            string[] settings = null;

            // Parse string
            if (IsResultValid(videoPortStats, out settings) == false)
            {
                throw new Exception("Video Port stats returned are invalid");
            }

            // Extract information
            foreach (var item in settings)
            {
                var keyValue = item.Split('=');

                // Get key
                if (keyValue.Length != 2) continue;

                var key = keyValue[0];
                var value = keyValue[1];

                // Check for system information
                if (key.Equals("nVideoPortCount", StringComparison.InvariantCultureIgnoreCase))
                {
                    var portCount = value.IntValue();

                    // Same bound as for adapters: for example, a count of 6 in a reply of 4
                    // entries throws.
                    if (portCount < 0 || portCount > settings.Length)
                    {
                        throw new Exception("Video Port stats returned are invalid");
                    }

                    // Create nvr ports
                    Configuration.VideoPorts = new UnitConfiguration.VideoPort[portCount];

                    for (int i = 0; i < portCount; i++)
                    {
                        // Each port gets the shared dispatcher queue, and InputId is i + 1, so
                        // array slot 0 is input 1.
                        var nvrPort = new UnitConfiguration.VideoPort(m_dispatcherQueue);
                        nvrPort.InputId = i + 1;
                        Configuration.VideoPorts[i] = nvrPort;
                    }
                }
                else
                {
                    string indexedValueKey;
                    int index;

                    if (ExtractIndexedSetting(key, out indexedValueKey, out index))
                    {
                        // Accepts 1 to count; index 0, which a non-numeric index also produces, is
                        // skipped.
                        if (Configuration.VideoPorts == null || index < 1 || index > Configuration.VideoPorts.Length)
                        {
                            continue;
                        }

                        var videoPort = Configuration.VideoPorts[index - 1];
                        if (videoPort != null)
                        {
                            switch (indexedValueKey)
                            {
                                case "vpActiveInput":
                                    // Note: do not use s_bActiveInput!
                                    videoPort.ActiveInput = value.BoolValue();
                                    break;
                                case "vpDirection":
                                    // Note: do nor use s_Direction
                                    var direction = value.Trim(new char[] { '\"' });
                                    // One direction value sets three flags, compared without case.
                                    // "INPUT" makes the port enabled and an input, "OUTPUT" makes
                                    // it enabled and an output, and "DISABLED" clears all three.
                                    // Any other text leaves the port enabled but neither an input
                                    // nor an output, so the input checks of the public methods
                                    // reject it.
                                    videoPort.Enabled = !direction.Equals("DISABLED", StringComparison.InvariantCultureIgnoreCase);
                                    videoPort.IsInput = direction.Equals("INPUT", StringComparison.InvariantCultureIgnoreCase);
                                    videoPort.IsOutput = direction.Equals("OUTPUT", StringComparison.InvariantCultureIgnoreCase);
                                    break;
                                case "vpBandwidth":
                                    videoPort.Bandwidth = value.IntValue();
                                    break;
                                case "vpImageSize":
                                    videoPort.ImageSize = value.Trim(new char[] { '\"' });
                                    break;
                                case "vpLabel":
                                    videoPort.Name = value.Trim(new char[] { '\"' });
                                    break;
                                case "vpPortNumber":
                                    videoPort.PortNumber = value.IntValue();
                                    break;
                                case "vpSlotNumber":
                                    videoPort.SlotNumber = value.IntValue();
                                    break;
                                case "vpStatus":
                                    videoPort.Status = value.IntValue();
                                    break;
                                case "vpTcpPort":
                                    videoPort.TcpPort = value.IntValue();
                                    // The live controller's debug callbacks are registered when
                                    // the port's TCP port arrives, which pairs with the unregister
                                    // call in Dispose.
                                    RegisterDebugCallbacks(videoPort.LiveVideoController);
                                    break;
                                case "vpVideoFormat":
                                    videoPort.Format = value.Trim(new char[] { '\"' });
                                    break;
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Copies the delegate to a local first, so a handler removed on another thread between the
        /// null check and the call can't cause a call on null.
        /// </summary>
        private void RaiseConnectEvent()
        {
            var handler = OnConnect;

            if (handler != null)
            {
                handler();
            }
        }

        /// <summary>
        /// Uses the same local-copy pattern as RaiseConnectEvent; reason is empty from Disconnect
        /// and a failure text from Ping.
        /// </summary>
        private void RaiseDisconnectEvent(string reason)
        {
            var handler = OnDisconnect;

            if (handler != null)
            {
                handler(reason);
            }
        }

        #endregion

    }
}
