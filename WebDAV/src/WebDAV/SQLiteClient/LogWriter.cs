/*
 * Appends timestamped lines with a Success-- or Error-- prefix to one text file in a fixed
 * ProgramData folder, and swallows every I/O failure so logging never throws into callers. SaveLog
 * writes only while bDebug is true, and the constructor sets it to false. SaveLogEx writes only
 * when bForce is true, and it calls LimitFileSize before appending. LimitFileSize rotates the file
 * into a single .archive copy once it reaches MaxLogTrimLength. LogShellWrHelper exposes one
 * shared LogWriter.
 */
using System;
using System.Globalization;
using System.IO;

using TALRORO;


namespace WebDAV.SQLiteClient
{
    public class LogWriter
    {
        private bool bDebug = false;
        /// <summary>
        /// Stays empty if the constructor fails; later writes then throw inside their own try
        /// blocks and are dropped.
        /// </summary>
        private string m_logPath = string.Empty;

        //the maximum size of log files, after which they are archived.
        public static long MaxLogTrimLength = 1024 * 1024 * 2; 

        public LogWriter()
        {
            try
            {

                string parentFolder = Path.Combine("C:\\ProgramData\\WellaNo\\CloudDrive", "ShellLibLog");
                bool exists = System.IO.Directory.Exists(parentFolder);
                if (!exists) System.IO.Directory.CreateDirectory(parentFolder);

                string logfileName = ("ShellLibLog.txt");

                m_logPath = Path.Combine(parentFolder, logfileName);
                this.bDebug = false; //need to recompile to enable for production, too risky to leave it enabled

            }
            catch (Exception)
            {//since we cannot output dirtectly to Console window, we can only ignore this
            }
        }

        //not limiting log file size but logging it
        public void SaveLog(string logMessage, bool bSuccess = true)
        {
            try
            {
                if (bDebug)
                {
                    using (StreamWriter writer = File.AppendText(m_logPath))
                    {
                        if (bSuccess)
                        {
                            logMessage = "Success--" + logMessage;
                        }
                        else
                        {
                            logMessage = "Error--" + logMessage;
                        } 
                        Log(logMessage, writer);
                    }
                }
            }
            catch (Exception) {
                //nothing to do if there is log error. 
            }
        }

        //When the current log size exceeds MaxLogTrimLength, revert to the 
        //archive version
        public void LimitFileSize()
        {
            try
            {
                // Throws FileNotFoundException when no log exists yet; the catch ignores it, so a
                // first write goes ahead untrimmed.
                long size = new FileInfo(m_logPath).Length;
                if (size >= LogWriter.MaxLogTrimLength)
                {
                    // Only one archive is kept: the old one is deleted and the current log is
                    // renamed over it, so the next append starts a fresh file. For example, a
                    // 2,100,000-byte log becomes ShellLibLog.txt.archive.
                    string archivedLog = m_logPath + ".archive";
                    if (File.Exists(archivedLog))
                    {
                        File.Delete(archivedLog);
                    }

                    File.Move(m_logPath, archivedLog);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// With the default bForce = false this method writes nothing.
        /// </summary>
        public void SaveLogEx(string logMessage, bool bForce = false , bool bSuccess= true)
        {
            try
            {
                if (bForce)
                {
                    LimitFileSize();

                    using (StreamWriter writer = File.AppendText(m_logPath))
                    {
                        if (bSuccess)
                        {
                            logMessage = "Success--" + logMessage;
                        }
                        else
                        {
                            logMessage = "Error--" + logMessage;
                        }
                        Log(logMessage, writer);
                    } 
                }
            }
            catch (Exception) {
                //nothing to do if there is log error. 
            }
        }

        /* https://stackoverflow.com/questions/3509603/enumerating-a-localized-date-without-changing-the-thread-culture 
               format the logMessage          */
        private void Log(string logMessage, TextWriter txtWriter)
        {
            try
            {
                // The invariant culture keeps the timestamp digits and separators the same
                // whatever the thread culture. Each line ends with a space after the message.
                txtWriter.WriteLine("{0},{1} ",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), logMessage);
            }
            catch (Exception) { }
        }


    }

    public sealed class LogShellWrHelper
    {
        private LogShellWrHelper() { }
        /// <summary>
        /// Created once when LogShellWrHelper is first used, and shared by every caller in the
        /// process.
        /// </summary>
        public static readonly LogWriter shellLogWriter = new LogWriter();
    }
}
