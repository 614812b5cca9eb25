using System;
using System.IO;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// The client's data folder (settings, local DB, drive records, cache): set by the program, else
    /// TALRORO_CACHEROOT, else ProgramData\WellaNo\CloudDrive on Windows and
    /// ~/.local/share/WellaNo/CloudDrive elsewhere. It is created on first use.
    /// </summary>
    public static class WebDAVCacheDir
    {
        public const string CacheRootEnvironmentVariable = "TALRORO_CACHEROOT";

        private static string cacheRootPath;

        public static void SetCacheRootPath(string path)
        {
            cacheRootPath = string.IsNullOrEmpty(path) ? null : Path.GetFullPath(path);
        }

        public static string GetCacheRootPath()
        {
            string root = cacheRootPath;
            if (string.IsNullOrEmpty(root))
            {
                root = Environment.GetEnvironmentVariable(CacheRootEnvironmentVariable);
            }
            if (string.IsNullOrEmpty(root))
            {
                Environment.SpecialFolder folder = Environment.OSVersion.Platform == PlatformID.Win32NT
                    ? Environment.SpecialFolder.CommonApplicationData
                    : Environment.SpecialFolder.LocalApplicationData;
                root = Path.Combine(Environment.GetFolderPath(folder), "WellaNo", "CloudDrive");
            }
            Directory.CreateDirectory(root);
            return root;
        }
    }
}
