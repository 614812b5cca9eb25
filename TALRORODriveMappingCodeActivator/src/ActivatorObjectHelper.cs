/*
 * Starts a background watcher for each Adobe process or Office file passed in, and keeps all
 * running watchers in one shared concurrent dictionary. StartScan receives pipe-separated process
 * IDs and server paths that are matched by position. Adobe processes get an AdobeCOM watcher keyed
 * by process ID, and paths with a configured Office extension get an OfficeFileIsClosed watcher
 * keyed by the path's hash code. Each watcher's Scan runs on a thread-pool task. Entries whose
 * bCancelScan flag is set are pruned at the start of every StartScan and at the end of
 * StopScanAndClear.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace TALRORO.DriveMapping.Code.ActivatorClass
{
    public class ActivatorObjectHelper
    {
        // 單一程序實例
        private static readonly object lockActivatorObjectHelper = new object();
        /// <summary>
        /// Created lazily on the first read of Instance, then reused for every later read.
        /// </summary>
        private static ActivatorObjectHelper instance = null;

        /// <summary>
        /// Passed unchanged into every watcher's constructor, as the first argument for Office
        /// watchers and the second for Adobe watchers.
        /// </summary>
        private const int sleepSeconds = 15;

        public static ActivatorObjectHelper Instance
        {
            get
            {
                // Holding the lock across the null check and the assignment means concurrent first
                // callers all receive the same object.
                lock (lockActivatorObjectHelper)
                {
                    if (instance == null)
                    {
                        instance = new ActivatorObjectHelper();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// The three lists below are filled from pipe-separated configuration values; a list that
        /// stays empty makes every match against it return false.
        /// </summary>
        private List<string> activatorAdobeProcessNames = new List<string>();
        private List<string> activatorOfficeProcessNames = new List<string>();
        private List<string> activatorOfficeFileTypes = new List<string>();

        /// <summary>
        /// Holds two kinds of key in one map: process IDs for Adobe watchers and widened string
        /// hash codes of server paths for Office watchers.
        /// </summary>
        public ConcurrentDictionary<long, FileIsClosedBase> _activatorObjectDict = new ConcurrentDictionary<long, FileIsClosedBase>();

        public ActivatorObjectHelper()
        {
            InitActivatorProcessNames();
        }

        /// <summary>
        /// The n-th server path belongs to the n-th process ID. For example, "1200|3400" with
        /// "|\\srv\a.docx" checks both IDs for Adobe and gives the path at index 1 the ID 3400.
        /// </summary>
        public void StartScan(string processIDs, string serverPaths)
        {
            // Pruning runs before the empty-input return, so finished watchers are removed even
            // when no IDs are passed.
            ClearUnused();

            if(string.IsNullOrEmpty(processIDs))
            {
                return;
            }

            var lstProcessIDs = processIDs.Split('|').ToList();
            var lstServerPaths = serverPaths.Split('|').ToList();

            int iProcessIDLoopCount = 0;
            foreach (var processID in lstProcessIDs)
            {
                if (!string.IsNullOrEmpty(processID))
                {
                    // A non-numeric entry makes long.Parse throw, and nothing in this method
                    // catches it.
                    var processName = GetProcessName(long.Parse(processID));
                    TALRORO.Common.Util.LogUtil.LogInfo($"[Activator] - check {processID}, {processName}");

                    // The ProgID is empty for any name outside the three in GetProgIDName, so the
                    // next check needs both a configured process name and a known ProgID.
                    var strProgIDName = GetProgIDName(processName);
                    if (!string.IsNullOrEmpty(processName) && IsAdobeProcess(processName) && !string.IsNullOrEmpty(strProgIDName))
                    {
                        TALRORO.Common.Util.LogUtil.LogInfo($"[Activator] - create ADOBE {processID}, {processName}");
                        CreateAdobeCOM(long.Parse(processID), strProgIDName);
                    }
                }
                iProcessIDLoopCount++;
            }

            // The counter is reset so that it indexes lstProcessIDs by each path's position.
            iProcessIDLoopCount = 0;
            foreach (var serverPath in lstServerPaths)
            {
                if (!string.IsNullOrEmpty(serverPath) && IsOfficeFileType(TALRORO.Common.Util.FileSystemUtil.GetFileExtension(serverPath)))
                {
                    TALRORO.Common.Util.LogUtil.LogInfo($"[Activator] - create OFFICE {serverPath}");
                    CreateOffice(long.Parse(lstProcessIDs[iProcessIDLoopCount]), serverPath);
                }
                iProcessIDLoopCount++;
            }
        }

        /// <summary>
        /// Asks every watcher to cancel, then polls its flag every 100 ms, giving up after 21
        /// sleeps (about 2.1 seconds). Watchers that have not set the flag by then are left in the
        /// dictionary by the final prune.
        /// </summary>
        public void StopScanAndClear()
        {
            foreach(var item in _activatorObjectDict)
            {
                item.Value.CancelScan();
                int iWaitCnt = 0;
                while (!item.Value.bCancelScan)
                {
                    System.Threading.Thread.Sleep(100);
                    iWaitCnt++;
                    if (iWaitCnt > 20)
                        break;
                }
            }
            ClearUnused();
        }

        private void ClearUnused()
        {
            try
            {
                // Keys are collected in a first pass and removed in a second, so the dictionary is
                // not changed by this method while it is being enumerated.
                List<long> lstRemove = new List<long>();
                foreach (var item in _activatorObjectDict)
                {
                    if (item.Value.bCancelScan)
                    {
                        lstRemove.Add(item.Key);
                    }
                }

                foreach (var item in lstRemove)
                {
                    FileIsClosedBase office = null;
                    // The removed watcher is discarded. TryRemove simply returns false if another
                    // thread has already removed the key.
                    _activatorObjectDict.TryRemove(item, out office);
                }
            }
            catch (Exception ex)
            {
                TALRORO.Common.Util.LogUtil.LogError($"[Activator] - {ex.Message}, {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Process.ProcessName has no extension, so ".exe" is appended before a case-insensitive
        /// compare. For example, "photoshop" becomes "photoshop.exe" and matches a configured
        /// "Photoshop.exe".
        /// </summary>
        private bool IsAdobeProcess(string processName)
        {
            if (string.IsNullOrEmpty(processName))
            {
                return false;
            }

            if (!processName.EndsWith(".exe"))
            {
                processName = processName + ".exe";
            }
            
            foreach(var item in this.activatorAdobeProcessNames)
            {
                if(string.Compare(processName, item, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsOfficeProcess(string processName)
        {
            if(string.IsNullOrEmpty(processName))
            {
                return false;
            }

            if (!processName.EndsWith(".exe"))
            {
                processName = processName + ".exe";
            }

            foreach (var item in this.activatorOfficeProcessNames)
            {
                if (string.Compare(processName, item, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compared case-insensitively against the configured file types, so the format of the
        /// extension must match the configured values exactly apart from case.
        /// </summary>
        private bool IsOfficeFileType(string fileExtension)
        {
            if(string.IsNullOrEmpty(fileExtension))
            {
                return false;
            }

            foreach (var item in this.activatorOfficeFileTypes)
            {
                if (string.Compare(fileExtension, item, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        private void CreateOffice(long processID, string serverPath)
        {
            try
            {
                // string.GetHashCode returns an int that is widened to long here. On .NET Core,
                // string hashes are randomized for each process, so these keys are stable only
                // while this process runs.
                long itemKey = serverPath.GetHashCode();

                if (_activatorObjectDict.TryGetValue(itemKey, out var itemValue))
                {
                    TALRORO.Common.Util.LogUtil.LogInfo($"[Activator Office] - Exists: {itemKey}, {processID}, {serverPath}");
                    // An existing entry is replaced only after its watcher has set bCancelScan. A
                    // watcher that is still active is left alone, so the same path is not scanned
                    // twice.
                    if (itemValue.bCancelScan && _activatorObjectDict.TryRemove(itemKey, out FileIsClosedBase office))
                    {
                        TALRORO.Common.Util.LogUtil.LogInfo($"[Activator Office] - Re-add: {itemKey}, {processID}, {serverPath}");
                        FileIsClosedBase officeFileIsClosed = new OfficeFileIsClosed(sleepSeconds, processID, serverPath, itemKey);
                        _activatorObjectDict.TryAdd(itemKey, officeFileIsClosed);
                        // Scan runs on the thread pool, and StartScan does not wait for it.
                        Task.Run(() =>
                        {
                            officeFileIsClosed.Scan();
                        });
                    }
                }
                else
                {
                    TALRORO.Common.Util.LogUtil.LogInfo($"[Activator Office] - Add: {itemKey}, {processID}, {serverPath}");
                    FileIsClosedBase officeFileIsClosed = new OfficeFileIsClosed(sleepSeconds, processID, serverPath, itemKey);
                    _activatorObjectDict.TryAdd(itemKey, officeFileIsClosed);
                    Task.Run(() =>
                    {
                        officeFileIsClosed.Scan();
                    });
                }
            }
            catch (Exception ex)
            {
                TALRORO.Common.Util.LogUtil.LogError($"[Activator Office] - {ex.Message}, {ex.StackTrace}");
            }
        }

        private void CreateAdobeCOM(long processID, string strProgIDName)
        {
            try
            {
                // Adobe watchers are keyed by process ID, so each process has at most one live
                // watcher. The replace-only-when-cancelled rule is the same as for Office files.
                if (_activatorObjectDict.TryGetValue(processID, out var itemValue))
                {
                    TALRORO.Common.Util.LogUtil.LogInfo($"[Activator Adobe] - Exists: {processID}, {strProgIDName}");
                    if (itemValue.bCancelScan && _activatorObjectDict.TryRemove(processID, out FileIsClosedBase office))
                    {
                        TALRORO.Common.Util.LogUtil.LogInfo($"[Activator Adobe] - Re-add: {processID}, {strProgIDName}");
                        FileIsClosedBase adobeCOM = new AdobeCOM(processID, sleepSeconds, strProgIDName);
                        _activatorObjectDict.TryAdd(processID, adobeCOM);
                        Task.Run(() =>
                        {
                            adobeCOM.Scan();
                        });
                    }
                }
                else
                {
                    TALRORO.Common.Util.LogUtil.LogInfo($"[Activator Adobe] - Add: {processID}, {strProgIDName}");
                    FileIsClosedBase adobeCOM = new AdobeCOM(processID, sleepSeconds, strProgIDName);
                    _activatorObjectDict.TryAdd(processID, adobeCOM);
                    Task.Run(() =>
                    {
                        adobeCOM.Scan();
                    });
                }
            }
            catch (Exception ex)
            {
                TALRORO.Common.Util.LogUtil.LogError($"[Activator Adobe] - {ex.Message}, {ex.StackTrace}");
            }
        }


        /// <summary>
        /// Each list is loaded only while it is empty. An empty or missing configuration value
        /// leaves that list empty.
        /// </summary>
        private void InitActivatorProcessNames()
        {
            if (activatorAdobeProcessNames.Count == 0)
            {
                var strActivatorAdobeProcessNames = TALRORO.Common.Util.DictUtil.GetValue("ActivatorAdobeProcessNames");
                if (!string.IsNullOrEmpty(strActivatorAdobeProcessNames))
                {
                    activatorAdobeProcessNames = strActivatorAdobeProcessNames.Split('|').ToList();
                    TALRORO.Common.Util.LogUtil.LogInfo("[Activator] - Activator Adobe process names: " + strActivatorAdobeProcessNames);
                }
            }

            if (activatorOfficeProcessNames.Count == 0)
            {
                var strActivatorOfficeProcessNames = TALRORO.Common.Util.DictUtil.GetValue("ActivatorOfficeProcessNames");
                if (!string.IsNullOrEmpty(strActivatorOfficeProcessNames))
                {
                    activatorOfficeProcessNames = strActivatorOfficeProcessNames.Split('|').ToList();
                    TALRORO.Common.Util.LogUtil.LogInfo("[Activator] - Activator Office process names: " + strActivatorOfficeProcessNames);
                }
            }

            if (activatorOfficeFileTypes.Count == 0)
            {
                var strActivatorFileTyps = TALRORO.Common.Util.DictUtil.GetValue("ActivatorOfficeFileTyps");
                if (!string.IsNullOrEmpty(strActivatorFileTyps))
                {
                    activatorOfficeFileTypes = strActivatorFileTyps.Split('|').ToList();
                    TALRORO.Common.Util.LogUtil.LogInfo("[Activator] - Activator Office file types: " + strActivatorFileTyps);
                }
            }
        }

        /// <summary>
        /// Enumerates every running process and returns an empty string when none has this ID, for
        /// example after the process has exited. Callers then treat the entry as not Adobe.
        /// </summary>
        private string GetProcessName(long processID)
        {
            Process[] processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                if (process.Id == processID)
                {
                    return process.ProcessName;
                }
            }
            return "";
        }

        /// <summary>
        /// Unlike IsAdobeProcess, the switch is case-sensitive: "photoshop" becomes "photoshop.exe"
        /// and gets an empty ProgID, so no Adobe watcher is created for it.
        /// </summary>
        private string GetProgIDName(string processName)
        {
            if(string.IsNullOrEmpty(processName))
            {
                return "";
            }

            if (!processName.EndsWith(".exe"))
            {
                processName = processName + ".exe";
            }

            string strProgID = "";
            switch (processName)
            {
                case "Photoshop.exe":
                    strProgID = "Photoshop.Application";
                    break;
                case "InDesign.exe":
                    strProgID = "InDesign.Application";
                    break;
                case "Illustrator.exe":
                    strProgID = "Illustrator.Application";
                    break;
            }

            return strProgID;
        }
    }
}
