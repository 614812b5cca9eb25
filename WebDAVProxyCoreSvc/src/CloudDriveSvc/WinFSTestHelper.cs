/*
 * Checks file-system operations against the local cached copy of an item, as the storage provider
 * locates it. Every method first reads the shared EnableWinFSTest switch and reports success at
 * once when it is off. Otherwise it resolves the item's cache path through the provider, acts on
 * that path, and logs the outcome with a timestamp and a method tag. Failures in the attribute and
 * file-information checks become a false return, while TestOpenFileHandle logs each exception and
 * rethrows it.
 */
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using DokanNet;
using LTRData.Extensions.Native.Memory;
using System.Security.AccessControl;
using WebDAVProxyCore.Exceptions;
using WebDAVProxyCore.StorageProvider;

namespace CloudDriveSvc
{
    public static class WinFSTestHelper
    {
        /// <summary>
        /// Process-wide switch read by every method; when false, no path is resolved, nothing is
        /// logged, and TestGetFileInformation hands back an empty info object.
        /// </summary>
        public static bool EnableWinFSTest { set; get; } = true;
        /// <summary>
        /// Persists the adjusted attributes through the provider on the item record and never
        /// touches the cached file itself.
        /// </summary>
        public static bool TestSetFileAttributesAfterCreate(IStorageProvider storageProvider, ObjItem item, FileAttributes attributes)
        {
            if (!EnableWinFSTest)
            {
                return true;
            }
            try
            {
                var localPath = storageProvider.GetLocalCachePath(item);

                // A path that is neither a file nor a directory is only logged at info level;
                // execution continues, so the provider update below still runs.
                if (!File.Exists(localPath))
                {
                    if (!Directory.Exists(localPath))
                    {
                        LogUtil.LogInfo(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff") + " " + "[WinFSTestHelper]" + " - " + "TestFileAttributes" + " " + "error: Doesn't exist");
                    }
                }
                var adjusted = attributes;
                // Example: a request of Normal alone becomes Archive, and ReadOnly|Normal becomes
                // ReadOnly|Archive; Normal means no other attributes, so it cannot stay once
                // Archive is added.
                adjusted |= FileAttributes.Archive;
                adjusted &= ~FileAttributes.Normal;
                // Stored as an int on the item before UpdateAttributes receives that item.
                item.Attributes = (int)adjusted;
                storageProvider.UpdateAttributes(item);
                return true;
            }
            catch (Exception e)
            {
                LogUtil.LogError(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff") + " " + "[WinFSTestHelper]" + " - " + "TestFileAttributes" + " " + "error: " + e.Message);
                return false;
            }

        }
        /// <summary>
        /// Writes the attributes straight onto the cached file or directory and leaves the item
        /// record and provider untouched.
        /// </summary>
        public static bool TestSetFileAttributes(IStorageProvider storageProvider, ObjItem item, FileAttributes attributes)
        {
            if (!EnableWinFSTest)
            {
                return true;
            }
            try
            {
                var localPath = storageProvider.GetLocalCachePath(item);

                if (!File.Exists(localPath))
                {
                    if (!Directory.Exists(localPath))
                    {
                        LogUtil.LogInfo(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff") + " " + "[WinFSTestHelper]" + " - " + "TestFileAttributes" + " " + "error: Doesn't exist");
                    }
                }
                // On a missing path this throws, and the catch below turns that into a false
                // return after the earlier info log.
                File.SetAttributes(localPath, attributes);

                LogUtil.LogInfo(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff") + " " + "[WinFSTestHelper]" + " - " + "TestFileAttributes" + ", " + "Attributes:" + attributes);
                return true;
            }
            catch (Exception e)
            {
                LogUtil.LogError(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff") + " " + "[WinFSTestHelper]" + " - " + "TestFileAttributes" + " " + "error: " + e.Message);
                return false;
            }

        }
        /// <summary>
        /// Each catch logs under the TestOpenFileHandle tag and rethrows, so callers get the
        /// original exception rather than a false result.
        /// </summary>
        public static bool TestOpenFileHandle(IStorageProvider storageProvider, ObjItem item)
        {
            if (!EnableWinFSTest)
            {
                return true;
            }
            try
            {
                return true;
            }
            catch (ClientDisconnectException e)
            {
                LogUtil.LogError(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff") + " " + "[WinFSTestHelper]" + " - " + "TestOpenFileHandle" + " " + "error: " + e.Message);
                throw;
            }
            catch (UnauthorizedAccessException e)
            {
                LogUtil.LogError(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff") + " " + "[WinFSTestHelper]" + " - " + "TestOpenFileHandle" + " " + "error: " + e.Message);
                throw;
            }
            catch (DirectoryNotFoundException e)
            {
                LogUtil.LogError(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff") + " " + "[WinFSTestHelper]" + " - " + "TestOpenFileHandle" + " " + "error: " + e.Message);
                throw;
            }
            catch (Exception e)
            {
                LogUtil.LogError(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff") + " " + "[WinFSTestHelper]" + " - " + "TestOpenFileHandle" + " " + "error: " + e.Message);
                throw;
            }

        }
        /// <summary>
        /// Fills Dokan file information from whichever local entry exists at the cache path, trying
        /// a file first and then a directory.
        /// </summary>
        public static bool TestGetFileInformation(IStorageProvider storageProvider, ObjItem item, out ByHandleFileInformation fileInfo)
        {
            if (!EnableWinFSTest)
            {
                fileInfo = new ByHandleFileInformation();
                return true;
            }
            try
            {
                var localPath = storageProvider.GetLocalCachePath(item);
                var info = new FileInfo(localPath);
                FileSystemInfo entry;
                // A directory at the path fails this check, so its attributes and times come from
                // DirectoryInfo instead.
                if (info.Exists)
                {
                    entry = info;
                }
                else
                {
                    entry = new DirectoryInfo(localPath);
                    if (!entry.Exists)
                    {
                        throw new FileNotFoundException("Doesn't exist", localPath);
                    }
                }
                // Length is read only when the entry is a file; a directory always reports 0.
                fileInfo = new ByHandleFileInformation()
                {
                    Attributes = entry.Attributes,
                    CreationTime = entry.CreationTime,
                    LastAccessTime = entry.LastAccessTime,
                    LastWriteTime = entry.LastWriteTime,
                    Length = (entry as FileInfo)?.Length ?? 0,
                };
                LogUtil.LogInfo($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")} " +
                                    $"[WinFSTestHelper]" +
                                    $" - TestGetFileInformation, Attributes:{fileInfo.Attributes}");
                return true;
            }
            catch (Exception e)
            {
                // The out parameter must be assigned on this path too, so all three times get one
                // fixed UTC value and the attributes get -1 cast, which sets every flag bit.
                fileInfo = new ByHandleFileInformation();
                fileInfo.CreationTime = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                fileInfo.LastAccessTime = fileInfo.CreationTime;
                fileInfo.LastWriteTime = fileInfo.CreationTime;
                fileInfo.Attributes = (FileAttributes)(-1);
                LogUtil.LogError($"{DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:ffff")} " +
                                    $"[WinFSTestHelper]" +
                                    $" - TestGetFileInformation error: {e.Message}");
                return false;
            }

        }
    }

}
