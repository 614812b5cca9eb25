using System;
using System.Text;

namespace TALRORO.APILibrary.MOD
{
    /// <summary>
    /// One search hit with its id, name, path, type, size, child counts, times, share id and
    /// permission id. ToHtmlBody writes it as HTML paragraph lines in the form RETURN_NAME=value.
    /// </summary>
    public class SearchResultInfo
    {
        public int ITotal { get; set; }
        public long ObjID { get; set; }
        public string ObjName { get; set; }
        public string ObjPath { get; set; }
        public string FolderPath { get; set; }
        public bool IsFolder { get; set; }
        public long ObjSize { get; set; }
        public int SubFileCount { get; set; }
        public int SubFolderCount { get; set; }
        public DateTime ModifyTime { get; set; }
        public DateTime CreateTime { get; set; }
        public long ShareID { get; set; }
        public double FPermissionID { get; set; }
        /// <summary>
        /// FolderPath is not written out, and no value is HTML-encoded.
        /// </summary>
        public string ToHtmlBody()
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine($"<p>RETURN_TOTAL={ITotal}</p>");
            s.AppendLine($"<p>RETURN_OBJID={ObjID}</p>");
            s.AppendLine($"<p>RETURN_OBJNAME={ObjName}</p>");
            s.AppendLine($"<p>RETURN_OBJPATH={ObjPath}</p>");
            // Folders are written as OBJTYPE 0 and everything else as 1.
            if (IsFolder)
                s.AppendLine($"<p>RETURN_OBJTYPE=0</p>");
            else
                s.AppendLine($"<p>RETURN_OBJTYPE=1</p>");
            s.AppendLine($"<p>RETURN_OBJSIZE={ObjSize}</p>");
            s.AppendLine($"<p>RETURN_SUBFILESCOUNT={SubFileCount}</p>");
            s.AppendLine($"<p>RETURN_SUBFOLDERSCOUNT={SubFolderCount}</p>");
            // Unlike the request dump, these times are written month/day/year, with six
            // fractional-second digits.
            s.AppendLine($"<p>RETURN_MODIFYTIME={ModifyTime.ToString("MM/dd/yyyy HH:mm:ss.ffffff")}</p>");
            s.AppendLine($"<p>RETURN_CREATETIME={CreateTime.ToString("MM/dd/yyyy HH:mm:ss.ffffff")}</p>");
            s.AppendLine($"<p>RETURN_SHAREID={ShareID}</p>");
            // FPermissionID is a double, so it uses the default double formatting.
            s.AppendLine($"<p>RETURN_PERMISSIONID={FPermissionID}</p>");
            return s.ToString();
        }
    }
}
