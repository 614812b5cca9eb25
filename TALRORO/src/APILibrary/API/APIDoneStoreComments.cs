/*
 * Tells the server that storing comments is done by calling a session-bound endpoint with no
 * parameters. It then maps the reply's RETURN_STATUS onto fRet and hands fRet to ActionCallback.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    public class APIDoneStoreComments : APIBase<bool>
    {
        public APIDoneStoreComments(string path)
        {
        }

        public override void SendRequestToServer()
        {
            string requestUrlString = this.GetUrlWithSessionID(APIURLsPool.API_DoneStoreComments, false);
            this.BeginSendRequest(requestUrlString, "", null, null, null, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            if (fRet.Result)
            {
                string ret = "";
                if (this.mapResults.TryGetValue("RETURN_STATUS", out ret))
                {
                    fRet.status = int.Parse(ret);
                    // Status 0 leaves fRet successful with no description set here. Status 1 means
                    // not logged on, and every other code gets the generic comment-logging failure
                    // text.
                    if (ret != "0")
                    {
                        fRet.Result = false;
                        if (ret == "1")
                        {
                            fRet.Description = "Not logon.";
                        }
                        else
                        {
                            fRet.Description = "Faield to log the comments.";
                        }
                        fRet.status = StringUtil.StrToInt(ret, 0);
                    }
                }
                else
                {
                    // Unlike the deallocate call, a reply without RETURN_STATUS is turned into a
                    // failure with the unknown-server-error text.
                    fRet.Result = false;
                    fRet.Description = DictUtil.GetResource("API.ServerUnknowError");
                }
            }
            else
            {
                // Result stays false from the transport, and only the text is replaced.
                fRet.Description = DictUtil.GetResource("API.Network.Error");
            }
            if (this.ActionCallback != null)
            {
                this.ActionCallback(fRet);
            }
        }
    }
}
