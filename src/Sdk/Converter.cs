using System;

namespace GarvoNo.Sdk
{
    public static class Converter
    {
        /// <summary>
        /// Converts a NG 2 timestamp to .NET-compatible DateTime.
        /// </summary>
        /// <param name="value">The NG2 value.</param>
        /// <returns>A BCL DateTime with the same value as the given parameter.</returns>
        public static DateTime LongToDateTime(this long value)
        {
            // A server counting 100-nanosecond units would need no scaling; here one server unit
            // is 10 ticks (one microsecond), so 1,000,000 becomes one second after the base time.
            return BaseTime.AddTicks(value * 10);
        }

        /// <summary>
        /// Converts a .NET DateTime value to a NG2 long.
        /// </summary>
        /// <param name="value">The date and time to convert.</param>
        /// <returns>A long value that can be send to the server.</returns>
        public static long DateTimeToLong(DateTime value)
        {
            // Integer division drops sub-microsecond ticks, so 15 ticks converts to 1 and back to
            // 10 ticks.
            return (value - BaseTime).Ticks / 10;
        }

        /// <summary>
        /// Base time is midnight 1601-01-01 UTC; results carry DateTimeKind.Utc, and a local-kind
        /// argument to DateTimeToLong is subtracted without conversion.
        /// </summary>
        static readonly DateTime BaseTime = new DateTime(1601, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc);
    }
}
