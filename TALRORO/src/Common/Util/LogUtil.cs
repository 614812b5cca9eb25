using System;
using System.Diagnostics;
using System.IO;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Writes timestamped log lines to a file (LogFilePath) and to the trace listeners.
    /// </summary>
    public static class LogUtil
    {
        private static readonly object writeLock = new object();
        private static string logFilePath;

        /// <summary>
        /// The log file; by default TALRORO/TALRORO.log in the temp folder.
        /// </summary>
        public static string LogFilePath
        {
            get
            {
                if (string.IsNullOrEmpty(logFilePath))
                {
                    logFilePath = Path.Combine(Path.Combine(Path.GetTempPath(), "TALRORO"), "TALRORO.log");
                }
                return logFilePath;
            }
            set { logFilePath = value; }
        }

        /// <summary>
        /// Whether lines are written at all.
        /// </summary>
        public static bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Makes the log file's folder ready.
        /// </summary>
        public static void Start()
        {
            string dir = Path.GetDirectoryName(LogFilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        public static void LogInfo(string msg)
        {
            Write("INFO", msg);
        }

        public static void LogError(string msg)
        {
            Write("ERROR", msg);
        }

        public static void LogError(Exception ex)
        {
            Write("ERROR", Describe(ex));
        }

        public static void LogPerf(string msg)
        {
            Write("PERF", msg);
        }

        public static void Trace(string msg)
        {
            Write("TRACE", msg);
        }

        public static void Trace(Exception ex)
        {
            Write("TRACE", Describe(ex));
        }

        private static string Describe(Exception ex)
        {
            if (ex == null)
            {
                return "(null exception)";
            }
            string msg = ex.GetType().Name + ": " + ex.Message + " -- " + ex.StackTrace;
            while ((ex = ex.InnerException) != null)
            {
                msg += Environment.NewLine + ex.GetType().Name + ": " + ex.Message + " -- " + ex.StackTrace;
            }
            return msg;
        }

        private static void Write(string level, string msg)
        {
            if (!IsEnabled)
            {
                return;
            }
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + msg;
            try
            {
                System.Diagnostics.Trace.WriteLine(line);
                lock (writeLock)
                {
                    string dir = Path.GetDirectoryName(LogFilePath);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    File.AppendAllText(LogFilePath, line + Environment.NewLine);
                }
            }
            catch
            {
                // logging never breaks the caller
            }
        }
    }
}
