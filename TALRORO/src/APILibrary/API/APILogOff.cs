/*
 * Ends the current server session and reports the outcome as a bool. The request goes to the logon
 * endpoint with Logoff=true in the query. EndRequestToServer works on the transport result itself
 * instead of a copy. On status 0 it calls the GetValueFromServer override to set the success
 * value, then always hands fRet to ActionCallback if one is set.
 */
using TALRORO.Common.Util;
using TALRORO.Common.APIUtil;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common;

namespace TALRORO.APILibrary.API
{
    public class APILogOff : APIBase<bool>
    {

        public override void SendRequestToServer()
        {

            string Url = GetBaseUrlWithSessionID(APIURLsPool.API_Logon, false);
            // The logon endpoint also handles logoff; this flag selects that action.
            string aParas = "Logoff=true";
            base.BeginSendRequest(Url + "&" + aParas, "",null, null, null,"");

        }
        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            if (fRet.Result)
            {
                string status = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out status))
                {
                    fRet.status = int.Parse(status);
                    // Any nonzero status is reported with the generic error message.
                    if (status != "0")
                    {
                        fRet.Result = false;
                        fRet.Description = DictUtil.GetResource("API.Error");
                    }
                    else
                    {
                        // Status 0: the override below sets the value to true and adds the success
                        // message.
                        this.GetValueFromServer(fRet);
                    }
                }
            }
            else
            {
                // A description already set by the transport layer is kept; the generic network
                // message only fills an empty one.
                fRet.Result = false;                
                if (string.IsNullOrEmpty(fRet.Description))
                    fRet.Description = DictUtil.GetResource("API.Network.Error");
            }
            if (ActionCallback != null)
            {
                ActionCallback(fRet);
            }
        }

        /// <summary>
        /// Runs the base handling first, then sets the value to true and the success message. It is
        /// called only when the status is 0.
        /// </summary>
        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);
            fres.ObjValue = true;
            fres.Description = DictUtil.GetResource("API.Successful");
        }

    }
}
