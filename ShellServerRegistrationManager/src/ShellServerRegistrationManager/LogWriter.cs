/*
 * Appends timestamped messages, each marked as success or error, to one install log file under a
 * fixed program-data folder. The constructor creates the folder and removes any existing log, so
 * each new instance starts with an empty file. After that, each SaveLog call opens the file,
 * appends to it and closes it. Write errors are swallowed, so logging never throws to callers.
 */
#region Using Directives
using System;
using System.IO;
#endregion
namespace ShellServerRegistrationManager 
{
    #region Log Writer
    /// <summary>
    /// Writes install log messages to a file.
    /// </summary>
    public class LogWriter
    {
        /// <summary>
        /// Acts as the gate for SaveLog and turns true only at the end of the constructor, once the
        /// folder and the path are ready.
        /// </summary>
        private bool bDebug = false;
        #region member variables
        string m_logPath = String.Empty;
        #endregion
        #region Constructor
        /// <summary>
        /// Constructor.
        /// </summary>
        public LogWriter()
        {
          
            string strAppPath = @"C:\ProgramData\WellaNo\WebDAVcache";
            string strLog = Path.Combine(strAppPath, "ShellServerRegistrationManagerLog");
            bool bExists = Directory.Exists(strLog);
            if (bExists == false)
            {
                Directory.CreateDirectory(strLog);
            }
            
            // Every instance writes to this single path, so messages from later calls are appended
            // after earlier ones.
            m_logPath = Path.Combine(strLog,"Install.txt");
            if (File.Exists(m_logPath))
            {
                FileInfo info = new FileInfo(m_logPath);
                if (info.Exists)
                {
                    if (info.Length > 10240) // 10K
                    {
                        File.Delete(m_logPath);
                    }
                    else
                    {
                        File.Delete(m_logPath); //start with a new file
                    }
                }
            }

            bDebug = true;
        }
        #endregion
        #region Save Log
        /// <summary>
        /// bSuccess only chooses the Success-- or Error-- prefix; each call writes two lines, the
        /// local time first and then the message.
        /// </summary>
        public void SaveLog(string logMessage,bool bSuccess = true)
        {
            try
            {
                if (bDebug)
                {
                    using (StreamWriter w = File.AppendText(m_logPath))
                    {
                        if (bSuccess)
                        {
                            logMessage = "Success--" + logMessage;
                        }
                        else
                        {
                            logMessage = "Error--" + logMessage;
                        }
                        Log(logMessage, w);
                    }
                }
              
            }
            catch (Exception)
            {
            }
        }
        #endregion
        #region Log
        ///  
        /// Log a message with the time. 
        ///  
        
        private void Log(string logMessage, TextWriter txtWriter)
        {
            try
            {
                // The time uses DateTime.Now with the current culture's default format.
                txtWriter.WriteLine("{0} ", DateTime.Now.ToString());
                txtWriter.WriteLine("{0}", logMessage);
            }
            catch(Exception)
            {
            }
        }
        #endregion
    }
    #endregion
}
