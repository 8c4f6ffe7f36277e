using System;

namespace Tallenia.Utils
{
    public static class DateTimeUtil
    {
        /// <summary>
        /// Milliseconds since the Unix epoch, as Java counts them.
        /// </summary>
        public static long DateTimeToJavaTick(DateTime time)
        {
            return new DateTimeOffset(time).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Local time from milliseconds since the Unix epoch.
        /// </summary>
        public static DateTime DateTimeFromJavaTick(long milliseconds)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).LocalDateTime;
        }

        /// <summary>
        /// A short local time, or "--" for a time never set.
        /// </summary>
        public static string PrettyTime(DateTime time)
        {
            if (time == DateTime.MinValue)
            {
                return "--";
            }
            return time.ToString("g");
        }
    }
}
