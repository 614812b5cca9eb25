/*
 * Extends the base object item with what is needed to work on a file. It adds the stream and its
 * open settings (mode, access, share, buffer size, options), an operation type, a process id,
 * cloud and local paths, pending time values, and hidden, exclusive and lock flags. The open
 * settings and OperationType raise change notifications; the fields from EndOfFileLength on are
 * plain and raise none. CopyTo builds a new ObjItem from the base data plus the open settings,
 * leaving the stream, paths and time fields at their defaults.
 */
namespace TALRORO.WindowsPhoneDataEntities.MOD;

using System;
using System.IO;

public class ObjItem : ObjItemBase
{
    private FileStream fileStream;
    private FileMode fileMode;
    private FileAccess fileAccess;
    private FileShare fileShare;
    private int fileBufferSize;
    private FileOptions fileOptions;

    private Guid newGuid;

    private int operationType;

    private long endOfFileLength;

    /// <summary>
    /// These three times stay null until a caller sets them, so readers must check for a value
    /// before using them.
    /// </summary>
    private DateTime? lastAccessTime;

    private DateTime? updateCreateTime;

    private DateTime? updateModifyTime;

    private bool isHidden;

    private bool isExclusive;

    /// <summary>
    /// Both paths start empty rather than null.
    /// </summary>
    private string cloudPath = "";

    private string localPath = "";

    private bool localFileExist;

    private int processId;

    /// <summary>
    /// A public field that backs AllowToLock, so either name reads and writes the same value.
    /// </summary>
    public bool allowToLock = false;

    public FileStream FileStream
    {
        get
        {
            return fileStream;
        }
        set
        {
            this.SetProperty(ref fileStream, value, "FileStream");
        }
    }

    public FileMode FileMode
    {
        get
        {
            return fileMode;
        }
        set
        {
            this.SetProperty(ref fileMode, value, "FileMode");
        }
    }

    public FileAccess FileAccess
    {
        get
        {
            return fileAccess;
        }
        set
        {
            this.SetProperty(ref fileAccess, value, "FileAccess");
        }
    }

    public FileShare FileShare
    {
        get
        {
            return fileShare;
        }
        set
        {
            this.SetProperty(ref fileShare, value, "FileShare");
        }
    }

    public int FileBufferSize
    {
        get
        {
            return fileBufferSize;
        }
        set
        {
            this.SetProperty(ref fileBufferSize, value, "FileBufferSize");
        }
    }

    public FileOptions FileOptions
    {
        get
        {
            return fileOptions;
        }
        set
        {
            this.SetProperty(ref fileOptions, value, "FileOptions");
        }
    }

    public Guid ItemGuid
    {
        get
        {
            return newGuid;
        }
        set
        {
            // Assigned directly, so ItemGuid changes raise no notification, unlike the file
            // settings above.
            newGuid = value;
        }
    }

    public int OperationType
    {
        get { return operationType; }
        set { this.SetProperty(ref operationType, value, "OperationType"); }
    }

    public long EndOfFileLength
    {
        get { return endOfFileLength; }
        set { endOfFileLength = value; }
    }

    public DateTime? LastAccessTime
    {
        get { return lastAccessTime; }
        set { lastAccessTime = value; }
    }

    public DateTime? UpdateCreateTime
    {
        get { return updateCreateTime; }
        set { updateCreateTime = value; }
    }

    public DateTime? UpdateModifyTime
    {
        get { return updateModifyTime; }
        set { updateModifyTime = value; }
    }

    public bool IsHidden
    {
        get { return isHidden; }
        set { isHidden = value; }
    }

    public bool IsExclusive
    {
        get { return isExclusive; }
        set { isExclusive = value; }
    }

    public string CloudPath
    {
        get { return cloudPath; }
        set { cloudPath = value; }
    }

    public string LocalPath
    {
        get { return localPath; }
        set { localPath = value; }
    }

    public bool LocalFileExist
    {
        get { return localFileExist; }
        set { localFileExist = value; }
    }

    public int ProcessId
    {
        get { return processId; }
        set { processId = value; }
    }


    /// <summary>
    /// Starts false; a plain auto-property with no notification.
    /// </summary>
    public bool HasDataBeenWritten { get; set; } = false;

    public bool AllowToLock
    {
        get
        {
            return allowToLock;
        }
        set
        {
            allowToLock = value;
        }
    }

    public void CopyTo(out ObjItem outItem)
    {
        // Copies the shared base fields, the open settings, OperationType, ProcessId and RowId
        // into a fresh ObjItem. The stream, ItemGuid, paths, times, EndOfFileLength, flags,
        // FileFormat, Attributes and FileMask are among the values not copied, so they keep their
        // defaults and callers needing them must set them afterwards.
        outItem = null;
        if (this != null)
        {
            outItem = new ObjItem();
            outItem.ObjCaption = this.ObjCaption;
            outItem.ObjDescr = this.ObjDescr;
            outItem.ObjID = this.ObjID;
            outItem.ObjName = this.ObjName;
            outItem.ObjPath = this.ObjPath;
            outItem.ObjType = this.ObjType;
            outItem.ObjSize = this.ObjSize;
            outItem.SubFilesCount = this.SubFilesCount;
            outItem.SubFolderCount = this.SubFolderCount;
            outItem.ModifyTime = this.ModifyTime;
            outItem.CreateTime = this.CreateTime;
            outItem.CustomerID = this.CustomerID;
            outItem.Permission = this.Permission;
            outItem.PhotoHeight = this.PhotoHeight;
            outItem.PhotoWidth = this.PhotoWidth;
            outItem.ShareID = this.ShareID;
            outItem.Md5Code = this.Md5Code;
            outItem.RefTime = this.RefTime;
            outItem.CreatorID = this.CreatorID;
            outItem.SourceType = this.SourceType;
            outItem.SyncStatus = this.SyncStatus;
            outItem.Uid = this.Uid;
            outItem.ParentID = this.ParentID;

            outItem.FileMode = this.FileMode;
            outItem.FileAccess = this.FileAccess;
            outItem.FileShare = this.FileShare;
            outItem.FileBufferSize = this.FileBufferSize;
            outItem.FileOptions = this.FileOptions;
            outItem.OperationType = this.OperationType;
            outItem.ProcessId = this.ProcessId;

            outItem.RowId = this.RowId;
        }
    }
}
