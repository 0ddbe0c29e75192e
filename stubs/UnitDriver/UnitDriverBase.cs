// Stand-in for the host's driver framework (UnitDriverBase), which no package registry serves:
// only the members that the driver calls.
using System;
using System.Collections.Concurrent;
using UnitDriverCommon;

namespace UnitDriverBase
{
    /// <summary>
    /// The outcome of a call; callers set ResponseParams before they use it.
    /// </summary>
    public class ResponseMsg
    {
        public ResponseParams ResponseParams { get; set; }

        public bool IsOk()
        {
            return ResponseParams.StatusCode == StatusCode.OK;
        }

        public void SetErrorInfo(StatusCode statusCode, string errorInfo)
        {
            ResponseParams.StatusCode = statusCode;
            ResponseParams.ErrorInfo = errorInfo;
        }
    }

    /// <summary>
    /// The bitmap header that describes a video stream's frames.
    /// </summary>
    public struct BITMAPINFOHEADER
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public Int16 biPlanes;
        public Int16 biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }

    /// <summary>
    /// A dictionary that many threads may use at once; Values is a snapshot.
    /// </summary>
    public class ThreadSafeDictionary<TKey, TValue> : ConcurrentDictionary<TKey, TValue>
    {
        public bool Remove(TKey key)
        {
            TValue value;
            return TryRemove(key, out value);
        }
    }
}
