/*
 * Holds the inputs describing one share for binding: each setter stores through
 * BindableBase.SetProperty under the property's exact name, so bindings are notified. Several
 * values that ShareListDetail keeps as numbers are strings here, so callers convert them before or
 * after use.
 */
namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    public class Sharedetails : BindableBase
    {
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
        private string _searchable;
        public string Searchable
        {
            set { this.SetProperty<string>(ref _searchable, value, "Searchable"); }
            get { return _searchable; }
        }
        private string _users;
        public string Users
        {
            set { this.SetProperty<string>(ref _users, value, "Users"); }
            get { return _users; }
        }

        /// <summary>
        /// CatID and SubCatID are strings here but int in ShareListDetail, so converting needs
        /// parsing, and int.Parse throws on text such as an empty string.
        /// </summary>
        private string _catID;
        public string CatID
        {
            set { this.SetProperty<string>(ref _catID, value, "CatID"); }
            get { return _catID; }
        }
        private string _subcatID;
        public string SubCatID
        {
            set { this.SetProperty<string>(ref _subcatID, value, "SubCatID"); }
            get { return _subcatID; }
        }
        /// <summary>
        /// A long, so a price of 2.5 cannot be stored; ShareListDetail.priceperfile keeps the price
        /// as a double.
        /// </summary>
        private long _priceperfile;
        public long PricePerFile
        {
            set { this.SetProperty<long>(ref _priceperfile, value, "PricePerFile"); }
            get { return _priceperfile; }
        }
        /// <summary>
        /// FolderID and FolderPath are stored separately; setting one does not change the other.
        /// </summary>
        private string _folderID;
        public string FolderID
        {
            set { this.SetProperty<string>(ref _folderID, value, "FolderID"); }
            get { return _folderID; }
        }
        /// <summary>
        /// A long here but a double in ShareListDetail.permissionID.
        /// </summary>
        private long _permissionID;
        public long PermissionID
        {
            set { this.SetProperty<long>(ref _permissionID, value, "PermissionID"); }
            get { return _permissionID; }
        }
        /// <summary>
        /// Held as text rather than a bool, like Searchable and Enablecomment, so readers compare
        /// strings.
        /// </summary>
        private string _issharetoallmembers;
        public string isShareToAllMembers
        {
            set { this.SetProperty<string>(ref _issharetoallmembers, value, "isShareToAllMembers"); }
            get { return _issharetoallmembers; }
        }
        private string _folderpath;
        public string FolderPath
        {
            set { this.SetProperty<string>(ref _folderpath, value, "FolderPath"); }
            get { return _folderpath; }
        }
        /// <summary>
        /// A bool, whereas ShareListDetail.ShareChgNotification is a long, so mapping between the
        /// two types needs an explicit conversion.
        /// </summary>
        private bool _sendchgnotification;
        public bool SendChgNotification
        {
            set { this.SetProperty<bool>(ref _sendchgnotification, value, "SendChgNotification"); }
            get { return _sendchgnotification; }
        }
        private string _filters;
        public string Filters
        {
            set { this.SetProperty<string>(ref _filters, value, "Filters"); }
            get { return _filters; }
        }

        private string _enablecomment;
        public string Enablecomment
        {
            set { this.SetProperty<string>(ref _enablecomment, value, "Enablecomment"); }
            get { return _enablecomment; }
        }
    }
}
