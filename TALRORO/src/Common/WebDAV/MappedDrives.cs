using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using TALRORO.Common.Util;

namespace TALRORO.Common.WebDAV
{
    /// <summary>
    /// The drives mapped on this machine, as the drive manager records them: &lt;cache root&gt;/Data/
    /// &lt;customer ID&gt;DriveRecord.xml, "/Drives/Drive" elements with DriveLetter, DriveName, CloudPath,
    /// DriveURL and DriveType.
    /// </summary>
    public static class MappedDrives
    {
        /// <summary>
        /// The file Explorer's drive test asks for right after mapping; it exists in every folder.
        /// </summary>
        public const string FilenameForDriveTesting = "WellaNoDriveTesting.txt";

        public static List<DirInfo> ReadXML()
        {
            List<DirInfo> drives = new List<DirInfo>();
            string folder = Path.Combine(WebDAVCacheDir.GetCacheRootPath(), "Data");
            if (!Directory.Exists(folder))
            {
                return drives;
            }
            foreach (string file in Directory.GetFiles(folder, "*DriveRecord.xml"))
            {
                string custID = Path.GetFileName(file);
                custID = custID.Substring(0, custID.Length - "DriveRecord.xml".Length);
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(file);
                    foreach (XmlNode node in doc.SelectNodes("/Drives/Drive"))
                    {
                        drives.Add(new DirInfo
                        {
                            driveLetter = node.SelectSingleNode("DriveLetter")?.InnerText ?? "",
                            driveName = node.SelectSingleNode("DriveName")?.InnerText ?? "",
                            cloudPath = node.SelectSingleNode("CloudPath")?.InnerText ?? "",
                            driveURL = node.SelectSingleNode("DriveURL")?.InnerText ?? "",
                            DriveType = node.SelectSingleNode("DriveType")?.InnerText ?? "",
                            customerID = custID,
                        });
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.LogError("MappedDrives.ReadXML " + file + ": " + ex.Message);
                }
            }
            return drives;
        }
    }
}
