/*
 * Reads video frames in time order from a queue of downloaded files and moves to the next file
 * when one runs out. AddFile queues files by start time. Open and OpenNextFile take the earliest
 * pending file and move the previous current file to the old list. GetFrame reads a header and
 * then a payload into one shared buffer. When a frame comes within a few seconds of its file's end
 * time, NearEndReached fires once for that file so that more data can be fetched. Reset and Seek
 * rewind by moving old files back into the pending list, and Close deletes every file still known.
 */
namespace GarvoNo.Sdk.Playback
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;

    #endregion

    internal sealed class FileStreamManager : DebugTraceBase
    {
        /// <summary>
        /// In seconds, compared against TotalSeconds in GetFrame.
        /// </summary>
        private const int EndTimeThreshold = 5;
        private const int InternalBufferSize = 50000;
        /// <summary>
        /// Shared by every GetFrame call; it holds one header plus its data, so a frame can be no
        /// larger than InternalBufferSize bytes.
        /// </summary>
        private readonly byte[] m_dataBuffer = new byte[FileStreamManager.InternalBufferSize];
        /// <summary>
        /// Keyed by StartTime, so Values[0] is always the earliest file. Adding a second file with
        /// the same start time throws, because SortedList rejects duplicate keys. This list is also
        /// the lock object for all queue state.
        /// </summary>
        private readonly SortedList<DateTime, DownloadedFile> m_pendingDownloads;
        /// <summary>
        /// Files already opened, kept so that Reset can replay them and Close can delete them.
        /// </summary>
        private readonly SortedList<DateTime, DownloadedFile> m_oldDownloads;
        /// <summary>
        /// Set by AddFile and waited on by OpenNextFile when nothing is pending.
        /// </summary>
        private readonly ManualResetEvent m_waitForFile = new ManualResetEvent(false);
        private DownloadedFile m_currentFile;
        private FileStream m_fileReader;
        /// <summary>
        /// Limits NearEndReached to one raise per opened file; OpenNextFile clears it for each new
        /// file.
        /// </summary>
        private bool m_isNearEndReachedRaised;
        /// <summary>
        /// The sequence id of the last added file, passed in the event so that listeners can ignore
        /// notices from an earlier sequence.
        /// </summary>
        private int m_sequenceId;

        public event EventHandler<FileStreamNearEndReached> NearEndReached;

        /// <summary>
        /// Counts only files not yet opened; the current and old files are excluded.
        /// </summary>
        public int FileCount
        {
            get { return m_pendingDownloads.Count; }
        }

        public FileStreamManager()
        {
            m_pendingDownloads = new SortedList<DateTime, DownloadedFile>();
            m_oldDownloads = new SortedList<DateTime, DownloadedFile>();
        }

        protected override void Dispose(bool disposing)
        {
            if (!m_isDisposed)
            {
                if (disposing)
                {
                    if (m_fileReader != null)
                    {
                        m_fileReader.Dispose();
                    }

                    m_waitForFile.Dispose();
                }

                m_isDisposed = true;
            }
        }

        public void AddFile(DownloadedFile file, int sequenceId)
        {
            lock (m_pendingDownloads)
            {
                // A file starting before the current one is dropped. A file with an equal start
                // time passes this check but then fails in Add.
                if (m_currentFile != null && m_currentFile.StartTime > file.StartTime)
                {
                    FireOnDebugInfo("FileStreamManager Rejecting {0} file in sequence.", file.Name);
                    return;
                }

                FireOnDebugInfo("FileStreamManager Adding {0} file in sequence.", file.Name);

                m_sequenceId = sequenceId;
                m_pendingDownloads.Add(file.StartTime, file);
            }

            // Set outside the lock; this wakes a reader blocked in OpenNextFile.
            m_waitForFile.Set();
        }

        public void Close()
        {
            lock (m_pendingDownloads)
            {
                if (m_fileReader != null)
                {
                    m_fileReader.Close();
                    m_fileReader.Dispose();
                    m_fileReader = null;
                }

                // The current file joins the old list first, so its file on disk is deleted too.
                // Any failing delete ends the whole deletion pass silently, yet both lists are
                // still cleared below.
                try
                {
                    if (m_currentFile != null)
                    {
                        m_oldDownloads.Add(m_currentFile.StartTime, m_currentFile);
                        m_currentFile = null;
                    }

                    foreach (KeyValuePair<DateTime, DownloadedFile> file in m_pendingDownloads)
                    {
                        File.Delete(file.Value.Name);
                    }

                    foreach (KeyValuePair<DateTime, DownloadedFile> oldFile in m_oldDownloads)
                    {
                        File.Delete(oldFile.Value.Name);
                    }
                }
                catch (Exception)
                {
                }

                m_pendingDownloads.Clear();
                m_oldDownloads.Clear();
                // Reset so that a later OpenNextFile blocks until a new AddFile.
                m_waitForFile.Reset();
                m_currentFile = null;
            }
        }

        /// <summary>
        /// Folds the current and pending files into the old list, then moves everything back into
        /// pending. Because the keys are start times, the result is every known file in time order.
        /// For example, old {10:00}, current 10:10 and pending {10:20} become pending {10:00,
        /// 10:10, 10:20}. Open then restarts at 10:00. When no file is known at all, the reader is
        /// left untouched.
        /// </summary>
        public void Reset()
        {
            lock (m_pendingDownloads)
            {
                if (m_currentFile != null)
                {
                    m_oldDownloads.Add(m_currentFile.StartTime, m_currentFile);
                    m_currentFile = null;
                }

                foreach (KeyValuePair<DateTime, DownloadedFile> oldFile in m_pendingDownloads)
                {
                    m_oldDownloads.Add(oldFile.Key, oldFile.Value);
                }

                m_pendingDownloads.Clear();

                foreach (KeyValuePair<DateTime, DownloadedFile> newFile in m_oldDownloads)
                {
                    m_pendingDownloads.Add(newFile.Key, newFile.Value);
                }

                m_oldDownloads.Clear();

                if (m_pendingDownloads.Count > 0)
                {
                    Open();
                }
            }
        }

        /// <summary>
        /// Rewinds to the earliest known file, then reads frames without waiting until one is
        /// stamped after seekTime. The file current at that moment, which may have changed as
        /// GetFrame moved through files, decides availability. On success the files before it are
        /// deleted, so later rewinds start no earlier than that file. The lock is re-entrant, so
        /// the nested locks taken in Reset and GetFrame do not block.
        /// </summary>
        public bool Seek(DateTime seekTime)
        {
            bool isAvailable = false;

            // If frames run out first, GetFrame(false) returns null and the result stays false.
            lock (m_pendingDownloads)
            {
                Reset();

                if (m_fileReader != null)
                {
                    CaldaroVideoFrame frame = GetFrame(false);
                    while (frame != null)
                    {
                        if (frame.Timestamp > seekTime)
                        {
                            isAvailable = m_currentFile.StartTime <= seekTime && m_currentFile.EndTime >= seekTime;
                            break;
                        }

                        frame = GetFrame(false);
                    }

                    if (isAvailable)
                    {
                        try
                        {
                            foreach (KeyValuePair<DateTime, DownloadedFile> oldFile in m_oldDownloads)
                            {
                                File.Delete(oldFile.Value.Name);
                            }
                        }
                        catch (Exception)
                        {
                        }

                        m_oldDownloads.Clear();
                    }
                }
            }

            return isAvailable;
        }

        /// <summary>
        /// Expects m_fileReader to be open already, through Open or Reset. Each frame is a header
        /// of HeaderSize bytes followed by DataSize bytes, and FullFrameSize bytes are copied from
        /// the start of the buffer. With waitForNextFile set, the end of a file blocks in
        /// OpenNextFile until AddFile supplies another; without it, null comes back.
        /// </summary>
        public CaldaroVideoFrame GetFrame(bool waitForNextFile = true)
        {
            int result = m_fileReader.Read(m_dataBuffer, 0, CaldaroFrameInfo.HeaderSize);
            // Zero bytes means the file is exhausted; the next file is opened and reading
            // continues through recursion.
            if (result == 0)
            {
                FireOnDebugInfo("FileStreamManager GetFrame size 0");
                OpenNextFile(waitForNextFile);
                if (m_fileReader != null)
                {
                    return GetFrame(waitForNextFile);
                }

                return null;
            }

            if (result != CaldaroFrameInfo.HeaderSize)
            {
                throw new Exception("Invalid data");
            }

            CaldaroFrameInfo frameInfo = CaldaroFrameInfo.GetFrameInfo(m_dataBuffer);
            // A header whose sequence number and data size are both zero also marks the end of a
            // file.
            if (frameInfo.SequenceNumber == 0 && frameInfo.DataSize == 0)
            {
                FireOnDebugInfo("FileStreamManager GetFrame goto next file");
                OpenNextFile(waitForNextFile);
                if (m_fileReader != null)
                {
                    return GetFrame(waitForNextFile);
                }

                return null;
            }

            // Keeps header and data inside the 50000-byte buffer, so the reads and copy below
            // cannot overrun it.
            if (frameInfo.DataSize < 0 ||
                frameInfo.DataSize > m_dataBuffer.Length - CaldaroFrameInfo.HeaderSize ||
                frameInfo.FullFrameSize < 0 ||
                frameInfo.FullFrameSize > m_dataBuffer.Length)
            {
                throw new Exception("Invalid data");
            }

            result = m_fileReader.Read(m_dataBuffer, CaldaroFrameInfo.HeaderSize, frameInfo.DataSize);
            if (result != frameInfo.DataSize)
            {
                throw new Exception("Invalid data");
            }

            var data = new byte[frameInfo.FullFrameSize];
            System.Buffer.BlockCopy(m_dataBuffer, 0, data, 0, frameInfo.FullFrameSize);

            var frame = new CaldaroVideoFrame(data);
            if (waitForNextFile)
            {
                // Example: EndTime 10:00:10 and a frame at 10:00:06 give 4 s, which is under 5, so
                // the event fires. The check runs only when waiting is allowed, so Seek's scanning
                // never raises it.
                if ((m_currentFile.EndTime - frame.Timestamp).TotalSeconds < EndTimeThreshold && !m_isNearEndReachedRaised)
                {
                    m_isNearEndReachedRaised = true;
                    EventHandler<FileStreamNearEndReached> handler = NearEndReached;
                    if (handler != null)
                    {
                        handler(this, new FileStreamNearEndReached(m_currentFile.EndTime, m_sequenceId));
                    }
                }
            }

            return frame;
        }

        /// <summary>
        /// Closes any open reader and opens the earliest pending file, blocking if none is pending.
        /// Reset and Seek call it only when files are pending.
        /// </summary>
        public void Open()
        {
            lock (m_pendingDownloads)
            {
                if (m_fileReader != null)
                {
                    m_fileReader.Close();
                    m_fileReader.Dispose();
                    m_fileReader = null;
                }

                OpenNextFile();
                m_waitForFile.Reset();
            }
        }

        /// <summary>
        /// The pending count is checked under the lock, but the wait happens outside it so that
        /// AddFile can take the lock and signal. When waiting is off and nothing is pending, the
        /// reader stays null and the current file is unchanged.
        /// </summary>
        private void OpenNextFile(bool waitForNextFile = true)
        {
            if (m_fileReader != null)
            {
                m_fileReader.Close();
                m_fileReader.Dispose();
                m_fileReader = null;
            }

            bool filesAvailable = false;
            lock (m_pendingDownloads)
            {
                filesAvailable = m_pendingDownloads.Count > 0;
            }

            if (!filesAvailable)
            {
                FireOnDebugInfo("No more files in sequence.");

                if (!waitForNextFile)
                {
                    return;
                }

                m_waitForFile.WaitOne();
            }

            m_waitForFile.Reset();

            DownloadedFile file = null;
            lock (m_pendingDownloads)
            {
                if (m_currentFile != null)
                {
                    // The outgoing file is kept in the old list so that Reset can replay it.
                    m_oldDownloads.Add(m_currentFile.StartTime, m_currentFile);
                }

                file = m_pendingDownloads.Values[0];
                m_pendingDownloads.RemoveAt(0);

                if (file != null)
                {
                    FireOnDebugInfo("FileStreamManager Opening file {0}.", file.Name);

                    m_currentFile = file;
                    m_isNearEndReachedRaised = false;
                    m_fileReader = File.OpenRead(m_currentFile.Name);
                }
            }
        }
    }
}
