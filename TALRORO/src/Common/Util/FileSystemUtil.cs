namespace TALRORO.Common.Util
{
    /// <summary>
    /// Path helpers for cloud paths (backslash separated; "\" is the user's root, "\\" the shared root).
    /// </summary>
    public static class FileSystemUtil
    {
        private static readonly char[] Separators = { '\\', '/' };

        /// <summary>
        /// The folder that holds a path: "\a\b" gives "\a", "\a" gives "\", "\\user\a" gives "\\user".
        /// </summary>
        public static string GetParnetFolderPath(string path)
        {
            if (string.IsNullOrEmpty(path) || path == "\\" || path == "\\\\")
            {
                return path ?? string.Empty;
            }
            string p = path.TrimEnd(Separators);
            int idx = p.LastIndexOfAny(Separators);
            if (idx < 0)
            {
                return string.Empty;
            }
            if (idx == 0)
            {
                return p.Substring(0, 1);
            }
            if (idx == 1 && p.StartsWith("\\\\"))
            {
                return "\\\\";
            }
            return p.Substring(0, idx);
        }

        /// <summary>
        /// The last part of a path.
        /// </summary>
        public static string GetFileNameFromPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            string p = path.TrimEnd(Separators);
            int idx = p.LastIndexOfAny(Separators);
            return idx < 0 ? p : p.Substring(idx + 1);
        }

        /// <summary>
        /// The extension of a file name or path with its dot (".docx"); empty when it has none.
        /// </summary>
        public static string GetFileExtension(string path)
        {
            string name = GetFileNameFromPath(path);
            int idx = name.LastIndexOf('.');
            return idx < 0 ? string.Empty : name.Substring(idx);
        }

        /// <summary>
        /// Whether the file is an Excel workbook (Excel allows shorter paths than other programs).
        /// </summary>
        public static bool IsExcelFormat(string fileName)
        {
            string ext = GetFileExtension(fileName).ToLowerInvariant();
            return ext == ".xls" || ext == ".xlsx" || ext == ".xlsm" || ext == ".xlsb" || ext == ".xlt" || ext == ".xltx" || ext == ".xltm" || ext == ".csv";
        }

        /// <summary>
        /// Deletes a local file, clearing a read-only flag first; a failure is logged, not thrown.
        /// </summary>
        public static void DeleteFile(string path)
        {
            try
            {
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.SetAttributes(path, System.IO.FileAttributes.Normal);
                    System.IO.File.Delete(path);
                }
            }
            catch (System.Exception ex)
            {
                LogUtil.LogError("DeleteFile " + path + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Creates a local folder and any missing parents; a failure is logged, not thrown.
        /// </summary>
        public static void CreateDirectoryRecursively(string path)
        {
            try
            {
                System.IO.Directory.CreateDirectory(path);
            }
            catch (System.Exception ex)
            {
                LogUtil.LogError("CreateDirectoryRecursively " + path + ": " + ex.Message);
            }
        }
    }
}
