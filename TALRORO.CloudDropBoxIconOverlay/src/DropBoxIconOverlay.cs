/*
 * Acts as a COM icon overlay handler that Windows Explorer loads to mark some paths with an icon.
 * The register and unregister functions add or remove the overlay under its padded name and class
 * ID. For each path, Explorer calls IsMemberOf, which relies on CanShowOverlay: it checks that the
 * shell extension is enabled, then opens a database, asks whether the path is a DropBox folder,
 * and closes it again. GetOverlayInfo writes an embedded icon out to a temp file and copies that
 * file's path into Explorer's buffer.
 */
using System;
using System.Runtime.InteropServices;
using SEShared;
using WebDAV.SQLiteClient;


namespace TALRORO
{
    internal static class ProxyModeBootstrap
    {
        /// <summary>
        /// Runs once when the module loads, before other code in it. It only fills in the name when
        /// it is still empty, so a value set earlier is kept.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            if (string.IsNullOrEmpty(TALRORO.Common.Util.ProxyModeHelper.SoftwareName))
                TALRORO.Common.Util.ProxyModeHelper.SoftwareName = "WellaNoCloudDrive";
        }
    }

    /// <summary>
    /// This class implements the IShellIconOverlayIdentifier interface, which makes an icon overlay handler play well with Windows Explorer.
    /// </summary>
    [Guid("955AA2B4-74DA-47F7-9503-77B5B1F2717B")]
    [ComVisible(true)]
    public class DropBoxIconOverlay : IShellIconOverlayIdentifier
    {
        #region Class
        private static readonly Guid Clsid = new Guid("955AA2B4-74DA-47F7-9503-77B5B1F2717B");
        private const string OverlayName = "     aTALRORODriveDropBox"; //This lists the overlay users have enabled, we need to create a blank spot for our overlay to goto the first place
        private const string EmbeddedIconResourceName = "TALRORO.Dropbox.ico";
        private const string TempIconFileName = "CloudDropBoxIconOverlay.ico";
        private const int E_FAIL = unchecked((int)0x80004005);

        [ComRegisterFunction]
        public static void RegisterClass(Type t)
        {
            IconOverlayRegistrationHelper.RegisterOverlay(OverlayName, Clsid, "CloudDropBoxIconOverlay.DropBoxIconOverlay");
        }

        [ComUnregisterFunction]
        public static void UnregisterClass(Type t)
        {
            IconOverlayRegistrationHelper.UnregisterOverlay(OverlayName, Clsid);
        }
        #endregion

        public int IsMemberOf(string pwszPath, uint dwAttrib)
        {
            try
            {
                // The shell reads S_OK (0) as "draw the overlay" and S_FALSE (1) as "don't", so
                // any failure hides the overlay.
                if (CanShowOverlay(pwszPath))
                    return 0;//ok
                else
                    return 1;//false
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("DropBoxIconOverlay ex:" + ex.Message + ", path=" + pwszPath, true);
                return 1;//false
            }
        }

        public int GetOverlayInfo(IntPtr pwszIconFile, int cchMax, out int pIndex, out uint pdwFlags)
        {
            // The out values are set before the try block so they are defined even on the E_FAIL
            // returns.
            pIndex = 0;
            pdwFlags = (uint)ISIOI.ISIOI_ICONFILE;
            try
            {
                string iconFile = EmbeddedIconResourceHelper.EnsureIconFile(
                    EmbeddedIconResourceName,
                    TempIconFileName,
                    typeof(DropBoxIconOverlay).Assembly);

                char[] destination = iconFile.ToCharArray();
                // cchMax counts UTF-16 chars and must include the terminator. For example, a
                // 40-char path needs cchMax of at least 41.
                if (destination.Length + 1 > cchMax)
                    return E_FAIL;

                for (int i = 0; i < destination.Length; i++)
                {
                    // Each char takes two bytes, so the char at index i goes to byte offset i*2.
                    Marshal.WriteInt16(pwszIconFile, i * 2, destination[i]);
                }

                // Null terminator that Explorer needs to find where the path ends.
                Marshal.WriteInt16(pwszIconFile, destination.Length * 2, 0);
                return HRESULT.S_OK;
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("DropBoxIconOverlay overlay icon ex:" + ex.Message, true);
                return E_FAIL;
            }
        }

        public int GetPriority(out int pPriority)
        {
            pPriority = 90;//set priority to less prior than Zero (the default)

            return HRESULT.S_OK;
        }

        private bool CanShowOverlay(string path)
        {
            try
            {
                // When the extension is disabled, this returns before any database work.
                if (!ShellFeatureSupportHelper.IsShellExtensionEnabled())
                    return false;
                DropBoxContentMenuDB shellDB = new DropBoxContentMenuDB();
                shellDB.OpenDB();

                bool dropBoxOverlayFlag;
                try
                {
                    dropBoxOverlayFlag = shellDB.IsDropBoxFolder(path);
                }
                finally
                {
                    // The database is closed even if the query throws; that exception then reaches
                    // the outer catch, which returns false.
                    shellDB.CloseDB();
                }

                if (dropBoxOverlayFlag)
                {
                    LogShellWrHelper.shellLogWriter.SaveLogEx("DropBoxIconOverlay find " + path + " is dropbox.", false, true);
                }

                return dropBoxOverlayFlag;
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("DropBoxIconOverlay ex:" + ex.Message + ", path=" + path, true);
                return false;
            }
        }
    }
}
