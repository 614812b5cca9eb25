/*
 * Builds a link to the secure password update page by passing the session URL through
 * WellaNoSystem.Instance.GetAutoLogonUrl before returning it. The sending and completion handlers
 * are empty, so no request is made here.
 */
using TALRORO.APILibrary.MOD;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    public class API_SecurePassword : APIBase<string>
    {
        public override void SendRequestToServer()
        {
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
        }

        public string GetSecurePasswordUrl()
        {
            string relativeViewerUrl = "/secure/UpdateSecurePassword.aspx";
            string url = GetBaseUrlWithSessionID(relativeViewerUrl, false);
            url = WellaNoSystem.Instance.GetAutoLogonUrl(url);

            return url;
        }
    }
}
