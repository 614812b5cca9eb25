using System;
using System.Globalization;

namespace TALRORO.Common.Util
{
    public static class DateTimeUtil
    {
        /// <summary>
        /// True when the two times name the same second but differ below it.
        /// </summary>
        public static bool OnlyMillisecondsDiffer(DateTime dt1, DateTime dt2)
        {
            return dt1 != dt2 && dt1.Ticks / TimeSpan.TicksPerSecond == dt2.Ticks / TimeSpan.TicksPerSecond;
        }

        public static string ToFullTimeString(DateTime dt)
        {
            return dt.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
        }
    }
}
