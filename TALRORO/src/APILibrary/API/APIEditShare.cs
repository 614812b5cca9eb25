/*
 * Asks the server to edit a share and passes the outcome on as a FuncResult<EditShare>.
 * SendRequestToServer appends the constructor's path to the session URL and starts the request.
 * EndRequestToServer then reads the response from mapResults and builds the result for
 * ActionCallback.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    class APIEditShare:APIBase<EditShare>
    {
        string mpath="";

        public APIEditShare(string path)
        {
            mpath = path;
        }

        public override void SendRequestToServer()
        {
            string url = GetUrlWithSessionID(APIURLsPool.API_GetEditShare);
            // The path is appended as it is, directly after the session URL.
            url += mpath;
            base.BeginSendRequest(url, "");
        }
        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<EditShare> rst = new FuncResult<EditShare>();
            if (fRet.Result)
            {
              string s = "";
              if (mapResults.TryGetValue("RETURN_STATUS", out s))
              {
                // Int32.Parse throws if RETURN_STATUS is not numeric. A status of "0" means
                // success; any other value is a failure.
                rst.status = Int32.Parse(s);
                fRet.status = Int32.Parse(s);
                if (s != "0")
                {
                 fRet.Result = false;
                 fRet.Description = DictUtil.GetResource("API.NotLogOn");
                 // The indexer throws if the response has no RETURN_STATUSDESCR.
                 rst.Description = mapResults["RETURN_STATUSDESCR"];
                }
                else
                {
                  EditShare EditShare = new EditShare();
                  EditShare.ShareID = mapResults["RETURN_SHAREID"];
                  rst.Result = true;
                  rst.ObjValue = EditShare;
                }
              }
              else
              {
                rst.Result = false;
                rst.Description = DictUtil.GetResource("API.Error");
              }
            }
            else
            {
              rst.Result = false;
              rst.Description = fRet.Description;
            }
            // The callback gets rst from every branch; with no callback set, the result is
            // dropped.
            if (ActionCallback != null)
            {
              ActionCallback(rst);
            }
        }
    }
}
