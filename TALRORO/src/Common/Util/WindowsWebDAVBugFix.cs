using System;
using System.IO;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Windows' WebDAV client (the WebClient service) keeps downloaded files in its own cache and serves a
    /// failed or stale copy again; removing the cached copies of a file makes it fetch the file anew.
    /// </summary>
    public static class WindowsWebDAVBugFix
    {
        /// <summary>
        /// The WebClient service's cache folder (the Local Service profile's temporary files).
        /// </summary>
        public static string WebClientCacheFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "ServiceProfiles", "LocalService", "AppData", "Local", "Temp", "TfsStore", "Tfs_DAV");
            }
        }

        /// <summary>
        /// Deletes the WebClient cache files of the file name that were written after now + seconds
        /// (seconds is usually negative: "in the last minute").
        /// </summary>
        public static void ClearWebClientServiceCacheByFullName(string fileName, int seconds)
        {
            try
            {
                string folder = WebClientCacheFolder;
                if (string.IsNullOrEmpty(fileName) || !Directory.Exists(folder))
                {
                    return;
                }
                DateTime since = DateTime.Now.AddSeconds(seconds);
                string ext = Path.GetExtension(fileName);
                foreach (string f in Directory.GetFiles(folder, "*" + ext, SearchOption.AllDirectories))
                {
                    FileInfo fi = new FileInfo(f);
                    if (fi.LastWriteTime >= since)
                    {
                        fi.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError("ClearWebClientServiceCacheByFullName " + fileName + ": " + ex.Message);
            }
        }
    }
}
