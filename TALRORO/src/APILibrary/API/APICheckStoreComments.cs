using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Asks whether the user should be asked to rate this version in the app store: true until
    /// the comments are done (RETURN_ISDONE, set through APIDoneStoreComments).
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
            string value;
            mapResults.TryGetValue("RETURN_ISDONE", out value);
            fres.ObjValue = !StringUtil.StrToBool(value, false);
        }
    }
}
