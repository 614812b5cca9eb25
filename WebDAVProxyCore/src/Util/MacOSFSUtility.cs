/*
 * Links the proxy to the user's macOS container folder, whose path is built from the user name and
 * the customer ID. It converts between local paths under that folder and proxy URLs or cloud
 * paths. Folder names use "-" to stand for "/" and "#WellaNo#" to stand for a literal "-". It also
 * keeps up to ten recently requested folders in connDictRequest. RefreshFolderThread polls the
 * server for each of them and, when a listing changes, passes the matching local folders to
 * RefreshFinderHandler. An entry leaves the table after 60 s with no request and no change.
 */
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using WebDAV.SQLiteClient;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.Server;
using WebDAVProxyCore.Util;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// One monitored folder. RefreshTime is the last server refresh, ReqTime the last request or
    /// detected change, ReqTimes the count of repeat requests, and ReqResult carries the folder's
    /// object path.
    /// </summary>
    internal class FolderReqInfo
    {

        public DateTime RefreshTime;
        public Int32 ReqTimes;
        public DateTime ReqTime;
        public FuncResult<ObjItemBase> ReqResult;
    }
    public class MacOSFSUtility
    {
        /// <summary>
        /// Folder path mapped to its monitoring state; TryToMonitorFolderChanges caps it at ten
        /// entries.
        /// </summary>
        static ConcurrentDictionary<string, FolderReqInfo> connDictRequest = new ConcurrentDictionary<string, FolderReqInfo>();
        static bool maintainThreadStarted = false;

        /// <summary>
        /// Format string: {0} is the local user name and {1} the customer ID.
        /// </summary>
        static String parentPath = "/Users/{0}/Library/Containers/com.WellaNo.WebDAV/Data/Documents/{1}";

        public static String domain = "proxy-host.example";
        public static Action<String, Int32> ActReopenFileHandler;
        public static Action<String> RefreshFinderHandler;

        public static String ProxyHostURL
        {
            get
            {

                // Any value other than "true", in any case, selects plain HTTP on HttpServer.Port.
                string sslEnabled = DictUtil.GetValue("useSSL");

                if (string.Compare(sslEnabled, "true", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return "https://" + domain + ":" + HttpServer.SslPort;
                }
                else
                {
                    return "http://" + domain + ":" + HttpServer.Port;
                }

            }


        }
        public static void TryToMonitorFolderChanges(FuncResult<ObjItemBase> frt, String path)
        {

            FolderReqInfo info = null;

            // A repeat request updates the entry in place and leaves RefreshTime alone, so server
            // polls stay 5 s apart.
            if (connDictRequest.TryGetValue(path, out info))
            {
                info.ReqTimes++;
                info.ReqTime = DateTime.Now;
                info.ReqResult = frt;

            }
            else
            {
                // Eviction picks the entry with the oldest ReqTime. A new entry keeps RefreshTime
                // at DateTime.MinValue, so RefreshFolderThread treats it as due on its next pass.
                if (connDictRequest.Count >= 10)

                {
                    //once limit the max number to 10, if already 10, remove the oldest one
                    String leastRecentPath = null;
                    DateTime leastRecent = DateTime.MaxValue;
                    foreach (var pair in connDictRequest)
                    {
                        if (pair.Value.ReqTime < leastRecent)
                        {
                            leastRecent = pair.Value.ReqTime;
                            leastRecentPath = pair.Key;
                        }
                    }

                    if (!String.IsNullOrEmpty(leastRecentPath))
                    {
                        FolderReqInfo remove = null;
                        connDictRequest.TryRemove(leastRecentPath, out remove);
                    }
                }

                connDictRequest.TryAdd(path, new FolderReqInfo() { ReqTime = DateTime.Now, ReqResult = frt });
            }

            if (!maintainThreadStarted)
            {
                // Checks maintainThreadStarted again under a lock on the dictionary, so this block
                // runs only once per process.
                lock (connDictRequest)
                {
                    if (!maintainThreadStarted)
                    {
                        maintainThreadStarted = true;
                        Task.Factory.StartNew(() => { });
                        Task.Factory.StartNew(() => { });
                    }
                }
            }

        }
        private static void RefreshFolderThread()
        {
            String strLastRefreshPath = "";
            DateTime refreshBefore = DateTime.MinValue;
            DateTime mountPointRefreshTime = DateTime.MinValue;
            while (!WellaNoSystem.Instance.IsShuttingDown)
            {
                try
                {
                    Boolean refresh = false;
                    List<String> removeList = new List<string>();
                    List<String> updatedFolderList = new List<string>();
                    foreach (var pair in connDictRequest)
                    {

                        // Each entry is polled at most once every 5 s, even though the loop wakes
                        // every 1.5 s.
                        if (DateTime.Now.Subtract(pair.Value.RefreshTime).TotalSeconds > 5)
                        {
                            Boolean bChanged = true;
                            Int64 custId = WellaNoSystem.Instance.Customer.CustomerID;
                            SvcAPIUtil util = new SvcAPIUtil(custId);
                            // bChanged starts as true, but the out argument always overwrites it.
                            util.RefreshListFromServer(pair.Value.ReqResult.ObjValue.ObjPath, false, out bChanged);

                            if (bChanged)
                            {
                                // A change counts as activity, so a folder whose listing keeps
                                // changing is never evicted by the 60 s rule below.
                                pair.Value.ReqTime = DateTime.Now;
                                refresh = true;
                                updatedFolderList.Add(pair.Key);
                            }

                            pair.Value.RefreshTime = DateTime.Now;

                        }

                        // Expired keys are only collected here and are removed after the
                        // enumeration ends.
                        if (DateTime.Now.Subtract(pair.Value.ReqTime).TotalSeconds > 60)

                            removeList.Add(pair.Key);

                        if (WellaNoSystem.Instance.IsShuttingDown)
                            break;
                    }

                    foreach (var key in removeList)
                    {
                        FolderReqInfo info = null;
                        connDictRequest.TryRemove(key, out info);
                    }

                    if (refresh)
                    {
                        RefreshFinderList();
                        if (RefreshFinderHandler != null)
                        {
                            foreach (var path1 in updatedFolderList)
                            {
                                // Keys may contain backslashes; they are turned into slashes
                                // before getLocalFile maps them to a local path.
                                String path2 = path1.Replace("\\", "/");
                                String path = getLocalFile(path2);
                                RefreshFinderHandler.Invoke(path);
                            }
                        }
                        mountPointRefreshTime = DateTime.Now;
                    }

                    Thread.Sleep(1500);


                }
                catch (Exception err)
                {
                    LogUtil.LogError(err);
                }

            }
        }

        private static void RefreshVolumeMountPoints()
        {
            try
            {
                // Every 5 s, lists the container folder's subfolders and reads each one's file
                // list. Only the folder name is logged; the lists are not kept.
                while (!WellaNoSystem.Instance.IsShuttingDown)
                {
                    try
                    {
                        String username = Environment.UserName;
                        long custId = WellaNoSystem.Instance.Customer.CustomerID;
                        string path = String.Format(parentPath, username, custId);
                        if (!Directory.Exists(path))
                        {
                            // continue skips the sleep at the end of the loop, so a missing folder
                            // is retried after a single 5 s wait.
                            Thread.Sleep(5000);
                            continue;
                        }


                        String[] dirs = Directory.GetDirectories(path);

                        foreach (var folder in dirs)
                        {
                            Directory.GetFiles(folder);
                            LogUtil.LogInfo("Refresh folder=" + folder);
                        }

                    }
                    catch (Exception err)
                    {
                        LogUtil.LogError(err);
                    }

                    Thread.Sleep(5000);

                }
            }
            catch (Exception err)
            {
                LogUtil.LogError(err);
            }


        }
        public static void RefreshFinderList()
        {
            try
            {
                // AppleScript text that walks each open Finder window and asks it to update every
                // item, ignoring errors window by window.
                String refreshFinder = @"tell application ""Finder"" 
                            repeat with i from 1 to count of Finder windows
                                tell window i
                                    try
                                        update every item with necessity
                                    end try
                                end tell
                            end repeat
                          end tell";
            }
            catch (Exception err)
            {
                LogUtil.LogError(err);
            }
        }

        static String getCurrentFinderPath()
        {
            try
            {
                String refreshFinder = @"tell application ""Finder""
                        set currentDir to(target of front Finder window) as text
                      end tell";


                String strDir = "";

                // Finder paths use ":" as the separator; this is the prefix up to and including
                // the customer folder.
                String win_prefix_new = "com.WellaNo.WebDAV:Data:Documents:" + WellaNoSystem.Instance.Customer.CustomerID.ToString() + ":";
                if (string.IsNullOrEmpty(strDir)) return string.Empty;

                int newIndex = strDir.IndexOf(win_prefix_new, StringComparison.OrdinalIgnoreCase);
                // The prefix must appear after index 0. The order of the replacements matters: "-"
                // becomes "\" first, then "#WellaNo#" becomes "-", then ":" becomes "\". Example:
                // a remainder "x-y#WellaNo#z:" gives "x\y-z\".
                if (newIndex > 0)
                {
                    strDir = strDir.Substring(newIndex + win_prefix_new.Length);
                    strDir = strDir.Replace("-", "\\");
                    strDir = strDir.Replace("#WellaNo#", "-");
                    strDir = strDir.Replace(":", "\\");
                    return strDir;
                }
            }
            catch (Exception err)
            {
                LogUtil.LogError(err);
            }
            return string.Empty;
        }

        public static String GetAbsPath(String localPath)
        {
            String username = Environment.UserName;
            long custId = WellaNoSystem.Instance.Customer.CustomerID;
            string volumePath = String.Format(parentPath, username, custId);

            // Paths outside the container folder, or equal to it, are returned unchanged.
            if (!localPath.StartsWith(volumePath, StringComparison.OrdinalIgnoreCase) || localPath.Length <= volumePath.Length)
                return localPath;

            String filepath = localPath.Substring(volumePath.Length + 1);

            int index = filepath.IndexOf("/");
            // A path with no "/" after the root folder name is also returned unchanged.
            if (index <= 0) return localPath;

            String rootFolderName = filepath.Substring(0, index);
            String path = filepath.Substring(index);

            // The folder named "Root" maps to the proxy root; any other first folder is decoded
            // into a URL segment. Example: ".../Root/docs/a.txt" becomes ProxyHostURL +
            // "/docs/a.txt", and ".../team-a#WellaNo#b/x.txt" becomes ProxyHostURL +
            // "/team/a-b/x.txt".
            String Root = "Root";

            // This local variable shadows the static domain field; ProxyHostURL still reads the
            // field.
            String domain = "";
            if (String.Compare(Root, rootFolderName, true) != 0)
            {
                domain = rootFolderName;
                domain = domain.Replace("-", "/");
                domain = domain.Replace("#WellaNo#", "-");
                domain = domain.Replace(":", "/");

            }

            filepath = MacOSFSUtility.ProxyHostURL ?? "";

            if (!String.IsNullOrEmpty(domain))
            {
                filepath = filepath + "/" + domain + path;
            }
            else
            {
                filepath = filepath + path;
            }

            return filepath;
        }

        public static String getLocalParentPath()
        {
            String username = Environment.UserName;
            // Returns an empty string when there is no current customer or the folder does not
            // exist.
            if (WellaNoSystem.Instance.Customer == null) return string.Empty;
            long custId = WellaNoSystem.Instance.Customer.CustomerID;
            string path = String.Format(parentPath, username, custId);


            if (!Directory.Exists(path))
                return "";

            return path;
        }
        public static String getLocalFile(String cloudFilePath)
        {
            string path = getLocalParentPath();
            if (!Directory.Exists(path))
                return "";

            string strLocalPath = "";
            String[] folders = Directory.GetDirectories(path);
            if (folders == null && folders.Length == 0)
                return "";

            String child = "";
            foreach (var folder in folders)
            {
                // Only subfolders whose path contains "/-" are considered, and the name from that
                // "-" onward is decoded into a cloud prefix. Example: ".../-share-a" gives
                // "/share/a", so "/share/a/x.txt" maps to ".../-share-a/x.txt". The loop does not
                // stop at a match, so the last matching folder wins.
                int index = folder.IndexOf("/-", StringComparison.OrdinalIgnoreCase);
                if (index > 0)
                {
                    child = folder.Substring(index + 1);
                    child = child.Replace("-", "/");
                    child = child.Replace("#WellaNo#", "-");
                    if (cloudFilePath.StartsWith(child + "/", StringComparison.OrdinalIgnoreCase))
                    {
                        string relativePath = cloudFilePath.Substring(child.Length);
                        if (relativePath.StartsWith("/"))
                        {
                            relativePath = relativePath.Substring(1);
                        }
                        strLocalPath = System.IO.Path.Combine(folder, relativePath);
                    }
                }
            }

            // cloudFilePath is appended as is, so it needs a leading "/" to be separated from
            // "Root".
            if (String.IsNullOrEmpty(strLocalPath))
                strLocalPath = path + "/Root" + cloudFilePath;//Root should be case sensitive

            return strLocalPath;
        }



        public static String GetAutoGenerateTokenFromHostInsteadOfOldToken(String url)
        {
            // Takes characters 16 to 23 of the URL's MD5 hash string, so the same URL always
            // yields the same 12-character token starting with "auto".
            String token = "auto" + StringUtil.GetMd5HashString(url).Substring(16, 8);

            return token;


        }

    }
}
