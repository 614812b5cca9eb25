/*
 * Asks the server to release a camera license. The key and the camera name are URL-escaped into
 * the query of the session-bound deallocate endpoint. The reply's RETURN_STATUS is then turned
 * into a result and a localized message, which are passed to ActionCallback.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common.Util;
using System;

namespace TALRORO.APILibrary.API
{
    public class APIDeallocateLicense : APIBase<bool>
    {
        private string _CameraLicenseKey;
        private string _CameraName;

        public APIDeallocateLicense(string cameraLicenseKey, string cameraName)
        {
            this._CameraLicenseKey = cameraLicenseKey;
            this._CameraName = cameraName;
        }

        public override void SendRequestToServer()
        {
            string requestUrlString = this.GetBaseUrlWithSessionID(APIURLsPool.API_DeallocateLicense, false);
            string queryString = "CameraLicenseKey=" + Uri.EscapeDataString(this._CameraLicenseKey) + "&CameraName=" + Uri.EscapeDataString(this._CameraName);
            this.BeginSendRequest(requestUrlString + "&" + queryString, "", null, null, null, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            // A failed transport keeps Result false and only swaps in the network-error text. A
            // reply without RETURN_STATUS leaves fRet as it arrived, still successful and with no
            // description set here.
            if (fRet.Result)
            {
                string ret = "";
                if (this.mapResults.TryGetValue("RETURN_STATUS", out ret))
                {
                    // int.Parse throws on a non-numeric status, so the server must send digits
                    // here.
                    fRet.status = int.Parse(ret);
                    if (ret != "0")
                    {
                        // Every nonzero status fails the call, but only codes 1 to 5 get a
                        // message; for example, status 7 yields Result false and status 7 with
                        // Description left as it was.
                        fRet.Result = false;
                        if (ret == "1")
                        {
                            fRet.Description = DictUtil.GetResource("API.NotLogOn");
                        }
                        else if (ret == "2")
                        {
                            fRet.Description = DictUtil.GetResource("API.NoCameraName");
                        }
                        else if (ret == "3")
                        {
                            fRet.Description = DictUtil.GetResource("API.CameraNotExist");
                        }
                        else if (ret == "4")
                        {
                            fRet.Description = DictUtil.GetResource("API.FailAssociateCamera");
                        }
                        else if (ret == "5")
                        {
                            fRet.Description = DictUtil.GetResource("API.LicenseNotMatchCamera");
                        }
                    }
                    else
                    {
                        fRet.Description = DictUtil.GetResource("API.Successful");
                    }
                }
            }
            else
            {
                fRet.Description = DictUtil.GetResource("API.Network.Error");
            }
            // The same fRet object is handed on, so the callback sees the status and text set
            // above.
            if (this.ActionCallback != null)
            {
                this.ActionCallback(fRet);
            }
        }
    }
}
