/*
 * Tracks file lock records in memory for each customer, and keeps two process-wide path
 * registries. Each LockManager binds to its customer's dictionary inside a static map, so every
 * instance created for the same customer ID sees the same locks. Keys are paths lowercased with
 * backslashes as separators. Add, GetLockByFilePath, Remove and RemoveByParent all serialize on
 * one static lock, and GetLockByFilePath never hands back an expired record. The static "opening
 * IO" and read-only registries are keyed by the hash code of the path string and take no lock.
 * ClearAll empties the locks of every customer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using TALRORO.Common;
using WebDAVProxyCore.CommandHandler.Entity;
using WebDAVProxyCore.StorageProvider;

namespace WebDAVProxyCore.Util
{
    public class LockManager
    {
        /// <summary>
        /// Customer ID mapped to that customer's lock dictionary; shared by all instances.
        /// </summary>
        private static ConcurrentDictionary<long, ConcurrentDictionary<String, LockInfo>> sdLockInfo = new ConcurrentDictionary<long, ConcurrentDictionary<String, LockInfo>>();
        /// <summary>
        /// Maps a path's hash code to a process name; it is read and written only through the
        /// static *LockOpeningIO methods.
        /// </summary>
        private static ConcurrentDictionary<int, string> lockOpeningIODict = new ConcurrentDictionary<int, string> { };

        /// <summary>
        /// Maps a path's hash code to the path itself; lookups only test the key.
        /// </summary>
        private static ConcurrentDictionary<int, String> readOnlyDict = new ConcurrentDictionary<int, String>();

        private ConcurrentDictionary<string, LockInfo> dictLockPaths;

        private static readonly object lockInLockManagerObj = new object();
        
        public long custID { get; set; }

        public LockManager(long _custID)
        {
            this.custID = _custID;
            // TryGetValue avoids an allocation when the entry already exists. If two threads race
            // to create it, GetOrAdd returns the dictionary that won, so both instances end up
            // sharing it.
            if (!sdLockInfo.TryGetValue(_custID, out dictLockPaths))
            {
                dictLockPaths = new ConcurrentDictionary<string, LockInfo>();
                dictLockPaths = sdLockInfo.GetOrAdd(_custID, dictLockPaths);
            }
        }

        private String pathTokey(string filePath)
        {
            // Example: "Docs/Report.DOCX" becomes "docs\report.docx", so keys ignore case and
            // separator style.
            return filePath.Replace("/", "\\").ToLower();
        }

        public LockInfo GetLockByFilePath(string filePath, bool autoExtend)
        {
            lock (lockInLockManagerObj)
            {
                try
                {
                    string key = pathTokey(filePath);

                    LockInfo info = null;
                    if (this.dictLockPaths.TryGetValue(key, out info))
                    {
                        // An expired record is never returned. Without autoExtend, the caller gets
                        // null and the record stays stored. With autoExtend, the cloud provider is
                        // asked to lock the path again and the entry is read again; if the stored
                        // record is still expired, it is removed and null is returned. If the
                        // second read finds nothing, TryGetValue sets info to null.
                        if (info.IsExpired)
                        {
                            if (!autoExtend)
                            {
                                LogUtil.LogInfo($"Lock path={filePath} is Expired at {DateTime.Now}, lockowner={info.LockOwner}");
                                info = null;
                            }
                            else
                            {
                                CloudStorageProvider provider = new CloudStorageProvider(custID);
                                LockInfo lockInfo = new LockInfo();
                                lockInfo.ExpirationInSecond = 0;
                                LockResult ret = provider.TrytoLockfileByPath(filePath, lockInfo);
                                if (this.dictLockPaths.TryGetValue(key, out info))
                                {
                                    if (info.IsExpired)
                                    {
                                        this.dictLockPaths.TryRemove(key, out info);
                                        info = null;
                                    }
                                }
                            }

                        }
                    }
                    return info;
                }
                catch (Exception err)
                {
                    // An exception is logged and reported to the caller as "no lock".
                    LogUtil.LogError(err);
                }
                return null;
            }
        }

        public void Remove(string filePath)
        {
            lock (lockInLockManagerObj)
            {
                string key = pathTokey(filePath);
                LogUtil.LogInfo($"Lock path={filePath}, key={key}, try to remove");
                LockInfo info = null;
                this.dictLockPaths.TryRemove(key, out info);
            }
        }


        public void RemoveByParent(string parent)
        {
            lock (lockInLockManagerObj)
            {
                List<String> list = new List<string>();
                // Collects the keys whose parent path, as Utility.GetParentPath gives it, matches
                // the given parent once both are normalized the same way. Removal happens in a
                // second pass.
                foreach (var pair in this.dictLockPaths)
                {
                    String strParent = Utility.GetParentPath(pair.Key);
                    String strParent1 = strParent.Replace("/", "\\").ToLower();
                    String strParent2 = parent.Replace("/", "\\").ToLower();

                    if (String.Compare(strParent2, strParent1, true) == 0)
                    {
                        list.Add(pair.Key);
                    }
                }

                foreach (var key in list)
                {
                    LockInfo info = new LockInfo();
                    // Remove takes the same lock again. C# lock is reentrant on the same thread,
                    // so this nested call does not block.
                    Remove(key);
                }
            }
        }

        public bool Add(string filePath, LockInfo lockInfo)
        {
            return AddorUpdate(filePath, lockInfo);
        }

        public void ReplacePath(string oldPath, string dest)
        {
            // With autoExtend false, an expired lock reads as null, so only a live lock is moved.
            // The old key is removed before the record is added under the new path.
            LockInfo lockInfo = GetLockByFilePath(oldPath, false);
            if (lockInfo != null)
            {
                this.Remove(oldPath);
                this.Add(dest, lockInfo);
            }
        }

        public bool AddorUpdate(string filePath, LockInfo lockInfo)
        {
            lock (lockInLockManagerObj)
            {
                string key = pathTokey(filePath);
                LogUtil.LogInfo($"Lock path={filePath}, key={key}, try to add, lockowner={lockInfo.LockOwner}");

                int interval = 60 * 10;
                var ds = ConstructDataSet.GetDataSetByCustomerID(0);
                String strUser = "";
                if (WellaNoSystem.Instance.Customer != null)
                {
                    strUser = WellaNoSystem.Instance.Customer.Username;
                }
                if (ds != null && ds.Customer != null)
                {
                    strUser = ds.Customer.Username;
                }

                if (String.Compare(lockInfo.LockOwner, strUser, true) != 0)
                    interval = 60 * 1;

                // A second lock on the same path replaces the first record; in both branches
                // lockInfo ends up stored under the key.
                if (!this.dictLockPaths.ContainsKey(key))
                    return this.dictLockPaths.TryAdd(key, lockInfo);
                else
                {
                    //Replace with new lockInfo
                    this.dictLockPaths[key] = lockInfo;
                    return true;
                }
            }
        }

        public static Boolean FindLockOpeningIO(String path)
        {
            string processName;
            // Keyed by GetHashCode of the exact string, so the same path written with different
            // case or separators is a different entry.
            return lockOpeningIODict.TryGetValue(path.GetHashCode(), out processName);
        }

        public static Boolean AddLockOpeningIO(String path, String processName)
        {
            // When the path is already registered, TryAdd returns false and keeps the earlier
            // process name.
            return lockOpeningIODict.TryAdd(path.GetHashCode(), processName);
        }

        public static Boolean RemoveLockOpeningIO(String path)
        {
            string processName;
            return lockOpeningIODict.TryRemove(path.GetHashCode(), out processName);
        }

        public static bool FindReadOnlyFile(string path)
        {
            string path1;
            return readOnlyDict.TryGetValue(path.GetHashCode(), out path1);
        }

        public static bool AddReadOnlyFile(string path)
        {
            return readOnlyDict.TryAdd(path.GetHashCode(), path);
        }

        public static bool RemoveReadOnlyFile(string path)
        {
            string path1;
            return readOnlyDict.TryRemove(path.GetHashCode(), out path1);
        }

        public static ConcurrentDictionary<int, string> GetAll()
        {
            // Returns the live dictionary, so callers see and can change the registry directly.
            return readOnlyDict;
        }

        public static void ClearAll()
        {
            lock (lockInLockManagerObj)
            {
                // Inner dictionaries are cleared before the outer map because existing LockManager
                // instances hold a reference to their customer's dictionary. Clearing only the
                // outer map would leave their locks visible. The two static path registries are
                // not touched here.
                foreach (var p in sdLockInfo)
                {
                    p.Value.Clear();
                }

                sdLockInfo.Clear();
            }
        }

    }
}
