/*
 * Keeps a disk cache directory within limits using one background thread-pool loop. BeginMaintance
 * records the root and queues that loop the first time it is called. Each pass reads the size
 * limit from request configuration and checks the drive's free space. It then walks the tree,
 * deleting files past the retention window and collecting the rest with their total size, and
 * deletes oldest files first until both the size limit and the free-space floor are met. Every
 * deletion is gated by SafeDeleteCacheFile, and failures are logged rather than thrown.
 * ClearCacheFolder is a separate routine that empties and removes a whole folder tree, summing the
 * bytes it removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TALRORO.Common.Util.LongFile;
using WebDAVProxyCore.Http;
using System.Threading;
using TALRORO.Common.Model.DataSet;
using System.Collections.Concurrent;

namespace WebDAVProxyCore.Util
{
    public class CacheMaintance
    {
        /// <summary>
        /// ClearExpiredFiles removes any file whose CreationTime is more than this many days before
        /// now, whatever the cache's total size.
        /// </summary>
        private const int maxRetensionDays = 30;

        /// <summary>
        /// 單例模式
        /// </summary>
        private static CacheMaintance singleton = null;
        /// <summary>
        /// The double-checked lock on locker means the instance is created only once, even when
        /// several threads reach the getter together.
        /// </summary>
        public static CacheMaintance Singleton
        {
            get
            {
                if (singleton == null)
                {
                    lock (locker)
                    {
                        if (singleton == null)
                        {
                            singleton = new CacheMaintance();
                        }
                    }
                }
                return singleton;
            }
        }

        /// <summary>
        /// Starts at the 5 GiB default (5,368,709,120 bytes); the trailing L makes the last
        /// multiplication long. The worker overwrites it on every pass with GetMaxCacheSize.
        /// </summary>
        private long maxCacheStorage = 5 * 1024 * 1024 * 1024L;
        /// <summary>
        /// Reassigned on every BeginMaintance call and read by the worker on each pass, so a later
        /// call with another root redirects the running loop.
        /// </summary>
        string appCacheRoot = "";

        /// <summary>
        /// Free-space floor for the drive holding the cache; falling below it forces deletions even
        /// when the cache is under its size limit.
        /// </summary>
        long minDriveAvailableFreeSpace = 5 * 1024 * 1024 * 1024L;

        private CacheMaintance()
        {
        }

        /// <summary>
        /// The req captured by the worker is the one from the call that starts it, and it is used
        /// for every later size lookup.
        /// </summary>
        public void BeginMaintance(string _appCacheRoot, HttpRequest req)
        {
            appCacheRoot = _appCacheRoot;

            // This double check on a static flag lets only the first call queue the worker; later
            // calls just update appCacheRoot.
            if (!runMaintainThread)
            {
                lock (objLocker)
                {
                    if (!runMaintainThread)
                    {
                        runMaintainThread = true;
                        ThreadPool.QueueUserWorkItem(
                         (obj) =>
                         {
                             // Each pass sits inside its own try, so an exception ends only that
                             // pass and not the worker.
                             while (!SystemUtil.IsShuttingDown)
                             {
                                 try
                                 {
                                     // Re-read on every pass, so a configuration change takes
                                     // effect within one five-minute cycle.
                                     maxCacheStorage = GetMaxCacheSize(req);
                                     long totalsize = 0;
                                     List<CustFileInfo> fileList = new List<CustFileInfo>();
                                     if (LongDirectory.Exists(appCacheRoot))
                                     {
                                         // Example: with a 5 GiB floor and 3 GiB free, this
                                         // becomes 2 GiB. If the drive query throws, it stays 0
                                         // and only the size limit applies.
                                         long needToFreeSpace = 0;
                                         try
                                         {
                                             //check free space
                                             string rootPath = Path.GetPathRoot(appCacheRoot);
                                             DriveInfo drive = new DriveInfo(rootPath);
                                             long availableFreeSpace = drive.AvailableFreeSpace;
                                             if (availableFreeSpace < minDriveAvailableFreeSpace)
                                             {
                                                 needToFreeSpace = minDriveAvailableFreeSpace - availableFreeSpace;
                                             }
                                         }
                                         catch (Exception ex)
                                         {
                                             LogUtil.LogError(ex.Message + "  --  " + ex.StackTrace);
                                         }

                                         // Fills fileList with the surviving files and totalsize
                                         // with their byte sum; deleted expired files are not
                                         // counted.
                                         ClearExpiredFiles(appCacheRoot, fileList, ref totalsize);
                                         //clear space
                                         if ((totalsize > maxCacheStorage) || (needToFreeSpace > 0))
                                         {
                                             // Sorts by CreationTime ascending so the oldest files
                                             // are deleted first.
                                             fileList.Sort(
                                                 delegate (CustFileInfo a, CustFileInfo b)
                                                 {
                                                     if (a.CreationTime > b.CreationTime)
                                                         return 1;
                                                     else if (a.CreationTime == b.CreationTime)
                                                         return 0;
                                                     else if (a.CreationTime < b.CreationTime)
                                                         return -1;
                                                     return 0;
                                                 });
                                             foreach (CustFileInfo fileinfo in fileList)
                                             {
                                                 // A file ending in ".part" is kept for six hours
                                                 // after creation.
                                                 if (fileinfo.Name.EndsWith(".part"))//如果是快取慢檔，保留6小時之久。
                                                 {
                                                     if (fileinfo.CreationTime > getBaseTime().AddHours(-6))
                                                     {
                                                         continue;
                                                     }
                                                 }
                                                 try
                                                 {
                                                     // No file younger than three hours is deleted for
                                                     // size, so a pass may end above its targets and
                                                     // leave the excess for a later pass.
                                                     if ((getBaseTime() - fileinfo.CreationTime).TotalHours < 3)
                                                     {
                                                         continue;
                                                     }

                                                     SafeDeleteCacheFile deleteCheck = new SafeDeleteCacheFile(fileinfo.Name);
                                                     if (!deleteCheck.AllowToDelete())
                                                     {
                                                         continue;
                                                     }
                                                     LogUtil.LogInfo("[Cache] - Delete " + fileinfo.Name + " from cache because maximum size reached.");

                                                     LongFile.Delete(fileinfo.Name);
                                                 }
                                                 catch (Exception ex)
                                                 {
                                                     LogUtil.LogError(ex.Message + "  --  " + ex.StackTrace);
                                                     // A failed delete skips the counter updates below,
                                                     // so it frees nothing in the accounting.
                                                     continue;
                                                 }
                                                 // Example: totalsize 6 GiB, limit 5 GiB,
                                                 // needToFreeSpace 0. Deleting a 1.5 GiB file leaves
                                                 // 4.5 GiB, so the check below stops the loop.
                                                 if (totalsize > 0)
                                                 {
                                                     totalsize -= fileinfo.Size;
                                                 }
                                                 if (needToFreeSpace > 0)
                                                 {
                                                     needToFreeSpace -= fileinfo.Size;
                                                 }
                                                 // Stops once the total is strictly under the limit
                                                 // and any free-space shortfall is covered.
                                                 if ((totalsize < maxCacheStorage) && (needToFreeSpace <= 0))
                                                 {
                                                     break;
                                                 }
                                             }
                                         }
                                         fileList.Clear();
                                     }
                                 }
                                 catch (Exception ex)
                                 {
                                     LogUtil.LogError(ex.Message + "  --  " + ex.StackTrace);
                                 }

                                 // 3000 sleeps of 100 ms make about five minutes, while a shutdown
                                 // is still noticed within about 100 ms.
                                 for (int i = 0; i < 300000 && !SystemUtil.IsShuttingDown; i += 100) //every 5 minute check
                                 {
                                     Thread.Sleep(100);
                                 }
                             }
                         });
                    }
                }
            }
        }

        /// <summary>
        /// Reads MaximumCacheSize from the configuration of the request's ConstructDataSet. An
        /// empty value or a negative result falls back to 5 GiB. A value of 0 is kept, which makes
        /// any non-empty cache exceed the limit.
        /// </summary>
        public long GetMaxCacheSize(HttpRequest req)
        {
            long maxsize = 0;
            ConstructDataSet cds = req.GetConstructDataSet(req.WindowsSSID);
            string val = cds.configHelper.GetValue("MaximumCacheSize");
            if (!string.IsNullOrEmpty(val))
            {
                maxsize = StringUtil.StrToLong(val);
            }
            else
            {
                maxsize = 5 * 1024 * 1024 * 1024L;
            }

            if (maxsize < 0)
            {
                maxsize = 5 * 1024 * 1024 * 1024L;
            }
            return maxsize;
        }

        /// <summary>
        /// Static, set once and never cleared, so the worker is started only once per process.
        /// </summary>
        private static bool runMaintainThread = false;
        private static readonly object objLocker = new object();

        /// <summary>
        /// Walks the tree depth-first and deletes files older than the retention window when
        /// SafeDeleteCacheFile allows. An expired file whose deletion is refused or fails is
        /// neither deleted nor counted. Every other file is added to fileList and its size to
        /// totalSize.
        /// </summary>
        static void ClearExpiredFiles(string rootPath, List<CustFileInfo> fileList, ref long totalSize)
        {
            string[] allfiles = LongDirectory.GetFiles(rootPath);
            foreach (string file in allfiles)
            {
                CustFileInfo fileinfo = LongFile.GetInfo(file);
                if (fileinfo.CreationTime < getBaseTime().AddDays(-maxRetensionDays))
                {
                    try
                    {
                        SafeDeleteCacheFile deleteCheck = new SafeDeleteCacheFile(file);
                        if (!deleteCheck.AllowToDelete())
                        {
                            continue;
                        }
                        LogUtil.LogInfo("[Cache] - Delete " + file + " from cache because it has been expired.");
                        LongFile.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.LogError(ex.Message + "  -- " + ex.StackTrace);
                    }
                }
                else
                {
                    totalSize += fileinfo.Size;
                    fileList.Add(fileinfo);
                }
            }

            string[] alldirs = LongDirectory.GetDirectories(rootPath);
            foreach (string dir in alldirs)
            {
                ClearExpiredFiles(dir, fileList, ref totalSize);
            }


            // After the subfolders are processed, the folder is listed again; if it now holds no
            // files and no subfolders, it is removed non-recursively. This can remove the cache
            // root itself, and later passes then skip their work until the root exists again.
            try
            {
                alldirs = LongDirectory.GetDirectories(rootPath);
                allfiles = LongDirectory.GetFiles(rootPath);
                if (alldirs == null || alldirs.Length == 0)
                {
                    if (allfiles == null || allfiles.Length == 0)
                    {
                        LogUtil.LogInfo("[Cache] - Delete " + rootPath + " from cache because it has been expired.");
                        LongDirectory.Delete(rootPath, false);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message + "  -- " + ex.StackTrace);
            }
        }

        /// <summary>
        /// The one source of "now" (local time) for every age check in this class.
        /// </summary>
        private static DateTime getBaseTime()
        {
            return DateTime.Now;
        }

        private static readonly object locker = new object();

        /// <summary>
        /// Returns early if the folder does not exist. Deletes each existing file that
        /// SafeDeleteCacheFile allows and adds its size to totalSize only when the delete succeeds.
        /// It then recurses into subfolders and finally tries to delete the folder itself, logging
        /// and swallowing any failure.
        /// </summary>
        public static void ClearCacheFolder(string rootPath, ref long totalSize)
        {
            if (!LongDirectory.Exists(rootPath))
            {
                return;
            }

            string[] allfiles = LongDirectory.GetFiles(rootPath);
            foreach (string file in allfiles)
            {
                CustFileInfo fileinfo = LongFile.GetInfo(file);
                if (fileinfo.Exists)
                {
                    try
                    {
                        SafeDeleteCacheFile deleteCheck = new SafeDeleteCacheFile(file);
                        if (!deleteCheck.AllowToDelete())
                        {
                            continue;
                        }
                        LongFile.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.LogError(ex.Message + "  -- " + ex.StackTrace);
                        continue;
                    }
                    totalSize += fileinfo.Size;
                }
            }

            string[] alldirs = LongDirectory.GetDirectories(rootPath);
            foreach (string dir in alldirs)
            {
                ClearCacheFolder(dir, ref totalSize);
            }

            try
            {
                LongDirectory.Delete(rootPath);
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message + "  -- " + ex.StackTrace);
            }
        }
    }
}
