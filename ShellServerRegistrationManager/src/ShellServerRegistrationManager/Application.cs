/*
 * Turns a command verb and an optional name filter into register, unregister or purge actions on a
 * fixed list of shell-extension COM host files, carried out by DLLRegistrationManager. The
 * constructor fills the list before Run can use it. The filter is matched as a case-insensitive
 * substring, and leaving it out selects every listed file. Install first unregisters each file
 * without moving it and then registers it again, and it proceeds only when process and OS bitness
 * agree. Exceptions thrown inside Run's main block are logged and not rethrown.
 */
#region Using Directives

using System;
using System.Collections.Generic;

#endregion

namespace ShellServerRegistrationManager
{
    #region Application Class

    /// <summary>
    /// Main application class.
    /// </summary>
    public class Application
    {
        const string DllSExtension_Menu = "TALRORO.ShellExtensionMenu.comhost.dll";
        const string DllSExtension_LockByOther = "TALRORO.CloudDriveLockByOther.comhost.dll";
        const string DllSExtension_LockByOwner = "TALRORO.CloudDriveLockByOwner.comhost.dll";
        const string DllSExtension_Dropbox = "TALRORO.CloudDropBoxIconOverlay.comhost.dll";
        const string DllSExtension_ThumbnailProvider = "TALRORO.CloudDriveThumbnailProvider.comhost.dll";

        const string VerbInstall = "install";
        const string VerbUninstall = "uninstall";
        const string VerDeleteAllFiles = "deleteAllDllFiles";


        /// <summary>
        /// Candidate file names, filled once by InitList from the constants above and filtered per
        /// call by GetDllsByParams.
        /// </summary>
        List<string> shellExtensions = new List<string>();

        public Application()
        {
            InitList();
        }
        #region Methods
        /// <summary>
        /// Main entry method to run the application based on the arguments passed in.
        /// </summary>
        /// <param name="args">Arguments to direct the application</param>
        public void Run(string[] args)
        {

            LogWriterHelper.logWriter.SaveLog("ShellServerRegistrationManager running.", true);

            // If we have no verb or target or our verb is help, show the help.
            if (args.Length == 0)
            {
                // Show help
                LogWriterHelper.logWriter.SaveLog("If we have no verb or target or our verb is help, show the help.", false);
                return;
            }
            string szVerb = args[0];
            // The second argument is optional; a null here makes GetDllsByParams match every
            // listed file.
            string szArgument = args.Length > 1 ? args[1] : null;
            try
            {
                List<string> listFiles = GetDllsByParams(szArgument);
                if (listFiles == null)
                {
                    LogWriterHelper.logWriter.SaveLog("The second params of the dll type should be specified", false);
                    return;
                }

                // Verbs use case-sensitive ordinal equality, so "Install" or any unknown verb
                // matches no branch and Run ends without action.
                if (szVerb == VerbInstall)
                {
                    // A 32-bit process on a 64-bit OS, or the reverse, stops install here; only
                    // the bitness line gets logged.
                    if (false == IsAbleToRegister())
                    {
                        return;
                    }
                    foreach (string file in listFiles)
                    {
                        DLLRegistrationManager dllManager = new DLLRegistrationManager();
                        // Passing false clears any earlier registration but leaves the file in
                        // place, so RegisterDll on the next line still finds it.
                        dllManager.UnRegisterDll(file, false);
                        dllManager.RegisterDll(file);
                    }
                }
                else if (szVerb == VerbUninstall)
                {
                    foreach (string file in listFiles)
                    {
                        DLLRegistrationManager dllManager = new DLLRegistrationManager();
                        // The default bRenameAndDelete is true, so each file that unregisters
                        // successfully is then moved into the temp folder.
                        dllManager.UnRegisterDll(file);
                    }
                }
                else if (szVerb == VerDeleteAllFiles)
                {
                    LogWriterHelper.logWriter.SaveLog("VerDeleteAllFiles", true);
                    DeleteAllFiles();
                }
            }
            catch (Exception ex)
            {
                LogWriterHelper.logWriter.SaveLog($"ver={szVerb}, argument={szArgument}, ex={ex.Message}.", false);
            }
        }

        /// <summary>
        /// Collects every listed name that contains strParam, ignoring case. For example "lockby"
        /// matches both lock files, while an unknown filter gives an empty list, not null.
        /// </summary>
        private List<string> GetDllsByParams(string strParam)
        {
            if (string.IsNullOrEmpty(strParam))
            {
                strParam = "comhost.dll";
            }
            List<string> strFilesMatch = new List<string>();
            foreach(string strFile in shellExtensions)
            {
                int nIndex = strFile.IndexOf(strParam, StringComparison.OrdinalIgnoreCase);

                if (nIndex >= 0)
                {
                    strFilesMatch.Add(strFile);
                }
            }
            return strFilesMatch;
        }
        /// <summary>
        /// Returns true only for 64-bit process on 64-bit OS or 32-bit process on 32-bit OS. Both
        /// other combinations return false.
        /// </summary>
        private bool IsAbleToRegister()
        {
            bool bRegProcessx64 = Environment.Is64BitProcess;
            bool bOSx64 = Environment.Is64BitOperatingSystem;
            LogWriterHelper.logWriter.SaveLog((Environment.Is64BitProcess ? "64bitProcess" : "32bitProcess") + " " + (Environment.Is64BitOperatingSystem ? " 64bitOS" : " 32bitOS"), true);
            if (bRegProcessx64 && bOSx64)
            {
                return true;
            }
            else if (!bRegProcessx64 && !bOSx64)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// An empty path makes DeleteFileInUsing skip its move step, so this only empties the temp
        /// folder of files moved earlier.
        /// </summary>
        private void DeleteAllFiles()
        {
            DLLRegistrationManager dllManager = new DLLRegistrationManager();
            dllManager.DeleteFileInUsing("");
        }
        /// <summary>
        /// Adds four of the constants in a fixed order, which is also the order in which Run
        /// processes the matching files.
        /// </summary>
        void InitList()
        {
            shellExtensions.Add(DllSExtension_Menu);
            shellExtensions.Add(DllSExtension_LockByOther);
            shellExtensions.Add(DllSExtension_LockByOwner);
            shellExtensions.Add(DllSExtension_Dropbox);
        }
        #endregion
    }
    #endregion
}
