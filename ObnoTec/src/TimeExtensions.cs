/*
 * Formats TimeSpans as hour or minute clock text and multiplies a TimeSpan by a whole number.
 */
using System;

namespace ObnoTec
{
    public static class TimeExtensions
    {
        public static string ToHoursMinutesSeconds(this TimeSpan time)
        {
            // Whole days are folded into the hours: 1 day 2 h 5 min 3 s gives "26:05:03".
            return string.Format("{0:0}:{1:00}:{2:00}", (int)time.TotalHours, time.Minutes, time.Seconds);
        }

        public static string ToMinutesSeconds(this TimeSpan time)
        {
            // Hours are folded into the minutes: 1 h 15 min 4 s gives "75:04".
            return string.Format("{0:0}:{1:00}", (int)time.TotalMinutes, time.Seconds);
        }

        public static TimeSpan Times(this TimeSpan time, int times)
        {
            return TimeSpan.FromTicks(time.Ticks * times);
        }
    }
}
