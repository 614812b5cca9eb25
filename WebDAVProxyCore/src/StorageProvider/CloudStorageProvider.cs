/*
 * Serves one customer's cloud storage to the WebDAV and drive layers. Incoming paths are first
 * turned into cloud paths. ListFolder answers from the local DB while CloudCache marks a folder
 * fresh; otherwise it refreshes the DB from the cloud. Item lookups search the parent's listing
 * for the name. File bytes live in a per-customer cache folder: reads download into it under a
 * per-path monitor, writes change it in place, and Upload or Put send it back, after which the
 * parent's listing is dropped. Locks are taken in the cloud and recorded in the customer's
 * LockManager.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TALRORO.Common;
using TALRORO.Common.Util.LongFile;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAV.SQLiteClient;
using WebDAVProxyCore.CommandHandler.Entity;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.StorageProvider
{
    /// <summary>
    /// The customer's cloud storage: listings from the cloud API, kept in the local DB and trusted for a
    /// few seconds; file contents through a local cache folder (downloaded on first read, written locally
    /// and then uploaded); locks in the cloud and in the LockManager.
    /// Paths given to the interface are WebDAV paths ("/a/b.txt") relative to the root path, or cloud paths
    /// ("\root\a\b.txt", as the drives pass them); items carry cloud paths ("\a\b.txt") in ObjPath.
    /// </summary>
    public class CloudStorageProvider : IStorageProvider
    {
        /// <summary>How long a folder listing is served from the local DB.</summary>
        public static TimeSpan ListingLifetime = TimeSpan.FromSeconds(10);

        /// <summary>Lock lifetime when the client names none.</summary>
        public const int DefaultLockSeconds = 3600;

        /// <summary>
        /// Shared by every provider instance and keyed case-insensitively, so threads touching the
        /// same path through any instance take the same monitor; entries stay once added.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> fileLocks = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        protected long custID;
        protected string rootPath;
        protected string winSSID;
        public DBUtil fileDBUtil;
        protected SvcAPIUtil svcAPI;

        public CloudStorageProvider(long custID)
            : this(custID, "", "")
        {
        }

        public CloudStorageProvider(long custID, string rootPath, string winSSID)
        {
            this.custID = custID;
            // Stored with backslashes and no trailing one; for example "/root/" becomes "\root",
            // so GetCloudPath can append "\a" to it.
            this.rootPath = (rootPath ?? "").Replace('/', '\\').TrimEnd('\\');
            this.winSSID = winSSID ?? "";
            fileDBUtil = new DBUtil(custID);
            svcAPI = new SvcAPIUtil(custID);
        }

        #region paths

        /// <summary>
        /// "/a/b" under the root path as the cloud path "\root\a\b"; "/" is the root itself.
        /// </summary>
        public string GetCloudPath(string relativePath)
        {
            // Input that starts with "\\" (a share path) keeps its form and gets no root prefix;
            // only its trailing backslashes are trimmed.
            string p = (relativePath ?? "").Replace('/', '\\');
            if (p.StartsWith("\\\\"))
            {
                return p.TrimEnd('\\');
            }
            // Normalises to exactly one leading backslash: "/a/b/" becomes "\a\b", and "/" or ""
            // becomes "\". With root "\root" these give "\root\a\b" and "\root".
            p = "\\" + p.Trim('\\');
            if (string.IsNullOrEmpty(rootPath))
            {
                return p;
            }
            return p == "\\" ? rootPath : rootPath + p;
        }

        /// <summary>
        /// A cloud path, or a WebDAV path (with '/') turned into one.
        /// </summary>
        protected string ToCloudPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return GetCloudPath("/");
            }
            // Any '/' marks a WebDAV path. A path with only '\' is taken as a cloud path already
            // and gets no root prefix, so "\root\a.txt" stays as it is.
            if (path.IndexOf('/') >= 0)
            {
                return GetCloudPath(path);
            }
            return path;
        }

        /// <summary>
        /// The cache folder of the customer: &lt;cache root&gt;/LocalCache/&lt;customer ID&gt;.
        /// </summary>
        public string GetCacheFolder()
        {
            return Path.Combine(ReqCache.GetCacheRootFolder(), "LocalCache", custID.ToString());
        }

        /// <summary>
        /// The local cache file of a cloud path: own files under "My Storage", shares ("\\owner\...")
        /// under "My Storage/WellaNoShare".
        /// </summary>
        public string GetLocalPath(string cloudPath)
        {
            string p = ToCloudPath(cloudPath);
            // For example "\a\b.txt" maps to <cache>/My Storage/a/b.txt and "\\owner\x.txt" to
            // <cache>/My Storage/WellaNoShare/owner/x.txt, because the split drops empty parts.
            List<string> parts = new List<string> { GetCacheFolder(), "My Storage" };
            if (p.StartsWith("\\\\"))
            {
                parts.Add("WellaNoShare");
            }
            parts.AddRange(p.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries));
            return Path.Combine(parts.ToArray());
        }

        public string GetLocalCachePath(ObjItem item)
        {
            // A LocalPath already on the item wins, as CreateObjItem sets one. Otherwise CloudPath
            // decides, or ObjPath when CloudPath is empty.
            if (!string.IsNullOrEmpty(item.LocalPath))
            {
                return item.LocalPath;
            }
            return GetLocalPath(string.IsNullOrEmpty(item.CloudPath) ? item.ObjPath : item.CloudPath);
        }

        public object GetFileLock(string path)
        {
            // Returns the same object for a path in any letter case, such as "\A.txt" and
            // "\a.txt", for use with lock. A null path shares the empty-string entry.
            return fileLocks.GetOrAdd(path ?? "", key => new object());
        }

        public void ReleaseFileLock(string path)
        {
        }

        private static string CloudParent(string cloudPath)
        {
            return Utility.GetParentPath(cloudPath);
        }

        private static string CloudName(string cloudPath)
        {
            return Utility.GetThisName(cloudPath);
        }

        private static string CloudCombine(string parent, string name)
        {
            // Adds a separator only when one is missing: ("\", "x") gives "\x" and ("\a", "x")
            // gives "\a\x".
            return parent.EndsWith("\\") ? parent + name : parent + "\\" + name;
        }

        #endregion

        #region listing and info

        /// <summary>
        /// Forgets the cached listing of a folder, so the next listing asks the cloud.
        /// </summary>
        public void InvalidateFolderListCache(string path)
        {
            // Only the freshness mark goes; the folder's DB rows stay until the next cloud listing
            // replaces them.
            CloudCache.Remove(ToCloudPath(path), custID);
        }

        /// <summary>
        /// The children of a cloud folder: from the local DB while the listing is fresh, else from the cloud.
        /// Null when the folder can not be listed.
        /// </summary>
        protected List<ObjItemBase> ListFolder(string cloudPath, bool allowCache)
        {
            // The cloud is skipped only when both hold: the folder is marked fresh and the DB read
            // succeeds. A failed DB read falls through to the cloud.
            if (allowCache && CloudCache.Contains(cloudPath, custID))
            {
                FuncResult<List<ObjItemBase>> cached = fileDBUtil.GetObjItemsByParentPathSync(cloudPath);
                if (cached != null && cached.Result && cached.ObjValue != null)
                {
                    return cached.ObjValue;
                }
            }
            bool changed;
            // Refreshes the folder's DB rows as a side effect and returns the cloud's list, not
            // the DB's.
            List<ObjItemBase> list = svcAPI.RefreshListFromServer(cloudPath, true, out changed);
            if (list == null)
            {
                return null;
            }
            // Only a successful listing is marked fresh, for ListingLifetime (10 seconds by
            // default) from now.
            CloudCache.Set(cloudPath, custID, false, DateTime.Now.Add(ListingLifetime));
            return list;
        }

        /// <summary>
        /// Gives an ObjItem for a listed item. An ObjItemBase that is not one is copied into a new
        /// ObjItem via CopyTo, and an empty CloudPath takes ObjPath.
        /// </summary>
        private static ObjItem ToObjItem(ObjItemBase b)
        {
            if (b == null)
            {
                return null;
            }
            ObjItem item = b as ObjItem;
            if (item == null)
            {
                b.CopyTo(out item);
            }
            if (string.IsNullOrEmpty(item.CloudPath))
            {
                item.CloudPath = item.ObjPath;
            }
            return item;
        }

        protected ObjItem FindInCloud(string cloudPath, bool allowCache)
        {
            // A root has no parent to list, so a folder item with Permission 7 is made up for it.
            if (cloudPath == "\\" || cloudPath == "\\\\")
            {
                ObjItem root = new ObjItem();
                root.ObjPath = cloudPath;
                root.CloudPath = cloudPath;
                root.ObjName = "";
                root.ObjType = (int)ObjectType.FTP_FOLDER;
                root.ModifyTime = DateTime.Now;
                root.CreateTime = DateTime.Now;
                root.Permission = 7;
                return root;
            }
            // Any other path is found by listing its parent and matching the last name
            // case-insensitively. A missing name gives null, as does a parent that cannot be
            // listed.
            List<ObjItemBase> siblings = ListFolder(CloudParent(cloudPath), allowCache);
            if (siblings == null)
            {
                return null;
            }
            string name = CloudName(cloudPath);
            ObjItemBase found = siblings.FirstOrDefault(x => string.Compare(x.ObjName, name, true) == 0);
            return ToObjItem(found);
        }

        public ObjItem GetInfoWithCache(string path)
        {
            return FindInCloud(ToCloudPath(path), true);
        }

        public List<ObjItem> GetSubFileFolderList(string parentpath, bool bGetPathListUnderThread = false, string searchPattern = null)
        {
            return SubList(ToCloudPath(parentpath), false, searchPattern);
        }

        public List<ObjItem> GetSubFileFolderListWithCache(string parentpath, bool bGetPathListUnderThread = false, string searchPattern = null)
        {
            return SubList(ToCloudPath(parentpath), true, searchPattern);
        }

        private List<ObjItem> SubList(string cloudPath, bool allowCache, string searchPattern)
        {
            List<ObjItemBase> list = ListFolder(cloudPath, allowCache);
            List<ObjItem> ret = new List<ObjItem>();
            if (list == null)
            {
                // A folder that cannot be listed gives an empty list rather than null.
                return ret;
            }
            foreach (ObjItemBase b in list)
            {
                if (string.IsNullOrEmpty(searchPattern) || MatchPattern(b.ObjName, searchPattern))
                {
                    ret.Add(ToObjItem(b));
                }
            }
            return ret;
        }

        private static bool MatchPattern(string name, string pattern)
        {
            // Turns the wildcard into an anchored regex where '*' is any run, '?' is one character
            // and the rest is literal. For example "*.txt" matches "a.TXT" but not "a.txt.bak".
            string regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(name ?? "", regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        public bool IsFileExist(ObjItem item)
        {
            if (item == null)
            {
                return false;
            }
            string cloudPath = string.IsNullOrEmpty(item.CloudPath) ? item.ObjPath : item.CloudPath;
            // True when the cloud listing has the item or, failing that, when its cache file
            // exists, so a file created locally but not yet uploaded still counts.
            return FindInCloud(ToCloudPath(cloudPath), true) != null || LongFile.Exists(GetLocalCachePath(item));
        }

        public CustFileInfo GetCacheFileInfo(ObjItem obj)
        {
            return LongFile.GetInfo(GetLocalCachePath(obj));
        }

        public ObjItem CreateObjItem(string path)
        {
            string cloudPath = ToCloudPath(path);
            ObjItem item = new ObjItem();
            item.ObjPath = cloudPath;
            item.CloudPath = cloudPath;
            item.ObjName = CloudName(cloudPath);
            // Made as a file without any cloud lookup; LocalPath is set here so GetLocalCachePath
            // returns it.
            item.ObjType = (int)ObjectType.FTP_FILE;
            item.CustomerID = custID;
            item.CreateTime = DateTime.Now;
            item.ModifyTime = DateTime.Now;
            item.LocalPath = GetLocalPath(cloudPath);
            return item;
        }

        public AccountBalance GetAccountBalance(bool quickSet)
        {
            FuncResult<AccountBalance> ret = svcAPI.APIGetAccountBalance();
            return ret != null && ret.Result ? ret.ObjValue : null;
        }

        #endregion

        #region content

        /// <summary>
        /// Puts the cloud file into its cache file unless the cache already holds this version (same size,
        /// modify time not older than the cloud's). 0 on success, -1 on failure.
        /// </summary>
        public int DownloadFileWithProgress(ObjItem item, long offset, long length, string localPath)
        {
            CustFileInfo cached = LongFile.GetInfo(localPath);
            if (cached.Exists && cached.Size == item.ObjSize && Utility.CompareTimeIgnoreMilliseconds(cached.LastModifyTime, item.ModifyTime) >= 0)
            {
                return 0;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(localPath));
            string partPath = localPath + ".part";
            FuncResult<ObjItemBase> ret;
            using (FileStream fs = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // A fresh item carrying only path, name and size is sent, with the cloud path
                // taken from CloudPath or else ObjPath.
                ObjItem cloudItem = new ObjItem();
                cloudItem.ObjPath = string.IsNullOrEmpty(item.CloudPath) ? item.ObjPath : item.CloudPath;
                cloudItem.ObjName = item.ObjName;
                cloudItem.ObjSize = item.ObjSize;
                // The API leaves the stream open (ToDisposeFStream is false), and this using block
                // closes it before the move.
                ret = svcAPI.APIDownloadFile(cloudItem, fs, null);
            }
            if (ret == null || !ret.Result)
            {
                LogUtil.LogError("[CloudStorageProvider] - Download " + item.ObjPath + " failed: " + ret?.Description);
                Utility.DeleteFile(partPath);
                return -1;
            }
            // The old cache file is removed first because File.Move without overwrite fails when
            // the target exists.
            if (File.Exists(localPath))
            {
                File.Delete(localPath);
            }
            File.Move(partPath, localPath);
            // The cache file takes the cloud's modify time, so the freshness check above finds it
            // current next time.
            if (item.ModifyTime > DateTime.MinValue)
            {
                File.SetLastWriteTime(localPath, item.ModifyTime);
            }
            return 0;
        }

        /// <summary>
        /// The file's content from its cache file, from offset; count bytes, or to the end when count is 0.
        /// </summary>
        public Stream Get(ObjItem obj, long offset, long count)
        {
            string localPath = GetLocalCachePath(obj);
            // The download runs under the path's monitor, so two readers never fetch the same file
            // at once. The stream is opened after the monitor is released.
            lock (GetFileLock(obj.ObjPath))
            {
                if (DownloadFileWithProgress(obj, 0, obj.ObjSize, localPath) != 0)
                {
                    return null;
                }
            }
            return new CustFileStream(localPath, offset, count);
        }

        public int Read(ObjItem item, IntPtr buffer, uint bufferLength, long offset, out int bytesRead)
        {
            return ReadFast(item, buffer, (int)bufferLength, offset, out bytesRead);
        }

        public virtual int ReadFast(ObjItem item, IntPtr buffer, int bufferLength, long offset, out int bytesRead)
        {
            bytesRead = 0;
            if (item == null)
            {
                return -1;
            }
            string localPath = GetLocalCachePath(item);
            lock (GetFileLock(item.ObjPath))
            {
                // A file with local writes not yet uploaded is read from its cache as it is,
                // because a download would overwrite those writes.
                if (!item.HasDataBeenWritten && DownloadFileWithProgress(item, 0, item.ObjSize, localPath) != 0)
                {
                    return -1;
                }
                // The method returns 0 with the count in bytesRead; it returns -1 only for a null
                // item or a failed download.
                bytesRead = FSUtil.ReadAt(localPath, buffer, bufferLength, offset);
            }
            return 0;
        }

        public int Write(ObjItem item, IntPtr buffer, uint bytesToWrite, long offset, out int bytesWritten)
        {
            return WriteFast(item, buffer, (int)bytesToWrite, offset, out bytesWritten, false);
        }

        /// <summary>
        /// Writes into the cache file (offset below 0 appends); paging I/O does not grow the file.
        /// The file is uploaded by Upload.
        /// </summary>
        public virtual int WriteFast(ObjItem item, IntPtr buffer, int bytesToWrite, long offset, out int bytesWritten, bool bPagingIo)
        {
            bytesWritten = 0;
            if (item == null)
            {
                return -1;
            }
            string localPath = GetLocalCachePath(item);
            lock (GetFileLock(item.ObjPath))
            {
                // WriteAt reports the file's resulting length, which becomes the item's size.
                bytesWritten = FSUtil.WriteAt(localPath, buffer, bytesToWrite, offset, bPagingIo, out long length);
                // A paging write that wrote nothing leaves the size, the time and the written flag
                // untouched.
                if (bPagingIo && bytesWritten == 0)
                {
                    return 0;
                }
                item.ObjSize = length;
                item.ModifyTime = DateTime.Now;
                // Marks local changes, so reads stop downloading over them until Upload clears the
                // flag.
                item.HasDataBeenWritten = true;
            }
            return 0;
        }

        /// <summary>
        /// Uploads the item's cache file to its cloud path and records the new version.
        /// </summary>
        public bool Upload(ObjItem item, Action<ProgressInfo> pHandler)
        {
            if (item == null)
            {
                return false;
            }
            string cloudPath = ToCloudPath(string.IsNullOrEmpty(item.CloudPath) ? item.ObjPath : item.CloudPath);
            string localPath = GetLocalCachePath(item);
            // Without a cache file there is nothing to send, so false is returned without a cloud
            // call.
            if (!File.Exists(localPath))
            {
                return false;
            }
            FuncResult<long> ret;
            lock (GetFileLock(item.ObjPath))
            {
                // The time read and the upload run under the path's monitor, which WriteFast also
                // takes, so no write through this provider lands mid-upload. The cache file's last
                // write time becomes the cloud modify time.
                DateTime modify = File.GetLastWriteTime(localPath);
                ret = svcAPI.APIUploadFile(CloudParent(cloudPath), CloudName(cloudPath), localPath, modify, pHandler, true);
            }
            // The parent's listing is dropped on success and failure alike, so the next listing
            // asks the cloud.
            InvalidateFolderListCache(CloudParent(cloudPath));
            if (ret == null || !ret.Result)
            {
                LogUtil.LogError("[CloudStorageProvider] - Upload " + cloudPath + " failed: " + ret?.Description);
                return false;
            }
            // Cleared only on success, so after a failed upload reads keep using the local bytes.
            item.HasDataBeenWritten = false;
            return true;
        }

        /// <summary>
        /// Stores the body into the cache file of the path and uploads it.
        /// </summary>
        public bool Put(string path, Stream srcStream, Action<ProgressInfo> pHandler)
        {
            ObjItem item = CreateObjItem(ToCloudPath(path));
            string localPath = item.LocalPath;
            lock (GetFileLock(item.ObjPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                string partPath = localPath + ".upload";
                using (FileStream fs = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    srcStream.CopyTo(fs);
                }
                if (File.Exists(localPath))
                {
                    File.Delete(localPath);
                }
                File.Move(partPath, localPath);
            }
            // Upload runs after the monitor is released and takes it again itself.
            if (Upload(item, pHandler))
            {
                return true;
            }
            // bytes that never reached the cloud are no copy of it
            Utility.DeleteFile(localPath);
            return false;
        }

        #endregion

        #region folders, moves, copies, deletes

        public EnumCreateDirResult CreateDirectory(string parentPath, string name)
        {
            // Empty names, and names that Utility.IsSystemFile flags, are refused before any cloud
            // call.
            if (string.IsNullOrEmpty(name) || Utility.IsSystemFile(name))
            {
                return EnumCreateDirResult.SystemReserved;
            }
            string parentCloud = ToCloudPath(parentPath);
            // The parent may come from the cached listing, but the name check on the next step
            // always asks the cloud.
            ObjItem parent = FindInCloud(parentCloud, true);
            if (parent == null || parent.ObjType != (int)ObjectType.FTP_FOLDER)
            {
                return EnumCreateDirResult.Conflict;
            }
            if (FindInCloud(CloudCombine(parentCloud, name), false) != null)
            {
                return EnumCreateDirResult.Conflict;
            }
            FuncResult<bool> ret = svcAPI.APICreateFolder(parentCloud, name);
            InvalidateFolderListCache(parentCloud);
            if (ret != null && ret.Result)
            {
                return EnumCreateDirResult.Successful;
            }
            // Statuses 7 and 8 map to PermissionDenied; any other failure, or no result at all, is
            // Conflict.
            return ret != null && (ret.status == 7 || ret.status == 8) ? EnumCreateDirResult.PermissionDenied : EnumCreateDirResult.Conflict;
        }

        public EnumCreateDirResult CreateDirectoryWithParentCheck(string parentPath, string name)
        {
            string parentCloud = ToCloudPath(parentPath);
            // A missing parent is created first by recursing on its own parent and name, so
            // missing levels are made from the top down. The first level that fails returns its
            // result.
            if (FindInCloud(parentCloud, true) == null)
            {
                string relParent = Utility.GetParentPath(parentPath);
                EnumCreateDirResult r = CreateDirectoryWithParentCheck(relParent, Utility.GetThisName(parentPath));
                if (r != EnumCreateDirResult.Successful)
                {
                    return r;
                }
            }
            return CreateDirectory(parentPath, name);
        }

        public bool Delete(string path)
        {
            string cloudPath = ToCloudPath(path);
            // The item is looked up fresh from the cloud, because the folder flag sent to
            // APIDelete comes from its type.
            ObjItem item = FindInCloud(cloudPath, false);
            if (item == null)
            {
                return false;
            }
            FuncResult<bool> ret = svcAPI.APIDelete(cloudPath, item.ObjType == (int)ObjectType.FTP_FOLDER);
            InvalidateFolderListCache(CloudParent(cloudPath));
            if (ret == null || !ret.Result)
            {
                return false;
            }
            // After the cloud delete, the DB row, the recorded lock and the cache copy go too; a
            // folder also loses its own cached listing and its cache folder.
            fileDBUtil.DeleteItemByPath(cloudPath, r => { });
            new LockManager(custID).Remove(cloudPath);
            string localPath = GetLocalPath(cloudPath);
            if (item.ObjType == (int)ObjectType.FTP_FOLDER)
            {
                InvalidateFolderListCache(cloudPath);
                if (Directory.Exists(localPath))
                {
                    Directory.Delete(localPath, true);
                }
            }
            else
            {
                Utility.DeleteFile(localPath);
            }
            return true;
        }

        /// <summary>
        /// Moves or renames; an existing destination is replaced only when replace or overwrite is set.
        /// </summary>
        public bool Move(string srcPath, string dest, int processID = 0, bool replace = false, bool overwrite = false, bool bFolder = false, bool isSilent = false, bool isIgnoreFinder = false)
        {
            // Either replace or overwrite allows replacing the destination; the other parameters
            // do not affect the move.
            return Transfer(ToCloudPath(srcPath), ToCloudPath(dest), true, replace || overwrite);
        }

        public bool Copy(string srcPath, string destPath, bool overwrite)
        {
            return Transfer(ToCloudPath(srcPath), ToCloudPath(destPath), false, overwrite);
        }

        private bool Transfer(string srcCloud, string destCloud, bool isMove, bool overwrite)
        {
            ObjItem src = FindInCloud(srcCloud, false);
            if (src == null)
            {
                return false;
            }
            bool isFolder = src.ObjType == (int)ObjectType.FTP_FOLDER;
            string srcParent = CloudParent(srcCloud);
            string destParent = CloudParent(destCloud);
            // A destination that differs only in case from the source skips the existence check,
            // so a case-only rename works without overwrite.
            if (string.Compare(srcCloud, destCloud, true) != 0 && FindInCloud(destCloud, false) != null && !overwrite)
            {
                return false;
            }

            // Sent as one copy call into the destination's parent folder under the destination's
            // last name, with isMove choosing between move and copy.
            FuncResult<bool> ret = svcAPI.APICopy(srcCloud, isFolder, destParent, isMove, overwrite, CloudName(destCloud));
            // The listings of both parents are dropped whatever the outcome.
            InvalidateFolderListCache(srcParent);
            InvalidateFolderListCache(destParent);
            if (ret == null || !ret.Result)
            {
                LogUtil.LogError("[CloudStorageProvider] - " + (isMove ? "Move " : "Copy ") + srcCloud + " to " + destCloud + " failed: " + ret?.Description);
                return false;
            }

            if (isMove)
            {
                // A move carries the cache copy, the recorded lock and the DB rows over to the new
                // path. A DB failure is only logged, since the cloud move has already happened.
                MoveLocalCache(srcCloud, destCloud, isFolder);
                new LockManager(custID).ReplacePath(srcCloud, destCloud);
                try
                {
                    fileDBUtil.UpdatePathByPath(srcCloud, destCloud);
                }
                catch (Exception ex)
                {
                    LogUtil.LogError("[CloudStorageProvider] - Move DB " + srcCloud + ": " + ex.Message);
                }
            }
            else
            {
                // the destination's cache holds the bytes it had before the copy
                string destLocal = GetLocalPath(destCloud);
                // A folder's cache tree is deleted. For a file, DeleteFile removes the stale copy
                // so the next read downloads the copied bytes.
                if (isFolder && Directory.Exists(destLocal))
                {
                    Directory.Delete(destLocal, true);
                }
                Utility.DeleteFile(destLocal);
            }
            return true;
        }

        private void MoveLocalCache(string srcCloud, string destCloud, bool isFolder)
        {
            try
            {
                string from = GetLocalPath(srcCloud);
                string to = GetLocalPath(destCloud);
                // With nothing cached at the source, there is nothing to carry over.
                if (isFolder ? !Directory.Exists(from) : !File.Exists(from))
                {
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                if (isFolder)
                {
                    // An existing cache folder at the destination is replaced whole, and a file is
                    // moved with overwrite. Errors are only logged, since the cloud has already
                    // moved the item.
                    if (Directory.Exists(to))
                    {
                        Directory.Delete(to, true);
                    }
                    Directory.Move(from, to);
                }
                else
                {
                    File.Move(from, to, true);
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[CloudStorageProvider] - Move cache " + srcCloud + ": " + ex.Message);
            }
        }

        #endregion

        #region attributes

        /// <summary>
        /// Sets the cloud file's modify time (and the cache file's times and hidden flag).
        /// </summary>
        public bool UpdateFile(string path, DateTime createUTCDate, DateTime modifyUTCDate, bool isHiddenFile)
        {
            string cloudPath = ToCloudPath(path);
            ObjItem item = FindInCloud(cloudPath, true);
            if (item == null)
            {
                return false;
            }
            bool ok = true;
            // Only a file's modify time goes to the cloud, through an edit that keeps its own name
            // and carries the new time. The creation time and the hidden flag are set on the cache
            // file only.
            if (modifyUTCDate > DateTime.MinValue && item.ObjType == (int)ObjectType.FTP_FILE)
            {
                ObjItemBase obj = new ObjItemBase();
                obj.ObjPath = cloudPath;
                obj.ObjName = item.ObjName;
                obj.ModifyTime = modifyUTCDate;
                FuncResult<bool> ret = svcAPI.APIEditFile(obj, item.ObjName, true);
                ok = ret != null && ret.Result;
                InvalidateFolderListCache(CloudParent(cloudPath));
            }
            string localPath = GetLocalPath(cloudPath);
            if (File.Exists(localPath))
            {
                if (createUTCDate > DateTime.MinValue)
                {
                    File.SetCreationTime(localPath, createUTCDate);
                }
                if (modifyUTCDate > DateTime.MinValue)
                {
                    File.SetLastWriteTime(localPath, modifyUTCDate);
                }
                FileAttributes attrs = File.GetAttributes(localPath);
                // Sets or clears only the hidden bit and leaves every other attribute as it was.
                File.SetAttributes(localPath, isHiddenFile ? attrs | FileAttributes.Hidden : attrs & ~FileAttributes.Hidden);
            }
            return ok;
        }

        public bool UpdateFileInfo(ObjItem item)
        {
            if (item == null)
            {
                return false;
            }
            bool ok = false;
            // The result comes from the callback; false stands until the callback reports success.
            fileDBUtil.UpdateObjItemByPath(ToCloudPath(item.ObjPath), item, true, r => ok = r != null && r.Result);
            return ok;
        }

        public bool UpdateAttributes(ObjItem obj)
        {
            if (obj == null)
            {
                return false;
            }
            string localPath = GetLocalCachePath(obj);
            if (File.Exists(localPath))
            {
                File.SetAttributes(localPath, (FileAttributes)obj.Attributes);
            }
            FuncResult<ObjItemBase> ret = fileDBUtil.UpdateAttributesByPath(ToCloudPath(obj.ObjPath), obj);
            // True when the DB update succeeds or, failing that, when the cache file exists, since
            // its attributes were set above.
            return ret != null && ret.Result || File.Exists(localPath);
        }

        #endregion

        #region locks

        private string CurrentUserName()
        {
            // The customer's own logon data comes first. The system's current customer is used
            // only when its ID matches; otherwise the name is empty.
            ConstructDataSet ds = ConstructDataSet.GetDataSetByCustomerID(custID);
            if (ds != null && ds.Customer != null)
            {
                return ds.Customer.Username;
            }
            ICustomers cust = WellaNoSystem.Instance.Customer;
            return cust != null && cust.CustomerID == custID ? cust.Username : "";
        }

        /// <summary>
        /// Locks the file in the cloud and records the lock. Fails with the standing lock when someone else
        /// holds one (here or in the cloud); the same owner's lock is replaced.
        /// </summary>
        public LockResult Lock(string filePath, LockInfo li)
        {
            return TrytoLockfileByPath(ToCloudPath(filePath), li);
        }

        public LockResult TrytoLockfileByPath(string cloudPath, LockInfo li)
        {
            cloudPath = ToCloudPath(cloudPath);
            LockResult result = new LockResult();
            if (li == null)
            {
                li = new LockInfo();
            }
            if (string.IsNullOrEmpty(li.LockOwner))
            {
                // The defaults are the current user as owner and DefaultLockSeconds (3600) as the
                // lifetime.
                li.LockOwner = CurrentUserName();
            }
            if (li.ExpirationInSecond <= 0)
            {
                li.ExpirationInSecond = DefaultLockSeconds;
            }

            LockManager manager = new LockManager(custID);
            LockInfo standing = manager.GetLockByFilePath(cloudPath, false);
            // A live local lock held by another owner (compared case-insensitively) fails at once,
            // returning the standing lock without asking the cloud. An expired lock, or one held
            // by the same owner, lets the request go on.
            if (standing != null && !standing.IsExpired && string.Compare(standing.LockOwner ?? "", li.LockOwner ?? "", true) != 0)
            {
                result.LockInfo = standing;
                return result;
            }

            // Seconds round up to whole minutes for the cloud: 3600 gives 60 and 61 gives 2.
            int minutes = (li.ExpirationInSecond + 59) / 60;
            FuncResult<LockItemInfo> ret = svcAPI.APIEditLockUnlockFileEx("lock", cloudPath, "W", "E", minutes, li.LockOwner, li.LockToken, "false");
            // Success or status 27 (locked by self) counts as locked. Status 28 (another user)
            // returns the holder read from the answer, and any other failure returns an empty
            // failed result.
            if (ret == null || !(ret.Result || ret.status == 27))
            {
                if (ret != null && ret.status == 28 && ret.ObjValue != null)
                {
                    LockInfo other = new LockInfo();
                    other.LockOwner = ret.ObjValue.ObjLockedBy;
                    other.LockToken = string.IsNullOrEmpty(ret.ObjValue.LockToken) ? other.LockToken : ret.ObjValue.LockToken;
                    other.LockStartTime = ret.ObjValue.ObjLockTime;
                    // The holder's lifetime is the span from lock time to expiry, so 10:00 to
                    // 10:30 gives 1800 seconds; it is 0 when the expiry is not later.
                    other.ExpirationInSecond = ret.ObjValue.ObjExpirationTime > ret.ObjValue.ObjLockTime
                        ? (int)(ret.ObjValue.ObjExpirationTime - ret.ObjValue.ObjLockTime).TotalSeconds : 0;
                    result.LockInfo = other;
                }
                return result;
            }
            // The lock is recorded locally only after the cloud has accepted it.
            li.LockStartTime = DateTime.Now;
            manager.AddorUpdate(cloudPath, li);
            result.Result = true;
            result.LockInfo = li;
            return result;
        }

        /// <summary>
        /// Extends the lock with this token; fails when the file holds no lock with it.
        /// </summary>
        public LockResult RefreshLock(string filePath, long newExpirationTime, string token)
        {
            string cloudPath = ToCloudPath(filePath);
            LockResult result = new LockResult();
            LockInfo standing = new LockManager(custID).GetLockByFilePath(cloudPath, false);
            // The trimmed token is compared case-insensitively with the recorded lock's token; a
            // missing lock or a mismatch gives a failed result.
            if (standing == null || string.Compare(standing.LockToken ?? "", (token ?? "").Trim(), true) != 0)
            {
                return result;
            }
            LockInfo li = new LockInfo();
            li.LockToken = standing.LockToken;
            li.LockOwner = standing.LockOwner;
            li.LockType = standing.LockType;
            li.LockScope = standing.LockScope;
            // The new lifetime in seconds goes through the full lock path again with the standing
            // token, so the cloud is asked again and the record updated.
            li.ExpirationInSecond = (int)newExpirationTime;
            return TrytoLockfileByPath(cloudPath, li);
        }

        public LockInfo GetLock(string filePath, bool refreshLock)
        {
            return new LockManager(custID).GetLockByFilePath(ToCloudPath(filePath), refreshLock);
        }

        public bool UnLock(string filePath, string token)
        {
            string cloudPath = ToCloudPath(filePath);
            LockManager manager = new LockManager(custID);
            LockInfo standing = manager.GetLockByFilePath(cloudPath, false);
            // Only the holder of the recorded token may unlock; without a local record, false is
            // returned without asking the cloud.
            if (standing == null || string.Compare(standing.LockToken ?? "", (token ?? "").Trim(), true) != 0)
            {
                return false;
            }
            FuncResult<LockItemInfo> ret = svcAPI.APIEditLockUnlockFileEx("unlock", cloudPath, "W", "E", 0, standing.LockOwner, standing.LockToken, "false");
            // The local record is removed whatever the cloud answers, and status 29 (already
            // unlocked) still counts as success.
            manager.Remove(cloudPath);
            return ret != null && (ret.Result || ret.status == 29);
        }

        /// <summary>
        /// Whether another user holds a lock on the file (the lock table of the service, or a WebDAV lock here).
        /// </summary>
        public bool HasFileBeenLockedBySomeoneElse(ObjItem item)
        {
            if (item == null)
            {
                return false;
            }
            string cloudPath = ToCloudPath(string.IsNullOrEmpty(item.CloudPath) ? item.ObjPath : item.CloudPath);
            string me = CurrentUserName();
            try
            {
                // The service's lock table is checked first. A lookup error is only logged, and
                // the local WebDAV lock then decides.
                LockFileInfo info = LockCloudFileDBHelper.Instance.GetLockListWithPath(cloudPath, custID);
                if (info != null && !string.IsNullOrEmpty(info.LockBy) && string.Compare(info.LockBy, me, true) != 0)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[CloudStorageProvider] - HasFileBeenLockedBySomeoneElse " + cloudPath + ": " + ex.Message);
            }
            LockInfo li = new LockManager(custID).GetLockByFilePath(cloudPath, false);
            // A live local lock counts only when its owner differs from the current user's name.
            return li != null && !li.IsExpired && string.Compare(li.LockOwner ?? "", me, true) != 0;
        }

        /// <summary>
        /// Asks the queue to lock the file in the cloud for the process that opened it.
        /// </summary>
        public void EnqueueLock(ObjItem item, int processId, string processName)
        {
            if (item == null)
            {
                return;
            }
            string cloudPath = ToCloudPath(string.IsNullOrEmpty(item.CloudPath) ? item.ObjPath : item.CloudPath);
            QueueItem q = new QueueItem();
            q.WinSSID = winSSID;
            q.Command = "LOCK";
            q.CreateTime = DateTime.Now;
            q.ModifyTime = DateTime.Now;
            q.CloudPath = cloudPath;
            q.LocalPath = GetLocalCachePath(item);
            q.CurrentUserID = custID;
            q.ObjType = (int)ObjectType.FTP_FILE;
            q.ProcessID = processId;
            q.ProcessName = processName;
            // The queued request is a write lock of 300 seconds owned by the current user; the
            // queue makes the cloud call later.
            q.Parameters = new LockInfo { LockType = "W", LockOwner = CurrentUserName(), ExpirationInSecond = 300 };
            QueueThread.Singleton.Enqueue(q);
        }

        #endregion
    }
}
