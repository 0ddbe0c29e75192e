namespace GarvoNo.Sdk.Ptz
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Microsoft.Ccr.Core;
    using UnitDriverBase;
    using UnitDriverCommon;

    /// <summary>
    /// This is the class for doing PTZ command
    /// </summary>
    internal sealed class PtzController : ControllerBase
    {
        private delegate IEnumerator<ITask> PtzCommandHandler(ParamValuePairContainer ptzParams, ResponseMsg responseMsg);

        #region Private Members

        /// <summary>
        /// One handler per command type, filled once in the constructor; ControlPtz looks commands
        /// up here and nothing else adds to it.
        /// </summary>
        private Dictionary<CommandType, PtzCommandHandler> m_ptzCommandHandlers;
        /// <summary>
        /// The three speeds are kept between calls because every move command sends pan, tilt and
        /// zoom together. A handler that changes one axis resends the other two as last stored, so
        /// starting zoom does not stop a running pan or tilt.
        /// </summary>
        private int m_tiltSpeed;
        private int m_panSpeed;
        private int m_zoomSpeed;

        #endregion Private Members

        #region Constructor(s)

        /// <summary>
        /// Initializes a new instance of the <see cref="PtzController"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="controlPort">The control port.</param>
        /// <param name="dispatcherQueue">The dispatcher queue.</param>
        public PtzController(string name, int controlPort, DispatcherQueue dispatcherQueue)
            : base(name, controlPort, dispatcherQueue, true)
        {
            // Must run before any ControlPtz call, since the lookup there reads the dictionary
            // without a null check.
            InitializeHandlers();
        }

        #endregion Constructor(s)

        #region Public Methods

            /// <summary>
            /// No-op. Called when the driver completed logging in.
            /// </summary>
            /// <param name="responseMsg">The response MSG.</param>
            /// <returns></returns>
        protected override IEnumerator<ITask> OnConnected(ResponseMsg responseMsg)
        {
            yield break;
        }
        
        /// <summary>
        /// Control the PTZ.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="ptzParams">The PTZ params.</param>
        /// <param name="responseMsg">The response MSG.</param>
        /// <returns></returns>
        /// <exception cref="FaultException">
        /// PTZ command failed.
        /// </exception>
        public IEnumerator<ITask> ControlPtz(CommandType command, ParamValuePairContainer ptzParams, ResponseMsg responseMsg)
        {
            PtzCommandHandler commandHandler;
            // A command with no handler is only logged. Nothing is sent to the unit and no failure
            // reaches the caller.
            if (!m_ptzCommandHandlers.TryGetValue(command, out commandHandler))
            {
                FireOnDebugInfo("Unimplemented PTZ command {0}.", command);
            }
            else
            {
                FireOnDebugInfo("Sending PTZ command {0}.", command);

                // The caller's iterator resumes only after the handler has finished its send,
                // receive and validation, so the command is complete when ControlPtz returns.
                yield return new IterativeTask(delegate { return commandHandler(ptzParams, responseMsg); });
            }
        }

        #endregion Public Methods

        #region Private static methods

        /// <summary>
        /// Determines whether [is response valid] [the specified result string].
        /// </summary>
        /// <param name="resultString">The result string.</param>
        /// <param name="returnValue">The return value.</param>
        /// <returns>
        /// 	<c>true</c> if [is response valid] [the specified result string]; otherwise, <c>false</c>.
        /// </returns>
        private static bool IsResponseValid(string resultString, out int returnValue)
        {
            var result = new Response(resultString);
            if (!result.IsOk)
            {
                // A reply that is not OK gives -1 and false, so callers must check the return
                // before using the value.
                returnValue = -1;
                return false;
            }

            // Ok [192.168.200.50]: OK pan=65535 tilt=65535 zoom=65535
            string val = resultString.Substring(resultString.IndexOf(' ')).Trim();

            // Only the text between the first and second '=' after the first space is parsed. A
            // reply with no '=' there gives -1 and false.
            string[] parts = val.Split('=');
            if (parts.Length < 2)
            {
                returnValue = -1;
                return false;
            }

            // If that text is not a plain integer, TryParse returns false and sets the value to 0.
            return Int32.TryParse(parts[1], out returnValue);
        }

        /// <summary>
        /// Determines whether [is response valid] [the specified result string].
        /// </summary>
        /// <param name="resultString">The result string.</param>
        /// <returns>
        /// 	<c>true</c> if [is response valid] [the specified result string]; otherwise, <c>false</c>.
        /// </returns>
        private static bool IsResponseValid(string resultString)
        {
            var result = new Response(resultString);
            return result.IsOk;
        }
        #endregion Private static methods

        #region Private Methods

        /// <summary>
        /// Goes to preset.
        /// </summary>
        /// <param name="ptzParams">The PTZ params.</param>
        /// <param name="responseMsg">The response MSG.</param>
        /// <returns></returns>
        /// <exception cref="FaultException">
        /// PTZ command failed.
        /// </exception>
        private IEnumerator<ITask> GotoPreset(ParamValuePairContainer ptzParams, ResponseMsg responseMsg)
        {
            string response = null;
            // Without a PanTiltPresetCurrentIndex parameter, or if its value is not an integer,
            // preset 0 is requested.
            int presetId = 0;
            ParamValuePair paramGotoPreset;
            if (ptzParams.TryGetValue(ParameterType.PanTiltPresetCurrentIndex, out paramGotoPreset))
            {
                paramGotoPreset.TryGetIntValue(out presetId);
            }
                        
            yield return new IterativeTask(delegate
                                         {
                                             // The reply is captured by the callback and read only
                                             // after the send task completes. If no reply arrives,
                                             // response stays null.
                                             return ProtocolClient.SendReceiveCommand(Protocol.GetPtzGotoPresetCommand(presetId), delegate(string s) { response = s; }, responseMsg, true, false);
                                         });

            // A reply that is not OK is reported as a failure here, after the command has already
            // reached the unit.
            Guard.Validate(IsResponseValid(response), "PTZ command failed", onDebugErrorFromMember);           
        }
        
        /// <summary>
        /// Homes the specified PTZ params.
        /// </summary>
        /// <param name="ptzParams">The PTZ params.</param>
        /// <param name="responseMsg">The response MSG.</param>
        /// <returns></returns>
        /// <exception cref="FaultException">
        /// PTZ command failed.
        /// </exception>
        private IEnumerator<ITask> Home(ParamValuePairContainer ptzParams, ResponseMsg responseMsg)
        {
            string response = null;          
            yield return new IterativeTask(delegate
                                         {
                                             return ProtocolClient.SendReceiveCommand(Protocol.PtzHomeCommand, delegate(string s) { response = s; }, responseMsg, true, false);
                                         });

            Guard.Validate(IsResponseValid(response), "PTZ command failed", onDebugErrorFromMember); 
        }

        /// <summary>
        /// Initializes the handlers.
        /// </summary>
        private void InitializeHandlers()
        {
            // Add throws on a duplicate key, so each command type can be registered only once.
            m_ptzCommandHandlers = new Dictionary<CommandType, PtzCommandHandler>();

            m_ptzCommandHandlers.Add(CommandType.StartPanTilt, StartPanTilt);
            m_ptzCommandHandlers.Add(CommandType.StopPanTilt, StopPanTilt);
            m_ptzCommandHandlers.Add(CommandType.StartZoom, StartZoom);
            m_ptzCommandHandlers.Add(CommandType.StopZoom, StopZoom);
            m_ptzCommandHandlers.Add(CommandType.StartIris, StartIris);
            m_ptzCommandHandlers.Add(CommandType.StopIris, StopIris);
            m_ptzCommandHandlers.Add(CommandType.StartFocus, StartFocus);
            m_ptzCommandHandlers.Add(CommandType.StopFocus, StopFocus);
            m_ptzCommandHandlers.Add(CommandType.PtzHome, Home);
            m_ptzCommandHandlers.Add(CommandType.GotoPreset, GotoPreset);
            m_ptzCommandHandlers.Add(CommandType.SetPreset, SetPreset);
        }

        /// <summary>
        /// Sets the preset.
        /// </summary>
        /// <param name="ptzParams">The PTZ params.</param>
        /// <param name="responseMsg">The response MSG.</param>
        /// <returns></returns>
        /// <exception cref="FaultException">
        /// PTZ command failed.
        /// </exception>
        private IEnumerator<ITask> SetPreset(ParamValuePairContainer ptzParams, ResponseMsg responseMsg)
        {
            string response = null;

            // As in GotoPreset, a missing or non-integer index stores preset 0.
            int presetId = 0;

            ParamValuePair paramSetPreset;
            if (ptzParams.TryGetValue(ParameterType.PanTiltPresetCurrentIndex, out paramSetPreset))
            {
                paramSetPreset.TryGetIntValue(out presetId);
            }

            yield return new IterativeTask(delegate
                                         {
                                             return ProtocolClient.SendReceiveCommand(Protocol.GetPtzSetPresetCommand(presetId), delegate(string s) { response = s; }, responseMsg, true, false);
                                         });

            Guard.Validate(IsResponseValid(response), "PTZ command failed", onDebugErrorFromMember); 
        }

        /// <summary>
        /// Starts the focus.
        /// </summary>
        /// <param name="ptzParams">The PTZ params.</param>
        /// <param name="responseMsg">The response MSG.</param>
        /// <returns></returns>
        /// <exception cref="FaultException">
        /// PTZ command failed.
        /// </exception>
        private IEnumerator<ITask> StartFocus(ParamValuePairContainer ptzParams, ResponseMsg responseMsg)
        {
            string response = null;
            // Without a FocusDirection parameter the speed stays 0.
            int focusSpeed = 0;

            ParamValuePair paramFocusDirection;
            if (ptzParams.TryGetValue(ParameterType.FocusDirection, out paramFocusDirection))
            {
                // The compare is exact and case-sensitive. Only "far" gives +50, and every other
                // value, including "Far", gives -50 (near).
                if (paramFocusDirection.Value == "far")
                {
                    // focus far at +50% of camera max speed (-50% is focus near).
                    focusSpeed = 50;
                }
                else
                {
                    focusSpeed = -50;
                }
            }
           
            yield return new IterativeTask(delegate
                                         {
                                             return ProtocolClient.SendReceiveCommand(Protocol.GetPtzFocusCommand(focusSpeed), delegate(string s) { response = s; }, responseMsg, true, false);
                                         });

            Guard.Validate(IsResponseValid(response), "PTZ command failed", onDebugErrorFromMember); 
        }

        /// <summary>
        /// Starts the iris.
        /// </summary>
        /// <param name="ptzParams">The PTZ params.</param>
        /// <param name="responseMsg">The response MSG.</param>
        /// <returns></returns>
        /// <exception cref="FaultException">
        /// PTZ command failed.
        /// </exception>
        private IEnumerator<ITask> StartIris(ParamValuePairContainer ptzParams, ResponseMsg responseMsg)
        {
            string response = null;
            // Without an IrisDirection parameter the speed stays 0.
            int irisSpeed = 0;

            ParamValuePair paramIrisDirection;
            if (ptzParams.TryGetValue(ParameterType.IrisDirection, out paramIrisDirection))
            {
                // Only the exact string "open" gives +50. Any other value closes at -50.
                if (paramIrisDirection.Value == "open")
                {
                    // Iris open at 50% of camera max speed.
                    irisSpeed = 50;
                }
                else
                {
                    irisSpeed = -50;
                }
            }

            yield return new IterativeTask(delegate
                                         {
                                             return ProtocolClient.SendReceiveCommand(Protocol.GetPtzIrisCommand(irisSpeed), delegate(string s) { response = s; }, responseMsg, true, false);
                                         });

            Guard.Validate(IsResponseValid(response), "PTZ command failed", onDebugErrorFromMember); 
        }

        /// <summary>
        /// Starts the pan tilt.
        /// </summary>
        /// <param name="ptzParams">The PTZ params.</param>
        /// <param name="responseMsg">The response MSG.</param>
        /// <returns></returns>
        /// <exception cref="FaultException">
        /// PTZ command failed.
        /// </exception>
        private IEnumerator<ITask> StartPanTilt(ParamValuePairContainer ptzParams, ResponseMsg responseMsg)
        {
            string response = null;

            ParamValuePair paramPanSpeed;
            if (ptzParams.TryGetValue(ParameterType.PanSpeed, out paramPanSpeed))
            {
                // This writes the stored field directly, so a pan speed missing from the request
                // leaves the previous pan speed in force.
                paramPanSpeed.TryGetIntValue(out m_panSpeed);
            }

            ParamValuePair paramTiltSpeed;
            if (ptzParams.TryGetValue(ParameterType.TiltSpeed, out paramTiltSpeed))
            {
                // As with pan, a tilt speed missing from the request keeps the previous tilt
                // speed.
                paramTiltSpeed.TryGetIntValue(out m_tiltSpeed);
            }            

            yield return new IterativeTask(delegate
                                         {
                                             // The current zoom speed is sent along, so a zoom
                                             // already in progress continues while pan and tilt
                                             // change.
                                             return ProtocolClient.SendReceiveCommand(Protocol.GetPtzMoveCameraCommand(m_panSpeed, m_tiltSpeed, m_zoomSpeed), delegate(string s) { response = s; }, responseMsg, true, false);
                                         });

            Guard.Validate(IsResponseValid(response), "PTZ command failed", onDebugErrorFromMember);        
        }

        /// <summary>
        /// Starts the zoom.
        /// </summary>
        /// <param name="ptzParams">The PTZ params.</param>
        /// <param name="responseMsg">The response MSG.</param>
        /// <returns></returns>
        /// <exception cref="FaultException">
        /// PTZ command failed.
        /// </exception>
        private IEnumerator<ITask> StartZoom(ParamValuePairContainer ptzParams, ResponseMsg responseMsg)
        {
            string response = null;
            ParamValuePair paramZoomDirection;
            // With no ZoomDirection parameter the stored zoom speed is left as it is, including
            // any speed parameter, and the command resends the current motion.
            if (ptzParams.TryGetValue(ParameterType.ZoomDirection, out paramZoomDirection))
            {
                ParamValuePair paramZoomSpeed;
                if (ptzParams.TryGetValue(ParameterType.ZoomSpeed, out paramZoomSpeed))
                {
                    // The speed is expected as a magnitude. The direction supplies the sign below.
                    paramZoomSpeed.TryGetIntValue(out m_zoomSpeed);
                }

                // "wide" sends the stored speed's magnitude negated, for example 30 becomes -30.
                // Any other direction value sends the magnitude. Both apply to whatever is stored,
                // even when no new ZoomSpeed was given.
                if (paramZoomDirection.Value == "wide")
                {
                    m_zoomSpeed = -Math.Abs(m_zoomSpeed);
                }
                else
                {
                    m_zoomSpeed = Math.Abs(m_zoomSpeed);
                }
            }

            yield return new IterativeTask(delegate
                                         {
                                             // Pan and tilt are resent as stored, so an ongoing
                                             // pan or tilt is not interrupted by a zoom start.
                                             return ProtocolClient.SendReceiveCommand(Protocol.GetPtzMoveCameraCommand(m_panSpeed, m_tiltSpeed, m_zoomSpeed), delegate(string s) { response = s; }, responseMsg, true, false);
                                         });

            Guard.Validate(IsResponseValid(response), "PTZ command failed", onDebugErrorFromMember); 
        }

        /// <summary>
        /// Stops the focus.
        /// </summary>
        /// <param name="ptzParams">The PTZ params.</param>
        /// <param name="responseMsg">The response MSG.</param>
        /// <returns></returns>
        /// <exception cref="FaultException">
        /// PTZ command failed.
        /// </exception>
        private IEnumerator<ITask> StopFocus(ParamValuePairContainer ptzParams, ResponseMsg responseMsg)
        {
            string response = null;
            yield return new IterativeTask(delegate
                                         {
                                             // Focus has its own stop command and does not touch
                                             // the stored move speeds.
                                             return ProtocolClient.SendReceiveCommand(Protocol.PtzStopFocusCommand, delegate(string s) { response = s; }, responseMsg, true, false);
                                         });

            Guard.Validate(IsResponseValid(response), "PTZ command failed", onDebugErrorFromMember); 
        }

        /// <summary>
        /// Stops the iris.
        /// </summary>
        /// <param name="ptzParams">The PTZ params.</param>
        /// <param name="responseMsg">The response MSG.</param>
        /// <returns></returns>
        /// <exception cref="FaultException">
        /// PTZ command failed.
        /// </exception>
        private IEnumerator<ITask> StopIris(ParamValuePairContainer ptzParams, ResponseMsg responseMsg)
        {
            string response = null;
            yield return new IterativeTask(delegate
                                         {
                                             // Iris has its own stop command, separate from the
                                             // move command.
                                             return ProtocolClient.SendReceiveCommand(Protocol.PtzStopIrisCommand, delegate(string s) { response = s; }, responseMsg, true, false);
                                         });
            Guard.Validate(IsResponseValid(response), "PTZ command failed", onDebugErrorFromMember); 
        }

        /// <summary>
        /// Stops the pan tilt.
        /// </summary>
        /// <param name="ptzParams">The PTZ params.</param>
        /// <param name="responseMsg">The response MSG.</param>
        /// <returns></returns>
        /// <exception cref="FaultException">
        /// PTZ command failed.
        /// </exception>
        private IEnumerator<ITask> StopPanTilt(ParamValuePairContainer ptzParams, ResponseMsg responseMsg)
        {
            string response = null;
            // The fields are cleared before sending, so later zoom commands also send zero pan and
            // tilt, even if the unit rejects this stop.
            m_panSpeed = 0;
            m_tiltSpeed = 0;
            yield return new IterativeTask(delegate
                                         {
                                             // The current zoom speed is sent along, so stopping
                                             // pan and tilt leaves a running zoom active.
                                             return ProtocolClient.SendReceiveCommand(Protocol.GetPtzMoveCameraCommand(m_panSpeed, m_tiltSpeed, m_zoomSpeed), delegate(string s) { response = s; }, responseMsg, true, false);
                                         });
            Guard.Validate(IsResponseValid(response), "PTZ command failed", onDebugErrorFromMember); 
        }

        /// <summary>
        /// Stops the zoom.
        /// </summary>
        /// <param name="ptzParams">The PTZ params.</param>
        /// <param name="responseMsg">The response MSG.</param>
        /// <returns></returns>
        /// <exception cref="FaultException">
        /// PTZ command failed.
        /// </exception>
        private IEnumerator<ITask> StopZoom(ParamValuePairContainer ptzParams, ResponseMsg responseMsg)
        {
            string response = null;
            // Cleared before sending, so later pan or tilt commands send zero zoom, even if the
            // unit rejects this stop.
            m_zoomSpeed = 0;
            yield return new IterativeTask(delegate
                                         {
                                             // Pan and tilt are resent as stored, so stopping zoom
                                             // leaves any pan or tilt running.
                                             return ProtocolClient.SendReceiveCommand(Protocol.GetPtzMoveCameraCommand(m_panSpeed, m_tiltSpeed, m_zoomSpeed), delegate(string s) { response = s; }, responseMsg, true, false);
                                         });
           
            Guard.Validate(IsResponseValid(response), "PTZ command failed", onDebugErrorFromMember); 
        }

        #endregion Private Methods
    }
}
