/*
 * Gets the public link of a path and returns it as a ShareListDetail. The request carries only the
 * session and the escaped path. After a RETURN_STATUS 0 answer, GetValueFromServer copies the
 * status, its description, the share ID and the publish URL into the detail, and keeps the
 * requested path as ObjPath.
 */
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Creates (or finds) the public link of a file or folder: RETURN_SHAREID and RETURN_PUBLISHURL,
    /// the keys of the publish page (APIGetPublishUrl).
    /// </summary>
    public class APICreateALink : APIBase<ShareListDetail>
    {
        private string mPath;

        public APICreateALink(string path)
        {
            mPath = path;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_GetALinkURL, false);
            url += "&path=" + UriUtil.EscapeDataString(mPath);
            BeginSendRequest(url, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet, null);
        }

        protected override void GetValueFromServer(FuncResult<ShareListDetail> fres)
        {
            base.GetValueFromServer(fres);
            string value;
            ShareListDetail link = new ShareListDetail();
            link.ObjPath = mPath;
            // The indexer cannot throw here, because this method runs only after
            // endRequestToServer has found RETURN_STATUS equal to "0"; Status is therefore always
            // "0".
            link.Status = mapResults["RETURN_STATUS"];
            // Each optional key is copied only when it is present, so an absent key leaves that
            // field as ShareListDetail starts it.
            if (mapResults.TryGetValue("RETURN_STATUSDESCR", out value))
            {
                link.StatusDescr = value;
            }
            if (mapResults.TryGetValue("RETURN_SHAREID", out value))
            {
                link.ShareID = StringUtil.StrToLong(value, 0);
            }
            if (mapResults.TryGetValue("RETURN_PUBLISHURL", out value))
            {
                link.ShareURL = value;
            }
            fres.ObjValue = link;
        }
    }
}
