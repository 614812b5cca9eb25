/*
 * Declares a synchronous storage contract with two kinds of call: path-based ones (delete, copy,
 * move, create directory, put) and ones that take an ObjItem. Data moves either as a Stream (Get,
 * Put) or through raw unmanaged buffers (Read, Write, ReadFast, WriteFast). The raw-buffer calls
 * return an int and report the byte count through an out parameter. A lock is set with Lock, while
 * RefreshLock and UnLock take a token string back.
 */
using TALRORO.Common.Util.LongFile;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using System.Collections.Generic;
using System.IO;
using WebDAVProxyCore.CommandHandler.Entity;

namespace WebDAVProxyCore.StorageProvider
{
    public interface IStorageProvider
    {
        ObjItem GetInfoWithCache(string path);

        string GetCloudPath(string relativePath);

        bool Delete(string path);

        bool Copy(string srcPath, string destPath, bool overwrite);

        /// <summary>
        /// offset and count are long, so ranges beyond int.MaxValue bytes can be requested.
        /// </summary>
        Stream Get(ObjItem obj, long offset, long count);

        CustFileInfo GetCacheFileInfo(ObjItem obj);

        LockResult Lock(string filePath, LockInfo li);

        LockResult RefreshLock(string filePath, long newExpirationTime, string token);

        LockInfo GetLock(string filePath, bool refreshLock);

        bool UnLock(string filePath, string token);

        EnumCreateDirResult CreateDirectory(string parentPath, string name);

        /// <summary>
        /// Every parameter after dest is optional (processID 0, each flag false), so a plain
        /// two-argument call is valid.
        /// </summary>
        bool Move(string srcPath, string dest, int processID = 0, bool replace = false, bool overwrite = false, bool bFolder = false, bool isSilent = false, bool isIgnoreFinder = false);

        List<ObjItem> GetSubFileFolderList(string parentpath, bool bGetPathListUnderThread = false, string searchPattern = null);

        /// <summary>
        /// Takes the same parameters as GetSubFileFolderList, so the two can be swapped at a call
        /// site.
        /// </summary>
        List<ObjItem> GetSubFileFolderListWithCache(string parentpath, bool bGetPathListUnderThread = false, string searchPattern = null);

        bool UpdateFile(string path, DateTime createUTCDate, DateTime modifyUTCDate, bool isHiddenFile);

        bool Put(string path, Stream srcStream, Action<ProgressInfo> pHandler);

        EnumCreateDirResult CreateDirectoryWithParentCheck(string parentPath, string name);

        /// <summary>
        /// Write takes a uint length, while WriteFast takes an int plus bPagingIo.
        /// </summary>
        int Write(ObjItem item, IntPtr buffer, uint bytesToWrite, long offset, out int bytesWritten);

        bool Upload(ObjItem item, Action<ProgressInfo> pHandler);

        int Read(ObjItem item, IntPtr buffer, uint bufferLength, long offset, out int bytesRead);

        string GetLocalCachePath(ObjItem item);

        bool UpdateFileInfo(ObjItem item);

        bool UpdateAttributes(ObjItem obj);

        ObjItem CreateObjItem(string path);

        AccountBalance GetAccountBalance(bool quickSet);

        bool HasFileBeenLockedBySomeoneElse(ObjItem item);

        bool IsFileExist(ObjItem item);

        /// <summary>
        /// Unlike Read, the length here is an int, not a uint.
        /// </summary>
        int ReadFast(ObjItem item, IntPtr buffer, int bufferLength, long offset, out int bytesRead);

        int WriteFast(ObjItem item, IntPtr buffer, int bytesToWrite, long offset, out int bytesWritten, bool bPagingIo);

        void EnqueueLock(ObjItem item, int processId, string processName);
    }
}
