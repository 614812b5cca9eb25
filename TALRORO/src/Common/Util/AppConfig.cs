using System;
using System.Collections.Generic;
using System.IO;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Reads a settings file of "key=value" lines (blank lines, "[section]" lines and lines that start
    /// with ';' or '#' are skipped; keys ignore case). With autoReload set, GetValue reads the file
    /// again once it has been written since the last read.
    /// </summary>
    public class AppConfig
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly object sync = new object();
        private string configFile;
        private bool autoReload;
        private DateTime readWriteTime = DateTime.MinValue;

        public void SetAppConfigFile(string fileName, bool autoReload)
        {
            lock (sync)
            {
                this.configFile = fileName;
                this.autoReload = autoReload;
                this.readWriteTime = DateTime.MinValue;
            }
        }

        public void ReadConfig()
        {
            lock (sync)
            {
                values.Clear();
                if (string.IsNullOrEmpty(configFile) || !File.Exists(configFile))
                {
                    return;
                }
                try
                {
                    readWriteTime = File.GetLastWriteTimeUtc(configFile);
                    using (FileStream fs = new FileStream(configFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (StreamReader reader = new StreamReader(fs))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            line = line.Trim();
                            int eq = line.IndexOf('=');
                            if (eq <= 0 || line.StartsWith(";") || line.StartsWith("#") || line.StartsWith("["))
                            {
                                continue;
                            }
                            values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.LogError("AppConfig.ReadConfig " + configFile + ": " + ex.Message);
                }
            }
        }

        public string GetValue(string key)
        {
            lock (sync)
            {
                if (autoReload && !string.IsNullOrEmpty(configFile) && File.Exists(configFile)
                    && File.GetLastWriteTimeUtc(configFile) != readWriteTime)
                {
                    ReadConfig();
                }
                string value;
                return key != null && values.TryGetValue(key, out value) ? value : null;
            }
        }
    }
}
