using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Conversions between the API's text values and .NET values. The server uses US formats:
    /// invariant numbers and dates as MM/dd/yyyy HH:mm:ss[.ffffff] in UTC.
    /// </summary>
    public static class StringUtil
    {
        private const string UTCFullFormat = "MM/dd/yyyy HH:mm:ss.ffffff";
        private const string USFormat = "MM/dd/yyyy HH:mm:ss";
        private static readonly string[] DateFormats =
        {
            "MM/dd/yyyy HH:mm:ss.ffffff", "MM/dd/yyyy HH:mm:ss.FFFFFFF", "MM/dd/yyyy HH:mm:ss", "M/d/yyyy H:mm:ss",
            "M/d/yyyy h:mm:ss tt", "MM/dd/yyyy", "M/d/yyyy", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "yyyy-MM-dd HH:mm:ss"
        };

        public static int StrToInt(this string s, int def = 0)
        {
            int v;
            if (!string.IsNullOrEmpty(s) && int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
            {
                return v;
            }
            double d;
            if (!string.IsNullOrEmpty(s) && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                && d >= int.MinValue && d <= int.MaxValue)
            {
                return (int)d;
            }
            return def;
        }

        public static long StrToLong(string s, long def = 0)
        {
            long v;
            if (!string.IsNullOrEmpty(s) && long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
            {
                return v;
            }
            double d;
            if (!string.IsNullOrEmpty(s) && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                return StrToLong(d, def);
            }
            return def;
        }

        public static long StrToLong(double d, long def = 0)
        {
            if (double.IsNaN(d) || double.IsInfinity(d) || d < long.MinValue || d > long.MaxValue)
            {
                return def;
            }
            return (long)d;
        }

        public static double StrToDouble(string s, double def = 0)
        {
            double d;
            if (!string.IsNullOrEmpty(s) && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                return d;
            }
            return def;
        }

        public static bool StrToBool(this string s, bool def = false)
        {
            if (string.IsNullOrEmpty(s))
            {
                return def;
            }
            switch (s.Trim().ToLowerInvariant())
            {
                case "true":
                case "1":
                case "y":
                case "yes":
                    return true;
                case "false":
                case "0":
                case "n":
                case "no":
                    return false;
                default:
                    return def;
            }
        }

        /// <summary>
        /// Parses a server date (UTC); the result is of kind Utc, DateTime.MinValue when it cannot be read.
        /// </summary>
        public static DateTime StrToDate(string s)
        {
            DateTime dt;
            if (!string.IsNullOrEmpty(s) && DateTime.TryParseExact(s.Trim(), DateFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt))
            {
                return dt;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Parses a server date in UTC and returns it as local time.
        /// </summary>
        public static DateTime UTCStringFullToDate(string s)
        {
            DateTime dt = StrToDate(s);
            return dt == DateTime.MinValue ? dt : dt.ToLocalTime();
        }

        /// <summary>
        /// Formats a date as the server's UTC string with microseconds.
        /// </summary>
        public static string DateToUTCStringFull(DateTime dt)
        {
            if (dt == DateTime.MinValue || dt == DateTime.MaxValue)
            {
                return dt.ToString(UTCFullFormat, CultureInfo.InvariantCulture);
            }
            return dt.ToUniversalTime().ToString(UTCFullFormat, CultureInfo.InvariantCulture);
        }

        public static string DateToStringUSFormat(DateTime dt)
        {
            return dt.ToString(USFormat, CultureInfo.InvariantCulture);
        }

        public static string EncryptStringBySHA(string s)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? string.Empty));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Formats a byte count with the largest fitting unit, e.g. 1536 as "1.50 KB".
        /// </summary>
        public static string FormatSize(long bytes, string unit = "B")
        {
            string[] prefixes = { "", "K", "M", "G", "T", "P" };
            double size = bytes;
            int i = 0;
            while (Math.Abs(size) >= 1024 && i < prefixes.Length - 1)
            {
                size /= 1024;
                i++;
            }
            return i == 0
                ? bytes.ToString(CultureInfo.InvariantCulture) + " " + unit
                : size.ToString("0.00", CultureInfo.InvariantCulture) + " " + prefixes[i] + unit;
        }

        /// <summary>
        /// Escapes a value for a query string; null becomes empty.
        /// </summary>
        public static string GetAPIEscapeDataString(string s)
        {
            return UriUtil.EscapeDataString(s);
        }

        /// <summary>
        /// Cuts a text to maxLen characters, ending it with "..." when it was longer.
        /// </summary>
        public static string GetShortString(string s, int maxLen)
        {
            if (string.IsNullOrEmpty(s) || s.Length <= maxLen)
            {
                return s;
            }
            if (maxLen <= 3)
            {
                return s.Substring(0, maxLen);
            }
            return s.Substring(0, maxLen - 3) + "...";
        }

        /// <summary>
        /// The same conversions for a value of any type, e.g. a cell read from the local DB; null
        /// gives the default.
        /// </summary>
        public static int StrToInt(this object o, int def = 0)
        {
            return o == null ? def : StrToInt(Convert.ToString(o, CultureInfo.InvariantCulture), def);
        }

        public static long StrToLong(object o, long def = 0)
        {
            return o == null ? def : StrToLong(Convert.ToString(o, CultureInfo.InvariantCulture), def);
        }

        public static double StrToDouble(object o, double def = 0)
        {
            return o == null ? def : StrToDouble(Convert.ToString(o, CultureInfo.InvariantCulture), def);
        }

        public static DateTime StrToDate(object o)
        {
            return o is DateTime ? (DateTime)o : StrToDate(Convert.ToString(o, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reads a date written by DateToStringUSFormat (local time, as written); DateTime.MinValue
        /// when it cannot be read.
        /// </summary>
        public static DateTime USDateStringToDate(string s)
        {
            DateTime dt;
            if (!string.IsNullOrEmpty(s) && DateTime.TryParseExact(s.Trim(), DateFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out dt))
            {
                return dt;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// The parts of a list such as ".doc|.docx" (separator "|"), trimmed, without empty parts.
        /// </summary>
        public static string[] StrToStrArray(string value, string separator)
        {
            if (string.IsNullOrEmpty(value))
            {
                return new string[0];
            }
            var parts = new System.Collections.Generic.List<string>();
            foreach (string part in value.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part.Trim().Length > 0)
                {
                    parts.Add(part.Trim());
                }
            }
            return parts.ToArray();
        }
    }
}
