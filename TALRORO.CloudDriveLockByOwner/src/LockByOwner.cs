/*
 * Windows shell icon overlay handler, exposed through COM, that marks paths the lock database
 * records as locked by their owner. The shell calls IsMemberOf for each path, which defers to
 * CanShowOverlay for the database lookup and maps the answer to S_OK or S_FALSE. GetOverlayInfo
 * returns the path of an icon file extracted from an embedded resource, and GetPriority returns a
 * fixed priority. RegisterClass and UnregisterClass run during COM registration to add or remove
 * the overlay entry. Exceptions are logged and turned into S_FALSE, false or E_FAIL instead of
 * reaching the shell.
 */
using SEShared;
using System;
using System.Runtime.InteropServices;
using WebDAV;
using WebDAV.SQLiteClient;
namespace TALRORO
{
    [ComVisible(true)]
    [Guid("B4B9C5B6-5C92-4D1B-85E6-2F80B72F6E29")]
    public class LockByOwner : SEShared.IShellIconOverlayIdentifier
    {
        /// <summary>
        /// Leading spaces sort this name ahead of names that begin with letters.
        /// </summary>
        private const string OverlayName = "     aTALRORODriveLockByOwner";

        /// <summary>
        /// Must stay equal to the Guid attribute on the class, since registration pairs this value
        /// with the COM class.
        /// </summary>
        private static readonly Guid Clsid = new Guid("B4B9C5B6-5C92-4D1B-85E6-2F80B72F6E29");
        private const string EmbeddedIconResourceName = "TALRORO.LockByOwner.ico";
        private const string TempIconFileName = "CloudDriveLockByOwner.ico";

        public int IsMemberOf(string pwszPath, uint dwAttrib)
        {
            try
            {
                LogShellWrHelper.shellLogWriter.SaveLog("LockByOwner called, IsMemberOf path=" + pwszPath, true);
                if (this.CanShowOverlay(pwszPath))
                {
                    return (int)TortoiseShellEnum.S_OK;
                }
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("LockByOwner ex: " + ex.Message, true);
            }
            // Reached both when the path has no owner lock and after a logged exception.
            return (int)TortoiseShellEnum.S_FALSE;
        }

        // get the icon
        public int GetOverlayInfo(IntPtr pwszIconFile, int cchMax, out int pIndex, out uint pdwFlags)
        {
            // Out parameters are set before the try, so every return path, including E_FAIL,
            // leaves them assigned.
            pIndex = 0;
            pdwFlags = (uint)TortoiseShellEnum.ISIOI_ICONFILE;

            try
            {
                var tempIconPath = EmbeddedIconResourceHelper.EnsureIconFile(EmbeddedIconResourceName, TempIconFileName, typeof(LockByOwner).Assembly);

                LogShellWrHelper.shellLogWriter.SaveLog($"LockByOwner called, GetOverlayInfo cchMax={cchMax}, TempIconPath={tempIconPath}", true);
                char[] c = tempIconPath.ToCharArray();
                // The buffer needs room for the terminating null, so a 40-character path requires
                // a cchMax of at least 41.
                if (c.Length + 1 > cchMax)
                {
                    return (int)TortoiseShellEnum.E_FAIL;
                }
                for (int i = 0; i < c.Length; i++)
                {
                    // Each char is one UTF-16 code unit and is written two bytes after the
                    // previous one.
                    Marshal.WriteInt16(pwszIconFile, i * 2, c[i]);
                }
                Marshal.WriteInt16(pwszIconFile, c.Length * 2, 0);
                return (int)TortoiseShellEnum.S_OK;
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("LockByOwner overlay icon ex: " + ex.Message, true);
                return (int)TortoiseShellEnum.E_FAIL;
            }
        }

        public int GetPriority(out int pPriority)
        {
            // Shell overlay priorities run from 0 (highest) to 100 (lowest).
            pPriority = 90;
            return (int)TortoiseShellEnum.S_OK;
        }

        private bool CanShowOverlay(string path)
        {
            try
            {
                if(ShellFeatureSupportHelper.IsShellExtensionEnabled() == false)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("LockByOwner does not support icon overlay", true);
                    return false;
                }

                // The database is opened on every call and closed in the finally block, even when
                // GetLockType throws.
                LockCloudFileDB lockCloudFileDB = new LockCloudFileDB();
                lockCloudFileDB.OpenDB();
                try
                {
                    var lockType = lockCloudFileDB.GetLockType(path);

                    // Any other lock type, or no lock at all, falls through to false.
                    if (lockType == LockCloudFileDB.ENUM_LOCK_TYPE.By_OWNER_LOCK)
                    {
                        LogShellWrHelper.shellLogWriter.SaveLogEx("LockByOwner find that \"" + path + "\" is locked by owner.", true, true);
                        return true;
                    }
                }
                finally
                {
                    lockCloudFileDB.CloseDB();
                }
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("LockByOwner ex: " + ex.Message, true);
                return false;
            }

            return false;
        }

        [System.Runtime.InteropServices.ComRegisterFunction]
        public static void RegisterClass(Type t)
        {
            IconOverlayRegistrationHelper.RegisterOverlay(OverlayName, Clsid, "CloudDriveLockByOwner.LockByOwner");
        }

        [System.Runtime.InteropServices.ComUnregisterFunction]
        public static void UnregisterClass(Type t)
        {
            IconOverlayRegistrationHelper.UnregisterOverlay(OverlayName, Clsid);
        }
    }
}
