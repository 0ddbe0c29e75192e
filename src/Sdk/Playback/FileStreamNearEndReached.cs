/*
 * Event data for the near-end notice: the end time of the playing file and the sequence id it was
 * queued under.
 */
namespace GarvoNo.Sdk.Playback
{
    #region Using Directives

    using System;

    #endregion

    internal sealed class FileStreamNearEndReached : EventArgs
    {
        public DateTime EndTime { get; private set; }

        public int SequenceId { get; private set; }

        public FileStreamNearEndReached(DateTime endTime, int sequenceId)
        {
            EndTime = endTime;
            SequenceId = sequenceId;
        }
    }
}
