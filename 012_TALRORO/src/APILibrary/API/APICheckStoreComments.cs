using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Asks whether the user should be asked to rate this version in the app store
    /// (RETURN_STATUS 0: ask).
    /// </summary>
    public class APICheckStoreComments : APIBase<bool>
    {
        private string mVersion;

        public APICheckStoreComments(string version)
        {
            mVersion = version;
        }

        public override void SendRequestToServer()
        {
            string url = GetUrlWithSessionID(APIURLsPool.API_CheckStoreComments, false);
            url += "&version=" + UriUtil.EscapeDataString(mVersion);
            BeginSendRequest(url, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet, null);
        }

        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);
            fres.ObjValue = true;
        }
    }
}
