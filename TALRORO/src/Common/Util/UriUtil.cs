using System;
using System.Text;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Escapes values for query strings and form bodies.
    /// </summary>
    public static class UriUtil
    {
        // Uri.EscapeDataString refuses very long strings on older frameworks.
        private const int MaxChunk = 30000;

        public static string EscapeDataString(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            if (value.Length <= MaxChunk)
            {
                return Uri.EscapeDataString(value);
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < value.Length; i += MaxChunk)
            {
                int len = Math.Min(MaxChunk, value.Length - i);
                // keep surrogate pairs together
                if (len < value.Length - i && char.IsHighSurrogate(value[i + len - 1]))
                {
                    len--;
                }
                sb.Append(Uri.EscapeDataString(value.Substring(i, len)));
                i -= MaxChunk - len;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Escapes each value (as text; null becomes empty), for use as string.Format arguments.
        /// </summary>
        public static object[] EscapeDataString(params object[] values)
        {
            if (values == null)
            {
                return new object[0];
            }
            object[] escaped = new object[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                escaped[i] = EscapeDataString(values[i] == null ? null : Convert.ToString(values[i], System.Globalization.CultureInfo.InvariantCulture));
            }
            return escaped;
        }
    }
}
