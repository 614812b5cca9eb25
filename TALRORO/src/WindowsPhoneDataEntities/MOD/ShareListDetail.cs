/*
 * Carries the details of one share for data binding. Each property stores into its backing field
 * through BindableBase.SetProperty and passes its own name, so bound views learn which value
 * changed. Some names start in lower case, and SetProperty receives them exactly as written, so
 * bindings must use the same casing. No setter does more than call SetProperty.
 */
using System;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    /// <summary>
    /// Field types differ from Sharedetails for the same ideas: priceperfile and permissionID are
    /// double here, and catID and subCatID are int, so copying between the two types needs explicit
    /// conversions.
    /// </summary>
    public class ShareListDetail : BindableBase
    {
        private string _status;
        /// <summary>
        /// Status, StatusDescr and ShareStatus are separate strings; setting one does not update
        /// the others.
        /// </summary>
        public string Status
        {
            set { this.SetProperty<string>(ref _status, value, "Status"); }
            get { return _status; }
        }

        private string _statusdescr;
        public string StatusDescr
        {
            set { this.SetProperty<string>(ref _statusdescr, value, "StatusDescr"); }
            get { return _statusdescr; }
        }

        /// <summary>
        /// ShareID and the other long IDs start at 0, so a 0 here cannot be told apart from an ID
        /// that was never set.
        /// </summary>
        private long _shareID;
        public long ShareID
        {
            set { this.SetProperty<long>(ref _shareID, value, "ShareID"); }
            get { return _shareID; }
        }
        private string _sharename;
        public string ShareName
        {
            set { this.SetProperty<string>(ref _sharename, value, "ShareName"); }
            get { return _sharename; }
        }
        private string _sharedescr;
        public string ShareDescr
        {
            set { this.SetProperty<string>(ref _sharedescr, value, "ShareDescr"); }
            get { return _sharedescr; }
        }
        private string _sharepassword;
        public string SharePassword
        {
            set { this.SetProperty<string>(ref _sharepassword, value, "SharePassword"); }
            get { return _sharepassword; }
        }
        private int _visitnum;
        public int Visitnum
        {
            set { this.SetProperty<int>(ref _visitnum, value, "Visitnum"); }
            get { return _visitnum; }
        }
        /// <summary>
        /// A DateTime that is never set stays at DateTime.MinValue, which a bound view would show
        /// as that date rather than as blank.
        /// </summary>
        private DateTime _createTime;
        public DateTime createTime
        {
            set { this.SetProperty<DateTime>(ref _createTime, value, "createTime"); }
            get { return _createTime; }
        }
        private DateTime _modifyTime;
        public DateTime modifyTime
        {
            set { this.SetProperty<DateTime>(ref _modifyTime, value, "modifyTime"); }
            get { return _modifyTime; }
        }
        /// <summary>
        /// Holds the recipients as one string; nothing here splits it, so the list format is left
        /// to the code that fills and reads it.
        /// </summary>
        private string _toUsers;
        public string toUsers
        {
            set { this.SetProperty<string>(ref _toUsers, value, "toUsers"); }
            get { return _toUsers; }
        }
        private int _catID;
        public int catID
        {
            set { this.SetProperty<int>(ref _catID, value, "catID"); }
            get { return _catID; }
        }
        private int _subCatID;
        public int subCatID
        {
            set { this.SetProperty<int>(ref _subCatID, value, "subCatID"); }
            get { return _subCatID; }
        }
        /// <summary>
        /// Stored as double, so a price with a fraction such as 0.5 fits here but not in
        /// Sharedetails.PricePerFile, which is long.
        /// </summary>
        private double _priceperfile;
        public double priceperfile
        {
            set { this.SetProperty<double>(ref _priceperfile, value, "priceperfile"); }
            get { return _priceperfile; }
        }
        /// <summary>
        /// A string rather than a bool, so callers compare text; the same holds for DisableComment
        /// and SaveAccessLog.
        /// </summary>
        private string _searchAble;
        public string searchAble
        {
            set { this.SetProperty<string>(ref _searchAble, value, "searchAble"); }
            get { return _searchAble; }
        }
        private long _ObjID;
        public long ObjID
        {
            set { this.SetProperty<long>(ref _ObjID, value, "ObjID"); }
            get { return _ObjID; }
        }
        private int _ObjType;
        public int ObjType
        {
            set { this.SetProperty<int>(ref _ObjType, value, "ObjType"); }
            get { return _ObjType; }
        }
        /// <summary>
        /// Stored as double although Sharedetails keeps PermissionID as long; casting 3.0 back
        /// gives 3, but a cast truncates any fractional part.
        /// </summary>
        private double _permissionID;
        public double permissionID
        {
            set { this.SetProperty<double>(ref _permissionID, value, "permissionID"); }
            get { return _permissionID; }
        }
        private long _accessTimes;
        public long accessTimes
        {
            set { this.SetProperty<long>(ref _accessTimes, value, "accessTimes"); }
            get { return _accessTimes; }
        }
        private string _ObjPath;
        public string ObjPath
        {
            set { this.SetProperty<string>(ref _ObjPath, value, "ObjPath"); }
            get { return _ObjPath; }
        }
        private string _ShareStatus;
        public string ShareStatus
        {
            set { this.SetProperty<string>(ref _ShareStatus, value, "ShareStatus"); }
            get { return _ShareStatus; }
        }
        /// <summary>
        /// A long here, while Sharedetails uses a bool SendChgNotification, so mapping between them
        /// needs an explicit conversion.
        /// </summary>
        private long _ShareChgNotification;
        public long ShareChgNotification
        {
            set { this.SetProperty<long>(ref _ShareChgNotification, value, "ShareChgNotification"); }
            get { return _ShareChgNotification; }
        }
        private string _Filters;
        public string Filters
        {
            set { this.SetProperty<string>(ref _Filters, value, "Filters"); }
            get { return _Filters; }
        }

        private long _ReShare;
        public long ReShare
        {
            set { this.SetProperty<long>(ref _ReShare, value, "ReShare"); }
            get { return _ReShare; }
        }

        private long _CreatorID;
        public long CreatorID
        {
            set { this.SetProperty<long>(ref _CreatorID, value, "CreatorID"); }
            get { return _CreatorID; }
        }
        private long _CustomerID;
        public long CustomerID
        {
            set { this.SetProperty<long>(ref _CustomerID, value, "CustomerID"); }
            get { return _CustomerID; }
        }

        private string _DisableComment;
        public string DisableComment
        {
            set { this.SetProperty<string>(ref _DisableComment, value, "DisableComment"); }
            get { return _DisableComment; }
        }

        /// <summary>
        /// The date is kept as text and never parsed here; IsExpirationDate is a separate flag and
        /// does not change when this string is set.
        /// </summary>
        private string _ExpirationDate;
        public string ExpirationDate
        {
            set { this.SetProperty<string>(ref _ExpirationDate, value, "ExpirationDate"); }
            get { return _ExpirationDate; }
        }
        /// <summary>
        /// Starts as true, so a new instance reports IsExpirationDate as true before any value is
        /// assigned.
        /// </summary>
        private bool _bExpirationDate = true;
        public bool IsExpirationDate
        {
            set { this.SetProperty<bool>(ref _bExpirationDate, value, "IsExpirationDate"); }
            get { return _bExpirationDate; }
        }

        private long _CurrentUserID;
        public long CurrentUserID
        {
            set { this.SetProperty<long>(ref _CurrentUserID, value, "CurrentUserID"); }
            get { return _CurrentUserID; }
        }

        private string saveAccessLog;

        public string SaveAccessLog
        {
            get { return saveAccessLog; }
            set { this.SetProperty<string>(ref saveAccessLog, value, "SaveAccessLog"); }
        }

        private long parentShareID;

        /// <summary>
        /// Separate from ShareID; setting one leaves the other unchanged.
        /// </summary>
        public long ParentShareID
        {
            get { return parentShareID; }
            set { this.SetProperty<long>(ref parentShareID, value, "ParentShareID"); }
        }

        private string _shareURL;
        public string ShareURL
        {
            set { this.SetProperty<string>(ref _shareURL, value, "ShareURL"); }
            get { return _shareURL; }
        }
    }
}
