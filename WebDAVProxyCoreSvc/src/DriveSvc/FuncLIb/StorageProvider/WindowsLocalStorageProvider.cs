/*
 * Reads and writes file contents for a local storage provider by moving a native handle to a byte
 * offset and copying raw unmanaged memory. ReadFast and WriteFast each take a lock from
 * GetFileLock keyed by ObjPath. Each opens item.FileStream lazily with the modes stored on the
 * item, and releases the lock by the same key in finally. The stream stays on the item between
 * calls, so later reads and writes reuse its handle. WriteFast applies any pending end-of-file
 * size first, then trims the request through GetNumOfBytesToCopy when paging IO is set.
 */
using TALRORO.WindowsPhoneDataEntities.ENUM;
using DokanNet;
using DokanNetMirror;
using TALRORO.Common.Myntory;
using TALRORO.Common.UI;
using TALRORO.Common.Util;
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
using System.IO;
using System.Linq;
using Localization;
using System.Threading;
using TALRORO.Common.Util.LongFile;
using Microsoft.Win32.SafeHandles;

namespace DriveSvc.FuncLIb.StorageProvider
{
    public class WindowsLocalStorageProvider : LocalStorageProvider
    {
        public WindowsLocalStorageProvider()
        {
        }

        #region S - Override Method - ReadFast
        /// <summary>
        /// Seeks the handle to offset, counted from the start of the file, then calls ReadFile for
        /// bufferLength bytes into the unmanaged buffer; the count comes back through bytesRead.
        /// </summary>
        void DoRead(SafeFileHandle handle, IntPtr buffer, int bufferLength, out int bytesRead, long offset)
        {
            Extensions.SetFilePointer(handle, offset, SeekOrigin.Begin);
            Extensions.ReadFile(handle, buffer, (uint)bufferLength, out bytesRead);
        }

        /// <summary>
        /// Returns -1 for a null item and 0 after a read. Failures are logged and rethrown, so
        /// callers get an exception rather than an error code. bytesRead is zeroed first so it has
        /// a value on every exit path.
        /// </summary>
        public override int ReadFast(ObjItem item, IntPtr buffer, int bufferLength, long offset, out int bytesRead)
        {
            bytesRead = 0;
            if (item == null)
            {
                return -1;
            }

            var objPath = item.ObjPath;
            try
            {
                // The lock is keyed by ObjPath, and finally releases it by the same key even when
                // opening or reading throws.
                var fileLocker = GetFileLock(objPath);
                lock (fileLocker)
                {
                    // The stream is opened once per item with the item's own mode, access, share,
                    // buffer size and options, then reused by later calls.
                    if (item.FileStream == null)
                    {
                        string localPath = GetLocalPath(item.ObjPath);
                        item.FileStream = new FileStream(localPath, item.FileMode, item.FileAccess, item.FileShare, item.FileBufferSize, item.FileOptions);
                        LogUtil.LogInfo($"[Read] [ReadFast] - open {item.ObjName} filestream, GUID:{item.ItemGuid.ToString()}, [{item.FileAccess}], [{item.FileShare}], [{item.FileMode}], [{item.FileOptions}]");
                    }

                    // The Asynchronous option is only logged here; the read below goes through the
                    // same positioned handle call either way.
                    var IsOverlapped = (item.FileOptions & FileOptions.Asynchronous) != 0;
                    if (IsOverlapped)
                    {
                        LogUtil.LogInfo($"Overlapped = {IsOverlapped}");
                    }

                    // The read goes through the stream's raw handle with an explicit offset, so
                    // the FileStream's own Position is not used.
                    DoRead(item.FileStream.SafeFileHandle, buffer, bufferLength, out bytesRead, offset);                    
                    return 0;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                LogUtil.LogInfo("[Read] - UnauthorizedAccessException: " + ex.Message);
                throw;
            }
            catch (DirectoryNotFoundException ex)
            {
                LogUtil.LogInfo("[Read] - DirectoryNotFoundException: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                LogUtil.LogInfo("[Read] - Error: " + ex.Message);
                throw;
            }
            finally
            {
                ReleaseFileLock(objPath);
            }
        }
        #endregion E - Override Method - ReadFast

        #region S - Override Method - WriteFast
        /// <summary>
        /// With paging IO the length is capped at the bytes left between offset and the current end
        /// of the file; without paging IO the request is returned unchanged. Example: Length 1000,
        /// offset 900 and a request of 4096 give 100, while offset 1200 gives -200, raised to 0. A
        /// remainder above Int32.MaxValue keeps the request as it is.
        /// </summary>
        private int GetNumOfBytesToCopy(int bufferLength, long offset, bool bPagingIo,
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

                // A negative remainder, meaning the offset lies past the end, becomes 0.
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

        void DoWrite(SafeFileHandle handle, IntPtr buffer, int bufferLength, out int bytesWritten, long offset)
        {
            Extensions.SetFilePointer(handle, offset, SeekOrigin.Begin);
            Extensions.WriteFile(handle, buffer, (uint)bufferLength, out bytesWritten);
        }

        /// <summary>
        /// Returns -1 for a null item and 0 otherwise, including when nothing is written;
        /// exceptions are logged and rethrown.
        /// </summary>
        public override int WriteFast(ObjItem item, IntPtr buffer, int bytesToWrite, long offset, out int bytesWritten, bool bPagingIo)
        {
            bytesWritten = 0;
            if (item == null)
            {
                LogUtil.LogInfo("[Write] - item is null");
                return -1;
            }
            var objPath = item.ObjPath;
            object fileLocker = null;
            try
            {
                string localPath = "";
                // LocalPath is resolved once and cached on the item for later writes.
                if (string.IsNullOrEmpty(item.LocalPath))
                {
                    localPath = GetLocalPath(item.ObjPath);
                    item.LocalPath = localPath;
                }
                else
                {
                    localPath = item.LocalPath;
                }

                fileLocker = GetFileLock(objPath);
                lock (fileLocker)
                {
                    if (item.FileStream == null)   //create a new file
                    {
                        item.FileStream = new FileStream(localPath, item.FileMode , item.FileAccess , item.FileShare , item.FileBufferSize, item.FileOptions);
                        LogUtil.LogInfo($"[Write] - open {item.ObjName} filestream, GUID:{item.ItemGuid.ToString()} " +
                                          $"[{item.FileAccess}], [{item.FileShare}], [{item.FileMode}], [{item.FileOptions}]");
                    }

                    // A pending end-of-file size recorded on the item is applied before the write,
                    // then cleared so it takes effect only once.
                    if (item.EndOfFileLength > 0)
                    {
                        // set file pointer to EndOfFileLength
                        // (both normal SetEndOfFile and SetAllocationSize
                        // will use EndOfFileInfo->EndOfFile)
                        item.FileStream.SetLength(item.EndOfFileLength);
                        LogUtil.LogInfo($"[Write] - Set EndOfFileLength {item.EndOfFileLength}");
                        // reset EndOfFileLength
                        item.EndOfFileLength = 0;
                    }

                    // A negative offset means append: it becomes the current length, so with
                    // Length 5000 the write lands at 5000.
                    if (offset < 0)
                    {
                        offset = item.FileStream.Length;
                    }

                    bytesToWrite = GetNumOfBytesToCopy(bytesToWrite, offset, bPagingIo, item.FileStream, localPath);

                    // Non-paging writes past the end first grow the file to offset; paging writes
                    // never extend the file.
                    if (offset > item.FileStream.Length && !bPagingIo)
                    {
                        item.FileStream.SetLength(offset);
                    }

                    // A paging write lying wholly past the end arrives here with 0 and returns
                    // success with bytesWritten still 0.
                    if (bytesToWrite <= 0)
                    {
                        return 0;
                    }

                    // Size and modify time on the item are refreshed only when the stream length
                    // differs from ObjSize, so they reflect growth from SetLength but not from the
                    // write below.
                    if (item.FileStream.Length != item.ObjSize)
                    {
                        item.ObjSize = item.FileStream.Length;
                        item.ModifyTime = DateTime.Now;
                        LogUtil.LogInfo($"Update the status of {localPath} to \"WRITING\", old status:{item.SyncStatus}");
                    }

                    DoWrite(item.FileStream.SafeFileHandle, buffer, bytesToWrite, out bytesWritten, offset);
                    return 0;
                }

            }
            catch (UnauthorizedAccessException ex)
            {
                LogUtil.LogInfo("[Write] - UnauthorizedAccessException: " + ex.Message);
                throw;
            }
            catch (DirectoryNotFoundException ex)
            {
                LogUtil.LogInfo("[Write] - DirectoryNotFoundException: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                LogUtil.LogInfo($"[Write] - {item}, error:{ex.Message}");
                throw;
            }
            finally
            {
                // fileLocker stays null if anything throws before GetFileLock returns, so the lock
                // is released only once it has been taken.
                if (fileLocker != null)
                {
                    ReleaseFileLock(objPath);
                }
            }
        }
        #endregion S - Override Method - WriteFast
    }
}
