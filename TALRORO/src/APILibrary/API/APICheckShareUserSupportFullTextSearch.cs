/*
 * Asks the server whether full-text search is available to the owner of a given path, and passes
 * the answer to the callback as a bool. SendRequestToServer adds the escaped path to the session
 * URL. The base class sends the request and calls GetValueFromServer only when RETURN_STATUS is 0.
 */
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Asks whether the owner of a (shared) path has full-text search (RETURN_ISFULLTEXTINDEXED).
    /// </summary>
    public class APICheckShareUserSupportFullTextSearch : APIBase<bool>
    {
        private string mPath;

        public APICheckShareUserSupportFullTextSearch(string path)
        {
            mPath = path;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_ShareUserFullTextSearchURL, false);
            url += "&path=" + UriUtil.EscapeDataString(mPath);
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
            mapResults.TryGetValue("RETURN_ISFULLTEXTINDEXED", out value);
            // When RETURN_ISFULLTEXTINDEXED is absent, value stays null and StrToBool gets false
            // as its fallback.
            fres.ObjValue = StringUtil.StrToBool(value, false);
        }
    }
}
