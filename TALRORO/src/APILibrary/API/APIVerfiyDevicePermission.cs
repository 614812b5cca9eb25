/*
 * Asks the server to check a device permission and reports plain success or failure through
 * ActionCallback. The constructor stores the remote ID, the session ID and the local ID.
 * SendRequestToServer sends them, escaped, as SrcAuthCode, SrcSesID and DstAuthCode.
 * EndRequestToServer decides the outcome from RETURN_STATUS alone.
 */
using System;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    public class APIVerfiyDevicePermission:APIBase<bool>
    {
        string SrcAuthCode;
        string SrcSesID;
        string DstAuthCode;

        public APIVerfiyDevicePermission(string remoteID,string sesID,string localID)        
        {
            SrcAuthCode = remoteID;
            SrcSesID = sesID;
            DstAuthCode = localID;        
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_VerfiyDevicePermission, false);

            string query = string.Format("SrcAuthCode={0}&SrcSesID={1}&DstAuthCode={2}", 
                UriUtil.EscapeDataString(SrcAuthCode),
                UriUtil.EscapeDataString(SrcSesID),
                UriUtil.EscapeDataString(DstAuthCode));

            BeginSendRequest(url + "&" + query, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<bool> fr = new FuncResult<bool>();
            if (fRet.Result)
            {
                string retValue = "";
                // Status 0 means success and 1 means not logged on. Any other nonzero code fails
                // with no description set here. Int32.Parse throws if the status is not numeric.
                if (mapResults.TryGetValue("RETURN_STATUS", out retValue))
                {
                    fr.status = Int32.Parse(retValue);

                    fRet.status = Int32.Parse(retValue);
                    if (retValue != "0") // Fail
                    {
                        fr.Result = false;
                        if (retValue == "1")
                        {
                            fr.Description= "Not logon.";
                        }
                    }
                    else // Successful
                    {
                        fr.Result = true;
                        fr.Description = DictUtil.GetResource("API.Successful");
                    }
                }
                else
                {
                    // A missing status and a transport failure give the same "failed to check."
                    // text, so the description alone does not tell them apart.
                    fr.Result = false;
                    fr.Description = "failed to check.";
                }
            }
            else
            {                
                fr.Description = "failed to check.";
                fr.Result = false;
            }

            if (null != ActionCallback)
            {
                ActionCallback(fr);
            }
        }

        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);
            fres.ObjValue = true;
        }
    }
}
