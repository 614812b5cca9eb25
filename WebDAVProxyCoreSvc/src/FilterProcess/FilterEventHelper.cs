/*
 * Which processes' file events the auto-lock engine ignores: system and background processes
 * (shell, indexer, thumbnailers, anti-virus, this service) touch files without editing them. A
 * process named in a file type's default-program whitelist (Settings.bin.ini "defaultPro_<ext>")
 * is never ignored. Also tells whether a process has ended.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace FilterProcess
{
    public class FilterEventHelper
    {
        private static readonly string[] DefaultBlacklist =
        {
            "System", "Idle", "explorer", "SearchIndexer", "SearchProtocolHost", "SearchFilterHost", "SearchApp",
            "dllhost", "svchost", "MsMpEng", "NisSrv", "MpDefenderCoreService", "smartscreen", "RuntimeBroker",
            "backgroundTaskHost", "taskhostw", "OneDrive", "csrss", "lsass", "services", "wininit", "WmiPrvSE",
            "prevhost", "ShellExperienceHost", "StartMenuExperienceHost", "sihost", "ctfmon", "conhost",
            "WebDAVProxyCoreSvc"
        };

        private HashSet<string> blacklist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, string[]> whitelist = new ConcurrentDictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        public void InitBlacklist()
        {
            blacklist = new HashSet<string>(DefaultBlacklist, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the process's file events are to be ignored; with bCheckWhitelist, a process
        /// that a whitelist names is not.
        /// </summary>
        public bool IsProcessInBlacklist(string processName, bool bCheckWhitelist)
        {
            string name = NormalizeName(processName);
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            if (bCheckWhitelist && whitelist.Values.Any(names => names.Any(n => string.Equals(NormalizeName(n), name, StringComparison.OrdinalIgnoreCase))))
            {
                return false;
            }
            return blacklist.Contains(name);
        }

        public void ResetWhitelist()
        {
            whitelist.Clear();
        }

        public void AddWhitelist(string key, string[] processNames)
        {
            whitelist[key] = processNames ?? new string[0];
        }

        /// <summary>
        /// True when no process runs under that id any more.
        /// </summary>
        public bool ProcessIsClosed(int processId)
        {
            try
            {
                using (var process = Process.GetProcessById(processId))
                {
                    return process.HasExited;
                }
            }
            catch (ArgumentException)
            {
                return true;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // running, but this service may not query it
                return false;
            }
        }

        private static string NormalizeName(string processName)
        {
            if (string.IsNullOrEmpty(processName))
            {
                return processName;
            }
            string name = processName.Trim();
            return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? Path.GetFileNameWithoutExtension(name) : name;
        }
    }
}
