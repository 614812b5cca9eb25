using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// Path, date and text helpers of the WebDAV service. Cloud paths use '/' (shares start with "//");
    /// local paths use the machine's separator; helpers that take both accept '/' and '\'.
    /// </summary>
    public static class Utility
    {
        private static readonly char[] Separators = new char[] { '/', '\\' };

        private static readonly HashSet<string> OfficeExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".doc", ".docx", ".docm", ".dot", ".dotx", ".dotm", ".rtf",
            ".xls", ".xlsx", ".xlsm", ".xlsb", ".xlt", ".xltx", ".xltm", ".csv",
            ".ppt", ".pptx", ".pptm", ".pot", ".potx", ".pps", ".ppsx",
            ".vsd", ".vsdx", ".mpp", ".pub", ".one",
        };

        /// <summary>
        /// Files opened for editing by programs that lock them (Office, CAD, Adobe): these get WebDAV locks
        /// and the LastModified conflict check.
        /// </summary>
        private static readonly HashSet<string> LockableExtensions = new HashSet<string>(OfficeExtensions, StringComparer.OrdinalIgnoreCase)
        {
            ".dwg", ".dxf", ".dwt", ".3dm", ".ai", ".psd", ".indd", ".pdf",
        };

        private static readonly HashSet<string> SystemFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "desktop.ini", "thumbs.db", ".DS_Store", "folder.jpg", "autorun.inf",
        };

        /// <summary>
        /// HTTP date (RFC 1123) of a local time.
        /// </summary>
        public static string GetGMTDateString(DateTime dt)
        {
            return dt.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// ISO 8601 UTC time of a local time (WebDAV creationdate).
        /// </summary>
        public static string GetUTCDateString(DateTime dt)
        {
            return dt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        public static string GetGUIDString()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// True when both times name the same second (HTTP dates carry no fractions).
        /// </summary>
        public static bool CompareWith(DateTime dt1, DateTime dt2)
        {
            return CompareTimeIgnoreMilliseconds(dt1, dt2) == 0;
        }

        public static int CompareTimeIgnoreMilliseconds(DateTime dt1, DateTime dt2)
        {
            DateTime a = dt1.Kind == DateTimeKind.Utc ? dt1.ToLocalTime() : dt1;
            DateTime b = dt2.Kind == DateTimeKind.Utc ? dt2.ToLocalTime() : dt2;
            long s1 = a.Ticks / TimeSpan.TicksPerSecond;
            long s2 = b.Ticks / TimeSpan.TicksPerSecond;
            return s1.CompareTo(s2);
        }

        public static void DeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogError("[Utility] - DeleteFile " + path + ": " + ex.Message);
            }
        }

        /// <summary>
        /// "/a/b" gives "/a", "/a" gives "/"; the separator of the path is kept.
        /// </summary>
        public static string GetParentPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "/";
            }
            string p = path.TrimEnd(Separators);
            if (p.Length == 0)
            {
                return path;
            }
            int idx = p.LastIndexOfAny(Separators);
            if (idx < 0)
            {
                return "/";
            }
            string parent = p.Substring(0, idx);
            if (parent.Trim(Separators).Length == 0)
            {
                return p.Substring(0, idx + 1);
            }
            return parent;
        }

        /// <summary>
        /// Parent of a path without a trailing separator; "\\" and "/" roots stay as they are.
        /// </summary>
        public static string GetParentPathNormalized(string path)
        {
            return GetParentPath(path);
        }

        public static string GetLocalParentPath(string path)
        {
            string parent = Path.GetDirectoryName(path);
            return string.IsNullOrEmpty(parent) ? path : parent;
        }

        public static string GetThisName(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "";
            }
            string p = path.TrimEnd(Separators);
            int idx = p.LastIndexOfAny(Separators);
            return idx < 0 ? p : p.Substring(idx + 1);
        }

        /// <summary>
        /// Joins a folder and a name. Cloud paths (starting with '/') are joined with '/', local ones with
        /// the machine's separator.
        /// </summary>
        public static string CombinePath(string path1, string path2)
        {
            if (string.IsNullOrEmpty(path1))
            {
                return path2;
            }
            if (string.IsNullOrEmpty(path2))
            {
                return path1;
            }
            if (path1.StartsWith("/"))
            {
                return path1.TrimEnd('/') + "/" + path2.TrimStart(Separators);
            }
            return Path.Combine(path1, path2.TrimStart(Separators));
        }

        /// <summary>
        /// The part of path after prefix (case-insensitive); the path itself when it does not start with it.
        /// </summary>
        public static string SubPath(string path, string prefix)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(prefix))
            {
                return path;
            }
            if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return path.Substring(prefix.Length);
            }
            return path;
        }

        public static string RemovePathBackslashAtBegin(string path)
        {
            return path == null ? null : path.TrimStart(Separators);
        }

        public static string RemovePathBackslashAtEnd(string path)
        {
            return path == null ? null : path.TrimEnd(Separators);
        }

        /// <summary>
        /// A path under the "\WellaNoShare" folder (how shares appear in a drive) as the short share path
        /// "\\owner\share\..."; other paths are returned as they are.
        /// </summary>
        public static string ConvertWellaNoSharePathToShortPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }
            const string shareFolder = "WellaNoShare";
            string p = path.TrimStart(Separators);
            if (p.StartsWith(shareFolder, StringComparison.OrdinalIgnoreCase)
                && (p.Length == shareFolder.Length || p[shareFolder.Length] == '\\' || p[shareFolder.Length] == '/'))
            {
                char sep = path.IndexOf('/') >= 0 && path.IndexOf('\\') < 0 ? '/' : '\\';
                return new string(sep, 2) + p.Substring(shareFolder.Length).TrimStart(Separators);
            }
            return path;
        }

        public static bool IsOfficeFile(string fileName)
        {
            return OfficeExtensions.Contains(Path.GetExtension(fileName ?? ""));
        }

        /// <summary>
        /// Whether files with this extension (".docx") get WebDAV locks and the LastModified conflict check.
        /// </summary>
        public static bool AllowToLockFile(string extension, ConstructDataSet dataSet)
        {
            if (string.IsNullOrEmpty(extension))
            {
                return false;
            }
            if (!extension.StartsWith("."))
            {
                extension = "." + extension;
            }
            return LockableExtensions.Contains(extension);
        }

        /// <summary>
        /// Percent-encodes each segment of a path or of the path part of an absolute URL.
        /// </summary>
        public static string EncodingURLPath(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return url;
            }
            string prefix = "";
            string path = url;
            int scheme = url.IndexOf("://", StringComparison.Ordinal);
            if (scheme > 0)
            {
                int slash = url.IndexOf('/', scheme + 3);
                if (slash < 0)
                {
                    return url;
                }
                prefix = url.Substring(0, slash);
                path = url.Substring(slash);
            }
            string[] parts = path.Split('/');
            StringBuilder sb = new StringBuilder(prefix);
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append('/');
                }
                sb.Append(Uri.EscapeDataString(parts[i]));
            }
            return sb.ToString();
        }

        public static string EncodingXMLContent(string content)
        {
            return content == null ? "" : SecurityElement.Escape(content);
        }

        /// <summary>
        /// Files Explorer and Finder create for themselves (desktop.ini, Thumbs.db, .DS_Store, "._" files).
        /// </summary>
        public static bool IsSystemFile(string path)
        {
            string name = GetThisName(path);
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            return SystemFileNames.Contains(name) || name.StartsWith("._", StringComparison.Ordinal);
        }
    }
}
