/*
 * Registers and unregisters in-process COM servers and moves removed files into a per-user temp
 * folder. RegisterDll and UnRegisterDll resolve a bare file name against an install directory read
 * from the current user's registry, then call InvokeComRegistrationApi. That method hands
 * .comhost.dll files to regsvr32 and otherwise loads the DLL and calls its DllRegisterServer or
 * DllUnregisterServer export directly. After a successful unregister, DeleteFileInUsing can move
 * the file aside and can also purge earlier moved files. Static helpers restart the Windows shell:
 * they ask the taskbar window to close, kill any remaining explorer processes and start explorer
 * again.
 */
using System;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.IO;

namespace ShellServerRegistrationManager
{
    internal class DLLRegistrationManager
    {
        /// <summary>
        /// Base of the private window-message range; RestartExplorerFun posts this value plus an
        /// offset.
        /// </summary>
        private const int WM_USER = 1024;

        #region DllFunction
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// GetProcAddress takes an ANSI export name, which is why this import uses CharSet.Ansi
        /// while LoadLibrary uses Unicode.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        [DllImport("kernel32", SetLastError = true)]
        static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindow(String lpClassName, String lpWindowName);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool PostMessage(IntPtr hWnd, [MarshalAs(UnmanagedType.U4)] uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Matches the standard COM self-registration exports: no arguments, an HRESULT return
        /// value and the stdcall convention.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int DllRegistrationFunction();

        /// <summary>
        /// Returns null when the file is missing; otherwise it makes the path absolute against the
        /// current directory and prefers a .comhost.dll beside a plain .dll. For example,
        /// C:\x\Foo.dll resolves to C:\x\Foo.comhost.dll when that file exists, and stays
        /// C:\x\Foo.dll when it does not.
        /// </summary>
        private string ResolveComRegisterTargetPath(string path)
        {
            if (!File.Exists(path))
            {
                LogWriterHelper.logWriter.SaveLog("File:" + path + " does not exist.", false);
                return null;
            }

            if (!Path.IsPathRooted(path))
            {
                path = Path.Combine(Environment.CurrentDirectory, path);
            }

            if (path.EndsWith(".comhost.dll", StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }

            string extension = Path.GetExtension(path);
            if (string.Equals(extension, ".dll", StringComparison.OrdinalIgnoreCase))
            {
                string comhostPath = Path.Combine(
                    Path.GetDirectoryName(path),
                    Path.GetFileNameWithoutExtension(path) + ".comhost.dll");

                if (File.Exists(comhostPath))
                {
                    return comhostPath;
                }
            }

            return path;
        }

        /// <summary>
        /// Returns true only on reported success: exit code 0 from regsvr32, or HRESULT 0 from the
        /// export. Any other HRESULT, including positive ones, is logged as a failure.
        /// </summary>
        private bool InvokeComRegistrationApi(string path, string apiName)
        {
            string registerTargetPath = ResolveComRegisterTargetPath(path);
            if (string.IsNullOrEmpty(registerTargetPath))
            {
                return false;
            }

            // Files ending in .comhost.dll are registered in a separate regsvr32 process instead
            // of being loaded into this one.
            if (registerTargetPath.EndsWith(".comhost.dll", StringComparison.OrdinalIgnoreCase))
            {
                return InvokeWithRegSvr32(registerTargetPath, apiName);
            }

            IntPtr moduleHandle = IntPtr.Zero;
            try
            {
                // The module has to stay loaded while its export runs; the finally block frees it
                // on every path out once loading has succeeded.
                moduleHandle = LoadLibrary(registerTargetPath);
                if (moduleHandle == IntPtr.Zero)
                {
                    // The error code is read right after the failing call; SetLastError = true on
                    // the import keeps it available to Marshal.GetLastWin32Error.
                    int win32Error = Marshal.GetLastWin32Error();
                    LogWriterHelper.logWriter.SaveLog($"{registerTargetPath} failed to load. Win32Error={win32Error}", false);
                    return false;
                }

                IntPtr registrationFunctionAddress = GetProcAddress(moduleHandle, apiName);
                if (registrationFunctionAddress == IntPtr.Zero)
                {
                    int win32Error = Marshal.GetLastWin32Error();
                    LogWriterHelper.logWriter.SaveLog($"{registerTargetPath} does not export {apiName}. Win32Error={win32Error}", false);
                    return false;
                }

                var registrationFunction = (DllRegistrationFunction)Marshal.GetDelegateForFunctionPointer(registrationFunctionAddress, typeof(DllRegistrationFunction));
                int hr = registrationFunction();
                // Failures print as eight hex digits; for example hr = -2147024894 is logged as
                // 0x80070002.
                if (hr != 0)
                {
                    LogWriterHelper.logWriter.SaveLog($"{registerTargetPath} {apiName} failed. HRESULT=0x{hr:X8}", false);
                    return false;
                }

                LogWriterHelper.logWriter.SaveLog(registerTargetPath + " " + apiName + " succeeded.");
                return true;
            }
            catch (Exception ex)
            {
                LogWriterHelper.logWriter.SaveLog($"{registerTargetPath} {apiName} failed. Exception={ex.Message}", false);
                return false;
            }
            finally
            {
                if (moduleHandle != IntPtr.Zero)
                {
                    FreeLibrary(moduleHandle);
                }
            }
        }

        /// <summary>
        /// Runs regsvr32 silently (/s) in a hidden window and adds /u only for DllUnregisterServer,
        /// so any other apiName registers. The call blocks until regsvr32 exits, and a non-zero
        /// exit code counts as failure.
        /// </summary>
        private bool InvokeWithRegSvr32(string dllPath, string apiName)
        {
            try
            {
                bool isUnregister = string.Equals(apiName, "DllUnregisterServer", StringComparison.OrdinalIgnoreCase);
                // A REGSVR32_PATH environment variable, when set, takes priority over regsvr32.exe
                // in the system folder.
                string regsvr32Path = Environment.GetEnvironmentVariable("REGSVR32_PATH") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "regsvr32.exe");
                // The quotes keep a path with spaces as one argument, e.g. /s /u "C:\a
                // b\X.comhost.dll".
                string arguments = isUnregister
                    ? "/s /u \"" + dllPath + "\""
                    : "/s \"" + dllPath + "\"";

                using (System.Diagnostics.Process process = new System.Diagnostics.Process())
                {
                    process.StartInfo.FileName = regsvr32Path;
                    process.StartInfo.Arguments = arguments;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    // Start throws when regsvr32 cannot be launched; the catch turns that into a
                    // logged false result.
                    process.Start();
                    process.WaitForExit();

                    if (process.ExitCode != 0)
                    {
                        LogWriterHelper.logWriter.SaveLog($"{dllPath} {apiName} failed via regsvr32. ExitCode={process.ExitCode}", false);
                        return false;
                    }
                }

                LogWriterHelper.logWriter.SaveLog(dllPath + " " + apiName + " succeeded via regsvr32.");
                return true;
            }
            catch (Exception ex)
            {
                LogWriterHelper.logWriter.SaveLog($"{dllPath} {apiName} failed via regsvr32. Exception={ex.Message}", false);
                return false;
            }
        }

        /// <summary>
        /// An existing fileName, relative to the current directory or absolute, is used as given.
        /// Otherwise fileName is joined to installPath, or returned unchanged when installPath is
        /// empty. Path.Combine returns fileName alone when it is already rooted.
        /// </summary>
        private static string BuildInstallFilePath(string installPath, string fileName)
        {
            if (File.Exists(fileName))
            {
                return fileName;
            }

            if (string.IsNullOrEmpty(installPath))
            {
                return fileName;
            }

            return Path.Combine(installPath, fileName);
        }
        #endregion

        /// <summary>
        /// Moves path, if one is given, into a temp folder under local application data, then
        /// unless bOnlyMove tries to delete every file in that folder. Failures are logged per file
        /// and not thrown, and every return value is true.
        /// </summary>
        public bool DeleteFileInUsing(string path, bool bOnlyMove = false)
        {
            //create temp folder if not exist
            string tmpfolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            tmpfolder  += "\\WellaNo";
            // The parent folder is created first, then the temp folder inside it.
            if (!Directory.Exists(tmpfolder))
            {
                Directory.CreateDirectory(tmpfolder);
            }
            tmpfolder += "\\tmpShellDLLs"; 
            if (!Directory.Exists(tmpfolder))
            {
                Directory.CreateDirectory(tmpfolder);
            }
            // A null or empty path skips the move and leaves only the purge, which is how
            // Application's delete-all verb uses this method.
            if (!string.IsNullOrEmpty(path))
            {

                string strDir = Directory.GetParent(path).FullName;
                string filename = Path.GetFileNameWithoutExtension(path);
                // For Foo.comhost.dll the new name is Foo.comhost_ plus the yyyy-MM-dd HH-mm-ss
                // timestamp plus .tmp. A second move of the same name within the same second
                // collides, and the failure is logged below.
                string newfilename = filename + "_" + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
                newfilename += ".tmp";
                newfilename = Path.Combine(tmpfolder, newfilename);
                try
                {
                    File.Move(path, newfilename);
                    LogWriterHelper.logWriter.SaveLog($"UninstallServer(), src={path}, new dst={newfilename}, successfully.");
                }
                catch (Exception ex)
                {
                    LogWriterHelper.logWriter.SaveLog($"Failed to rename {path}, new filepath={newfilename}, Exception:{ex.Message}", false);
                }
            }

            if (bOnlyMove)
            {
                return true;
            }
            //delete the previous files
            string[] filesInTmp = Directory.GetFiles(tmpfolder);
            foreach (string file in filesInTmp)
            {
                try
                {
                    File.Delete(file);
                    LogWriterHelper.logWriter.SaveLog("Temp file deleted, " + file + ".");
                }
                catch (Exception ex)
                {
                    LogWriterHelper.logWriter.SaveLog("Failed to delete the temp file, " + file + ", " + ex.Message, false);
                }
            }

            return true;
        }
        /// <summary>
        /// Reads strValue from hiveKey\strSubKey and returns it as text, or null when the subkey or
        /// value is absent or any exception occurs.
        /// </summary>
        public string GetStringValue(RegistryKey hiveKey, String strSubKey, String strValue)
        {
            Object objValue = null;
            RegistryKey theKey = null;
            try
            {
                theKey = hiveKey.OpenSubKey(strSubKey);
                if (theKey == null)
                    return null;
                objValue = theKey.GetValue(strValue);
                if (objValue == null)
                    return null;
                theKey.Close();
                hiveKey.Close();
            }
            catch (Exception )
            {
                return null;
            }
            finally
            {
                if (theKey != null)
                    theKey.Close();
            }
            return objValue.ToString();
        }
        public void RegisterDll(string fileName)
        {            
            LogWriterHelper.logWriter.SaveLog("Start to register dll.");
            // A null or empty name is logged and ignored, never passed on to the path helpers.
            if (string.IsNullOrEmpty(fileName))
            {
                LogWriterHelper.logWriter.SaveLog("Register file " + fileName + " is null.", false);
                return;
            }
            string szInstallDir = "";
            // A missing InstallPath is logged but is not fatal; BuildInstallFilePath then uses
            // fileName as given.
            szInstallDir = this.GetStringValue(Microsoft.Win32.Registry.CurrentUser, @"SOFTWARE\WellaNo\CloudDrive", "InstallPath");
            if (string.IsNullOrEmpty(szInstallDir))
            {
                LogWriterHelper.logWriter.SaveLog("InstallPath value not found from registry.", false);
            }

            string registerPath = BuildInstallFilePath(szInstallDir, fileName);
            if (File.Exists(registerPath))
            {
                LogWriterHelper.logWriter.SaveLog("Path:" + registerPath + " exists.");
                // The bitness lines only go to the log and do not affect which registration path
                // runs.
                if (Environment.Is64BitOperatingSystem)
                {
                    LogWriterHelper.logWriter.SaveLog("OS64Bit");
                }
                else
                {
                    LogWriterHelper.logWriter.SaveLog("32Bit");
                }

                // The result is discarded; success or failure is only visible in the log written
                // by InvokeComRegistrationApi.
                this.InvokeComRegistrationApi(registerPath, "DllRegisterServer");
            }
            else
            {
                LogWriterHelper.logWriter.SaveLog(registerPath + " invalid path.", false);
            }
        }
        public void UnRegisterDll(string fileName, bool bRenameAndDelete = true)
        {
            LogWriterHelper.logWriter.SaveLog("Start to unregister dll.");
            if (string.IsNullOrEmpty(fileName))
            {
                LogWriterHelper.logWriter.SaveLog("Unregister file " + fileName + " is null.", false);
                return;
            }

            string szInstallDir = this.GetStringValue(Microsoft.Win32.Registry.CurrentUser, @"SOFTWARE\WellaNo\CloudDrive", "InstallPath");
            if (string.IsNullOrEmpty(szInstallDir))
            {
                LogWriterHelper.logWriter.SaveLog("InstallPath value not found from registry.", false);
            }

            // Looks in the install directory first and falls back to the current directory.
            string selectedFilePath = BuildInstallFilePath(szInstallDir, fileName);
            if (!File.Exists(selectedFilePath))
            {
                selectedFilePath = BuildInstallFilePath(Environment.CurrentDirectory, fileName);
            }

            if (File.Exists(selectedFilePath))//check if the file has been deleted
            {
                LogWriterHelper.logWriter.SaveLog(selectedFilePath + " exists; bRenameAndDelete=" + bRenameAndDelete.ToString());
                if (Environment.Is64BitOperatingSystem)
                {
                    LogWriterHelper.logWriter.SaveLog("OS64Bit");
                }
                else
                {
                    LogWriterHelper.logWriter.SaveLog("32Bit");
                }
                
                // Files are moved only after a successful unregister, so one that fails stays
                // where it is.
                if (this.InvokeComRegistrationApi(selectedFilePath, "DllUnregisterServer"))
                {
                    if (bRenameAndDelete)
                    {
                        this.DeleteFileInUsing(selectedFilePath, true);

                        // Also moves the companion host; for C:\x\Foo.dll this is
                        // C:\x\Foo.comhost.dll.
                        string comHostPath = Path.Combine(
                            Path.GetDirectoryName(selectedFilePath),
                            Path.GetFileNameWithoutExtension(selectedFilePath) + ".comhost.dll");
                        if (File.Exists(comHostPath))
                        {
                            this.DeleteFileInUsing(comHostPath, true);
                        }
                    }
                }
            }
            else
            {
                LogWriterHelper.logWriter.SaveLog(selectedFilePath + " invalid path.", false);
            }
        }

        /// <summary>
        /// RestartExplorer
        /// </summary>
        public static void RestartExplorer()
        {
            //-------------------------------start explorer
            try
            {
                LogWriterHelper.logWriter.SaveLog("RestartExplorer - step1");
                // First asks the taskbar to close and waits for its window to disappear, then
                // kills any explorer processes still running.
                RestartExplorerFun();

                LogWriterHelper.logWriter.SaveLog("RestartExplorer - step2");
                System.Diagnostics.Process[] process = System.Diagnostics.Process.GetProcessesByName("explorer");
                foreach (System.Diagnostics.Process p in process)
                {
                    try
                    {
                        // Each kill is tried separately, so one failure does not stop the rest.
                        p.Kill();
                    }
                    catch (Exception ex)
                    {
                        LogWriterHelper.logWriter.SaveLog("Error:" + ex.Message);
                    }
                }

                // Pauses one second after the kills before starting the new shell.
                System.Threading.Thread.Sleep(1000);
            }
            catch(Exception e)
            {
                LogWriterHelper.logWriter.SaveLog("Error:" + e.Message);
            }
            //-------------------------restart
            LogWriterHelper.logWriter.SaveLog("Restarting the shell.");
            // The shell is started even when the shutdown steps above threw; WINDIR supplies the
            // Windows folder.
            string explorerPath = string.Format("{0}\\{1}", Environment.GetEnvironmentVariable("WINDIR"), "explorer.exe");

            System.Diagnostics.Process explorerProcess = new System.Diagnostics.Process();
            explorerProcess.StartInfo.FileName = explorerPath;
            explorerProcess.StartInfo.UseShellExecute = true;
            explorerProcess.Start();
            // Waits at most two seconds and does not need explorer to exit.
            explorerProcess.WaitForExit(2000);
        }
        /// <summary>
        /// RestartExplorerFun
        /// </summary>

        public static void RestartExplorerFun()
        {
            IntPtr taskbarWindow = FindWindow("Shell_TrayWnd", null);
            LogWriterHelper.logWriter.SaveLog($"INIT PTR: {taskbarWindow.ToInt32()}");
            // After posting, polls up to 10 times one second apart until the taskbar window is
            // gone, then sleeps one more second either way, so the wait is about 1 to 11 seconds.
            PostMessage(taskbarWindow, WM_USER + 436, (IntPtr)0, (IntPtr)0);
            for (int i = 0; i < 10; i++)
            {
                taskbarWindow = FindWindow("Shell_TrayWnd", null);
                LogWriterHelper.logWriter.SaveLog($"PTR: {taskbarWindow.ToInt32()}");
                if (taskbarWindow.ToInt32() == 0)
                {
                    LogWriterHelper.logWriter.SaveLog("Success. Breaking out of loop.");
                    break;
                }
                System.Threading.Thread.Sleep(1000);
            }

            System.Threading.Thread.Sleep(1000);
        }

        /// <summary>
        /// Moves every .dll in the install directory into the temp folder except the four names
        /// checked below, compared without case. With bOnlyMove true nothing gets purged, and
        /// nothing happens when InstallPath is unset.
        /// </summary>
        public void RenameAllDllFiles()
        {
            string szInstallDir = this.GetStringValue(Microsoft.Win32.Registry.CurrentUser, @"SOFTWARE\WellaNo\CloudDrive", "InstallPath");
            if (!string.IsNullOrEmpty(szInstallDir))
            {
                LogWriterHelper.logWriter.SaveLog("Start to rename dll name");
                string[] dllFilenames = Directory.GetFiles(szInstallDir, "*.dll");
                foreach (string file in dllFilenames)
                {
                    string strName = Path.GetFileName(file);
                    if (string.Compare(strName, "TelnoVo.dll", true) == 0 || string.Compare(strName, "CloudDropBoxIconOverlay.dll", true) == 0
                        || string.Compare(strName, "CloudDriveLockByOwner.dll", true) == 0
                        || string.Compare(strName, "CloudDriveLockByOther.dll", true) == 0)
                    {
                        LogWriterHelper.logWriter.SaveLog("Skip to rename dll file:" + file);
                        continue;
                    }
                    LogWriterHelper.logWriter.SaveLog("Try to rename dll file:" + file);
                    DeleteFileInUsing(file, true);
                }
            }
            else
            {
                LogWriterHelper.logWriter.SaveLog("failed to rename dll name");
            }
        }
    }
}
