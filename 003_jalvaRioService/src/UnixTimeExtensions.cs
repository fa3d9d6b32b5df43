using System;

namespace jalvaRio.Service
{
    static class UnixTimeExtensions
    {
        /// <summary>
        /// The UTC time of a count of seconds since 1970-01-01, as the update server gives file times.
        /// </summary>
        public static DateTime FromUnixTimestamp(this long seconds)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
        }
    }
}
