/*
 * Parses 24-byte frame headers and, in CaldaroStreamAnalyzer, walks a frame stream delivered in
 * arbitrary buffer chunks to find the first and last frames carrying a non-zero timestamp. The
 * analyzer keeps its parse position in m_headerIndex between Analyze calls. When a header
 * straddles two buffers, it also keeps a partial copy of that header. Buffers must therefore be
 * passed in stream order after Start.
 */
namespace GarvoNo.Sdk
{
  using System;

  internal class CaldaroFrameInfo
  {
    #region Constants

    /// <summary>
    /// Header layout read by GetFrameInfo: Int64 timestamp at 0, Int32 sequence number at 8, Int32
    /// data size at 12; bytes 16 to 23 of the header are not read.
    /// </summary>
    private const int DataSizeIndex = 12;

    private const int SequenceNumberIndex = 8;

    private const int TimestampIndex = 0;

    #endregion

    #region Constructors

    private CaldaroFrameInfo()
    {
    }

    #endregion

    #region Public Properties

    public static int HeaderSize
    {
      get
      {
        return 24;
      }
    }

    public int DataSize { get; private set; }

    public int FullFrameSize
    {
      get
      {
        return HeaderSize + DataSize;
      }
    }

    public int SequenceNumber { get; private set; }

    public long Timestamp { get; private set; }

    #endregion

    #region Public Methods and Operators

    public static CaldaroFrameInfo GetFrameInfo(byte[] buffer)
    {
      return GetFrameInfo(buffer, 0);
    }

    public static CaldaroFrameInfo GetFrameInfo(byte[] buffer, int offset)
    {
      var frameInfo = new CaldaroFrameInfo
                      {
                         Timestamp = BitConverter.ToInt64(buffer, offset + TimestampIndex), 
                         SequenceNumber =
                             BitConverter.ToInt32(buffer, offset + SequenceNumberIndex), 
                         DataSize = BitConverter.ToInt32(buffer, offset + DataSizeIndex)
                      };

      // Capping DataSize at int.MaxValue minus 24 keeps FullFrameSize from overflowing; a negative
      // size is rejected too.
      if (frameInfo.DataSize < 0 || frameInfo.DataSize > int.MaxValue - HeaderSize)
      {
        throw new ArgumentException("Invalid frame data size: " + frameInfo.DataSize, "buffer");
      }

      return frameInfo;
    }

    public override string ToString()
    {
      return string.Format(
          "Frame #{0} - {1} - {2} bytes", SequenceNumber, 
          Timestamp.LongToDateTime().ToString("G"), DataSize);
    }

    #endregion
  }

  internal sealed class CaldaroStreamAnalyzer
  {
    #region Fields

    private CaldaroFrameInfo m_firstFrame;

    /// <summary>
    /// Offset of the next header in the next buffer, or, while m_tempHeader is set, the count of
    /// header bytes still missing from it.
    /// </summary>
    private int m_headerIndex;

    private CaldaroFrameInfo m_lastFrame;

    private byte[] m_tempHeader;

    #endregion

    #region Public Properties

    public DateTime EndTime
    {
      get
      {
        return m_lastFrame == null ? DateTime.MinValue : m_lastFrame.Timestamp.LongToDateTime();
      }
    }

    public DateTime StartTime
    {
      get
      {
        return m_firstFrame == null ? DateTime.MinValue : m_firstFrame.Timestamp.LongToDateTime();
      }
    }

    #endregion

    #region Public Methods and Operators

    public void Analyze(byte[] buffer, int size)
    {
      m_headerIndex = ParseData(buffer, size, m_headerIndex);
    }

    public void Start()
    {
      m_headerIndex = 0;
      m_tempHeader = null;
      m_firstFrame = null;
      m_lastFrame = null;
    }

    /// <summary>
    /// Also drops a pending split header.
    /// </summary>
    public void Stop()
    {
      // First and last frames are kept, so StartTime and EndTime stay readable after Stop; only
      // Start clears them.
      m_headerIndex = 0;
      m_tempHeader = null;
    }

    #endregion

    #region Methods

    private int ParseData(byte[] buffer, int bytesRead, int index)
    {
      if (m_tempHeader != null)
      {
        // Complete the header that was split over the previous buffer
        int missingBytes = index;
        // Example: if 10 header bytes ended the previous buffer, index is 14, so 14 bytes are
        // copied here to header offset 10 and this frame's data begins at offset 14.
        int receivedBytes = CaldaroFrameInfo.HeaderSize - missingBytes;
        Array.Copy(buffer, 0, m_tempHeader, receivedBytes, missingBytes);

        var splitFrame = CaldaroFrameInfo.GetFrameInfo(m_tempHeader);
        ReadFrameInfoFromBuffer(splitFrame);
        index += splitFrame.DataSize;
        m_tempHeader = null;
      }

      // The frame data may run past this buffer; the next header then lies in a later one.
      if (index > bytesRead)
      {
        return index - bytesRead;
      }

      if (index + CaldaroFrameInfo.HeaderSize <= bytesRead)
      {
        var frameInfo = CaldaroFrameInfo.GetFrameInfo(buffer, index);
        ReadFrameInfoFromBuffer(frameInfo);

        int nextIndex = index + frameInfo.FullFrameSize;
        if (nextIndex < bytesRead)
        {
          return ParseData(buffer, bytesRead, nextIndex);
        }

        // A frame ending exactly at bytesRead returns 0, meaning the next buffer starts with a
        // header.
        return nextIndex % bytesRead;
      }

      int availableBytes = bytesRead - index;
      if (availableBytes == 0)
      {
        return 0;
      }

      // Fewer than 24 bytes remain: they go into m_tempHeader, and the returned count of missing
      // bytes is read from the next buffer's start.
      int remainingBytes = CaldaroFrameInfo.HeaderSize - availableBytes;
      m_tempHeader = new byte[CaldaroFrameInfo.HeaderSize];
      Array.Copy(buffer, index, m_tempHeader, 0, availableBytes);
      return remainingBytes;
    }

    private void ReadFrameInfoFromBuffer(CaldaroFrameInfo frame)
    {
      // Frames with a zero timestamp are still stepped over for parsing but are never recorded as
      // first or last.
      if (frame.Timestamp == 0)
      {
        return;
      }

      if (m_firstFrame == null)
      {
        m_firstFrame = frame;
      }

      m_lastFrame = frame;
    }

    #endregion
  }
}
