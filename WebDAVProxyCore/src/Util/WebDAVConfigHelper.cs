/*
 * Keeps one user's settings in a case-insensitive key/value map mirrored from a UTF-8 file.
 * SwitchSettingPath picks the file and forces a reload, ReadConfig parses it, GetValue reads the
 * map, and SetValue changes the map and rewrites the whole file. One lock guards the map in every
 * method.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TALRORO.Common.Util;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// Settings of one Windows user: "&lt;ssid&gt;Settings.bin" in the cache root, one "key=value" per line.
    /// </summary>
    public class WebDAVConfigHelper
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly object locker = new object();
        private string settingPath;

        public WebDAVConfigHelper()
        {
            SwitchSettingPath("");
        }

        public bool AllowOfflineMode
        {
            // The compare ignores case, but the value is not trimmed: "TRUE" enables it, while "
            // true" or a missing key (GetValue gives "") does not.
            get { return string.Compare(GetValue("AllowOfflineMode"), "true", true) == 0; }
        }

        public void SwitchSettingPath(string ssid)
        {
            // A null ssid counts as none. The forced reload drops the previous file's values even
            // when the new file does not exist.
            settingPath = Path.Combine(WebDAVCacheDir.GetCacheRootPath(), (ssid ?? "") + "Settings.bin");
            ReadConfig(true);
        }

        /// <summary>
        /// Loads the file again; with force false only when nothing is loaded yet.
        /// </summary>
        public void ReadConfig(bool force)
        {
            lock (locker)
            {
                if (!force && values.Count > 0)
                {
                    return;
                }
                values.Clear();
                if (!File.Exists(settingPath))
                {
                    return;
                }
                foreach (string line in File.ReadAllLines(settingPath, Encoding.UTF8))
                {
                    int idx = line.IndexOf('=');
                    // idx > 0 skips lines without '=' and lines whose key would be empty. The key
                    // is trimmed but the value is kept as is, so " Lang = en" gives key "Lang" and
                    // value " en"; a repeated key keeps its last value.
                    if (idx > 0)
                    {
                        values[line.Substring(0, idx).Trim()] = line.Substring(idx + 1);
                    }
                }
            }
        }

        public string GetValue(string key)
        {
            lock (locker)
            {
                string v;
                return values.TryGetValue(key, out v) ? v : "";
            }
        }

        public void SetValue(string key, string value)
        {
            lock (locker)
            {
                // CR and LF are removed so a value cannot spill onto a new line. The whole map
                // then replaces the file.
                values[key] = (value ?? "").Replace("\r", "").Replace("\n", "");
                List<string> lines = new List<string>();
                foreach (var kv in values)
                    lines.Add(kv.Key + "=" + kv.Value);
                Directory.CreateDirectory(Path.GetDirectoryName(settingPath));
                File.WriteAllLines(settingPath, lines, Encoding.UTF8);
            }
        }
    }
}
