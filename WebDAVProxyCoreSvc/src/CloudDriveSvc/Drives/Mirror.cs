/*
 * The file system of one mapped cloud drive, as Dokan calls it: every callback is served from the
 * storage provider (the cloud folder `path` of customer `customerID`, through the local cache; the
 * local store when no customer is given).
 * An open handle carries its own ObjItem (info.Context); reads and writes go through the provider's
 * ReadFast/WriteFast (UnsafeMirror overrides ReadFile/WriteFile with the download-sharing version),
 * a written file is uploaded when its last handle is cleaned up, and a delete or a rename reaches
 * the cloud at once. The drive's FileLockManager tracks the handles (share modes, cloud auto-lock
 * and unlock), and the session's lock engine hears of every create, open, write and delete through
 * DokanFileEvent, and of every move through QueueThread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using DokanFS;
using DokanNet;
using DokanNet.Logging;
using LTRData.Extensions.Native.Memory;
using TALRORO.Common.DokanFileEvent;
using TALRORO.WindowsPhoneDataEntities.ENUM;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.StorageProvider;
using WebDAVProxyCore.Util;
using WebDAVProxyCoreSvc.AutoFileLocking;
using DriveSvc.FuncLIb.StorageProvider;
using WinService.CloudDrive.FuncLib.StorageProvider;
using FileAccess = DokanNet.FileAccess;

namespace CloudDriveSvc.Drives
{
    /// <summary>
    /// Implements the Dokan callbacks for one drive over storageProvider. The callbacks are virtual
    /// so a subclass can replace single ones, and they report their status through Trace, which
    /// logs it and hands it back.
    /// </summary>
    public class Mirror : IDokanOperations2
    {
        /// <summary>
        /// Rights that touch file content. Only an open asking for one of these gets a prepared
        /// cache copy in CreateFile and a FileLockManager entry; an open for attributes or deletion
        /// alone gets neither.
        /// </summary>
        private const FileAccess DataAccess = FileAccess.ReadData | FileAccess.WriteData | FileAccess.AppendData |
                                              FileAccess.Execute | FileAccess.GenericExecute | FileAccess.GenericWrite |
                                              FileAccess.GenericRead;

        /// <summary>
        /// Rights that count as intent to change the file. Delete is included, so an open for
        /// deletion is refused with SharingViolation while another user holds the cloud lock, just
        /// like an open for writing.
        /// </summary>
        private const FileAccess DataWriteAccess = FileAccess.WriteData | FileAccess.AppendData | FileAccess.Delete |
                                                   FileAccess.GenericWrite;

        // processes that only preview a file: a cloud lock held by someone else is not reported for them
        private static readonly List<string> FilterPreviewProcesses = new List<string> { "explorer.exe", "prevhost.exe", "dllhost.exe", "SearchProtocolHost.exe", "QuickLook.exe" };

        private readonly ILogger _logger;
        /// <summary>
        /// The mapped cloud folder; it is passed to the cloud provider and the lock manager and
        /// reported as MappedCloudPath in every file event.
        /// </summary>
        protected readonly string _path;
        protected readonly long _customerID;
        protected readonly string _windowSSID;
        /// <summary>
        /// Picked once in the constructor; every callback reaches files, folders, cache copies and
        /// cloud locks through it.
        /// </summary>
        protected IStorageProvider storageProvider;
        private readonly FileLockManager _fileLockManager;

        public string DriveName { get; set; }

        public Mirror(ILogger logger, string path, string driveName, long customerID, string windowSSID)
        {
            _logger = logger ?? new NullLogger();
            _path = path;
            DriveName = driveName;
            _customerID = customerID;
            _windowSSID = windowSSID;
            // no customer (a console mount before anyone logs on): a drive over the local store
            storageProvider = customerID > 0 ? new WindowsCloudStorageProvider(customerID, path, windowSSID) : new WindowsLocalStorageProvider();
            _fileLockManager = new FileLockManager(path, windowSSID, customerID, FilterPreviewProcesses);
        }

        public int DirectoryListingTimeoutResetIntervalMs => 0;

        /// <summary>
        /// Logs one line with the time, drive, callback name, file name, calling process and
        /// optional extra text, then returns result unchanged so callers can write return
        /// Trace(...). A null name, as the volume-level callbacks pass with default, is logged as
        /// empty.
        /// </summary>
        protected NtStatus Trace(string method, ReadOnlyNativeMemory<char> fileName, DokanFileInfo info, NtStatus result, string extra = null)
        {
            string name = fileName.IsNull ? "" : fileName.ToString();
            LogUtil.LogFileSystem($"{DateTime.Now:MM/dd/yyyy HH:mm:ss:ffff} [Mirror] {DriveName} - {method}('{name}', pid:{info.ProcessId}{(string.IsNullOrEmpty(extra) ? "" : ", " + extra)}) -> {result}");
            return result;
        }

        /// <summary>
        /// Maps the path Dokan gives to the provider's cloud path; look-ups and lock checks here
        /// are keyed by that cloud path.
        /// </summary>
        protected string GetCloudPath(ReadOnlyNativeMemory<char> fileName)
        {
            return storageProvider.GetCloudPath(fileName.ToString());
        }

        /// <summary>
        /// Returns an empty name when GetProcess finds no process for the id; the process object is
        /// disposed after its name is read.
        /// </summary>
        private static string GetProcessName(int processId)
        {
            using (var process = WindowsHelper.GetProcess(processId))
            {
                return process != null ? process.ProcessName : "";
            }
        }

        /// <summary>
        /// Tells the lock engine about one access, looking up the process name anew on each call.
        /// Cleanup passes access 0 for a delete.
        /// </summary>
        private void RaiseFileEvent(FileEventAction action, ObjItem item, FileAccess access, int processId)
        {
            DokanFileEvent.Instance.RaiseFileEventChanged(action, new FileEventInfo
            {
                FilePath = item.ObjPath,
                LocalPath = item.LocalPath,
                MappedCloudPath = _path,
                ProcessName = GetProcessName(processId),
                ProcessId = processId,
                AccessType = access,
                CustomerID = _customerID,
                WindowSSID = _windowSSID
            });
        }

        /// <summary>
        /// True when the provider reports the cloud lock as held by someone else or the lock
        /// engine's check answers yes; the engine is asked only when the provider answers no.
        /// </summary>
        private bool IsLockedByOther(ObjItem item)
        {
            return storageProvider.HasFileBeenLockedBySomeoneElse(item) ||
                   DokanFileEvent.Instance.RaiseFileLockCheck(item.ObjPath, item.LocalPath, _customerID, _windowSSID);
        }

        /// <summary>
        /// Decides the stream access stored on the handle: any write-type right, GenericAll, or a
        /// mode that creates or empties the file gives ReadWrite, and everything else gives Read.
        /// For example ReadData with Open gives Read, while ReadData with Truncate gives ReadWrite.
        /// </summary>
        private static System.IO.FileAccess ToStreamAccess(FileAccess access, FileMode mode)
        {
            bool write = (access & (FileAccess.WriteData | FileAccess.AppendData | FileAccess.GenericWrite | FileAccess.GenericAll)) != 0 ||
                         mode == FileMode.Create || mode == FileMode.CreateNew || mode == FileMode.Truncate;
            return write ? System.IO.FileAccess.ReadWrite : System.IO.FileAccess.Read;
        }

        /// <summary>
        /// Folders always report Directory plus only their Hidden, ReadOnly and System bits. Files
        /// report the stored bits without Directory, or Archive when none remain. For example a
        /// folder stored as ReadOnly|Archive (0x21) reports Directory|ReadOnly (0x11), and a file
        /// stored as 0 reports Archive (0x20).
        /// </summary>
        private static FileAttributes GetAttributes(ObjItem item)
        {
            if (item.ObjType != DriveItemType.file)
            {
                return FileAttributes.Directory | (FileAttributes)(item.Attributes & (int)(FileAttributes.Hidden | FileAttributes.ReadOnly | FileAttributes.System));
            }
            var attributes = (FileAttributes)item.Attributes & ~FileAttributes.Directory;
            return attributes == 0 ? FileAttributes.Archive : attributes;
        }

        /// <summary>
        /// The order of cases matters: FileNotFoundException and DirectoryNotFoundException derive
        /// from IOException, so they must match before the IOException case. That case compares
        /// only the low 16 bits of HResult with the Win32 sharing-violation code, and anything
        /// unmatched becomes the generic Error.
        /// </summary>
        private static NtStatus ToNtStatus(Exception ex)
        {
            switch (ex)
            {
                case UnauthorizedAccessException _:
                    return DokanResult.AccessDenied;
                case FileNotFoundException _:
                    return DokanResult.FileNotFound;
                case DirectoryNotFoundException _:
                    return DokanResult.PathNotFound;
                case Win32Exception w:
                    return WinError.ToNtStatus(w.NativeErrorCode);
                case IOException io when (io.HResult & 0xFFFF) == WinError.ERROR_SHARING_VIOLATION:
                    return DokanResult.SharingViolation;
                default:
                    return DokanResult.Error;
            }
        }

        #region Create / open / close

        /// <summary>
        /// Opens or creates one handle. It checks the mode against whether the item exists, refuses
        /// writes to items locked elsewhere, asks FileLockManager about share modes and prepares
        /// the cache copy when content is written. Only then does it store the item in
        /// info.Context, register the handle and raise the file event.
        /// </summary>
        public virtual NtStatus CreateFile(ReadOnlyNativeMemory<char> fileName, FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attributes, ref DokanFileInfo info)
        {
            var localInf = info;
            // While the logoff cleanup runs, no handle is opened or created; handles already open
            // are not affected here.
            if (LogoffGate.IsCleaning)
            {
                return Trace(nameof(CreateFile), fileName, localInf, DokanResult.AccessDenied, "Logoff gate closed");
            }
            try
            {
                string cloudPath = GetCloudPath(fileName);
                // A null result means nothing exists at the path, and exists then decides between
                // opening and creating in every later step.
                ObjItem found = storageProvider.GetInfoWithCache(cloudPath);
                bool exists = found != null;
                // Directory requests and any existing item that is not a file go to OpenDirectory,
                // which also answers NotADirectory for a directory request on an existing file.
                if (info.IsDirectory || (exists && found.ObjType != DriveItemType.file))
                {
                    return OpenDirectory(fileName, cloudPath, found, access, mode, ref info);
                }

                // Open and Truncate need an existing file and CreateNew needs a missing one;
                // Create, OpenOrCreate and Append go on either way.
                switch (mode)
                {
                    case FileMode.Open:
                    case FileMode.Truncate:
                        if (!exists)
                        {
                            return Trace(nameof(CreateFile), fileName, localInf, DokanResult.FileNotFound, $"mode:{mode}");
                        }
                        break;
                    case FileMode.CreateNew:
                        if (exists)
                        {
                            return Trace(nameof(CreateFile), fileName, localInf, DokanResult.FileExists, $"mode:{mode}");
                        }
                        break;
                }

                int processId = info.ProcessId;
                // OpenOrCreate counts as a write only when it will create the file: on a missing
                // file it does, but on an existing file opened with ReadData alone it does not.
                bool writeIntent = (access & DataWriteAccess) != 0 || mode == FileMode.Create || mode == FileMode.CreateNew || mode == FileMode.Truncate || (mode == FileMode.OpenOrCreate && !exists);
                ObjItem item;
                if (exists)
                {
                    // the provider hands out a new item on each look-up: it becomes this handle's own
                    item = found;
                    // Only write intent is refused for a foreign cloud lock; a read-only open of a
                    // locked file still goes ahead.
                    if (writeIntent && IsLockedByOther(item))
                    {
                        return Trace(nameof(CreateFile), fileName, localInf, DokanResult.SharingViolation, "locked by another user");
                    }
                }
                else
                {
                    // a new file's DB row: keyed as the folder listings key their rows, with no cloud id yet
                    item = storageProvider.CreateObjItem(cloudPath);
                    item.ObjPath = cloudPath;
                    item.ObjName = Utility.GetThisName(cloudPath);
                    item.ObjType = DriveItemType.file;
                    item.ObjID = -100;
                    // The parent path is lower-cased first, so the key does not depend on the
                    // casing the caller used.
                    item.ParentID = TALRORO.Common.Util.Extension.GetStableHashCode(Utility.GetParentPath(cloudPath).ToLower());
                    item.CustomerID = _customerID;
                }
                // Share-mode conflicts are checked before any cache copy is made or the handle is
                // registered.
                if (!_fileLockManager.IsOpenPermitted(cloudPath, processId, access, share, mode, options))
                {
                    return Trace(nameof(CreateFile), fileName, localInf, DokanResult.SharingViolation, $"access:{access}, share:{share}");
                }

                // Each handle gets a fresh GUID; FileLockManager keys this handle's entry by it,
                // from AddFileLock through IsModificationAllowed to UnlockFile in Cleanup.
                item.ItemGuid = Guid.NewGuid();
                item.ProcessId = processId;
                item.FileMode = mode;
                item.FileAccess = ToStreamAccess(access, mode);
                item.FileShare = share;
                item.FileOptions = options;

                if ((access & DataAccess) != 0)
                {
                    // A missing file, or one opened with Create or Truncate, starts empty.
                    // HasDataBeenWritten is set right away so Cleanup uploads it even if no byte
                    // is written, which puts an empty new or emptied file in the cloud.
                    if (!exists || mode == FileMode.Create || mode == FileMode.Truncate)
                    {
                        // a new (or emptied) file: the provider creates its cache copy and its DB row
                        Directory.CreateDirectory(Path.GetDirectoryName(storageProvider.GetLocalCachePath(item)));
                        // The creating write is a zero-length write at offset 0 made under the
                        // FileSystem source; the step after it switches OperationType to
                        // writeAccess for the handle's later writes.
                        item.OperationType = (int)ENUM_MyntDataSource.FileSystem;
                        item.ObjSize = 0;
                        storageProvider.WriteFast(item, IntPtr.Zero, 0, 0, out _, false);
                        item.OperationType = (int)AccessOperation.writeAccess;
                        item.HasDataBeenWritten = true;
                        if (!exists)
                        {
                            WinFSTestHelper.TestSetFileAttributesAfterCreate(storageProvider, item, attributes);
                        }
                    }
                    else if (writeIntent && !storageProvider.IsFileExist(item))
                    {
                        // an edit starts from the cloud copy: bring it into the cache first
                        item.OperationType = (int)AccessOperation.readAccess;
                        // The download is a zero-length ReadFast at offset 0. A read-only open
                        // skips it and reaches the data through ReadFile later, and a file already
                        // in the cache is not fetched again.
                        int ret = storageProvider.ReadFast(item, IntPtr.Zero, 0, 0, out _);
                        // A nonzero result means the download failed, and the open is refused
                        // before Context is set or a lock entry is added.
                        if (ret != 0)
                        {
                            return Trace(nameof(CreateFile), fileName, localInf, DokanResult.AccessDenied, $"download failed:{ret}");
                        }
                    }
                }

                // Later callbacks on this handle find the item here; it is set only after every
                // check above has passed.
                info.Context = item;
                // The lock entry is added under the same condition as the cache preparation, so
                // attribute-only opens leave no entry.
                if ((access & DataAccess) != 0)
                {
                    _fileLockManager.AddFileLock(item.ItemGuid, cloudPath, processId, GetProcessName(processId), item.LocalPath, _customerID, _windowSSID, _path, access, share, mode, options);
                }
                // A missing file raises create; an existing one raises write when writeIntent
                // holds and open otherwise.
                RaiseFileEvent(exists ? (writeIntent ? FileEventAction.write : FileEventAction.open) : FileEventAction.create, item, access, processId);

                // Create and OpenOrCreate on an existing file report AlreadyExists, telling the
                // caller an existing file was opened rather than created; every other case reports
                // Success.
                NtStatus result = exists && (mode == FileMode.OpenOrCreate || mode == FileMode.Create) ? DokanResult.AlreadyExists : DokanResult.Success;
                return Trace(nameof(CreateFile), fileName, localInf, result, $"access:{access}, share:{share}, mode:{mode}, GUID:{item.ItemGuid}");
            }
            catch (Exception ex)
            {
                // Exceptions from the provider or the lock manager become a status through
                // ToNtStatus.
                return Trace(nameof(CreateFile), fileName, localInf, ToNtStatus(ex), ex.Message);
            }
        }

        /// <summary>
        /// Handles every directory request from CreateFile. Open and the unlisted modes need an
        /// existing folder, CreateNew refuses an existing one, and CreateNew or OpenOrCreate create
        /// a missing folder in the cloud, where Conflict becomes FileExists and any other failure
        /// AccessDenied. After creation the folder is looked up again, and only a found item is
        /// stored in Context, with no lock entry.
        /// </summary>
        private NtStatus OpenDirectory(ReadOnlyNativeMemory<char> fileName, string cloudPath, ObjItem found, FileAccess access, FileMode mode, ref DokanFileInfo info)
        {
            var localInf = info;
            bool exists = found != null;
            if (exists && found.ObjType == DriveItemType.file)
            {
                return Trace(nameof(CreateFile), fileName, localInf, DokanResult.NotADirectory);
            }
            switch (mode)
            {
                case FileMode.Open:
                    if (!exists)
                    {
                        return Trace(nameof(CreateFile), fileName, localInf, DokanResult.PathNotFound);
                    }
                    break;
                case FileMode.CreateNew:
                case FileMode.OpenOrCreate:
                    if (exists && mode == FileMode.CreateNew)
                    {
                        return Trace(nameof(CreateFile), fileName, localInf, DokanResult.FileExists);
                    }
                    if (!exists)
                    {
                        var created = storageProvider.CreateDirectory(Utility.GetParentPath(cloudPath), Utility.GetThisName(cloudPath));
                        if (created != WebDAVProxyCore.CommandHandler.Entity.EnumCreateDirResult.Successful)
                        {
                            return Trace(nameof(CreateFile), fileName, localInf, created == WebDAVProxyCore.CommandHandler.Entity.EnumCreateDirResult.Conflict ? DokanResult.FileExists : DokanResult.AccessDenied, created.ToString());
                        }
                        found = storageProvider.GetInfoWithCache(cloudPath);
                    }
                    break;
                default:
                    if (!exists)
                    {
                        return Trace(nameof(CreateFile), fileName, localInf, DokanResult.PathNotFound);
                    }
                    break;
            }
            // Set even when the request did not ask for a directory, as for an existing folder
            // opened without the flag.
            info.IsDirectory = true;
            if (found != null)
            {
                found.ItemGuid = Guid.NewGuid();
                found.ProcessId = info.ProcessId;
                info.Context = found;
            }
            return Trace(nameof(CreateFile), fileName, localInf, DokanResult.Success, $"directory, mode:{mode}");
        }

        /// <summary>
        /// Runs when a handle is closed. The stream is closed first so this handle no longer holds
        /// the cache copy open. A pending delete wins over an upload, so a file written and then
        /// deleted is not uploaded, and directories take the delete branch too because
        /// OpenDirectory stored their item. Failures are only logged, since Cleanup returns no
        /// status, and the finally block releases the handle's lock entry in every case.
        /// </summary>
        public virtual void Cleanup(ReadOnlyNativeMemory<char> fileName, ref DokanFileInfo info)
        {
            var localInf = info;
            var item = info.Context as ObjItem;
            if (item == null)
            {
                Trace(nameof(Cleanup), fileName, localInf, DokanResult.Success);
                return;
            }
            try
            {
                CloseStream(item);
                if (info.DeletePending)
                {
                    bool deleted = storageProvider.Delete(item.ObjPath);
                    if (deleted)
                    {
                        RaiseFileEvent(FileEventAction.delete, item, 0, info.ProcessId);
                    }
                    Trace(nameof(Cleanup), fileName, localInf, deleted ? DokanResult.Success : DokanResult.Error, "delete");
                }
                else if (item.HasDataBeenWritten && item.ObjType == DriveItemType.file)
                {
                    bool uploaded = storageProvider.Upload(item, null);
                    Trace(nameof(Cleanup), fileName, localInf, uploaded ? DokanResult.Success : DokanResult.Error, $"upload, size:{item.ObjSize}");
                }
                else
                {
                    Trace(nameof(Cleanup), fileName, localInf, DokanResult.Success);
                }
            }
            catch (Exception ex)
            {
                Trace(nameof(Cleanup), fileName, localInf, ToNtStatus(ex), ex.Message);
            }
            finally
            {
                _fileLockManager.UnlockFile(item.ItemGuid);
            }
        }

        /// <summary>
        /// Cleanup leaves Context in place, and CloseFile drops it so no later callback sees the
        /// item. Closing the stream again is harmless because CloseStream clears the field.
        /// </summary>
        public virtual void CloseFile(ReadOnlyNativeMemory<char> fileName, ref DokanFileInfo info)
        {
            var localInf = info;
            if (info.Context is ObjItem item)
            {
                CloseStream(item);
            }
            info.Context = null;
            Trace(nameof(CloseFile), fileName, localInf, DokanResult.Success);
        }

        /// <summary>
        /// Clears the field after disposing, so the calls from both Cleanup and CloseFile dispose
        /// the stream once.
        /// </summary>
        private static void CloseStream(ObjItem item)
        {
            if (item.FileStream != null)
            {
                item.FileStream.Dispose();
                item.FileStream = null;
            }
        }

        #endregion

        #region Read / write

        public virtual NtStatus ReadFile(ReadOnlyNativeMemory<char> fileName, NativeMemory<byte> buffer, out int bytesRead, long offset, ref DokanFileInfo info)
        {
            var localInf = info;
            bytesRead = 0;
            // Directory handles and handles without an item get InvalidParameter, because reads
            // need the item that CreateFile stored.
            if (!(info.Context is ObjItem item) || item.ObjType != DriveItemType.file)
            {
                return Trace(nameof(ReadFile), fileName, localInf, DokanResult.InvalidParameter, "no open file");
            }
            try
            {
                // ReadFast fills the buffer from offset and returns 0 on success; any other value
                // is reported as AccessDenied.
                int ret = storageProvider.ReadFast(item, buffer.Address, buffer.Length, offset, out bytesRead);
                return Trace(nameof(ReadFile), fileName, localInf, ret == 0 ? DokanResult.Success : DokanResult.AccessDenied, $"offset:{offset}, read:{bytesRead}");
            }
            catch (Exception ex)
            {
                return Trace(nameof(ReadFile), fileName, localInf, ToNtStatus(ex), ex.Message);
            }
        }

        public virtual NtStatus WriteFile(ReadOnlyNativeMemory<char> fileName, ReadOnlyNativeMemory<byte> buffer, out int bytesWritten, long offset, ref DokanFileInfo info)
        {
            var localInf = info;
            bytesWritten = 0;
            if (!(info.Context is ObjItem item) || item.ObjType != DriveItemType.file)
            {
                return Trace(nameof(WriteFile), fileName, localInf, DokanResult.InvalidParameter, "no open file");
            }
            try
            {
                // Set before every write, since CreateFile may have left readAccess on the item
                // after downloading it.
                item.OperationType = (int)AccessOperation.writeAccess;
                // A handle writing to end of file passes offset -1 to the provider, whatever
                // offset Dokan gave; the paging I/O flag is passed on as it is.
                int ret = storageProvider.WriteFast(item, buffer.Address, buffer.Length, info.WriteToEndOfFile ? -1 : offset, out bytesWritten, info.PagingIo);
                // Only a successful write sets the upload mark for Cleanup; a failed write reports
                // Error and does not set it.
                if (ret == 0)
                {
                    item.HasDataBeenWritten = true;
                }
                return Trace(nameof(WriteFile), fileName, localInf, ret == 0 ? DokanResult.Success : DokanResult.Error, $"offset:{offset}, written:{bytesWritten}");
            }
            catch (Exception ex)
            {
                return Trace(nameof(WriteFile), fileName, localInf, ToNtStatus(ex), ex.Message);
            }
        }

        /// <summary>
        /// Flush(true) pushes the open cache stream through to disk. A handle with no open stream,
        /// or no item, succeeds without doing anything.
        /// </summary>
        public virtual NtStatus FlushFileBuffers(ReadOnlyNativeMemory<char> fileName, ref DokanFileInfo info)
        {
            var localInf = info;
            try
            {
                (info.Context as ObjItem)?.FileStream?.Flush(true);
                return Trace(nameof(FlushFileBuffers), fileName, localInf, DokanResult.Success);
            }
            catch (Exception ex)
            {
                return Trace(nameof(FlushFileBuffers), fileName, localInf, ToNtStatus(ex), ex.Message);
            }
        }

        #endregion

        #region Information

        public virtual NtStatus GetFileInformation(ReadOnlyNativeMemory<char> fileName, out ByHandleFileInformation fileInfo, ref DokanFileInfo info)
        {
            var localInf = info;
            // The open handle's item is preferred so the handle sees its own state; without a
            // Context the path is looked up.
            var item = info.Context as ObjItem ?? storageProvider.GetInfoWithCache(GetCloudPath(fileName));
            if (item == null)
            {
                fileInfo = new ByHandleFileInformation();
                return Trace(nameof(GetFileInformation), fileName, localInf, DokanResult.FileNotFound);
            }
            // Last access is reported as the modify time. For a file with an open stream the
            // length comes from the stream, so writes not yet uploaded show, and folders report 0.
            fileInfo = new ByHandleFileInformation
            {
                Attributes = GetAttributes(item),
                CreationTime = item.CreateTime,
                LastAccessTime = item.ModifyTime,
                LastWriteTime = item.ModifyTime,
                Length = item.ObjType == DriveItemType.file ? (item.FileStream != null ? item.FileStream.Length : item.ObjSize) : 0
            };
            return Trace(nameof(GetFileInformation), fileName, localInf, DokanResult.Success, $"size:{fileInfo.Length}");
        }

        public virtual NtStatus FindFiles(ReadOnlyNativeMemory<char> fileName, out IEnumerable<FindFileInformation> files, ref DokanFileInfo info)
        {
            return ListFiles(fileName, "*", out files, ref info);
        }

        public virtual NtStatus FindFilesWithPattern(ReadOnlyNativeMemory<char> fileName, ReadOnlyNativeMemory<char> searchPattern, out IEnumerable<FindFileInformation> files, ref DokanFileInfo info)
        {
            return ListFiles(fileName, searchPattern.ToString(), out files, ref info);
        }

        private NtStatus ListFiles(ReadOnlyNativeMemory<char> fileName, string pattern, out IEnumerable<FindFileInformation> files, ref DokanFileInfo info)
        {
            var localInf = info;
            files = Array.Empty<FindFileInformation>();
            try
            {
                var list = storageProvider.GetSubFileFolderListWithCache(GetCloudPath(fileName));
                if (list == null)
                {
                    return Trace(nameof(FindFiles), fileName, localInf, DokanResult.PathNotFound);
                }
                // Names are filtered with Dokan's wildcard matching, ignoring case, and the result
                // is copied into a list so the query does not run again after return.
                files = list
                    .Where(item => DokanHelper.DokanIsNameInExpression(pattern, item.ObjName, true))
                    .Select(item => new FindFileInformation
                    {
                        FileName = item.ObjName.AsMemory(),
                        Attributes = GetAttributes(item),
                        CreationTime = item.CreateTime,
                        LastAccessTime = item.ModifyTime,
                        LastWriteTime = item.ModifyTime,
                        Length = item.ObjType == DriveItemType.file ? item.ObjSize : 0
                    })
                    .ToList();
                // The count logged is of the listing before filtering: the pattern "*.txt" over
                // a.txt and b.doc returns only a.txt but logs count:2.
                return Trace(nameof(FindFiles), fileName, localInf, DokanResult.Success, $"pattern:{pattern}, count:{list.Count}");
            }
            catch (Exception ex)
            {
                return Trace(nameof(FindFiles), fileName, localInf, ToNtStatus(ex), ex.Message);
            }
        }

        /// <summary>
        /// Alternate data streams are not listed.
        /// </summary>
        public virtual NtStatus FindStreams(ReadOnlyNativeMemory<char> fileName, out IEnumerable<FindFileInformation> streams, ref DokanFileInfo info)
        {
            streams = Array.Empty<FindFileInformation>();
            return Trace(nameof(FindStreams), fileName, info, DokanResult.NotImplemented);
        }

        /// <summary>
        /// The full value is stored on the item and through the provider, and the cache copy, if
        /// there is one, gets the same bits without Directory. The status follows UpdateAttributes
        /// alone.
        /// </summary>
        public virtual NtStatus SetFileAttributes(ReadOnlyNativeMemory<char> fileName, FileAttributes attributes, ref DokanFileInfo info)
        {
            var localInf = info;
            var item = info.Context as ObjItem ?? storageProvider.GetInfoWithCache(GetCloudPath(fileName));
            if (item == null)
            {
                return Trace(nameof(SetFileAttributes), fileName, localInf, DokanResult.FileNotFound);
            }
            if (attributes == 0)
            {
                // zero means "leave them as they are"
                return Trace(nameof(SetFileAttributes), fileName, localInf, DokanResult.Success);
            }
            item.Attributes = (int)attributes;
            bool updated = storageProvider.UpdateAttributes(item);
            if (storageProvider.IsFileExist(item))
            {
                WinFSTestHelper.TestSetFileAttributes(storageProvider, item, attributes & ~FileAttributes.Directory);
            }
            return Trace(nameof(SetFileAttributes), fileName, localInf, updated ? DokanResult.Success : DokanResult.AccessDenied, $"attributes:{attributes}");
        }

        /// <summary>
        /// Last access time is ignored, and with neither creation nor write time given nothing
        /// changes. A missing time is filled from the item, so a write time alone keeps the stored
        /// creation time. Times go to the provider in UTC along with the current Hidden flag, and
        /// the item's local times change only when the provider succeeds.
        /// </summary>
        public virtual NtStatus SetFileTime(ReadOnlyNativeMemory<char> fileName, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime, ref DokanFileInfo info)
        {
            var localInf = info;
            var item = info.Context as ObjItem ?? storageProvider.GetInfoWithCache(GetCloudPath(fileName));
            if (item == null)
            {
                return Trace(nameof(SetFileTime), fileName, localInf, DokanResult.FileNotFound);
            }
            if (creationTime == null && lastWriteTime == null)
            {
                return Trace(nameof(SetFileTime), fileName, localInf, DokanResult.Success);
            }
            DateTime created = creationTime ?? item.CreateTime;
            DateTime modified = lastWriteTime ?? item.ModifyTime;
            bool updated = storageProvider.UpdateFile(item.ObjPath, created.ToUniversalTime(), modified.ToUniversalTime(), (GetAttributes(item) & FileAttributes.Hidden) != 0);
            if (updated)
            {
                item.CreateTime = created;
                item.ModifyTime = modified;
            }
            return Trace(nameof(SetFileTime), fileName, localInf, updated ? DokanResult.Success : DokanResult.AccessDenied);
        }

        /// <summary>
        /// Resizes the cache copy through the handle's stream and keeps ObjSize equal to the new
        /// length for use after the stream closes. The file is marked for upload, since a resize
        /// changes content.
        /// </summary>
        public virtual NtStatus SetEndOfFile(ReadOnlyNativeMemory<char> fileName, long length, ref DokanFileInfo info)
        {
            var localInf = info;
            if (!(info.Context is ObjItem item) || item.ObjType != DriveItemType.file)
            {
                return Trace(nameof(SetEndOfFile), fileName, localInf, DokanResult.InvalidParameter);
            }
            try
            {
                item.OperationType = (int)AccessOperation.writeAccess;
                item.HasDataBeenWritten = true;
                if (item.FileStream == null)
                {
                    // opens the cache copy for writing
                    storageProvider.WriteFast(item, IntPtr.Zero, 0, 0, out _, false);
                }
                item.FileStream.SetLength(length);
                item.ObjSize = length;
                return Trace(nameof(SetEndOfFile), fileName, localInf, DokanResult.Success, $"length:{length}");
            }
            catch (Exception ex)
            {
                return Trace(nameof(SetEndOfFile), fileName, localInf, ToNtStatus(ex), ex.Message);
            }
        }

        /// <summary>
        /// Only a request below the current size acts, cutting the file through SetEndOfFile; a
        /// larger one succeeds with no change. For example, for a 1000-byte file an allocation of
        /// 4096 does nothing, while 0 empties it.
        /// </summary>
        public virtual NtStatus SetAllocationSize(ReadOnlyNativeMemory<char> fileName, long length, ref DokanFileInfo info)
        {
            if (info.Context is ObjItem item && item.ObjType == DriveItemType.file)
            {
                long size = item.FileStream != null ? item.FileStream.Length : item.ObjSize;
                if (length < size)
                {
                    return SetEndOfFile(fileName, length, ref info);
                }
            }
            return Trace(nameof(SetAllocationSize), fileName, info, DokanResult.Success, $"length:{length}");
        }

        public virtual NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes, out long totalNumberOfFreeBytes, ref DokanFileInfo info)
        {
            // Space comes from the account balance. A missing balance or a Maxspace of zero or
            // less gives a total of 0, and free space is the total minus FileSpaceUsed clamped at
            // 0, so a 10 GB quota with 12 GB used reports 0 free. Both free values are the same.
            var balance = storageProvider.GetAccountBalance(true);
            totalNumberOfBytes = balance != null && balance.Maxspace > 0 ? balance.Maxspace : 0;
            freeBytesAvailable = balance != null ? Math.Max(0, totalNumberOfBytes - balance.FileSpaceUsed) : 0;
            totalNumberOfFreeBytes = freeBytesAvailable;
            return Trace(nameof(GetDiskFreeSpace), default, info, DokanResult.Success, $"total:{totalNumberOfBytes}, free:{freeBytesAvailable}");
        }

        /// <summary>
        /// Reports the drive name as label and NTFS as file system name. The serial number is left
        /// as Dokan passed it, and names are case preserved without case-sensitive search.
        /// </summary>
        public virtual NtStatus GetVolumeInformation(NativeMemory<char> volumeLabel, out FileSystemFeatures features, NativeMemory<char> fileSystemName, out uint maximumComponentLength, ref uint volumeSerialNumber, ref DokanFileInfo info)
        {
            CopyString(DriveName, volumeLabel);
            CopyString("NTFS", fileSystemName);
            maximumComponentLength = 255;
            features = FileSystemFeatures.CasePreservedNames | FileSystemFeatures.UnicodeOnDisk | FileSystemFeatures.SupportsRemoteStorage;
            return Trace(nameof(GetVolumeInformation), default, info, DokanResult.Success, $"label:{DriveName}");
        }

        /// <summary>
        /// Copies at most one char fewer than the target holds and ends with a NUL, so "Cloud" into
        /// a 4-char buffer becomes "Clo" and a null value becomes just a NUL. An empty target is
        /// left untouched.
        /// </summary>
        private static void CopyString(string value, NativeMemory<char> target)
        {
            var span = target.Span;
            if (span.Length == 0)
            {
                return;
            }
            int n = Math.Min((value ?? "").Length, span.Length - 1);
            value?.AsSpan(0, n).CopyTo(span);
            span[n] = '\0';
        }

        /// <summary>
        /// Security descriptors are neither read nor stored; both security callbacks answer
        /// NotImplemented.
        /// </summary>
        public virtual NtStatus GetFileSecurity(ReadOnlyNativeMemory<char> fileName, out FileSystemSecurity security, AccessControlSections sections, ref DokanFileInfo info)
        {
            security = null;
            return Trace(nameof(GetFileSecurity), fileName, info, DokanResult.NotImplemented);
        }

        public virtual NtStatus SetFileSecurity(ReadOnlyNativeMemory<char> fileName, FileSystemSecurity security, AccessControlSections sections, ref DokanFileInfo info)
        {
            return Trace(nameof(SetFileSecurity), fileName, info, DokanResult.NotImplemented);
        }

        #endregion

        #region Delete / move

        /// <summary>
        /// Only checks whether the file may be deleted. Folders are refused here. A file is refused
        /// when another user holds its cloud lock, when FileLockManager does not allow this handle
        /// to modify it, or when another process holds a live lock on the path.
        /// </summary>
        public virtual NtStatus DeleteFile(ReadOnlyNativeMemory<char> fileName, ref DokanFileInfo info)
        {
            var localInf = info;
            var item = info.Context as ObjItem ?? storageProvider.GetInfoWithCache(GetCloudPath(fileName));
            if (item == null)
            {
                return Trace(nameof(DeleteFile), fileName, localInf, DokanResult.FileNotFound);
            }
            if (item.ObjType != DriveItemType.file)
            {
                return Trace(nameof(DeleteFile), fileName, localInf, DokanResult.AccessDenied, "is a directory");
            }
            if (IsLockedByOther(item) || !_fileLockManager.IsModificationAllowed(item.ItemGuid, item.ObjPath) ||
                _fileLockManager.HasLiveLockForPathFromOtherPid(item.ObjPath, info.ProcessId))
            {
                return Trace(nameof(DeleteFile), fileName, localInf, DokanResult.AccessDenied, "in use or locked");
            }
            // the delete itself happens in Cleanup, once the handle is marked delete-pending
            return Trace(nameof(DeleteFile), fileName, localInf, DokanResult.Success);
        }

        public virtual NtStatus DeleteDirectory(ReadOnlyNativeMemory<char> fileName, ref DokanFileInfo info)
        {
            var localInf = info;
            string cloudPath = GetCloudPath(fileName);
            // Uses GetSubFileFolderList rather than the cached listing that ListFiles uses. A null
            // result means the folder is missing, and any child refuses the delete.
            var children = storageProvider.GetSubFileFolderList(cloudPath);
            if (children == null)
            {
                return Trace(nameof(DeleteDirectory), fileName, localInf, DokanResult.PathNotFound);
            }
            if (children.Count > 0)
            {
                return Trace(nameof(DeleteDirectory), fileName, localInf, DokanResult.DirectoryNotEmpty);
            }
            // A live lock from another process on anything under the folder refuses the delete; on
            // success the folder itself is removed in Cleanup's delete-pending branch.
            if (_fileLockManager.HasLiveLockUnderPrefixFromOtherPid(cloudPath, info.ProcessId))
            {
                return Trace(nameof(DeleteDirectory), fileName, localInf, DokanResult.AccessDenied, "in use");
            }
            return Trace(nameof(DeleteDirectory), fileName, localInf, DokanResult.Success);
        }

        public virtual NtStatus MoveFile(ReadOnlyNativeMemory<char> oldName, ReadOnlyNativeMemory<char> newName, bool replace, ref DokanFileInfo info)
        {
            var localInf = info;
            try
            {
                string oldPath = GetCloudPath(oldName);
                string newPath = GetCloudPath(newName);
                var item = info.Context as ObjItem ?? storageProvider.GetInfoWithCache(oldPath);
                if (item == null)
                {
                    return Trace(nameof(MoveFile), oldName, localInf, DokanResult.FileNotFound, $"to:{newName}");
                }
                bool isFolder = item.ObjType != DriveItemType.file;
                // A rename that changes only case, such as a.txt to A.txt, finds its own item at
                // the target, and that is not counted as an existing target.
                bool targetExists = storageProvider.GetInfoWithCache(newPath) != null && !string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase);
                // An existing target is replaced only when replace is set and the source is a
                // file; a folder never replaces anything.
                if (targetExists && (!replace || isFolder))
                {
                    return Trace(nameof(MoveFile), oldName, localInf, DokanResult.FileExists, $"to:{newName}");
                }
                // A folder is in use when another process holds a live lock anywhere under it. A
                // file is in use when this handle may not modify it or another process holds a
                // live lock on its path, and files also respect the cloud lock.
                bool inUse = isFolder
                    ? _fileLockManager.HasLiveLockUnderPrefixFromOtherPid(oldPath, info.ProcessId)
                    : !_fileLockManager.IsModificationAllowed(item.ItemGuid, oldPath) || _fileLockManager.HasLiveLockForPathFromOtherPid(oldPath, info.ProcessId);
                if (inUse || (!isFolder && IsLockedByOther(item)))
                {
                    return Trace(nameof(MoveFile), oldName, localInf, DokanResult.AccessDenied, $"to:{newName}, in use or locked");
                }
                // replace is passed twice to Move; a false result is reported as AccessDenied with
                // nothing else changed.
                if (!storageProvider.Move(oldPath, newPath, info.ProcessId, replace, replace, isFolder))
                {
                    return Trace(nameof(MoveFile), oldName, localInf, DokanResult.AccessDenied, $"to:{newName}");
                }
                // After the cloud move, the FileLockManager entries move to the new path, the lock
                // engine hears of the move, and the handle's item takes the new path and name for
                // later callbacks. CloudPath changes only when it was set, and LocalPath is
                // cleared.
                _fileLockManager.MigratePath(oldPath, newPath, isFolder, item.ItemGuid);
                QueueThread.RaiseFileLockMove(oldPath, info.ProcessId, newPath);
                item.ObjPath = newPath;
                if (!string.IsNullOrEmpty(item.CloudPath))
                {
                    item.CloudPath = newPath;
                }
                item.LocalPath = null;
                item.ObjName = Utility.GetThisName(newPath);
                return Trace(nameof(MoveFile), oldName, localInf, DokanResult.Success, $"to:{newName}");
            }
            catch (Exception ex)
            {
                return Trace(nameof(MoveFile), oldName, localInf, ToNtStatus(ex), ex.Message);
            }
        }

        #endregion

        #region Locks / mount

        /// <summary>
        /// Byte-range locks are not enforced: both range callbacks only log and succeed.
        /// </summary>
        public virtual NtStatus LockFile(ReadOnlyNativeMemory<char> fileName, long offset, long length, ref DokanFileInfo info)
        {
            return Trace(nameof(LockFile), fileName, info, DokanResult.Success, $"offset:{offset}, length:{length}");
        }

        public virtual NtStatus UnlockFile(ReadOnlyNativeMemory<char> fileName, long offset, long length, ref DokanFileInfo info)
        {
            return Trace(nameof(UnlockFile), fileName, info, DokanResult.Success, $"offset:{offset}, length:{length}");
        }

        public virtual NtStatus Mounted(ReadOnlyNativeMemory<char> mountPoint, ref DokanFileInfo info)
        {
            return Trace(nameof(Mounted), mountPoint, info, DokanResult.Success, $"cloud path:{_path}");
        }

        public virtual NtStatus Unmounted(ref DokanFileInfo info)
        {
            // The drive's lock manager is shut down once the drive is gone.
            _fileLockManager.Shutdown();
            return Trace(nameof(Unmounted), default, info, DokanResult.Success);
        }

        #endregion
    }
}
