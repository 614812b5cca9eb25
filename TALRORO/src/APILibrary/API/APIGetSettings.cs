/*
 * Fetches the camera-related settings from the settings page using the current session, turns the
 * returned key/value map into a UrlSettings object and hands it to ActionCallback.
 * SendRequestToServer records the URL and starts the request. EndRequestToServer runs when the
 * request completes and, on success, calls GetValueFromServer to fill the result. While building
 * UrlSettings, parsing also writes two values onto the shared WellaNoSystem.Instance: the relay
 * server, when the response has one, and the WebRTC switch.
 */
using System;

using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.APILibrary.MOD;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    public class APIGetSettings : APIBase<UrlSettings>
    {
        private string apiURL = null;
        public override void SendRequestToServer()
        {
            apiURL = GetBaseUrlWithSessionID("/API/Camera/Settings.aspx", false);
            BeginSendRequest(apiURL, "");
        }

        /// <summary>
        /// The callback is invoked on both success and failure. On failure fVal is passed exactly
        /// as it was created, without going through GetValueFromServer, so its settings value is
        /// not filled.
        /// </summary>
        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<UrlSettings> fVal = new FuncResult<UrlSettings>();
            if (fRet.Result)
            {
                // 请求成功
                LogUtil.LogInfo("Successful calling " + this.apiURL);
                GetValueFromServer(fVal);
            }
            else
            {
                // 请求出错处理
                LogUtil.LogError("Failed calling " + this.apiURL);
            }

            if (null != this.ActionCallback)
            {
                this.ActionCallback(fVal);
            }
        }


        protected override void GetValueFromServer(FuncResult<UrlSettings> fres)
        {
            base.GetValueFromServer(fres);

            string returnFTP = string.Empty;
            string returnPort = string.Empty;
            string returnStreamAPI = string.Empty;
            string returnThumbAPI = string.Empty;
            string returnCameraAutoConnectViewer = string.Empty;

            string relay_ip = string.Empty;
            string paid_freetry_time_p2p = string.Empty;
            string free_time_p2p = string.Empty;
            string paid_freetry_time_relay = string.Empty;
            string free_time_relay = string.Empty;

            // Missing keys are tolerated here; whatever TryGetValue leaves in each variable is
            // copied into UrlSettings as is, except the auto-detect flag handled below.
            mapResults.TryGetValue("RETURN_FTPHOSTING", out returnFTP);
            mapResults.TryGetValue("RETURN_PORT", out returnPort);
            mapResults.TryGetValue("RETURN_STEAMINGAPI", out returnStreamAPI);
            mapResults.TryGetValue("RETURN_THUMBNAILAPI", out returnThumbAPI);
            mapResults.TryGetValue("RETURN_AUTODETECTCAMERA", out returnCameraAutoConnectViewer);

            mapResults.TryGetValue("RETURN_TURNSERVERIPADDRESS", out relay_ip);
            mapResults.TryGetValue("RETURN_PAIDUSERP2PLIVEDURATION", out paid_freetry_time_p2p);
            mapResults.TryGetValue("RETURN_FREEUSERP2PLIVEDURATION", out free_time_p2p);
            mapResults.TryGetValue("RETURN_PAIDUSERLIVEDURATION", out paid_freetry_time_relay);
            mapResults.TryGetValue("RETURN_FREEUSERLIVEDURATION", out free_time_relay);
                              
            // The relay server is overwritten only when the key is present, so an earlier value on
            // WellaNoSystem.Instance survives a response without it.
            if (mapResults.ContainsKey("RETURN_RELAYSERVER"))
            {
                WellaNoSystem.Instance.RelayServer = mapResults["RETURN_RELAYSERVER"];
            }
            bool enableWebrtcValue;
            bool isUseCameralicense;
            // Both flags come from indexer lookups inside one try. If either lookup or conversion
            // throws, both fall back to true, even when the first one had already been read.
            try
            {
                enableWebrtcValue = StringUtil.StrToBool(mapResults["RETURN_ENABLEWEBRTC"],false);
                isUseCameralicense = StringUtil.StrToBool(mapResults["RETURN_USERLICENSEBOUND"],false);
            }
            catch (Exception)
            {
                enableWebrtcValue = true;
                isUseCameralicense = true;
            }

            // A blank or missing auto-detect value counts as enabled. Otherwise it is enabled only
            // when it equals "true" ignoring case, so "TRUE" gives true and "yes" gives false.
            if (string.IsNullOrEmpty(returnCameraAutoConnectViewer))
            {
                returnCameraAutoConnectViewer = "true";
            }

            WellaNoSystem.Instance.enableWebRTC = enableWebrtcValue;
            UrlSettings setting = new UrlSettings
                                      {
                                          FTPHosting = returnFTP,
                                          PortNum = returnPort,
                                          StreamAPI = returnStreamAPI,
                                          ThumbAPI = returnThumbAPI,
                                          AutoDetectCamera = CompareString(returnCameraAutoConnectViewer, "true"),
                                          RTC_relay_IP=relay_ip,
                                          RTC_Paid_FreeTry_time_p2p =paid_freetry_time_p2p,
                                          RTC_Free_time_p2p = free_time_p2p,
                                          RTC_Paid_FreeTry_time_relay = paid_freetry_time_relay,
                                          RTC_Free_time_relay = free_time_relay,
                                          IsUseCameralicense= isUseCameralicense,
                                          EnableWebRTC = enableWebrtcValue

                                      };
            fres.ObjValue = setting;
        }

        /// <summary>
        /// Case-insensitive equality; returns true only when string.Compare reports 0.
        /// </summary>
        private bool CompareString(string A, string B)
        {
            return string.Compare(A, B, true) == 0;
        }
    }
}
