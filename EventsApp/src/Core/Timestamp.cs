using System;

namespace EventsApp
{
    public static partial class Timestamp
    {
        /// <summary>
        /// Milliseconds since the Unix epoch to a UTC DateTime (the inverse of FromDateTime).
        /// </summary>
        public static DateTime ToDateTime(long ts) => Jan1st1970.AddMilliseconds(ts);
    }
}
