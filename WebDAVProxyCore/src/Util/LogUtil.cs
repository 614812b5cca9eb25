/*
 * Static logging front: each call stores its text in a shared field, passes it to whatever ILog
 * has been assigned, and can also echo it to the console. Two more methods write straight to the
 * Windows event log. Every method catches and discards its own exceptions, so logging never throws
 * into the caller.
 */
using System;
using System.Diagnostics;

namespace WebDAVProxyCore.Util
{
    public class LogUtil
    {
        /// <summary>
        /// Holds the last text given to LogInfo, LogError(string) or LogPerf. LogError(Exception)
        /// leaves it unchanged unless the exception is null.
        /// </summary>
        public static String message = "";
        /// <summary>
        /// While this is null, a message reaches only the shared field and, if enabled, the console
        /// echo.
        /// </summary>
        public static ILog log = null;
        /// <summary>
        /// Console output happens only when this flag is true and the process runs interactively.
        /// </summary>
        private static Boolean enableIDEDebugOutput = false;

        /// <summary>
        /// Event log source name used by both event-viewer writers.
        /// </summary>
        private static String sSource = "WellaNo Cloud Drive";

        public static void LogInfo(String msg)
        {
            try
            {
                message = msg;
                if (log != null)
                {
                    log.LogInfo(msg);
                }
                if (Environment.UserInteractive && enableIDEDebugOutput)
                {
                    Console.WriteLine("Info: " + DateTime.Now.ToString() + " " + msg);
                }

            }
            catch
            {
            }
        }

        public static void LogError(Exception ex)
        {
            try
            {
                if (ex == null)
                {
                    // Sent through the string overload, which also stores this text in message.
                    LogError("(null exception passed to LogUtil.LogError)");
                    return;
                }
                // Each inner exception adds a line with its message and stack trace, outermost
                // first, so one log entry holds the whole chain.
                String msg = ex.Message + " -- " + ex.StackTrace;
                while ((ex = ex.InnerException) != null)
                    msg = msg + "\r\n" + ex.Message + " -- " + ex.StackTrace;

                if (log != null)
                {
                    log.LogError(msg);
                }
                if (Environment.UserInteractive && enableIDEDebugOutput)
                {
                    Console.WriteLine("Error: " + DateTime.Now.ToString() + " " + msg);
                }

            }
            catch
            {
            }
        }

        public static void LogError(String msg)
        {
            try
            {
                message = msg;
                if (log != null)
                {
                    log.LogError(msg);
                }
                if (Environment.UserInteractive && enableIDEDebugOutput)
                {
                    Console.WriteLine("Error: " + DateTime.Now.ToString() + " " + msg);
                }

            }
            catch
            {
            }
        }

        public static void LogPerf(String msg)
        {
            try
            {
                message = msg;
                if (log != null)
                {
                    log.LogPerf(msg);
                }
                if (Environment.UserInteractive && enableIDEDebugOutput)
                {
                    Console.WriteLine("Perf: " + DateTime.Now.ToString() + " " + msg);
                }

            }
            catch
            {
            }
        }

        public static void LogFileSystem(String msg)
        {
            LogInfo("[FileSystem] " + msg);
        }

        public static void FileLock(String msg)
        {
            LogInfo("[FileLock] " + msg);
        }

        public static void WriteErrMsgIntoEventViewer(String errMsg)
        {
            try
            {
                String msg = errMsg;

                // Written with category 0. Any exception from the write is swallowed and the
                // message is lost.
                EventLog.WriteEntry(sSource, msg, EventLogEntryType.Error, 0);

            }
            catch
            {
            }
        }
        public static void WriteInfoMsgIntoEventViewer(String infoMsg)
        {
            try
            {
                String msg = infoMsg;

                EventLog.WriteEntry(sSource, msg, EventLogEntryType.Information, 0);

            }
            catch
            {
            }
        }


    }


}
