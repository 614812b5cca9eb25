/*
 * Turns a folder into a drop box through the session URL with the escaped folderPath, and passes
 * the drop box URL to the callback as a string.
 */
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Makes a folder a drop box (or finds the one it is) and returns its URL (RETURN_DROPBOXURL).
    /// </summary>
    public class APICreateFileDropBox : APIBase<string>
    {
        private string mPath;

        public APICreateFileDropBox(string path)
        {
            mPath = path;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_GetFileDropBoxURL, false);
            url += "&folderPath=" + UriUtil.EscapeDataString(mPath);
            BeginSendRequest(url, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet, null);
        }

        protected override void GetValueFromServer(FuncResult<string> fres)
        {
            base.GetValueFromServer(fres);
            string value;
            mapResults.TryGetValue("RETURN_DROPBOXURL", out value);
            // An answer without RETURN_DROPBOXURL still succeeds and gives an empty string instead
            // of null, so callers need only test for emptiness.
            fres.ObjValue = value ?? string.Empty;
        }
    }
}
