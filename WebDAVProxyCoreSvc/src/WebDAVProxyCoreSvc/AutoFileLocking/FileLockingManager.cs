/*
 * Tracks which processes have cloud files open, and drives automatic cloud locking and unlocking
 * for them, along with notices about files that other users hold. File-system events, queue-thread
 * callbacks and UI commands all feed three tables: processLockInfoDict holds our candidate and
 * held locks, keyed by process and path; lockByOtherDict holds locks other users hold;
 * dictFileLockCount records which processes share one lock. StartMonitoring starts one background
 * loop that, roughly every five seconds, reloads settings, locks or unlocks tracked files, polls
 * the UI about closed files, rechecks other users' locks and relocks files missing from the lock
 * database. LogoffGate.IsCleaning pauses the loop and the event handlers while HandleLogoffCleanup
 * unlocks the user's files and clears this state.
 */
using DataContract.Command;
using TALRORO.APILibrary.BLL;
using TALRORO.Common;
using TALRORO.Common.DokanFileEvent;
using TALRORO.Common.Util;
using TALRORO.NotificationManager;
using TALRORO.UserProfileManager.BLL;
using TALRORO.WindowsPhoneDataEntities.MOD;
using DokanFS;
using DokanNet;
using FilterProcess;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WebDAVProxyCoreSvc.AutoFileLocking
{
    /// <summary>
    /// Lock file management class
    /// </summary>
    public class FileLockingManager
    {
        /// <summary>
        /// Set once per instance to a new GUID string by the constructor.
        /// </summary>
        private string reqId = "";
        /// <summary>
        /// Static, so one lock object serves every instance. It guards replacing the
        /// lockFileTypeArray reference: readers copy the reference under the lock and then iterate
        /// their copy outside it.
        /// </summary>
        private static readonly object lockFileTypeArrayObj = new Object();
        /// <summary>
        /// Lock the array of file extensions
        /// </summary>
        string[] lockFileTypeArray;//lock 
        /// <summary>
        /// Lock the string format of the file extension, separated by a vertical bar.
        /// </summary>
        string strLockFileType;//Lock extension "|" separated
        /// <summary>
        /// File extension locking time
        /// </summary>
        DateTime lockFileTypeTime;
        /// <summary>
        /// First time to get the lock extension
        /// </summary>
        DateTime firstGetLockFileTypeTime;
        /// <summary>
        /// Auto-lock function is turned off by default
        /// </summary>
        bool bEnableAutoLockFileType = false;
        //List of files to be locked
        /// <summary>
        /// Lock file list
        /// </summary>
        private ConcurrentBag<LockInfo> openingLockInfoList;
        /// <summary>
        /// Central table of files a process has open that are lock candidates or already locked by
        /// us. The key is "{ProcessID}_{ServerPath}" with a case-insensitive comparer, so one entry
        /// exists per process and path whatever the letter case. Entries leave only through
        /// AutoLockUnlockInThread, the unlock command handler or HandleLogoffCleanup.
        /// </summary>
        ConcurrentDictionary<string, LockInfo> processLockInfoDict;

        /// <summary>
        /// The locker sent the signal that the file was closed.
        /// </summary>
        private static readonly object checkLockedFileIsClosedProgressLock = new object();
        /// <summary>
        /// Time of the last poll of the UI about closed files. The constructor back-dates it by ten
        /// seconds so the first GetLockedFileIsClosedProgressIDs call passes its ten-second
        /// throttle at once.
        /// </summary>
        private DateTime checkLockedFileIsClosedProgressTime;

        /// <summary>
        /// File lock count dictionary, key is file path, value is the number of processes
        /// </summary>
        ConcurrentDictionary<string, List<FileLockProcessInfo>> dictFileLockCount;

        /// <summary>
        /// Process names of Adobe Creative Cloud.
        /// </summary>
        ConcurrentBag<string> activatorAdobeProcessNames = new ConcurrentBag<string>();//Adoble Creative cloud process
        /// <summary>
        /// Process names of Office.
        /// </summary>
        ConcurrentBag<string> activatorOfficeProcessNames = new ConcurrentBag<string>();//office process
        /// <summary>
        /// Office file extensions.
        /// </summary>
        ConcurrentBag<string> activatorOfficeFileType = new ConcurrentBag<string>();

        /// <summary>
        /// Windows SSID identifier
        /// </summary>
        string winSSID;
        /// <summary>
        /// Time after which InitWinSSID may parse the SSID again; each successful parse pushes it
        /// forward by one or three minutes.
        /// </summary>
        DateTime checkWinSSIDTime;
        /// <summary>
        /// Exclusion locking file extension
        /// </summary>
        string[] filterLockFileType;
        /// <summary>
        /// Static lock shared by all instances. It guards replacing the filterLockFileType
        /// reference, the same way lockFileTypeArrayObj guards its array.
        /// </summary>
        private static readonly object filterLockFileTypeObj = new Object();
        /// <summary>
        /// The locked file by another process
        /// </summary>
        ConcurrentDictionary<string, LockByOtherInfo> lockByOtherDict;
        /// <summary>
        /// Time of the last RefrehLockList run; it limits server lock queries to one per fifteen
        /// seconds.
        /// </summary>
        DateTime refreshLockListTime;
        /// <summary>
        /// Notified lock dictionary: PID|FilePath -> LockedBy.
        /// Entries of a file are removed once its lock is gone, so a new lock is notified again.
        /// </summary>
        ConcurrentDictionary<string,string> notifiedLockDict;

        //Is the debug tag turned on?
        bool bDebug = false;
        /// <summary>
        /// User name
        /// </summary>
        string userName;
        /// <summary>
        /// Per-instance flag, set under _monitoringLock, so StartMonitoring queues the loop only
        /// once per instance.
        /// </summary>
        bool isMonitoringStarted;
        /// <summary>
        /// Reader for the per-SSID Settings.bin.ini. GetLockFileTypeArray binds it to the file and
        /// reads it once, then only queries values.
        /// </summary>
        private TALRORO.Common.Util.AppConfig appConfig;
        /// <summary>
        /// True once appConfig has been bound and read; later passes skip SetAppConfigFile,
        /// ReadConfig and InitFilterLockFileType.
        /// </summary>
        bool bInitAppConfig = false;
        /// <summary>
        /// Local file database for usedCustID. It stays null until a customer with an ID above zero
        /// is seen, and AddLockByOther, UnlockByNotEditingFile, RemoveItemByNotUploadingFile and
        /// UpdateCloudInfoAfterOtherUnlock skip their database or server step while it is null.
        /// </summary>
        WebDAVProxyCore.Data.DBUtil fileDBUtil;
        /// <summary>
        /// Set when fileDBUtil is first created; after that, a customer switch recreates fileDBUtil
        /// through the second branch of the init methods.
        /// </summary>
        bool bInitDB = false;
        /// <summary>
        /// Customer whose database fileDBUtil opened, or zero until one is seen. The unlock command
        /// handler prefers it over the current customer.
        /// </summary>
        long usedCustID = 0;
        /// <summary>
        /// Holds the process blacklist and the per-extension whitelists, and answers whether a
        /// process is still running.
        /// </summary>
        FilterEventHelper filterProcessHelper = null;

        /// <summary>
        /// Handlers are attached during construction, so events can arrive before StartMonitoring
        /// is called. Only the background loop waits for StartMonitoring.
        /// </summary>
        public FileLockingManager(string winSSID)
        {
            openingLockInfoList = new ConcurrentBag<LockInfo>();
            processLockInfoDict = new ConcurrentDictionary<string, LockInfo>(StringComparer.InvariantCultureIgnoreCase);
            strLockFileType = "";
            // Matches the time GetLockFileTypeArray uses when the settings file is absent, so a
            // missing file compares equal to it.
            lockFileTypeTime = new DateTime(2008, 1, 1);
            // Starts the 90-second window during which GetLockFileTypeArray rebuilds the lock
            // types on every call.
            firstGetLockFileTypeTime = DateTime.Now;
            bEnableAutoLockFileType = false;
            this.winSSID = winSSID;
            this.checkWinSSIDTime = DateTime.Now;
            this.reqId = WebDAVProxyCore.Util.Utility.GetGUIDString();
            this.lockByOtherDict = new ConcurrentDictionary<string, LockByOtherInfo>(StringComparer.InvariantCultureIgnoreCase);
            // The key is "pid|path" and the value is the locker last notified. The
            // case-insensitive comparer maps path case differences to one record.
            this.notifiedLockDict = new ConcurrentDictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            this.refreshLockListTime = DateTime.Now;
            this.checkLockedFileIsClosedProgressTime = DateTime.Now.AddSeconds(-10);
            userName = "";
            this.appConfig = new TALRORO.Common.Util.AppConfig();
            this.bInitAppConfig = false;
            this.bInitDB = false;
            this.usedCustID = 0;
            filterProcessHelper = new FilterEventHelper();
            // The blacklist is loaded before any handler is attached; GetLockFileTypeArray reloads
            // it whenever the lock types change.
            filterProcessHelper.InitBlacklist();

            // For each path, the distinct processes that share our single cloud lock on it; path
            // keys ignore case.
            dictFileLockCount = new ConcurrentDictionary<string, List<FileLockProcessInfo>>(StringComparer.InvariantCultureIgnoreCase);

            // Subscribe to Dokan file events
            DokanFileEvent.Instance.FileEventChanged += OnFileEventChanged;
            // Handlers are attached to process-wide event sources, and each constructed instance
            // adds its own set.
            DokanFileEvent.Instance.FileLockCheck += OnFileLockCheck;
            //OnFileLockedByOther event handler registration
            DokanFileEvent.Instance.FileLockedByOther += OnFileLockedByOther;
            // CloudUnlockRequested only marks the locker as closed; the next loop pass releases or
            // drops the entry.
            DokanFileEvent.Instance.CloudUnlockRequested += OnCloudUnlockRequested;

            // Subscribe to QueueThread file operation success events

            WebDAVProxyCore.Util.QueueThread.FileCloudLocked += OnFileCloudLocked;
            // These QueueThread events are static. OnFileLockQuery answers synchronously with a
            // bool; the other handlers only update tracking.
            WebDAVProxyCore.Util.QueueThread.FileLockQuery += OnFileLockQuery;
            WebDAVProxyCore.Util.QueueThread.FileLockMove += OnFileLockMove;
            // OnFileNeedsLock registers the file as an unlocked candidate, so the loop tries the
            // server lock again.
            WebDAVProxyCore.Util.QueueThread.FileNeedsLock += OnFileNeedsLock;

            // Register the unlock file event handler.
            WebDAVProxyCore.Command.EXECUTE.CommandHandler += (path) =>
            {
                try
                {
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Received unlock file from UI: {path}");
                    var itemsToRemove = new System.Collections.Generic.List<LockInfo>();
                    // Entries for every process that holds this path are collected from a snapshot
                    // first and removed afterwards, so the dictionary is not changed while it is
                    // enumerated.
                    foreach (var item in processLockInfoDict.Values.ToList())
                    {
                        // The path comparison ignores case, the same as the dictionary comparer.
                        if (string.Compare(item.ServerPath, path, true) == 0)
                        {
                            itemsToRemove.Add(item);
                        }
                    }
                    foreach (var item in itemsToRemove)
                    {
                        WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - LOCKACTION removes tracking: {item.ServerPath}, {item.ProcessName}, {item.ProcessID}");
                        // Only local bookkeeping is dropped: the opening-IO record, this process's
                        // share of the lock count and the tracking entry. This handler sends no
                        // unlock call to the server.
                        WebDAVProxyCore.Util.LockManager.RemoveLockOpeningIO(item.ServerPath);
                        DecreaseFileLockCount(item.ServerPath, item.ProcessID);
                        processLockInfoDict.TryRemove($"{item.ProcessID}_{item.ServerPath}", out var infoToRemove);
                    }

                    // usedCustID wins when it is set, otherwise the current customer is used. With
                    // neither, custID is 0 and the LockManager record is left in place.
                    var custID = usedCustID > 0 ? usedCustID : WellaNoSystem.Instance.Customer?.CustomerID ?? 0L;
                    if (custID > 0)
                    {
                        var tmpMgr = new WebDAVProxyCore.Util.LockManager(custID);
                        tmpMgr.Remove(path);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged here, so they do not propagate to whoever raised the
                    // command.
                    WebDAVProxyCore.Util.LogUtil.LogError($"[Monitor] - LOCKACTION handler error: {ex.Message}");
                }
            };

            // Register the file lock event handler.
            WebDAVProxyCore.Command.EXECUTE.LockedFileIsClosedCommandHandler += (strCMD) =>
            {
                // The command string holds the process ID first and then paths separated by '|';
                // ReceiveLockedFileIsClosedNotification parses it.
                ReceiveLockedFileIsClosedNotification(strCMD);
            };

            // Service-initiated logoff cleanup (EVT_LOGOFF): unlock the files the
            // departing user holds before the service-side cloud token goes away.
            WebDAVProxyCore.Command.EXECUTE.LogoffCleanupHandler += (custID) =>
            {
                // Passes on the custID the command carried; HandleLogoffCleanup falls back to the
                // current customer when it is zero or negative.
                HandleLogoffCleanup(custID);
            };
        }

        /// <summary>
        /// Handle scenarios where QueueThread requires locking (e.g., retries after failure
        /// due to network outage).
        /// </summary>
        private void OnFileNeedsLock(WebDAV.SQLiteClient.QueueItem qItem)
        {
            // A logoff cleanup is underway: don't start tracking or locking for
            // a session that is being torn down.
            if (WebDAVProxyCore.Util.LogoffGate.IsCleaning) return;
            // A queue item without a cloud path cannot form a tracking key, so it is ignored.
            if (qItem == null || string.IsNullOrEmpty(qItem.CloudPath)) return;
            WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - OnAddCloudFile: path={qItem.CloudPath}, ProcessID={qItem.ProcessID}");
            try
            {
                long custID = qItem.CurrentUserID;
                var path = qItem.CloudPath;
                var winSSID = string.IsNullOrEmpty(qItem.WinSSID) ? this.winSSID : qItem.WinSSID;
                var processName = qItem.ProcessName ?? "";

                // Create LockInfo for the lock list
                var findInfo = new LockInfo(qItem.MappedCloudPath, processName, qItem.ProcessID, "");
                findInfo.ServerPath = path;
                findInfo.MappedCloudPath = qItem.MappedCloudPath;
                // The entry starts unlocked, so the next AutoLockUnlockInThread pass attempts the
                // server lock for it.
                findInfo.IsLocked = false;
                findInfo.IsOpenByDefaultApplication = true;
                // DefaultProcessUnLockFileSpan is in minutes, because NeedForceToUnlock adds it
                // with AddMinutes. An empty value means 480, which is eight hours. A non-numeric
                // value makes Convert.ToInt32 throw, and the catch drops the whole registration.
                var value = DictUtil.GetValue("DefaultProcessUnLockFileSpan");
                if (string.IsNullOrEmpty(value))
                {
                    findInfo.WaitUnlockTimeSpan = 480;
                }
                else
                {
                    findInfo.WaitUnlockTimeSpan = Convert.ToInt32(value);
                }
                // Marks the entry for the exclusive-open test in IsExclusiveModeReleased.
                findInfo.IsExclusive = true;

                var key = $"{findInfo.ProcessID}_{findInfo.ServerPath}";
                // TryAdd leaves an existing entry for the same process and path untouched,
                // including its lock state and retry count.
                processLockInfoDict.TryAdd(key, findInfo);
            }
            catch (Exception ex)
            {
                LogUtil.LogError($"{ex.Message}----{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Synchronize and persist when QueueThread reports a cloud lock action result.
        /// </summary>
        private void OnFileCloudLocked(WebDAV.SQLiteClient.QueueItem qItem, TALRORO.WindowsPhoneDataEntities.MOD.FuncResult<TALRORO.WindowsPhoneDataEntities.MOD.LockItemInfo> lockRet)
        {
            // A logoff cleanup is underway: don't (re-)lock anything on behalf of
            // the departing user.
            if (WebDAVProxyCore.Util.LogoffGate.IsCleaning) return;
            // A lockRet without ObjValue is ignored too, because every branch below reads owner
            // and time data from it.
            if (qItem == null || lockRet == null || string.IsNullOrEmpty(qItem.CloudPath)) return;
            WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - OnFileCloudLocked: path={qItem.CloudPath}, ProcessID={qItem.ProcessID}, Result={lockRet.Result}, status={lockRet.status}");

            // Get the lock response payload (contains owner, lock time, etc.)
            var lockResp = lockRet.ObjValue;
            if (lockResp == null) return;

            try
            {
                long custID = qItem.CurrentUserID;
                var path = qItem.CloudPath;
                var winSSID = string.IsNullOrEmpty(qItem.WinSSID) ? this.winSSID : qItem.WinSSID;
                var processName = qItem.ProcessName ?? "";

                // Create LockInfo consistent with main thread logic
                var findInfo = new LockInfo(qItem.MappedCloudPath, processName, qItem.ProcessID, "");
                findInfo.ServerPath = path;
                findInfo.MappedCloudPath = qItem.MappedCloudPath;
                findInfo.FileOwner = lockResp.ObjOwner;
                findInfo.LockBy = lockResp.ObjLockedBy;
                findInfo.LockTime = lockResp.ObjLockTime;
                findInfo.ExpirationTime = lockResp.ObjExpirationTime;
                // IsLocked is set for every outcome, but it only matters in the branches that
                // store the entry.
                findInfo.IsLocked = true;
                // StartLockTime starts the force-unlock clock that NeedForceToUnlock reads.
                findInfo.StartLockTime = DateTime.Now;
                findInfo.ProcessName = processName;
                findInfo.ProcessID = qItem.ProcessID;

                // Same minute setting and same 480 default as OnFileNeedsLock.
                var value = DictUtil.GetValue("DefaultProcessUnLockFileSpan");
                if (string.IsNullOrEmpty(value))
                {
                    findInfo.WaitUnlockTimeSpan = 480;
                }
                else
                {
                    findInfo.WaitUnlockTimeSpan = Convert.ToInt32(value);
                }

                if (lockRet.Result)
                {
                    // Process the lock information in the dictionary: add the process, the processID and the file names, and if the files exist, increase the count by process, processID.
                    IncreaseFileLockCount(path, qItem.ProcessID);//Increase the number of file locks.
                    WebDAVProxyCore.Util.LockManager.AddLockOpeningIO(path, processName);
                    var key = $"{findInfo.ProcessID}_{findInfo.ServerPath}";
                    // If an entry already exists for this key, TryAdd keeps the old one and its
                    // IsLocked is not updated here. The next loop pass then finds a non-zero lock
                    // count and marks that entry locked without another server call.
                    processLockInfoDict.TryAdd(key, findInfo);//Add to the processing dictionary

                    // Add the lock to the lock manager.
                    var manager = new WebDAVProxyCore.Util.LockManager(custID);
                    var lockRetFull = new WebDAVProxyCore.CommandHandler.Entity.LockInfo();
                    lockRetFull.LockOwner = lockResp.ObjLockedBy;
                    lockRetFull.LockStartTime = lockResp.ObjLockTime;
                    lockRetFull.LockToken = Guid.NewGuid().ToString();
                    // Example: a lock time of 10:00:00 and an expiration of 10:30:00 give 1800
                    // seconds; the cast drops fractional seconds.
                    TimeSpan span = lockResp.ObjExpirationTime.Subtract(lockResp.ObjLockTime);//Expiration time and start time, convert seconds in seconds.
                    lockRetFull.ExpirationInSecond = (int)span.TotalSeconds;
                    lockRetFull.LockType = "W";
                    manager.AddorUpdate(path, lockRetFull);

                    // Asks for a refresh of the file's parent folder. bRefreshFolderList false
                    // means the folder list itself is not reloaded.
                    RefreshLockUnlockIcon(path, "", winSSID, false);
                    SendLockUnlockOwneNotificaiton(findInfo, true);

                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Persisted cloud lock result from QueueThread: {path}");
                }
                else
                {
                    // Handling the status code of failed lock: locked by self (27), locked by other (28).
                    var status = lockRet.status;
                    // Status 27: the server already holds our lock. The file is tracked and
                    // counted like a success, but there is no LockManager record, no icon refresh
                    // and no notification.
                    if (status == 27) // The Lock has been lock by self item.
                    {
                        IncreaseFileLockCount(path, qItem.ProcessID);//Increase the number of file locks.
                        WebDAVProxyCore.Util.LockManager.AddLockOpeningIO(path, processName);
                        var key = $"{findInfo.ProcessID}_{findInfo.ServerPath}";
                        processLockInfoDict.TryAdd(key, findInfo);
                    }
                    else if (status == 28) // The Lock has been lock by other
                    {
                        // Status 28: another user holds the lock. Nothing enters
                        // processLockInfoDict; the file goes to lockByOtherDict instead, where
                        // RefrehLockList polls for its release.
                        RefreshLockUnlockIcon(path, "", winSSID, false);
                        // AllowToNotify runs before AddLockByOther, so for a path with no
                        // lock-by-other entry yet it returns true and the first report is shown.
                        if (AllowToNotify(path))
                        {
                            var body = $"The file \"{Path.GetFileName(path)}\" is locked by {lockResp.ObjLockedBy}.";
                            // contentTitle carries the server path and the mapped path joined by
                            // '|'. sDetail lists five values in the same order as the five labels
                            // in sLabel.
                            string contentTitle = path + "|" + qItem.MappedCloudPath;
                            string sLabel = @"File Path:|File Owner:|Locked by:|Lock Time:|Expiration Time:";
                            string sDetail = path + "|" + lockResp.ObjOwner + "|" + lockResp.ObjLockedBy + "|" + lockResp.ObjLockTime.ToString() + "|" + lockResp.ObjExpirationTime.ToString();
                            SendNotification(DataContract.Command.TransferAction.Lock, body, sLabel, sDetail, contentTitle, true);
                        }
                        // This path captures no process launch context, so the command line is
                        // null, the parent name empty and IsWriteIntent false.
                        var lockByOtherInfo = new LockByOtherInfo(path, lockResp.ObjOwner, lockResp.ObjLockedBy, qItem.MappedCloudPath, lockResp.ObjLockTime, lockResp.ObjExpirationTime, qItem.ProcessID, processName, null, "", false);
                        AddLockByOther(lockByOtherInfo);
                    }
                    // Other failure states do not require additional handling at this time.
                }
            }
            catch (Exception exp)
            {
                LogUtil.LogError(exp);
            }
        }

        /// <summary>
        /// Determine whether the producer thread/monitoring logic considers the file as locked/operable.
        /// </summary>
        private bool OnFileLockQuery(string cloudPath, int processId)
        {
            // During logoff cleanup every file reads as untracked.
            if (WebDAVProxyCore.Util.LogoffGate.IsCleaning) return false;
            if (string.IsNullOrEmpty(cloudPath)) return false;
            var key = $"{processId}_{cloudPath}";
            // True for any entry of this process and path, whether locked or still a candidate;
            // IsLocked is not checked.
            return processLockInfoDict.TryGetValue(key, out var info) && info != null;
        }

        /// <summary>
        /// Migrate path-related local lock records of the file: such as atomic publication and temporary download of `.part -> final'.
        /// processId=0 migrates all records of the path; otherwise only the locked record of that process.
        /// </summary>
        private void OnFileLockMove(string cloudPath, int processId, string newPath)
        {
            if (WebDAVProxyCore.Util.LogoffGate.IsCleaning) return;
            if (string.IsNullOrEmpty(cloudPath) || string.IsNullOrEmpty(newPath)) return;
            try
            {
                var list = new List<LockInfo>();
                // The zero case matches entries by ServerPath across all keys, because no single
                // key can be formed without a process ID; the other case is a direct key lookup.
                if (processId == 0)
                {
                    foreach (var kv in processLockInfoDict)
                    {
                        if (kv.Value != null && string.Compare(kv.Value.ServerPath, cloudPath, true) == 0)
                        {
                            list.Add(kv.Value);
                        }
                    }
                }
                else
                {
                    var key = $"{processId}_{cloudPath}";
                    if (processLockInfoDict.TryGetValue(key, out var info) && info != null && info.IsLocked)
                    {
                        list.Add(info);
                    }
                }

                // Source entries are left in place; only copies under newPath are added.
                foreach (var info in list)
                {
                    var newInfo = new LockInfo(newPath, info.ProcessName, info.ProcessID, "");
                    newInfo.LocalPath = info.LocalPath;
                    newInfo.IsLocked = info.IsLocked;
                    // RetryCount starts again at zero, so the new path gets the full number of
                    // lock or unlock attempts.
                    newInfo.RetryCount = 0;
                    newInfo.IsOpenByDefaultApplication = info.IsOpenByDefaultApplication;
                    newInfo.StartLockTime = info.StartLockTime;
                    newInfo.WaitUnlockTimeSpan = info.WaitUnlockTimeSpan;
                    newInfo.FileOwner = info.FileOwner;
                    newInfo.LockBy = info.LockBy;
                    newInfo.LockTime = info.LockTime;
                    newInfo.ExpirationTime = info.ExpirationTime;
                    newInfo.FileLastEditTime = info.FileLastEditTime;
                    newInfo.VerifyFileEditTimeSpan = info.VerifyFileEditTimeSpan;
                    newInfo.SendNotificationToUI = info.SendNotificationToUI;
                    newInfo.IsLockerFileClosed = info.IsLockerFileClosed;
                    newInfo.IsExclusive = info.IsExclusive;
                    newInfo.MappedCloudPath = info.MappedCloudPath;
                    // The new key uses newPath. If that process already has an entry for newPath,
                    // the existing entry wins and the copy is discarded.
                    var newKey = $"{info.ProcessID}_{newPath}";
                    if (processLockInfoDict.TryAdd(newKey, newInfo))
                    {
                        WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Migrated lock record from {cloudPath} to {newPath} for process {info.ProcessID}");
                    }
                    else
                    {
                        WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Skip migrate lock record to {newPath} for process {info.ProcessID}, key already exists");
                    }
                }
            }
            catch (Exception ex)
            {
                WebDAVProxyCore.Util.LogUtil.LogError($"[Monitor] - OnFileLockMove error: {ex.Message} {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Handle the DokanFileEvent event.
        /// </summary>
        private void OnFileEventChanged(object sender, FileEventChangedEventArgs e)
        {
            // A logoff cleanup is underway: don't track new files for a session
            // that is being torn down.
            if (WebDAVProxyCore.Util.LogoffGate.IsCleaning) return;
            try
            {
                // Create events are checked with bCheckLockFileType false. Newly created files are
                // therefore tracked whatever their extension, even when auto-lock is off, while
                // open and write events must pass AllowToLockFile.
                if (e.Action == FileEventAction.create)
                {
                    // Handle file creation event
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[DokanFileEvent] CreateFile event: {e.EventInfo.FilePath}, Process: {e.EventInfo.ProcessName} (PID: {e.EventInfo.ProcessId}), Access: {e.EventInfo.AccessType}, CustomerID: {e.EventInfo.CustomerID}, WindowSSID: {e.EventInfo.WindowSSID}");

                    if (ShouldAddToLockList(e.EventInfo.FilePath, e.EventInfo.ProcessName, e.EventInfo.ProcessId, false))
                    {
                        var findInfo = new LockInfo(e.EventInfo.FilePath, e.EventInfo.ProcessName, e.EventInfo.ProcessId, "");
                        findInfo.LocalPath = e.EventInfo.LocalPath;
                        findInfo.MappedCloudPath = e.EventInfo.MappedCloudPath;
                        findInfo.IsLocked = false;
                        findInfo.IsOpenByDefaultApplication = true;
                        // Convert.ToInt32 throws on a non-numeric setting; the outer catch logs it
                        // and this event is not tracked.
                        var value = DictUtil.GetValue("DefaultProcessUnLockFileSpan");
                        if (string.IsNullOrEmpty(value))
                            findInfo.WaitUnlockTimeSpan = 480;
                        else
                            findInfo.WaitUnlockTimeSpan = Convert.ToInt32(value);
                        // Only create events set IsExclusive; open and write entries keep the
                        // default.
                        findInfo.IsExclusive = true;
                        AddLockInfoIntoProcessLockList(findInfo);
                        WebDAVProxyCore.Util.LogUtil.LogInfo($"[DokanFileEvent] Added to lock list: {e.EventInfo.FilePath}");
                    }
                }
                else if (e.Action == FileEventAction.open || e.Action == FileEventAction.write)
                {
                    // Handle file open event
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[DokanFileEvent] CreateFile event: {e.EventInfo.FilePath}, Process: {e.EventInfo.ProcessName} (PID: {e.EventInfo.ProcessId}), Access: {e.EventInfo.AccessType}, CustomerID: {e.EventInfo.CustomerID}, WindowSSID: {e.EventInfo.WindowSSID}");

                    if (ShouldAddToLockList(e.EventInfo.FilePath, e.EventInfo.ProcessName, e.EventInfo.ProcessId))
                    {
                        var findInfo = new LockInfo(e.EventInfo.FilePath, e.EventInfo.ProcessName, e.EventInfo.ProcessId, "");
                        findInfo.LocalPath = e.EventInfo.LocalPath;
                        findInfo.MappedCloudPath = e.EventInfo.MappedCloudPath;
                        findInfo.IsLocked = false;
                        findInfo.IsOpenByDefaultApplication = true;
                        var value = DictUtil.GetValue("DefaultProcessUnLockFileSpan");
                        if (string.IsNullOrEmpty(value))
                            findInfo.WaitUnlockTimeSpan = 480;
                        else
                            findInfo.WaitUnlockTimeSpan = Convert.ToInt32(value);
                        // A write after an open by the same process finds the existing entry, and
                        // ShouldAddToLockList rejects it, so each process and path gets one entry.
                        AddLockInfoIntoProcessLockList(findInfo);
                        WebDAVProxyCore.Util.LogUtil.LogInfo($"[DokanFileEvent] Added to lock list: {e.EventInfo.FilePath}");
                    }
                }
                else if (e.Action == FileEventAction.delete)
                {
                    // Handle file deletion event
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[DokanFileEvent] CreateFile event: {e.EventInfo.FilePath}, Process: {e.EventInfo.ProcessName} (PID: {e.EventInfo.ProcessId}), Access: {e.EventInfo.AccessType}, CustomerID: {e.EventInfo.CustomerID}, WindowSSID: {e.EventInfo.WindowSSID}");
                    // Delete events bypass ShouldAddToLockList: there is no blacklist or type
                    // check and no wait span. Only the duplicate checks in
                    // AddLockInfoIntoProcessLockList apply.
                    var findInfo = new LockInfo(e.EventInfo.FilePath, e.EventInfo.ProcessName, e.EventInfo.ProcessId, "");
                    findInfo.LocalPath = e.EventInfo.LocalPath;
                    findInfo.MappedCloudPath = e.EventInfo.MappedCloudPath;
                    findInfo.IsLocked = false;
                    findInfo.IsOpenByDefaultApplication = true;
                    AddLockInfoIntoProcessLockList(findInfo);
                }
            }
            catch (Exception ex)
            {
                WebDAVProxyCore.Util.LogUtil.LogError($"[DokanFileEvent] Error handling file event: {ex.Message} {ex.StackTrace}");
            }
        }

        /// <summary>
        /// The UI has initiated an unlocking operation, with a target to close the locked file (such as the process ID corresponding to Office).
        /// </summary>
        private void OnCloudUnlockRequested(object sender, CloudUnlockRequestedEventArgs e)
        {
            if (WebDAVProxyCore.Util.LogoffGate.IsCleaning) return;
            try
            {
                // Same key format as processLockInfoDict, so the event must carry the process ID
                // that opened the file.
                var key = $"{e.ProcessId}_{e.FilePath}";
                if (processLockInfoDict.TryGetValue(key, out var info))
                {
                    // Only the flag is set. The next AutoLockUnlockInThread pass unlocks a locked
                    // entry or drops an unlocked one.
                    info.IsLockerFileClosed = true;
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - CloudUnlockRequested: marked IsLockerFileClosed=true for {e.FilePath}, PID={e.ProcessId}");
                }
                else
                {
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - CloudUnlockRequested: no LockInfo found for {e.FilePath}, PID={e.ProcessId}");
                }
            }
            catch (Exception ex)
            {
                WebDAVProxyCore.Util.LogUtil.LogError($"[Monitor] - CloudUnlockRequested error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle the OnFileLockCheck event.
        /// </summary>
        private bool OnFileLockCheck(object sender, string filePath, string localPath, long customerID, string windowSSID)
        {
            // During logoff cleanup nothing is reported as locked, so file operations are not
            // blocked.
            if (WebDAVProxyCore.Util.LogoffGate.IsCleaning) return false;
            try
            {
                // Check whether the file is locked
                var findInfo = new LockInfo(filePath, "", 0, "");
                findInfo.ServerPath = filePath;

                var ret = false;
                // Linear scan of lockByOtherDict, comparing paths without case; a match under any
                // locker counts. The keys also contain the locker, so a lookup by path alone is
                // not possible.
                foreach (var info in lockByOtherDict.Values)
                {
                    if (string.Compare(info.FilePath, filePath, true) == 0)
                    {
                        ret = true;
                        break;
                    }
                }

                WebDAVProxyCore.Util.LogUtil.LogInfo($"[FileLockCheck] Check file locked by other: {filePath}, Result: {ret}");
                return ret; // Whether the file is locked by others.
            }
            catch (Exception ex)
            {
                WebDAVProxyCore.Util.LogUtil.LogError($"[FileLockCheck] Error checking file lock: {ex.Message} {ex.StackTrace}");
                return false; // Do not block by default
            }
        }

        /// <summary>
        /// Handle the FileLockedByOther event
        /// </summary>
        private void OnFileLockedByOther(object sender, FileLockedByOtherEventArgs e)
        {
            if (WebDAVProxyCore.Util.LogoffGate.IsCleaning) return;
            try
            {
                // Blacklisted processes get neither a notification nor a lock-by-other record.
                if (filterProcessHelper.IsProcessInBlacklist(e.ProcessName, true))
                {
                    // Blacklisted process, ignore
                    return;
                }
                WebDAVProxyCore.Util.LogUtil.LogInfo($"[DokanFileEvent] File locked by other: {e.FilePath}, Owner: {e.FileOwner}, LockedBy: {e.LockedBy}, Process: {e.ProcessName} (PID: {e.ProcessId})");

                // Notify once per process and file, and again when the locker changes.
                bool showNotification = false;
                // Example: the first report for pid 1234 on \a.txt locked by A notifies. A repeat
                // naming A stays silent. A later report naming B compares unequal (ordinal,
                // case-sensitive), so it updates the record and notifies again.
                var key = e.ProcessId.ToString() + "|" + e.FilePath;
                if (notifiedLockDict.TryAdd(key, e.LockedBy))
                {
                    showNotification = true;
                }
                else if (notifiedLockDict.TryGetValue(key, out var notifiedBy)
                    && !string.Equals(notifiedBy, e.LockedBy, StringComparison.Ordinal))
                {
                    // TryUpdate succeeds only if the stored value is still notifiedBy, so of two
                    // racing reports only one replaces it; both still set showNotification.
                    notifiedLockDict.TryUpdate(key, e.LockedBy, notifiedBy);
                    showNotification = true;
                }

                // Capture the launch context of the requesting process.
                string processCommandLine = "";
                string parentProcessName = "";
                // Launch context is looked up only for reports that will notify, so repeated
                // reports skip the process query.
                if (showNotification)
                {
                    try
                    {
                        int parentProcessId = 0;
                        // The parent name is resolved only when a positive parent ID came back; a
                        // parent that has exited leaves it empty.
                        if (DokanFS.WindowsHelper.TryGetProcessLaunchContext(e.ProcessId, out processCommandLine, out parentProcessId) && parentProcessId > 0)
                        {
                            var parentProcess = DokanFS.WindowsHelper.GetProcess(parentProcessId);
                            parentProcessName = parentProcess != null ? parentProcess.ProcessName : "";
                            WebDAVProxyCore.Util.LogUtil.LogInfo($"[DokanFileEvent] - parentProcessName:{parentProcessName}, parentProcessId:{parentProcessId}");
                        }
                        if (!string.IsNullOrEmpty(processCommandLine))
                        {
                            WebDAVProxyCore.Util.LogUtil.LogInfo("[DokanFileEvent] - processCommandLine:" + processCommandLine);
                        }
                    }
                    catch (Exception exContext)
                    {
                        // A failed lookup is logged and the empty strings are passed on; the
                        // notification still goes out.
                        WebDAVProxyCore.Util.LogUtil.LogInfo("[DokanFileEvent] capture launch context failed: " + e.FilePath + ", " + exContext.Message);
                    }
                }

                // The dedupe record above is stored even when e.ShowNotification is false, so a
                // later report with the same process, path and locker is not shown either.
                if (showNotification && e.ShowNotification)
                {
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Send lock notification to UI: {e.FilePath}, {e.ProcessName}, {e.ProcessId}");
                    var body = $"The file \"{Path.GetFileName(e.FilePath)}\" is locked by {e.LockedBy}.";
                    string contentTitle = e.FilePath + "|" + e.MappedCloudPath;
                    string sLabel = @"File Path:|File Owner:|Locked by:|Lock Time:|Expiration Time:";
                    string sDetail = e.FilePath + "|" + e.FileOwner + "|" + e.LockedBy + "|" + e.LockTime.ToString() + "|" + e.ExpirationTime.ToString();
                    bool bPopupDlg = true;
                    // Process ID, name, command line, parent name and write intent go to the UI
                    // along with the lock details.
                    SendNotification(DataContract.Command.TransferAction.Lock, body, sLabel, sDetail, contentTitle, bPopupDlg, e.ProcessId, e.ProcessName, processCommandLine, parentProcessName, e.IsWriteIntent);//Lock notification
                }
                else
                {
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Lock information notification has been sent: {e.FilePath}");
                }
                // Create LockByOtherInfo object
                // Add to lockByOtherDict dictionary for subsequent lock status verification
                var lockByOtherInfo = new LockByOtherInfo(e.FilePath, e.FileOwner, e.LockedBy, e.MappedCloudPath, e.LockTime, e.ExpirationTime, e.ProcessId, e.ProcessName, processCommandLine, parentProcessName, e.IsWriteIntent);
                // AddLockByOther ignores the record when the path and locker are already present,
                // so the process data from the first report is kept.
                AddLockByOther(lockByOtherInfo);
            }
            catch (Exception ex)
            {
                WebDAVProxyCore.Util.LogUtil.LogError($"[DokanFileEvent] Error handling file locked by other: {ex.Message} {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Check if the file should be added to the lock list
        /// </summary>
        private bool ShouldAddToLockList(string path, string processName, int processID, bool bCheckLockFileType = true)
        {
            // Decide whether a file should be added to the monitoring list
            try
            {
                var extension = System.IO.Path.GetExtension(path);

                // Check process blacklist
                if (filterProcessHelper.IsProcessInBlacklist(processName, true))
                {
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[DokanFileEvent] Process in blacklist: {processName}");
                    return false;
                }

                var findInfo = new LockInfo(path, processName, processID, "");//When creating new files and folders, process IDs were not allowed to be added repeatedly.

                // An existing entry for this process and path means the file is already tracked;
                // repeated opens never add a second entry.
                var bExist = IsLockInfoExist(findInfo);
                if (bExist)
                {
                    // The locker signalled it was closing: reclaim the pending unlock.
                    var key = $"{processID}_{path}";
                    // Reclaim example: the UI reported the file closed, then the same process
                    // opened it again before the next pass. Clearing IsLockerFileClosed stops
                    // AutoLockUnlockInThread from unlocking a file that is in use again.
                    if (processLockInfoDict.TryGetValue(key, out var existingInfo) && existingInfo != null
                        && existingInfo.IsLockerFileClosed)
                    {
                        existingInfo.IsLockerFileClosed = false;
                        WebDAVProxyCore.Util.LogUtil.LogInfo($"[DokanFileEvent] Reclaim pending unlock (clear IsLockerFileClosed): {path}, PID={processID}");
                        return false;
                    }
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[DokanFileEvent] Lock info already exists in process list: {path}");
                    return false;
                }
                else
                {
                    // A file this process already saw locked by someone else is not tracked again;
                    // it stays in lockByOtherDict until it is released.
                    var bExistOther = IsExistInLockByOtherList(findInfo);
                    if (bExistOther)
                    {
                        WebDAVProxyCore.Util.LogUtil.LogInfo($"[DokanFileEvent] Lock info exists in other list: {path}");
                        return false;
                    }
                }

                // Auto-lock off, or a type not in the lock list
                if (bCheckLockFileType && !AllowToLockFile(extension))
                {
                    return false;
                }

                // If we reach here, file should be added to monitoring
                return true;
            }
            catch (Exception ex)
            {
                WebDAVProxyCore.Util.LogUtil.LogError($"[DokanFileEvent] Error in ShouldAddToLockList: {ex.Message} {ex.StackTrace}");
                return false;
            }
        }

        /// <summary>
        /// Initialize the array of file extensions excluded from locking.
        /// </summary>
        private void InitFilterLockFileType()
        {
            // Read from DictUtil, not from the per-SSID ini. An empty value leaves any earlier
            // array unchanged.
            var value = DictUtil.GetValue("FilterLockFileType");//eg:".testlock";
            if (!string.IsNullOrEmpty(value))
            {
                lock (filterLockFileTypeObj)
                {
                    // Entries must match Path.GetExtension output, dot included, e.g. ".tmp";
                    // IsFilterFileType compares them ignoring case.
                    filterLockFileType = StringUtil.StrToStrArray(value, "|");
                }
                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Initialize exclusion types: {value}");
            }
        }

        /// <summary>
        /// Determine whether the file is an exclusion type.
        /// </summary>
        private bool IsFilterFileType(string extension)
        {
            if (string.IsNullOrEmpty(extension)) return false;
            string[] local;
            lock (filterLockFileTypeObj)
            {
                local = filterLockFileType;
            }
            // A null array means no exclusion list was loaded, so nothing is excluded.
            if (local == null) return false;
            foreach (var item in local)
            {
                if (string.Compare(item, extension, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Get the file extension array for locking.
        /// </summary>
        private void GetLockFileTypeArray()
        {
            try
            {
                // The whole method does nothing when winSSID is empty, and earlier settings stay
                // in force.
                string filePath = "";
                // The configuration file for the WindowsSSID.  (Get settings (global options enable locking)).
                if (!string.IsNullOrEmpty(winSSID))
                {
                    // eg:\MappingCachceForServicexxxxx\WindowsSSIDSettings.bin.ini
                    var filePath2 = winSSID + @"Settings.bin.ini";
                    // The settings file name is the SSID followed by "Settings.bin.ini", inside
                    // the cache root.
                    filePath = GetWebDAVSysCacheFolder(); // The main call is to obtain the WEBDAV cache directory path.
                    filePath = Path.Combine(filePath, filePath2);

                    // SetAppConfigFile and ReadConfig run once per instance; later calls only
                    // query values.
                    if (!bInitAppConfig)
                    {
                        this.appConfig.SetAppConfigFile(filePath, true); //built-in config reader
                        bInitAppConfig = true;
                        this.appConfig.ReadConfig();
                        // Exclusion types are loaded only here, so they are read once per
                        // instance.
                        InitFilterLockFileType();
                    }

                    var value = appConfig.GetValue("EnableAutoLockFileType");
                    // A missing EnableAutoLockFileType value returns early and keeps the previous
                    // enable flag and types. Only an explicit value other than "true" turns
                    // auto-lock off.
                    if (string.IsNullOrEmpty(value))
                    {
                        return;
                    }
                    if (string.Compare(value, "true", true) == 0)
                    {
                        this.bEnableAutoLockFileType = true;
                        var strFileType = appConfig.GetValue("AutoLockFileType");
                        // If auto-lock is enabled but AutoLockFileType is empty, the previous type
                        // array is kept.
                        if (!string.IsNullOrEmpty(strFileType))
                        {
                            // Get file modification time• Used for another thread check.
                            var t = new DateTime(2008, 1, 1);
                            // The ini's write time feeds the change test below. A missing file
                            // keeps the fixed initial value, the same one the constructor sets.
                            if (File.Exists(filePath))
                            {
                                t = File.GetLastWriteTime(filePath);
                            }

                            // For 90 seconds after firstGetLockFileTypeTime, every call
                            // re-initializes, even when the string and the write time look
                            // unchanged. Passes run about every five seconds, so that is roughly
                            // 18 reloads.
                            var bInFirstPerid = true;
                            if ((DateTime.Now - firstGetLockFileTypeTime).TotalSeconds >= 90)
                            {
                                bInFirstPerid = false;
                            }

                            // First load sets the types and whitelists; this branch does not
                            // reload the blacklist.
                            if (string.IsNullOrEmpty(this.strLockFileType))
                            {
                                this.strLockFileType = strFileType;//Recoging the lock file type, *.*.
                                lock (lockFileTypeArrayObj)
                                {
                                    this.lockFileTypeArray = StringUtil.StrToStrArray(strFileType, "|");
                                }
                                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Lock file type: {this.strLockFileType}");

                                CreateProcessWhitelist();

                                this.lockFileTypeTime = t;
                                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Settings.bin.ini file modification time: {this.lockFileTypeTime}");
                            }
                            else if ((string.Compare(strFileType, this.strLockFileType, true) != 0 || lockFileTypeTime != t) | bInFirstPerid) // Config changed, or within the first 90 seconds: re-initialize
                            {
                                // Reached when the type string or the ini write time changed, or
                                // while still inside the 90-second window. The single | evaluates
                                // both sides and, for bools, gives the same result as ||.
                                lockFileTypeTime = t;
                                this.strLockFileType = strFileType;
                                lock (lockFileTypeArrayObj)
                                {
                                    this.lockFileTypeArray = StringUtil.StrToStrArray(strFileType, "|");
                                }

                                CreateProcessWhitelist();

                                // The blacklist is reloaded together with the whitelists, so a
                                // settings change affects both.
                                filterProcessHelper.InitBlacklist();

                                // A change detected after the window restarts it, giving another
                                // 90 seconds of reloads.
                                if (!bInFirstPerid)
                                {
                                    firstGetLockFileTypeTime = DateTime.Now;
                                }
                            }
                        }
                    }
                    else
                    {
                        this.bEnableAutoLockFileType = false;
                    }
                }

            }
            catch (Exception e)
            {
                WebDAVProxyCore.Util.LogUtil.LogError($"[Monitor] - Get lock file type. {e.Message} {e.StackTrace}");
            }
        }

        /// <summary>
        /// Create the process whitelist for the file extensions for locking.
        /// </summary>
        private void CreateProcessWhitelist()
        {
            try
            {
                // The whitelist is rebuilt from scratch, so extensions removed from the lock list
                // lose their entries.
                filterProcessHelper.ResetWhitelist();

                String[] local;
                lock (lockFileTypeArrayObj)
                {
                    local = lockFileTypeArray;
                }

                if (local != null)
                {
                    foreach (var strFileType in local)
                    {
                        // One key per extension: ".abc" gives "defaultPro_.abc", whose value is a
                        // '|' list of process names. An extension without this key gets no
                        // whitelist entry.
                        var key = "defaultPro_" + strFileType.ToLower();
                        var strProcessNames = appConfig.GetValue(key);
                        if (!string.IsNullOrEmpty(strProcessNames))
                        {
                            filterProcessHelper.AddWhitelist(key, StringUtil.StrToStrArray(strProcessNames, "|"));
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                WebDAVProxyCore.Util.LogUtil.LogError($"{exp.Message}, {exp.StackTrace}");
            }
        }


        /// <summary>
        /// Static, so shared by every instance, while isMonitoringStarted belongs to each instance.
        /// </summary>
        private static readonly object _monitoringLock = new Object();
        /// <summary>
        /// The first call queues the loop on a thread-pool thread and returns at once; later calls
        /// have no effect. With bServiceRestart, the leftover-lock cleanup runs on that thread
        /// before the loop starts.
        /// </summary>
        public void StartMonitoring(bool bServiceRestart = false)
        {
            // Prevent calling monitoring logic multiple times
            lock (_monitoringLock)
            {
                if (isMonitoringStarted)
                    return;

                isMonitoringStarted = true;
            }

            // MonitorEventInThread blocks until shutdown, so this work item occupies a pool thread
            // for the service's lifetime.
            System.Threading.ThreadPool.QueueUserWorkItem(obj =>
            {
                try
                {
                    if (bServiceRestart)
                    {
                        // Leftover locks from the previous run are released before the first pass
                        // starts tracking new ones.
                        CleanupLockFilesAfterServiceRestart();
                    }
                    MonitorEventInThread();
                }
                catch (Exception e)
                {
                    WebDAVProxyCore.Util.LogUtil.LogError(e);
                }
            });
        }

        //If it is not lockFileType, it is not allowed to be locked.
        private bool AllowToLockFile(string fileType)
        {
            // Auto-lock off, a null array or an empty extension (a file without one) all refuse.
            // Example: "report.TXT" gives ".TXT", which matches a configured ".txt".
            if (string.IsNullOrEmpty(fileType) || !this.bEnableAutoLockFileType) return false;
            string[] local;
            lock (lockFileTypeArrayObj)
            {
                local = this.lockFileTypeArray;
            }
            if (local == null) return false;
            foreach (var type in local)
            {
                if (string.Compare(type, fileType, true) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Get system cache folder
        /// </summary>
        /// <returns></returns>
        private string GetWebDAVSysCacheFolder()
        {
            return WebDAVCacheDir.GetCacheRootPath();
        }

        /// <summary>
        /// Get the path to create the file lock.
        /// </summary>
        /// <param name="fileExtesion"></param>
        /// <returns></returns>
        private string GetCacheLockFilePath(string fileExtesion)
        {
            // Creates the LockFileType folder and an empty file named "lock" plus the extension on
            // first use (".abc" gives "lock.abc") and returns its path. Existing files are left as
            // they are.
            string folder = GetWebDAVSysCacheFolder();
            folder = Path.Combine(folder, "LockFileType");
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            //collect fielInfo
            string fileName = "lock" + fileExtesion;
            string filePath = Path.Combine(folder, fileName);

            //Check if filePath exists. If not create it.
            if (!File.Exists(filePath))
            {
                // Dispose closes the handle at once, so the new empty file is not held open.
                File.Create(filePath).Dispose();
            }
            return filePath;
        }

        /// <summary>
        /// Automatically lock and unlock files in the thread.
        /// </summary>
        private void AutoLockUnlockInThread()
        {
            try
            {
                // With maxRetryCount 3, RetryCount goes 0, 1, 2, 3 over failed passes, and the
                // entry is dropped on the pass that finds 3. A path therefore gets four failed
                // attempts before it is given up.
                var maxRetryCount = 3;
                var custID = 0L;

                // Customer and user name are read again each pass. With no customer, custID stays
                // 0 and every server call below is skipped for this pass.
                if (WellaNoSystem.Instance.Customer != null)
                {
                    custID = WellaNoSystem.Instance.Customer.CustomerID;
                    userName = WellaNoSystem.Instance.Customer.Username;
                }

                // Entries are removed only after the loop, from removedList, so the enumeration is
                // not disturbed.
                var removedList = new List<LockInfo>();
                foreach (var item in processLockInfoDict.Values)
                {
                    if (item.IsLocked)
                    {
                        // Three release triggers: the owning process exited, the lock outlived its
                        // WaitUnlockTimeSpan, or the UI said the file is closed.
                        if (filterProcessHelper.ProcessIsClosed(item.ProcessID) || NeedForceToUnlock(item) || item.IsLockerFileClosed)
                        {
                            //The locker has been closed.
                            var findItem = new WebDAV.SQLiteClient.QueueItem()
                            {
                                WinSSID = winSSID,
                                Command = "PUT",
                                CreateTime = DateTime.Now,
                                ModifyTime = DateTime.Now,
                                CloudPath = item.ServerPath,
                                Size = 0,
                                CurrentUserID = custID,
                                Status = 0
                            };

                            // The probe is a PUT for this path and user. If the queue still holds
                            // a matching upload, unlocking waits for a later pass and RetryCount
                            // is not touched.
                            WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Try auto unlock file: {item.ServerPath}; ProcessID: {item.ProcessID}; custID: {custID}; lockCount: {GetFileLockCount(item.ServerPath)}");
                            // Must be verified before unlocking. This indicates that some operation still needs to be performed on the file.
                            if (WebDAVProxyCore.Util.QueueThread.Singleton.FindUploadItem(findItem))
                            {
                                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - API skip unlock file because find item in QueueThread: {item.ServerPath}; ProcessID: {item.ProcessID}");
                                continue;
                            }

                            // With no customer, the entry stays locked and is tried again each
                            // pass.
                            if (custID > 0)
                            {
                                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Call the API to automatically unlock the file: {item.ServerPath}; ProcessID: {item.ProcessID}");

                                // Multiple process locked the same file, only unlock the by the latest process.
                                if (GetFileLockCount(item.ServerPath) == 1 || GetFileLockCount(item.ServerPath) == 0)
                                {
                                    // At most one sharer remains, so the server lock is released.
                                    // Example: processes 100 and 200 share a file, giving count 2.
                                    // When 100 exits, the else branch below only drops its share;
                                    // the unlock call happens when 200's entry triggers with count
                                    // 1.
                                    var svcAPI = new WebDAVProxyCore.Data.SvcAPIUtil(custID);
                                    var unlockRet = svcAPI.APIEditLockUnlockFileEx("unlock", item.ServerPath, "W", "E", 0, "", "", "true");
                                    if (!unlockRet.Result)
                                    {
                                        WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Failed auto-unlock files: {item.ServerPath};status: {unlockRet.status}");
                                        if (unlockRet.status == 29) // File already unlocked: purge the stale lock row.
                                        {
                                            WebDAV.SQLiteClient.LockCloudFileDBHelper.Instance.DeletePath(item.ServerPath, custID);
                                        }
                                        if (unlockRet.status == 29 || unlockRet.status == 31 || unlockRet.status == 21) // File has been unlocked already（FILE_ALREADY_UNLOCED). || LOCK_PATH_NOT_EXIST || LOCK_DB_NET_NOT_AVAILABLE
                                        {
                                            // Statuses 29, 31 and 21 end tracking for the path:
                                            // the whole sharer list is removed, not only this
                                            // process.
                                            RemoveFileLockCount(item.ServerPath);
                                            removedList.Add(item);
                                        }
                                        else
                                        {
                                            // Any other failure keeps the entry locked, and the
                                            // next pass tries again until the retry limit is
                                            // reached.
                                            if (item.RetryCount == maxRetryCount)
                                            {
                                                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Auto unlock file reached max retry count, giving up: {item.ServerPath}; ProcessID: {item.ProcessID}; RetryCount: {item.RetryCount}");
                                                RemoveFileLockCount(item.ServerPath);
                                                removedList.Add(item);
                                            }
                                            else
                                            {
                                                item.RetryCount++;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Successfully unlocked the lock file:{item.ServerPath}");
                                        // Notification that a file has been unlocked
                                        RefreshLockUnlockIcon(item.ServerPath, "", this.winSSID);
                                        if (item.SendNotificationToUI)
                                        {
                                            // When SendNotificationToUI is false, the unlock
                                            // happens without a notice.
                                            SendLockUnlockOwneNotificaiton(item, false);
                                        }
                                        RemoveFileLockCount(item.ServerPath);
                                        WebDAVProxyCore.Util.LockManager.RemoveLockOpeningIO(item.ServerPath);
                                        var lockMgr = new WebDAVProxyCore.Util.LockManager(custID);
                                        lockMgr.Remove(item.ServerPath);
                                        removedList.Add(item);

                                        // Purge the lock row now that the server has confirmed the unlock.
                                        WebDAV.SQLiteClient.LockCloudFileDBHelper.Instance.DeletePath(item.ServerPath, custID);
                                    }
                                }
                                else
                                {
                                    // More than one sharer: only this process's share is dropped,
                                    // and sharers whose processes have exited are pruned. The
                                    // server lock stays for the remaining sharers.
                                    DecreaseFileLockCount(item.ServerPath, item.ProcessID);
                                    RemoveClosedProcessFileLocks(item.ServerPath);
                                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - FileLockingManager--decrease file lock count: {item.ServerPath};{GetFileLockCount(item.ServerPath)}");
                                    removedList.Add(item);
                                }
                            }//if(custID > 0)
                            else
                            {
                                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Skip auto unlock file because custID == 0: {item.ServerPath}; ProcessID: {item.ProcessID}");
                            }
                        }
                    }
                    else
                    {
                        // Unlocked candidate whose process has exited: nothing was locked, so the
                        // entry is simply dropped.
                        if (filterProcessHelper.ProcessIsClosed(item.ProcessID))
                        {
                            WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - skip lock file by process is closed: {item.ServerPath}; ProcessID: {item.ProcessID}" + "ProcessName:" + item.ProcessName);
                            removedList.Add(item);
                        }
                        else if (item.IsLockerFileClosed)
                        {
                            // The UI reported the file closed before any lock was taken; the entry
                            // is dropped without a server call.
                            WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Skip auto lock, locker file already closed: {item.ServerPath}; ProcessID: {item.ProcessID}");
                            removedList.Add(item);
                        }
                        else // Try to lock the file
                        {
                            var findItem = new WebDAV.SQLiteClient.QueueItem()
                            {
                                WinSSID = winSSID,
                                Command = "PUT",
                                CreateTime = DateTime.Now,
                                ModifyTime = DateTime.Now,
                                CloudPath = item.ServerPath,
                                Size = 0,
                                CurrentUserID = custID,
                                Status = 0
                            };

                            // Same queued-PUT probe as on the unlock side: an upload in progress
                            // postpones locking without using a retry.
                            WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Try auto lock file: {item.ServerPath}; ProcessID: {item.ProcessID}; custID: {custID}; lockCount: {GetFileLockCount(item.ServerPath)}");
                            // Must be verified before lock. This indicates that some operation still needs to be performed on the file.
                            if (WebDAVProxyCore.Util.QueueThread.Singleton.FindUploadItem(findItem))
                            {
                                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - API skip lock file because find item in QueueThread: {item.ServerPath}; ProcessID: {item.ProcessID}");
                                continue;
                            }

                            if (custID > 0)
                            {
                                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Call the API to automatically lock the file: {item.ServerPath}; ProcessID: {item.ProcessID}");

                                // Multiple process locked the same file, only lock the file once.
                                if (GetFileLockCount(item.ServerPath) == 0)
                                {
                                    // Count 0: no sharer is recorded for this path yet, so one
                                    // server lock call is made. Later sharers join through the
                                    // else branch below without a call.
                                    var svcAPI = new WebDAVProxyCore.Data.SvcAPIUtil(custID);
                                    var lockRet = svcAPI.APIEditLockUnlockFileEx("lock", item.ServerPath, "W", "E", 30, "", "", "true");
                                    if (!lockRet.Result)
                                    {
                                        WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Auto-lock file failed: {item.ServerPath};status: {lockRet.status}");
                                        if (lockRet.status == 28 || lockRet.status == 27)
                                        {

                                            // "lock_by_myself" or "locked by other": record the lock
                                            if (lockRet.status == 27 || lockRet.status == 28)
                                            {
                                                // Both 27 and 28 store the server's lock in the lock
                                                // database, so HasFileBeenLockedBySomeoneElse and
                                                // VerifyLockOwnerWhileLocked can read the holder
                                                // locally.
                                                var findLock = new WebDAV.SQLiteClient.LockFileInfo();
                                                findLock.CusID = custID;
                                                findLock.LockOwner = lockRet.ObjValue.ObjOwner;
                                                findLock.LockBy = lockRet.ObjValue.ObjLockedBy;
                                                findLock.ServerPath = item.ServerPath;
                                                findLock.LockTime = lockRet.ObjValue.ObjLockTime;
                                                findLock.ExpirationTime = lockRet.ObjValue.ObjExpirationTime;
                                                // ParentPath uses backslashes and lower case, and
                                                // ParentID is GetStableHashCode of that string, so
                                                // one folder always maps to one ID. Example: a
                                                // parent "/Docs/A" becomes "\docs\a".
                                                var parentPath = WebDAVProxyCore.Util.Utility.GetParentPathNormalized(item.ServerPath).Replace("/", "\\").ToLower();
                                                var parentId = TALRORO.Common.Util.Extension.GetStableHashCode(parentPath.ToLower());
                                                findLock.ParentID = parentId;
                                                findLock.ParentPath = parentPath;
                                                RefreshLockUnlockIcon(item.ServerPath, "", this.winSSID);
                                                WebDAV.SQLiteClient.LockCloudFileDBHelper.Instance.Insert(findLock);
                                            }

                                            if (lockRet.status == 28) // The Lock has been lock by other
                                            {
                                                // AllowToNotify throttles by path, so repeated
                                                // failed attempts do not raise a dialog on every
                                                // pass.
                                                if (AllowToNotify(item.ServerPath))
                                                {
                                                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Send lock notification to UI: {item.ServerPath}");

                                                    var body = $"The file \"{Path.GetFileName(item.ServerPath)}\" is locked by {lockRet.ObjValue.ObjLockedBy}.";
                                                    string contentTitle = item.ServerPath + "|" + item.MappedCloudPath;
                                                    string sLabel = @"File Path:|File Owner:|Locked by:|Lock Time:|Expiration Time:";
                                                    string sDetail = item.ServerPath + "|" + lockRet.ObjValue.ObjOwner + "|" + lockRet.ObjValue.ObjLockedBy + "|" + lockRet.ObjValue.ObjLockTime.ToString() + "|" + lockRet.ObjValue.ObjExpirationTime.ToString();
                                                    bool bPopupDlg = true;
                                                    SendNotification(DataContract.Command.TransferAction.Lock, body, sLabel, sDetail, contentTitle, bPopupDlg);//Lock notification
                                                }
                                                else
                                                {
                                                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Lock information notification has been sent: {item.ServerPath}");
                                                }
                                                // Create LockByOtherInfo and add to lockByOtherDict dictionary to monitor for unlocking.
                                                var lockByOtherInfo = new LockByOtherInfo(item.ServerPath, lockRet.ObjValue.ObjOwner, lockRet.ObjValue.ObjLockedBy, item.UNCPath, lockRet.ObjValue.ObjLockTime, lockRet.ObjValue.ObjExpirationTime, item.ProcessID, item.ProcessName, null, "", false);
                                                // RefrehLockList polls the server for this record's
                                                // release, and RemoveUnlockByOther announces it.
                                                AddLockByOther(lockByOtherInfo);
                                            }

                                            if (lockRet.status == 27) // lock by self
                                            {
                                                // Status 27: our user already holds the server lock,
                                                // so the entry is adopted as locked and counted like
                                                // a successful lock.
                                                item.IsLocked = true;
                                                IncreaseFileLockCount(item.ServerPath, item.ProcessID);
                                                WebDAVProxyCore.Util.LockManager.AddLockOpeningIO(item.ServerPath, item.ProcessName);
                                                item.StartLockTime = DateTime.Now;
                                                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - The file is locked by itself: {item.ServerPath}");
                                                item.FileOwner = lockRet.ObjValue.ObjOwner;
                                                item.LockBy = lockRet.ObjValue.ObjLockedBy;
                                                item.LockTime = lockRet.ObjValue.ObjLockTime;
                                                item.ExpirationTime = lockRet.ObjValue.ObjExpirationTime;
                                                SendLockUnlockOwneNotificaiton(item, true);
                                            }
                                            else
                                            {
                                                // Locked by another user: this process's entry and
                                                // the path's sharer list are dropped, and the file
                                                // is watched only through lockByOtherDict.
                                                RemoveFileLockCount(item.ServerPath);//lock by other
                                                removedList.Add(item);
                                            }
                                        }   // status == 27 or 28
                                        else
                                        {
                                            // Names starting with "~" or ending with ".tmp" are
                                            // given up on the first ordinary failure; other paths
                                            // use the retry count.
                                            if (item.RetryCount == maxRetryCount || WebDAVProxyCore.Util.Utility.GetThisName(item.ServerPath).StartsWith("~") || item.ServerPath.EndsWith(".tmp"))
                                            {
                                                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Auto lock file reached max retry count, giving up: {item.ServerPath}; ProcessID: {item.ProcessID}; RetryCount: {item.RetryCount}");
                                                RemoveFileLockCount(item.ServerPath);
                                                removedList.Add(item);
                                            }
                                            else
                                            {
                                                //The retry count has not reached max.
                                                item.RetryCount++;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Successful lock: a lock-database row is written first,
                                        // then the entry is marked locked and counted, and
                                        // LockManager gets a record keyed by the path the server
                                        // returned.
                                        var findLock = new WebDAV.SQLiteClient.LockFileInfo();
                                        findLock.CusID = custID;
                                        findLock.ServerPath = item.ServerPath;
                                        findLock.LockOwner = lockRet.ObjValue.ObjOwner;
                                        findLock.LockBy = lockRet.ObjValue.ObjLockedBy;
                                        findLock.LockTime = lockRet.ObjValue.ObjLockTime;
                                        findLock.ExpirationTime = lockRet.ObjValue.ObjExpirationTime;
                                        var parentPath = WebDAVProxyCore.Util.Utility.GetParentPathNormalized(item.ServerPath).Replace("/", "\\").ToLower();
                                        var parentId = TALRORO.Common.Util.Extension.GetStableHashCode(parentPath.ToLower());
                                        findLock.ParentID = parentId;
                                        findLock.ParentPath = parentPath;
                                        WebDAV.SQLiteClient.LockCloudFileDBHelper.Instance.Insert(findLock);

                                        item.IsLocked = true;
                                        IncreaseFileLockCount(item.ServerPath, item.ProcessID);
                                        WebDAVProxyCore.Util.LockManager.AddLockOpeningIO(item.ServerPath, item.ProcessName);
                                        var lockMgr = new WebDAVProxyCore.Util.LockManager(custID);
                                        var findInfo = new WebDAVProxyCore.CommandHandler.Entity.LockInfo();
                                        var tmpPath = lockRet.ObjValue.ObjPath.Replace(@"/", @"\").ToLower();
                                        // The LockManager token is a locally generated GUID.
                                        var lockToken = Guid.NewGuid().ToString();
                                        findInfo.LockOwner = lockRet.ObjValue.ObjLockedBy;
                                        findInfo.LockStartTime = lockRet.ObjValue.ObjLockTime;
                                        findInfo.LockToken = lockToken;
                                        TimeSpan span = lockRet.ObjValue.ObjExpirationTime.Subtract(lockRet.ObjValue.ObjLockTime);//Expiration time and start time, convert seconds in seconds.
                                        // Seconds between server lock time and expiration,
                                        // truncated by the cast. Example: 10:00:00 to 10:05:30
                                        // gives 330.
                                        findInfo.ExpirationInSecond = (int)span.TotalSeconds;
                                        findInfo.LockType = "W";
                                        lockMgr.AddorUpdate(lockRet.ObjValue.ObjPath, findInfo);
                                        // StartLockTime is the local time of this pass, not the
                                        // server's lock time; NeedForceToUnlock measures from it.
                                        item.StartLockTime = DateTime.Now;
                                        WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Automatically lock files successfully: {item.ServerPath}");

                                        item.FileOwner = lockRet.ObjValue.ObjOwner;
                                        item.LockBy = lockRet.ObjValue.ObjLockedBy;
                                        item.LockTime = lockRet.ObjValue.ObjLockTime;
                                        item.ExpirationTime = lockRet.ObjValue.ObjExpirationTime;

                                        RefreshLockUnlockIcon(item.ServerPath, "", this.winSSID);
                                        SendLockUnlockOwneNotificaiton(item, true);
                                    }
                                }
                                else
                                {
                                    // Another process already holds our lock on this path, so this
                                    // entry joins as a sharer without a server call.
                                    item.IsLocked = true;
                                    item.StartLockTime = DateTime.Now;
                                    IncreaseFileLockCount(item.ServerPath, item.ProcessID);
                                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Increase file lock count: {item.ServerPath};{GetFileLockCount(item.ServerPath)}");
                                }
                            }
                        }
                    }
                }

                if (removedList.Count() > 0)
                {
                    foreach (var item in removedList)
                    {
                        var key = $"{item.ProcessID}_{item.ServerPath}";
                        processLockInfoDict.TryRemove(key, out var _removed);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
        }


        private void MonitorEventInThread()
        {
            // Pass counter. Work runs when it is a multiple of 5; it is then reset to 0 and
            // incremented. Example: iteration one works (0), iterations two to five see 1 to 4 and
            // only sleep, and iteration six sees 5 and works again. A pass therefore runs about
            // every five seconds plus its own duration.
            var vLoopInService = 0;
            while (!WellaNoSystem.Instance.IsShuttingDown)
            {
                try
                {
                    // While cleaning, no busy flag is set and no pass runs; the loop only checks
                    // once a second.
                    if (WebDAVProxyCore.Util.LogoffGate.IsCleaning)
                    {
                        // A logoff cleanup is draining the handoff queue; pause all
                        // produce/lock/relock sources so they cannot block it.
                        vLoopInService++;
                        if (vLoopInService % 5 == 0)
                        {
                            vLoopInService = 0;
                        }
                        System.Threading.Thread.Sleep(1000);
                        continue;
                    }
                    // The busy flag covers the whole iteration, idle ones included, and the inner
                    // finally clears it even when a step throws.
                    WebDAVProxyCore.Util.LogoffGate.SetProducerBusy(true);
                    try
                    {

                    if (vLoopInService % 5 == 0)
                    {
                        // Settings and database are refreshed before the lock pass, so it sees the
                        // current extension list, enable flag and customer database.
                        InitRequiredParamtersEx();//Initialize database, file lock type.

                        // Order within a pass: lock or unlock tracked files, ask the UI about
                        // closed files (at most every 10 s), recheck other users' locks (at most
                        // every 15 s), then relock files whose lock row has vanished.
                        AutoLockUnlockInThread();
                        GetLockedFileIsClosedProgressIDs();
                        RefrehLockList();
                        RelockFileForProxy();
                        vLoopInService = 0;
                    }
                    vLoopInService++;
                    }
                    finally
                    {
                        WebDAVProxyCore.Util.LogoffGate.SetProducerBusy(false);
                    }
                }
                catch (Exception e)
                {
                    WebDAVProxyCore.Util.LogUtil.LogError("[Monitor] - Failed to acquire array of files requiring lock." + e.Message + " " + e.StackTrace);
                }
                // The sleep sits outside the try, so a failing pass still waits one second before
                // the next iteration.
                System.Threading.Thread.Sleep(1000);
                if (WellaNoSystem.Instance.IsShuttingDown) break;
            }
        }

        // Cleanup lock record
        private void CleanupLockFilesAfterServiceRestart()
        {
            try
            {
                // custID starts at 0, so the first test always passes and the current customer is
                // used; without a customer the cleanup is skipped.
                long custID = 0;
                if (custID <= 0 && WellaNoSystem.Instance.Customer != null)
                    custID = WellaNoSystem.Instance.Customer.CustomerID;
                // userName is filled only when empty; it decides which lock rows count as ours.
                if (WellaNoSystem.Instance.Customer != null && string.IsNullOrEmpty(userName)) userName = WellaNoSystem.Instance.Customer.Username;
                if (custID <= 0)
                {
                    WebDAVProxyCore.Util.LogUtil.LogInfo("[Monitor] - CleanupLockFilesAfterServiceRestart customerID is 0");
                    return;
                }

                // 1) Process the lock record left over from the last time in the database: take out all the paths of the current user and call the API unlock.            
                var leftPaths = new List<string>();
                WebDAV.SQLiteClient.LockCloudFileDB db = null;
                try
                {
                    db = new WebDAV.SQLiteClient.LockCloudFileDB();
                    db.OpenDB();
                    // If the read fails, the list stays empty and no unlock is attempted.
                    var leftDbList = db.GetAllLockList(custID);
                    int dbLeftCount = 0;
                    if (leftDbList != null)
                    {
                        foreach (var findLeftItem in leftDbList)
                        {
                            // Rows without a path are skipped. A row counts only when its LockType
                            // is not 2 and its LockBy equals the user name, ignoring case.
                            if (findLeftItem == null) continue;
                            if (string.IsNullOrEmpty(findLeftItem.ServerPath)) continue;
                            // Only handle the current user's records to avoid incorrectly deleting others' records.
                            if (findLeftItem.LockType != 2 && string.Equals(findLeftItem.LockBy, userName, StringComparison.OrdinalIgnoreCase))
                            {
                                leftPaths.Add(findLeftItem.ServerPath);
                                dbLeftCount++;
                            }
                        }
                    }
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - CleanupLockFilesAfterServiceRestart leftover DB lock records added: {dbLeftCount}");
                }
                catch (Exception findex)
                {
                    WebDAVProxyCore.Util.LogUtil.LogError("[Monitor] - CleanupLockFilesAfterServiceRestart GetAllLockList error: " + findex.Message);
                }

                // A case-insensitive set, so a path listed twice has its row deleted once.
                var pathsToDelete = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                if (leftPaths.Count > 0)
                {
                    var svcAPI = new WebDAVProxyCore.Data.SvcAPIUtil(custID);
                    foreach (var p in leftPaths)
                    {
                        try
                        {
                            // Unlocks run one at a time; a failure or exception on one path leaves
                            // its row and moves on to the next.
                            var unlockRet = svcAPI.APIEditLockUnlockFileEx("unlock", p, "W", "E", 0, "", "", "true");
                            if (unlockRet.Result)
                            {
                                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - CleanupLockFilesAfterServiceRestart unlocked file: {p}");
                                pathsToDelete.Add(p);
                            }
                            else if (unlockRet.status == 29 || unlockRet.status == 31 || unlockRet.status == 21)
                            {
                                // The lock is already gone server-side, so the local row is stale.
                                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - CleanupLockFilesAfterServiceRestart, file already unlocked: {p}, status: {unlockRet.status}");
                                pathsToDelete.Add(p);
                            }
                            else
                            {
                                WebDAVProxyCore.Util.LogUtil.LogError($"[Monitor] - CleanupLockFilesAfterServiceRestart failed to unlock: {p}, status: {unlockRet.status}");
                            }
                        }
                        catch (Exception exUnlock)
                        {
                            WebDAVProxyCore.Util.LogUtil.LogError($"[Monitor] - CleanupLockFilesAfterServiceRestart unlock error: {p}, {exUnlock.Message}");
                        }
                    }
                }

                // Note: Do not delete ALL file locks (custID, WinSSID, 0) because LockFolder
                // is shared across all instances and would accidentally delete other instances' locks.
                if (pathsToDelete.Count > 0)
                {
                    // Rows are deleted only for paths whose lock is gone, and failed paths keep
                    // their rows. DeleteLocalLocks runs once afterwards.
                    try
                    {
                        if (db == null)
                        {
                            db = new WebDAV.SQLiteClient.LockCloudFileDB();
                            db.OpenDB();
                        }
                        foreach (var p in pathsToDelete)
                        {
                            db.DeletePath(p, custID);
                        }
                        db.DeleteLocalLocks();
                    }
                    catch (Exception delEx)
                    {
                        WebDAVProxyCore.Util.LogUtil.LogError("[Monitor] - CleanupLockFilesAfterServiceRestart DeletePath error: " + delEx.Message);
                    }
                }

                if (db != null)
                {
                    db.CloseDB();
                }

            }
            catch (Exception ex)
            {
                WebDAVProxyCore.Util.LogUtil.LogError("[Monitor] - CleanupLockFilesAfterServiceRestart error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Service-initiated logoff cleanup (EXECUTE command RPC_CMD.EVT_LOGOFF).
        /// Unlocks every file the departing user currently holds — files THIS
        /// service instance tracks and leftover cloud locks in the lock database —
        /// while the user's token is still valid, then resets the in-memory lock state.
        /// </summary>
        public void HandleLogoffCleanup(long custID)
        {
            try
            {
                // A custID passed by the command wins; zero or negative falls back to the current
                // customer.
                if (custID <= 0 && WellaNoSystem.Instance.Customer != null)
                    custID = WellaNoSystem.Instance.Customer.CustomerID;
                // userName is overwritten whenever a customer exists, not only when it is empty.
                if (WellaNoSystem.Instance.Customer != null)
                    userName = WellaNoSystem.Instance.Customer.Username;

                if (custID <= 0)
                {
                    WebDAVProxyCore.Util.LogUtil.LogInfo("[Monitor] - HandleLogoffCleanup skipped, customerID <= 0");
                    return;
                }

                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - HandleLogoffCleanup started, custID: {custID}");

                // 1) Files this service instance is currently tracking as locked by us.
                var trackedItems = new List<LockInfo>();
                var paths = new List<string>();
                var pathSet = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                foreach (var item in processLockInfoDict.Values)
                {
                    // A locked entry counts when its LockBy is empty or equals the user name;
                    // entries with any other locker are skipped.
                    if (item == null || !item.IsLocked) continue;
                    if (!string.IsNullOrEmpty(item.LockBy) && string.Compare(item.LockBy, userName, true) != 0) continue;
                    trackedItems.Add(item);
                    // pathSet removes duplicates ignoring case, so several processes sharing one
                    // lock lead to a single unlock call.
                    if (!string.IsNullOrEmpty(item.ServerPath) && pathSet.Add(item.ServerPath))
                        paths.Add(item.ServerPath);
                }

                // 2) Leftover cloud locks in the lock database. Only the
                //    current user's records are touched.
                WebDAV.SQLiteClient.LockCloudFileDB db = null;
                try
                {
                    db = new WebDAV.SQLiteClient.LockCloudFileDB();
                    db.OpenDB();
                    // A failed database read still lets the paths collected from memory be
                    // unlocked.
                    var leftDbList = db.GetAllLockList(custID);
                    int dbLeftCount = 0;
                    if (leftDbList != null)
                    {
                        foreach (var findLeftItem in leftDbList)
                        {
                            if (findLeftItem == null) continue;
                            if (string.IsNullOrEmpty(findLeftItem.ServerPath)) continue;
                            // Database rows join only if they were not already collected from
                            // memory, so each path is unlocked once.
                            if (findLeftItem.LockType != 2
                                && string.Equals(findLeftItem.LockBy, userName, StringComparison.OrdinalIgnoreCase)
                                && pathSet.Add(findLeftItem.ServerPath))
                            {
                                paths.Add(findLeftItem.ServerPath);
                                dbLeftCount++;
                            }
                        }
                    }
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - HandleLogoffCleanup leftover DB lock records added: {dbLeftCount}");
                }
                catch (Exception findex)
                {
                    WebDAVProxyCore.Util.LogUtil.LogError("[Monitor] - HandleLogoffCleanup GetAllLockList error: " + findex.Message);
                }

                // 3) Issue the unlocks while the token is still valid; the rows of the
                //    files that are no longer locked are then removed from the lock database.
                var unlockedSet = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                if (paths.Count > 0)
                {
                    var svcAPI = new WebDAVProxyCore.Data.SvcAPIUtil(custID);
                    foreach (var p in paths)
                    {
                        try
                        {
                            var unlockRet = svcAPI.APIEditLockUnlockFileEx("unlock", p, "W", "E", 0, "", "", "true");
                            if (unlockRet.Result)
                            {
                                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - HandleLogoffCleanup unlocked file: {p}");
                                unlockedSet.Add(p);
                            }
                            else if (unlockRet.status == 29 || unlockRet.status == 31 || unlockRet.status == 21)
                            {
                                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - HandleLogoffCleanup, file already unlocked: {p}, status: {unlockRet.status}");
                                unlockedSet.Add(p);
                            }
                            else
                            {
                                WebDAVProxyCore.Util.LogUtil.LogError($"[Monitor] - HandleLogoffCleanup failed to unlock: {p}, status: {unlockRet.status}");
                            }
                        }
                        catch (Exception exUnlock)
                        {
                            WebDAVProxyCore.Util.LogUtil.LogError($"[Monitor] - HandleLogoffCleanup unlock error: {p}, {exUnlock.Message}");
                        }
                    }
                }

                // Row deletion and DeleteLocalLocks run only if at least one path ended unlocked;
                // rows of failed paths remain.
                if (unlockedSet.Count > 0)
                {
                    try
                    {
                        if (db == null)
                        {
                            db = new WebDAV.SQLiteClient.LockCloudFileDB();
                            db.OpenDB();
                        }
                        foreach (var p in unlockedSet)
                        {
                            db.DeletePath(p, custID);
                        }
                        db.DeleteLocalLocks();
                    }
                    catch (Exception delEx)
                    {
                        WebDAVProxyCore.Util.LogUtil.LogError("[Monitor] - HandleLogoffCleanup DeletePath error: " + delEx.Message);
                    }
                }

                if (db != null)
                {
                    db.CloseDB();
                }

                // 4) Reset the in-memory lock state so the old user's known-locked-file
                //    list is not used after the token switch.
                processLockInfoDict.Clear();
                // In-memory state is cleared even for paths whose unlock failed, so nothing is
                // retried for the old user; their database rows remain.
                dictFileLockCount.Clear();
                lockByOtherDict.Clear();
                notifiedLockDict.Clear();
                openingLockInfoList = new ConcurrentBag<LockInfo>();

                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - HandleLogoffCleanup finished, unlocked: {unlockedSet.Count}, tracked: {trackedItems.Count}, targets: {paths.Count}");
            }
            catch (Exception ex)
            {
                WebDAVProxyCore.Util.LogUtil.LogError("[Monitor] - HandleLogoffCleanup error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Does the same as InitRequiredParamtersEx and also calls InitWinSSID, which parses the
        /// SSID from a UNC path before the settings file is located.
        /// </summary>
        private void InitRequiredParamters(string UNCPath)
        {
            var value = DictUtil.GetValue("DebugFileLockingInService");
            // Only the exact string "1" turns debug on; any other value, or none, turns it off.
            if (!string.IsNullOrEmpty(value))
            {
                if (value.CompareTo("1") == 0)
                {
                    bDebug = true;
                }
                else
                {
                    bDebug = false;
                }
            }
            else
            {
                bDebug = false;
            }

            InitWinSSID(UNCPath);

            GetLockFileTypeArray();

            // Initialize the database.
            if (WellaNoSystem.Instance.Customer != null)
            {
                var custID = WellaNoSystem.Instance.Customer.CustomerID;

                // First customer seen: its database is created. Customer switch: the database is
                // recreated for the new ID. Same customer: the existing one is kept.
                if (!this.bInitDB && custID > 0 && custID != usedCustID)
                {
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Initialize the database for the auto-lock feature.");
                    this.usedCustID = custID;
                    fileDBUtil = new WebDAVProxyCore.Data.DBUtil(custID);
                    this.bInitDB = true;
                }
                else if (custID > 0 && usedCustID > 0 && custID != usedCustID)
                {
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Reload the database for the auto-lock feature.");
                    this.usedCustID = custID;
                    fileDBUtil = new WebDAVProxyCore.Data.DBUtil(custID);
                }
            }

            // The activator lists load only once; see InitActivatorProcessNames.
            InitActivatorProcessNames();
        }

        /// <summary>
        /// Called on every pass by the loop; it leaves winSSID unchanged.
        /// </summary>
        private void InitRequiredParamtersEx()
        {
            var value = DictUtil.GetValue("DebugFileLockingInService");
            if (!string.IsNullOrEmpty(value))
            {
                if (value.CompareTo("1") == 0)
                {
                    bDebug = true;
                }
                else
                {
                    bDebug = false;
                }
            }
            else
            {
                bDebug = false;
            }

            // Re-evaluates the lock types and the enable flag on each pass; GetLockFileTypeArray
            // decides when the arrays are rebuilt.
            GetLockFileTypeArray();

            // Initialize the database.
            if (WellaNoSystem.Instance.Customer != null)
            {
                var custID = WellaNoSystem.Instance.Customer.CustomerID;

                // Example: customer 0 at start creates nothing. When customer 7 appears, bInitDB
                // is false, so its database is created. A later switch to 9 takes the second
                // branch and recreates it.
                if (!this.bInitDB && custID > 0 && custID != usedCustID)
                {
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Initialize the database for the auto-lock feature.");
                    this.usedCustID = custID;
                    fileDBUtil = new WebDAVProxyCore.Data.DBUtil(custID);
                    this.bInitDB = true;
                }
                else if (custID > 0 && usedCustID > 0 && custID != usedCustID)
                {
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Reload the database for the auto-lock feature.");
                    this.usedCustID = custID;
                    fileDBUtil = new WebDAVProxyCore.Data.DBUtil(custID);
                }
            }

            InitActivatorProcessNames();
        }

        /// <summary>
        /// Main process locking process name.
        /// </summary>
        private void InitActivatorProcessNames()
        {
            // Each bag is filled only while empty, so after the first non-empty load, later
            // changes to the setting are not picked up.
            if (activatorAdobeProcessNames.IsEmpty)
            {
                var processNames = DictUtil.GetValue("ActivatorAdobeProcessNames");
                if (!string.IsNullOrEmpty(processNames))
                {
                    var temps2 = processNames.Split('|');
                    foreach (var s2 in temps2)
                    {
                        activatorAdobeProcessNames.Add(s2);
                    }
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Activator adobe process names: {processNames}");
                }
            }

            if (activatorOfficeProcessNames.IsEmpty)
            {
                var processNames = DictUtil.GetValue("ActivatorOfficeProcessNames");
                if (!string.IsNullOrEmpty(processNames))
                {
                    var temps2 = processNames.Split('|');
                    foreach (var s2 in temps2)
                    {
                        activatorOfficeProcessNames.Add(s2);
                    }
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Activator office process names: {processNames}");
                }
            }

            // IsActivatorOfficeFileType compares these entries with
            // FileSystemUtil.GetFileExtension output, so they must be in that form.
            if (activatorOfficeFileType.IsEmpty)
            {
                var filetypes = DictUtil.GetValue("ActivatorOfficeFileTyps");
                if (!string.IsNullOrEmpty(filetypes))
                {
                    string[] temps2 = filetypes.Split('|');
                    foreach (var s2 in temps2)
                    {
                        activatorOfficeFileType.Add(s2);
                    }
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Activator office file type: {filetypes}");
                }
            }
        }

        /// <summary>
        /// Returns whether ioData hashes to oldHashCode, and always outputs ioData's hash for the
        /// next call. An oldHashCode of 0 means there was no previous event, so the first call
        /// reports false. string.GetHashCode differs between process runs in .NET Core, so the
        /// hashes are comparable only within one run.
        /// </summary>
        public bool IsSameFileIOEventData(CFileIOCreateTraceData ioData, int oldHashCode, out int outHashCode)
        {
            var t1 = ioData.FileName + ioData.ProcessName + ioData.ProcessID.ToString() + ioData.EventTimeout.ToString() + ioData.FileID.ToString();
            if (oldHashCode == 0)
            {
                outHashCode = t1.GetHashCode();
                return false;
            }

            outHashCode = t1.GetHashCode();
            if (oldHashCode == outHashCode)
            {
                return true;
            }

            return false;
        }
        private bool AllowToLockAfterCheckCreateAnReadEvent(CFileIOCreateTraceData createItem, CFileIOCreateTraceData readItem)
        {
            // A read timestamped before the create never matches.
            if ((readItem.EventTimeout - createItem.EventTimeout).TotalSeconds < 0) return false;

            // File names match ignoring case, but process names must match with case. A read by
            // the literal process name "MsMpEng" also matches.
            if (string.Compare(createItem.FileName, readItem.FileName, true) == 0)
            {
                if (string.Compare(createItem.ProcessName, readItem.ProcessName) == 0)
                {
                    return true;
                }
                else
                {
                    if (string.Compare(readItem.ProcessName, "MsMpEng") == 0)
                    {
                        return true;
                    }
                }
            }

            // When either event has no file name, FileID is compared instead, with the same
            // process rule.
            if (string.IsNullOrEmpty(createItem.FileName) || string.IsNullOrEmpty(readItem.FileName))
            {
                if (createItem.FileID == readItem.FileID)
                {
                    if (string.Compare(createItem.ProcessName, readItem.ProcessName) == 0)
                    {
                        return true;
                    }
                    else
                    {
                        if (string.Compare(readItem.ProcessName, "MsMpEng") == 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs on every pass for every locked entry, doing one database lookup per locked file. An
        /// entry whose row has disappeared is locked again and gets a new row on success; a failure
        /// is retried next pass.
        /// </summary>
        private void RelockFileForProxy()
        {
            // Relock locked files whose lock record is missing from the lock database.
            try
            {
                foreach (var info in processLockInfoDict.Values.ToList())
                {
                    if (info.IsLocked)
                    {
                        // The customer is read per entry; with none, nothing is relocked.
                        long custID = 0;
                        if (WellaNoSystem.Instance.Customer != null)
                        {
                            custID = WellaNoSystem.Instance.Customer.CustomerID;
                        }
                        if (custID != 0 && !WebDAV.SQLiteClient.LockCloudFileDBHelper.Instance.IsExistPath(info.ServerPath, custID))
                        {
                            var svcAPI = new WebDAVProxyCore.Data.SvcAPIUtil(custID);
                            var lockRet = svcAPI.APIEditLockUnlockFileEx("lock", info.ServerPath, "W", "E", 30, "", "", "true");
                            if (lockRet.Result)
                            {
                                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Relock file for proxy: {info.ServerPath}, {info.ProcessName}, {info.ProcessID}, status:{lockRet.status}");
                                var findLock = new WebDAV.SQLiteClient.LockFileInfo();
                                findLock.CusID = custID;
                                findLock.ServerPath = info.ServerPath;
                                findLock.LockOwner = lockRet.ObjValue.ObjOwner;
                                findLock.LockBy = lockRet.ObjValue.ObjLockedBy;
                                findLock.LockTime = lockRet.ObjValue.ObjLockTime;
                                findLock.ExpirationTime = lockRet.ObjValue.ObjExpirationTime;
                                // Same parent-path normalization and ParentID hash as the rows
                                // written in AutoLockUnlockInThread, so both kinds of row have the
                                // same form.
                                var parentPath = WebDAVProxyCore.Util.Utility.GetParentPathNormalized(info.ServerPath).Replace("/", "\\").ToLower();
                                var parentId = TALRORO.Common.Util.Extension.GetStableHashCode(parentPath.ToLower());
                                findLock.ParentID = parentId;
                                findLock.ParentPath = parentPath;
                                WebDAV.SQLiteClient.LockCloudFileDBHelper.Instance.Insert(findLock);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Notify the UI that the user locked or unlocked the file.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="bLock"></param>
        private void SendLockUnlockOwneNotificaiton(LockInfo item, bool bLock)
        {
            // The body uses local time as HH:mm, e.g. You locked the file "a.txt" at 14:05.
            var body = "";
            if (bLock)
            {
                body = $"You locked the file \"{Path.GetFileName(item.ServerPath)}\" at {System.DateTime.Now.ToString("HH:mm")}.";
            }
            else
            {
                body = $"You unlocked the file \"{Path.GetFileName(item.ServerPath)}\" at {System.DateTime.Now.ToString("HH:mm")}.";
            }

            // contentTitle and sDetail use '|' separators, and the five fields of sDetail line up
            // with the five labels.
            string contentTitle = item.ServerPath + "|" + item.MappedCloudPath;
            string sLabel = @"File Path:|File Owner:|Locked by:|Lock Time:|Expiration Time:";
            string sDetail = item.ServerPath + "|" + item.FileOwner + "|" + item.LockBy + "|" + item.LockTime.ToString() + "|" + item.ExpirationTime.ToString();
            if (bLock)
            {
                // Self lock and self unlock notices always ask for a popup.
                SendNotification(DataContract.Command.TransferAction.SelfLock, body, sLabel, sDetail, contentTitle, true);//Lock notification
            }
            else
            {
                SendNotification(DataContract.Command.TransferAction.SelfUnLock, body, sLabel, sDetail, contentTitle, true);//Unlock notification
            }
        }

        /// <summary>
        /// Ask Explorer to refresh the parent folder of the file.
        /// </summary>
        /// <param name="serverPath"></param>
        /// <param name="strHost"></param>
        /// <param name="strWinSSID"></param>
        /// <param name="bRefreshFolderList"></param>
        private void RefreshLockUnlockIcon(string serverPath, string strHost, string strWinSSID, bool bRefreshFolderList = false)
        {
            // The message carries the parent folder path, not the file's own path.
            var m = new DataContract.Command.RefreshExplorerMessage();
            m.ServerPath = WebDAVProxyCore.Util.Utility.GetParentPathNormalized(serverPath);
            m.Host = strHost;
            m.IsRefreshPathList = bRefreshFolderList;
            WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Refresh Explorer: {m.ServerPath}, {strHost}, {strWinSSID}");
            // strWinSSID picks the receiving session; callers pass this instance's winSSID or the
            // queue item's.
            WebDAVProxyCore.Notify.NotifyManager.Instance.SendAsyncWithSSID(strWinSSID, m);
        }

        /// <summary>
        /// Whether the process is an Adobe process.
        /// </summary>
        /// <param name="processName"></param>
        /// <returns></returns>
        private bool IsActivatorAdobeProcess(string processName)
        {
            // Empty names never match.
            if (string.IsNullOrEmpty(processName)) return false;
            // The suffix test keeps case but the later comparison ignores it. Example: "app"
            // becomes "app.exe" and matches a listed "APP.exe".
            if (!processName.EndsWith(".exe")) processName += ".exe";

            foreach (var name in activatorAdobeProcessNames)
            {
                if (string.Compare(processName, name, true) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whether the process is an Office process.
        /// </summary>
        /// <param name="processName"></param>
        /// <returns></returns>
        private bool IsActivatorOfficeProcess(string processName)
        {
            if (string.IsNullOrEmpty(processName)) return false;
            // Same normalization and matching as IsActivatorAdobeProcess, against
            // activatorOfficeProcessNames.
            if (!processName.EndsWith(".exe")) processName += ".exe";

            foreach (var name in activatorOfficeProcessNames)
            {
                if (string.Compare(processName, name, true) == 0)
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Whole-string match, ignoring case, against activatorOfficeFileType; no suffix is added.
        /// </summary>
        private bool IsActivatorOfficeFileType(string fileExtension)
        {
            if (string.IsNullOrEmpty(fileExtension)) return false;

            foreach (var name in activatorOfficeFileType)
            {
                if (string.Compare(fileExtension, name, true) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Collect the processes holding Office or Adobe locks and ask the UI whether their files are closed.
        /// </summary>
        private void GetLockedFileIsClosedProgressIDs()
        {
            // Static lock, so concurrent callers from any instance run one at a time and test the
            // throttle in turn.
            lock (checkLockedFileIsClosedProgressLock)
            {
                var n1 = DateTime.Now;
                var t1 = checkLockedFileIsClosedProgressTime.AddSeconds(10);
                // At most one poll per ten seconds: with the last poll at 12:00:00, calls before
                // 12:00:10 return at once.
                if (DateTime.Compare(n1, t1) < 0) return;


                var list = new List<long>();
                var pathList = new List<string>();

                //The Office process that locked the file.
                foreach (var item in processLockInfoDict.Values)
                {
                    // Locked, still-open files whose extension is in activatorOfficeFileType are
                    // listed with their path, one pair per entry, so a process holding two such
                    // files appears twice.
                    if (item.IsLocked && !item.IsLockerFileClosed && IsActivatorOfficeFileType(FileSystemUtil.GetFileExtension(item.ServerPath)))
                    {
                        list.Add(item.ProcessID);
                        pathList.Add(item.ServerPath);
                    }
                }

                foreach (var item in processLockInfoDict.Values)
                {
                    // Entries whose process is in activatorAdobeProcessNames add their process ID
                    // only if it is not already listed.
                    if (item.IsLocked && !item.IsLockerFileClosed && IsActivatorAdobeProcess(item.ProcessName))
                    {
                        var bExist = false;
                        foreach (var pid in list)
                        {
                            if (pid == item.ProcessID)
                            {
                                bExist = true;
                                break;
                            }
                        }

                        if (!bExist)
                        {
                            list.Add(item.ProcessID);
                            // The empty path keeps list and pathList the same length, so index i
                            // pairs a process ID with its path.
                            pathList.Add("");
                        }
                    }
                }

                if (list.Count() > 0)
                {
                    // The main purpose is to send a notification to the process on the UI side and verify whether the file is still being operated on.
                    SendCheckLockedFileIsClosedNotification(list, pathList);
                }

                // The timestamp moves even when nothing was sent, so the next check waits ten
                // seconds either way.
                checkLockedFileIsClosedProgressTime = DateTime.Now;
            }
        }
        /// <summary>
        /// The UI process is sent to the lock process to check whether the file is closed and operated on.
        /// </summary>
        /// <param name="list"></param>
        /// <param name="pathList"></param>
        private void SendCheckLockedFileIsClosedNotification(List<long> list, List<string> pathList)
        {
            // Both strings end with '|'. Example: IDs 12 and 34 with paths "\a.x" and "" give
            // "12|34|" and "\a.x||".
            string sProcessIDs = "";
            foreach (var item in list)
            {
                sProcessIDs += $"{item}|";
            }

            string sPaths = "";
            foreach (var item in pathList)
            {
                sPaths += $"{item}|";
            }

            if (!string.IsNullOrEmpty(sProcessIDs))
            {
                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Send {sProcessIDs}, {sPaths} message to UI to check which files are closed.");
               
                var m = new DataContract.Command.ServiceMonitoringMessage();
                m.processIDs = sProcessIDs;
                m.ServerPaths = sPaths;
                // Sent only to the session of this instance's winSSID.
                WebDAVProxyCore.Notify.NotifyManager.Instance.SendAsyncWithSSID(this.winSSID, m);
            }
        }


        /// <summary>
        /// This method is not yet in use, as the types and contents to be selected have not been confirmed.
        /// </summary>
        /// <param name="item"></param>
        private void SendNotificaitonForUnlockOwner(LockInfo item)
        {
        }

        /// <summary>
        /// Whether the lock has been held longer than its wait time and must be released.
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        private bool NeedForceToUnlock(LockInfo info)
        {
            // A null or unlocked entry never forces an unlock.
            if (info == null) return false;
            if (info.IsLocked)
            {
                DateTime t1 = DateTime.Now;
                // Example: StartLockTime 09:00 with the default 480 minutes forces the unlock
                // after 17:00. The test is strict, so at exactly 17:00 it still waits.
                DateTime t2 = info.StartLockTime.AddMinutes(info.WaitUnlockTimeSpan);//default 480 minutes.
                if (DateTime.Compare(t1, t2) > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Check whether the exclusive mode has been released by attempting to open the file with exclusive access.
        /// </summary>
        private bool IsExclusiveModeReleased(LockInfo lockInfo)
        {
            // Only entries marked exclusive are checked, and the test needs a LocalPath to open.
            if (!lockInfo.IsExclusive) return false; // If not in exclusive mode, no need to check

            if (string.IsNullOrEmpty(lockInfo.LocalPath))
            {
                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - IsExclusiveModeReleased: LocalPath is empty for {lockInfo.ServerPath}");
                return false;
            }

            // The probe opens the file read-write with FileShare.None and closes it at once. An
            // IOException means another handle still blocks sharing, and any other error also
            // counts as not released. A missing file counts as released.
            try
            {
                if (!File.Exists(lockInfo.LocalPath))
                {
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - IsExclusiveModeReleased: File does not exist, exclusive mode released: {lockInfo.LocalPath}");
                    return true;
                }

                // Try to open file
                using (var fs = File.Open(lockInfo.LocalPath, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None))
                {
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - IsExclusiveModeReleased: File can be opened, exclusive mode released: {lockInfo.LocalPath}");
                    return true; // Opened successfully: exclusive mode released.
                }
            }
            catch (IOException)
            {
                // Unable to open the file indicates that it is still in exclusive mode.
                return false;
            }
            catch (Exception ex)
            {
                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - IsExclusiveModeReleased: Error checking exclusive mode: {lockInfo.LocalPath}, Error: {ex.Message}");
                return false; // If there is an error, remain in exclusive mode.
            }
        }

        /// <summary>
        /// The client process is still alive (it may be a background process that opens but does not edit the file). Check whether the file has been modified. If not, unlock it actively.
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        private bool UnlockByNotEditingFile(LockInfo info)
        {
            if (info == null) return false;

            // Check at most every 30 minutes
            var needMin = DateTime.Now - info.VerifyFileEditTimeSpan;
            // Checks at most once per 30 minutes, counted from VerifyFileEditTimeSpan.
            if (needMin.TotalMinutes < 30)
            {
                return false;
            }

            var custID = 0L;
            if (WellaNoSystem.Instance.Customer != null)
            {
                custID = WellaNoSystem.Instance.Customer.CustomerID;
            }

            // Needs both the local database and a customer; otherwise it reports false and the
            // lock stays.
            if (fileDBUtil != null && custID > 0)
            {
                // Use the database lookup time, not the API, to avoid affecting the main process.
                var findDB = fileDBUtil.GetObjItemByPathSync(info.ServerPath);
                if (findDB.Result && findDB.ObjValue != null)
                {
                    var dbModifyTime = findDB.ObjValue.ModifyTime;
                    // Modify times are compared to the second. A changed time means editing
                    // continues: the new time is stored and the 30-minute wait restarts. An
                    // unchanged time means 30 minutes with no edits, so the unlock is allowed
                    // silently by clearing SendNotificationToUI.
                    if (WebDAVProxyCore.Util.Utility.CompareTimeIgnoreMilliseconds(dbModifyTime, info.FileLastEditTime) != 0)
                    {
                        WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - The file is being edited: {info.ServerPath}, {info.FileLastEditTime}, {dbModifyTime}");
                        info.FileLastEditTime = dbModifyTime;
                        info.VerifyFileEditTimeSpan = DateTime.Now;
                    }
                    else
                    {
                        // The file has been locked opened but has not been edited.
                        WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - The file is only opened but not edited: {info.ServerPath}, {info.FileLastEditTime}, {dbModifyTime}");
                        info.SendNotificationToUI = false;
                        return true;
                    }
                }
                else
                {
                    // A file missing from the database is not treated as idle.
                    // VerifyFileEditTimeSpan is not updated, so the next call checks again without
                    // waiting.
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - The file does not exist in the database: {info.ServerPath}");
                }
            }

            return false;
        }

        #region File lock count management

        /// <summary>
        /// Increase the count of lock files for the specified process
        /// </summary>
        /// <param name="filePath">File path</param>
        /// <param name="processId">Process ID</param>
        private void IncreaseFileLockCount(string filePath, int processId)
        {
            // Process ID 0 is never counted, so an entry without a process ID holds no share.
            if (processId == 0)
                return;

            // GetOrAdd creates the list once per path, and every access to the list is locked
            // because List<T> is not thread-safe.
            var list = dictFileLockCount.GetOrAdd(filePath, _ => new List<FileLockProcessInfo>());

            lock (list)
            {
                // A process appears once per path however many times it is counted.
                if (!list.Any(x => x.ProcessId == processId))
                {
                    list.Add(new FileLockProcessInfo(filePath, processId));
                }
            }
        }

        /// <summary>
        /// Reduce the count of file locks for the specified process
        /// </summary>
        /// <param name="filePath">File path</param>
        /// <param name="processId">Process ID</param>
        private void DecreaseFileLockCount(string filePath, int processId)
        {
            // A path that is not present is left alone.
            if (dictFileLockCount.TryGetValue(filePath, out var list))
            {
                bool needRemove = false;
                lock (list)
                {
                    list.RemoveAll(x => x.ProcessId == processId);
                    needRemove = list.Count == 0;
                }
                // The path is removed only if its value is still this list instance; a different
                // list stored meanwhile is kept.
                if (needRemove)
                    dictFileLockCount.TryRemove(new KeyValuePair<string, List<FileLockProcessInfo>>(filePath, list));
            }
        }

        /// <summary>
        /// Get the count of file locks
        /// </summary>
        /// <param name="filePath">File path</param>
        /// <returns>Lock count, returns 0 if it doesn't exist</returns>
        private long GetFileLockCount(string filePath)
        {
            // Number of distinct processes sharing the lock on the path. A path that is not
            // present reads as 0, which the unlock side of AutoLockUnlockInThread treats like 1.
            if (dictFileLockCount.TryGetValue(filePath, out var list))
            {
                lock (list)
                    return list.Count;
            }
            return 0;
        }

        /// <summary>
        /// Remove the file lock record (for resetting).
        /// </summary>
        /// <param name="filePath">File path</param>
        private void RemoveFileLockCount(string filePath)
        {
            // Drops every sharer of the path at once; used when the server lock itself is gone or
            // given up.
            dictFileLockCount.TryRemove(filePath, out var _);
        }

        /// <summary>
        /// Clear lock records for processes that are no longer running.
        /// </summary>
        private void RemoveClosedProcessFileLocks()
        {
            // Builds one set of running process IDs and applies it to every tracked path, so
            // processes are listed once rather than per path.
            try
            {
                var aliveProcessIds = new HashSet<int>();
                var processes = System.Diagnostics.Process.GetProcesses();
                foreach (var p in processes)
                {
                    try
                    {
                        // An ID that cannot be read is skipped.
                        aliveProcessIds.Add(p.Id);
                    }
                    catch
                    {
                    }
                }

                // ToList copies the entries first, so paths can be removed during the walk.
                foreach (var item in dictFileLockCount.ToList())
                {
                    var filePath = item.Key;
                    RemoveClosedProcessFileLocks(filePath, aliveProcessIds);
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
        }

        private void RemoveClosedProcessFileLocks(string filePath, HashSet<int> aliveProcessIds = null)
        {
            if (string.IsNullOrEmpty(filePath)) return;

            try
            {
                // Called without a set, this overload lists the running processes itself.
                if (aliveProcessIds == null)
                {
                    aliveProcessIds = new HashSet<int>();
                    var processes = System.Diagnostics.Process.GetProcesses();
                    foreach (var p in processes)
                    {
                        try
                        {
                            aliveProcessIds.Add(p.Id);
                        }
                        catch
                        {
                        }
                    }
                }

                if (!dictFileLockCount.TryGetValue(filePath, out var list)) return;

                var removedCount = 0;
                var needRemove = false;
                lock (list)
                {
                    // Records whose process is not running are dropped, and an emptied list
                    // removes the path with the same instance check as DecreaseFileLockCount.
                    removedCount = list.RemoveAll(x => !aliveProcessIds.Contains(x.ProcessId));
                    needRemove = list.Count == 0;
                }

                if (removedCount > 0)
                {
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Remove closed process file lock records: {filePath}; removed count: {removedCount}");
                }

                if (needRemove)
                {
                    dictFileLockCount.TryRemove(new KeyValuePair<string, List<FileLockProcessInfo>>(filePath, list));
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
        }

        #endregion

        /// <summary>
        /// Convert the UNC path to the WellaNo path.
        /// </summary>
        /// <returns></returns>
        private string ConvertUNCPathToWellaNoPath(string UNCPath)
        {
            try
            {
                // A UNC path starting with the "\\127." prefix is treated as a local mapping;
                // anything else is treated as the WebDAV redirector form.
                DMTMapDriveType driveType = DMTMapDriveType.WebDAV;
                if (UNCPath.StartsWith(@"\\127."))
                {
                    driveType = DMTMapDriveType.Local;//It's from our local... 
                }

                int pos = -1;
                string strToken = "";

                if (driveType == DMTMapDriveType.WebDAV)
                {
                    // WebDAV form: skip past "WebDavRedirector\;" and the next path segment; the
                    // token is then the text before the first '@'.
                    string temp2 = @"WebDavRedirector\;";
                    pos = UNCPath.IndexOf(temp2);
                    if (pos == -1) return null;
                    UNCPath = UNCPath.Substring(pos + temp2.Length);

                    pos = UNCPath.IndexOf(@"\");
                    UNCPath = UNCPath.Substring(pos + 1);

                    pos = UNCPath.IndexOf("@");
                    if (pos == -1) return null;
                    strToken = UNCPath.Substring(0, pos);
                }
                else
                {
                    // Local form: the token is the text before the first '@', without its first
                    // two characters, the leading backslashes.
                    pos = UNCPath.IndexOf("@");
                    if (pos == -1) return null;
                    strToken = UNCPath.Substring(0, pos);
                    strToken = strToken.Substring(2);
                }
                WebDAVProxyCore.Data.SecurityToken token = null;
                // CheckSecureCode resolves the token. Its RootPath, shortened, becomes the base of
                // the result, or "\" when there is none.
                WebDAVProxyCore.Data.SecurityToken.CheckSecureCode(strToken, ref token);

                string wellaNoPath = "";
                if (token != null && !string.IsNullOrEmpty(token.RootPath))
                {
                    wellaNoPath = WebDAVProxyCore.Util.Utility.ConvertWellaNoSharePathToShortPath(token.RootPath);
                }

                if (string.IsNullOrEmpty(wellaNoPath))
                {
                    wellaNoPath = "\\";
                }

                // The file part is everything after "DavWWWRoot\"; a missing marker or nothing
                // after it gives null.
                string temp3 = "DavWWWRoot\\";
                pos = UNCPath.IndexOf(temp3);
                if (pos == -1) return null;
                string fileName = UNCPath.Substring(pos + temp3.Length);
                if (string.IsNullOrEmpty(fileName)) return null;
                // Example: base "\share" and file part "docs\a.txt" combine to "\share\docs\a.txt"
                // before the final shortening.
                string ret = Path.Combine(wellaNoPath, fileName);
                if (ret != null && !string.IsNullOrEmpty(ret))
                {
                    ret = WebDAVProxyCore.Util.Utility.ConvertWellaNoSharePathToShortPath(ret);
                }
                return ret;

            }
            catch (Exception exp)
            {
                WebDAVProxyCore.Util.LogUtil.LogError($"[Monitor] - Failed to convert UNC path to  wellano path. {exp.Message} {exp.StackTrace}");
            }

            return null;
        }

        private void InitWinSSID(string UNCPath)
        {
            // Once winSSID is known, parsing again waits until checkWinSSIDTime has passed.
            if (!string.IsNullOrEmpty(winSSID) && checkWinSSIDTime > DateTime.Now) return;
            if (string.IsNullOrEmpty(UNCPath)) return;

            string winSSIDTmp = winSSID;
            DMTMapDriveType driveType = DMTMapDriveType.WebDAV;
            if (UNCPath.StartsWith(@"\\127."))
            {
                driveType = DMTMapDriveType.Local;//It's from our local... 
            }

            int pos = -1;
            string strToken = "";

            if (driveType == DMTMapDriveType.WebDAV)
            {
                string temp = @"WebDavRedirector\;";
                pos = UNCPath.IndexOf(temp);
                if (pos == -1) return;
                UNCPath = UNCPath.Substring(pos + temp.Length);

                pos = UNCPath.IndexOf(@"\");
                UNCPath = UNCPath.Substring(pos + 1);

                pos = UNCPath.IndexOf("@");
                if (pos == -1) return;
                strToken = UNCPath.Substring(0, pos);
            }
            else
            {
                pos = UNCPath.IndexOf("@");
                if (pos == -1) return;
                strToken = UNCPath.Substring(0, pos);
                strToken = strToken.Substring(2);
            }

            try
            {
                // The token is split on '.', and its second piece is taken as the SSID; a token
                // with a single piece changes nothing.
                var temps = StringUtil.StrToStrArray(strToken, ".");
                string winssid = "";
                if (temps.Count() > 1)
                {
                    winssid = temps[1];
                    if (string.Compare(winssid, winSSIDTmp, true) != 0)
                    {
                        winSSID = winssid;
                        // The delay is added to the previous check time, not to now, so after a
                        // long idle gap the next time may still lie in the past for several calls.
                        checkWinSSIDTime = checkWinSSIDTime.AddMinutes(1);
                        WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - winssid:{winSSID}");
                    }
                    else
                    {
                        checkWinSSIDTime = checkWinSSIDTime.AddMinutes(3);
                    }
                }
            }
            catch (Exception exp)
            {
                WebDAVProxyCore.Util.LogUtil.LogError($"[Monitor] - Failed to get winssid {exp.Message} {exp.StackTrace}");
            }
        }

        private void AddLockInfoIntoProcessLockList(LockInfo findInfo)
        {
            if (findInfo == null)
            {
                WebDAVProxyCore.Util.LogUtil.LogInfo("[Monitor] - Invalid lock info");
                return;
            }

            try
            {
                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Check lock info: {findInfo.ServerPath}, {findInfo.ProcessName}, {findInfo.ProcessID}");

                // Skipped when this process already tracks the path or already saw it locked by
                // someone else; the second test matches process ID, path and process name.
                if (!IsLockInfoExist(findInfo) && !IsExistInLockByOtherList(findInfo))
                {
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Add new lock info: {findInfo.ServerPath}, {findInfo.ProcessName}, {findInfo.ProcessID}");
                    var key = $"{findInfo.ProcessID}_{findInfo.ServerPath}";
                    // TryAdd also covers another handler adding the same key between the check and
                    // this line; the first entry wins.
                    processLockInfoDict.TryAdd(key, findInfo);
                }
                else
                {
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Lock information already exists: {findInfo.ServerPath}, {findInfo.ProcessName}, {findInfo.ProcessID}");
                }
            }
            catch (Exception ex)
            {
                WebDAVProxyCore.Util.LogUtil.LogError($"[Monitor] - Add new lock info: {ex.Message} {ex.StackTrace}");
            }

        }

        private bool IsLockInfoExist(LockInfo findInfo)
        {
            if (findInfo == null) return false;
            // The dictionary comparer makes the path lookup ignore case.
            var key = $"{findInfo.ProcessID}_{findInfo.ServerPath}";
            return processLockInfoDict.TryGetValue(key, out var info) && info != null;
        }
        /// <summary>
        /// Builds a TransferItem and reuses its transfer fields for lock notices: labels go in
        /// ObjName, the '|' path pair in ObjPath and the detail values in Speed.
        /// </summary>
        private void SendNotification(DataContract.Command.TransferAction action, string message, string labels, string detail, string paths, bool bPopupDlg = true, int processId = 0, string processName = null, string processCommandLine = null, string parentProcessName = null, bool isWriteIntent = false)
        {
            var item = new TransferItem();
            item.Action = action;
            item.Status = 0;// TransferStatus.IDLE;
            item.TransferItemID = WebDAVProxyCore.Util.Utility.GetGUIDString();
            item.ObjSize = 0;
            item.ObjDoneSize = 0;
            item.ObjName = labels;
            item.ObjPath = paths;
            item.Precentage = 100;
            // The popup flag reaches the UI only through ObjSize being 11; without it, ObjSize
            // stays 0.
            if (bPopupDlg)
                item.ObjSize = 11;
            item.Speed = detail;
            item.ProcessId = processId;
            item.ProcessName = processName;
            item.ProcessCommandLine = processCommandLine;
            item.ParentProcessName = parentProcessName;
            item.IsWriteIntent = isWriteIntent;
            // Message is set only when non-empty, so an empty body leaves the item's default.
            if (!string.IsNullOrEmpty(message))
            {
                item.Message = message;
            }
            item.TransferTime = DateTime.Now;
            // Always sent to this instance's winSSID session.
            WebDAVProxyCore.Notify.NotifyManager.Instance.SendAsyncWithSSID(this.winSSID, item);
        }
        private void RefrehLockList()
        {
            //Try to refresh the locked files every 15 seconds.
            DateTime n1 = DateTime.Now;
            // Example: with the last refresh at 12:00:00, calls before 12:00:15 return at once.
            DateTime t1 = refreshLockListTime.AddSeconds(15);
            if (DateTime.Compare(n1, t1) < 0) return;

            long custID = 0;
            if (WellaNoSystem.Instance.Customer != null)
            {
                custID = WellaNoSystem.Instance.Customer.CustomerID;
            }
            // Returns before refreshLockListTime is updated, so without a customer the check runs
            // again on the next pass.
            if (custID == 0) return;

            string paths = "";
            // Paths are joined with a trailing '|', e.g. "\a.txt|\b.txt|", for one batched server
            // query.
            foreach (var info in lockByOtherDict.Values)
            {
                paths += info.FilePath + "|";
            }

            if (!string.IsNullOrEmpty(paths))
            {
                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - refresh lock list: {paths}");
                var svcAPI = new WebDAVProxyCore.Data.SvcAPIUtil(custID);
                var lockRet = svcAPI.APIQueryLocksByClientApp(paths);

                if (lockRet.Result)
                {
                    var removedInfo = new List<string>();
                    var lockInfoList = lockRet.ObjValue;
                    foreach (var info in lockByOtherDict.Values)
                    {
                        // An empty result means none of the queried paths is still locked, so
                        // every entry is marked unlocked and its lock row deleted.
                        if (lockInfoList != null && lockInfoList.Count == 0)
                        {
                            info.IsUnlocked = true;
                            WebDAV.SQLiteClient.LockCloudFileDBHelper.Instance.DeletePath(info.FilePath, custID);
                            // The ".part" name of each released path is queued, so its cloud lock
                            // row and any lock-by-other entry recorded under that name are removed
                            // too.
                            removedInfo.Add(info.FilePath + ".part");//delete temp lock path.
                            LogUtil.LogInfo($"[Monitor] - delete {info.FilePath} from DB after verify");
                            continue;
                        }

                        foreach (var item in lockInfoList)
                        {
                            // Otherwise an entry is released only when its path comes back with
                            // LockStatus 0; paths missing from the result stay as they are.
                            if (string.Compare(info.FilePath, item.ObjPath, true) == 0 && item.LockStatus == 0)
                            {
                                info.IsUnlocked = true;
                                WebDAV.SQLiteClient.LockCloudFileDBHelper.Instance.DeletePath(info.FilePath, custID);
                                removedInfo.Add(item.ObjPath + ".part");//delete temp lock path.
                            }
                        }
                    }

                    var list = new List<LockByOtherInfo>();
                    foreach (var removePath in removedInfo)
                    {
                        LogUtil.LogInfo($"[Monitor] - delete {removePath} from DB");
                        // Deletes the ".part" cloud-lock row and collects lock-by-other entries
                        // under that name. Entries for the main paths stay, marked unlocked, for
                        // RemoveUnlockByOther to announce.
                        WebDAV.SQLiteClient.LockCloudFileDBHelper.Instance.DeleteCloudLockPath(removePath, custID);
                        foreach (var info in lockByOtherDict.Values)
                        {
                            if (string.Compare(info.FilePath, removePath, true) == 0)
                            {
                                list.Add(info);//Remove the lock from others' dictionaries.
                                LogUtil.LogInfo($"[Monitor] - delete {removePath} from lock by other dict");
                            }
                        }
                    }

                    foreach (var item in list)
                    {
                        var key = GetLockByOtherKey(item.FilePath, item.LockBy);
                        lockByOtherDict.TryRemove(key, out var _);
                        // The file's lock is gone, so drop all of its notification records.
                        CleanNotifiedLockDictForFile(item.FilePath);
                    }

                }
                // Owner verification runs whether the query succeeded or failed, whenever there
                // was something to query.
                VerifyLockOwnerWhileLocked(custID, svcAPI);

                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - refresh lock list: {paths}");
            }

            // Runs every time the throttle is passed, even when nothing was queried, and announces
            // and removes every entry marked unlocked.
            RemoveUnlockByOther();

            refreshLockListTime = DateTime.Now;
        }

        /// <summary>
        /// Revalidate the lock owner of every file currently locked by someone else.
        /// The lock database row is used when present, otherwise the folder's lock list
        /// from the server. An entry whose lock is now held by the current user is dropped
        /// without notification; a folder whose lock list cannot be queried is skipped this pass.
        /// </summary>
        private void VerifyLockOwnerWhileLocked(long custID, WebDAVProxyCore.Data.SvcAPIUtil svcAPI)
        {
            try
            {
                if (WellaNoSystem.Instance.Customer != null && string.IsNullOrEmpty(userName))
                    userName = WellaNoSystem.Instance.Customer.Username;

                // Folder lock lists are cached for this pass only, so files in the same folder
                // cost a single query.
                var folderCache = new Dictionary<string, List<TALRORO.WindowsPhoneDataEntities.MOD.LockItemInfo>>(StringComparer.InvariantCultureIgnoreCase);
                var failedFolders = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase); // failed GetPathLockList: skip the whole folder this pass
                var stale = new List<LockByOtherInfo>();
                foreach (var info in lockByOtherDict.Values.ToList())
                {
                    if (info.IsUnlocked) continue;

                    var holder = ""; var at = DateTime.MinValue; var expAt = DateTime.MinValue;
                    // The lock database row is read first; its holder wins when it names one.
                    var findInfo = WebDAV.SQLiteClient.LockCloudFileDBHelper.Instance.GetCloudLockWithPath(info.FilePath, custID);
                    if (findInfo != null && !string.IsNullOrEmpty(findInfo.LockBy))
                    {
                        holder = findInfo.LockBy; at = findInfo.LockTime; expAt = findInfo.ExpirationTime;
                    }
                    else
                    {
                        var parentPath = WebDAVProxyCore.Util.Utility.GetParentPathNormalized(info.FilePath);
                        List<TALRORO.WindowsPhoneDataEntities.MOD.LockItemInfo> folderLocks = null;
                        if (!folderCache.TryGetValue(parentPath, out folderLocks))
                        {
                            // A folder whose query already failed in this pass is not queried
                            // again; its files keep their current locker until a later pass.
                            if (failedFolders.Contains(parentPath)) continue; // retry next pass
                            var liFolder = svcAPI.APIGetLockPathList(parentPath, false);
                            if (liFolder.Result && liFolder.ObjValue != null) { folderLocks = liFolder.ObjValue; folderCache.Add(parentPath, folderLocks); }
                            else
                            {
                                // Cannot confirm anything right now (network/query failure):
                                // the next pass retries the folder.
                                failedFolders.Add(parentPath);
                                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Query folder lock list failed, skip owner verify this pass: {parentPath}, status={liFolder.status}");
                                continue;
                            }
                        }

                        LockItemInfo foundInfo = null;
                        foreach (var info2 in folderLocks)
                        {
                            if (string.Compare(info2.ObjPath, info.FilePath, true) == 0)
                            {
                                foundInfo = info2;
                                break;
                            }
                        }

                        // Example: entry \a.txt is locked by A. If the folder list shows B holding
                        // it, the entry is re-keyed to B. If \a.txt is missing from the list, the
                        // holder becomes the current user and the entry is dropped quietly below.
                        if (foundInfo != null)
                        {
                            if (!string.IsNullOrEmpty(foundInfo.ObjLockedBy))
                            {
                                holder = foundInfo.ObjLockedBy; at = foundInfo.ObjLockTime; expAt = foundInfo.ObjExpirationTime;
                            }
                        }
                        else if (!string.IsNullOrEmpty(userName))
                        {
                            // A file absent from its folder's lock list counts as held by the
                            // current user, which removes the entry without an unlock notice.
                            holder = userName;
                        }
                    }

                    // The holder differs from the recorded locker.
                    if (!string.IsNullOrEmpty(holder) && string.Compare(holder, info.LockBy, true) != 0)
                    {
                        // The current user now holds the lock: drop the stale entry and notify nobody.
                        if (!string.IsNullOrEmpty(userName) && string.Compare(holder, userName, true) == 0)
                        {
                            WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Lock owner changed to current user, drop stale lock-by-other entry: {info.FilePath}, was locked by {info.LockBy}");
                            // Dropped after the walk, together with its notification records.
                            stale.Add(info);
                        }
                        else
                        {
                            WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Lock owner changed: {info.FilePath}, {info.LockBy} -> {holder}");
                            // The key contains the locker, so a new locker needs a new key: the
                            // old key is removed and the same object added under the new one. Lock
                            // times change only when known.
                            var oldKey = GetLockByOtherKey(info.FilePath, info.LockBy);
                            info.LockBy = holder;
                            if (at != DateTime.MinValue) info.LockTime = at;
                            if (expAt != DateTime.MinValue) info.ExpirationTime = expAt;
                            var newKey = GetLockByOtherKey(info.FilePath, info.LockBy);
                            lockByOtherDict.TryRemove(oldKey, out var _);
                            lockByOtherDict.TryAdd(newKey, info);
                        }
                    }
                }
                foreach (var item in stale)
                {
                    var key = GetLockByOtherKey(item.FilePath, item.LockBy);
                    lockByOtherDict.TryRemove(key, out var _);
                    CleanNotifiedLockDictForFile(item.FilePath);
                }
            }
            catch (Exception ex)
            {
                WebDAVProxyCore.Util.LogUtil.LogError($"[Monitor] - VerifyLockOwnerWhileLocked error: {ex.Message} {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Answers from the local lock database only, with no server call.
        /// </summary>
        public bool HasFileBeenLockedBySomeoneElse(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;

            long custID = 0;
            // custID starts at 0, so the current customer is always used; with no customer the
            // result is false.
            if (custID <= 0 && WellaNoSystem.Instance.Customer != null)
                custID = WellaNoSystem.Instance.Customer.CustomerID;
            if (WellaNoSystem.Instance.Customer != null && string.IsNullOrEmpty(userName)) userName = WellaNoSystem.Instance.Customer.Username;
            if (custID <= 0)
            {
                WebDAVProxyCore.Util.LogUtil.LogInfo("[Monitor] - HasFileBeenLockedBySomeoneElse customerID is 0");
                return false;
            }

            var findInfo = WebDAV.SQLiteClient.LockCloudFileDBHelper.Instance.GetLockListWithPath(path, custID);
            if (findInfo != null)
            {
                // True only when both user and locker names are known and differ; a row without a
                // locker name is logged and treated as not locked.
                if (!string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(findInfo.LockBy))
                {
                    if (string.Compare(userName, findInfo.LockBy, true) == 0)
                    {
                        return false;
                    }
                    else
                    {
                        WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - HasFileBeenLockedBySomeoneElse, the file {path} has been locked by {findInfo.LockBy}, exp={findInfo.ExpirationTime}, lock-time={findInfo.LockTime}, {userName}");
                        return true;
                    }
                }
                else
                {
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - HasFileBeenLockedBySomeoneElse, failed to check using {userName} when checking if file {path} was locked");
                }
            }
            else
            {
                // The row for path plus ".part" is consulted only when the path itself has no row,
                // and the same rules apply.
                findInfo = WebDAV.SQLiteClient.LockCloudFileDBHelper.Instance.GetLockListWithPath(path + ".part", custID);
                if (findInfo != null)
                {
                    if (!string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(findInfo.LockBy))
                    {
                        if (string.Compare(userName, findInfo.LockBy, true) == 0)
                        {
                            return false;
                        }
                        else
                        {
                            WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - HasFileBeenLockedBySomeoneElse, the file {path}.part has been locked by {findInfo.LockBy}, exp={findInfo.ExpirationTime}, lock-time={findInfo.LockTime}, {userName}");
                            return true;
                        }
                    }
                    else
                    {
                        WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - HasFileBeenLockedBySomeoneElse, failed to check using {userName} when checking if file {path} was locked");
                    }
                }
            }
            return false;
        }

        /// <summary>Forget every shown-lock record that concerns this file (any
        /// locker). Keys are "&lt;pid&gt;|&lt;path&gt;".</summary>
        private void CleanNotifiedLockDictForFile(string filePath)
        {
            // Each key is split at its first '|', and the rest is compared with filePath ignoring
            // case, so records for every process and locker of the file are removed.
            var stale = new List<string>();
            foreach (var key in notifiedLockDict.Keys)
            {
                var sep = key.IndexOf('|');
                if (sep >= 0 && string.Compare(key.Substring(sep + 1), filePath, StringComparison.OrdinalIgnoreCase) == 0)
                    stale.Add(key);
            }
            foreach (var key in stale)
            {
                notifiedLockDict.TryRemove(key, out var _);
            }
        }

        /// <summary>
        /// Remove the lock information that has been unlocked.
        /// </summary>
        private void RemoveUnlockByOther()
        {
            // Entries marked unlocked by RefrehLockList or CheckFileUnlockedByOther are announced,
            // removed together with their notification records, then dropped from LockManager.
            var removedFilePath = new List<LockByOtherInfo>();
            foreach (var item in lockByOtherDict.Values.ToList())
            {
                if (item.IsUnlocked)
                {
                    var body = $"The file \"{Path.GetFileName(item.FilePath)}\" has been unlocked by {item.LockBy}.";
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"{body ?? ""}");

                    string sLabel = @"File Path:|File Owner:|Locked by:|Lock Time:|Expiration Time:";
                    var sDetail = $"{item.FilePath}|{item.FileOwner}|{item.LockBy}|{item.LockTime.ToString()}|{item.ExpirationTime.ToString()}";
                    string contentTitle = item.FilePath + "|" + item.MappedCloudPath;
                    bool bPopupDlg = true;
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - FileLockingMnager show unlock notification path:{item.FilePath}, ProcessID:{item.CurrentProcessID.ToString()}, ParentProcessName:{item.ParentProcessName}, ProcessCommandLine:{item.ProcessCommandLine}, IsWriteIntent:{item.IsWriteIntent}");
                    // Refreshes the local database row from the server before the notice goes out.
                    UpdateCloudInfoAfterOtherUnlock(item.FilePath);
                    // Process details stored when the lock was first seen travel with the unlock
                    // notice.
                    SendNotification(DataContract.Command.TransferAction.UnLock, body, sLabel, sDetail, contentTitle, bPopupDlg, item.CurrentProcessID, item.ProcessName, item.ProcessCommandLine, item.ParentProcessName, item.IsWriteIntent);//Unlock notification

                    removedFilePath.Add(item);
                }
            }

            foreach (var item in removedFilePath)
            {
                var key = GetLockByOtherKey(item.FilePath, item.LockBy);
                lockByOtherDict.TryRemove(key, out var _);
                CleanNotifiedLockDictForFile(item.FilePath);
            }

            try
            {
                // Remove the file from the lock manager
                if (removedFilePath.Count() > 0)
                {
                    // LockManager entries are removed only when a customer is present; without one
                    // they remain.
                    long custID = 0;
                    if (WellaNoSystem.Instance.Customer != null)
                    {
                        custID = WellaNoSystem.Instance.Customer.CustomerID;
                        var lockMgr = new WebDAVProxyCore.Util.LockManager(custID);
                        foreach (var removedItem in removedFilePath)
                        {
                            WebDAVProxyCore.Util.LogUtil.LogInfo("[Monitor] - FileLockingManger--remove file from lock manager:" + removedItem.FilePath);
                            lockMgr.Remove(removedItem.FilePath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WebDAVProxyCore.Util.LogUtil.LogError("[Monitor] - Failed to remove file from lock manager" + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Processing UI notification，Close the files locked by the 
        /// </summary>
        /// <param name="strCMD"></param>
        private void ReceiveLockedFileIsClosedNotification(string strCMD)
        {
            try
            {
                if (!string.IsNullOrEmpty(strCMD))
                {
                    // The format is a process ID followed by '|'-separated paths. A non-numeric
                    // first value makes long.Parse throw, and the catch ignores the whole command.
                    var temps = strCMD.Split('|').ToList();
                    //The first value is the process ID
                    var currentPID = long.Parse(temps[0]);
                    //Determine which process has been locked.
                    foreach (var lockInfo in processLockInfoDict.Values)
                    {
                        //The locked file belongs to the process of the notification.
                        if (lockInfo.IsLocked && lockInfo.ProcessID == currentPID)
                        {
                            var processNames = lockInfo.ProcessName;//Determine the name of the file lock process.
                            // The activator adobe check comes first, so an activator office file
                            // type held by such a process is handled the adobe way.
                            if (IsActivatorAdobeProcess(processNames))//If the process is Adobe-related, then handle it in a special way.
                            {
                                ReceiveAdobeLockedFileIsClosedNotification(strCMD, lockInfo);
                            }
                            else if (IsActivatorOfficeFileType(FileSystemUtil.GetFileExtension(lockInfo.ServerPath)))//Otherwise, if it is a Microsoft Office file type.
                            {
                                ReceiveOfficeLockedFileIsClosedNotification(strCMD, lockInfo);//Handle the type of Microsoft Office file types in a special way.
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                WebDAVProxyCore.Util.LogUtil.LogError(exp.Message + ", " + exp.StackTrace);
            }
        }

        /// <summary>
        /// Processing Adobe, UI notification，Close the files locked by the 
        /// </summary>
        /// <param name="strCMD"></param>
        private void ReceiveAdobeLockedFileIsClosedNotification(string strCMD, LockInfo item)
        {
            try
            {
                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Receive Adobe locked file closed notification from the UI:{strCMD}");

                if (!string.IsNullOrEmpty(strCMD))
                {
                    var temps = strCMD.Split('|').ToList();

                    var bIsCandidateFile = false;
                    // Paths from index 1 list files the process still has open. A "0" ends the
                    // scan; if the entry's path was not found before it, the file counts as
                    // closed. Example: "42|\a.x" keeps \a.x open, and "42|0" marks it closed.
                    for (int i = 1; i < temps.Count; i++)
                    {
                        var filePath = temps[i];
                        if (!string.IsNullOrEmpty(filePath) && string.Compare(filePath, "0", true) == 0)
                        {
                            break;
                        }
                        else if (!string.IsNullOrEmpty(filePath) && string.Compare(item.ServerPath, filePath, true) == 0)
                        {
                            bIsCandidateFile = true;
                            break;
                        }
                    }

                    // File has been closed.
                    if (!bIsCandidateFile)
                    {
                        WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - {item.ServerPath} can now be unlocked.");
                        // Only the flag is set; the next pass releases the lock.
                        item.IsLockerFileClosed = true;
                    }
                }
            }
            catch (Exception exp)
            {
                WebDAVProxyCore.Util.LogUtil.LogError(exp.Message + ", " + exp.StackTrace);
            }
        }

        /// <summary>
        /// Processing Normal office, UI notification，Close the files locked by the 
        /// </summary>
        /// <param name="strCMD"></param>
        private void ReceiveOfficeLockedFileIsClosedNotification(string strCMD, LockInfo item)
        {
            try
            {
                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Receive Office locked file closed notification from the UI:{strCMD}");

                if (!string.IsNullOrEmpty(strCMD))
                {
                    var temps = strCMD.Split('|').ToList();

                    var bIsCandidateFile = false;
                    // Here the listed paths are the closed ones: a listed path marks the entry
                    // closed and an unlisted one stays open. Example: "42|\b.y" marks \b.y closed.
                    for (int i = 1; i < temps.Count; i++)
                    {
                        var filePath = temps[i];
                        if (!string.IsNullOrEmpty(filePath) && string.Compare(item.ServerPath, filePath, true) == 0)
                        {
                            bIsCandidateFile = true;
                            break;
                        }
                    }

                    // File has been closed.
                    if (bIsCandidateFile)
                    {
                        WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - {item.ServerPath} can now be unlocked.");
                        item.IsLockerFileClosed = true;
                    }
                }
            }
            catch (Exception exp)
            {
                WebDAVProxyCore.Util.LogUtil.LogError(exp.Message + ", " + exp.StackTrace);
            }
        }

        /// <summary>
        /// Whether the path is in the lock list and locked by another user.
        /// </summary>
        /// <param name="lockList"></param>
        /// <param name="parentPath"></param>
        /// <param name="checkPath"></param>
        /// <returns></returns>
        private bool IsExistInLockList(List<LockItemInfo> lockList, String parentPath, string checkPath)
        {
            // Each path is rebuilt from parentPath and ObjName, and a match counts only when the
            // locker is not the current user.
            foreach (var item in lockList)
            {
                string path = Path.Combine(parentPath, item.ObjName);
                if (string.Compare(path, checkPath, true) == 0 && string.Compare(item.ObjLockedBy, userName, true) != 0)
                {
                    return true;
                }
            }
            return false;
        }
        private bool IsExistInLockByOtherList(LockInfo checkInfo)
        {
            if (checkInfo == null) return false;
            foreach (var lockByOherInfo in lockByOtherDict.Values)
            {
                // All three must match: process ID, path ignoring case and process name ignoring
                // case, so another process on the same file does not match.
                if (lockByOherInfo.CurrentProcessID == checkInfo.ProcessID &&
                    string.Compare(lockByOherInfo.FilePath, checkInfo.ServerPath, true) == 0 &&
                    string.Compare(lockByOherInfo.ProcessName, checkInfo.ProcessName, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Compares the lock-by-other entries in parentPath with that folder's lock list;
        /// bEmptyList means the folder has no locks.
        /// </summary>
        private void CheckFileUnlockedByOther(List<LockItemInfo> lockList, String parentPath, bool bEmptyList = false)
        {
            foreach (var item in lockByOtherDict.Values)
            {
                var pPath = WebDAVProxyCore.Util.Utility.GetParentPathNormalized(item.FilePath);
                if (string.Compare(pPath, parentPath, true) == 0)
                {
                    // A release also needs RemoveItemByNotUploadingFile to agree. An entry still
                    // in the list resets VerifyFileIfExistCount, which restarts its five-minute
                    // window at the next miss.
                    if (bEmptyList && RemoveItemByNotUploadingFile(item))
                    {
                        item.IsUnlocked = true;
                    }
                    else if (!IsExistInLockList(lockList, parentPath, item.FilePath) && RemoveItemByNotUploadingFile(item))
                    {
                        item.IsUnlocked = true;
                    }
                    else if (IsExistInLockList(lockList, parentPath, item.FilePath))
                    {
                        item.VerifyFileIfExistCount = 0;
                    }
                }
            }
        }

        /// <summary>
        /// The file lock was released by another user to ensure whether the file was uploaded to the cloud again.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private bool RemoveItemByNotUploadingFile(LockByOtherInfo item)
        {
            // A null item counts as removable.
            if (item == null) return true;

            var custID = 0L;
            if (WellaNoSystem.Instance.Customer != null)
            {
                custID = WellaNoSystem.Instance.Customer.CustomerID;
            }

            // The first call starts both timers: the 30-second check interval and the five-minute
            // expiry.
            if (item.VerifyFileIfExistCount == 0)
            {
                item.VerifyFileIfExistTimeSpan = DateTime.Now;
                item.VerifyFileIfExistCount = 1;
                item.ExpiredRecordTime = DateTime.Now;
            }

            // If the upload fails, the notification record will automatically expire within 5 minutes.
            var t1 = DateTime.Now - item.ExpiredRecordTime;
            // Example: first seen at 12:00; from just after 12:05 the entry is released without a
            // notice, whatever the server says.
            if (t1.TotalMinutes > 5)
            {
                item.SendNotificationToUI = false;
                WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Delete item without uploaded file: {item.FilePath}");
                return true;
            }

            // Cycle: Beyond 30 seconds (LockByOtherInfo average checked for locks on the UI side every 15 seconds, this time duration needs to be longer than the lock detection time interval on the UI side.)
            var timeSpan = DateTime.Now - item.VerifyFileIfExistTimeSpan;
            // Server detail is fetched at most every 30 seconds, and Math.Abs lets a clock set
            // backwards trigger it as well. It also requires fileDBUtil and a customer.
            if (fileDBUtil != null && custID > 0 && Math.Abs(timeSpan.TotalSeconds) >= 30)
            {
                var svcAPI = new WebDAVProxyCore.Data.SvcAPIUtil(custID);
                var existRet = svcAPI.APIGetFileDetailSync(item.FilePath);
                if (existRet != null && existRet.Result && existRet.ObjValue != null)
                {
                    // The modify time is compared to the second with the one stored when the lock
                    // was recorded. A change means the other user is still saving, so the entry
                    // waits; no change means the file is complete.
                    if (WebDAVProxyCore.Util.Utility.CompareTimeIgnoreMilliseconds(existRet.ObjValue.ModifyTime, item.FileLastEditTime) != 0)
                    {
                        WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - The locked file is being edited by others: {item.FilePath}");
                        item.FileLastEditTime = existRet.ObjValue.ModifyTime;
                        item.VerifyFileIfExistTimeSpan = DateTime.Now;
                        return false;
                    }
                    else
                    {
                        // The file is uploaded in its entirety and the lock is still in place.
                        WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - The locked file does exist in cloud: {item.FilePath}");
                        return true;
                    }
                }
                else
                {
                    // No server detail: the 30-second timer restarts and the entry is kept.
                    item.VerifyFileIfExistTimeSpan = DateTime.Now;
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - The Locked file is being uploaded from local: {item.FilePath}, {existRet.status}");
                }
            }

            return false;
        }

        /// <summary>
        /// Key of the lock-by-other dictionary.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="lockedBy"></param>
        /// <returns></returns>
        private string GetLockByOtherKey(string filePath, string lockedBy)
        {
            // Example: "\a.txt|A"; one file can have entries for several lockers.
            return $"{filePath}|{lockedBy}";
        }

        private void AddLockByOther(LockByOtherInfo info)
        {
            var key = GetLockByOtherKey(info.FilePath, info.LockBy); // The same file may be locked by different users.
            // The first record for a path and locker wins; later reports are ignored entirely,
            // including their process details.
            if (lockByOtherDict.ContainsKey(key)) return;

            // Obtain the server-side modification timestamp
            DateTime? serverModifyTime = null;
            // Stores the file's modify time from the local database as the baseline
            // RemoveItemByNotUploadingFile compares against.
            if (fileDBUtil != null)
            {
                var modifyTimeResult = fileDBUtil.GetObjItemByPathSync(info.FilePath);
                if (modifyTimeResult.Result && modifyTimeResult.ObjValue != null)
                {
                    serverModifyTime = modifyTimeResult.ObjValue.ModifyTime;
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - File time modified by others: {info.FilePath}, {serverModifyTime}");
                }
                else
                {
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Failed to get the file modification time of others: {info.FilePath}");
                }
            }

            // If the time stamp is obtained successfully, set it to fileModifiedTime
            if (serverModifyTime.HasValue)
            {
                info.FileLastEditTime = serverModifyTime.Value;
            }

            info.IsNotify = true;
            // With NotifyTime five seconds ahead, AllowToNotify returns false for this path during
            // the next five seconds.
            info.NotifyTime = DateTime.Now.AddSeconds(5);

            lockByOtherDict.TryAdd(key, info);
        }

        private void UpdateCloudInfoAfterOtherUnlock(string path)
        {
            // If the file is unlocked by someone and the lock time is updated, but Explorer is not refreshed, 
            // the "FileLastEditTime" will not be updated, so the "Update Cloud File Information Manually" function 
            // is called to force the update.
            WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Update file information after someone else unlocks the file: {path}");

            long custID = 0;
            if (WellaNoSystem.Instance.Customer != null)
            {
                custID = WellaNoSystem.Instance.Customer.CustomerID;
            }

            // Needs the local database and a customer; otherwise nothing is updated.
            if (fileDBUtil != null && custID > 0)
            {
                //modifyTime
                var findDB = fileDBUtil.GetObjItemByPathSync(path);

                var svcAPI = new WebDAVProxyCore.Data.SvcAPIUtil(custID);
                var findRet = svcAPI.APIGetFileDetailSync(path);
                if (findRet != null && findRet.Result && findRet.ObjValue != null)
                {
                    var findObjItem = findRet.ObjValue;
                    findObjItem.RefTime = DateTime.Now; // Set the reference time field as the current time.
                    // The local row serves as the old value when one exists; otherwise the server
                    // item serves as both old and new.
                    fileDBUtil.UpdateObjItem((findDB != null && findDB.ObjValue != null) ? findDB.ObjValue : findObjItem, findObjItem, null);
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Cloud file information updated successfully: {findRet.status}");
                }
                else if (findRet != null)
                {
                    WebDAVProxyCore.Util.LogUtil.LogInfo($"[Monitor] - Cloud file information update failed: {findRet.status}");
                }
            }
        }

        private bool AllowToNotify(string path)
        {
            // Only the first entry found for the path counts, whichever locker it names; no entry
            // means notify.
            foreach (var item in lockByOtherDict.Values)
            {
                if (string.Compare(path, item.FilePath, true) == 0)
                {
                    // Locking the entry stops two threads from both passing the five-second check.
                    lock (item)
                    {
                        if (item.IsNotify)
                        {
                            // Example: with NotifyTime at 12:00:05, a call at 12:00:03 returns
                            // false, and one at 12:00:06 returns true and moves NotifyTime to
                            // 12:00:11.
                            if (DateTime.Compare(DateTime.Now, item.NotifyTime) > 0)
                            {
                                item.NotifyTime = DateTime.Now.AddSeconds(5);
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            item.NotifyTime = DateTime.Now.AddSeconds(5);
                            item.IsNotify = true;
                            return true;
                        }
                    }
                }
            }
            return true;
        }
    }
}
