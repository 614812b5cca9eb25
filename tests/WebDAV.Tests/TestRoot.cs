using System;
using System.IO;
using TALRORO.Common.Util;
using TALRORO.Common.WebDAV;
using Xunit;

// The DB code keeps process-wide connections and flags, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebDAV.Tests
{
    /// <summary>
    /// One temporary cache root for the test process, set through WebDAVCacheDir as the program
    /// sets it. It is also the current folder, so that a local path such as "X:\a.txt" names a file
    /// here on any system.
    /// </summary>
    internal static class TestRoot
    {
        public static readonly string Root = NewFolder();

        static TestRoot()
        {
            WebDAVCacheDir.SetCacheRootPath(Root);
            Directory.SetCurrentDirectory(Root);
        }

        public static void Use()
        {
            WebDAVCacheDir.SetCacheRootPath(Root);
        }

        public static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "WebDAV.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// The settings file the desktop app writes for the signed-in user.
        /// </summary>
        public static void SignIn(string user, long custID)
        {
            string file = Path.Combine(WebDAVCacheDir.GetCacheRootPath(), SSIDManager.WindowSSID + "Settings.bin.ini");
            File.WriteAllText(file, "LoginUserName=" + user + "\nCustomerID=" + custID + "\n");
        }

        /// <summary>
        /// The drive manager's record of drive X: showing the cloud folder cloudPath.
        /// </summary>
        public static void MapDriveX(long custID, string cloudPath)
        {
            string folder = Path.Combine(WebDAVCacheDir.GetCacheRootPath(), "Data");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, custID + "DriveRecord.xml"),
                "<Drives><Drive><DriveLetter>X</DriveLetter><DriveName>Cloud</DriveName><CloudPath>" + cloudPath + "</CloudPath></Drive></Drives>");
        }

        public static string LocalFileOnX(string name)
        {
            string path = "X:\\" + name;
            File.WriteAllText(path, "");
            return path;
        }
    }
}
