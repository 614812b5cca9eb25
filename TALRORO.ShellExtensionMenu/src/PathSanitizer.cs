using System;
using System.Collections.Generic;
using System.IO;
namespace TALRORO
{
    /// <summary>
    /// Path sanitization utilities for Windows shell extension
    /// </summary>
    public static class PathSanitizer
    {
        /// <summary>
        /// Maps characters in Windows path segments to server-compatible equivalents
        /// </summary>
        private static readonly Dictionary<string, string> UploadMappingDict = new Dictionary<string, string>{
            { ":",  "_-ColN" },
            { "*",  "_-StaR" },
            { "\\",  "_-BslA" },
            { "/",  "_-FslA" },
            { "?",  "_-QstN" },
            { "\"", "_-DbqT" },
            { "|",  "_-PipE" },
            { ">",  "_-GteR" },
            { "<",  "_-LesS" }
        };

        public static string SanitizeWindowsPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            // Get the root (drive letter and colon, or UNC root)
            string root = System.IO.Path.GetPathRoot(path) ?? string.Empty;

            // Strip off the root
            string relativePath = path.Substring(root.Length);

            // Split the relative path into segments
            string[] segments = relativePath.Split(new[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);

            // Map each segment using the upload mapping dictionary
            for (int i = 0; i < segments.Length; i++)
            {
                foreach (var kvp in UploadMappingDict)
                {
                    segments[i] = segments[i].Replace(kvp.Key, kvp.Value);
                }
            }

            // Recombine the segments into a relative path
            string sanitizedRelativePath = string.Join(System.IO.Path.DirectorySeparatorChar.ToString(), segments);

            // Combine the root and sanitized relative path
            return System.IO.Path.Combine(root, sanitizedRelativePath);
        }
    }
}
