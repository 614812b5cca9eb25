/*
 * Fetches extra details for one share, picked by its numeric ID, and hands them to the caller as a
 * ShareListDetail. SendRequestToServer puts the session and the shareID in the URL and sends an
 * empty body. EndRequestToServer runs once the base class has parsed the response into mapResults.
 * It turns the transport result fRet and the RETURN_STATUS key into a new typed result and passes
 * that to ActionCallback when one is set.
 */
using TALRORO.Common;
using TALRORO.Common.APIUtil;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    class APIGetShareMoreInfo:APIBase<ShareListDetail>
    {
        /// <summary>
        /// Share identifier given at construction; it is only read when the request URL is built.
        /// </summary>
        private long _shareID;
        public APIGetShareMoreInfo(long shareID)
        {
            _shareID = shareID;
        }
        public override void SendRequestToServer()
        {
            string url = GetUrlWithSessionID(APIURLsPool.API_GetShareMoreInfoURL, false);
            // The ID is written as a plain decimal number, so it needs no escaping; an ID of 42
            // gives "&shareID=42".
            url += "&shareID=" + _shareID.ToString();
            BeginSendRequest(url, "", null, null, null,"");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<ShareListDetail> aRet = new FuncResult<ShareListDetail>();
            if (fRet.Result)
            { 
                string status="";
                if (mapResults.TryGetValue("RETURN_STATUS", out status))
                {
                    // int.Parse throws if the status text is not an integer. Both results carry
                    // the numeric code, so callers can inspect either one.
                    aRet.status = int.Parse(status);
                    fRet.status = int.Parse(status);
                    // Any nonzero status gets the not-logged-on message, whatever the actual code
                    // is.
                    if (status != "0")
                    {
                        aRet.Result = false;
                        aRet.Description = DictUtil.GetResource("API.NotLogOn");
                        
                    }
                    else
                    {

                        ShareListDetail lShareInfo = new ShareListDetail();
                        // These keys are read with the indexer, so a status-0 response must
                        // contain all four of them or a KeyNotFoundException is thrown.
                        lShareInfo.SharePassword = mapResults["RETURN_SHAREPASSWORD"];                        
                        lShareInfo.toUsers = mapResults["RETURN_USERS"];
                        lShareInfo.ReShare = StringUtil.StrToLong(mapResults["RETURN_RESHARE"],0);
                        lShareInfo.ObjPath = mapResults["RETURN_FOLDERPATH"];
                        aRet.Result = true;
                        aRet.ObjValue = lShareInfo;
                        
                    }
                }
                else
                    {
                        // The response was parsed but had no status key.
                        aRet.Result = false;
                        aRet.Description = DictUtil.GetResource("API.Error");
                    }
            }
            else
            {
                // On transport failure the outcome and its message are copied through unchanged.
                aRet.Result = fRet.Result;
                aRet.Description = fRet.Description;
            }
            // With no callback set, the result is built and then dropped.
            if (this.ActionCallback != null)
            {
                ActionCallback(aRet);
            }

        }
    }
}
