/*
 * Runs queued cloud commands on one background thread, created on first use, taking the first item
 * whose retry time has come. Enqueue adds an item and wakes the worker. The worker moves the
 * chosen item into a running slot, so the lookup methods still see it while it is processed, and
 * clears the slot afterwards. Failed unlocks and uploads go back on the list with a growing delay
 * until five errors, while failed locks go to the FileNeedsLock listeners instead. All access to
 * the list and the running slot goes through one lock object.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAV.SQLiteClient;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.StorageProvider;
using LockInfo = WebDAVProxyCore.CommandHandler.Entity.LockInfo;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// The background queue of cloud work for files changed through the drive: LOCK, UNLOCK and PUT (upload
    /// the cache file), run in order on one thread. A transfer that fails on the network is tried again a
    /// few times. The lock engines follow the results, and the drive's moves, through the static hooks.
    /// </summary>
    public class QueueThread
    {
        /// <summary>
        /// Number of errors after which an item is dropped instead of requeued. With a delay of
        /// three seconds times the error count, an item is retried after 3, 6, 9 and 12 seconds and
        /// dropped at its fifth failure.
        /// </summary>
        public const int MaxAttempts = 5;

        private static readonly QueueThread singleton = new QueueThread();

        public static QueueThread Singleton
        {
            get { return singleton; }
        }

        /// <summary>A LOCK item was answered by the cloud (result and lock, also when locked by someone).</summary>
        public static event Action<QueueItem, FuncResult<LockItemInfo>> FileCloudLocked;

        /// <summary>Asks whether the file (cloud path) is already held locked for the process.</summary>
        public static event Func<string, int, bool> FileLockQuery;

        /// <summary>A drive moved a file: (old cloud path, process ID, new cloud path).</summary>
        public static event Action<string, int, string> FileLockMove;

        /// <summary>A LOCK item could not reach the cloud; the item is handed on to be locked later.</summary>
        public static event Action<QueueItem> FileNeedsLock;

        /// <summary>
        /// Waiting items in insertion order, guarded by locker together with worker and running.
        /// </summary>
        private readonly List<QueueItem> items = new List<QueueItem>();
        private readonly object locker = new object();
        /// <summary>
        /// Auto-reset, so one Set wakes the worker once. A Set while the worker is busy still ends
        /// its next wait at once.
        /// </summary>
        private readonly AutoResetEvent signal = new AutoResetEvent(false);
        private Thread worker;
        /// <summary>
        /// The item being processed. It is kept outside items so it cannot be picked twice, yet it
        /// still counts for FindUploadItem and ShouldDelayUnlock.
        /// </summary>
        private QueueItem running;

        private QueueThread()
        {
        }

        /// <summary>
        /// Hands a move done on a drive to the lock engines.
        /// </summary>
        public static void RaiseFileLockMove(string cloudPath, int processId, string newPath)
        {
            FileLockMove?.Invoke(cloudPath, processId, newPath);
        }

        public void Enqueue(QueueItem item)
        {
            // Items are dropped silently while logoff cleanup runs, so nothing new is queued
            // during cleanup.
            if (item == null || LogoffGate.IsCleaning)
            {
                return;
            }
            lock (locker)
            {
                items.Add(item);
                // The worker starts on the first enqueue, and only once, because the check and the
                // assignment share the lock.
                if (worker == null)
                {
                    worker = new Thread(Run);
                    worker.Name = "QueueThread";
                    worker.IsBackground = true;
                    worker.Start();
                }
            }
            // Wakes a waiting worker, so the new item is looked at without waiting out the current
            // timeout.
            signal.Set();
        }

        /// <summary>
        /// Whether an item for the same cloud path (and the same command, when the probe names one) waits or runs.
        /// </summary>
        public bool FindUploadItem(QueueItem find)
        {
            if (find == null)
            {
                return false;
            }
            // Pending is a lazy iterator over items, so it must be enumerated inside the lock.
            lock (locker)
            {
                foreach (QueueItem q in Pending())
                {
                    if (string.Compare(q.CloudPath, find.CloudPath, true) == 0
                        && (string.IsNullOrEmpty(find.Command) || string.Compare(q.Command, find.Command, true) == 0))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// An unlock of the path waits while an upload of it is queued.
        /// </summary>
        public bool ShouldDelayUnlock(string path)
        {
            lock (locker)
            {
                foreach (QueueItem q in Pending())
                {
                    if (string.Compare(q.Command, "PUT", true) == 0 && string.Compare(q.CloudPath, path, true) == 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public void ClearQueueForLogoff()
        {
            lock (locker)
            {
                // Only waiting items are dropped; an item already in running still finishes.
                LogUtil.LogInfo($"[QueueThread] - logoff: {items.Count} queued item(s) dropped");
                items.Clear();
            }
        }

        private IEnumerable<QueueItem> Pending()
        {
            if (running != null)
            {
                yield return running;
            }
            foreach (QueueItem q in items)
                yield return q;
        }

        private void Run()
        {
            while (!SystemUtil.IsShuttingDown)
            {
                QueueItem next = null;
                // The longest sleep is one second, so shutdown is noticed within about a second
                // when nothing is due.
                int wait = 1000;
                lock (locker)
                {
                    DateTime now = DateTime.Now;
                    foreach (QueueItem q in items)
                    {
                        if (q.NextRetryTime <= now)
                        {
                            next = q;
                            break;
                        }
                        // The worker sleeps until the earliest item not yet due, but at least 10
                        // ms. For example, an item due in 250 ms gives a 250 ms wait, while one
                        // due in 3 s leaves the wait at 1000 ms. Items after the first due one are
                        // not scanned.
                        wait = Math.Min(wait, Math.Max(10, (int)(q.NextRetryTime - now).TotalMilliseconds));
                    }
                    if (next != null)
                    {
                        items.Remove(next);
                        running = next;
                    }
                }
                if (next == null)
                {
                    signal.WaitOne(wait);
                    continue;
                }
                try
                {
                    Process(next);
                }
                catch (Exception ex)
                {
                    // A thrown exception is only logged and the item is not requeued, unlike a
                    // failed result passed to Retry.
                    LogUtil.LogError($"[QueueThread] - {next.Command} {next.CloudPath}: {ex.Message} {ex.StackTrace}");
                }
                finally
                {
                    lock (locker)
                    {
                        // Cleared under the lock so lookups never see a finished item as still
                        // running.
                        running = null;
                    }
                }
            }
        }

        private void Retry(QueueItem item, string reason)
        {
            // TriedTimes rises along with NumberOfErrors here, but only NumberOfErrors decides
            // when to give up.
            item.NumberOfErrors++;
            item.TriedTimes++;
            if (item.NumberOfErrors >= MaxAttempts)
            {
                LogUtil.LogError($"[QueueThread] - {item.Command} {item.CloudPath} given up: {reason}");
                return;
            }
            item.NextRetryTime = DateTime.Now.AddSeconds(3 * item.NumberOfErrors);
            lock (locker)
            {
                // Requeued at the end of the list, behind any items added in the meantime.
                items.Add(item);
            }
        }

        private void Process(QueueItem item)
        {
            // Upper-casing makes the command match regardless of case. A null command becomes
            // empty and falls to the default branch.
            string command = (item.Command ?? "").ToUpperInvariant();
            SvcAPIUtil api = new SvcAPIUtil(item.CurrentUserID);
            switch (command)
            {
                case "LOCK":
                    {
                        // If a lock is already held for this path and process, no cloud call is
                        // made.
                        if (FileLockQuery != null && FileLockQuery(item.CloudPath, item.ProcessID))
                        {
                            return;
                        }
                        LockInfo li = item.Parameters as LockInfo;
                        // Seconds are rounded up to whole minutes: 61 s gives (61+59)/60 = 2 and
                        // 60 s gives 1. Missing lock info or a non-positive expiry sends 0.
                        int minutes = li != null && li.ExpirationInSecond > 0 ? (li.ExpirationInSecond + 59) / 60 : 0;
                        FuncResult<LockItemInfo> ret = api.APIEditLockUnlockFileEx("lock", item.CloudPath, "W", "E", minutes, li?.LockOwner ?? "", li?.LockToken ?? "", "true");
                        // A failed lock is not retried here. It goes to the FileNeedsLock
                        // listeners, and if there are none the request is lost.
                        if (ret.status < 0)
                        {
                            FileNeedsLock?.Invoke(item);
                            return;
                        }
                        FileCloudLocked?.Invoke(item, ret);
                        return;
                    }
                case "UNLOCK":
                    {
                        FuncResult<LockItemInfo> ret = api.APIEditLockUnlockFileEx("unlock", item.CloudPath, "W", "E", 0, "", "", "true");
                        if (ret.status < 0)
                        {
                            Retry(item, ret.Description);
                        }
                        else
                        {
                            // The local lock record is removed only after the cloud confirms the
                            // unlock.
                            new LockManager(item.CurrentUserID).Remove(item.CloudPath);
                        }
                        return;
                    }
                case "PUT":
                    {
                        CloudStorageProvider provider = new CloudStorageProvider(item.CurrentUserID, "", item.WinSSID);
                        ObjItem obj = provider.CreateObjItem(item.CloudPath);
                        if (!string.IsNullOrEmpty(item.LocalPath))
                        {
                            obj.LocalPath = item.LocalPath;
                        }
                        // No cache file means nothing to upload, and the item ends without a
                        // retry.
                        if (!System.IO.File.Exists(provider.GetLocalCachePath(obj)))
                        {
                            return;
                        }
                        if (!provider.Upload(obj, null))
                        {
                            Retry(item, "upload failed");
                        }
                        return;
                    }
                default:
                    LogUtil.LogError($"[QueueThread] - unknown command {item.Command} for {item.CloudPath}");
                    return;
            }
        }
    }
}
