/*
 * Checks the two rules that query and playback rest on: how SequenceMerger combines protected and
 * unprotected spans, and how FileStreamManager orders, refuses, reads and seeks through segment
 * files. Each test writes small segment files into its own temporary folder and adds them to the
 * manager, then opens it and reads or seeks. xUnit builds a new instance for each test, so the
 * folder and the manager never carry over between tests. Dispose runs after each test and removes
 * both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GarvoNo.Sdk;
using GarvoNo.Sdk.Playback;
using Xunit;

namespace GarvoNo.Tests
{
    /// <summary>
    /// The rules that query and playback rest on: merging sequences and reading segment files.
    /// </summary>
    public sealed class PlaybackRuleTests : IDisposable
    {
        /// <summary>
        /// Fixed base time. Every span and frame timestamp is an offset from it, so the assertions
        /// compare plain minute or second offsets.
        /// </summary>
        private static readonly DateTime Start = Host.Utc("2026-12-01T10:00:00Z");

        /// <summary>
        /// A GUID name gives each test instance a folder of its own, so segment files written by
        /// one test never meet another's.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly FileStreamManager m_fileStreamManager = new FileStreamManager();

        public PlaybackRuleTests()
        {
            Directory.CreateDirectory(m_folder);
        }

        public void Dispose()
        {
            m_fileStreamManager.Dispose();
            // The manager is disposed before the recursive delete removes every segment file the
            // test wrote.
            Directory.Delete(m_folder, true);
        }

        [Fact]
        public void MergeFillsTheGapsOfTheFirstListWithClippedPartsOfTheSecond()
        {
            // Two protected spans at minutes 10–20 and 30–40 lie inside one unprotected recording
            // running from 5 to 50.
            List<Sequence> protectedSequences = new List<Sequence> { Span(10, 20, true), Span(30, 40, true) };
            Sequence recording = Span(5, 50, false);

            IList<Sequence> merged = SequenceMerger.Merge(protectedSequences, new List<Sequence> { recording });

            // The protected spans are kept whole. The recording fills only the gaps, clipped to
            // 5–10, 20–30 and 40–50, and all five come out in time order.
            Assert.Equal(
                new[] { "5-10 False", "10-20 True", "20-30 False", "30-40 True", "40-50 False" },
                merged.Select(sequence => string.Format("{0}-{1} {2}", (sequence.Start - Start).TotalMinutes, (sequence.End - Start).TotalMinutes, sequence.IsProtected)));
            // After the merge, the recording that was passed in still ends at minute 50.
            Assert.Equal(Start.AddMinutes(50), recording.End);
        }

        [Fact]
        public void FramesAreReadInStartTimeOrderAcrossFiles()
        {
            // The files are added late-first: the one at second 10, then the one at second 0, each
            // with three frames.
            m_fileStreamManager.AddFile(Segment(10, 3), 1);
            m_fileStreamManager.AddFile(Segment(0, 3), 1);
            m_fileStreamManager.Open();

            // Frames 0, 1 and 2 from the file added second come before 10, 11 and 12. Reading
            // therefore follows start time, not the order of AddFile.
            Assert.Equal(new[] { 0d, 1, 2, 10, 11, 12 }, ReadAll().Select(frame => (frame.Timestamp - Start).TotalSeconds));
        }

        [Fact]
        public void AFileEarlierThanTheOnePlayingIsRejected()
        {
            m_fileStreamManager.AddFile(Segment(10, 3), 1);
            m_fileStreamManager.Open();

            // After Open, the file at second 10 is the one playing, and a file starting at second
            // 0 is added.
            m_fileStreamManager.AddFile(Segment(0, 3), 1);

            // The test expects FileCount to stay at 0 after the earlier file is offered.
            Assert.Equal(0, m_fileStreamManager.FileCount);
        }

        [Fact]
        public void NearEndReachedFiresOncePerFile()
        {
            List<DateTime> nearEnds = new List<DateTime>();
            // Records the EndTime carried by each NearEndReached event.
            m_fileStreamManager.NearEndReached += (sender, nearEnd) => nearEnds.Add(nearEnd.EndTime);
            m_fileStreamManager.AddFile(Segment(0, 10), 1);
            m_fileStreamManager.AddFile(Segment(10, 10), 1);
            m_fileStreamManager.Open();

            // Twenty GetFrame calls read every frame of both 10-frame files. Exactly two events
            // are expected, carrying the end times 10 and 20 given to the files.
            for (int i = 0; i < 20; i++)
            {
                m_fileStreamManager.GetFrame();
            }

            Assert.Equal(new[] { Start.AddSeconds(10), Start.AddSeconds(20) }, nearEnds);
        }

        [Fact]
        public void SeekFindsTimesInsideTheHeldFilesOnly()
        {
            m_fileStreamManager.AddFile(Segment(0, 10), 1);
            m_fileStreamManager.AddFile(Segment(10, 10), 1);
            m_fileStreamManager.Open();

            // The time 12.5 s lies in the second file's range of 10–20, so Seek succeeds, and the
            // test expects the next frame to be stamped 14.
            Assert.True(m_fileStreamManager.Seek(Start.AddSeconds(12.5)));
            Assert.Equal(Start.AddSeconds(14), m_fileStreamManager.GetFrame().Timestamp);
            // The time 25 s is past the last held file's end of 20, so Seek reports false.
            Assert.False(m_fileStreamManager.Seek(Start.AddSeconds(25)));
        }

        [Fact]
        public void SeekPastAnEmptyLastFileReturnsWithoutWaitingForMoreFiles()
        {
            m_fileStreamManager.AddFile(Segment(0, 3), 1);
            // This file has no frames but still claims the range 10–20.
            m_fileStreamManager.AddFile(Segment(10, 0), 1);
            m_fileStreamManager.Open();

            // Seek runs on a task, so a blocking Seek shows up as a timeout instead of hanging the
            // test run.
            Task<bool> seek = Task.Run(() => m_fileStreamManager.Seek(Start.AddSeconds(25)));

            // Waits at most 5 seconds, then checks that the seek finished and found nothing.
            Assert.True(seek.Wait(TimeSpan.FromSeconds(5)), "Seek blocked waiting for a file");
            Assert.False(seek.Result);
        }

        private static Sequence Span(int startMinute, int endMinute, bool isProtected)
        {
            return new Sequence { Start = Start.AddMinutes(startMinute), End = Start.AddMinutes(endMinute), IsProtected = isProtected };
        }

        /// <summary>
        /// A segment file of one frame per second from the given second, 10 seconds long.
        /// </summary>
        private DownloadedFile Segment(int firstSecond, int frames)
        {
            // The file is named by its first second, so two segments in one test need different
            // first seconds.
            string name = Path.Combine(m_folder, firstSecond + ".wavelet");
            using (FileStream file = File.Create(name))
            {
                for (int i = 0; i < frames; i++)
                {
                    // Each frame is a header plus 4 zero data bytes. The header holds the
                    // timestamp as a long at offset 0, a 1-based sequence number at offset 8 and
                    // the data size 4 at offset 12. For example, Segment(10, 3) writes frames
                    // stamped +10, +11 and +12 with numbers 1, 2 and 3.
                    byte[] frame = new byte[CaldaroFrameInfo.HeaderSize + 4];
                    BitConverter.GetBytes(Converter.DateTimeToLong(Start.AddSeconds(firstSecond + i))).CopyTo(frame, 0);
                    BitConverter.GetBytes(i + 1).CopyTo(frame, 8);
                    BitConverter.GetBytes(4).CopyTo(frame, 12);
                    file.Write(frame, 0, frame.Length);
                }
            }
            // The declared range is always 10 seconds from the first second, whatever the frame
            // count. Segment(10, 0) therefore still covers 10–20.
            return new DownloadedFile(name, Start.AddSeconds(firstSecond), Start.AddSeconds(firstSecond + 10));
        }

        private List<CaldaroVideoFrame> ReadAll()
        {
            List<CaldaroVideoFrame> frames = new List<CaldaroVideoFrame>();
            // GetFrame(false) returns null once every held file is read, and that ends the loop.
            for (CaldaroVideoFrame frame = m_fileStreamManager.GetFrame(false); frame != null; frame = m_fileStreamManager.GetFrame(false))
            {
                frames.Add(frame);
            }
            return frames;
        }
    }
}
