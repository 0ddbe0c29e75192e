using System;

namespace GarvoNo
{
    /// <summary>
    /// This class represents a sequence
    /// </summary>
    sealed class Sequence : ISequence, IComparable<ISequence>, IEquatable<ISequence>
    {
        #region ISequence properties
        /// <summary>
        /// Gets or sets the type of the data.
        /// </summary>
        /// <value>
        /// The type of the data.
        /// </value>
        public string DataType {get;set;}

        /// <summary>
        /// Gets or sets the end.
        /// </summary>
        /// <value>
        /// The end.
        /// </value>
        public DateTime End {get;set;}

        /// <summary>
        /// Gets or sets the FPS.
        /// </summary>
        /// <value>
        /// The FPS.
        /// </value>
        public int Fps {get;set;}

        /// <summary>
        /// Gets or sets the input id.
        /// </summary>
        /// <value>
        /// The input id.
        /// </value>
        public int InputId {get;set;}

        /// <summary>
        /// Gets or sets a value indicating whether this instance is protected.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is protected; otherwise, <c>false</c>.
        /// </value>
        public bool IsProtected {get;set;}

        /// <summary>
        /// Gets or sets the name of the source.
        /// </summary>
        /// <value>
        /// The name of the source.
        /// </value>
        public string SourceName {get;set;}

        /// <summary>
        /// Gets or sets the start.
        /// </summary>
        /// <value>
        /// The start.
        /// </value>
        public DateTime Start {get;set;}
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="Sequence"/> class.
        /// </summary>
        public Sequence()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Sequence"/> class .From a previous instance
        /// </summary>
        /// <param name="toCopy">To copy.</param>
        internal Sequence(ISequence toCopy)
        {
            // Copies every ISequence property one by one; a null toCopy throws
            // NullReferenceException. The strings are shared, which is harmless since strings are
            // immutable.
            this.DataType = toCopy.DataType;
            this.End = toCopy.End;
            this.Fps = toCopy.Fps;
            this.InputId = toCopy.InputId;
            this.IsProtected = toCopy.IsProtected;
            this.SourceName = toCopy.SourceName;
            this.Start = toCopy.Start;
        }

        #region IComparable
        /// <summary>
        /// Compare 2 instances using their Start DateTime
        /// </summary>
        /// <param name="other">The instance to compare this instance with</param>
        /// <returns>see <see cref="DateTime.CompareTo(DateTime)"/></returns>
        public int CompareTo(ISequence other)
        {
            // Ordering uses Start only, so two segments with the same Start but different End
            // compare as 0 while Equals returns false. A null other throws NullReferenceException.
            return Start.CompareTo(other.Start);
        }
        #endregion IComparable

        #region IEquatable
        /// <summary>
        /// Determines whether the specified <see cref="ISequence" /> is equal to this instance.
        /// </summary>
        /// <param name="other">The <see cref="ISequence"/> to compare with this instance.</param>
        /// <returns>
        /// 	<c>true</c> if the specified <see cref="ISequence" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public bool Equals(ISequence other)
        {
            // Needed before other.Start is read below; a null argument is never equal.
            if (other == null)
            {
                return false;
            }

            // Equality looks only at Start and End, so two segments from different inputs or
            // sources that cover the same span count as equal. Keep this in step with GetHashCode.
            return Start == other.Start && End == other.End;
        }
        #endregion IEquatable

        #region GetHashCode & ToString
        /// <summary>
        /// Determines whether the specified <see cref="Object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object"/> to compare with this instance.</param>
        /// <returns>
        /// 	<c>true</c> if the specified <see cref="Object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            ISequence s = obj as ISequence;
            // The as cast yields null for objects that are not ISequence, so those are never equal
            // to this instance.
            return s != null && this.Equals(s);
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
        /// </returns>
        public override int GetHashCode()
        {
            // XOR of the two hashes gives equal spans equal hashes, as Equals needs. A segment
            // whose Start equals End always hashes to 0, and swapping Start and End gives the same
            // hash.
            return Start.GetHashCode() ^ End.GetHashCode();
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // The "g" format is the general short date and time of the current culture and drops
            // seconds, so segments within the same minute can print alike. A null SourceName
            // prints as empty.
            return string.Format("{0}: {1} ==> {2}", SourceName, Start.ToString("g"), End.ToString("g"));
        }
        #endregion GetHashCode & ToString
    }
}
