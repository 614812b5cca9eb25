using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Reads the "&lt;p&gt;KEY=VALUE&lt;/p&gt;" lines of a request or answer body whose keys start with a prefix
    /// ("REQUEST_..."). A key that repeats holds one value per record.
    /// </summary>
    public class ParseCommandHtmlString
    {
        private static readonly Regex Line = new Regex(@"<p>(?<key>[^=<]+)=(?<value>.*?)</p>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly string prefix;
        private readonly Dictionary<string, List<string>> values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public ParseCommandHtmlString(string prefix)
        {
            this.prefix = prefix ?? "";
        }

        public void ParseHtmlString(string html)
        {
            values.Clear();
            if (string.IsNullOrEmpty(html))
            {
                return;
            }
            foreach (Match m in Line.Matches(html))
            {
                string key = m.Groups["key"].Value.Trim();
                if (!key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                List<string> list;
                if (!values.TryGetValue(key, out list))
                {
                    list = new List<string>();
                    values[key] = list;
                }
                list.Add(WebUtility.HtmlDecode(m.Groups["value"].Value));
            }
        }

        /// <summary>
        /// The number of records: how often the most repeated key occurs.
        /// </summary>
        public int GetCount()
        {
            int count = 0;
            foreach (List<string> list in values.Values)
                count = Math.Max(count, list.Count);
            return count;
        }

        /// <summary>
        /// The key's value in record index; null when the record does not hold the key.
        /// </summary>
        public string GetValue(string key, int index)
        {
            List<string> list;
            if (key == null || !values.TryGetValue(key, out list) || index < 0 || index >= list.Count)
            {
                return null;
            }
            return list[index];
        }
    }
}
