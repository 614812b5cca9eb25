/*
 * Tears down per-user state at logoff. StartCleanup claims a single-run flag, closes LogoffGate so
 * producers stop adding work, and starts a thread that runs the steps in order: stop transfers,
 * wait briefly for producers to go idle, run the registered logoff handler, purge pending sync
 * records and the cloud cache, then clear the queue, the locks and the requests. Each step has its
 * own catch, so a failure in one does not skip the later ones. The finally block invalidates the
 * session, resets producer tickets and releases the flag, leaving the gate closed.
 */
using System;
using System.Threading;
using TALRORO.Common;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAV.SQLiteClient;
using WebDAVProxyCore.Command;
using WebDAVProxyCore.Notify;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// Runs the LOGOFF cleanup on a background thread; only one cleanup runs at a time.
    /// </summary>
    public static class LogoffCleaner
    {
        /// <summary>
        /// 0 while idle and 1 while a cleanup runs; it is changed only through Interlocked.
        /// </summary>
        private static int cleanupRunning = 0;

        public static bool StartCleanup(long customerID, string winSSID)
        {
            // Atomically sets the flag from 0 to 1. A caller that finds it already 1 returns false
            // and starts no thread.
            if (Interlocked.CompareExchange(ref cleanupRunning, 1, 0) != 0)
            {
                LogUtil.LogInfo("[LogoffCleaner] - cleanup already running, duplicate LOGOFF ignored");
                return false;
            }

            // The gate closes before the thread starts, so producers see it as soon as
            // StartCleanup returns true.
            LogoffGate.EnterCleanup();
            LogUtil.LogInfo($"[LogoffCleaner] - gate closed, cleanup started, custID={customerID}, winSSID={winSSID}");

            Thread cleanupThread = new Thread(() => { RunCleanup(customerID, winSSID); });
            // The thread name carries the start time down to milliseconds.
            cleanupThread.Name = "LogoffCleanup-" + DateTime.Now.ToString("HHmmssfff");
            // A background thread does not keep the process alive at exit.
            cleanupThread.IsBackground = true;
            cleanupThread.Start();
            return true;
        }

        private static void RunCleanup(long customerID, string winSSID)
        {
            try
            {
                try
                {
                    NotifyManager.Instance.StopAllTransfers();
                }
                catch (Exception err)
                {
                    LogUtil.LogError("[LogoffCleaner] - StopAllTransfers failed: " + err.Message);
                }

                // Runs after transfers are told to stop and before any state is cleared, so work
                // already in flight can finish first.
                WaitProducerIdle();

                try
                {
                    EXECUTE.LogoffCleanupHandler?.Invoke(customerID);
                }
                catch (Exception err)
                {
                    LogUtil.LogError("[LogoffCleaner] - HandleLogoffCleanup failed: " + err.Message + " " + err.StackTrace);
                }

                try
                {
                    DeletePendingSyncRecords(customerID);
                    // This call sits in the same try as the delete, so an exception from the
                    // delete also skips clearing the cloud cache.
                    CloudCache.Clear();
                }
                catch (Exception err)
                {
                    LogUtil.LogError("[LogoffCleaner] - DeletePendingSyncRecords failed: " + err.Message);
                }

                try
                {
                    QueueThread.Singleton.ClearQueueForLogoff();
                }
                catch (Exception err)
                {
                    LogUtil.LogError("[LogoffCleaner] - ClearQueueForLogoff failed: " + err.Message);
                }

                try
                {
                    LockManager.ClearAll();
                }
                catch (Exception err)
                {
                    LogUtil.LogError("[LogoffCleaner] - LockManager.ClearAll failed: " + err.Message);
                }

                try
                {
                    RequestManager.ClearAllForLogoff();
                }
                catch (Exception err)
                {
                    LogUtil.LogError("[LogoffCleaner] - RequestManager.ClearAllForLogoff failed: " + err.Message);
                }
            }
            catch (Exception err)
            {
                LogUtil.LogError("[LogoffCleaner] - RunCleanup failed: " + err.Message + " " + err.StackTrace);
            }
            finally
            {
                try
                {
                    WellaNoSystem.Instance.SessionID = "";
                    ConstructDataSet.TryRemove(winSSID);
                }
                catch (Exception err)
                {
                    LogUtil.LogError("[LogoffCleaner] - session invalidation failed: " + err.Message);
                }

                LogUtil.LogInfo("[LogoffCleaner] - cleanup finished (gate stays closed until next login)");
                // Stale producer tickets are zeroed here; reopening the gate is left to
                // LogoffGate.ExitCleanup.
                LogoffGate.ResetProducerBusy();
                // The flag is released last, so a new StartCleanup cannot begin until cleanup and
                // session invalidation are both done.
                Interlocked.Exchange(ref cleanupRunning, 0);
            }
        }

        private static void WaitProducerIdle()
        {
            // Polls 70 times at 100 ms intervals, so it gives up after about 7 s and lets cleanup
            // continue.
            for (int i = 0; i < 70; i++)
            {
                if (!LogoffGate.IsProducerBusy)
                    return;

                Thread.Sleep(100);
            }
            LogUtil.LogError("[LogoffCleaner] - WaitProducerIdle timed out after 7s, continuing cleanup");
        }

        private static void DeletePendingSyncRecords(long customerID)
        {
            // A customer ID of zero or below skips the database purge.
            if (customerID <= 0)
            {
                LogUtil.LogError("[LogoffCleaner] - skip DB cleanup, customerID <= 0");
                return;
            }

            ManualResetEvent done = new ManualResetEvent(false);
            DBObjItem dbItem = new DBObjItem(customerID);
            // Deletes the records whose sync status is 0. The callback signals the event whether
            // or not the delete succeeded.
            dbItem.DeleteAllFileFoldersBySyncStatus(0, (FuncResult<bool> retStatus) =>
            {
                if (retStatus != null && retStatus.Result)
                    LogUtil.LogInfo("[LogoffCleaner] - purge pending sync records successfully");
                else
                    LogUtil.LogError("[LogoffCleaner] - purge pending sync records failed");

                done.Set();
            });

            // Blocks the cleanup thread for up to 30 s waiting for the callback; on timeout it
            // logs and moves on.
            if (!done.WaitOne(30000))
                LogUtil.LogError("[LogoffCleaner] - DeleteAllFileFoldersBySyncStatus timed out after 30s");
        }
    }
}
