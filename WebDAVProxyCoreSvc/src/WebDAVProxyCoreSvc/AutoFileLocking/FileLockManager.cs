/*
 * Turns file-handle opens and closes reported by the Dokan drive into delayed cloud lock and
 * unlock calls for one mapped cloud drive. AddFileLock and UnlockFile record or remove the handle
 * in _openInstances and queue a DelayedSignal; EnqueueSignal merges, cancels or defers signals
 * under _signalLock and starts a single background worker that fires each signal once its due time
 * passes. FireSignal calls the cloud API through SvcAPIUtil, retries with growing delays, keeps
 * per-handle lock records in _lockedFiles, writes the local lock database and sends icon refreshes
 * and notifications. The public checks read _openInstances, MigratePath moves a handle's state
 * after a rename, and Shutdown bumps the epoch so signals stamped before it are dropped.
 */
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.Common.DokanFileEvent;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using WebDAV.SQLiteClient;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.Notify;
using WebDAVProxyCore.Util;
using DokanNet;
using DataContract.Command;
using FileAccess = DokanNet.FileAccess;

namespace WebDAVProxyCoreSvc.AutoFileLocking
{
    /// <summary>
    /// The cloud lock/unlock decision and delayed execution (delays are kept by design).
    /// </summary>
    public sealed class FileLockManager
    {
        /// <summary>
        /// Pairing window for EnqueueSignal: a lock and an unlock of the same OpenId created less
        /// than 1000 ms apart cancel each other when neither is a retry.
        /// </summary>
        private const int SignalDelayMs = 1 * 1000; 
        /// <summary>
        /// Retry budget for a cloud lock, counted in DelayedSignal.Attempt; with the 3 s step the
        /// retries come 3, 6 and 9 seconds after each failure, 18 s in all.
        /// </summary>
        private const int MaxLockRetryAttempts = 3;
        /// <summary>
        /// Retry budget for a cloud unlock; the eight delays are 3, 6, ... 24 seconds, so an unlock
        /// can keep retrying for 108 s of waiting before giving up.
        /// </summary>
        private const int MaxUnlockRetryAttempts = 8;
        /// <summary>
        /// Minutes passed as the lock duration to the cloud lock call; unlock calls pass 0.
        /// </summary>
        private const int LockDurationMinutes = 30;
        /// <summary>
        /// Seconds used when an unlock is pushed back, both for a live sibling handle in FireSignal
        /// and for a fresh lock on the path in EnqueueSignal.
        /// </summary>
        private const int MaxDelayUnlockTimeSpan = 3; //3 secs
        private const int retryTimeSpanMs = 3 * 1000; // first retry 3s, then 6s, then 9s
        /// <summary>
        /// Bits that IsOpenPermitted treats as read, write and delete access when applying the
        /// share rule to a request and to each live handle.
        /// </summary>
        private const DokanNet.FileAccess ReadAccessMask = FileAccess.GenericRead | FileAccess.ReadData;
        private const DokanNet.FileAccess WriteAccessMask = FileAccess.GenericWrite | FileAccess.WriteData | FileAccess.AppendData;
        private const DokanNet.FileAccess DeleteAccessMask = FileAccess.Delete;

        // the worker runs until Shutdown; enqueue starts it when it is not running.
        private volatile bool _workerRunning;
        /// <summary>
        /// Set by Shutdown to end the inner worker loop; StartWorker clears it again when a new
        /// worker is started.
        /// </summary>
        private volatile bool _workerStop;
        /// <summary>
        /// How long the worker sleeps when nothing is due, so a new signal waits at most about 100
        /// ms past its due time.
        /// </summary>
        private const int WorkerPollMs = 100;
        // bumped by Shutdown, signals of an older epoch are dropped
        private int _epoch;
        /// <summary>
        /// The mapped cloud path of this drive; it goes into queue items, notifications,
        /// lock-by-other events and the Shutdown cleanup of local lock rows.
        /// </summary>
        string path;   //the cloud drive mapped path
        private string _winSSID;   //the winSSID of the cloud drive mapped path
        private long _customerID;    //the customerID of the current login user
        /// <summary>
        /// Limit on how many times an unlock waits for busy queue rows; for example with 5 the
        /// sixth busy check unlocks anyway, while 0 keeps deferring every 3 s for as long as the
        /// queue stays busy.
        /// </summary>
        private readonly int _maxQueueBusyRechecks;        // 0 = forever             

        /// <summary>
        /// One entry per live handle keyed by OpenId; AddFileLock adds, UnlockFile and Shutdown
        /// remove, and every path query scans all values.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, OpenInstance> _openInstances = new ConcurrentDictionary<Guid, OpenInstance>();  //a file that may as well been opened multiple times by other process
        /// <summary>
        /// Pending signals in no particular order; the worker scans for the earliest DueAtUtc, and
        /// every access goes through LockSignals so _signalLock is held.
        /// </summary>
        private readonly List<DelayedSignal> _signals = new List<DelayedSignal>();   //the signals waiting to be executed
        private readonly object _signalLock = new object();
        /// <summary>
        /// Path (case-insensitive) to the handles whose cloud lock was recorded; each list is
        /// guarded by locking the list itself, and an entry is dropped once its list empties.
        /// </summary>
        private ConcurrentDictionary<string, List<FileLockProcessInfo>> _lockedFiles = new ConcurrentDictionary<string, List<FileLockProcessInfo>>(StringComparer.OrdinalIgnoreCase);  //record the locked file of each process
        /// <summary>
        /// Process names compared case-insensitively with the handle's process name plus ".exe"; a
        /// match suppresses the locked-by-other event after a lock attempt.
        /// </summary>
        private List<string> _filterPreviewList = new List<string>();   //the process list that do not check the locked file

        private enum SignalKind { CloudLock, CloudUnlock }

        //the info that is waiting to execute the cloud lock or unlock
        private sealed class DelayedSignal
        {
            /// <summary>
            /// Whether the worker will call the cloud lock or the cloud unlock for this signal.
            /// </summary>
            public SignalKind Kind;
            public Guid OpenId;
            public string NormalizedPath;  // locked path at the time
            public int PathHash;            // NormalizedPath.GetHashCode(), path-comparison key
            public int ProcessId;
            public string ProcessName;
            public string LocalPath;
            public long CustomerId;
            public string WindowSsid;
            public string MappedCloudPath;
            public DateTime CreateTimeUtc;  // for the 1s pairing window
            public DateTime DueAtUtc;
            public int Epoch;               // dropped when stale (cancellation)
            public int Attempt;             // 0 = initial signal, 1+ = retry
            /// <summary>
            /// Number of times this unlock was pushed back because another handle on the path was
            /// still live; it only drives how often that wait is logged.
            /// </summary>
            public int SiblingRecheck;
            public int QueueBusyRecheck;   // how many times the unlock waited for queue (PUT/MOVE) rows
        }

        private sealed class OpenInstance
        {
            public Guid OpenId;
            public string NormalizedPath;    // mutable, updated on rename
            public int ProcessId;
            public string ProcessName;
            public long CustomerId;
            public string WindowSsid;
            public string MappedCloudPath;
            public int CloseFlag;
            // the open's access, share, mode and options, for IsOpenPermitted
            public FileAccess access;
            public FileShare share;
            public FileMode mode;
            public FileOptions options;
        }

        //the handle that recorded a cloud lock of a path
        private sealed class FileLockProcessInfo
        {
            /// <summary>
            /// The path under which this record sits in _lockedFiles, kept as it was when recorded.
            /// </summary>
            public string LockPath;
            public Guid OpenId;
            public int ProcessId;

            public FileLockProcessInfo(string lockPath, Guid openId, int processId)
            {
                LockPath = lockPath;
                OpenId = openId;
                ProcessId = processId;
            }
        }


        /// <summary>
        /// Stores the drive context used by every queue item and database call; the preview filter
        /// list is kept as the given reference, not copied.
        /// </summary>
        public FileLockManager(string mapPath, string winSSID, long customerID, List<string> filterPreviewList, int maxQueueBusyRechecks = 0)
        {
            this.path = mapPath;
            this._winSSID = winSSID;
            this._customerID = customerID;
            this._filterPreviewList = filterPreviewList;
            this._maxQueueBusyRechecks = maxQueueBusyRechecks;
        }

        #region public member functions

        /// <summary>
        /// Track an open handle. The first handle on a path starts (delayed) cloud lock.
        /// Nothing reaches the cloud until delay passes w/o other opens.
        /// </summary>
        public void AddFileLock(Guid openId, string normalizedPath, int processId, string processName, string localPath, long customerId, string windowSsid, string mappedCloudPath, FileAccess access = 0, FileShare share = FileShare.Read, FileMode mode = FileMode.Open, FileOptions options = FileOptions.None)
        {
            // Guid.Empty is the "no handle" value in this class; such opens are neither tracked
            // nor locked.
            if (openId == Guid.Empty) return;

            // The indexer replaces any instance already stored under the same OpenId, so reporting
            // an open twice keeps only the latest access and share values.
            _openInstances[openId] = new OpenInstance
            {
                OpenId = openId,
                NormalizedPath = normalizedPath ?? string.Empty,
                ProcessId = processId,
                ProcessName = processName,
                CustomerId = customerId,
                WindowSsid = windowSsid,
                MappedCloudPath = mappedCloudPath,
                access = access,
                share = share,
                mode = mode,
                options = options,
                CloseFlag = 0
            };

            // The lock is due 500 ms after the open, so a close that arrives sooner can cancel it
            // in EnqueueSignal before any cloud call is made.
            DelayedSignal sig = new DelayedSignal
            {
                Kind = SignalKind.CloudLock,
                OpenId = openId,
                NormalizedPath = normalizedPath ?? string.Empty,
                ProcessId = processId,
                ProcessName = processName,
                LocalPath = localPath,
                CustomerId = customerId,
                WindowSsid = windowSsid,
                MappedCloudPath = mappedCloudPath,
                DueAtUtc = DateTime.UtcNow.AddMilliseconds(500)
            };

            // EnqueueSignal may drop this signal, cancel it against a pending unlock of the same
            // OpenId, or defer an unlock of the same path.
            EnqueueSignal(sig);
            LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - AddFileLock:{openId}, {normalizedPath}, {processId}, {processName}");
        }

        /// <summary>
        /// Hands a LOCK command for the drive's own WinSSID and customer to the shared upload queue
        /// instead of calling the cloud directly; the OpenID travels with the item.
        /// </summary>
        private void AddLockToQueueThread(string filePath, Guid openId)
        {
            // The queued lock asks for 300 seconds, unlike the direct cloud call, which asks for
            // LockDurationMinutes.
            WebDAVProxyCore.CommandHandler.Entity.LockInfo lockInfo = new WebDAVProxyCore.CommandHandler.Entity.LockInfo()
            {
                LockType = "W",
                ExpirationInSecond = 300
            };
            QueueItem item = new QueueItem()
            {
                WinSSID = _winSSID,
                Command = "LOCK",
                CreateTime = DateTime.Now,
                ModifyTime = DateTime.Now,
                CloudPath = filePath,
                MappedCloudPath = path,
                Size = 0,
                CurrentUserID = _customerID,
                PathID = filePath.ToLower().GetHashCode(),
                Status = 0,
                ObjType = 1,
                Parameters = lockInfo,
                OpenID = openId,
            };

            QueueThread.Singleton.Enqueue(item);
            LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - AddLockQueue:{openId}, {filePath}");
        }

        /// <summary>
        /// Queues an UNLOCK command for the path and OpenID on the shared queue, the counterpart of
        /// AddLockToQueueThread.
        /// </summary>
        private void AddUnLockToQueueThread(string filePath, Guid openId)
        {
            QueueItem item = new QueueItem()
            {
                WinSSID = _winSSID,
                Command = "UNLOCK",
                CreateTime = DateTime.Now,
                ModifyTime = DateTime.Now,
                MappedCloudPath = path,
                CloudPath = filePath,
                Size = 0,
                CurrentUserID = _customerID,
                PathID = filePath.ToLower().GetHashCode(),
                Status = 0,
                ObjType = 1,
                OpenID = openId,
            };
            QueueThread.Singleton.Enqueue(item);
            LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - AddUnlockQueue:{openId}, {filePath}");
        }

        /// <summary>
        /// Called when a handle's close counter hits zero. Removes the instance and
        /// agenda (delayed) cloud unlock (cancels a pending lock instead, when possible).
        /// </summary>
        public void UnlockFile(Guid openId)
        {
            // Guid.Empty was never tracked, so there is nothing to unlock.
            if (openId == Guid.Empty) return;

            OpenInstance inst;
            // Removing the instance first matters: FireSignal later looks for sibling handles on
            // the path, and this handle must no longer count as one.
            if (!_openInstances.TryRemove(openId, out inst)) return; //this file has no lock

            LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - UnlockFile:{openId}, {inst.NormalizedPath}, {inst.ProcessId}, {inst.ProcessName}");

            // The unlock is due 3 s later; a reopen of the path within that time can defer it
            // again, and a lock of the same OpenId created less than 1 s earlier cancels it
            // outright.
            EnqueueSignal(new DelayedSignal
            {
                Kind = SignalKind.CloudUnlock,
                OpenId = openId,
                NormalizedPath = inst.NormalizedPath,
                ProcessId = inst.ProcessId,
                CustomerId = inst.CustomerId,
                WindowSsid = inst.WindowSsid,
                MappedCloudPath = inst.MappedCloudPath,
                DueAtUtc = DateTime.UtcNow.AddSeconds(3)  
            });
        }

        #endregion

        #region the signal entrance

        /// <summary>
        /// Runs the action on the signal list while holding _signalLock, the only way this class
        /// touches _signals.
        /// </summary>
        private void LockSignals(Action<List<DelayedSignal>> action)
        {
            lock (_signalLock) action(this._signals);
        }
        /// <summary>
        /// Same as the action overload, but returns a value computed under the lock.
        /// </summary>
        private T LockSignals<T>(Func<List<DelayedSignal>, T> query)
        {
            lock (_signalLock) return query(this._signals);
        }

        /// <summary>
        /// Starts the worker thread unless one is running; the flag is checked once without the
        /// lock and again under _signalLock so two enqueues cannot start two threads.
        /// </summary>
        private void StartWorker()
        {
            if (_workerRunning) return;
            lock (_signalLock)
            {
                if (_workerRunning) return;
                _workerRunning = true;
                _workerStop = false;
            }
            // The outer loop exists so a stopping worker can take up again when a signal arrived
            // during teardown, instead of leaving it with no thread.
            var t = new Thread(() =>
            {
                while (true)
                {
                    // single worker per FileLockManager — it runs until Shutdown
                    while (!_workerStop)
                    {
                        try
                        {
                            // Picks the signal with the earliest due time by a linear scan and
                            // removes it only if it is already due; otherwise nothing is taken and
                            // the loop sleeps.
                            DelayedSignal sig = this.LockSignals(list =>
                            {
                                if (list.Count == 0) return null;
                                int soonestIdx = 0;
                                for (int i = 1; i < list.Count; i++)
                                    if (list[i].DueAtUtc < list[soonestIdx].DueAtUtc) soonestIdx = i;
                                if (list[soonestIdx].DueAtUtc > DateTime.UtcNow) return null;
                                var found = list[soonestIdx];
                                list.RemoveAt(soonestIdx);
                                return found;
                            });

                            if (sig != null)
                            {
                                // After firing it loops at once without sleeping, so several
                                // signals due together are drained back to back.
                                FireSignal(sig);
                                continue;
                            }
                            Thread.Sleep(WorkerPollMs);
                        }
                        catch (Exception ex)
                        {
                            // An exception here is logged and the loop goes on, so one bad signal
                            // does not stop later ones.
                            LogUtil.LogError("[FileLockManager] worker loop: " + ex.Message + ", " + ex.StackTrace);
                            Thread.Sleep(WorkerPollMs);
                        }
                    }

                    // Clearing _workerRunning and checking the list under the same lock as
                    // StartWorker closes the gap where an enqueue saw the worker as running and
                    // did not start a new one.
                    lock (_signalLock)
                    {
                        _workerRunning = false;
                        if (_signals.Count > 0)
                        {
                            // an enqueue added a signal while teardown was in flight
                            _workerRunning = true;
                            _workerStop = false;
                            continue;
                        }
                    }
                    // The thread ends only when it stopped with an empty signal list.
                    break;
                }
            })
            { IsBackground = true, Name = "FileLockManager" };
            t.Start();
        }

        /// <summary>
        /// Execute a due signal: the cloud lock or unlock, with retries, the local lock rows, icon refresh and notifications.
        /// </summary>
        private void FireSignal(DelayedSignal sig)
        {
            // A signal stamped before the last Shutdown is stale and is dropped here without any
            // cloud call.
            if (sig.Epoch != Volatile.Read(ref _epoch)) return;

            // With no customer id there is no account to call the cloud for, so the signal is
            // dropped, not retried.
            if (sig.CustomerId <= 0)
            {
                LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - skip cloud signal, no customerID:{sig.OpenId}, {sig.NormalizedPath}");
                return;
            }

            string lockPath = null;
            // A lock fires only while its handle is still open, and it uses the handle's current
            // path so a rename after the open is followed.
            if (sig.Kind == SignalKind.CloudLock)
            {
                OpenInstance inst;
                if (!_openInstances.TryGetValue(sig.OpenId, out inst) || string.IsNullOrEmpty(inst.NormalizedPath))
                {
                    LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - skip stale lock signal, handle closed:{sig.OpenId}, {sig.NormalizedPath}");
                    return;
                }
                lockPath = inst.NormalizedPath;   // the current path of the handle, follows renames
            }
            else
            {
                // Another live handle on the same path keeps the file in use, so this unlock is
                // not sent yet.
                OpenInstance sibling = FindLiveInstanceOfPath(sig.NormalizedPath);
                if (sibling != null)
                {
                    // Logs only on rechecks 0, 10, 20 and so on, that is about every 30 s, to keep
                    // a long wait from flooding the log.
                    if (sig.SiblingRecheck == 0 || sig.SiblingRecheck % 10 == 0)
                        LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - skip unlock, sibling handle alive:{sig.OpenId}, {sig.NormalizedPath}, {sig.ProcessId}, recheck:{sig.SiblingRecheck}");
                    // The closing handle's own lock record is dropped now, so HasOtherLockHolders
                    // later only sees handles that are still tracked.
                    RemoveLockedFile(sig.NormalizedPath, sig.OpenId);
                    sig.SiblingRecheck++;
                    // The recheck has no upper bound: the unlock keeps coming back every 3 s until
                    // the sibling handle closes or Shutdown makes it stale.
                    sig.DueAtUtc = DateTime.UtcNow.AddSeconds(MaxDelayUnlockTimeSpan);
                    EnqueueSignal(sig);
                    return;
                }
                // Queue rows still pending for the path can hold the unlock back; a true result
                // means the signal was re-queued.
                if (TryDeferUnlockForQueueBusy(sig)) return;
            }

            try
            {
                // One API helper per signal, built for the customer stamped on the signal.
                SvcAPIUtil svcAPI = new SvcAPIUtil(sig.CustomerId);
                if (sig.Kind == SignalKind.CloudLock)
                {
                    // If another handle already holds a recorded lock and the local lock DB still
                    // has an unexpired row, this handle joins that record instead of calling the
                    // cloud again.
                    if (IsLockedByProcess(lockPath, sig.ProcessId))
                    {
                        RecordLockedFile(lockPath, sig.OpenId, sig.ProcessId);
                        LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - skip lock, the file has been locked:{sig.OpenId}, {lockPath}, {sig.ProcessId}, join record");
                        return;
                    }

                    bool transportError;
                    // transportError is true when the API call threw, in which case result is null
                    // and must not be read.
                    FuncResult<LockItemInfo> result = TryCloudLockUnlock(svcAPI, sig, true, lockPath, out transportError);
                    // Retry when the call threw, or when it failed with a status that
                    // IsRetryableStatus does not list as final; the && binds tighter than ||.
                    if (transportError || !result.Result && IsRetryableStatus(result.status, true))
                    {
                        // A true return means the signal is back in the list with a later due time
                        // and this firing is done.
                        if (TryEnqueueRetry(sig, transportError ? "transport" : $"status:{result.status}")) return;
                        // With the budget spent after a thrown call there is no result to work
                        // with, so the lock is given up; a failed status instead continues below
                        // like any other result.
                        if (transportError)
                        {
                            LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - give up lock, file unprotected on cloud:{sig.OpenId}, {lockPath}, {sig.ProcessId}");
                            return;
                        }
                    }

                    LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - delaylock:{sig.OpenId}, {lockPath}, {sig.ProcessId}, result:{result.Result}, status:{result.status}, expires:{result.ObjValue?.ObjExpirationTime.ToString("MM/dd/yyyy HH:mm:ss")}");
                    // The handle is recorded in _lockedFiles whatever the result, so later opens
                    // on the path can join it through IsLockedByProcess.
                    RecordLockedFile(lockPath, sig.OpenId, sig.ProcessId);

                    // A failed lock with status 28 and lock details raises the locked-by-other
                    // event with the owner, locker and times taken from the result.
                    if (!result.Result && result.status == 28 && result.ObjValue != null)
                    {
                        LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - DeleteLocalLockRow:{sig.OpenId}, {lockPath}, {sig.ProcessId}, result:{result.Result}, status:{result.status}");
                        DokanFS.WindowsHelper.GetProcess(sig.ProcessId);
                        // The event is raised for every process except those in the preview filter
                        // list, matched by name plus ".exe".
                        if (!IsFilterPreviewProcess(sig.ProcessName + ".exe"))
                        {
                            DokanFileEvent.Instance.RaiseFileLockedByOther(lockPath, result.ObjValue.ObjOwner, result.ObjValue.ObjLockedBy, path, result.ObjValue.ObjLockTime, result.ObjValue.ObjExpirationTime, sig.ProcessId, sig.ProcessName, true, false);
                        }
                    }

                    // For status 27, 28 or success with lock details, the lock returned by the
                    // cloud is written to the local lock DB and the folder icon is refreshed.
                    if (result.status == 27 || result.status == 28 || result.Result)
                    {
                        if (result.ObjValue != null)
                        {
                            LockFileInfo item = new LockFileInfo();
                            item.CusID = sig.CustomerId;
                            item.LockOwner = result.ObjValue.ObjOwner;
                            item.LockBy = result.ObjValue.ObjLockedBy;
                            item.ServerPath = lockPath;
                            item.LockTime = result.ObjValue.ObjLockTime;
                            item.ExpirationTime = result.ObjValue.ObjExpirationTime;
                            // The parent path is stored with backslashes and lower case, and its
                            // stable hash becomes ParentID, matching MigrateLocalLockRow and
                            // InsertLocalLockRow.
                            string parentPath = Utility.GetParentPathNormalized(lockPath).Replace("/", "\\").ToLower();
                            item.ParentID = parentPath.ToLower().GetStableHashCode();
                            item.ParentPath = parentPath;
                            LockCloudFileDBHelper.Instance.Insert(item);
                            RefreshLockUnlockIcon(lockPath, "", _winSSID, false);
                        }
                    }

                    // Only a successful lock sends the user a "You locked" notification with the
                    // lock details.
                    if (result.Result && result.ObjValue != null)
                    {
                        LockInfo info = new LockInfo(lockPath, sig.ProcessName, sig.ProcessId, "");
                        info.MappedCloudPath = path;
                        info.FileOwner = result.ObjValue.ObjOwner;
                        info.LockBy = result.ObjValue.ObjLockedBy;
                        info.LockTime = result.ObjValue.ObjLockTime;
                        info.ExpirationTime = result.ObjValue.ObjExpirationTime;
                        SendLockUnlockOwneNotificaiton(info, true);
                    }
                }
                else
                {
                    // Drops every record this process holds on the path, not just this handle's,
                    // before deciding whether others still hold it.
                    RemoveLockedFilesForProcess(sig.NormalizedPath, sig.ProcessId);
                    // A record left by a different process means the cloud lock is still needed,
                    // so nothing is sent.
                    if (HasOtherLockHolders(sig.NormalizedPath))
                    {
                        LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - skip unlock, other lock holders:{sig.OpenId}, {sig.NormalizedPath}, {sig.ProcessId}");
                        return;
                    }

                    bool transportError;
                    FuncResult<LockItemInfo> result = TryCloudLockUnlock(svcAPI, sig, false, sig.NormalizedPath, out transportError);
                    // Same retry test as the lock path, but for an unlock status 31 is also final.
                    if (transportError || !result.Result && IsRetryableStatus(result.status, false))
                    {
                        if (TryEnqueueRetry(sig, transportError ? "transport" : $"status:{result.status}")) return;
                        if (transportError)
                        {
                            // Once the unlock retries are spent after a thrown call, the records
                            // are dropped and the cloud lock is left to expire on its own.
                            RemoveLockedFilesForProcess(sig.NormalizedPath, sig.ProcessId);
                            LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - give up unlock, cloud lock hangs until expiry:{sig.OpenId}, {sig.NormalizedPath}, {sig.ProcessId}");
                            return;
                        }
                    }

                    LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - delayUnlock:{sig.OpenId}, {sig.NormalizedPath}, {sig.ProcessId}, result:{result.Result}, status:{result.status}");
                    // Removed again because a lock of the same process may have recorded itself
                    // during the cloud call.
                    RemoveLockedFilesForProcess(sig.NormalizedPath, sig.ProcessId);

                    // Status 31 with lock details raises the locked-by-other event and stops here,
                    // so the local lock row and icon stay as they are.
                    if (result.status == 31 && result.ObjValue != null)
                    {
                        DokanFileEvent.Instance.RaiseFileLockedByOther(sig.NormalizedPath, result.ObjValue.ObjOwner, result.ObjValue.ObjLockedBy, path, result.ObjValue.ObjLockTime, result.ObjValue.ObjExpirationTime, sig.ProcessId, sig.ProcessName, true, false);
                        return;
                    }

                    // The notification takes its lock details from the local DB row, since it must
                    // be read before the row is deleted below.
                    if (result.Result && result.ObjValue != null)
                    {
                        LockFileInfo item = LockCloudFileDBHelper.Instance.GetLockListWithPath(sig.NormalizedPath, sig.CustomerId);
                        if (item != null)
                        {
                            LockInfo info = new LockInfo(sig.NormalizedPath, sig.ProcessName, sig.ProcessId, "");
                            info.MappedCloudPath = path;
                            info.FileOwner = item.LockOwner;
                            info.LockBy = item.LockBy;
                            info.LockTime = item.LockTime;
                            info.ExpirationTime = item.ExpirationTime;
                            SendLockUnlockOwneNotificaiton(info, false);
                        }
                    }

                    // A failing delete is logged only; the icon refresh still follows.
                    try
                    {
                        LockCloudFileDBHelper.Instance.DeleteCloudLockPath(sig.NormalizedPath, sig.CustomerId);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.LogError(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff") + " [FileLock] - DeleteCloudLockPath failed: " + ex.Message);
                    }
                    // Refreshes the parent folder so the lock overlay disappears.
                    RefreshLockUnlockIcon(sig.NormalizedPath, "", _winSSID, false);
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[FileLockManager] delayed cloud signal failed: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Case-insensitive match of the given name against each entry of the preview filter list.
        /// </summary>
        private bool IsFilterPreviewProcess(string processName)
        {
            foreach (string name in _filterPreviewList)
            {
                if (string.Compare(processName, name, true) == 0) return true;
            }
            return false;
        }

        //call the cloud lock/unlock API, a thrown call is reported as transport error
        private FuncResult<LockItemInfo> TryCloudLockUnlock(SvcAPIUtil svcAPI, DelayedSignal sig, bool isLock, string path, out bool transportError)
        {
            // transportError must be set on every path because it is an out parameter; it is only
            // set true when the API call throws.
            transportError = false;
            string action = isLock ? "lock" : "unlock";
            // Lock asks for LockDurationMinutes minutes, unlock passes 0.
            int duration = isLock ? LockDurationMinutes : 0;
            try
            {
                // The parameter path hides the field of the same name, so the call uses the path
                // passed in by FireSignal.
                return svcAPI.APIEditLockUnlockFileEx(action, path, "W", "E", duration, "", "", "true");
            }
            catch (Exception ex)
            {
                transportError = true;
                LogUtil.LogError($"[FileLockManager] cloud {action} call failed: {ex.Message}, {ex.StackTrace}");
                return null;
            }
        }

        /// <summary>
        /// For example status 29 on a lock returns false, so no retry; status 31 returns true for a
        /// lock but false for an unlock; any other failed status returns true.
        /// </summary>
        private static bool IsRetryableStatus(int status, bool bLock = true)
        {
            if (!bLock && status == 31) return false;
            return status != 27 && status != 28 && status != 29;
        }

        //schedule the signal again after attempt * 3s, until the retry budget is used up
        private bool TryEnqueueRetry(DelayedSignal sig, string reason)
        {
            // A signal from before Shutdown is not re-queued; this matters because EnqueueSignal
            // would stamp it with the current epoch and bring it back to life.
            if (sig.Epoch != Volatile.Read(ref _epoch)) return false;

            // Locks and unlocks have separate budgets, 3 and 8 retries.
            int maxAttempts = sig.Kind == SignalKind.CloudLock ? MaxLockRetryAttempts : MaxUnlockRetryAttempts;
            if (sig.Attempt >= maxAttempts)
            {
                LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - retry budget exhausted:{sig.OpenId}, {sig.NormalizedPath}, {sig.Kind}, attempts:{sig.Attempt}, reason:{reason}");
                return false;
            }

            sig.Attempt++;
            // The delay grows with the attempt: after the second failure Attempt becomes 2 and the
            // signal is due in 2 × 3000 = 6000 ms.
            sig.DueAtUtc = DateTime.UtcNow.AddMilliseconds(sig.Attempt * retryTimeSpanMs);
            LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - retry scheduled:{sig.OpenId}, {sig.NormalizedPath}, {sig.Kind}, attempt:{sig.Attempt}/{maxAttempts}, in:{sig.Attempt * retryTimeSpanMs}ms, reason:{reason}");
            EnqueueSignal(sig);
            return true;
        }

        //hold the unlock while the queue still has PUT/MOVE rows for the path
        private bool TryDeferUnlockForQueueBusy(DelayedSignal sig)
        {
            // Stale signals are not deferred; FireSignal will not run them anyway.
            if (sig.Epoch != Volatile.Read(ref _epoch)) return false;

            bool busy;
            try
            {
                // The queue decides whether rows for the path still need the lock; this class only
                // acts on the answer.
                busy = QueueThread.Singleton.ShouldDelayUnlock(sig.NormalizedPath);
            }
            catch (Exception ex)
            {
                // If the check throws, the unlock goes ahead rather than waiting on a check that
                // keeps failing.
                LogUtil.LogError("[FileLockManager] ShouldDelayUnlock check failed, unlocking anyway: " + ex.Message + ", " + ex.StackTrace);
                return false;
            }
            if (!busy) return false;

            // A limit of 0 means no limit, so only a positive limit can end the deferral.
            if (_maxQueueBusyRechecks > 0 && sig.QueueBusyRecheck >= _maxQueueBusyRechecks)
            {
                LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - give up defer unlock, queue busy budget exhausted:{sig.OpenId}, {sig.NormalizedPath}, {sig.ProcessId}, rechecks:{sig.QueueBusyRecheck}/{_maxQueueBusyRechecks}");
                return false;
            }

            // Logged on rechecks 0, 10, 20 and so on, about once every 30 s.
            if (sig.QueueBusyRecheck == 0 || sig.QueueBusyRecheck % 10 == 0)
                LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - defer unlock, queue busy (PUT/MOVE):{sig.OpenId}, {sig.NormalizedPath}, {sig.ProcessId}, recheck:{sig.QueueBusyRecheck}");

            sig.QueueBusyRecheck++;
            // Each deferral re-queues the signal 3 s from now; it also passes through
            // EnqueueSignal's merging rules again.
            sig.DueAtUtc = DateTime.UtcNow.AddSeconds(3);
            EnqueueSignal(sig);
            return true;
        }

        /// <summary>
        /// Builds the user notification for the user's own lock or unlock, with the file name,
        /// local time and the lock details.
        /// </summary>
        private void SendLockUnlockOwneNotificaiton(LockInfo item, bool bLock)
        {
            string message = "";
            if (bLock)
                message = string.Format("You locked the file \"{0}\" at {1}.", Path.GetFileName(item.ServerPath), DateTime.Now.ToString("HH:mm"));
            else
                message = string.Format("You unlocked the file \"{0}\" at {1}.", Path.GetFileName(item.ServerPath), DateTime.Now.ToString("HH:mm"));

            // Paths, labels and details are pipe-joined strings; the five labels line up with the
            // five detail values in order.
            string paths = item.ServerPath + "|" + item.MappedCloudPath;
            // The label order must match the order of values in detail below.
            string labels = "File Path:|File Owner:|Locked by:|Lock Time:|Expiration Time:";
            string detail = item.ServerPath + "|" + item.FileOwner + "|" + item.LockBy + "|" + item.LockTime.ToString() + "|" + item.ExpirationTime.ToString();
            if (bLock)
            {
                SendNotification(TransferAction.Lock, message, labels, detail, paths, true);
                return;
            }
            SendNotification(TransferAction.Unlock, message, labels, detail, paths, true);
        }

        private void SendNotification(TransferAction action, string message, string labels, string detail, string paths, bool bPopupDlg = true)
        {
            // The TransferItem fields are reused to carry the notification: ObjName holds the
            // labels, ObjPath the paths and Speed the detail string.
            TransferItem item = new TransferItem();
            item.Action = action;
            item.Status = 0;
            item.TransferItemID = Utility.GetGUIDString();
            item.ObjSize = 0;
            item.ObjDoneSize = 0;
            item.ObjName = labels;
            item.ObjPath = paths;
            item.Precentage = 100;
            if (bPopupDlg)
                item.ObjSize = 11;
            item.Speed = detail;
            if (!string.IsNullOrEmpty(message))
                item.Message = message;
            item.TransferTime = DateTime.Now;
            NotifyManager.Instance.SendAsyncWithSSID(_winSSID, item);
        }

        private void RefreshLockUnlockIcon(string serverPath, string strHost, string strWinSSID, bool bRefreshFolderList = false)
        {
            RefreshExplorerMessage msg = new RefreshExplorerMessage();
            // The message names the parent folder of the file, so that folder's view is refreshed.
            msg.ServerPath = Utility.GetParentPathNormalized(serverPath);
            msg.Host = strHost;
            msg.IsRefreshPathList = bRefreshFolderList;
            LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")} [FileLock] - Refresh Explorer: {msg.ServerPath}, {strHost}, {strWinSSID}");
            NotifyManager.Instance.SendAsyncWithSSID(strWinSSID, msg);
        }

        /// <summary>
        /// Queues a LOCK for an explicit process, customer and drive, unlike AddLockToQueueThread,
        /// which uses this manager's own fields.
        /// </summary>
        private void EnqueueLockToQueueThread(string cloudPath, int processId, string processName, long customerId, string winSsid, string mappedCloudPath)
        {
            // No path, a process id of 0 or no customer means the item is only logged and not
            // queued.
            if (string.IsNullOrEmpty(cloudPath) || processId == 0 || customerId <= 0)
            {
                LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - skip queue lock:{cloudPath}, pid:{processId}");
                return;
            }

            QueueItem item = new QueueItem()
            {
                WinSSID = winSsid,
                Command = "LOCK",
                CreateTime = DateTime.Now,
                ModifyTime = DateTime.Now,
                MappedCloudPath = mappedCloudPath,
                CloudPath = cloudPath,
                Size = 0,
                CurrentUserID = customerId,
                PathID = cloudPath.ToLower().GetHashCode(),
                Status = 0,
                ObjType = 1,
                ProcessID = processId,
                ProcessName = processName,
                Parameters = new WebDAVProxyCore.CommandHandler.Entity.LockInfo()
                {
                    LockType = "W",
                    ExpirationInSecond = 300
                }
            };
            QueueThread.Singleton.Enqueue(item);
        }

        /// <summary>
        /// Queues an UNLOCK for an explicit customer and drive; a process id of 0 is allowed here,
        /// unlike the lock.
        /// </summary>
        private void EnqueueUnlockToQueueThread(string cloudPath, int processId, long customerId, string winSsid, string mappedCloudPath)
        {
            // Only a missing path or customer skips the unlock.
            if (string.IsNullOrEmpty(cloudPath) || customerId <= 0)
            {
                LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - skip queue unlock:{cloudPath}, pid:{processId}");
                return;
            }

            QueueItem item = new QueueItem()
            {
                WinSSID = winSsid,
                Command = "UNLOCK",
                CreateTime = DateTime.Now,
                ModifyTime = DateTime.Now,
                MappedCloudPath = mappedCloudPath,
                CloudPath = cloudPath,
                Size = 0,
                CurrentUserID = customerId,
                PathID = cloudPath.ToLower().GetHashCode(),
                Status = 0,
                ObjType = 1,
                ProcessID = processId
            };
            QueueThread.Singleton.Enqueue(item);
        }

        // a live instance on the exact path
        private OpenInstance FindLiveInstanceOfPath(string normalizedPath)
        {
            // Returns the first instance found whose path matches case-insensitively; which one
            // that is when several match is not defined.
            if (string.IsNullOrEmpty(normalizedPath)) return null;
            foreach (var kvp in _openInstances)
                if (string.Equals(kvp.Value.NormalizedPath, normalizedPath, StringComparison.OrdinalIgnoreCase))
                    return kvp.Value;
            return null;
        }

        //record the locked file of each process
        private void RecordLockedFile(string lockPath, Guid openId, int processId)
        {
            // Records the handle under the path once; a second call with the same OpenId changes
            // nothing.
            if (string.IsNullOrEmpty(lockPath)) return;

            // GetOrAdd makes one list per path; the list itself is locked for the change because
            // List is not thread-safe.
            var list = _lockedFiles.GetOrAdd(lockPath, _ => new List<FileLockProcessInfo>());
            lock (list)
            {
                if (!list.Any(x => x.OpenId == openId)) list.Add(new FileLockProcessInfo(lockPath, openId, processId));
            }
        }

        //remove the locked file of the specific process
        private void RemoveLockedFile(string lockPath, Guid openId)
        {
            // Drops only this handle's record on the path.
            if (string.IsNullOrEmpty(lockPath) ) return;

            // Nothing recorded for the path means nothing to remove.
            if (!_lockedFiles.TryGetValue(lockPath, out var list)) return; // never recorded

            bool empty;
            lock (list)
            {
                list.RemoveAll(x => x.OpenId == openId);
                empty = list.Count == 0;
            }
            // This TryRemove overload removes the path only while it still maps to the same list
            // object.
            if (empty) _lockedFiles.TryRemove(new KeyValuePair<string, List<FileLockProcessInfo>>(lockPath, list));
        }

        //remove the locked file of the processId
        private void RemoveLockedFilesForProcess(string lockPath, int processId)
        {
            // Drops the records of every handle of this process on the path, which lets one unlock
            // clear a process that opened the file several times.
            if (string.IsNullOrEmpty(lockPath)) return;

            if (!_lockedFiles.TryGetValue(lockPath, out var list)) return;

            bool empty;
            lock (list)
            {
                // Matches by process id, so a second handle of the same process loses its record
                // too.
                list.RemoveAll(x => x.ProcessId == processId);
                empty = list.Count == 0;
            }
            if (empty) _lockedFiles.TryRemove(new KeyValuePair<string, List<FileLockProcessInfo>>(lockPath, list));
        }

        /// <summary>
        /// Has a handle already recorded the cloud lock for the path (case-insensitive), and does
        /// the local lock db still hold an unexpired lock for it?
        /// </summary>
        private bool IsLockedByProcess(string lockPath, int callingPid)
        {
            // callingPid does not enter the check; any recorded handle on the path counts,
            // provided the DB row confirms the lock.
            if (string.IsNullOrEmpty(lockPath)) return false;

            // No record means no handle has locked the path through this manager.
            if (!_lockedFiles.TryGetValue(lockPath, out var list)) //the file is not locked
                return false;
            lock (list)
            {
                // A record alone is not enough: the DB row may be gone after a manual unlock or
                // past its expiry, and then the cloud lock is requested again.
                if (list.Count > 0 && IsExistInLockDB(lockPath)) return true;   //the file is locked, other cloud drive app may also lock the file
            }
            return false;
        }


        //check if the file has lock in the db
        private bool IsExistInLockDB(string lockPath) 
        {
            // the cloud lock/unlock calls are made in the background, that have not been execute yet, or there may be some error when calling the cloud API
            // so check with the cloud lock db when calling the cloud lock
            LockFileInfo item = LockCloudFileDBHelper.Instance.GetLockListWithPath(lockPath, _customerID);
            // The row is looked up with this manager's customer id, not the signal's.
            if (item != null)
            {
                // A row whose expiry time is now or earlier counts as no lock, so the lock is
                // requested again.
                if (item.ExpirationTime <= DateTime.Now)
                {
                    LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - The \"{lockPath}\" was expiration time");
                    return false;
                }
                return true;
            }
            else
            {
                LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - The \"{lockPath}\" was unlocked manually and needs to be locked again");
                return false;
            }
        }

        /// <summary>
        /// True when other handles still hold a recorded lock on the path; the cloud unlock is then skipped.
        /// </summary>
        private bool HasOtherLockHolders(string lockPath)
        {
            // Any record left on the path counts, whichever process or handle holds it.
            if (string.IsNullOrEmpty(lockPath)) return false;

            if (!_lockedFiles.TryGetValue(lockPath, out var list))                     //no lock recorded for the path
                return false;
            lock (list)  
            {
                if (list.Count > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Bring a cloud lock back after a raced unlock+reopen pair:
        /// a pending lock signal of a live handle on the path is made due now, otherwise a new lock signal is queued.
        /// </summary>
        private void RestoreCloudLockAfterRacedUnlock(DelayedSignal sig)
        {
            // Stale signals from before Shutdown do nothing.
            if (sig.Epoch != Volatile.Read(ref _epoch)) return;

            //a handle may be missing after a Save As chain
            if (FindLiveInstanceOfPath(sig.NormalizedPath) == null) return;

            // Looks for pending lock signals on the same path whose handles are still open, moves
            // them to due now and reinserts each in due-time order.
            bool expedited = this.LockSignals(list =>
            {
                var lockSigs = new List<DelayedSignal>();
                for (int i = 0; i < list.Count; i++)
                {
                    DelayedSignal kept = list[i];
                    if (kept.Kind == SignalKind.CloudLock && string.Equals(kept.NormalizedPath, sig.NormalizedPath, StringComparison.OrdinalIgnoreCase) && _openInstances.ContainsKey(kept.OpenId))
                    {
                        lockSigs.Add(kept);
                    }
                }
                // No pending lock means the lock either already fired or never existed.
                if (lockSigs.Count == 0) return false;

                // The signals are removed first and then inserted at their new position; the
                // worker looks for the earliest due time anyway.
                foreach (var ls in lockSigs) list.Remove(ls);
                foreach (var ls in lockSigs)
                {
                    // Due now, so the worker fires them on its next pass.
                    ls.DueAtUtc = DateTime.UtcNow;
                    int index = list.Count;
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i].DueAtUtc > ls.DueAtUtc) { index = i; break; }
                    }
                    list.Insert(index, ls);
                }
                return true;
            });
            if (expedited)
            {
                LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - raced reopen, expedite lock:{sig.OpenId}, {sig.NormalizedPath}, {sig.ProcessId}");
                return;
            }

            //nothing pending survived — the unlock already went up
            OpenInstance live = FindLiveInstanceOfPath(sig.NormalizedPath);
            // No live handle remains on the path after the check, so no lock is needed.
            if (live == null) return;

            // A new lock signal for the live handle found, due now; it takes the process and
            // customer from that handle and only the local path from the original signal.
            DelayedSignal restore = new DelayedSignal
            {
                Kind = SignalKind.CloudLock,
                OpenId = live.OpenId,
                NormalizedPath = live.NormalizedPath,
                ProcessId = live.ProcessId,
                ProcessName = live.ProcessName,
                LocalPath = sig.LocalPath,
                CustomerId = live.CustomerId,
                WindowSsid = live.WindowSsid,
                MappedCloudPath = live.MappedCloudPath,
                DueAtUtc = DateTime.UtcNow
            };
            EnqueueSignal(restore);
            LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - raced reopen, relock:{live.OpenId}, {live.NormalizedPath}, {live.ProcessId}, {live.ProcessName}, on:{sig.OpenId}");
        }

        /// <summary>
        /// The only way a signal enters _signals; it applies the pairing and merging rules under
        /// _signalLock and only starts the worker when the signal was actually added.
        /// </summary>
        private void EnqueueSignal(DelayedSignal sig)
        {
            // Stamps the current epoch, so a signal queued after Shutdown is valid again.
            sig.Epoch = Volatile.Read(ref _epoch);
            // Re-queued signals get a new creation time too, which restarts their 1 s pairing
            // window.
            sig.CreateTimeUtc = DateTime.UtcNow;
            // The hash is a quick first filter; path matches below also compare the strings, and
            // that compare is case-sensitive.
            sig.PathHash = sig.NormalizedPath?.GetHashCode() ?? 0;

            string dropLog = null;
            LockSignals(list =>
            {
                // a fresh lock defers the pending unlock of the path and removes its duplicates (unlocks of the same process)
                if (sig.Kind == SignalKind.CloudLock && sig.Attempt == 0) //the lock signal from Open event handler
                {
                    // Only a lock from an open (Attempt 0) runs this, retries do not.
                    DelayedSignal pendingUnlock = null;
                    int removedDups = 0;
                    // Scanning from the end makes the most recently added unlock for the path the
                    // one kept; older unlocks of the same process are removed.
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        var x = list[i];
                        if (x.Kind == SignalKind.CloudUnlock && x.PathHash == sig.PathHash && x.NormalizedPath == sig.NormalizedPath)
                        {
                            // Unlocks of other processes on the path stay untouched.
                            if (pendingUnlock == null) pendingUnlock= x;
                            else if (x.ProcessId == pendingUnlock.ProcessId)
                            {
                                // Removing by index is safe while walking backwards, since earlier
                                // indexes do not shift.
                                list.RemoveAt(i);
                                removedDups++;
                            }
                        }
                    }

                    if (pendingUnlock != null)
                    {
                        // The kept unlock is pushed 3 s past this open, so a quick close and
                        // reopen, as in a save, does not unlock in between.
                        pendingUnlock.DueAtUtc = DateTime.UtcNow.AddSeconds(MaxDelayUnlockTimeSpan);
                        LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - defer unlock:{pendingUnlock.OpenId}, {pendingUnlock.NormalizedPath}, new due:{pendingUnlock.DueAtUtc.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, incoming lock:{sig.OpenId}, duplicates removed:{removedDups}");
                    }
                }

                // attempt-0 lock and unlock inside the window cancel each other
                DelayedSignal opposite = list.FirstOrDefault(x =>
                    x.OpenId == sig.OpenId && x.Kind != sig.Kind &&
                    (sig.CreateTimeUtc - x.CreateTimeUtc) < TimeSpan.FromMilliseconds(SignalDelayMs));
                // An opposite signal of the same OpenId created less than 1 s ago was found; for
                // example a close 300 ms after the open finds the lock still pending, due at 500
                // ms.
                if (opposite != null)
                {
                    // A retry on either side means the pair is not an open/close pair, so the
                    // simple cancel does not apply.
                    bool retrying = sig.Attempt > 0 || opposite.Attempt > 0;
                    if (!retrying)
                    {
                        // Both signals are dropped: the opposite one is removed and the incoming
                        // one is never added, so no cloud call happens.
                        list.Remove(opposite);   
                        dropLog = $"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - cancel pair:{sig.OpenId}, {sig.NormalizedPath}, cancelled:{opposite.Kind}, incoming:{sig.Kind}";
                        return;
                    }
                    // A lock retry is dropped while the opposite unlock is still pending.
                    if (sig.Kind == SignalKind.CloudLock)
                    {
                        // an incoming lock is dropped while the opposite signal is pending
                        dropLog = $"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - drop lock retry:{sig.OpenId}, {sig.NormalizedPath}, attempt:{sig.Attempt}, kept:{opposite.Kind}:{opposite.OpenId}";
                        return;
                    }
                    // an incoming unlock drops the pending lock
                    list.Remove(opposite);
                    // The incoming unlock is kept and added below, after removing the pending lock
                    // retry.
                    LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - drop lock retry:{opposite.OpenId}, {opposite.NormalizedPath}, attempt:{opposite.Attempt}, incoming unlock:{sig.OpenId}");
                }

                // Only deduplicate unlock retries, one retry per path.
                // Never touch lock signals: each lock signal belongs to its own OpenId,
                // and removing a pair lock could leave the file locked forever
                if (sig.Kind == SignalKind.CloudUnlock)
                {
                    // A retried unlock is dropped if any unlock for the path is still queued,
                    // since that one will do the work.
                    if (sig.Attempt > 0)
                    {
                        // the unlock already queued for the path covers it, drop the incoming retry
                        var pending = list.FirstOrDefault(x => x.Kind == SignalKind.CloudUnlock && x.PathHash == sig.PathHash && x.NormalizedPath == sig.NormalizedPath);
                        // The pending unlock can be from a different handle or process, as only
                        // the path is matched.
                        if (pending != null)
                        {
                            dropLog = $"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - drop retry unlock:{sig.OpenId}, {sig.NormalizedPath}, attempt:{sig.Attempt}, kept:{pending.OpenId}";
                            return;
                        }
                    }
                    else
                    {
                        // a fresh unlock replaces the unlocks of its process still waiting for the path
                        int removed = list.RemoveAll(x => x.Kind == SignalKind.CloudUnlock && x.PathHash == sig.PathHash && x.NormalizedPath == sig.NormalizedPath && x.ProcessId == sig.ProcessId);
                        // A fresh unlock replaces older queued unlocks from the same process on
                        // the same path.
                        if (removed > 0)
                        {
                            LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - replace unlock, removed:{removed}, {sig.NormalizedPath}, incoming unlock:{sig.OpenId}");
                        }
                    }
                }

                // Reached only when no rule above dropped the signal.
                list.Add(sig);
            });
            // The log is written after the lock is released, and a dropped signal does not start
            // the worker.
            if (dropLog != null)
            {
                LogUtil.FileLock(dropLog);
                return;
            }

            // Cheap when the worker is already running; StartWorker returns at once.
            StartWorker();
        }

        #endregion

        #region the function for cloud file operation

        /// <summary>
        /// Is the handle tracked with a path — are DokanWrite calls allowed on it.
        /// </summary>
        public bool IsWriteAuthorized(Guid openId)
        {
            // An empty OpenId is never tracked.
            if (openId == Guid.Empty) return false;
            // A handle opened with a null path is stored with an empty path, so it is not
            // authorized to write.
            return _openInstances.TryGetValue(openId, out OpenInstance inst) && !string.IsNullOrEmpty(inst.NormalizedPath);
        }

        /// <summary>
        /// May a rename/unlink touch the path: allowed for a tracked handle,
        /// or when no live handle holds the path.
        /// </summary>
        public bool IsModificationAllowed(Guid openId, string normalizedPath)
        {
            // An empty path is not guarded by this manager.
            if (string.IsNullOrEmpty(normalizedPath)) return true;
            // A tracked handle may rename or delete its path whatever other handles hold.
            if (openId != Guid.Empty && _openInstances.ContainsKey(openId)) return true;
            // another live handle holds the path
            foreach (var kvp in _openInstances)
                if (string.Equals(kvp.Value.NormalizedPath, normalizedPath, StringComparison.OrdinalIgnoreCase))
                   return false;
           
            // No live handle holds the path, so the change is allowed.
            return true;
        }

        //any live instance of the exact path that another pid opened
        public bool HasLiveLockForPathFromOtherPid(string normalizedPath, int callingPid)
        {
            // An empty path never counts as held.
            if (string.IsNullOrEmpty(normalizedPath)) return false;

            // Only exact path matches count, compared case-insensitively; the caller's own handles
            // are skipped.
            foreach (var kvp in _openInstances)
                if (kvp.Value.ProcessId != callingPid && string.Equals(kvp.Value.NormalizedPath, normalizedPath, StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        // any live instance of the path or a beneath prefix that another pid opened
        public bool HasLiveLockUnderPrefixFromOtherPid(string dirPath, int callingPid)
        { 
            // Also matches the directory path itself, not just entries under it.
            if (string.IsNullOrEmpty(dirPath)) return false;
            // The trailing separator keeps siblings out: for "\docs" the prefix is "\docs\", which
            // matches "\docs\a.txt" but not "\docs2\a.txt".
            string prefix = dirPath.EndsWith("\\") ? dirPath : dirPath + "\\";

            foreach (var kvp in _openInstances)
            {
                if (kvp.Value.ProcessId != callingPid)
                {
                    if (string.Equals(kvp.Value.NormalizedPath, dirPath, StringComparison.OrdinalIgnoreCase) ||
                     kvp.Value.NormalizedPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// May a handle open the path, given what live handles hold on it — the NTFS share rule.
        /// true when the path has no instance, or every instance's share mask covers the requested access.
        /// </summary>
        public bool IsOpenPermitted(string normalizedPath, int processId, FileAccess access, FileShare share, FileMode mode, FileOptions options)
        {
            // An empty path is never refused.
            if (string.IsNullOrEmpty(normalizedPath)) return true;

            // The request counts as read when any read bit is set in its access.
            bool read = (access & ReadAccessMask) != 0;
            // Create, CreateNew and Truncate rewrite the file, so they count as write even without
            // write bits in the access.
            bool write = (access & WriteAccessMask) != 0 ||  mode == FileMode.Create || mode == FileMode.CreateNew || mode == FileMode.Truncate;
            // DeleteOnClose counts as delete access, since the file goes away when the handle
            // closes.
            bool delete = (access & DeleteAccessMask) != 0 || (options & FileOptions.DeleteOnClose) != 0;

            foreach (var kvp in _openInstances)
            {
                OpenInstance inst = kvp.Value;

                // the opener's own handles are not checked
                if (inst.ProcessId == processId) continue;
                // Only handles of other processes on the same path, compared case-insensitively,
                // are checked; for example a handle opened with share Read refuses a caller asking
                // for write.
                if (!string.Equals(inst.NormalizedPath, normalizedPath, StringComparison.OrdinalIgnoreCase)) continue;

                // the caller vs the locking open
                if (read && (inst.share & FileShare.Read) == 0) return DenyOpen(normalizedPath, processId, access, share, mode, options, inst, "read not shared by lock");
                // The check runs both ways: the live handle must share what the caller wants, and
                // the caller must share what the live handle already has.
                if (write && (inst.share & FileShare.Write) == 0) return DenyOpen(normalizedPath, processId, access, share, mode, options, inst, "write not shared by lock");
                if (delete && (inst.share & FileShare.Delete) == 0) return DenyOpen(normalizedPath, processId, access, share, mode, options, inst, "delete not shared by lock");

                // the locking open vs the caller
                if ((inst.access & ReadAccessMask) != 0 && (share & FileShare.Read) == 0) return DenyOpen(normalizedPath, processId, access, share, mode, options, inst, "lock read not shared by caller");
                // For example a live handle with write access refuses a caller whose share lacks
                // Write, even if the caller only wants to read.
                if ((inst.access & WriteAccessMask) != 0 && (share & FileShare.Write) == 0) return DenyOpen(normalizedPath, processId, access, share, mode, options, inst, "lock write not shared by caller");
                if ((inst.access & DeleteAccessMask) != 0 && (share & FileShare.Delete) == 0) return DenyOpen(normalizedPath, processId, access, share, mode, options, inst, "lock delete not shared by caller");
            }
            // No handle of another process conflicted.
            return true;
        }

        /// <summary>
        /// Logs the request and the conflicting handle's access, share, mode and options, then
        /// returns false so callers can return its result directly.
        /// </summary>
        private bool DenyOpen(string normalizedPath, int processId, FileAccess access, FileShare share, FileMode mode, FileOptions options, OpenInstance inst, string reason)
        {
            LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - IsOpenPermitted deny({reason}):{normalizedPath}, caller:{processId}, open(access:{access}, share:{share}, mode:{mode}, options:{options}), lock(owner:{inst.ProcessId}, access:{inst.access}, share:{inst.share}, mode:{inst.mode}, options:{inst.options})");
            return false;
        }

        #endregion

        #region the function for migrate path

        /// <summary>
        /// Move the handle's instance, its pending signals and its local lock row to the renamed path.
        /// </summary>
        /// <param name="openId">the exact instance the caller moved — every other instance sits at its own
        /// path and must not be dragged along.</param>
        public void MigratePath(string oldPath, string newPath, bool isDirectory, Guid openId)
        {
            // Nothing moves for a missing path, an empty OpenId, or a rename that only changes
            // letter case.
            if (string.IsNullOrEmpty(oldPath) || string.IsNullOrEmpty(newPath) ||
                string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase) ||
                openId == Guid.Empty)
                return;

            // For a directory rename the trailing separator keeps sibling names that merely start
            // with the same text from matching.
            string prefix = isDirectory ? (oldPath.EndsWith("\\") ? oldPath : oldPath + "\\") : null;

            // Only the named handle moves; other handles on the same path keep their path.
            foreach (var kvp in _openInstances)
            {
                OpenInstance inst = kvp.Value;
                string p = inst.NormalizedPath;
                if (string.IsNullOrEmpty(p)) continue;
                // The handle sits exactly on the renamed path, so it takes the new path; its local
                // lock row and lock record follow.
                if (openId == inst.OpenId && string.Equals(p, oldPath, StringComparison.OrdinalIgnoreCase))
                {
                    LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - MigratePath(openInstances), {inst.OpenId}, {inst.NormalizedPath}->{newPath}");
                    inst.NormalizedPath = newPath;
                    MigrateLocalLockRow(p, newPath, inst.CustomerId);
                    MoveLockedFile(p, newPath, inst);
                }
                else if (openId == inst.OpenId && prefix != null && p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    // A handle under the renamed directory keeps its relative part: "\a\b\x.txt"
                    // with old "\a\b" and new "\a\c" becomes "\a\c\x.txt".
                    string newChildPath = newPath + p.Substring(oldPath.Length);
                    LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - MigratePath(openInstances), {inst.OpenId}, {inst.NormalizedPath}->{newChildPath}");
                    inst.NormalizedPath = newChildPath;
                    MigrateLocalLockRow(p, newChildPath, inst.CustomerId);
                    MoveLockedFile(p, newChildPath, inst);
                }
            }
            // Pending signals of the handle are moved too, so a later lock or unlock uses the new
            // path.
            MigratePendingSignals(oldPath, newPath, prefix, openId);
        }

        //move the handle's record of its locked file to the renamed path
        private void MoveLockedFile(string oldLockPath, string newLockPath, OpenInstance inst)
        {
            // A handle with no record on the old path has nothing to move.
            if (!_lockedFiles.TryGetValue(oldLockPath, out var list))
            {
                return;
            }
            bool recorded;
            lock (list)
            {
                recorded = list.Any(x => x.OpenId == inst.OpenId);
            }
            // The record is moved only if it belongs to this handle, leaving other handles'
            // records on the old path.
            if (recorded)
            {
                RemoveLockedFile(oldLockPath, inst.OpenId);
                RecordLockedFile(newLockPath, inst.OpenId, inst.ProcessId);
            }
        }

        /// <summary>
        /// Rewrites the path of this handle's queued signals with the same exact and directory
        /// rules as MigratePath, under _signalLock.
        /// </summary>
        private void MigratePendingSignals(string oldPath, string newPath, string prefix, Guid openId)
        {
            LockSignals(list =>
            {
                foreach (var sig in list)
                {
                    string p = sig.NormalizedPath;
                    if (string.IsNullOrEmpty(p)) continue;
                    if (openId == sig.OpenId && string.Equals(p, oldPath, StringComparison.OrdinalIgnoreCase))
                    {
                        LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - MigratePath(LockSignals), {sig.OpenId}, {sig.NormalizedPath}->{newPath}");
                        sig.NormalizedPath = newPath;
                        // The hash is recomputed so the path matches in EnqueueSignal still work
                        // on the new path.
                        sig.PathHash = sig.NormalizedPath.GetHashCode();
                    }
                    else if (openId == sig.OpenId && prefix != null && p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        LogUtil.FileLock($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [FileLock] - MigratePath(LockSignals), {sig.OpenId}, {sig.NormalizedPath}->{newPath + p.Substring(oldPath.Length)}");
                        sig.NormalizedPath = newPath + p.Substring(oldPath.Length);
                        sig.PathHash = sig.NormalizedPath.GetHashCode();

                    }
                }
            });
        }

        /// <summary>
        /// Move the local lock row to the renamed path
        /// </summary>
        private void MigrateLocalLockRow(string oldPath, string newPath, long customerId)
        {
            // Without a customer there is no lock row to move.
            if (customerId <= 0)
                return;

            try
            {
                // The new parent path is passed lower-cased with backslashes, the form used for
                // ParentPath elsewhere in this class.
                LockCloudFileDBHelper.Instance.ReplaceLocalLockPath(
                    oldPath, newPath,
                    Utility.GetParentPathNormalized(newPath).Replace("/", "\\").ToLower(),
                    customerId
                );
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[FileLockManager] MigrateLocalLockRow failed: " + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Stop the worker, drop all pending signals and handles, and delete the local lock rows of the mapped path.
        /// </summary>
        public void Shutdown()
        {
            // The worker leaves its loop after the signal it is firing, if any, completes.
            _workerStop = true;
            // A signal already past its epoch check in FireSignal still completes, but it cannot
            // re-queue itself after this.
            Interlocked.Increment(ref _epoch);       // every queued signal is now stale

            // Clearing under _signalLock makes the worker find an empty list and exit.
            LockSignals(list =>
            {
                list.Clear();
            });

            // With the handles gone, no later open check or rename sees them.
            _openInstances.Clear();
            _lockedFiles.Clear();
            try
            {
                // Removes the local lock rows for this drive's mapped path and customer; a failure
                // is only logged.
                LockCloudFileDBHelper.Instance.DeleteLocalLocksByParentPath(path, _customerID);
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[FileLockManager] shutdown DeleteLocalLocks failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes a local lock row for one handle, owned by the current customer's user name and
        /// expiring 8 hours from now.
        /// </summary>
        private void InsertLocalLockRow(string normalizedPath, long customerId, Guid openId)
        {
            // Missing path, customer or OpenId means no row is written.
            if (string.IsNullOrEmpty(normalizedPath) || customerId <= 0 || openId == Guid.Empty) return;
            try
            {
                // An unknown customer gives an empty owner rather than a null.
                string owner = WellaNoSystem.Instance.Customer?.Username ?? string.Empty;
                LockFileInfo item = new LockFileInfo();
                item.CusID = customerId;
                item.ServerPath = normalizedPath;
                item.LockOwner = owner;
                item.LockBy = owner;
                item.LockTime = System.DateTime.Now;
                // The expiry is local time, the same clock IsExistInLockDB compares against.
                item.ExpirationTime = System.DateTime.Now.AddHours(8);
                string parentPath = Utility.GetParentPathNormalized(normalizedPath).Replace("/", "\\").ToLower();
                item.ParentID = parentPath.GetStableHashCode();
                item.ParentPath = parentPath;
                item.LockType = 2;
                item.OpenId = openId.ToString();

                LockCloudFileDB db = LockCloudFileDBHelper.Instance;
                // Deleting the handle's old row first keeps one row per path, customer and OpenId
                // when this is called again.
                db.DeleteLocalLockPath(normalizedPath, customerId, item.OpenId);
                db.Insert(item);
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[FileLockManager] InsertLocalLockRow failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Delete the local lock row of the handle.
        /// </summary>
        private void DeleteLocalLockRow(string normalizedPath, long customerId, Guid openId)
        {
            // Missing path, customer or OpenId means there is no row to delete.
            if (string.IsNullOrEmpty(normalizedPath) || customerId <= 0 || openId == Guid.Empty) return;
            try
            {
                // The row is matched by path, customer and the OpenId string, so rows of other
                // handles on the path stay.
                LockCloudFileDBHelper.Instance.DeleteLocalLockPath(normalizedPath, customerId, openId.ToString());      
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[FileLockManager] DeleteLocalLockRow failed: " + ex.Message);
            }
        }
    }
}
