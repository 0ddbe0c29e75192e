/*
 * Event data for a finished download: the downloaded file plus the sequence and download ids that
 * were given to DownloadManager.Setup.
 */
using System;

namespace GarvoNo.Sdk.Playback
{
    internal sealed class DownloadCompleted : EventArgs
    {
        public DownloadedFile File { get; private set; }

        public int SequenceId { get; private set; }

        public int DownloadId { get; private set; }

        public DownloadCompleted(DownloadedFile file, int sequenceId, int downloadId)
        {
            File = file;
            SequenceId = sequenceId;
            DownloadId = downloadId;
        }
    }
}
