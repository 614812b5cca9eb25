/*
 * Lists the camera licences of the logged-on account. SendRequestToServer adds the return type and
 * the escaped output format to the session URL. GetValueFromServer rebuilds one CameraLicenses per
 * record from the flat reply. Records share key names and are told apart by a suffix: the first
 * record has none and later ones end in "_1", "_2" and so on. RETURN_LICENSEKEYID_NUM gives the
 * upper bound of the index loop.
 */
using System.Collections.Generic;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// The camera licences of the logged-on account, one record per licence (RETURN_LICENSEKEYID first).
    /// </summary>
    public class APIGetCameraLicenses : APIBase<List<CameraLicenses>>
    {
        /// <summary>
        /// Both values go into the query string as given: mReturnType is formatted as a number and
        /// mOutput is URL-escaped.
        /// </summary>
        private int mReturnType;
        private string mOutput;

        public APIGetCameraLicenses(int returntype, string output)
        {
            mReturnType = returntype;
            mOutput = output;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_GetCameraLicenses, false);
            url += string.Format("&returntype={0}&output={1}", mReturnType, UriUtil.EscapeDataString(mOutput));
            BeginSendRequest(url, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet, null);
        }

        protected override void GetValueFromServer(FuncResult<List<CameraLicenses>> fres)
        {
            base.GetValueFromServer(fres);
            // Stays 0 when RETURN_LICENSEKEYID_NUM is absent, and the loop still runs once to read
            // the unsuffixed first record.
            int recordsCnt = 0;
            string num;
            if (mapResults.TryGetValue("RETURN_LICENSEKEYID_NUM", out num))
            {
                recordsCnt = StringUtil.StrToInt(num, 0);
            }
            List<CameraLicenses> list = new List<CameraLicenses>();
            // The bound is inclusive. With RETURN_LICENSEKEYID_NUM = 2 the loop tries the suffixes
            // "", "_1" and "_2", so three candidate records.
            for (int i = 0; i <= recordsCnt; i++)
            {
                string postfix = i == 0 ? "" : "_" + i.ToString();
                // An index without a licence key ID is skipped, so gaps in the numbering add no
                // empty records and the list can be shorter than the count.
                if (!mapResults.ContainsKey("RETURN_LICENSEKEYID" + postfix))
                {
                    continue;
                }
                CameraLicenses lic = new CameraLicenses();
                lic.LicenseKeyID = Get("RETURN_LICENSEKEYID", postfix);
                lic.CameraID = Get("RETURN_CAMERAID", postfix);
                lic.CameraLicenseKey = Get("RETURN_CAMERALICENSEKEY", postfix);
                lic.CameraOrderID = Get("RETURN_CAMERAORDERID", postfix);
                lic.CameraName = Get("RETURN_CAMERANAME", postfix);
                lic.CameraUser = Get("RETURN_CAMERAUSER", postfix);
                lic.CameraPWS = Get("RETURN_CAMERAPWS", postfix);
                lic.HardwareID = Get("RETURN_HARDWAREID", postfix);
                // Timestamps use the UTC full-format parser, and the numeric and boolean fields
                // pass 0 or false to StringUtil as their fallbacks.
                lic.Createtime = StringUtil.UTCStringFullToDate(Get("RETURN_CREATETIME", postfix));
                lic.Modifytime = StringUtil.UTCStringFullToDate(Get("RETURN_MODIFYTIME", postfix));
                lic.Status = StringUtil.StrToInt(Get("RETURN_STATUS", postfix), 0);
                lic.Type = StringUtil.StrToInt(Get("RETURN_TYPE", postfix), 0);
                lic.Retention = Get("RETURN_RETENTION", postfix);
                lic.ImageResolution = Get("RETURN_IMAGERESOLUTION", postfix);
                lic.ImageFrequency = StringUtil.StrToInt(Get("RETURN_IMAGEFREQUENCY", postfix), 0);
                lic.ImageIsMotiondetection = StringUtil.StrToBool(Get("RETURN_IMAGEISMOTIONDETECTION", postfix), false);
                lic.ImageIsFreePlan = StringUtil.StrToBool(Get("RETURN_IMAGEISFREEPLAN", postfix), false);
                lic.VideoResolution = Get("RETURN_VIDEORESOLUTION", postfix);
                lic.VideoFrequency = StringUtil.StrToDouble(Get("RETURN_VIDEOFREQUENCY", postfix), 0);
                lic.VideoClipduration = Get("RETURN_VIDEOCLIPDURATION", postfix);
                lic.VideoIsMotiondetection = StringUtil.StrToBool(Get("RETURN_VIDEOISMOTIONDETECTION", postfix), false);
                lic.VideoIsFreePlan = StringUtil.StrToBool(Get("RETURN_VIDEOISFREEPLAN", postfix), false);
                lic.Storetype = StringUtil.StrToInt(Get("RETURN_STORETYPE", postfix), 0);
                lic.UploadFrequency = StringUtil.StrToInt(Get("RETURN_UPLOADFREQUENCY", postfix), 0);
                list.Add(lic);
            }
            fres.ObjValue = list;
        }

        /// <summary>
        /// Builds the actual key by appending the record suffix, e.g. "RETURN_CAMERAID" + "_1"
        /// gives "RETURN_CAMERAID_1"; a missing key yields null.
        /// </summary>
        private string Get(string key, string postfix)
        {
            string value;
            return mapResults.TryGetValue(key + postfix, out value) ? value : null;
        }
    }
}
