using System;
using System.IO;

namespace TALRORO.Common.Util.LongFile
{
    /// <summary>
    /// File operations on paths of any length (System.IO takes long paths on this runtime).
    /// </summary>
    public static class LongFile
    {
        public static bool Exists(string path)
        {
            return !string.IsNullOrEmpty(path) && File.Exists(path);
        }

        public static void Delete(string path)
        {
            if (!Exists(path))
            {
                return;
            }
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }

        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return new FileStream(path, mode, access, share);
        }

        public static FileStream GetFileStream(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return new FileStream(path, mode, access, share);
        }

        public static string GetFullPath(string path)
        {
            return Path.GetFullPath(path);
        }

        /// <summary>
        /// The file's facts; Exists is false (and the rest empty) when there is no such file.
        /// </summary>
        public static CustFileInfo GetInfo(string path)
        {
            if (!Exists(path))
            {
                return new CustFileInfo(false, path, 0, DateTime.MinValue, DateTime.MinValue, FileAttributes.Normal);
            }
            FileInfo fi = new FileInfo(path);
            return new CustFileInfo(true, fi.FullName, fi.Length, fi.LastWriteTime, fi.CreationTime, fi.Attributes);
        }

        public static CustFileInfo GetFileAttributes(string path)
        {
            return GetInfo(path);
        }

        public static void SetLastWriteTimeEx(string path, DateTime time)
        {
            File.SetLastWriteTime(path, time);
        }
    }
}
