/*
 * Updates the name and description of a device. The client id is AES-encrypted in the constructor
 * and sent with the other fields as escaped query parameters. EndRequestToServer turns
 * RETURN_STATUS into a bool result with fixed messages for failures.
 */
using System;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.Common.Util.Encryption;

namespace TALRORO.APILibrary.API
{
    public class APIUpdateDeviceInfo : APIBase<bool>
    {
        string ClientID;
        string DeviceName;
        string DeviceDescr;

        public APIUpdateDeviceInfo(string clientID,string deviceName,string deviceDescr)
        {
            // The key is today's UTC date as "yyyy-MM-dd", taken at construction. An instance
            // built before UTC midnight and sent after it still uses the earlier day's string.
            ClientID = AES.EncryptString(clientID, DateTime.UtcNow.ToString("yyyy-MM-dd"));
            DeviceName = deviceName;
            DeviceDescr = deviceDescr;

        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_UpdateDeviceInfo);

            string postString = string.Format("ClientID={0}&DeviceName={1}&DeviceDescr={2}",
                ClientID.EscapeDataString(), DeviceName.EscapeDataString(), DeviceDescr.EscapeDataString());


            // All three values go in the query string, and the body is empty.
            BeginSendRequest(url + "&" + postString, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<bool> objRet = new FuncResult<bool>();
            if (fRet.Result)
            {
                string strValue = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out strValue) == true)
                {
                    objRet.status = int.Parse(strValue);
                    fRet.status = int.Parse(strValue);
                    if (strValue != "0")
                    {
                        objRet.Result = false;
                        if (strValue == "1")
                            objRet.Description = "Not logon.";
                    }
                    else
                    {
                        objRet.Result = true;
                        objRet.Description = DictUtil.GetResource("API.Successful");
                    }
                }
                else
                {
                    objRet.Result = false;
                    objRet.Description = "failed to update.";
                }
            }
            else
            {
                objRet.Description = "failed to update.";
                objRet.Result = false;
            }

            ActionCallback?.Invoke(objRet);
        }
        /// <summary>
        /// After the base processing, the value is set to true to mark the update as done.
        /// </summary>
        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);
            fres.ObjValue = true;
        }
    }
}
