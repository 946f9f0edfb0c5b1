/*
 * Converts whole seconds counted from the Unix epoch into a local DateTime, using the machine's
 * current time-zone rules.
 */
using System;

namespace ObnoTec.Communication.Protocols
{
    public static class PacketsUtils
    {
        /// <summary>Converts seconds since 1970-01-01 UTC to local time.</summary>
        public static DateTime UnixTimeStampToDateTime(int unixTimeStamp)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unixTimeStamp).ToLocalTime();
        }
    }
}
