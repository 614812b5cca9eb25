/*
 * A bindable record for one file, folder or camera node that can be filled from several data
 * sources. It also provides display helpers that format its size, counts, times and short names
 * for lists. Values are set through SetProperty so bound views refresh, and a few setters also
 * raise extra change names for values that depend on them. Children live in an
 * ObservableCollection, and ChildrenObjItemsList hands out copies made by CopyTo. The two comparer
 * classes let collections match items by name or by ObjID.
 */
namespace TALRORO.WindowsPhoneDataEntities.MOD;

using TALRORO.Common;
using TALRORO.Common.Encryption;
using TALRORO.Common.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

public class ObjItemBase : BindableBase
{
    private const string strEmptyVisibility = "EmptyVisibility";

    private bool isSelected;
    private bool ispast;

    private string objCaption;
    private string objDescr;
    private long objID;

    /// <summary>
    /// objName, objPath and objUserName start empty rather than null, so the string calls made on
    /// objPath below do not meet null on a fresh item.
    /// </summary>
    private string objName = string.Empty;
    private string objPath = string.Empty;
    private int objType;

    private string hourtime;
    private bool localFile;

    private long objSize;

    private int subFilesCount;

    private int subFolderCount;
    private DateTime modifyTime;
    private DateTime createTime;
    private long customerID;

    private double permission;

    private long parentID;
    private long photoWidth;

    private long photoHeight;
    private string md5Code;
    private long shareID;

    private long creatorID;

    /// <summary>
    /// The default reference time is 1970-01-01, so an item whose RefTime was never set carries
    /// that date rather than DateTime.MinValue.
    /// </summary>
    private DateTime refTime = new DateTime(1970, 1, 1);

    private string fileFormat;

    private string cameraStatus;

    private string cameraStatusShortDesc;

    private string cameraStatusDesc;

    private string camStatus;

    private string camLiveViewing;

    private string isLocalFilePlayBackSupported;

    private string liveViewURL;

    private string objUserName = string.Empty;

    private DataSourceType sourcetype;

    private string url;

    private long uid;

    private ObjItemBase parentItem;

    private bool isContainPicture;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        // Returns at once when the base already marks the object disposed, so a repeated Dispose
        // does not reach the base again.
        if (isDisposed) return;

        base.Dispose(disposing);
    }

    public bool IsSelected
    {
        get
        {
            return isSelected;
        }
        set
        {
            // RefreshCamNameColor is raised only when SetProperty reports that the value changed,
            // so dependent bindings re-read only on a real change.
            if (SetProperty(ref isSelected, value, "IsSelected"))
                NotifyPropertyChange("RefreshCamNameColor");
        }
    }

    public bool Ispast
    {
        get
        {
            return ispast;
        }
        set
        {
            // Same pattern as IsSelected: RefreshCashColor is raised only when Ispast actually
            // changes.
            if (SetProperty(ref ispast, value, "Ispast"))
                NotifyPropertyChange("RefreshCashColor");
        }
    }

    public string ObjCaption
    {
        get { return objCaption; }
        set { SetProperty(ref objCaption, value, "ObjCaption"); }
    }

    public string ObjDescr
    {
        get { return objDescr; }
        set { SetProperty(ref objDescr, value, "ObjDescr"); }
    }

    public long ObjID
    {
        get
        {
            return objID;
        }
        set
        {
            SetProperty(ref objID, value, "ObjID");
        }
    }

    public string ObjUserName
    {
        get
        {
            return objUserName;
        }
        set
        {
            SetProperty(ref objUserName, value, "ObjUserName");
        }
    }

    public string ObjName
    {
        get { return objName; }
        set
        {
            // When the name changes, both short-name properties are announced too, since both are
            // computed from objName.
            if (SetProperty(ref objName, value, "ObjName"))
            {
                NotifyPropertyChange("FormatedShortNameForList");
                NotifyPropertyChange("FormatedShortNameForDetail");
            }
        }
    }

    public bool IsEncrypted
    {
        get
        {
            // True when the path lies under the encrypted-data folder, compared without regard to
            // case. For example, \my documents\my encrypted data\a.txt counts, but the folder path
            // without its trailing backslash does not.
            return this.objPath.StartsWith(@"\My Documents\My Encrypted Data\", StringComparison.OrdinalIgnoreCase);
        }
    }

    public long ObjDecryptedSize
    {
        get
        {
            // For encrypted items, DecStream.HeaderSize is subtracted from the stored size; other
            // items report objSize unchanged.
            if (this.IsEncrypted)
            {
                return this.objSize - DecStream.HeaderSize;
            }
            else
            {
                return this.objSize;
            }
        }
    }

    public string ObjPath
    {
        get { return objPath; }
        set { SetProperty(ref objPath, value, "ObjPath"); }
    }

    public int ObjType
    {
        get { return objType; }
        set { SetProperty(ref objType, value, "ObjType"); }
    }

    public string Hourtime
    {
        get
        {
            return hourtime;
        }
        set
        {
            SetProperty(ref hourtime, value, "Hourtime");
        }
    }

    public bool LocalFile
    {
        get
        {
            return localFile;
        }
        set
        {
            SetProperty(ref localFile, value, "LocalFile");
        }
    }

    public long ObjSize
    {
        get { return objSize; }
        set { SetProperty(ref objSize, value, "ObjSize"); }
    }

    public int SubFilesCount
    {
        get { return subFilesCount; }
        set { SetProperty(ref subFilesCount, value, "SubFilesCount"); }
    }

    public int SubFolderCount
    {
        get { return subFolderCount; }
        set { SetProperty(ref subFolderCount, value, "SubFolderCount"); }
    }

    public DateTime ModifyTime
    {
        get { return modifyTime; }
        set { SetProperty(ref modifyTime, value, "ModifyTime"); }
    }

    public DateTime CreateTime
    {
        get { return createTime; }
        set { SetProperty(ref createTime, value, "CreateTime"); }
    }

    public long CustomerID
    {
        get
        {
            return customerID;
        }
        set
        {
            SetProperty(ref customerID, value, "CustomerID");
        }
    }

    public double Permission
    {
        get { return permission; }
        set { SetProperty(ref permission, value, "Permission"); }
    }

    public PermissionLevel PermLevel
    {
        get
        {
            // Permission is read as tenths. For example, 0.3 × 10 gives 3.0000000000000004, which
            // truncates to level 3.
            return (PermissionLevel)(int)(this.permission*10);
        }

        set
        {
            // The reverse of the getter, so level 3 becomes 0.3. The field is written directly, so
            // no Permission change notification is raised.
            this.permission = (int)value/ 10.0;
        }
    }

    public long ParentID
    {
        get { return parentID; }
        set { SetProperty(ref parentID, value, "ParentID"); }
    }

    public long PhotoWidth
    {
        get { return photoWidth; }
        set { SetProperty(ref photoWidth, value, "PhotoWidth"); }
    }

    public long PhotoHeight
    {
        get { return photoHeight; }
        set { SetProperty(ref photoHeight, value, "PhotoHeight"); }
    }

    public string Md5Code
    {
        get { return md5Code; }
        set { SetProperty(ref md5Code, value, "Md5Code"); }
    }

    public long ShareID
    {
        get { return shareID; }
        set { SetProperty(ref shareID, value, "ShareID"); }
    }

    public long CreatorID
    {
        get { return creatorID; }
        set { SetProperty(ref creatorID, value, "CreatorID"); }
    }

    public DateTime RefTime
    {
        get { return refTime; }
        set { SetProperty(ref refTime, value, "RefTime"); }
    }

    public string FileFormat
    {
        get { return fileFormat; }
        set { SetProperty(ref fileFormat, value, "FileFormat"); }
    }

    /// <summary>
    /// 摄像机实际状态,在节点上表示状态正常/异常。除了节点对象，在其他对象上不使用。
    /// </summary>
    public string CameraStatus
    {
        get { return cameraStatus; }
        set { SetProperty(ref cameraStatus, value, "CameraStatus"); }
    }

    /// <summary>
    /// 摄像机简短描述，例如：正常在线、离线、异常等简短状态
    /// </summary>
    public string CameraStatusShortDesc
    {
        get { return cameraStatusShortDesc; }
        set { SetProperty(ref cameraStatusShortDesc, value, "CameraStatusShortDesc"); }
    }

    /// <summary>
    /// 摄像机详细描述
    /// </summary>
    public string CameraStatusDesc
    {
        get { return cameraStatusDesc; }
        set { SetProperty(ref cameraStatusDesc, value, "CameraStatusDesc"); }
    }

    /// <summary>
    /// 摄像机设置的状态
    /// </summary>
    public string CamStatus
    {
        get { return camStatus; }
        set { SetProperty(ref camStatus, value, "CamStatus"); }
    }

    /// <summary>
    /// 摄像机是否正在预览
    /// </summary>
    public string CamLiveViewing
    {
        get { return camLiveViewing; }
        set { SetProperty(ref camLiveViewing, value, "CamLiveViewing"); }
    }

    /// <summary>
    /// 摄像机是否支持回放
    /// </summary>
    public string IsLocalFilePlayBackSupported
    {
        get { return isLocalFilePlayBackSupported; }
        set { SetProperty(ref isLocalFilePlayBackSupported, value, "IsLocalFilePlayBackSupported"); }
    }

    /// <summary>
    /// 摄像机预览地址
    /// </summary>
    public string LiveViewURL
    {
        get { return liveViewURL; }
        set { SetProperty(ref liveViewURL, value, "LiveViewURL"); }
    }

    public string FormatedSize
    {
        get
        {
            // A bare server path such as \\srv (two leading backslashes and no later one) shows a
            // blank instead of a size; \\srv\share goes on to the checks below.
            if (this.objPath.StartsWith(@"\\") && !this.objPath.Substring(2).Contains(@"\"))
                return " ";

            // Negative sizes, and zero sizes on local items, also show a single space instead of a
            // formatted size.
            if (ObjSize < 0) return " ";
            if (this.SourceType == DataSourceType.Local && ObjSize == 0) return " ";

            return StringUtil.FormatSize(ObjSize, "B");
        }
    }

    public string Win8FolderAndFilesCount
    {
        get
        {
            // Only FTP_FOLDER items get counts; every other type shows a single space.
            if (ObjType == (int)ObjectType.FTP_FOLDER)
            {
                return string.Format("Folders:{0}, Files:{1}", SubFolderCount, SubFilesCount);
            }
            else
            {
                return " ";
            }
        }
    }

    public string FolderAndFilesCount
    {
        get
        {
            if (ObjType == (int)ObjectType.FTP_FOLDER)
            {
                // The order here is files first, then folders. For example, 3 files and 2 folders
                // give "3/2", the reverse of Win8FolderAndFilesCount.
                return string.Format("{0}/{1}", SubFilesCount, SubFolderCount);
            }
            else
            {
                return " ";
            }
        }
    }

    public string FormatedCreatedTime
    {
        get
        {
            // Uses DateTime.ToString, so the text follows the current culture's default format.
            return CreateTime.ToString();
        }
    }

    public string FormatedModifyTime
    {
        get
        {
            return ModifyTime.ToString();
        }
    }

    public string FormatedShortNameForList
    {
        get
        {
            string n = this.objName;
            // For paths that start with \\ and are longer than \\ itself, the name comes from
            // GetFileNameFromPath on the path instead of ObjName. The result is then shortened by
            // GetShortString with a limit of 18, while the detail view uses 26.
            if (this.objPath.StartsWith(@"\\")
                && this.objPath.CompareTo(@"\\") != 0)
            {
                n = TALRORO.Common.Util.FileSystemUtil.GetFileNameFromPath(objPath);
            }

            return StringUtil.GetShortString(n, 18);
        }
    }

    public string FormatedShortNameForDetail
    {
        get
        {
            return StringUtil.GetShortString(objName, 26);
        }
    }

    // 每个对象都可以被多种类型的数据填充(本地、CIFS、WebDAV、中心管理)
    public DataSourceType SourceType { get => sourcetype; set => SetProperty(ref sourcetype, value, "SourceType"); }

    public string Url { get => url; set => SetProperty(ref url, value, "Url"); }

    public long Uid { get => uid; set => SetProperty(ref uid, value, "Uid"); }

    public ObjItemBase ParentItem { get => parentItem; set => SetProperty(ref parentItem, value, "ParentItem"); }

    /// <summary>
    /// LockToken and LockOwner are plain auto-properties without notification, and neither CopyTo
    /// overload copies them.
    /// </summary>
    public string LockToken { get; set; }
    public string LockOwner { get; set; }

    /// <summary>
    /// The setter replaces the collection reference and raises no change notification.
    /// </summary>
    public ObservableCollection<ObjItemBase> ChildrenItems { get => childrenItems; set => childrenItems = value; }

    public ObservableCollection<ObjItem> ChildrenObjItemsList
    {
        get
        {
            // Builds a new collection on every read. Each child goes through
            // ObjItemBase.CopyTo(out ObjItem), chosen by the static type of item, so even children
            // that are already ObjItem lose their file-specific values in the copy. Edits to the
            // result do not touch childrenItems.
            ObservableCollection<ObjItem> returncollection = new ObservableCollection<ObjItem>();
            foreach (ObjItemBase item in this.childrenItems)
            {
                ObjItem newitem;
                item.CopyTo(out newitem);
                returncollection.Add(newitem);
            }
            return returncollection;

        }
    }

    /// <summary>
    /// Initialised here so ChildrenItems starts as an empty collection, not null.
    /// </summary>
    private ObservableCollection<ObjItemBase> childrenItems = new ObservableCollection<ObjItemBase>();

    public bool IsContainPicture
    {
        get { return isContainPicture; }
        set { SetProperty(ref isContainPicture, value, "IsContainPicture"); }
    }

    private bool publishCameraVisibility;

    public bool PublishCameraVisibility
    {
        get { return publishCameraVisibility; }
        set { SetProperty(ref publishCameraVisibility, value, "PublishCameraVisibility"); }
    }

    private bool liveIconVisiblity;

    public bool LiveIconVisiblity
    {
        get { return liveIconVisiblity; }
        set { SetProperty(ref liveIconVisiblity, value, "LiveIconVisiblity"); }
    }

    private bool lastUploadTimeVisibility;

    public bool LastUploadTimeVisibility
    {
        get { return lastUploadTimeVisibility; }
        set { SetProperty(ref lastUploadTimeVisibility, value, "LastUploadTimeVisibility"); }
    }

    private bool createTimeVisibility;

    public bool CreateTimeVisibility
    {
        get { return createTimeVisibility; }
        set { SetProperty(ref createTimeVisibility, value, "CreateTimeVisibility"); }
    }

    /// <summary>
    /// 复制一个拷贝
    /// </summary>
    public void CopyTo(out ObjItemBase outItem)
    {
        // Copies the listed fields one by one into a new ObjItemBase, writing attributes and
        // fileMask directly to their fields without notification. Children, ParentItem, Url, the
        // camera fields, the lock fields, LocalFile, Hourtime, ObjUserName, the visibility flags
        // and the selection state are not copied. The copy therefore starts with no children and
        // no parent link.
        outItem = null;
        if (this != null)
        {
            outItem = new ObjItemBase();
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
            outItem.ParentID = this.ParentID;
            outItem.Permission = this.Permission;
            outItem.PhotoHeight = this.PhotoHeight;
            outItem.PhotoWidth = this.PhotoWidth;
            outItem.ShareID = this.ShareID;
            outItem.Md5Code = this.Md5Code;
            outItem.RefTime = this.RefTime;
            outItem.CreatorID = this.CreatorID;
            outItem.SourceType = this.SourceType;
            outItem.FileFormat = this.FileFormat;
            outItem.Uid = this.Uid;

            outItem.attributes = this.attributes;
            outItem.fileMask = this.fileMask;
            outItem.SyncStatus = this.SyncStatus;
            outItem.RowId = this.RowId;
        }
    }

    /// <summary>
    /// 复制一个拷贝
    /// </summary>
    public void CopyTo(out ObjItem outItem)
    {
        // The same copy as the overload above but into a new ObjItem, whose file-specific values
        // keep their defaults. ChildrenObjItemsList relies on this overload.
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
            outItem.ParentID = this.ParentID;
            outItem.Permission = this.Permission;
            outItem.PhotoHeight = this.PhotoHeight;
            outItem.PhotoWidth = this.PhotoWidth;
            outItem.ShareID = this.ShareID;
            outItem.Md5Code = this.Md5Code;
            outItem.RefTime = this.RefTime;
            outItem.CreatorID = this.CreatorID;
            outItem.SourceType = this.SourceType;
            outItem.FileFormat = this.FileFormat;
            outItem.Uid = this.Uid;

            outItem.SyncStatus = this.SyncStatus;

            outItem.attributes = this.attributes;
            outItem.fileMask = this.fileMask;
            outItem.RowId = this.RowId;
        }
    }

    public bool IsChildof(string parentpath, bool bcontainSelf = true)
    {
        // With bcontainSelf, a trailing backslash is appended so an item counts as a child of its
        // own path. For example, \A\B matches the parent \A\B\ only when bcontainSelf is true.
        string addstr = this.objPath;
        if (bcontainSelf)
            addstr += (@"\");

        // This is a plain prefix test ignoring case, so parentpath needs a trailing backslash.
        // Otherwise the parent \A\B would also match \A\BC.
        return addstr.StartsWith(parentpath, StringComparison.CurrentCultureIgnoreCase) ? true : false;
    }

    private SyncStatus syncStatus;
    public SyncStatus SyncStatus
    {
        get { return syncStatus; }
        set { SetProperty(ref syncStatus, value, "SyncStatus"); }
    }

    private long rowId;
    public long RowId
    {
        get
        {
            return rowId;
        }
        set
        {
            SetProperty(ref rowId, value, "RowId");
        }
    }

    private int attributes;
    public int Attributes
    {
        get
        {
            return attributes;
        }
        set
        {
            SetProperty(ref attributes, value, "Attributes");
        }
    }

    private long fileMask;
    public long FileMask
    {
        get
        {
            return fileMask;
        }
        set
        {
            SetProperty(ref fileMask, value, "FileMask");
        }
    }
}

public class ObjItemNameCompare : IEqualityComparer<ObjItemBase>
{
    public bool Equals(ObjItemBase x, ObjItemBase y)
    {
        // Names are compared ignoring case under the current culture, so Report.txt and REPORT.TXT
        // are equal.
        return x.ObjName.Equals(y.ObjName, StringComparison.CurrentCultureIgnoreCase);
    }

    public int GetHashCode(ObjItemBase obj)
    {
        // A null name hashes to 0; other names use the same culture-insensitive comparison as
        // Equals, so equal names hash alike.
        if (obj.ObjName == null) return 0;
        return StringComparer.CurrentCultureIgnoreCase.GetHashCode(obj.ObjName);
    }
}


public class ObjItemIDCompare : IEqualityComparer<ObjItemBase>
{
    public bool Equals(ObjItemBase x, ObjItemBase y)
    {
        // Items are equal when their ObjID values match, whatever their names or paths.
        return x.ObjID == y.ObjID;
    }

    public int GetHashCode(ObjItemBase obj)
    {
        return obj.ObjID.GetHashCode();
    }
}
