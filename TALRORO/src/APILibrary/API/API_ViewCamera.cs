/*
 * Builds session URLs for web pages about cameras: the camera list, one camera's online player and
 * the viewer download page. Each method passes its URL through
 * WellaNoSystem.Instance.GetAutoLogonUrl. The request handlers are empty, so nothing is sent.
 */
using TALRORO.APILibrary.MOD;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    public class API_ViewCamera : APIBase<string>
    {
        public override void SendRequestToServer()
        {
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
        }

        /// <summary>
        /// 从服务器获取你登陆用户的 CameraList Page
        /// </summary>
        /// <returns></returns>
        public string GetCameraListUrl()
        {
            // Unlike GetCameraUrl, this page needs no query parameters beyond those from
            // GetBaseUrlWithSessionID.
            string relativeViewerUrl = "/file/CameraFolderList.aspx";
            string url = GetBaseUrlWithSessionID(relativeViewerUrl, false);
            url = WellaNoSystem.Instance.GetAutoLogonUrl(url);

            return url;
        }

        /// <summary>
        /// 从服务器获取你登陆用户的有权限浏览的 cameraName Page
        /// </summary>
        /// <returns></returns>
        public string GetCameraUrl(string cameraName)
        {
            string relativeViewerUrl = "/api/camera/visitonlineplayer.aspx";
            string url = GetBaseUrlWithSessionID(relativeViewerUrl, false);
            // The camera name is escaped before the auto-logon wrapping because it is placed in
            // the query string of the player page.
            url += "&cameraname=" + UriUtil.EscapeDataString(cameraName);

            url = WellaNoSystem.Instance.GetAutoLogonUrl(url);

            return url;
        }

        /// <summary>
        /// 获取 CamerViewer 下载页面
        /// </summary>
        public string GetViewerUrl()
        {
            string relativeViewerUrl = "/cameraftp/software/download.aspx";
            string url = GetBaseUrlWithSessionID(relativeViewerUrl, false);
            url = WellaNoSystem.Instance.GetAutoLogonUrl(url);

            return url;
        }
    }
}
