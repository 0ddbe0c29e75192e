using System;

namespace GarvoNo
{
    /// <summary>
    /// One recorded video frame.
    /// </summary>
    public interface IVideoFrame
    {
        byte[] Data { get; }

        int DataSize { get; }

        int SequenceNumber { get; }

        DateTime Timestamp { get; }
    }
}
