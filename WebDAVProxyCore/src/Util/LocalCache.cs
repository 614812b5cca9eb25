/*
 * Maps cloud paths onto a per-customer folder tree under the request cache root. The constructor
 * creates LocalCache/<customer ID> and its two top-level folders, My Storage and WellaNoShare, if
 * they are missing, and keeps that folder as the base. GetRelativeLocalPath then picks one of
 * those folder names from the path's leading slashes and combines the result with the base.
 */
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WellaNo.SyncEngine;
using System;
using System.Collections.Concurrent;
using System.IO;
using WebDAVProxyCore.APISvc.API;
using WebDAVProxyCore.APISvc.WP.DataContract;
using WebDAVProxyCore.Client;
using WebDAVProxyCore.CommandHandler.Entity;
using WebDAVProxyCore.Data;
using WebDAVProxyCore.Server;
using WebDAVProxyCore.Service;
using WebDAVProxyCore.StorageProvider;
using WebDAVProxyCore.Util;
using FSUtil = WebDAVProxyCore.Util.FSUtil;

namespace WebDAVProxyCore.Util
{
    public class LocalCache
    {

        string BaseCachePath;

        public LocalCache()
        {

            string cachePath = Path.Combine(ReqCache.GetCacheRootFolder(), "LocalCache"); ;

            if (!Directory.Exists(cachePath))
                Directory.CreateDirectory(cachePath);

            // Each customer gets a separate subfolder, named by the customer ID of the current
            // system instance.
            this.BaseCachePath = Path.Combine(cachePath, WellaNoSystem.Instance?.Customer?.CustomerID.ToString());

            if (!Directory.Exists(BaseCachePath))
                Directory.CreateDirectory(BaseCachePath);

            CreateRootAndShareFolder();
        }

        public string GetRelativeLocalPath(string cloudPath)
        {
            // The double-slash test has to run first, because a path starting with "//" also
            // starts with "/". Both branches strip only the first character. Example:
            // "/docs/a.txt" becomes "My Storage/docs/a.txt" under the base folder. A path with no
            // leading slash is combined unchanged.
            if (cloudPath.StartsWith("//", StringComparison.OrdinalIgnoreCase))
            {
                cloudPath = "WellaNoShare/" + cloudPath.Substring(1, cloudPath.Length - 1);
            }
            else if (cloudPath.StartsWith("/", StringComparison.OrdinalIgnoreCase))
            {
                cloudPath = "My Storage/" + cloudPath.Substring(1, cloudPath.Length - 1);
            }

            string relativeLocalPath = Path.Combine(BaseCachePath, cloudPath);

            return relativeLocalPath;
        }

        private void CreateRootAndShareFolder()
        {
            string path1 = Path.Combine(BaseCachePath, "My Storage");
            string path2 = Path.Combine(BaseCachePath, "WellaNoShare");

            if (!Directory.Exists(path1))
                Directory.CreateDirectory(path1);

            if (!Directory.Exists(path2))
                Directory.CreateDirectory(path2);
        }
    }
}
