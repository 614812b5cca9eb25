/*
 * Fetches the camera plan of the logged-on account and turns the flat key/value reply into an
 * AccountBalance4Camera. The constructor fixes the camera type. SendRequestToServer adds that type
 * to the session URL and starts the request. GetValueFromServer later reads the parsed reply in
 * mapResults through Get. A missing key comes back as null, so string fields may be null, while
 * numeric and boolean fields go through StringUtil with the fallback values passed here.
 */
using TALRORO.Common;
using TALRORO.Common.Enums;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// The camera plan of the logged-on account: licences, cash and plan settings.
    /// </summary>
    public class APIGetAccountBalance4Camera : APIBase<AccountBalance4Camera>
    {
        /// <summary>
        /// Set once in the constructor and sent unchanged on every call to SendRequestToServer.
        /// </summary>
        private EnumCameraType mCameraType;

        public APIGetAccountBalance4Camera(EnumCameraType cameratype)
        {
            mCameraType = cameratype;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_GetAccountBalance4Camera, false);
            // The enum is sent as its integer value, so a member whose underlying value is 2
            // yields "&cameraType=2".
            url += "&cameraType=" + ((int)mCameraType).ToString();
            BeginSendRequest(url, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet, null);
        }

        protected override void GetValueFromServer(FuncResult<AccountBalance4Camera> fres)
        {
            base.GetValueFromServer(fres);
            AccountBalance4Camera balance = new AccountBalance4Camera();
            balance.Name = Get("RETURN_NAME");
            balance.Email = Get("RETURN_EMAIL");
            balance.UserType = Get("RETURN_USERTYPE");
            balance.LicenceSum = StringUtil.StrToInt(Get("RETURN_LICENCESUM"), 0);
            balance.LicenceUsed = StringUtil.StrToInt(Get("RETURN_LICENCEUSED"), 0);
            balance.Cash = StringUtil.StrToDouble(Get("RETURN_CASH"), 0);
            balance.PastDue = StringUtil.StrToBool(Get("RETURN_PASTDUE"), false);
            balance.Resolution = Get("RETURN_RESOLUTION");
            balance.Framerate = StringUtil.StrToDouble(Get("RETURN_FRAMERATE"), 0);
            balance.Frequency = StringUtil.StrToDouble(Get("RETURN_FREQUENCY"), 0);
            balance.Retention = Get("RETURN_RETENTION");
            balance.ExpirationDate = Get("RETURN_EXPIRATIONDATE");
            balance.VideoUploadFrequency = StringUtil.StrToInt(Get("RETURN_VIDEOUPLOADFREQUENCY"), 0);
            balance.VideoClipDuration = StringUtil.StrToInt(Get("RETURN_VIDEOCLIPDURATION"), 0);
            // Motion detection passes true to StrToBool as its fallback, while IsFreePlan and
            // PastDue pass false.
            balance.IsMotionDetection = StringUtil.StrToBool(Get("RETURN_ISMOTIONDETECTION"), true);
            balance.IsFreePlan = StringUtil.StrToBool(Get("RETURN_ISFREEPLAN"), false);
            balance.UserTypeWithTrial = Get("RETURN_USERTYPEWITHTRIAL");
            fres.ObjValue = balance;
        }

        /// <summary>
        /// Looks a key up in the parsed reply with TryGetValue, so an absent key yields null
        /// instead of an exception.
        /// </summary>
        private string Get(string key)
        {
            string value;
            return mapResults.TryGetValue(key, out value) ? value : null;
        }
    }
}
