using System.IO;

namespace TALRORO.Common.Util.LongFile
{
    /// <summary>
    /// Folder operations on paths of any length.
    /// </summary>
    public static class LongDirectory
    {
        public static bool Exists(string path)
        {
            return !string.IsNullOrEmpty(path) && Directory.Exists(path);
        }

        public static string[] GetFiles(string path)
        {
            return Directory.GetFiles(path);
        }

        public static string[] GetFiles(string path, string searchPattern)
        {
            return Directory.GetFiles(path, searchPattern);
        }

        public static string[] GetDirectories(string path)
        {
            return Directory.GetDirectories(path);
        }

        public static void Delete(string path)
        {
            Directory.Delete(path);
        }

        public static void Delete(string path, bool recursive)
        {
            Directory.Delete(path, recursive);
        }
    }
}
