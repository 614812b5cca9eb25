/*
 * Serves Dokan read and write callbacks for a mirrored drive by handing them to a storage
 * provider. A read of an item the provider reports as present goes straight to ReadFast.
 * Otherwise, concurrent readers of the same customer/drive/file key share one DownloadState in a
 * static dictionary. The first of them queues a thread-pool worker that fills a pinned buffer and
 * signals an event that all of them wait on. Writes turn append requests into offset -1 and, on
 * success, may upload an Office owner lock file. Both callbacks refuse work while LogoffGate
 * reports cleaning.
 */
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using DokanNet;
using DokanNet.Logging;
using DriveProxyCore;
using DriveProxyCore.Drives;
using DriveProxyCore.Util;
using DriveProxyLib.Util;
using LTRData.Extensions.Native.Memory;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using WebDAVProxyCore.Util;
using static DokanNet.FormatProviders;
using static DokanNet.WinError;
using static WebDAVProxyCore.Util.CommonUtil;
using static WebDAVProxyCore.Util.Utility;

namespace CloudDriveSvc.Drives
{
    /// <summary>
    /// Extends Mirror and passes every constructor argument through unchanged; only ReadFile and
    /// WriteFile are overridden here.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal class UnsafeMirror(ILogger logger, string path, string driveName, long customerID, string windowSSID) : Mirror(logger, path, driveName, customerID, windowSSID)
    {
        // Async download cache per item - each item can be downloaded independently
        private static readonly ConcurrentDictionary<string, DownloadState?> _downloadStates = new();

        // Download state for async streaming read
        public class DownloadState
        {
            /// <summary>
            /// Stays 0 until one reader swaps it to 1 with CompareExchange, so exactly one reader
            /// per state sees the 0 and launches the worker.
            /// </summary>
            public int FirstRequestFlag = 0;
            /// <summary>
            /// Number of callers currently inside the shared-state block; whichever caller
            /// decrements it to 0 removes the state's key from _downloadStates.
            /// </summary>
            public int ReaderCount = 0;
            /// <summary>
            /// Starts unset and is set once, in the worker's finally, so waiters wake on both
            /// success and failure; it is never reset, so each state serves a single download.
            /// </summary>
            public ManualResetEventSlim CompletionEvent = new ManualResetEventSlim(false);
            public volatile bool IsCompleted = false;
            public volatile bool IsFailed = false;
            /// <summary>
            /// 0 means ReadFast succeeded; the worker stores -1 on an exception, and any nonzero
            /// value makes every waiter fail with AccessDenied.
            /// </summary>
            public volatile int Result = 0;
            /// <summary>
            /// Number of bytes the worker placed in Buffer; only the first reader copies from it.
            /// </summary>
            public volatile int BytesRead = 0;
            // Per-download-state snapshot of the first reader's offset and buffer size.
            // The worker triggered by the first request uses these values instead of
            // reading the shared `offset` parameter later.
            public long DownloadOffset = 0;
            /// <summary>
            /// The first reader's buffer length, which the worker uses as the size of the array it
            /// allocates.
            /// </summary>
            public volatile int DownloadBufferSize = 0;
            /// <summary>
            /// Null until the worker allocates it, so waiters check for null before copying.
            /// </summary>
            public volatile byte[]? Buffer = null;
        }

        /// <summary>
        /// Reads `bufferLength` bytes from a fixed local file starting at `offset` and
        /// copies them to `buffer`.
        /// </summary>
        public int Read(ObjItem item, IntPtr buffer, uint bufferLength, long offset, out int bytesRead)
        {
            bytesRead = 0;

            try
            {
                System.IO.FileAccess fileAccess = System.IO.FileAccess.Read;
                string localCachePath = @"C:\Users\sampleuser\Desktop\New folder\2020-02-09 074221.HEIC";
                using (FileStream fileStream = new FileStream(localCachePath, FileMode.Open, fileAccess))
                {
                    // A pending EndOfFileLength resizes the stream and is then cleared to 0, so a
                    // later call does not resize again; any exception here or below is logged and
                    // becomes -1.
                    if (item.EndOfFileLength > 0)
                    {
                        fileStream.SetLength(item.EndOfFileLength);
                        item.EndOfFileLength = 0;
                    }

                    // An offset outside [0, Length) counts as success with zero bytes, e.g. Length
                    // 1000 and offset 1000 returns 0 with bytesRead 0.
                    if (offset < 0 || offset >= fileStream.Length)
                    {
                        bytesRead = 0;
                        return 0;
                    }

                    fileStream.Seek(offset, SeekOrigin.Begin);

                    // The staging array has the full requested size, but Read may fill fewer bytes
                    // than that near end of file.
                    byte[] sourceBuffer = new byte[(int)bufferLength];
                    bytesRead = fileStream.Read(sourceBuffer, 0, (int)bufferLength);

                    // Bulk-copy only the bytes that were actually read; copying the full
                    // requested length would read past the end of sourceBuffer when bytesRead
                    // is smaller than bufferLength (e.g. short reads near EOF).
                    if (bytesRead > 0)
                    {
                        Marshal.Copy(sourceBuffer, 0, buffer, bytesRead);
                    }
                }

                // 0 is the success code; the caller takes the byte count from bytesRead.
                return 0;
            }
            catch (Exception ex)
            {

                LogUtil.LogError(ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Reads either directly, when the provider already has the item, or through a shared
        /// download. It returns the NtStatus produced by Trace, with bytesRead holding the count
        /// copied into the caller's buffer.
        /// </summary>
        private NtStatus ReadFileWithDownload(ObjItem item, ReadOnlyNativeMemory<char> fileName, NativeMemory<byte> buffer, out int bytesRead, long offset, ref DokanFileInfo info, DateTime startTime, AccessOperation operationType)
        {
            // Value copy handed to every Trace call, while info itself stays by ref so
            // TryResetTimeout can act on the live request.
            var localInf = info;
            bytesRead = 0;

            // Placeholder kept for the log lines in case converting the native name fails.
            string managedFileName = "Unknown";
            try { managedFileName = fileName.ToString(); }
            catch
            {
                // If we cannot even read the file name pointer, we cannot trace a
                // meaningful result. Fall through to a best-effort return below.
                try
                {
                    LogUtil.LogFileSystem($"{DateTime.Now:MM/dd/yyyy HH:mm:ss:ffff} - UnsafeRead - failed to read native filename pointer");
                    return Trace("UnsafeReadFile", fileName, localInf, NtStatus.InvalidParameter, "Failed to read native filename pointer");
                }
                catch
                {
                    return NtStatus.InvalidParameter;
                }
            }
            // Captured once so the log line and the first-reader copy limit use the same length.
            uint bufferLength = (uint)buffer.Length;
            LogUtil.LogFileSystem($"{DateTime.Now:MM/dd/yyyy HH:mm:ss:ffff} - UnsafeRead - begin, fileName:{managedFileName}, offset:{offset}, buffer.Length:{bufferLength}, ProcessId:{info.ProcessId}");

            try
            {
                // Fast path: when the provider reports the item as existing, a single ReadFast at
                // the caller's own offset serves the request without any shared state.
                if (storageProvider.IsFileExist(item))
                {
                    int readResult = storageProvider.ReadFast(item, buffer.Address, buffer.Length, offset, out bytesRead);
                    LogUtil.LogFileSystem($"{DateTime.Now:MM/dd/yyyy HH:mm:ss:ffff} - UnsafeRead - exist, fileName:{managedFileName}, offset:{offset}, Read {bytesRead} bytes, ret:{readResult}");
                    // Include the modifier in the trace label so read-only opens remain
                    // distinguishable from write/create opens in the Mirror logs.
                    double elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                    // Empty for readAccess, otherwise "-WithoutCreate", which is the value
                    // ReadFile passes when it had to look the item up by path.
                    string tempStr = operationType == AccessOperation.readAccess ? "" : "-WithoutCreate";
                    if (readResult == 0)
                    {
                        return Trace($"Unsafe{nameof(ReadFile)} (Time: {elapsedMs:F2}ms), GUID{tempStr}:{item.ItemGuid}", fileName, localInf, DokanResult.Success, $"offset:{offset} Read {bytesRead} bytes");
                    }
                    else
                    {
                        // Any nonzero result is an error; -1 gets its own message and other values
                        // are reported verbatim.
                        return Trace($"Unsafe{nameof(ReadFile)} (Time: {elapsedMs:F2}ms)", fileName, localInf, NtStatus.Error, readResult == -1 ? "Failed to read file" : $"Unexpected return value: {readResult}");
                    }
                }

                // Customer ID, drive name and file name together form the key, so the same path on
                // another drive or customer gets its own DownloadState.
                string key = $"{_customerID}_{DriveName}_{managedFileName}";
                // Concurrent callers for one key all receive the single stored instance, even if
                // the factory runs more than once under contention.
                var state = _downloadStates.GetOrAdd(key, _ => new DownloadState());
                // Track this reader's lifecycle so the DownloadState can be removed from
                // _downloadStates once the final reader finishes - otherwise the cache
                // grows without bound and files re-read later inherit stale
                // completion state from earlier downloads.
                Interlocked.Increment(ref state!.ReaderCount);
                try
                {
                    // Only the caller that changes the flag from 0 to 1 becomes the first request;
                    // every other caller just waits on the event.
                    bool isFirstRequest = Interlocked.CompareExchange(ref state!.FirstRequestFlag, 1, 0) == 0;
                    if (isFirstRequest)
                    {
                        // Snapshot the per-request inputs BEFORE launching the worker so the
                        // download task never reads back via shared variables that later
                        // callers can overwrite. The buffer itself is allocated by the worker.
                        Interlocked.Exchange(ref state!.DownloadOffset, offset);
                        // Stored before the work item is queued, so the worker reads the first
                        // caller's size and offset rather than values from later callers.
                        state!.DownloadBufferSize = (int)bufferLength;
                        ThreadPool.QueueUserWorkItem(_ =>
                        {
                            long workerOffset = 0;
                            try
                            {
                                // Read atomically because DownloadOffset is a 64-bit field written
                                // on another thread.
                                workerOffset = Interlocked.Read(ref state!.DownloadOffset);
                                LogUtil.LogFileSystem($"{DateTime.Now:MM/dd/yyyy HH:mm:ss:ffff} - UnsafeRead - downloading, fileName:{managedFileName}, offset:{workerOffset}, buffer.Length:{state!.DownloadBufferSize}");
                                state!.Buffer = new byte[state!.DownloadBufferSize];
                                // Pinned so the address stays fixed while ReadFast writes through
                                // the raw pointer; the handle is freed in the finally whether or
                                // not ReadFast throws.
                                var handle = GCHandle.Alloc(state!.Buffer, GCHandleType.Pinned);
                                try
                                {
                                    IntPtr downloadAddr = handle.AddrOfPinnedObject();
                                    state!.Result = storageProvider.ReadFast(item, downloadAddr, state!.Buffer.Length, workerOffset, out int readBytes);
                                    state!.BytesRead = readBytes;
                                }
                                finally
                                {
                                    handle.Free();
                                }
                                LogUtil.LogFileSystem($"{DateTime.Now:MM/dd/yyyy HH:mm:ss:ffff} - UnsafeRead - finished download, fileName:{managedFileName}, offset:{workerOffset}, read {state!.BytesRead} bytes, ret:{state!.Result}");
                            }
                            catch (Exception dx)
                            {
                                LogUtil.LogFileSystem($"{DateTime.Now:MM/dd/yyyy HH:mm:ss:ffff} - UnsafeRead - downloading exception, fileName:{managedFileName}, offset:{workerOffset}, ex:{dx.Message}");
                                // Marking failure here makes every waiter return AccessDenied
                                // instead of reading.
                                state!.IsFailed = true;
                                state!.Result = -1;
                            }
                            finally
                            {
                                // Runs on every path, so waiters cannot block forever after a
                                // worker exception.
                                state!.IsCompleted = true;
                                state!.CompletionEvent.Set();
                            }
                        });
                    }

                    // Poll the completion event and keep extending the request's
                    // timeout while the download is still running.
                    while (!state!.CompletionEvent!.Wait(500))
                    {
                        info.TryResetTimeout(16000); // Reset the timeout duration when using a blocking operation
                    }

                    // Checked by all waiters, the first request included, before any data is
                    // copied.
                    if (state!.IsFailed || state!.Result != 0)
                    {
                        return Trace($"Unsafe{nameof(ReadFile)}", fileName, localInf, NtStatus.AccessDenied, "Download failed");
                    }

                    // Only the first request uses the buffer, because it was filled at that
                    // request's offset; other readers may have asked for different offsets.
                    if (isFirstRequest && state!.Buffer != null && state!.BytesRead > 0)
                    {
                        // Caps the copy at the caller's buffer, e.g. BytesRead 4096 and
                        // bufferLength 4096 copies 4096 bytes, and BytesRead 300 copies 300.
                        int readBytes = Math.Min(state!.BytesRead, (int)bufferLength);
                        Marshal.Copy(state!.Buffer, 0, buffer.Address, readBytes);
                        bytesRead = readBytes;
                        double elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                        string tempStr = operationType == AccessOperation.readAccess ? "" : "-WithoutCreate";
                        return Trace($"Unsafe{nameof(ReadFile)} (Time: {elapsedMs:F2}ms), GUID{tempStr}:{item.ItemGuid}", fileName, localInf, DokanResult.Success, $"offset:{offset} Read {bytesRead} bytes from download buffer");
                    }

                    // Reached by later readers, and by a first reader whose download produced no
                    // bytes; each reads again through ReadFast at its own offset after the
                    // download has completed.
                    int sleepRet = storageProvider.ReadFast(item, buffer.Address, buffer.Length, offset, out bytesRead);
                    LogUtil.LogFileSystem($"{DateTime.Now:MM/dd/yyyy HH:mm:ss:ffff} - UnsafeRead - read after download, fileName:{managedFileName}, offset:{offset}, Read {bytesRead} bytes, ret:{sleepRet}");
                    // Include the modifier in the trace label so read-only opens remain
                    // distinguishable from write/create opens in the Mirror logs.
                    double elapsedMs2 = (DateTime.Now - startTime).TotalMilliseconds;
                    string tempStr2 = operationType == AccessOperation.readAccess ? "" : "-WithoutCreate";
                    if (sleepRet == 0)
                    {
                        return Trace($"Unsafe{nameof(ReadFile)} (Time: {elapsedMs2:F2}ms), GUID{tempStr2}:{item.ItemGuid}", fileName, localInf, DokanResult.Success, $"offset:{offset} Read {bytesRead} bytes");
                    }
                    else
                    {
                        return Trace($"Unsafe{nameof(ReadFile)} (Time: {elapsedMs2:F2}ms)", fileName, localInf, NtStatus.AccessDenied, $"Read error or unexpected ret: {sleepRet}");
                    }
                }
                finally
                {
                    // The last reader out removes the key, so a later read of the same file
                    // creates a fresh state and starts a new download.
                    if (Interlocked.Decrement(ref state!.ReaderCount) == 0)
                    {
                        _downloadStates.TryRemove(key, out _);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the worker, including from the fast path and the copy,
                // and reports them as AccessDenied.
                LogUtil.LogFileSystem($"{DateTime.Now:MM/dd/yyyy HH:mm:ss:ffff} - UnsafeRead - Exception, fileName:{managedFileName}, offset:{offset}, ex:{ex.Message}");
                double elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                return Trace($"Unsafe{nameof(ReadFile)} (Time: {elapsedMs:F2}ms)", fileName, localInf, NtStatus.AccessDenied, "Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Dokan read callback: it validates the open context, or resolves the item by path when
        /// there is none, and then delegates to ReadFileWithDownload.
        /// </summary>
        public override NtStatus ReadFile(ReadOnlyNativeMemory<char> fileName, NativeMemory<byte> buffer, out int bytesRead, long offset, ref DokanFileInfo info)
        {
            DateTime startTime = DateTime.Now;
            var localInf = info;

            // Logs the request on entry, before any checks, so rejected reads are still traced
            // with their offset.
            Trace("UnsafeReadFile", fileName, localInf, DokanResult.Success, $"offset:{offset}");
            bytesRead = 0;

            // No reads are served while the logoff gate reports cleaning.
            if (LogoffGate.IsCleaning)
            {
                return Trace("UnsafeReadFile (logoff cleanup)", fileName, localInf,
                    NtStatus.AccessDenied, "Logoff gate closed");
            }

            try
            {
                // An open handle carries its ObjItem in info.Context; any other context type is
                // rejected with InvalidParameter.
                if (info.Context != null)
                {
                    if (info.Context is ObjItem moItem)
                    {
                        if (moItem == null)
                        {
                            double elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                            return Trace($"Unsafe{nameof(ReadFile)} (Time: {elapsedMs:F2}ms)", fileName, localInf, NtStatus.InvalidParameter, "Item is null");
                        }
                        else if (moItem.ObjType != DriveItemType.file)
                        {
                            double elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                            return Trace($"Unsafe{nameof(ReadFile)} (Time: {elapsedMs:F2}ms)", fileName, localInf, NtStatus.NotADirectory, "Item is not a file");
                        }

                        // Rejected here, so ReadFileWithDownload only ever receives offsets of 0
                        // or more on this path.
                        if (offset < 0)
                        {
                            double elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                            return Trace($"Unsafe{nameof(ReadFile)} (Time: {elapsedMs:F2}ms)", fileName, localInf, NtStatus.InvalidParameter, $"Offset is negative");
                        }

                        // Stamps the requesting process on the item before the read, so provider
                        // calls and logs can attribute it.
                        moItem.ProcessId = info.ProcessId;
                        return ReadFileWithDownload(moItem, fileName, buffer, out bytesRead, offset, ref info, startTime, AccessOperation.readAccess);
                    }
                    else
                    {
                        double elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                        return Trace($"Unsafe{nameof(ReadFile)} (Time: {elapsedMs:F2}ms)", fileName, localInf, NtStatus.InvalidParameter, "Context is not ObjItem");
                    }
                }
                else
                {

                    // With no context, the item is looked up by its cloud path through the
                    // provider's cache; a null result becomes ObjectNameNotFound.
                    var objItemBase = storageProvider.GetInfoWithCache(storageProvider.GetCloudPath(fileName.ToString()));
                    if (objItemBase != null)
                    {
                        // Marks the item as read without create, matching the operation type
                        // passed on the next line.
                        objItemBase.OperationType      = (int)AccessOperation.readAccessWithoutCreate; // Read without create
                        objItemBase.ProcessId  = info.ProcessId;
                        return ReadFileWithDownload(objItemBase,fileName, buffer, out bytesRead, offset, ref info, startTime, AccessOperation.readAccessWithoutCreate);
                    }
                    double elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                    return Trace($"Unsafe{nameof(ReadFile)} (Time: {elapsedMs:F2}ms)", fileName, localInf, NtStatus.ObjectNameNotFound, "Context is null");
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Access denial maps to CannotDelete here, and WriteFile uses the same mapping.
                double elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                return Trace($"Unsafe{nameof(ReadFile)} (Time: {elapsedMs:F2}ms)", fileName, localInf, NtStatus.CannotDelete, "Context is null");
            }
            catch (DirectoryNotFoundException)
            {
                double elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                return Trace($"Unsafe{nameof(ReadFile)} (Time: {elapsedMs:F2}ms)", fileName, localInf, NtStatus.ObjectPathNotFound);
            }
            catch (Exception ex)
            {
                bytesRead = 0;
                double elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                return Trace($"Unsafe{nameof(ReadFile)} (Time: {elapsedMs:F2}ms)", fileName, localInf, NtStatus.Error, "[Error]: " + ex.Message);
            }
        }

        /// <summary>
        /// Dokan write callback: it needs an ObjItem context, turns append requests into offset -1,
        /// and passes the write to WriteFast along with the PagingIo flag.
        /// </summary>
        public override NtStatus WriteFile(ReadOnlyNativeMemory<char> fileName, ReadOnlyNativeMemory<byte> buffer, out int bytesWritten, long offset, ref DokanFileInfo info)
        {
            DateTime startTime = DateTime.Now;
            var localInf = info;
            bytesWritten = 0;

            if (LogoffGate.IsCleaning)
            {
                return Trace("UnsafeWriteFile (logoff cleanup)", fileName, localInf,
                    NtStatus.AccessDenied, "Logoff gate closed");
            }

            try
            {
                if (info.Context != null)
                {
                    if (info.Context is ObjItem moItem)
                    {
                        if (moItem == null)
                        {
                            double elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                            return Trace($"Unsafe{nameof(WriteFile)} (Time: {elapsedMs:F2}ms)", fileName, localInf, NtStatus.InvalidParameter, "Item is null");
                        }
                        else if (moItem.ObjType != DriveItemType.file)
                        {
                            double elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                            return Trace($"Unsafe{nameof(WriteFile)} (Time: {elapsedMs:F2}ms)", fileName, localInf, NtStatus.NotADirectory, "Item is not a file");
                        }

                        // Flags the item as written-to before the provider call, so the flag is
                        // set even if the write then fails.
                        moItem.OperationType = (int)AccessOperation.writeAccess; // Operation but not Read
                        if (info.PagingIo)
                        {
                            LogUtil.LogFileSystem($"{fileName} is PagingIo");
                        }

                        // Append semantics: WriteToEndOfFile or a negative client offset requests
                        // EOF-relative writing. EOF resolution is left to the storage provider.
                        if (info.WriteToEndOfFile || offset < 0)
                        {
                            // -1 tells WriteFast to resolve the end of file itself, e.g. a client
                            // offset of -5 also becomes -1.
                            offset = -1;
                            LogUtil.LogInfo($"[Write] - append-to-end requested for {moItem.ObjName} (WriteToEndOfFile:{info.WriteToEndOfFile}), deferring EOF resolution to the storage provider");
                        }

                        // Returns 0 on success and -1 on failure; any other value is reported as
                        // unexpected.
                        int writeRet = storageProvider.WriteFast(moItem, buffer.Address, buffer.Length, offset, out bytesWritten, info.PagingIo);
                        if (writeRet == 0)
                        {
                            // Set only after a successful write, before the lock-file check.
                            moItem.HasDataBeenWritten = true;
                            UploadOfficeOwnerLockFile(moItem);
                            double elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                            return Trace($"Unsafe{nameof(WriteFile)} (Time: {elapsedMs:F2}ms)", fileName, localInf, DokanResult.Success, $"Successfully wrote {bytesWritten} bytes, fileSize:{moItem.ObjSize}");
                        }
                        else if (writeRet == -1)
                        {
                            double elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                            return Trace($"Unsafe{nameof(WriteFile)} (Time: {elapsedMs:F2}ms)", fileName, localInf, NtStatus.Error, $"Failed to write {bytesWritten} bytes, fileSize:{moItem.ObjSize}");
                        }
                        else
                        {
                            double elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                            return Trace($"Unsafe{nameof(WriteFile)} (Time: {elapsedMs:F2}ms)", fileName, localInf, NtStatus.Error, $"Failed to write {bytesWritten} bytes, fileSize:{moItem.ObjSize}. Unexpected return value: {writeRet}");
                        }
                    }
                    else
                    {
                        double elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                        return Trace($"Unsafe{nameof(WriteFile)} (Time: {elapsedMs:F2}ms)", fileName, localInf, NtStatus.InvalidParameter, "Context is not ObjItem");
                    }
                }
                else
                {
                    // Unlike ReadFile, there is no lookup by path here, so a write without an open
                    // context fails.
                    double elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                    return Trace($"Unsafe{nameof(WriteFile)} (Time: {elapsedMs:F2}ms)", fileName, localInf, NtStatus.ObjectNameNotFound, "Context is null");
                }
            }
            catch (UnauthorizedAccessException uae)
            {
                double elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                return Trace($"Unsafe{nameof(WriteFile)} (Time: {elapsedMs:F2}ms)", fileName, localInf, NtStatus.CannotDelete, uae.Message);
            }
            catch (DirectoryNotFoundException dnfe)
            {
                double elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                return Trace($"Unsafe{nameof(WriteFile)} (Time: {elapsedMs:F2}ms)", fileName, localInf, NtStatus.ObjectPathNotFound, dnfe.Message);
            }
            catch (Exception ex)
            {
                bytesWritten = 0;
                double elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                return Trace($"Unsafe{nameof(WriteFile)} (Time: {elapsedMs:F2}ms)", fileName, localInf, NtStatus.Error, ex.Message);
            }
        }

        /// <summary>
        /// Uploads an item right away when it looks like an Office owner lock file; this runs after
        /// every successful write.
        /// </summary>
        public void UploadOfficeOwnerLockFile(ObjItem item)
        {
            if (item == null)
            {
                return;
            }
            // All three conditions must hold: the name starts with "~", IsOfficeFile accepts the
            // name, and the size is over 100 bytes, e.g. a 162-byte "~$report.docx" qualifies and
            // an 80-byte one does not.
            if (item.ObjName.StartsWith("~") && WebDAVProxyCore.Util.Utility.IsOfficeFile(item.ObjName)&& item.ObjSize> 100) // Office temp file
            {
                LogUtil.LogFileSystem($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")}, [Mirror] - upload OfficeOwnerLockFile:{item.ItemGuid}, {item.ObjPath}, {item.ProcessId}, size:{item.ObjSize}");
                // Passes null as the second argument, so the item is uploaded with no extra
                // argument.
                storageProvider.Upload(item, null);
            }
        }
    }
}
