// Stand-in for the host's driver framework (UnitDriverCommon), which no package registry serves:
// only the members that the driver and its host call.
using System.Collections.Generic;

namespace UnitDriverCommon
{
    public enum StatusCode
    {
        OK,
        tcpError,
        INVALIDSTATE
    }

    public class ResponseParams
    {
        public StatusCode StatusCode { get; set; }

        public string ErrorInfo { get; set; }
    }

    public enum CommandType
    {
        StartPanTilt,
        StopPanTilt,
        StartZoom,
        StopZoom,
        StartIris,
        StopIris,
        StartFocus,
        StopFocus,
        PtzHome,
        GotoPreset,
        SetPreset
    }

    public enum ParameterType
    {
        PanSpeed,
        TiltSpeed,
        ZoomSpeed,
        ZoomDirection,
        FocusDirection,
        IrisDirection,
        PanTiltPresetCurrentIndex
    }

    public class ParamValuePair
    {
        public ParamValuePair(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }

        /// <summary>
        /// A value that is not an integer gives false and 0.
        /// </summary>
        public bool TryGetIntValue(out int value)
        {
            return int.TryParse(Value, out value);
        }
    }

    /// <summary>
    /// The parameters of a command, one value per parameter type; the host adds them with Add.
    /// </summary>
    public class ParamValuePairContainer : Dictionary<ParameterType, ParamValuePair>
    {
    }
}
