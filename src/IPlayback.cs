using System;
using System.Collections.Generic;
using Microsoft.Ccr.Core;
using UnitDriverBase;

namespace GarvoNo
{
    /// <summary>
    /// Plays back the recording of one input, frame by frame.
    /// </summary>
    public interface IPlayback
    {
        int Fps { get; }

        string InputName { get; }

        IEnumerator<ITask> Init(string inputName, int fps, string serverAddress, ResponseMsg responseMsg);

        void Close();

        IVideoFrame GetFrame();

        void Play();

        void Seek(DateTime seekTime);

        void Stop();
    }
}
