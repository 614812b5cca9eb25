/*
 * Maps slash-separated paths onto files and folders under one root folder and serves every storage
 * operation straight from System.IO. Incoming paths are normalized to a single leading "/" form,
 * and GetLocalPath turns them into local paths. ToItem then builds items that carry the normalized
 * path in ObjPath and CloudPath. Reads, writes and Put on one local path serialize on a monitor
 * object kept in a static dictionary, so separate instances share it. Lock calls, Delete and Move
 * all reach a LockManager keyed by a negative number assigned once per full root path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using TALRORO.Common;
using TALRORO.Common.Util.LongFile;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.CommandHandler.Entity;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.StorageProvider
{
    /// <summary>
    /// Storage in a folder on this machine: paths ("/a/b.txt" or "\a\b.txt") name files under RootFolder;
    /// items carry those paths in ObjPath. Locks are kept in the LockManager only.
    /// </summary>
    public class LocalStorageProvider : IStorageProvider
    {
        /// <summary>
        /// Static and case-insensitive, so every instance, and any casing of the same local path,
        /// gets the same monitor object; once added, an entry stays in the dictionary.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> fileLocks = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps full root paths to lock owner keys so that instances on the same folder share one
        /// key; this map uses the default case-sensitive comparer, unlike fileLocks.
        /// </summary>
        private static readonly ConcurrentDictionary<string, long> folderIDs = new ConcurrentDictionary<string, long>();

        /// <summary>Lock lifetime when the client names none.</summary>
        public const int DefaultLockSeconds = 3600;

        /// <summary>
        /// Roots the storage in a "LocalStorage" subfolder of the ReqCache cache root.
        /// </summary>
        public LocalStorageProvider()
            : this(Path.Combine(ReqCache.GetCacheRootFolder(), "LocalStorage"))
        {
        }

        public LocalStorageProvider(string rootFolder)
        {
            RootFolder = rootFolder;
            // CreateDirectory does nothing when the folder already exists, so building several
            // instances on one folder is harmless.
            Directory.CreateDirectory(rootFolder);
            // A new root gets -1 minus the current count, so the first root gets -1 and the next
            // gets -2; keying on the full path lets relative and absolute spellings of one folder
            // share a key.
            LockOwnerID = folderIDs.GetOrAdd(Path.GetFullPath(rootFolder), key => -1 - folderIDs.Count);
        }

        public string RootFolder { get; private set; }

        /// <summary>Key of this folder's locks in the LockManager (negative: no cloud customer has it).</summary>
        protected long LockOwnerID { get; set; }

        #region paths

        /// <summary>
        /// Turns backslashes into slashes, trims slashes from both ends only, then prepends one:
        /// null gives "/", "\a\b.txt\" gives "/a/b.txt", and "a//b" keeps its inner pair as
        /// "/a//b".
        /// </summary>
        private static string Normalize(string path)
        {
            string p = (path ?? "").Replace('\\', '/');
            p = "/" + p.Trim('/');
            return p;
        }

        public string GetCloudPath(string relativePath)
        {
            return Normalize(relativePath);
        }

        public string GetLocalPath(string path)
        {
            List<string> parts = new List<string> { RootFolder };
            // Empty segments are dropped, so "/a//b" becomes RootFolder, "a", "b", and "/" yields
            // RootFolder itself.
            parts.AddRange(Normalize(path).Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
            return Path.Combine(parts.ToArray());
        }

        public string GetLocalCachePath(ObjItem item)
        {
            // Derives the path from ObjPath on every call; item.LocalPath is not consulted.
            return GetLocalPath(item.ObjPath);
        }

        public object GetFileLock(string path)
        {
            // Keyed on the combined local path, so "/A.txt" and "\a.txt" map to one monitor.
            return fileLocks.GetOrAdd(GetLocalPath(path), key => new object());
        }

        public void ReleaseFileLock(string path)
        {
        }

        #endregion

        #region info

        /// <summary>
        /// Folders get ObjType 0 and size 0, files get 1 and their length; Permission is 1 for
        /// read-only entries and 7 otherwise, and the root gets an empty name.
        /// </summary>
        private ObjItem ToItem(string path, FileSystemInfo fsi)
        {
            ObjItem item = new ObjItem();
            item.ObjPath = Normalize(path);
            item.CloudPath = item.ObjPath;
            item.LocalPath = fsi.FullName;
            item.ObjName = item.ObjPath == "/" ? "" : fsi.Name;
            item.ObjType = fsi is DirectoryInfo ? 0 : 1;
            item.ObjSize = fsi is FileInfo fi ? fi.Length : 0;
            item.ModifyTime = fsi.LastWriteTime;
            item.CreateTime = fsi.CreationTime;
            item.Attributes = (int)fsi.Attributes;
            item.IsHidden = (fsi.Attributes & FileAttributes.Hidden) != 0;
            item.Permission = (fsi.Attributes & FileAttributes.ReadOnly) != 0 ? 1 : 7;
            return item;
        }

        public ObjItem GetInfoWithCache(string path)
        {
            // Files are checked before folders, and null when neither exists is what Lock treats
            // as "not found".
            string local = GetLocalPath(path);
            if (File.Exists(local))
            {
                return ToItem(path, new FileInfo(local));
            }
            if (Directory.Exists(local))
            {
                return ToItem(path, new DirectoryInfo(local));
            }
            return null;
        }

        public List<ObjItem> GetSubFileFolderList(string parentpath, bool bGetPathListUnderThread = false, string searchPattern = null)
        {
            List<ObjItem> ret = new List<ObjItem>();
            DirectoryInfo di = new DirectoryInfo(GetLocalPath(parentpath));
            // A missing path, or one naming a file, gives an empty list that looks the same as an
            // empty folder.
            if (!di.Exists)
            {
                return ret;
            }
            string parent = Normalize(parentpath);
            foreach (FileSystemInfo fsi in di.EnumerateFileSystemInfos(string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern))
            {
                // Skipping the parent when it is "/" avoids a double slash: children of "/" become
                // "/x", and children of "/a" become "/a/x".
                ret.Add(ToItem((parent == "/" ? "" : parent) + "/" + fsi.Name, fsi));
            }
            return ret;
        }

        public List<ObjItem> GetSubFileFolderListWithCache(string parentpath, bool bGetPathListUnderThread = false, string searchPattern = null)
        {
            // Nothing is cached here, so this gives the same result as the uncached listing.
            return GetSubFileFolderList(parentpath, bGetPathListUnderThread, searchPattern);
        }

        public bool IsFileExist(ObjItem item)
        {
            return item != null && File.Exists(GetLocalCachePath(item));
        }

        public CustFileInfo GetCacheFileInfo(ObjItem obj)
        {
            return LongFile.GetInfo(GetLocalCachePath(obj));
        }

        /// <summary>
        /// Builds an item for a path without touching the disk; its type is a file and both times
        /// are now.
        /// </summary>
        public ObjItem CreateObjItem(string path)
        {
            ObjItem item = new ObjItem();
            item.ObjPath = Normalize(path);
            item.CloudPath = item.ObjPath;
            item.ObjName = Utility.GetThisName(item.ObjPath);
            item.ObjType = (int)ObjectType.FTP_FILE;
            item.CreateTime = DateTime.Now;
            item.ModifyTime = DateTime.Now;
            item.LocalPath = GetLocalPath(path);
            return item;
        }

        /// <summary>
        /// The space of the drive that holds the folder.
        /// </summary>
        public AccountBalance GetAccountBalance(bool quickSet)
        {
            // Reports the whole drive, not just the folder: a 500 GB drive with 120 GB free gives
            // Maxspace 500 GB and FileSpaceUsed 380 GB.
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(RootFolder)));
            AccountBalance ab = new AccountBalance();
            ab.Maxspace = drive.TotalSize;
            ab.FileSpaceUsed = drive.TotalSize - drive.AvailableFreeSpace;
            return ab;
        }

        public bool HasFileBeenLockedBySomeoneElse(ObjItem item)
        {
            // Always false; lock clashes between clients are found in Lock instead.
            return false;
        }

        #endregion

        #region content

        public Stream Get(ObjItem obj, long offset, long count)
        {
            string local = GetLocalCachePath(obj);
            if (!File.Exists(local))
            {
                return null;
            }
            // Null when the file is missing; otherwise a stream over count bytes starting at
            // offset.
            return new CustFileStream(local, offset, count);
        }

        public int Read(ObjItem item, IntPtr buffer, uint bufferLength, long offset, out int bytesRead)
        {
            return ReadFast(item, buffer, (int)bufferLength, offset, out bytesRead);
        }

        public virtual int ReadFast(ObjItem item, IntPtr buffer, int bufferLength, long offset, out int bytesRead)
        {
            // The out value is set first so it is assigned on the null-item path, which returns
            // -1; success returns 0 with the byte count in bytesRead.
            bytesRead = 0;
            if (item == null)
            {
                return -1;
            }
            // Uses the same per-path monitor as WriteFast and Put, so a read never interleaves
            // with a write to that file.
            lock (GetFileLock(item.ObjPath))
            {
                bytesRead = FSUtil.ReadAt(GetLocalCachePath(item), buffer, bufferLength, offset);
            }
            return 0;
        }

        public int Write(ObjItem item, IntPtr buffer, uint bytesToWrite, long offset, out int bytesWritten)
        {
            return WriteFast(item, buffer, (int)bytesToWrite, offset, out bytesWritten, false);
        }

        public virtual int WriteFast(ObjItem item, IntPtr buffer, int bytesToWrite, long offset, out int bytesWritten, bool bPagingIo)
        {
            bytesWritten = 0;
            if (item == null)
            {
                return -1;
            }
            // The local path comes from ObjPath, so item.LocalPath has no effect on where the
            // bytes go.
            string local = GetLocalCachePath(item);
            lock (GetFileLock(item.ObjPath))
            {
                bytesWritten = FSUtil.WriteAt(local, buffer, bytesToWrite, offset, bPagingIo, out long length);
                // A paging write that wrote nothing returns early, so the item's size and time
                // stay as they were.
                if (bPagingIo && bytesWritten == 0)
                {
                    return 0;
                }
                // The item's size becomes the length WriteAt reports back, and its time becomes
                // now.
                item.ObjSize = length;
                item.ModifyTime = DateTime.Now;
            }
            return 0;
        }

        /// <summary>
        /// The file is stored in place; nothing is left to send.
        /// </summary>
        public bool Upload(ObjItem item, Action<ProgressInfo> pHandler)
        {
            // Reports only whether the file is present under the root.
            return item != null && File.Exists(GetLocalCachePath(item));
        }

        public bool Put(string path, Stream srcStream, Action<ProgressInfo> pHandler)
        {
            string local = GetLocalPath(path);
            // Refuses when the parent folder is missing or the target is itself a folder.
            if (!Directory.Exists(Path.GetDirectoryName(local)) || Directory.Exists(local))
            {
                return false;
            }
            lock (GetFileLock(path))
            {
                // Bytes go to a ".upload" sibling first and are moved over the target only after
                // the copy finishes; if CopyTo throws, the target is left untouched.
                string part = local + ".upload";
                using (FileStream fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    srcStream.CopyTo(fs);
                }
                File.Move(part, local, true);
            }
            return true;
        }

        #endregion

        #region folders, moves, copies, deletes

        public EnumCreateDirResult CreateDirectory(string parentPath, string name)
        {
            // Empty, dot and system names are rejected before the disk is touched.
            if (string.IsNullOrEmpty(name) || name == "." || name == ".." || Utility.IsSystemFile(name))
            {
                return EnumCreateDirResult.SystemReserved;
            }
            string parent = GetLocalPath(parentPath);
            if (!Directory.Exists(parent))
            {
                // A missing parent and an existing name both give Conflict.
                return EnumCreateDirResult.Conflict;
            }
            string local = Path.Combine(parent, name);
            if (Directory.Exists(local) || File.Exists(local))
            {
                return EnumCreateDirResult.Conflict;
            }
            try
            {
                Directory.CreateDirectory(local);
                return EnumCreateDirResult.Successful;
            }
            catch (UnauthorizedAccessException)
            {
                // Only access denial is mapped; other IO exceptions reach the caller.
                return EnumCreateDirResult.PermissionDenied;
            }
        }

        public EnumCreateDirResult CreateDirectoryWithParentCheck(string parentPath, string name)
        {
            // Creates the whole missing parent chain first, so CreateDirectory's parent check then
            // passes.
            if (!Directory.Exists(GetLocalPath(parentPath)))
            {
                Directory.CreateDirectory(GetLocalPath(parentPath));
            }
            return CreateDirectory(parentPath, name);
        }

        public bool Delete(string path)
        {
            string local = GetLocalPath(path);
            // The root itself is never deleted.
            if (Normalize(path) == "/")
            {
                return false;
            }
            if (File.Exists(local))
            {
                File.Delete(local);
            }
            else if (Directory.Exists(local))
            {
                // Folders are deleted with their whole contents.
                Directory.Delete(local, true);
            }
            else
            {
                return false;
            }
            // Runs only after something was deleted, and drops the lock entry stored under the
            // normalized path.
            new LockManager(LockOwnerID).Remove(Normalize(path));
            return true;
        }

        public bool Move(string srcPath, string dest, int processID = 0, bool replace = false, bool overwrite = false, bool bFolder = false, bool isSilent = false, bool isIgnoreFinder = false)
        {
            string from = GetLocalPath(srcPath);
            string to = GetLocalPath(dest);
            // The destination's parent folder must already exist.
            if (!Directory.Exists(Path.GetDirectoryName(to)))
            {
                return false;
            }
            // replace and overwrite have the same effect.
            bool replaceDest = replace || overwrite;
            if (File.Exists(from))
            {
                // && binds tighter than ||, so the move fails when the target is a folder, or when
                // it is a file and replacing is not allowed.
                if (Directory.Exists(to) || File.Exists(to) && !replaceDest)
                {
                    return false;
                }
                File.Move(from, to, replaceDest);
            }
            else if (Directory.Exists(from))
            {
                if (File.Exists(to))
                {
                    return false;
                }
                // An ordinally identical source and target skip this block; any other existing
                // target folder counts as a clash.
                if (Directory.Exists(to) && string.Compare(from, to, StringComparison.Ordinal) != 0)
                {
                    if (!replaceDest)
                    {
                        return false;
                    }
                    // The existing target folder is deleted with its contents before the move.
                    Directory.Delete(to, true);
                }
                Directory.Move(from, to);
            }
            else
            {
                return false;
            }
            // Lock entries follow the moved path.
            new LockManager(LockOwnerID).ReplacePath(Normalize(srcPath), Normalize(dest));
            return true;
        }

        public bool Copy(string srcPath, string destPath, bool overwrite)
        {
            string from = GetLocalPath(srcPath);
            string to = GetLocalPath(destPath);
            if (!Directory.Exists(Path.GetDirectoryName(to)))
            {
                return false;
            }
            if (File.Exists(from))
            {
                // Same rule as in Move: the target cannot be a folder, and an existing file is
                // replaced only when overwrite is set.
                if (Directory.Exists(to) || File.Exists(to) && !overwrite)
                {
                    return false;
                }
                File.Copy(from, to, overwrite);
                return true;
            }
            // A folder copy fails if the source is not a folder, if the target is a file, or if
            // the target folder exists without overwrite.
            if (!Directory.Exists(from) || File.Exists(to) || Directory.Exists(to) && !overwrite)
            {
                return false;
            }
            // Refuses to copy a folder into its own subtree: from "C:\r\a" to "C:\r\a\b" matches
            // "C:\r\a\", while "C:\r\ab" does not, thanks to the added separator.
            if (to.StartsWith(from.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
            {
                return false;
            }
            // With overwrite set, the source is merged into an existing target folder, and only
            // same-named files are replaced. Locks are not touched.
            CopyFolder(new DirectoryInfo(from), to);
            return true;
        }

        /// <summary>
        /// Recursive: creates the target if needed, copies this level's files with overwrite, then
        /// descends into each subfolder.
        /// </summary>
        private static void CopyFolder(DirectoryInfo from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (FileInfo f in from.GetFiles())
            {
                f.CopyTo(Path.Combine(to, f.Name), true);
            }
            foreach (DirectoryInfo d in from.GetDirectories())
            {
                CopyFolder(d, Path.Combine(to, d.Name));
            }
        }

        #endregion

        #region attributes

        public bool UpdateFile(string path, DateTime createUTCDate, DateTime modifyUTCDate, bool isHiddenFile)
        {
            string local = GetLocalPath(path);
            // Only files are updated; a folder returns false.
            if (!File.Exists(local))
            {
                return false;
            }
            // DateTime.MinValue or earlier leaves that time unchanged.
            if (createUTCDate > DateTime.MinValue)
            {
                File.SetCreationTime(local, createUTCDate);
            }
            if (modifyUTCDate > DateTime.MinValue)
            {
                File.SetLastWriteTime(local, modifyUTCDate);
            }
            FileAttributes attrs = File.GetAttributes(local);
            // Only the Hidden flag changes; all other attributes are kept.
            File.SetAttributes(local, isHiddenFile ? attrs | FileAttributes.Hidden : attrs & ~FileAttributes.Hidden);
            return true;
        }

        public bool UpdateFileInfo(ObjItem item)
        {
            if (item == null)
            {
                return false;
            }
            // Passes the item's own times and hidden flag.
            return UpdateFile(item.ObjPath, item.CreateTime, item.ModifyTime, item.IsHidden);
        }

        public bool UpdateAttributes(ObjItem obj)
        {
            string local = GetLocalCachePath(obj);
            if (!File.Exists(local) && !Directory.Exists(local))
            {
                return false;
            }
            // Unlike UpdateFile, this works on folders too and replaces the whole attribute set
            // with obj.Attributes.
            File.SetAttributes(local, (FileAttributes)obj.Attributes);
            return true;
        }

        #endregion

        #region locks

        public LockResult Lock(string filePath, LockInfo li)
        {
            LockResult result = new LockResult();
            // A missing path gives Result false with no LockInfo.
            if (GetInfoWithCache(filePath) == null)
            {
                return result;
            }
            if (li == null)
            {
                li = new LockInfo();
            }
            // Zero or negative lifetimes become 3600 seconds.
            if (li.ExpirationInSecond <= 0)
            {
                li.ExpirationInSecond = DefaultLockSeconds;
            }
            LockManager manager = new LockManager(LockOwnerID);
            LockInfo standing = manager.GetLockByFilePath(Normalize(filePath), false);
            // An unexpired lock held by a different owner blocks the request and is returned with
            // Result false; owners compare case-insensitively and null counts as "". A lock by the
            // same owner, or an expired one, is replaced.
            if (standing != null && !standing.IsExpired && string.Compare(standing.LockOwner ?? "", li.LockOwner ?? "", true) != 0)
            {
                result.LockInfo = standing;
                return result;
            }
            // The start time is reset so the lifetime counts from now.
            li.LockStartTime = DateTime.Now;
            manager.AddorUpdate(Normalize(filePath), li);
            result.Result = true;
            result.LockInfo = li;
            return result;
        }

        public LockResult RefreshLock(string filePath, long newExpirationTime, string token)
        {
            LockResult result = new LockResult();
            LockInfo standing = new LockManager(LockOwnerID).GetLockByFilePath(Normalize(filePath), false);
            // Refreshing needs the stored token, compared case-insensitively after trimming the
            // supplied one.
            if (standing == null || string.Compare(standing.LockToken ?? "", (token ?? "").Trim(), true) != 0)
            {
                return result;
            }
            // Changes the LockInfo returned by the manager directly, without a separate
            // AddorUpdate call; newExpirationTime is cast to int seconds.
            standing.LockStartTime = DateTime.Now;
            standing.ExpirationInSecond = (int)newExpirationTime;
            result.Result = true;
            result.LockInfo = standing;
            return result;
        }

        public LockInfo GetLock(string filePath, bool refreshLock)
        {
            // Does the same lookup as Lock, whatever the value of refreshLock.
            return new LockManager(LockOwnerID).GetLockByFilePath(Normalize(filePath), false);
        }

        public bool UnLock(string filePath, string token)
        {
            LockManager manager = new LockManager(LockOwnerID);
            LockInfo standing = manager.GetLockByFilePath(Normalize(filePath), false);
            // Unlocking needs the same token match as RefreshLock.
            if (standing == null || string.Compare(standing.LockToken ?? "", (token ?? "").Trim(), true) != 0)
            {
                return false;
            }
            manager.Remove(Normalize(filePath));
            return true;
        }

        /// <summary>
        /// A local file needs no cloud lock; the request is only logged.
        /// </summary>
        public void EnqueueLock(ObjItem item, int processId, string processName)
        {
            // Only writes a log line; the item may be null, and then its path logs as empty.
            LogUtil.LogInfo($"[LocalStorageProvider] - EnqueueLock {item?.ObjPath} by {processName}({processId}): local storage, no cloud lock");
        }

        #endregion
    }
}
