/*
 * Holds a category's identifier, name, parent and status for data binding, all as strings passed
 * through SetProperty.
 */
namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    /// <summary>
    /// 图片类型
    /// </summary>
    public class Category : BindableBase
    {
        
        /// <summary>
        /// Status and StatusDescr are separate fields, so setting one does not update the other.
        /// </summary>
        private string _status;
        private string _categoryID;
        private string _statusdescr;
        private string _categoryname;
        /// <summary>
        /// The parent is a string identifier like CategoryID; nothing here links it to another
        /// Category or checks it against one.
        /// </summary>
        private string _parentID;

        public string Status
        {
            get { return _status; }
            set { SetProperty(ref _status, value, "Status"); }
        }

        public string CategoryID
        {
            get { return _categoryID; }
            set { SetProperty(ref _categoryID, value, "CategoryID"); }
        }
        
        public string StatusDescr
        {
            get { return _statusdescr; }
            set { SetProperty(ref _statusdescr, value, "StatusDescr"); }
        }

        public string CategoryName
        {
            get { return _categoryname; }
            set { SetProperty(ref _categoryname, value, "CategoryName"); }
        }

        public string ParentID
        {
            get { return _parentID; }
            set { SetProperty(ref _parentID, value, "ParentID"); }
        }
    }
}
