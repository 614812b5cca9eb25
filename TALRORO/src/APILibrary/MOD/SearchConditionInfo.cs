/*
 * Holds the settings for one file search, such as folder, name, text, size and time filters,
 * paging and scope, as plain properties with no change notification. ToHtmlBody writes part of
 * them as HTML paragraph lines in the form REQUEST_NAME=value. The defaults in the private region
 * set page 1 with 3000 items per page and turn all filters off.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;

namespace TALRORO.APILibrary.MOD
{
    public class SearchConditionInfo
    {
        public string SearchFolderPath
        {
            get { return strSearchFolderPath; }
            set { strSearchFolderPath = value; }
        }
        public string SearchName
        {
            get { return strSearchName; }
            set { strSearchName = value; }
        }
        public bool IsFilterSize
        {
            get { return bFilterSize; }
            set { bFilterSize = value; }
        }
        public long MinSize
        {
            get { return minSize; }
            set { minSize = value; }
        }

        public long MaxSize
        {
            get { return maxSize; }
            set { maxSize = value; }
        }
        public int Page
        {
            get { return iPage; }
            set { iPage = value; }
        }
        public int PageSize
        {
            get { return iPageSize; }
            set { iPageSize = value; }
        }
        public bool IsFilterTime
        {
            get { return bFilterTime; }
            set { bFilterTime = value; }
        }
        public DateTime ModifyTimeStart
        {
            get { return modifyTimeStart; }
            set { modifyTimeStart = value; }
        }
        public DateTime ModifyTimeEnd
        {
            get { return modifyTimeEnd; }
            set { modifyTimeEnd = value; }
        }
        public SearchFileType SearchType
        {
            get { return type; }
            set { type = value; }
        }
        public string StrSearchContext
        {
            get { return strSearchContext; }
            set { strSearchContext = value; }
        }
        public bool HasInit
        {
            get { return bHasInit; }
            set { bHasInit = value; }
        }

        public int LocalSearchPathType
        {
            get { return localSearchPathType; }
            set { localSearchPathType = value; }
        }

        public bool IsIncludeSubFolders
        {
            get { return bIncludeSubFolders; }
            set { bIncludeSubFolders = value; }
        }
        public bool IsCloudSearch
        {
            get { return bCloud; }
            set { bCloud = value; }
        }
        /// <summary>
        /// Values go in as they are, with no HTML encoding. SearchType, HasInit,
        /// LocalSearchPathType and IsCloudSearch are not written.
        /// </summary>
        public string ToHtmlBody()
        {
            StringBuilder s = new StringBuilder();
            // A null path or name shows up as an empty value, because string interpolation turns
            // null into "".
            s.AppendLine($"<p>REQUEST_SearchFolderPath={SearchFolderPath}</p>");
            s.AppendLine($"<p>REQUEST_SearchName={SearchName}</p>");
            s.AppendLine($"<p>REQUEST_StrSearchContext={StrSearchContext}</p>");
            s.AppendLine($"<p>REQUEST_PageSize={PageSize}</p>");
            s.AppendLine($"<p>REQUEST_Page={Page}</p>");
            // The format puts the year first, uses a 24-hour clock and has six fractional-second
            // digits. Unset times print DateTime's default value.
            s.AppendLine($"<p>REQUEST_ModifyTimeStart={ModifyTimeStart.ToString("yyyy-MM-dd HH:mm:ss.ffffff")}</p>");
            s.AppendLine($"<p>REQUEST_ModifyTimeEnd={ModifyTimeEnd.ToString("yyyy-MM-dd HH:mm:ss.ffffff")}</p>");
            // Both size bounds are written even when IsFilterSize is false, so a reader has to
            // check the flag line as well.
            s.AppendLine($"<p>REQUEST_MinSize={MinSize}</p>");
            s.AppendLine($"<p>REQUEST_MaxSize={MaxSize}</p>");
            // Each flag becomes 1 or 0. For example, IsFilterSize true gives the line
            // REQUEST_ISFILTERSIZE=1.
            if (IsFilterSize)
                s.AppendLine($"<p>REQUEST_ISFILTERSIZE=1</p>");
            else
                s.AppendLine($"<p>REQUEST_ISFILTERSIZE=0</p>");
            if (IsFilterTime)
                s.AppendLine($"<p>REQUEST_ISFILTERTIME=1</p>");
            else
                s.AppendLine($"<p>REQUEST_ISFILTERTIME=0</p>");
            if (IsIncludeSubFolders)
                s.AppendLine($"<p>REQUEST_ISINCLUDESUBFOLDERS=1</p>");
            else
                s.AppendLine($"<p>REQUEST_ISINCLUDESUBFOLDERS=0</p>");
            return s.ToString();
        }
        #region private
        private string strSearchFolderPath;
        private string strSearchName;
        private bool bFilterSize = false;
        private long minSize = 0;
        private long maxSize = 0;
        /// <summary>
        /// Paging starts at page 1 with a page size of 3000 unless a caller changes them.
        /// </summary>
        private int iPage = 1;
        private int iPageSize = 3000;
        private bool bFilterTime = false;
        /// <summary>
        /// Both time bounds start at DateTime's default value until they are assigned.
        /// </summary>
        private DateTime modifyTimeStart;
        private DateTime modifyTimeEnd;
        private SearchFileType type;
        /// <summary>
        /// The search text starts as "", while the folder path and name start as null.
        /// </summary>
        private string strSearchContext = "";
        private bool bHasInit = false;
        private int localSearchPathType = 2;
        private bool bIncludeSubFolders = false;
        private bool bCloud = false;
        #endregion
    }
}
