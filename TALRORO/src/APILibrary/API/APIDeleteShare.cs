/*
 * Deletes a share by ID. The numeric ID is appended to the session URL from GetUrlWithSessionID,
 * and the reply's RETURN_STATUS is mapped to a FuncResult<DeleteShare> that is passed to
 * ActionCallback.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    internal class APIDeleteShare : APIBase<DeleteShare>
    {
        private long mshareID;

        public APIDeleteShare(long shareID)
        {
            this.mshareID = shareID;
        }

        public override void SendRequestToServer()
        {
            string requestUrlString = this.GetUrlWithSessionID(APIURLsPool.API_GetDeleteShare, false);
            string shareId = this.mshareID.ToString();
            // The ID comes from long.ToString, so it is digits with an optional leading minus sign
            // and is appended without escaping.
            requestUrlString = requestUrlString + "&ShareID=" + shareId;
            this.BeginSendRequest(requestUrlString, "", null, null, null, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<DeleteShare> fres = new FuncResult<DeleteShare>();
            if (fRet.Result)
            {
                string ret = "";
                if (this.mapResults.TryGetValue("RETURN_STATUS", out ret))
                {
                    fres.status = int.Parse(ret);
                    fRet.status = int.Parse(ret);
                    // Only codes 1, 2 and 3 count as failures, and codes 2 and 3 use fixed English
                    // text instead of resource strings.
                    if (ret == "1")
                    {
                        fres.Result = false;
                        fres.Description = DictUtil.GetResource("API.NotLogOn");
                    }
                    else if (ret == "2")
                    {
                        fres.Result = false;
                        fres.Description = "Failed to delete.";
                    }
                    else if (ret == "3")
                    {
                        fres.Result = false;
                        fres.Description = "ShareID is invalid.";
                    }
                    else
                    {
                        // Any other status, 0 or not, counts as success; for example, status 9
                        // gives Result true with a newly created DeleteShare as the value.
                        DeleteShare value = new DeleteShare();
                        fres.Result = true;
                        fres.ObjValue = value;
                    }
                }
                else
                {
                    // A reply with no RETURN_STATUS is a generic error here, whereas a failed
                    // transport keeps its own description below.
                    fres.Result = false;
                    fres.Description = DictUtil.GetResource("API.Error");
                }
            }
            else
            {
                fres.Result = false;
                fres.Description = fRet.Description;
            }
            if (this.ActionCallback != null)
            {
                this.ActionCallback(fres);
            }
        }
    }
}
