/*
 * Holds a group account's quota figures for data binding, pairing each byte count with a read-only
 * text version. Setting a byte count raises a change notice for the raw property through
 * SetProperty. It then always raises a notice for the formatted twin, so bound views re-read the
 * text. The two license counters have no formatted twin.
 */
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace DataEntitiesForWPF.MOD
{
    public class GroupAccount : BindableBase
    {
        /// <summary>
        /// Names of the formatted properties, passed to NotifyPropertyChange. Each must match its
        /// property name exactly, or bound views of the text will not refresh.
        /// </summary>
        private const string strFormatedTotalDownloadBytes = "FormatedTotalDownloadBytes";
        private const string strFormatedUsedDownloadBytes = "FormatedUsedDownloadBytes";
        private const string strFormatedTotalSpace = "FormatedTotalSpace";
        private const string strFormatedUsedSpace = "FormatedUsedSpace";
        private const string strFormatedFileSpace = "FormatedFileSpace";
        private const string strFormatedMessageSpace = "FormatedMessageSpace";


        private long groupOwnerID;
        public long GroupOwnerID
        {
            get { return this.groupOwnerID; }
            set
            {
                this.SetProperty( ref groupOwnerID, value, "GroupOwnerID");
            }
        }


        /// <summary>
        /// Total and used download bytes are independent values; the class does not check that used
        /// stays at or below total.
        /// </summary>
        private long totalDownloadBytes;
        public long TotalDownloadBytes
        {
            get { return this.totalDownloadBytes; }
            set { 
                this.SetProperty( ref totalDownloadBytes ,value, "TotalDownloadBytes");
                // Raised unconditionally, even when SetProperty leaves the value unchanged.
                this.NotifyPropertyChange(strFormatedTotalDownloadBytes);
               
            }

        }

        public string FormatedTotalDownloadBytes
        {
            // Formats with unit B through StringUtil.FormatSize. It reads the field, so the text
            // always matches the last value set.
            get { return StringUtil.FormatSize(this.totalDownloadBytes, "B"); }

        }

        
        private long usedDownloadbtyes;
        public long UsedDownloadBytes
        {
            get { return this.usedDownloadbtyes; }
            set { 
                this.SetProperty( ref usedDownloadbtyes ,value, "UsedDownloadBytes");
                this.NotifyPropertyChange(strFormatedUsedDownloadBytes);
                
            }

        }

        public string FormatedUsedDownloadBytes
        {
            get { return StringUtil.FormatSize(this.usedDownloadbtyes, "B"); }

        }

        private int totalUserLicense;
        /// <summary>
        /// License counts have no formatted companion, so only their own name is raised.
        /// </summary>
        public int TotalUserLicense
        {
            get { return this.totalUserLicense; }
            set {
                this.SetProperty(ref totalUserLicense, value, "TotalUserLicense");
                 
            }

        }


        private int userCount;
        public int UserCount
        {
            get { return userCount; }
            set {
                this.SetProperty(ref userCount, value, "UserCount");
                 
            }
        }


        private long totalspace;
        public long TotalSpace
        {
            get { return this.totalspace; }
            set { 
                this.SetProperty(ref totalspace, value, "TotalSpace");
                this.NotifyPropertyChange(strFormatedTotalSpace);
                 
            }
        }
        /// <summary>
        /// 最大空间格式化后的值。
        /// </summary>
        public string FormatedTotalSpace
        {
            get { return StringUtil.FormatSize(this.totalspace, "B"); }

        }

        private long usedspace;

        /// <summary>
        /// Follows the same pattern as TotalSpace: the raw value plus a notice for
        /// FormatedUsedSpace.
        /// </summary>
        public long UsedSpace
        {
            get { return this.usedspace; }
            set { 
                this.SetProperty(ref usedspace, value, "UsedSpace");
                this.NotifyPropertyChange(strFormatedUsedSpace);
                 
            }
        }
        public string FormatedUsedSpace
        {
            get { return StringUtil.FormatSize(this.usedspace, "B"); }

        }


        /// <summary>
        /// File space and message space are separate figures, each with its own formatted text.
        /// Nothing here adds them up or compares them to TotalSpace.
        /// </summary>
        private long filespace;
        public long FileSpace
        {
            get { return filespace; }
            set {
                this.SetProperty(ref filespace, value, "FileSpace");
                this.NotifyPropertyChange(strFormatedFileSpace);
                
            }
        }
        /// <summary>
        /// 文件空间格式化，如：2 TB（GB、MB K）
        /// </summary>
        public string FormatedFileSpace
        {
            get
            {
                return StringUtil.FormatSize(this.filespace, "B");
            }
        }

        private long messagespace;
        public long MessageSpace
        {
            get { return this.messagespace; }
            set {
                this.SetProperty(ref messagespace, value, "MessageSpace");
                this.NotifyPropertyChange(strFormatedMessageSpace);
                 
            }
        }
        public string FormatedMessageSpace
        {
            get { return StringUtil.FormatSize(this.messagespace, "B"); }

        }
    }
}
