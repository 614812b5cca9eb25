/*
 * Makes sure a named native SQLite library is loaded into the current process, loading it from the
 * install folder named in the HKEY_CURRENT_USER registry key when it is absent, and can release it
 * again. Presence is checked by scanning the process module list for a case-insensitive file-name
 * match, both before and after LoadLibrary. Unloading frees the first matching module by its base
 * address. Progress goes to the shared shell log writer.
 */
using TALRORO;
using TALRORO.Common.Util;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace WebDAV.SQLiteClient
{
    public class SQLiteDLLMgr
    {
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        /// <summary>
        /// The handle LoadLibrary returns is dropped, so callers learn the outcome only through
        /// IsLoadModule.
        /// </summary>
        public void LoadDll(string path)
        {
            IntPtr hModule = LoadLibrary(path);
        }

        public bool IsLoadModule(string moduleName)
        {
            foreach (ProcessModule processModule in Process.GetCurrentProcess().Modules)
            {
                // Only the module file name is compared, so a DLL of that name loaded from any
                // folder counts as loaded.
                if (string.Compare(processModule.ModuleName, moduleName, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        public void UnloadModule(string moduleName)
        {
            foreach (ProcessModule module in Process.GetCurrentProcess().Modules)
            {

                if (String.Compare(module.ModuleName, moduleName, true) == 0)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("UnloadModule free:" + moduleName, true);
                    // On Windows a module's base address is its HMODULE, so this drops one
                    // reference, and the library leaves memory only when its count reaches zero.
                    // If no module matches, nothing is freed or logged.
                    FreeLibrary(module.BaseAddress);
                    break;
                }
            }

        }

        public void LoadExtensionDlls(string dllName = "dmtsqlite3.dll")
        {
            RegistryHelper registryHelper = new RegistryHelper();

            if (!IsLoadModule(dllName))
            {
                LogShellWrHelper.shellLogWriter.SaveLog("LoadExtensionDlls starts reloading " + dllName
                     , true);

                // When this value is missing or empty, nothing is loaded and only the starting
                // message is logged.
                string rootfolder = registryHelper.GetStringValue(Registry.CurrentUser, "SOFTWARE\\WellaNo\\CloudDrive", "InstallPath");
                if (!string.IsNullOrEmpty(rootfolder))
                {
                    string dllPath = Path.Combine(rootfolder, dllName);
                    LogShellWrHelper.shellLogWriter.SaveLog("LoadExtensionDlls sqlite path:" + dllPath
                    , true);
                    LoadDll(dllPath);
                    if (IsLoadModule(dllName))
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog("LoadExtensionDlls successfully reloaded " + dllName
                          , true);

                    }
                    else
                    {
                        LogShellWrHelper.shellLogWriter.SaveLog("LoadExtensionDlls could not reload " + dllName
                          , true);
                    }
                }
            }
            else
            {
                LogShellWrHelper.shellLogWriter.SaveLog("LoadExtensionDlls loaded " + dllName
                          , true);
            }

        }

        /// <summary>
        /// The install path is read only to decide whether to go on; the module is then freed by
        /// name, wherever it was loaded from.
        /// </summary>
        public void UnloadExtesionDlls(string dllName = "dmtsqlite3.dll")
        {
            RegistryHelper registryHelper = new RegistryHelper();

            string rootfolder = registryHelper.GetStringValue(Registry.CurrentUser, "SOFTWARE\\WellaNo\\CloudDrive", "InstallPath");

            LogShellWrHelper.shellLogWriter.SaveLog("UnloadExtesionDlls path " + rootfolder
               , true);

            if (!string.IsNullOrEmpty(rootfolder))
            {
                LogShellWrHelper.shellLogWriter.SaveLog("UnloadExtesionDlls tries to unload " + dllName
               , true);

                UnloadModule(dllName);
            }


        }



    }
}
