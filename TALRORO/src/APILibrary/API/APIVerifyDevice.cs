/*
 * Asks the server whether the session may use the given device and reports the outcome through
 * ActionCallback. The constructor stores the session and device, and SendRequestToServer adds the
 * device to the session URL. EndRequestToServer turns RETURN_STATUS into a result and a localized
 * description on the same FuncResult it received, then passes that object on.
 */
using System;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// 用于验证相机的权限和状态
    /// </summary>
    public class APIVerifyDevice : APIBase<bool>
    {
        private string SessionID;
        private string DeviceID;

        public APIVerifyDevice(string sessionID, string deviceID)
        { 
            this.SessionID=sessionID;
            this.SesID = sessionID;
            this.DeviceID=deviceID;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_VerifyDevice, true);
            string query = "DeviceID=" + DeviceID;
            BeginSendRequest(url + "&" + query, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            if (fRet.Result)
            {
                string retValue = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out retValue))
                {  
                    // The status is parsed before any check, so a non-numeric RETURN_STATUS throws
                    // here and the callback is not reached.
                    fRet.status = Int32.Parse(retValue);
                   
                    //正常情况
                    if (retValue!="0")// Fail
                    {
                        fRet.Result = false;
                        if (retValue == "1")
                        {
                            fRet.Description=DictUtil.GetResource("API.LogonRequire");

                        }
                        else if (retValue == "2")
                        {
                            fRet.Description= DictUtil.GetResource("API.VerifyDeviceStatusCode2");

                        }
                        else if (retValue == "3")
                        {
                            fRet.Description= DictUtil.GetResource("API.DeviceRequire");
                        }
                    }
                    else// Successful
                    {
                        fRet.Description = DictUtil.GetResource("API.Successful");
                    }
                }
                else
                {                   
                    fRet.Result = false;
                    fRet.Description=DictUtil.GetResource("API.ServerUnknowError");
                }
            }
            else
            {
                // Result is not changed here, so it keeps the false value reported by the
                // transport.
                fRet.Description = DictUtil.GetResource("API.Network.Error");
            }

            if (null != ActionCallback)
            {     
                ActionCallback(fRet);
            }
        }
    }
}
