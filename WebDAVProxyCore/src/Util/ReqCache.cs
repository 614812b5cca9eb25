using System;
using System.IO;
using TALRORO.Common.Util;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// The local cache folder of the service, and a cache file that a response can be copied into.
    /// </summary>
    public class ReqCache
    {
        private readonly string cacheFilePath;
        private FileStream stream;

        public ReqCache(string cacheFilePath)
        {
            this.cacheFilePath = cacheFilePath;
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (stream == null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cacheFilePath));
                stream = new FileStream(cacheFilePath, FileMode.Create, FileAccess.Write, FileShare.Read);
            }
            stream.Write(buffer, offset, count);
        }

        public void Close()
        {
            stream?.Dispose();
            stream = null;
        }

        public static string GetCacheRootFolder()
        {
            return WebDAVCacheDir.GetCacheRootPath();
        }

        /// <summary>
        /// The "cachepathroot" setting of the user, else the service's cache folder.
        /// </summary>
        public static string GetCacheRootFolderWithConfig(ConstructDataSet dataSet)
        {
            string root = dataSet?.configHelper?.GetValue("cachepathroot");
            return string.IsNullOrEmpty(root) ? GetCacheRootFolder() : root;
        }

        /// <summary>
        /// Makes sure the cache folder exists and can be written, recreating it when a probe write fails.
        /// </summary>
        public static void TrytoFixCacheFolder()
        {
            string root = GetCacheRootFolder();
            try
            {
                Directory.CreateDirectory(root);
                string probe = Path.Combine(root, "probe_" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probe, "");
                File.Delete(probe);
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[ReqCache] - TrytoFixCacheFolder " + root + ": " + ex.Message);
                try
                {
                    if (File.Exists(root))
                    {
                        File.Delete(root);
                    }
                    Directory.CreateDirectory(root);
                }
                catch (Exception ex2)
                {
                    LogUtil.LogError("[ReqCache] - TrytoFixCacheFolder " + root + ": " + ex2.Message);
                }
            }
        }
    }
}
