/*
 * Reads the properties of one camera, identified by its path, and reports them through
 * ActionCallback. SendRequestToServer sends the escaped Camerapath with the session URL.
 * EndRequestToServer handles the reply itself and turns RETURN_STATUS into a localized message.
 * Only on status 0 does it call GetValueFromServer to fill a CameraProperty. The callback is
 * invoked on every outcome whenever ActionCallback is set.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.APILibrary.MOD;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    public class APIGetCameraProperty : APIBase<CameraProperty>
    {
        string _cameraPath;

        public APIGetCameraProperty(string Camerapath)
        {
            _cameraPath = Camerapath;
        }

        public override void SendRequestToServer()
        {
            string strUrl = GetBaseUrlWithSessionID(APIURLsPool.API_GetCameraProperty);
            string httpParameters = "Camerapath=" + UriUtil.EscapeDataString(_cameraPath);

            BeginSendRequest(strUrl + '&' + httpParameters, "", null, null, null, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            // Built apart from fRet because the callback takes a FuncResult<CameraProperty>. fRet
            // only carries transport success and is updated alongside it.
            FuncResult<CameraProperty> retObj = new FuncResult<CameraProperty>();
            if (fRet.Result)
            {
                string status = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out status))
                {
                    // RETURN_STATUS must be an integer string, because int.Parse throws otherwise.
                    // The code is copied to both results.
                    retObj.status = int.Parse(status);
                    fRet.status = int.Parse(status);
                    // Codes 1 to 4 map to localized messages. Any other nonzero code still fails
                    // but leaves fRet.Description as it was, and that text is then copied to
                    // retObj.
                    if (status != "0")
                    {
                        fRet.Result = false;
                        retObj.Result = false;
                        if (status == "1")
                        {
                            fRet.Description = DictUtil.GetResource("API.LogonFailed");
                        }
                        else if (status == "2")
                        {
                            fRet.Description = DictUtil.GetResource("API.NoCameraPath");
                        }
                        else if (status == "3")
                        {
                            fRet.Description = DictUtil.GetResource("API.Permission");
                        }
                        else if (status == "4")
                        {
                            fRet.Description = DictUtil.GetResource("API.NoCamera");
                        }
                        retObj.Description = fRet.Description;
                    }
                    else
                    {
                        GetValueFromServer(retObj);
                    }
                }
                else
                {
                    // A reply without RETURN_STATUS is reported as an unknown server error.
                    retObj.Result = false;
                    retObj.Description = DictUtil.GetResource("API.ServerUnknowError");
                }
            }
            else
            {
                retObj.Result = false;
                retObj.Description = fRet.Description;
            }

            if (this.ActionCallback != null)
            {
                ActionCallback(retObj);
            }
        }

        protected override void GetValueFromServer(FuncResult<CameraProperty> fres)
        {
            base.GetValueFromServer(fres);
            CameraProperty cp = new CameraProperty();
            // These values are read with the indexer, not TryGetValue, so a status-0 reply is
            // expected to carry every one of these keys.
            cp.DESCR = mapResults["RETURN_DESCR"];
            cp.CameraID = mapResults["RETURN_CAMERAID"];
            cp.CameraUser = mapResults["RETURN_CAMERAUSER"];
            cp.CameraPWS = mapResults["RETURN_CAMERAPWS"];
            cp.Resolution = mapResults["RETURN_RESOLUTION"];
            cp.Framerate = mapResults["RETURN_FRAMERATE"];
            cp.Retention = mapResults["RETURN_RETENSION"];
            cp.Motion = mapResults["RETURN_MOTION"];
            cp.LiveHost = mapResults["RETURN_LIVEHOST"];
            // Only the upload time is converted; ServerTime and the other fields stay as the raw
            // reply strings.
            cp.LastUploadTime = StringUtil.StrToDate(mapResults["RETURN_LASTUPLOADTIME"]);
            cp.ServerTime = mapResults["RETURN_DATE"];
            fres.ObjValue = cp;
        }
    }
}
