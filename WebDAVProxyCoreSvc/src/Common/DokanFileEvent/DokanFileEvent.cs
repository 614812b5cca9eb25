/*
 * The file events of the mounted drives, for the session's lock engine (FileLockingManager):
 * the drive's file system (Mirror) reports files created, opened, written and deleted, and asks
 * whether a path is locked by another user; the per-drive engine (FileLockManager) reports a cloud
 * lock held by someone else.
 */
using System;

namespace TALRORO.Common.DokanFileEvent
{
    /// <summary>
    /// The kinds of change that RaiseFileEventChanged reports; each travels in
    /// FileEventChangedEventArgs.Action.
    /// </summary>
    public enum FileEventAction
    {
        create,
        open,
        write,
        delete
    }

    /// <summary>
    /// The payload of one file event. Every property is a plain settable field with no checks, so
    /// any of them may be null, empty or zero when the publisher did not fill it.
    /// </summary>
    public class FileEventInfo
    {
        public string FilePath { get; set; }
        public string LocalPath { get; set; }
        public string MappedCloudPath { get; set; }
        public string ProcessName { get; set; }
        public int ProcessId { get; set; }
        public DokanNet.FileAccess AccessType { get; set; }
        public long CustomerID { get; set; }
        public string WindowSSID { get; set; }
    }

    public class FileEventChangedEventArgs : EventArgs
    {
        public FileEventAction Action { get; set; }
        public FileEventInfo EventInfo { get; set; }
    }

    /// <summary>
    /// RaiseFileLockedByOther fills each property from the parameter of the same name.
    /// </summary>
    public class FileLockedByOtherEventArgs : EventArgs
    {
        public string FilePath { get; set; }
        public string FileOwner { get; set; }
        public string LockedBy { get; set; }
        public string MappedCloudPath { get; set; }
        public DateTime LockTime { get; set; }
        public DateTime ExpirationTime { get; set; }
        public int ProcessId { get; set; }
        public string ProcessName { get; set; }
        public bool ShowNotification { get; set; }
        public bool IsWriteIntent { get; set; }
    }

    public class CloudUnlockRequestedEventArgs : EventArgs
    {
        public string FilePath { get; set; }
        public int ProcessId { get; set; }
    }

    /// <summary>
    /// Asks whether filePath is locked by another user; true blocks the change.
    /// </summary>
    public delegate bool FileLockCheckHandler(object sender, string filePath, string localPath, long customerID, string windowSSID);

    /// <summary>
    /// A process-wide singleton. The private constructor and the static readonly instance mean that
    /// every publisher and every subscriber shares this one set of events.
    /// </summary>
    public sealed class DokanFileEvent
    {
        private static readonly DokanFileEvent instance = new DokanFileEvent();

        public static DokanFileEvent Instance
        {
            get { return instance; }
        }

        public event EventHandler<FileEventChangedEventArgs> FileEventChanged;
        /// <summary>
        /// This multicast delegate returns bool. Invoking it directly would yield only the last
        /// handler's answer, so RaiseFileLockCheck walks the invocation list instead.
        /// </summary>
        public event FileLockCheckHandler FileLockCheck;
        public event EventHandler<FileLockedByOtherEventArgs> FileLockedByOther;
        public event EventHandler<CloudUnlockRequestedEventArgs> CloudUnlockRequested;

        private DokanFileEvent()
        {
        }

        public void RaiseFileEventChanged(FileEventAction action, FileEventInfo eventInfo)
        {
            // With no subscribers the event is silently dropped. An exception thrown by a handler
            // reaches the caller and stops the handlers after it.
            FileEventChanged?.Invoke(this, new FileEventChangedEventArgs { Action = action, EventInfo = eventInfo });
        }

        /// <summary>
        /// True when a listener reports the path locked by another user.
        /// </summary>
        public bool RaiseFileLockCheck(string filePath, string localPath, long customerID, string windowSSID)
        {
            // The delegate is copied to a local so that an unsubscribe on another thread, between
            // the null check and the loop, cannot make it null mid-call.
            var handlers = FileLockCheck;
            if (handlers == null)
            {
                return false;
            }
            // Handlers run in subscription order, and the first one that returns true ends the
            // loop. For example, with three handlers where the second says locked, the third never
            // runs and the result is true.
            foreach (FileLockCheckHandler handler in handlers.GetInvocationList())
            {
                if (handler(this, filePath, localPath, customerID, windowSSID))
                {
                    return true;
                }
            }
            // Reached only when there are no handlers or every handler returned false.
            return false;
        }

        public void RaiseFileLockedByOther(string filePath, string fileOwner, string lockedBy, string mappedCloudPath, DateTime lockTime, DateTime expirationTime, int processId, string processName, bool showNotification, bool isWriteIntent)
        {
            // With no subscribers this builds no arguments and does nothing.
            FileLockedByOther?.Invoke(this, new FileLockedByOtherEventArgs
            {
                FilePath = filePath,
                FileOwner = fileOwner,
                LockedBy = lockedBy,
                MappedCloudPath = mappedCloudPath,
                LockTime = lockTime,
                ExpirationTime = expirationTime,
                ProcessId = processId,
                ProcessName = processName,
                ShowNotification = showNotification,
                IsWriteIntent = isWriteIntent
            });
        }
    }
}
