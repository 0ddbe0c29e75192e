using System;

namespace GarvoNo
{
    /// <summary>
    /// A recorded span of one source.
    /// </summary>
    public interface ISequence
    {
        string DataType { get; }

        DateTime End { get; }

        int Fps { get; }

        int InputId { get; }

        bool IsProtected { get; }

        string SourceName { get; }

        DateTime Start { get; }
    }
}
