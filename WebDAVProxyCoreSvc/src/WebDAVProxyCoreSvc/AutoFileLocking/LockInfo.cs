/*
 * Plain data holders for automatic file locking, with no behavior beyond construction and, for one
 * type, value equality. CFileIOCreateTraceData records one file-create trace event: the file, the
 * process, the create options, the event value and the file ID. LockInfo holds the lock state kept
 * for a server path and the process that opened it. FileLockProcessInfo pairs a path with a
 * process ID, and LockByOtherInfo describes a file another party has locked, along with its
 * notification and verification state. The types do not reference one another. Several DateTime
 * fields start at DateTime.Now, the local time at which the object is created.
 */
using System;

namespace WebDAVProxyCoreSvc.AutoFileLocking
{
    /// <summary>
    /// Implements IEquatable so that collections using EqualityComparer&lt;T&gt;.Default compare
    /// instances by value rather than by reference. Only the typed Equals is defined here.
    /// </summary>
    public class CFileIOCreateTraceData : IEquatable<CFileIOCreateTraceData>
    {
        private string fileName;
        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        private string processName;
        public string ProcessName
        {
            get { return processName; }
            set { processName = value; }
        }

        private int processID;
        public int ProcessID
        {
            get { return processID; }
            set { processID = value; }
        }


        private string opcodeName;
        public string OpcodeName
        {
            get { return opcodeName; }
            set { opcodeName = value; }
        }

        private string createOptions;
        public string CreateOptions
        {
            get { return createOptions; }
            set { createOptions = value; }
        }

        private string shareAccess;
        public string ShareAccess
        {
            get { return shareAccess; }
            set { shareAccess = value; }
        }

        private string fileAttributes;
        public string FileAttributes
        {
            get { return fileAttributes; }
            set { fileAttributes = value; }
        }


        /// <summary>
        /// A public field, unlike its neighbours. Equals and GetHashCode use its ToString() form,
        /// so two different values that print the same string count as equal.
        /// </summary>
        public DMTFileIOEvent fileIOEvent;

        /// <summary>
        /// The constructor stamps this with the local time of creation, and callers may overwrite
        /// it later. Because Equals compares it as text, the timestamp takes part in identity.
        /// </summary>
        private DateTime eventTimeout;
        public DateTime EventTimeout
        {
            get { return eventTimeout; }
            set { eventTimeout = value; }
        }

        private UInt64 fileID;
        public UInt64 FileID
        {
            get { return fileID; }
            set { fileID = value; }
        }

        /// <summary>
        /// Starts false. It is part of both Equals and GetHashCode, so flipping it changes the
        /// instance's identity.
        /// </summary>
        bool bNeedDelete;
        public bool NeedDelete
        {
            get { return bNeedDelete; }
            set { bNeedDelete = value; }
        }

        /// <summary>
        /// Starts false. It is left out of both Equals and GetHashCode, so setting it never changes
        /// equality or hash placement.
        /// </summary>
        bool bSkipCheckValid;
        public bool SkipCheckValid
        {
            get { return bSkipCheckValid; }
            set { bSkipCheckValid = value; }
        }

        /// <summary>
        /// Copies the arguments into their fields and stamps eventTimeout with the current local
        /// time. It then clears both flags. The parameters come in the order file, process ID,
        /// process name, unlike the field order, so callers must match positions carefully.
        /// </summary>
        public CFileIOCreateTraceData(string strFileName, int lProcessID, string strProcessName,
            string strOpcodeName, string strCreateOptions, string strShareAccess, string strFileAttributes,
            DMTFileIOEvent eventName, UInt64 uFileID)
        {
            fileName = strFileName;
            processID = lProcessID;
            processName = strProcessName;
            opcodeName = strOpcodeName;
            createOptions = strCreateOptions;
            shareAccess = strShareAccess;
            fileAttributes = strFileAttributes;
            fileIOEvent = eventName;
            eventTimeout = DateTime.Now;
            fileID = uFileID;
            bNeedDelete = false;
            bSkipCheckValid = false;
        }
        /// <summary>
        /// A null argument gives false. Static string.Equals compares ordinally and treats two
        /// nulls as equal. EventTimeout is compared through DateTime.ToString(), whose default
        /// format has no fractional seconds. For example, two events with identical arguments built
        /// 200 ms apart within the same second are equal, while the same pair straddling a second
        /// boundary is not.
        /// </summary>
        public bool Equals(CFileIOCreateTraceData other)
        {
            if (other == null)
            {
                return false;
            }

            return string.Equals(other.FileName, FileName) && string.Equals(other.ProcessName, ProcessName) &&
                other.ProcessID == ProcessID && string.Equals(other.opcodeName, opcodeName) &&
                string.Equals(other.createOptions, createOptions) && string.Equals(other.shareAccess, shareAccess) &&
                string.Equals(other.FileAttributes, FileAttributes) && other.fileIOEvent.ToString() == fileIOEvent.ToString() &&
                other.EventTimeout.ToString() == EventTimeout.ToString() && other.FileID == FileID && other.NeedDelete == NeedDelete;
        }

        /// <summary>
        /// Joins the fields used by Equals, in the same order and with no separators, and hashes
        /// the result. Equal instances therefore produce the same text and the same hash. Null
        /// strings join as empty, so null and "" hash alike, which is a permitted collision. String
        /// hashes differ between process runs in .NET Core, so the value must not be persisted.
        /// Changing any included property while the object sits in a HashSet or as a dictionary key
        /// makes it unfindable.
        /// </summary>
        public override int GetHashCode()
        {
            return (this.FileName + this.ProcessName + this.ProcessID.ToString() + this.opcodeName +
                this.createOptions + this.shareAccess + this.FileAttributes + this.fileIOEvent.ToString() +
                this.EventTimeout.ToString() + this.FileID.ToString() + this.NeedDelete.ToString()).GetHashCode();
        }
    }

    /// <summary>
    /// State for one file, identified by its server path and the opening process. It has a local
    /// path, a UNC path and a mapped cloud path, together with lock, timing, retry and notification
    /// settings.
    /// </summary>
    public class LockInfo
    {
        //Path on server
        private string serverPath;
        public string ServerPath
        {
            get { return serverPath; }
            set { serverPath = value; }
        }

        //Path on local
        private string localPath;
        public string LocalPath
        {
            get { return localPath; }
            set { localPath = value; }
        }

        private string processName;
        public string ProcessName
        {
            get { return processName; }
            set { processName = value; }
        }

        private int processID;
        public int ProcessID
        {
            get { return processID; }
            set { processID = value; }
        }

        private bool bLocked;
        public bool IsLocked
        {
            get { return bLocked; }
            set { bLocked = value; }
        }

        /// <summary>
        /// These four DateTime field initializers run before the constructor body, so each starts
        /// at the creation time. The constructor does not overwrite them.
        /// </summary>
        private DateTime _lockTime = System.DateTime.Now;
        public DateTime LockTime
        {
            get { return _lockTime; }
            set { _lockTime = value; }
        }

        private DateTime _expirationTime = System.DateTime.Now;
        public DateTime ExpirationTime
        {
            get { return _expirationTime; }
            set { _expirationTime = value; }
        }

        private DateTime fileLastEditTime = System.DateTime.Now;
        public DateTime FileLastEditTime
        {
            get { return fileLastEditTime; }
            set { fileLastEditTime = value; }
        }

        /// <summary>
        /// Despite its name, this holds a point in time, not a duration.
        /// </summary>
        private DateTime verifyFileEditTimeSpan = System.DateTime.Now;
        public DateTime VerifyFileEditTimeSpan
        {
            get { return verifyFileEditTimeSpan; }
            set { verifyFileEditTimeSpan = value; }
        }

        private int retryCount;
        public int RetryCount
        {
            get { return retryCount; }
            set { retryCount = value; }
        }

        private bool bOpenByDefaultApplication;
        public bool IsOpenByDefaultApplication
        {
            get { return bOpenByDefaultApplication; }
            set { bOpenByDefaultApplication = value; }
        }

        /// <summary>
        /// Assigned the current local time by the constructor, so it equals creation time until a
        /// caller changes it.
        /// </summary>
        private DateTime startLockTime;
        public DateTime StartLockTime
        {
            get { return startLockTime; }
            set { startLockTime = value; }
        }

        /// <summary>
        /// Defaults to true; callers must clear it explicitly.
        /// </summary>
        private bool bSendNotificationToUI = true;
        public bool SendNotificationToUI
        {
            get { return bSendNotificationToUI; }
            set { bSendNotificationToUI = value; }
        }

        /// <summary>
        /// Set to 0 by the constructor. The shown code does not fix its unit.
        /// </summary>
        private int waitUnlockTimeSpan;
        public int WaitUnlockTimeSpan
        {
            get { return waitUnlockTimeSpan; }
            set
            {
                waitUnlockTimeSpan = value;
            }
        }

        private string strUNCPath;
        public string UNCPath
        {
            get { return strUNCPath; }
            set
            {
                strUNCPath = value;
            }
        }

        private string fileOwner;
        public string FileOwner
        {
            get { return fileOwner; }
            set
            {
                fileOwner = value;
            }
        }

        private string lockBy;
        public string LockBy
        {
            get { return lockBy; }
            set
            {
                lockBy = value;
            }
        }

        /// <summary>
        /// Left at the bool default of false by the constructor, like bExclusive below.
        /// </summary>
        private bool bLockedFileIsClosed;
        public bool IsLockerFileClosed
        {
            get { return bLockedFileIsClosed; }
            set { bLockedFileIsClosed = value; }
        }

        private bool bExclusive;
        public bool IsExclusive
        {
            get { return bExclusive; }
            set { bExclusive = value; }
        }

        //For mapping cloud path;
        private string mappedCloudPath;
        public string MappedCloudPath
        {
            get { return mappedCloudPath; }
            set { mappedCloudPath = value; }
        }

        /// <summary>
        /// Sets LocalPath and mappedCloudPath to empty strings rather than null. It marks the entry
        /// as not locked, with zero retries and opened by the default application. FileOwner and
        /// LockBy stay null.
        /// </summary>
        public LockInfo(string path, string proName, int proID, string uncPath)
        {
            ServerPath = path;
            LocalPath = "";
            ProcessName = proName;
            ProcessID = proID;
            bLocked = false;
            UNCPath = uncPath;
            retryCount = 0;
            bOpenByDefaultApplication = true;
            startLockTime = System.DateTime.Now;
            waitUnlockTimeSpan = 0;
            mappedCloudPath = "";
        }
    }

    /// <summary>
    /// Bare path and process ID pair. Neither value is validated.
    /// </summary>
    public class FileLockProcessInfo
    {
        public string FilePath { get; set; }
        public int ProcessId { get; set; }

        /// <summary>
        /// Accepts null or empty paths and any integer process ID unchanged.
        /// </summary>
        public FileLockProcessInfo(string filePath, int processId)
        {
            FilePath = filePath;
            ProcessId = processId;
        }
    }

    /// <summary>
    /// Describes a file locked by another party. It carries owner and locker names, lock and expiry
    /// times, the process that opened the file, notification state and counters for repeated
    /// existence checks.
    /// </summary>
    public class LockByOtherInfo
    {
        private string filePath;
        public string FilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }

        private string fileOwner;
        public string FileOwner
        {
            get { return fileOwner; }
            set
            {
                fileOwner = value;
            }
        }

        private string lockBy;
        public string LockBy
        {
            get { return lockBy; }
            set
            {
                lockBy = value;
            }
        }

        /// <summary>
        /// The initializers give both times the creation instant, but the constructor always
        /// overwrites them with its arguments.
        /// </summary>
        private DateTime _lockTime = System.DateTime.Now;
        public DateTime LockTime
        {
            get { return _lockTime; }
            set { _lockTime = value; }
        }

        private DateTime _expirationTime = System.DateTime.Now;
        public DateTime ExpirationTime
        {
            get { return _expirationTime; }
            set { _expirationTime = value; }
        }

        private bool isUnlocked;
        public bool IsUnlocked
        {
            get { return isUnlocked; }
            set { isUnlocked = value; }
        }

        private string strUNCPath;
        public string UNCPath
        {
            get { return strUNCPath; }
            set
            {
                strUNCPath = value;
            }
        }

        private bool bNotify;
        public bool IsNotify
        {
            get { return bNotify; }
            set { bNotify = value; }
        }

        /// <summary>
        /// The constructor resets the notify flag to false and sets this to the local time of
        /// creation.
        /// </summary>
        private DateTime notifyTime;
        public DateTime NotifyTime
        {
            get { return notifyTime; }
            set { notifyTime = value; }
        }

        private int currentProcessID;
        public int CurrentProcessID
        {
            get { return currentProcessID; }
            set { currentProcessID = value; }
        }

        /// <summary>
        /// Stays 0 after construction. The paired VerifyFileIfExistTimeSpan and ExpiredRecordTime
        /// below start at the creation time.
        /// </summary>
        private int verifyFileIfExistCount;
        public int VerifyFileIfExistCount
        {
            get { return verifyFileIfExistCount; }
            set { verifyFileIfExistCount = value; }
        }

        private DateTime verifyFileIfExistTimeSpan = System.DateTime.Now;
        public DateTime VerifyFileIfExistTimeSpan
        {
            get { return verifyFileIfExistTimeSpan; }
            set { verifyFileIfExistTimeSpan = value; }
        }

        private DateTime expiredRecordTime = System.DateTime.Now;
        public DateTime ExpiredRecordTime
        {
            get { return expiredRecordTime; }
            set { expiredRecordTime = value; }
        }


        private bool bSendNotificationToUI = true;
        public bool SendNotificationToUI
        {
            get { return bSendNotificationToUI; }
            set { bSendNotificationToUI = value; }
        }

        /// <summary>
        /// The initializer gives "", but the constructor always assigns openedProcessName, so a
        /// null argument leaves this null.
        /// </summary>
        private string processName = "";
        public string ProcessName
        {
            get { return processName; }
            set { processName = value; }
        }

        /// <summary>
        /// Null unless the optional constructor argument supplies it.
        /// </summary>
        private string processCommandLine;
        public string ProcessCommandLine
        {
            get { return processCommandLine; }
            set { processCommandLine = value; }
        }

        private string parentProcessName = "";
        public string ParentProcessName
        {
            get { return parentProcessName; }
            set { parentProcessName = value; }
        }

        private bool isWriteIntent;
        public bool IsWriteIntent
        {
            get { return isWriteIntent; }
            set { isWriteIntent = value; }
        }

        private DateTime fileLastEditTime = System.DateTime.Now;
        public DateTime FileLastEditTime
        {
            get { return fileLastEditTime; }
            set { fileLastEditTime = value; }
        }

        private string mappedCloudPath;
        public string MappedCloudPath
        {
            get { return mappedCloudPath; }
            set { mappedCloudPath = value; }
        }

        private int retryCount;
        public int RetryCount
        {
            get { return retryCount; }
            set { retryCount = value; }
        }

        /// <summary>
        /// The optional parameters share names with their fields, so the body needs this. to assign
        /// the fields rather than the parameters. It marks the entry not unlocked and not notified,
        /// and sets mappedCloudPath to empty. retryCount and verifyFileIfExistCount keep their
        /// default of 0.
        /// </summary>
        public LockByOtherInfo(string strFilePath, string owner, string byOther, string uncPath, DateTime locktime, DateTime expirationtime,
            int proceeID, string openedProcessName, string processCommandLine = null,
            string parentProcessName = "", bool isWriteIntent = false)
        {
            filePath = strFilePath;
            fileOwner = owner;
            lockBy = byOther;
            isUnlocked = false;
            UNCPath = uncPath;
            IsNotify = false;
            NotifyTime = System.DateTime.Now;
            LockTime = locktime;
            ExpirationTime = expirationtime;
            currentProcessID = proceeID;

            processName = openedProcessName;
            this.processCommandLine = processCommandLine;
            this.parentProcessName = parentProcessName;
            this.isWriteIntent = isWriteIntent;

            mappedCloudPath = "";
        }
    }
}
