/*
 * Plays back an input by fetching consecutive 10-second time slices through a pool of
 * DownloadManager instances. Finished files go, in download-id order, to a FileStreamManager that
 * frames are read from. Init creates the managers on consecutive TCP ports. Seek either reuses
 * files already downloaded or starts a new sequence and blocks until that sequence's first file is
 * opened. Completion and near-end callbacks run on the thread pool under the lock on
 * m_downloadManagers, which guards the sequence and id counters and the out-of-order buffer.
 */
namespace GarvoNo.Sdk.Playback
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Reflection;
    using System.Threading;

    using Microsoft.Ccr.Core;

    using UnitDriverBase;

    #endregion

    public class PlaybackController : DebugTraceBase, IPlayback
    {
        public int Fps { get; private set; }

        public string InputName { get; private set; }

        /// <summary>
        /// The pool size, and also the size at which the out-of-order buffer forces its lowest id
        /// through.
        /// </summary>
        private const int NbDownloadManager = 3;
        /// <summary>
        /// The number of pending files the stream should hold before downloads stop being topped
        /// up.
        /// </summary>
        private const int NbMinPendingFile = 4;

        private static readonly string CachePath;

        private readonly List<DownloadManager> m_downloadManagers;

        private readonly FileStreamManager m_fileStreamManager;

        /// <summary>
        /// Gives each instance its own id for the cache path and debug messages.
        /// </summary>
        private static int m_counter = 1;

        private int m_id;

        private string m_localInputCachePath;

        /// <summary>
        /// True until the first file of the current sequence is opened; Seek sets it again.
        /// </summary>
        private bool m_needFileOpen = true;

        /// <summary>
        /// Set when a seek found no idle manager; the next completion then starts that download
        /// instead.
        /// </summary>
        private bool m_needSeek;

        /// <summary>
        /// Seek waits on this; it is set once the first file of the new sequence is opened.
        /// </summary>
        private ManualResetEvent m_seekInProgress = new ManualResetEvent(false);

        /// <summary>
        /// The target of the last seek. Starts at DateTime's default, so the first seek never
        /// counts as a repeat.
        /// </summary>
        private DateTime m_originalSeek;

        /// <summary>
        /// Start of the next slice to request; each StartDownload moves it 10 s forward.
        /// </summary>
        private DateTime m_nextSeekTime;

        /// <summary>
        /// Completed downloads keyed by download id, held until every earlier id has reached the
        /// stream.
        /// </summary>
        private SortedList<int, DownloadCompleted> m_outOfOrderFiles;

        private int m_sequenceId = 0;

        /// <summary>
        /// The id of the next download to hand to the stream.
        /// </summary>
        private int m_waitingDownloadId;

        private int m_nextDownloadId;

        private DispatcherQueue m_dispatcherQueue;

        /// <summary>
        /// Runs once before first use: deletes the files left under LocalStorage next to the
        /// assembly (directories stay) and makes sure the folder exists.
        /// </summary>
        static PlaybackController()
        {
            FileInfo assemblyInfo = new FileInfo(Assembly.GetExecutingAssembly().Location);
            CachePath = Path.Combine(assemblyInfo.Directory.FullName, "LocalStorage");
            ClearCache(PlaybackController.CachePath);
            Directory.CreateDirectory(PlaybackController.CachePath);
        }

        public PlaybackController(DispatcherQueue dispatcherQueue)
        {
            m_dispatcherQueue = dispatcherQueue;
            m_id = m_counter++;
            m_downloadManagers = new List<DownloadManager>();

            m_outOfOrderFiles = new SortedList<int, DownloadCompleted>();

            m_fileStreamManager = new FileStreamManager();
            RegisterDebugCallbacks(m_fileStreamManager);
            m_fileStreamManager.NearEndReached += OnFileStreamingNearEndReached;
        }

        [SuppressMessage("Microsoft.Usage", "CA2215:DisposeMethodsShouldCallBaseClassDispose", Justification = "[Engineering] See http://connect.microsoft.com/VisualStudio/feedback/ViewFeedback.aspx?FeedbackID=389805")]
        ~PlaybackController()
        {
            Dispose(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (!m_isDisposed)
            {
                if (disposing)
                {
                    if (m_fileStreamManager != null)
                    {
                        m_fileStreamManager.NearEndReached -= OnFileStreamingNearEndReached;
                        UnregisterDebugCallbacks(m_fileStreamManager);
                        m_fileStreamManager.Dispose();
                    }

                    if (m_downloadManagers != null)
                    {
                        foreach (DownloadManager downloadManager in m_downloadManagers)
                        {
                            if (downloadManager != null)
                            {
                                UnregisterDebugCallbacks(downloadManager);
                                downloadManager.Dispose();
                            }
                        }
                    }

                    m_seekInProgress.Dispose();
                }

                m_isDisposed = true;
            }
        }

        /// <summary>
        /// The work is queued to the thread pool, so the download manager's event returns at once.
        /// Results from an older sequence are dropped, but their sender is still restarted below.
        /// </summary>
        private void OnDownloadCompleted(object sender, DownloadCompleted downloadCompleted)
        {
            if (m_isDisposed)
            {
                return;
            }

            try
            {
                ThreadPool.QueueUserWorkItem(state => 
                {
                    lock (m_downloadManagers)
                    {
                        if (downloadCompleted.SequenceId == m_sequenceId)
                        {
                            try
                            {                                
                                FireOnDebugInfo("Playback {2} download completed (input {0} fps {1})", InputName, Fps, m_id);

                                // With more than NbDownloadManager entries already waiting, the
                                // lowest id is forced through and the waiting id jumps to it.
                                // Example: waiting 7 with 8, 9, 10 and 11 buffered; when 12
                                // arrives, 8 goes to the stream and 9 through 12 then drain in
                                // order.
                                if (m_outOfOrderFiles.Count > NbDownloadManager)
                                {
                                    m_outOfOrderFiles.Add(downloadCompleted.DownloadId, downloadCompleted);
                                    downloadCompleted = m_outOfOrderFiles.Values[0];
                                    m_waitingDownloadId = downloadCompleted.DownloadId;
                                    m_outOfOrderFiles.RemoveAt(0);
                                }

                                // Only the next expected id goes to the stream; anything later
                                // waits in m_outOfOrderFiles.
                                if (downloadCompleted.DownloadId == m_waitingDownloadId)
                                {
                                    m_fileStreamManager.AddFile(downloadCompleted.File, m_sequenceId);
                                    // The first file of a sequence opens the stream and releases
                                    // the thread blocked in Seek.
                                    if (m_needFileOpen)
                                    {
                                        m_fileStreamManager.Open();
                                        m_needFileOpen = false;
                                        m_seekInProgress.Set();
                                    }

                                    m_waitingDownloadId++;
                                    int nbRemoved = 0;
                                    // Drains consecutive ids from the front of the sorted buffer.
                                    // Entries are removed only after the loop, because the list
                                    // cannot change while it is enumerated.
                                    foreach (var file in m_outOfOrderFiles)
                                    {
                                        if (file.Value.DownloadId != m_waitingDownloadId)
                                        {
                                            break;
                                        }

                                        m_fileStreamManager.AddFile(file.Value.File, file.Value.SequenceId);
                                        m_waitingDownloadId++;
                                        nbRemoved++;
                                    }

                                    for (int i = 0; i < nbRemoved; i++)
                                    {
                                        m_outOfOrderFiles.RemoveAt(0);
                                    }
                                }
                                else
                                {
                                    m_outOfOrderFiles.Add(downloadCompleted.DownloadId, downloadCompleted);
                                }
                            }
                            catch (Exception e)
                            {
                                FireOnDebugError("Playback {1} Error while downloading.  Details: {0}", e.ToString(), m_id);
                            }
                        }
                        else
                        {
                            FireOnDebugInfo("Playback {2} invalid sequence id for download (input {0} fps {1})", InputName, Fps, m_id);
                        }

                        // The sender is always reused. On a deferred seek it starts the new
                        // sequence; otherwise, if the stream is short of files, it and up to
                        // NbMinPendingFile - FileCount - 1 idle managers start. Example: FileCount
                        // 1 gives the sender plus up to 2 more.
                        if (m_needSeek)
                        {
                            StartDownload((DownloadManager)sender, true);
                            m_needSeek = false;
                        }
                        else if (IsNeedDownload())
                        {
                            StartDownload((DownloadManager)sender);
                            int nbDownload = NbMinPendingFile - m_fileStreamManager.FileCount - 1;

                            for (int i = 0; i < nbDownload; i++)
                            {
                                DownloadManager download = GetAvailableDownload();
                                if (download == null)
                                {
                                    break;
                                }

                                StartDownload(download);
                            }
                        }
                    }
                });
            }
            catch (Exception e)
            {
                if (!m_isDisposed)
                {
                    throw e;
                }
            }
        }

        /// <summary>
        /// Starts one idle manager on the next slice, unless the notice belongs to an older
        /// sequence or every manager is busy.
        /// </summary>
        private void OnFileStreamingNearEndReached(object sender, FileStreamNearEndReached streamNearEndReached)
        {
            if (m_isDisposed)
            {
                return;
            }

            try
            {
                ThreadPool.QueueUserWorkItem(state =>
                {
                    lock (m_downloadManagers)
                    {
                        if (streamNearEndReached.SequenceId != m_sequenceId)
                        {
                            FireOnDebugInfo("Playback {2} invalid sequence id for file (input {0} fps {1})", InputName, Fps, m_id);
                            return;
                        }

                        DownloadManager download = GetAvailableDownload();
                        if (download == null)
                        {
                            FireOnDebugInfo("Playback {2} file near end download not available (input {0} fps {1})", InputName, Fps, m_id);
                            return;
                        }

                        FireOnDebugInfo("Playback {2} file near end (input {0} fps {1})", InputName, Fps, m_id);
                        StartDownload(download);
                    }
                });
            }
            catch (Exception e)
            {
                if (!m_isDisposed)
                {
                    throw e;
                }
            }
        }

        /// <summary>
        /// An iterator for the CCR dispatcher: each manager's Init runs as an IterativeTask, and
        /// the next manager is created only after it finishes. Ports are consecutive from the one
        /// GetTcpPort found free; for example, 5000 gives 5000, 5001 and 5002.
        /// </summary>
        public IEnumerator<ITask> Init(string inputName, int fps, string serverAddress, ResponseMsg responseMsg)
        {
            FireOnDebugInfo("Starting playback {3} of input {0} (fps {1}) at {2}", inputName, fps, serverAddress, m_id);
            InputName = inputName;
            Fps = fps;

            // This must come before the managers are created, because it sets the cache path they
            // receive.
            CleanCache();
            int baseTcpPort = NetworkHelper.GetTcpPort(DownloadManager.BaseListeningPort);
            int nbDownloadPort = 0;
            while (nbDownloadPort < NbDownloadManager)
            {
                DownloadManager downloadManager = new DownloadManager(m_localInputCachePath, InputName, Fps, baseTcpPort + nbDownloadPort, m_dispatcherQueue);
                downloadManager.DownloadCompleted += OnDownloadCompleted;
                RegisterDebugCallbacks(downloadManager);

                yield return new IterativeTask(() => downloadManager.Init(serverAddress, responseMsg));

                m_downloadManagers.Add(downloadManager);

                nbDownloadPort++;
            }
        }

        /// <summary>
        /// Closes every manager and the stream, then deletes this instance's cached files.
        /// </summary>
        public void Close()
        {
            lock (m_downloadManagers)
            {
                foreach (DownloadManager downloadManager in m_downloadManagers)
                {
                    downloadManager.Close();
                }

                m_fileStreamManager.Close();

                ClearCache(m_localInputCachePath);

                FireOnDebugInfo("Playback {2} closed (input {0} fps {1})", InputName, Fps, m_id);
            }
        }

        /// <summary>
        /// Blocks when the current file runs out until another file is added.
        /// </summary>
        public IVideoFrame GetFrame()
        {
            return m_fileStreamManager.GetFrame();
        }

        public void Play()
        {
        }

        /// <summary>
        /// Handles three cases. A target within 1 s of the last seek only rewinds. A target inside
        /// downloaded files is served from them. Otherwise a new sequence starts: files are
        /// discarded, the sequence id is raised so late results are dropped, and the waiting id is
        /// set to the next id to be issued. Then each idle manager gets a consecutive slice, 100 ms
        /// apart.
        /// </summary>
        public void Seek(DateTime seekTime)
        {
            lock (m_downloadManagers)
            {
                var diffSeek = seekTime - m_originalSeek;
                var fabsDiffSeek = diffSeek.Duration();

                if (fabsDiffSeek.TotalSeconds < 1)
                {
                    FireOnDebugInfo("Playback {3} seek {2} same as before (input {0} fps {1})", InputName, Fps, seekTime.ToString("u"), m_id);
                    // m_originalSeek is left unchanged here.
                    m_fileStreamManager.Reset();
                    return;
                }

                if (m_fileStreamManager.Seek(seekTime))
                {
                    m_originalSeek = seekTime;
                    FireOnDebugInfo("Playback {3} seek {2} found in file (input {0} fps {1})", InputName, Fps, seekTime.ToString("u"), m_id);
                    return;
                }

                m_fileStreamManager.Close();
                m_outOfOrderFiles.Clear();

                m_sequenceId++;
                m_waitingDownloadId = m_nextDownloadId;                

                FireOnDebugInfo("Playback {3} seek at {2} (input {0} fps {1})", InputName, Fps, seekTime.ToString("u"), m_id);
                m_originalSeek = seekTime;

                m_nextSeekTime = seekTime;
                m_seekInProgress.Reset();
                m_needFileOpen = true;

                // Example: a seek to 12:00:00 with three idle managers requests 12:00:00-12:00:10,
                // 12:00:10-12:00:20 and 12:00:20-12:00:30 under ids n, n+1 and n+2.
                DownloadManager download = GetAvailableDownload();
                if (download != null)
                {
                    while (download != null)
                    {
                        StartDownload(download);
                        Thread.Sleep(100);
                        download = GetAvailableDownload();
                    }
                }
                else
                {
                    m_needSeek = true;
                }                
            }

            // Waits outside the lock so that OnDownloadCompleted can take it and set the event.
            m_seekInProgress.WaitOne();
        }

        /// <summary>
        /// Only the stream is closed; the managers and counters are left as they are.
        /// </summary>
        public void Stop()
        {
            m_fileStreamManager.Close();
        }

        /// <summary>
        /// Deletes files recursively and leaves the directory tree in place.
        /// </summary>
        private static void CleanDirectory(DirectoryInfo directory)
        {
            foreach (DirectoryInfo subdirectory in directory.GetDirectories())
            {
                CleanDirectory(subdirectory);
            }

            foreach (FileInfo fileToDelete in directory.GetFiles())
            {
                fileToDelete.Delete();
            }
        }

        private static void ClearCache(string path)
        {
            if (Directory.Exists(path))
            {
                DirectoryInfo directory = new DirectoryInfo(path);
                CleanDirectory(directory);
            }
        }

        private void CleanCache()
        {
            // Builds CachePath/InputName/Fps/id; for example, input cam1 at 15 fps for instance 2
            // gives LocalStorage/cam1/15/2.
            m_localInputCachePath = Path.Combine(PlaybackController.CachePath, InputName, Convert.ToString(Fps), m_id.ToString());
            if (!Directory.Exists(m_localInputCachePath))
            {
                Directory.CreateDirectory(m_localInputCachePath);
            }
        }

        /// <summary>
        /// Returns the first manager whose DownloadStarted is false, or null when all are busy.
        /// </summary>
        private DownloadManager GetAvailableDownload()
        {
            DownloadManager downloadManager = null;

            foreach (DownloadManager manager in m_downloadManagers)
            {
                if (!manager.DownloadStarted)
                {
                    downloadManager = manager;
                    break;
                }
            }

            return downloadManager;
        }

        private bool IsNeedDownload()
        {
            return m_needSeek || m_fileStreamManager.FileCount < NbMinPendingFile;
        }

        /// <summary>
        /// Requests the 10 s slice starting at m_nextSeekTime, advances that start, and issues the
        /// next download id. Every caller except Init holds the lock on m_downloadManagers.
        /// </summary>
        private void StartDownload(DownloadManager manager, bool forSeek = false)
        {
            DateTime start = m_nextSeekTime;
            DateTime end = start.AddSeconds(10);
            m_nextSeekTime = end;
            manager.Setup(start, end, m_sequenceId, m_nextDownloadId++);
        }
    }
}
