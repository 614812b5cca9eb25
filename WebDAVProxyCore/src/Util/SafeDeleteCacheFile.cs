/*
 * Decides whether a locally cached file may be deleted. It maps the cache path to a server path
 * and then checks for download markers, the owning customer, the item's sync record in the
 * database, pending ".upload" files and the file's age. AllowToDelete drives the flow:
 * CovertCachePathToServePath (through GetTALROROCacheInfo) gives the server path, GetCustomerID
 * resolves the customer from the path and caches it, and DBUtil looks up the item. The
 * constructors let callers pass in the customer, file info and DB helper they already hold. An
 * exception that reaches AllowToDelete makes it refuse deletion.
 */
using System.IO;
using System;
using System.Collections.Generic;
using WebDAVProxyCore;
using WebDAVProxyCore.Data;
using TALRORO.Common.Util;
using TALRORO.Common.Util.Cache;
using TALRORO.Common.Util.LongFile;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace WebDAVProxyCore.Util
{
    public class SafeDeleteCacheFile
    {
        private string localPath;
        private CustFileInfo cachedFileInfo;
        private DBUtil cachedDbUtil;
        /// <summary>
        /// When true, the 20-minute guard on recently created files is skipped; only the
        /// five-argument constructor sets it.
        /// </summary>
        private bool skipTimeCheck;

        /// <summary>
        /// -1 means the customer is not yet known. GetCustomerID treats any value &gt;= 0 as
        /// already resolved and stores what it parses here.
        /// </summary>
        private long cachedCustomerID = -1;

        public SafeDeleteCacheFile(string filePath)
        {
            this.localPath = filePath;
        }

        public SafeDeleteCacheFile(string filePath, long customerID)
        {
            this.localPath = filePath;
            this.cachedCustomerID = customerID;
        }

        public SafeDeleteCacheFile(string filePath, long customerID, CustFileInfo fileInfo)
        {
            this.localPath = filePath;
            this.cachedCustomerID = customerID;
            this.cachedFileInfo = fileInfo;
        }

        public SafeDeleteCacheFile(string filePath, long customerID, CustFileInfo fileInfo, DBUtil dbUtil)
        {
            this.localPath = filePath;
            this.cachedCustomerID = customerID;
            this.cachedFileInfo = fileInfo;
            this.cachedDbUtil = dbUtil;
        }

        public SafeDeleteCacheFile(string filePath, long customerID, CustFileInfo fileInfo, DBUtil dbUtil, bool skipTimeCheck)
        {
            this.localPath = filePath;
            this.cachedCustomerID = customerID;
            this.cachedFileInfo = fileInfo;
            this.cachedDbUtil = dbUtil;
            this.skipTimeCheck = skipTimeCheck;
        }

        public bool AllowToDelete()
        {
            return AllowToDelete(null);
        }

        /// <summary>
        /// Returns true without consulting the database when the path has no "My Storage" segment,
        /// since the server path is then empty. A failed lookup with a status other than 99 also
        /// ends in true. A null uploadFiles makes IsExistUploadingFile scan the cache directory
        /// instead.
        /// </summary>
        public bool AllowToDelete(List<string> uploadFiles)
        {
            try
            {
                string path = CovertCachePathToServePath(localPath);

                // A ".part" suffix on the server path blocks deletion before any customer or
                // database work.
                bool isDownload = IsDownloadFile(path);
                if (isDownload)
                {
                    return false;
                }

                if (!string.IsNullOrEmpty(path))
                {
                    // This may fill cachedCustomerID from the path, so the DBUtil fallback below
                    // is built with the resolved ID rather than -1.
                    if (GetCustomerID() <= 0)
                    {
                        LogUtil.LogError("[SafeDeleteCacheFile] - " + path + ", invalid customer ID.");
                        return false;
                    }
 
                    CustFileInfo fileInfo = cachedFileInfo ?? LongFile.GetInfo(localPath);
                    DBUtil dbUtil = cachedDbUtil ?? new DBUtil(cachedCustomerID);

                    var itemResult = dbUtil.GetObjItemByPathSync(path);
                    // A successful lookup with a null ObjValue means no record exists; the upload
                    // and age checks below still apply.
                    if (itemResult.Result)
                    {
                        ObjItem item = new ObjItem();

                        if (itemResult.ObjValue != null)
                        {
                            itemResult.ObjValue.CopyTo(out item);                        
                            // Any status other than SYNCED blocks deletion, so local changes not
                            // yet sent to the server are kept.
                            if (item != null && item.SyncStatus != SyncStatus.SYNCED)
                            {
                                LogUtil.LogInfo($"Safe delete cache skip delete upload {path} with {item.SyncStatus}");
                                return false;
                            }
                        }
                        //The cached file being uploaded should not be deleted.

                        if (IsExistUploadingFile(Path.GetFileName(localPath), uploadFiles))
                        {
                            // A matching upload file only gives way once the cache file is over
                            // seven days old; for example, created 8 days ago it returns true,
                            // created 2 days ago it returns false.
                            if (fileInfo.CreationTime < DateTime.Now.AddDays(-7))
                            {
                                //The file has not been uploaded for over a week, so the upload is considered abnormal.
                                return true;
                            }
                            LogUtil.LogInfo("Safe delete cache skip delete upload " + path + " with exist uploading file");
                            return false;
                        }

                        // For example, a file created 10 minutes ago is kept, while one created 25
                        // minutes ago passes and falls through to true.
                        if (!skipTimeCheck && fileInfo.CreationTime > DateTime.Now.AddMinutes(-20))
                        {
                            LogUtil.LogInfo("Safe delete cache skip delete upload " + path + " with exist uploading file");
                            return false;
                        }

                    }
                    else if(itemResult.status == 99)
                    {  //An error occurred while getting the upload record for this file; to avoid mistakenly deleting uploaded files, do not update or delete it.
                        LogUtil.LogInfo("Safe delete cache skip delete upload " + path + ", DB throw exception.");
                        return false;
                    }

                }

            }
            catch(Exception ex
            )
            {
                LogUtil.LogError("safe delete cache file:" + ex.Message + ", " + ex.StackTrace);
                return false;
            }

            return true;

        }

        /// <summary>
        /// Matches only when sourceFileName itself ends in ".upload" and an entry with the same
        /// file name, ignoring case, is present; a plain cache file name never matches. Errors are
        /// logged and treated as no match.
        /// </summary>
        private bool IsExistUploadingFile(string sourceFileName, List<string> uploadFiles = null)
        {
            if (string.IsNullOrEmpty(sourceFileName))
                return false;

            DateTime startTime = DateTime.Now;
            try
            {
                IEnumerable<string> collection;
                if (uploadFiles != null)
                {
                    collection = uploadFiles;
                }
                else
                {
                    var cacheParentPath = Utility.GetLocalParentPath(localPath);
                    // Without a caller-supplied list, the ".upload" files in the cache file's
                    // parent directory are listed.
                    collection = LongDirectory.GetFiles(cacheParentPath, "*.upload");
                }

                foreach (string fileName in collection)
                {
                    string fileOnly = Path.GetFileName(fileName);
                    if (sourceFileName.EndsWith(".upload", StringComparison.OrdinalIgnoreCase) &&
                        fileOnly.EndsWith(".upload", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(fileOnly, sourceFileName, StringComparison.OrdinalIgnoreCase)
                       )
                    {
                        LogUtil.LogInfo("Skip deleting the file currently being uploaded:" + fileName);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message + " " + ex.StackTrace);
            }

            return false;

        }

        /// <summary>
        /// Treats a server path ending in ".part", compared with culture-aware case folding, as a
        /// download still in progress.
        /// </summary>
        private bool IsDownloadFile(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            if (path.EndsWith(".part", StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns a tuple of the path prefix up to and including the matched segment, whether the
        /// WellaNoShare segment matched, and whether any segment matched. For "C:\c\My
        /// Storage\WellaNoShare\xx\2.gif" it returns ("C:\c\My Storage\WellaNoShare", true, true).
        /// </summary>
        private Tuple<string, bool, bool> GetTALROROCacheInfo(string localPath)
        {
            if (string.IsNullOrEmpty(localPath))
            {
                return Tuple.Create("", false, false);
            }

            try
            {
                // This segment is tried first because "\My Storage" would also match inside it and
                // give the shorter prefix.
                string domain = "\\My Storage\\WellaNoShare";

                int index = localPath.IndexOf(domain, StringComparison.OrdinalIgnoreCase);
                if (index != -1)
                {
                    string prefix = localPath.Substring(0, index + domain.Length);
                    return Tuple.Create(prefix, true, true);
                }

                domain = "\\My Storage";

                index = localPath.IndexOf(domain, StringComparison.OrdinalIgnoreCase);
                if (index != -1)
                {
                    string prefix = localPath.Substring(0, index + domain.Length);
                    return Tuple.Create(prefix, false, true);
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError("Safe delete cache:" + ex.Message + ", " + ex.StackTrace);
            }

            return Tuple.Create("", false, false);

        }

        //convert a local cache path such as ...\My Storage\WellaNoShare\xx\2.gif to the server path \\xx\2.gif

        private string CovertCachePathToServePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "";
            }

            // Separators are normalized to backslashes so the segment searches and prefix
            // splitting work with either separator.
            path = path.Replace(Path.DirectorySeparatorChar, '\\');
            Tuple<string, bool, bool> tuple = GetTALROROCacheInfo(path);
            if (!tuple.Item3)
                return "";

            string prefix = tuple.Item1;
            bool isDefaultDomain = tuple.Item2;

            // The Utility.SubPath result, with leading backslashes removed, gets a double
            // backslash in front for WellaNoShare paths and a single one for other "My Storage"
            // paths.
            string serverPath = Utility.SubPath(path, prefix);

            serverPath = Utility.RemovePathBackslashAtBegin(serverPath);


            try
            {
                if (!string.IsNullOrEmpty(serverPath))
                {
                    if (isDefaultDomain)
                    {
                        return @"\\" + serverPath;
                    }
                    else
                    {
                        return @"\" + serverPath;
                    }
                }

            }
            catch (Exception ex)
            {
                LogUtil.LogError("Safe delete cache:" + ex.Message + ", " + ex.StackTrace);
            }

            return "";
        }


        /// <summary>
        /// Reads the customer ID from the directory name just before the "My Storage" segment. For
        /// example, "D:\cache\123\My Storage\x" gives the prefix "D:\cache\123" and the parent
        /// "D:\cache", leaving "123" to convert.
        /// </summary>
        private long GetCustomerID()
        {
            // An ID passed to a constructor, or one parsed earlier, is returned without parsing
            // the path again.
            if (cachedCustomerID >= 0)
            {
                return cachedCustomerID;
            }

            try
            {
                string localPath = this.localPath.Replace(Path.DirectorySeparatorChar, '\\');
                string domain = "\\My Storage\\WellaNoShare";

                int index = localPath.IndexOf(domain, StringComparison.OrdinalIgnoreCase);
                if (index == -1)
                {
                    domain = "\\My Storage";

                    index = localPath.IndexOf(domain, StringComparison.OrdinalIgnoreCase);
                }

                if (index != -1)
                {
                    // Unlike GetTALROROCacheInfo, the prefix here stops before the segment, so its
                    // last directory is the customer folder.
                    string prefix = localPath.Substring(0, index);

                    string parentPath = Utility.GetParentPathNormalized(prefix);
                    string subPath = Utility.SubPath(prefix, parentPath);

                    subPath = Utility.RemovePathBackslashAtBegin(subPath);
                    subPath = Utility.RemovePathBackslashAtEnd(subPath);

                    // The parsed value is stored so later calls, and the DBUtil created in
                    // AllowToDelete, use the same ID.
                    cachedCustomerID = StringUtil.StrToLong(subPath);
                    return cachedCustomerID;
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError("Safe delete cache:" + ex.Message + ", " + ex.StackTrace);
            }

            // This 0 is not stored, so a later call parses again; AllowToDelete treats it as an
            // invalid customer and refuses deletion.
            return 0;

        }

    }
}
