/*
 * Builds a license-allocation request from eight stored values, sends it through the base class
 * and turns the server's reply into a FuncResult<bool> for ActionCallback. The constructor only
 * stores the values. SendRequestToServer appends them as query parameters to the session URL and
 * starts the request with BeginSendRequest. EndRequestToServer reads the status code from
 * mapResults and sets Result, status and Description from it. If building or starting the request
 * throws, the callback gets an error result straight away.
 */
using System;
using System.Runtime.CompilerServices;
using TALRORO.Common.Enum;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
namespace TALRORO.APILibrary.API
{
    public  class APIAllocateLicense : APIBase<bool>
    {
        private string _CameraLicenseKey;
        private string _CameraName;
        private string _liveviewHost;
        private string _hardWareID;
        private string _LiveStreamingURL1;
        private string _LiveStreamingURL2;
        private string _LiveStreamingURL3;
        private string _LiveStreamingURL4;

        public APIAllocateLicense(string CameraLicenseKey, string CameraName, string liveviewHost, string HardWareID, string LiveStreamingURL1, string LiveStreamingURL2, string LiveStreamingURL3, string LiveStreamingURL4)
        { 
            _CameraLicenseKey = CameraLicenseKey;
            _CameraName = CameraName;
            _liveviewHost = liveviewHost;
            _hardWareID = HardWareID;
            _LiveStreamingURL1 = LiveStreamingURL1;
            _LiveStreamingURL2 = LiveStreamingURL2;
            _LiveStreamingURL3 = LiveStreamingURL3;
            _LiveStreamingURL4 = LiveStreamingURL4;
        
        }

        public override void SendRequestToServer()
        {
            try
            {
                string strReq = GetBaseUrlWithSessionID(APIURLsPool.API_AllocateLicense, false);

                // Only the license key and camera name go through Uri.EscapeDataString. The host,
                // hardware id and the four streaming URLs are inserted exactly as given.
                string param = $"CameraLicenseKey={Uri.EscapeDataString(_CameraLicenseKey)}&CameraName={Uri.EscapeDataString(_CameraName)}&liveviewHost={_liveviewHost}&HardwareID={_hardWareID}" +
                    $"&LiveStreamingURL1={_LiveStreamingURL1}&LiveStreamingURL2={_LiveStreamingURL2}&LiveStreamingURL3={_LiveStreamingURL3}&LiveStreamingURL4={_LiveStreamingURL4}";
                BeginSendRequest(strReq + "&" + param, "", null, null, null, "");
            }
            catch (Exception)
            {
                // On this path the result is created fresh, and only its Description is set.
                if (ActionCallback != null)
                    ActionCallback(new FuncResult<bool> { Description = DictUtil.GetResource("API.Error") });
            }
        }
        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            // A false Result here comes in from the transport step and is reported as a network
            // error. A true Result is only kept if the server status is "0".
            if (fRet.Result)
            {
                string strResult = "";
                //返回成功
                if (mapResults.TryGetValue("RETURN_STATUS", out strResult))
                {
                    // int.Parse throws on a non-numeric status, and nothing in this method catches
                    // that.
                    fRet.status = int.Parse(strResult);
                    if (strResult != "0")
                    {
                        fRet.Result = false;
                        // For example, status "3" gives Result false with the CameraNotExist text.
                        // An unlisted non-zero code such as "5" also gives Result false, but
                        // Description stays as it came in.
                        if (strResult == "1")
                            fRet.Description = DictUtil.GetResource("API.NotLogOn");
                        else if (strResult == "2")
                            fRet.Description = DictUtil.GetResource("API.NoCameraName");
                        else if (strResult == "3")
                            fRet.Description = DictUtil.GetResource("API.CameraNotExist");
                        else if (strResult == "4")
                            fRet.Description = DictUtil.GetResource("API.FailAssociateCamera");
                    }
                    else
                    {
                        fRet.Description = DictUtil.GetResource("API.Successful");
                    }
                }
                else
                {
                    // A reply without RETURN_STATUS counts as a failure, even though the transport
                    // step succeeded.
                    fRet.Result = false;
                    fRet.Description = DictUtil.GetResource("API.ServerUnknowError");
                }
            }
            else
            {
                fRet.Description = DictUtil.GetResource("API.Network.Error");
            }

            // Every branch above ends here, so the callback, when set, gets exactly one result per
            // reply.
            if (ActionCallback != null)
                ActionCallback(fRet);
        }
    }
}
