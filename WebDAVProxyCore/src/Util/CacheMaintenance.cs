using System.IO;
using WebDAVProxyCore.Http;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// Starts the cache clean-up (CacheMaintance) for a customer's cache folder, with the cache size limit of
    /// the Windows user's settings.
    /// </summary>
    public class CacheMaintenance
    {
        private static readonly CacheMaintenance singleton = new CacheMaintenance();

        public static CacheMaintenance Singleton
        {
            get { return singleton; }
        }

        private CacheMaintenance()
        {
        }

        public void BeginMaintenanceEx(string cacheRootFolder, string winSSID, long customerID)
        {
            if (string.IsNullOrEmpty(cacheRootFolder))
            {
                return;
            }
            if (Path.DirectorySeparatorChar != '\\')
            {
                cacheRootFolder = cacheRootFolder.Replace('\\', Path.DirectorySeparatorChar);
            }
            HttpRequest req = new HttpRequest(null);
            req.WindowsSSID = winSSID ?? "";
            req.ReqUserID = customerID;
            CacheMaintance.Singleton.BeginMaintance(cacheRootFolder, req);
        }
    }
}
