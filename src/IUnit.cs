/*
 * Declares what a host may call on a video unit and the delegates for its connect and disconnect
 * events. Methods that return IEnumerator<ITask> are CCR iterators: they do nothing until a
 * dispatcher runs them, and they report their outcome through the ResponseMsg passed in. The void
 * methods act directly on the calling thread.
 */
using System;
using System.Collections.Generic;
using Microsoft.Ccr.Core;
using UnitDriverBase;
using UnitDriverCommon;

namespace GarvoNo
{
    public delegate void OnConnectDelegate();

    public delegate void OnDisconnectDelegate(string reason);

    /// <summary>
    /// What the host calls on a video unit.
    /// </summary>
    public interface IUnit
    {
        #region Events

        event OnConnectDelegate OnConnect;
        event OnDisconnectDelegate OnDisconnect;

        #endregion

        #region Methods

        IEnumerator<ITask> Connect(string ipAddress, ResponseMsg responseMsg);

        IEnumerator<ITask> ControlPtz(int inputId, CommandType command, ParamValuePairContainer ptzParams, ResponseMsg responseMsg);

        void Disconnect();

        IEnumerator<ITask> OpenSequence(int inputId, DateTime startDate, IPlayback playback, ResponseMsg responseMsg);

        void Ping();

        /// <summary>
        /// ResponseCallback is a delegate type nested in the Unit class, so this interface depends
        /// on that class.
        /// </summary>
        IEnumerator<ITask> GetBitmapHeader(int inputId, Unit.ResponseCallback responseCallback, ResponseMsg responseMsg);

        void PingVideoInput(int inputId);

        IEnumerator<ITask> CheckPTZPort(int ptzId, ResponseMsg responseMsg);

        IEnumerator<ITask> ProtectSequence(int inputId, DateTime sequenceProtectionStart, DateTime sequenceProtectionEnd, ResponseMsg responseMsg);

        /// <summary>
        /// The caller supplies the list and reads it once the iterator has completed, as the query
        /// job in Program does.
        /// </summary>
        IEnumerator<ITask> QuerySequences(int inputId, DateTime startDate, DateTime endDate, List<ISequence> sequences, ResponseMsg responseMsg);

        IEnumerator<ITask> StartVideoInput(int inputId, string destinationIp, int destinationPort, ResponseMsg responseMsg);

        void StopVideoInput(int inputId);

        IEnumerator<ITask> UnprotectSequence(int inputId, DateTime sequenceProtectionStart, DateTime sequenceProtectionEnd, ResponseMsg responseMsg);

        #endregion
    }
}
