/*
 * Wraps one complete frame, with its header at offset 0 followed by its data, as an IVideoFrame:
 * CaldaroFrameInfo parses the header and the payload is copied into a new Data array.
 */
namespace GarvoNo.Sdk
{
  using System;

  internal sealed class CaldaroVideoFrame : IVideoFrame
  {
    #region Fields

    private readonly CaldaroFrameInfo m_frameInfo;

    #endregion

    #region Constructors

    public CaldaroVideoFrame(byte[] buffer)
    {
      m_frameInfo = CaldaroFrameInfo.GetFrameInfo(buffer);

      Timestamp = m_frameInfo.Timestamp.LongToDateTime();

      // Bytes after HeaderSize plus DataSize are ignored; a buffer too short for the stated data
      // throws before anything is copied.
      if (m_frameInfo.DataSize > buffer.Length - CaldaroFrameInfo.HeaderSize)
      {
        throw new ArgumentException("Frame data size exceeds the buffer length.", "buffer");
      }

      Data = new byte[this.DataSize];
      Buffer.BlockCopy(buffer, CaldaroFrameInfo.HeaderSize, Data, 0, this.Data.Length);
    }

    #endregion

    #region Public Properties

    public byte[] Data { get; private set; }

    public int DataSize
    {
      get
      {
        return m_frameInfo.DataSize;
      }
    }

    public int SequenceNumber
    {
      get
      {
        return m_frameInfo.SequenceNumber;
      }
    }

    public DateTime Timestamp { get; private set; }

    #endregion

    #region Public Methods and Operators

    public override string ToString()
    {
      return m_frameInfo.ToString();
    }

    #endregion
  }
}
