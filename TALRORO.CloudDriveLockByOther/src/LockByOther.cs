/*
 * Windows shell icon overlay handler that marks paths the lock database records as locked by
 * another user. For each path, Explorer calls IsMemberOf. That calls CanShowOverlay, which checks
 * that the shell extension is enabled, opens LockCloudFileDB, reads the path's lock type and
 * closes the database again. GetOverlayInfo extracts the embedded icon to a file and copies that
 * file's path into the shell's buffer. The COM register and unregister hooks add and remove the
 * overlay entry, and a module initializer supplies a default software name.
 */
using System;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using SEShared;
using WebDAV.SQLiteClient;

namespace TALRORO
{
    internal static class ProxyModeBootstrap
    {
        [ModuleInitializer]
        internal static void Init()
        {
            // The default is applied only when no name has been assigned, so a value set elsewhere
            // is kept.
            if (string.IsNullOrEmpty(TALRORO.Common.Util.ProxyModeHelper.SoftwareName))
            {
                TALRORO.Common.Util.ProxyModeHelper.SoftwareName = "WellaNoCloudDrive";
            }
        }
    }

    [ComVisible(true)]
    [Guid("0D5E8F2A-8C3E-47B6-AC83-B3B1E94B8D5F")]
    public class LockByOther : IShellIconOverlayIdentifier
    {
        /// <summary>
        /// The leading spaces make this name sort early among overlay identifiers, because Explorer
        /// loads only the first few in name order.
        /// </summary>
        private const string OverlayName = "     aTALRORODriveLockByOther";
        private const string EmbeddedIconResourceName = "TALRORO.LockByOther.ico";
        private const string TempIconFileName = "CloudDriveLockByOther.ico";
        private static readonly Guid Clsid = new Guid("0D5E8F2A-8C3E-47B6-AC83-B3B1E94B8D5F");

        /// <summary>
        /// Returning S_OK draws the overlay on the path and S_FALSE leaves it off. Exceptions are
        /// logged and turned into S_FALSE, so Explorer never sees a failure code here.
        /// </summary>
        public int IsMemberOf(string pwszPath, uint dwAttrib)
        {
            try
            {
                if (this.CanShowOverlay(pwszPath))
                {
                    return (int)TortoiseShellEnum.S_OK;
                }
                else
                {
                    return (int)TortoiseShellEnum.S_FALSE;
                }
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("LockByOther ex: " + ex.Message, true);
                return (int)TortoiseShellEnum.S_FALSE;
            }
        }

        public int GetOverlayInfo(IntPtr pwszIconFile, int cchMax, out int pIndex, out uint pdwFlags)
        {
            pIndex = 0;
            pdwFlags = (uint)TortoiseShellEnum.ISIOI_ICONFILE;

            try
            {
                string iconPath = EmbeddedIconResourceHelper.EnsureIconFile(EmbeddedIconResourceName, TempIconFileName, typeof(LockByOther).Assembly);
                char[] chars = iconPath.ToCharArray();
                // cchMax counts characters including the terminating null, so a 40-character path
                // needs cchMax of at least 41.
                if (chars.Length + 1 > cchMax)
                {
                    return (int)TortoiseShellEnum.E_FAIL;
                }

                for (int i = 0; i < chars.Length; i++)
                {
                    // Each char is one UTF-16 code unit written as 2 bytes, so character i lands
                    // at byte offset i*2.
                    Marshal.WriteInt16(pwszIconFile, i * 2, chars[i]);
                }
                // Writes the null terminator just after the last character.
                Marshal.WriteInt16(pwszIconFile, chars.Length * 2, 0);

                return (int)TortoiseShellEnum.S_OK;
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("LockByOther overlay icon ex: " + ex.Message, true);
                return (int)TortoiseShellEnum.E_FAIL;
            }
        }

        public int GetPriority(out int pPriority)
        {
            // Shell overlay priorities run from 0 (highest) to 100, so 90 lets most other overlays
            // take precedence.
            pPriority = 90;
            return (int)TortoiseShellEnum.S_OK;
        }

        private bool CanShowOverlay(string path)
        {
            try
            {
                if (!ShellFeatureSupportHelper.IsShellExtensionEnabled())
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("LockByOther does not support icon overlay", true);
                    return false;
                }

                LockCloudFileDB lockCloudFileDB = new LockCloudFileDB();
                lockCloudFileDB.OpenDB();
                LockCloudFileDB.ENUM_LOCK_TYPE lockType;
                try
                {
                    lockType = lockCloudFileDB.GetLockType(path);
                }
                finally
                {
                    // The database is closed even if GetLockType throws; the outer catch then logs
                    // the error and returns false.
                    lockCloudFileDB.CloseDB();
                }

                // Only show for lockedByOther
                if (lockType == LockCloudFileDB.ENUM_LOCK_TYPE.lockedByOther)
                {
                    LogShellWrHelper.shellLogWriter.SaveLogEx($"LockByOther find that \"{path}\" is locked by other", true, true);
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("LockByOther ex: " + ex.Message, true);
                return false;
            }

            return false;
        }

        [ComRegisterFunction]
        public static void RegisterClass(Type t)
        {
           IconOverlayRegistrationHelper.RegisterOverlay(OverlayName, Clsid, "CloudDriveLockByOther.LockByOther");
        }

        [ComUnregisterFunction]
        public static void UnregisterClass(Type t)
        {
            IconOverlayRegistrationHelper.UnregisterOverlay(OverlayName, Clsid);
        }
    }
}
