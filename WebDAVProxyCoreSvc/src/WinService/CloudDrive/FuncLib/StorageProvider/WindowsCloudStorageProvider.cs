/*
 * Serves reads and writes for a cloud-backed drive by working on a local copy of each file, keyed
 * by its cloud path. ReadFast downloads the object to its local path under a per-file lock, opens
 * item.FileStream on it and reads at an offset through the raw handle. API-sourced items have that
 * stream closed after every read. WriteFast checks foreign locks and parent-folder permission,
 * writes to the local copy, records the new size and WRITING status through fileDBUtil, and clears
 * folder listing caches. Both methods store CloudPath and LocalPath on the item, take the lock
 * before any stream work and release it by the same cloud path in finally.
 */
using TALRORO.WindowsPhoneDataEntities.ENUM;
using DokanNet;
using DokanNetMirror;
using TALRORO.Common.Myntory;
using TALRORO.Common.UI;
using TALRORO.Common.Util;
using TALRORO.Common.Util.LongFile;
using TALRORO.WindowsPhoneDataEntities;
using TALRORO.WindowsPhoneDataEntities.Client;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.WPF.GetLoginUserTask;
using DriveSqliteClient;
using Newtonsoft.Json;
using WebDAVProxyCore.StorageProvider;
using WebDAVProxyCore.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Localization;
using System.Runtime.ConstrainedExecution;
using DriveSvc;
using Newtonsoft.Json.Linq;
using Microsoft.Win32.SafeHandles;
using DokanNet.Logging;
using DriveProxyCore;
using DriveSvc.FuncLIb.CloudStorage;

namespace WinService.CloudDrive.FuncLib.StorageProvider
{
    public class WindowsCloudStorageProvider : CloudStorageProvider
    {
        #region + ReadFast

        public WindowsCloudStorageProvider(long _custID, string rootPath, string winSSID) : base(_custID, rootPath, winSSID)
        {
           
        }
        
        /// <summary>
        /// Same as the local provider's helper: seek from the start of the file to offset, then
        /// call ReadFile for bufferLength bytes into the unmanaged buffer.
        /// </summary>
        void DoRead(SafeFileHandle handle, IntPtr buffer, int bufferLength, out int bytesRead, long offset)
        {
            Extensions.SetFilePointer(handle, offset, SeekOrigin.Begin);
            Extensions.ReadFile(handle, buffer, (uint)bufferLength, out bytesRead);
        }

        /// <summary>
        /// Returns -1 for a null item, and 0 on success or on a read past the end. After a download
        /// it returns the nonzero download result, or -1 when the result was 0 but no local copy
        /// exists. Other failures are logged and rethrown. bSucceeded controls the stream cleanup
        /// in finally.
        /// </summary>
        public override int ReadFast(ObjItem item, IntPtr buffer, int bufferLength, long offset, out int bytesRead)
        {
            bytesRead = 0;
            if (item == null)
            {
                return -1;
            }
            var objPath = item.ObjPath;
            string currFileName = null;
            object fileLocker = null;
            bool bSucceeded = false;
            try
            {                
                string localPath = "";
                // CloudPath falls back to ObjPath, and LocalPath is derived from CloudPath once
                // and cached on the item.
                if (string.IsNullOrEmpty(item.CloudPath))
                {
                    item.CloudPath = item.ObjPath;
                }
                if (string.IsNullOrEmpty(item.LocalPath))
                {
                    item.LocalPath = this.GetLocalPath(item.CloudPath);
                    localPath = item.LocalPath;
                }
                else
                {
                    localPath = item.LocalPath;
                }
                currFileName = item.CloudPath;
                // The lock key is CloudPath, not ObjPath, and finally releases it under the same
                // currFileName.
                fileLocker = GetFileLock(currFileName);
                lock (fileLocker)
                {
                    var downRet = 0;
                    try
                    {
                        // The whole range from 0 to ObjSize is requested on every read while the
                        // lock is held. An exception here is only logged and leaves downRet at 0,
                        // so the existence check below decides.
                        downRet = DownloadFileWithProgress(item, 0, item.ObjSize, localPath);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.LogError(ex); 
                    }                                       
                    if (downRet != 0 || !LongFile.Exists(localPath))
                    {
                        LogUtil.LogError($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")} [Read] - {item.ObjPath} not in local after download, downloadRet:{downRet}");
                        // A zero download result with no local file still fails, and is mapped to
                        // -1 so that 0 keeps meaning success.
                        return downRet == 0 ? -1 : downRet;
                    }
                    if (item.FileStream == null)
                    {
                        localPath = LongFile.GetFullPath(localPath);
                        // API-sourced items get a read-only stream that shares only reads. Any
                        // other source keeps the item's mode and access but always shares both
                        // read and write.
                        if (item.OperationType == (int) ENUM_MyntDataSource.API)
                        {
                            item.FileStream = LongFile.GetFileStream(localPath, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read);
                        }
                        else
                        {
                            var bNeededWrite = item.FileShare.HasFlag(FileShare.Write);
                            if (!bNeededWrite)
                            {
                                // The widened share flags are written back to item.FileShare, so
                                // they stay on the item after this call.
                                item.FileShare |= FileShare.Write;
                            }
                            if (!item.FileShare.HasFlag(FileShare.Read))
                            {
                                item.FileShare |= FileShare.Read;
                            }
                            item.FileStream = LongFile.GetFileStream(localPath, item.FileMode, item.FileAccess, item.FileShare);
                        }
                        LogUtil.LogInfo($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")} [Read] [ReadFast] - open {item.ObjName} filestream, GUID:{item.ItemGuid.ToString()}, processid:{item.ProcessId} [{item.FileAccess}], [{item.FileShare}], [{item.FileMode}], [{item.FileOptions}]");
                    }

                    // A pending end-of-file size is applied to the local copy and then cleared, as
                    // on the write path.
                    if (item.EndOfFileLength > 0)
                    {
                        // set file pointer to EndOfFileLength
                        // (both normal SetEndOfFile and SetAllocationSize
                        // will use EndOfFileInfo->EndOfFile)
                        item.FileStream.SetLength(item.EndOfFileLength);
                        LogUtil.LogInfo($"[Read] - Set EndOfFileLength {item.EndOfFileLength}");
                        // reset EndOfFileLength
                        item.EndOfFileLength = 0;
                    }

                    // An offset beyond the local length is treated as end of file: it returns 0
                    // with 0 bytes, but bSucceeded stays false, so finally closes the stream.
                    if (offset > item.FileStream.Length)
                    {
                        string guidText = item == null ? "GUID:null" : $"GUID:{item.ItemGuid}";
                        LogUtil.LogError($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")} - [UnsafeRead] - read, fileName:{item.ObjName}, offset{offset} is larger than {item.FileStream.Length} bytes, GUID:{guidText}");
                        bytesRead = 0;
                        return 0;
                    }
                    DoRead(item.FileStream.SafeFileHandle, buffer, bufferLength, out bytesRead, offset);
                    LogUtil.LogFileSystem($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")} - [UnsafeRead] - read, fileName:{item.ObjName}, offset{offset}, Read {bytesRead} bytes, ret:0");
                    // Marking success keeps the stream open for later reads unless the item is
                    // API-sourced.
                    bSucceeded  = true;
                    return 0;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                LogUtil.LogError(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff") + " [Read] - UnauthorizedAccessException: " + ex.Message);
                throw;
            }
            catch (DirectoryNotFoundException ex)
            {
                LogUtil.LogError(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff") + " [Read] - DirectoryNotFoundException: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                LogUtil.LogError(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff") + " [Read] - failed: " + ex.Message);
                throw;
            }
            finally
            {
                // Close the file stream, after reading.
                var shouldCloseStream = item.OperationType == (int) ENUM_MyntDataSource.API || !bSucceeded;
                // The stream is closed under the same lock for API-sourced items after every read,
                // and for any read that did not succeed. A null fileLocker means the lock was
                // never taken, so there is nothing to close or release.
                if (shouldCloseStream && fileLocker != null)
                {
                    lock (fileLocker)
                    {
                        if (item.FileStream != null)
                        {
                            LogUtil.LogInfo($"[Read] - close filestream, path:{item.ObjName}, GUID:{item.ItemGuid}, success:{bSucceeded}");
                            item.FileStream.Dispose();
                            item.FileStream = null;
                        }
                    }
                }
                
                if (fileLocker != null)
                {
                    ReleaseFileLock(currFileName);
                }
            }
        }

        #endregion + ReadFast

        #region + WriteFast

        /// <summary>
        /// Seeks from the start of the file to offset, then calls WriteFile for bufferLength bytes
        /// from the unmanaged buffer.
        /// </summary>
        void DoWrite(SafeFileHandle handle, IntPtr buffer, int bufferLength, out int bytesWritten, long offset)
        {
            Extensions.SetFilePointer(handle, offset, SeekOrigin.Begin);
            Extensions.WriteFile(handle, buffer, (uint)bufferLength, out bytesWritten);
        }

        /// <summary>
        /// Same cap as the local provider. With paging IO the length is limited to Length minus
        /// offset and never goes below 0: Length 1000, offset 900 and a request of 4096 give 100. A
        /// remainder above Int32.MaxValue keeps the request, and without paging IO the request is
        /// unchanged.
        /// </summary>
        int GetNumOfBytesToCopy(int bufferLength, long offset, bool bPagingIo,
            FileStream stream, string path)
        {
            if (bPagingIo)
            {
                long bytes2Write = stream.Length - offset;
                var bOver = bytes2Write > Int32.MaxValue;
                if (bOver)
                {
                    LogUtil.LogInfo($"[Write] - Reset the write buffer size for {path}, old buffer size:{bufferLength}, new buffser size:{bufferLength} offset:{offset}");
                    return bufferLength;
                }

                int num = (int)Math.Max(0, bytes2Write);
                if (num < bufferLength)
                {
                    LogUtil.LogInfo($"[Write] - Reset the write buffer size for {path}, old buffer size:{bufferLength}, new buffser size:{num} offset:{offset}");
                    return num;
                }

                LogUtil.LogInfo($"[Write] - Reset the write buffer size for {path}, old buffer size:{bufferLength}, new buffser size:{num} offset:{offset}");
                return bufferLength;
            }

            return bufferLength;
        }
        
        /// <summary>
        /// Returns -1 for a null item and 0 on success. A foreign lock, a parent folder below
        /// Modify permission, and IO errors all throw; they are logged and rethrown.
        /// </summary>
        public override int WriteFast(ObjItem item, IntPtr buffer, int bytesToWrite, long offset, out int bytesWritten, bool bPagingIo)
        {
            bytesWritten = 0;
            if (item == null)
            {
                LogUtil.LogInfo($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")} [Write] - item is null");
                return -1;
            }

            var objPath = item.ObjPath;
            string currFileName = null;
            object fileLocker = null;
            bool bSucceeded = false;
            try
            {
                // A lock held by someone else is reported as an access error before any path or
                // stream work.
                if (HasFileBeenLockedBySomeoneElse(item))
                {
                    throw new UnauthorizedAccessException("File has been locked by others");
                }

                string localPath = "";
                string currCloudPath = "";
                // The parent-folder permission check runs only on the write that first sets
                // CloudPath, and later writes on the same item skip it. A missing parent record
                // does not block the write.
                if (string.IsNullOrEmpty(item.CloudPath))
                {
                    item.CloudPath = objPath;
                    currCloudPath = item.CloudPath;

                    string currDir = Utility.GetParentPathNormalized(currCloudPath);
                    var objRet = this.fileDBUtil.GetObjItemByPathSync(currDir);
                    if (objRet != null && objRet.ObjValue != null && objRet.ObjValue.PermLevel < PermissionLevel.Modify)
                    {
                        throw new UnauthorizedAccessException($"{DateTime.Now} [WriteFast] - file {item.ObjPath} failed, permission denied. permission: {objRet.ObjValue.PermLevel}");
                    }
                }
                else
                {
                    currCloudPath = item.CloudPath;
                }

                if (string.IsNullOrEmpty(item.LocalPath))
                {
                    item.LocalPath = this.GetLocalPath(currCloudPath);
                    localPath = item.LocalPath;
                }
                else
                {
                    localPath = item.LocalPath;
                }
                currFileName = currCloudPath;
                fileLocker = GetFileLock(currFileName);
                lock (fileLocker)
                {
                    if (item.FileStream == null)   //create a new file
                    {

                        // The local copy is opened sharing reads only, whatever item.FileShare
                        // holds, although item.FileShare is what gets logged.
                        item.FileStream = LongFile.GetFileStream(localPath, item.FileMode , item.FileAccess , FileShare.Read);
                        LogUtil.LogInfo($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")} [WriteFast] - open \"{item.ObjName}\" filestream, GUID:{item.ItemGuid.ToString()} [{item.FileAccess}], [{item.FileShare}], [{item.FileMode}], [{item.FileOptions}], [{item.Attributes}]");
                    }

                    if (item.EndOfFileLength > 0)
                    {
                        // set file pointer to EndOfFileLength
                        // (both normal SetEndOfFile and SetAllocationSize
                        // will use EndOfFileInfo->EndOfFile)
                        item.FileStream.SetLength(item.EndOfFileLength);
                        LogUtil.LogInfo($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")} [WriteFast] - Set EndOfFileLength {item.EndOfFileLength} for {item.ObjName}");
                        // reset EndOfFileLength
                        item.EndOfFileLength = 0;
                    }

                    // A negative offset means append at the current length.
                    if (offset < 0)
                    {
                        offset = item.FileStream.Length;
                        LogUtil.LogInfo($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")} [WriteFast] - append-to-end requested for {item.ObjName} (offset:{offset})");
                    }

                    bytesToWrite = GetNumOfBytesToCopy(bytesToWrite, offset, bPagingIo, item.FileStream, currCloudPath);

                    // For file-system-sourced writes, a placeholder record is added unless one
                    // already exists at this cloud path. It has ObjID -100, size 0, UPLOADING
                    // status, and a ParentID taken from the stable hash of the lowercased parent
                    // path.
                    if (item.OperationType == (int)ENUM_MyntDataSource.FileSystem)
                    {
                        ObjItemBase insertObj = new ObjItemBase()
                        {
                            ObjPath = currCloudPath,
                            ObjName = Utility.GetThisName(currCloudPath),
                            ObjID = -100,
                            Permission = 7,
                            ObjType = (int)FT_ObjType.FILE,
                            CustomerID = custID,
                            CreatorID = custID,
                            Uid = custID,
                            ParentID = Utility.GetParentPath(currCloudPath).ToLower().GetStableHashCode(),
                            ObjSize = 0,
                            ModifyTime = DateTime.Now,
                            CreateTime = DateTime.Now,
                            RefTime = DateTime.Now,
                            SyncStatus = SyncStatus.UPLOADING,
                            Attributes = item.Attributes
                        };
                        // The create disposition may be ignored, so check if the file exists before insert.
                        var localObjInfo = this.fileDBUtil.GetObjItemByPathSync(currCloudPath);
                        if (localObjInfo != null && localObjInfo.ObjValue != null)
                        {
                            LogUtil.LogInfo($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")} [WriteFast] - found existing object, keep it; path={currCloudPath}, insertObj.SyncStatus={insertObj.SyncStatus}");
                        }
                        else
                        {
                            // The callback passed to AddObjItem ignores its result.
                            this.fileDBUtil.AddObjItem(insertObj, re => { });
                        }
                    }

                    // Non-paging writes past the end grow the file to offset first; paging writes
                    // never extend it.
                    if (offset > item.FileStream.Length && !bPagingIo)
                    {
                        item.FileStream.SetLength(offset);
                    }

                    // A capped length of 0 skips the write but still falls through to the size
                    // update and returns 0.
                    if (bytesToWrite > 0)
                    {
                        DoWrite(item.FileStream.SafeFileHandle, buffer, bytesToWrite, out bytesWritten, offset);
                    }

                    // The record is refreshed when the length changed or the write started at
                    // offset 0, so rewriting a file from its start at the same size still marks it
                    // WRITING. The copy in updateKey gets the cloud path as ObjPath and is passed
                    // as both key and value to UpdateObjItem.
                    if (item.FileStream.Length != item.ObjSize || offset == 0)
                    {
                        item.ObjSize = item.FileStream.Length;
                        item.ModifyTime = DateTime.Now;
                       
                        if (item.SyncStatus != SyncStatus.WRITING)
                        {
                            LogUtil.LogInfo($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")} [WriteFast] - Update the status of {currCloudPath} to \"WRITING\", old status:{item.SyncStatus}");
                            item.SyncStatus = SyncStatus.WRITING;
                        }

                        ObjItem updateKey;
                        item.CopyTo(out updateKey);
                        updateKey.ObjPath = currCloudPath;
                        this.fileDBUtil.UpdateObjItem(updateKey, updateKey, null);
                    }
                    // bytesWritten is set to the capped request, replacing the count from DoWrite;
                    // when there was nothing to write it is 0.
                    bytesWritten = bytesToWrite;
                    bSucceeded = true;
                    return 0;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                LogUtil.LogInfo($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")} [WriteFast] - UnauthorizedAccessException: {ex.Message}");
                throw;
            }
            catch (DirectoryNotFoundException ex)
            {
                LogUtil.LogInfo($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")} [WriteFast] - DirectoryNotFoundException: {ex.Message}");
                throw;
            }
            catch (Exception ex)
            {
                LogUtil.LogInfo($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")} [WriteFast] - {item}, error:{ex.Message}");
                throw;
            }
            finally
            {
                // The listing caches for the parent folder and for the item path are cleared on
                // every exit after the null check, failures included.
                var parentPath = Utility.GetParentPathNormalized(item.ObjPath);
                this.InvalidateFolderListCache(parentPath);
                this.InvalidateFolderListCache(item.ObjPath);
                // After a failed write the stream is closed under the lock, so the next write
                // opens it again; a successful write leaves it open for later calls.
                if (!bSucceeded && fileLocker != null)
                {
                    lock (fileLocker)
                    {
                        if (item.FileStream != null)
                        {
                            LogUtil.LogInfo($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")} [WriteFast] - close filestream after failure, path:{item.ObjName}, GUID:{item.ItemGuid}");
                            item.FileStream.Dispose();
                            item.FileStream = null;
                        }
                    }
                }
                if (fileLocker != null)
                {
                    ReleaseFileLock(currFileName);
                }
            }
        }

        #endregion + WriteFast
    }
}
