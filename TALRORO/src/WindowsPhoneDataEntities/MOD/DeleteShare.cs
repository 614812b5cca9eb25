/*
 * Holds a status code and its description as strings for data binding, each set through
 * SetProperty.
 */
namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    /// <summary>
    /// 删除文件标识
    /// </summary>
    public class DeleteShare: BindableBase
    {
        
        private string _status;
        private string _statusdescr;


        /// <summary>
        /// Status is text, so comparisons against expected codes are string comparisons.
        /// </summary>
        public string Status
        {
            get { return _status; }
            set { SetProperty(ref _status, value, "Status"); }
        }

        public string StatusDescr
        {
            get { return _statusdescr; }
            set { SetProperty(ref _statusdescr, value, "StatusDescr"); }
        }

    }
}
