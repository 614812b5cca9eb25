/*
 * Asks, without a session, whether a client name and version may still be used; the URL carries
 * the XOS and XDotNetVersion client info. Only RETURN_STATUS matters here: endRequestToServer
 * turns a nonzero status into a failed result with the server's description.
 */
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Asks whether the given client version is still accepted; RETURN_STATUS 0 means it is,
    /// otherwise RETURN_STATUSDESCR tells why not.
    /// </summary>
    public class APICheckVersion : APIBase<bool>
    {
        private string mName;
        private string mVersion;

        public APICheckVersion(string name, string version)
        {
            mName = name;
            mVersion = version;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrl(APIURLsPool.API_CheckVersion, true);
            url += string.Format("&name={0}&version={1}", UriUtil.EscapeDataString(mName, mVersion));
            BeginSendRequest(url, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet, null);
        }

        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);
            // This runs only after a status of 0, so the value is always true; a refused version
            // comes back as Result false, not as ObjValue false.
            fres.ObjValue = true;
        }
    }
}
