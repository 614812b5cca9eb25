using System;
using System.Collections.Generic;
using System.IO;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Upload helpers.
    /// </summary>
    public static class APIFileHelper
    {
        // Formats that are compressed already; gzipping them again only costs time.
        private static readonly HashSet<string> compressedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".zip", ".gz", ".tgz", ".bz2", ".xz", ".7z", ".rar", ".cab", ".jar", ".apk",
            ".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic",
            ".mp3", ".aac", ".ogg", ".m4a", ".flac", ".mp4", ".m4v", ".mov", ".avi", ".mkv", ".wmv", ".webm",
            ".docx", ".xlsx", ".pptx", ".odt", ".ods", ".odp", ".pdf"
        };

        public static bool IsCompressable(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }
            return !compressedExtensions.Contains(Path.GetExtension(fileName));
        }
    }
}
