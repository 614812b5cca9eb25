/*
 * Creates or updates a file entry: its path, name, description, caption, modify time and overwrite
 * flag. All of these are sent in the query string with an empty body. EndRequestToServer maps
 * RETURN_STATUS onto a new bool result with a localized message, then hands it to ActionCallback
 * if one is set.
 */
using System;

using TALRORO.Common;
using TALRORO.Common.APIUtil;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    public class APINewEditFile : APIBase<bool>
    {
        /// <summary>
        /// Item supplying the path, description, caption and modify time for the request.
        /// </summary>
        private ObjItemBase editObj;
        string NewName;
        private string sOverwrite;
        /// <summary>
        /// The overwrite flag is a string sent as-is; it defaults to "true".
        /// </summary>
        public APINewEditFile(ObjItemBase obj, String Name, string overwrite = "true")
        {
            editObj = obj;
            NewName = Name;
            sOverwrite = overwrite;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_NewEditFile, false);
            // Uri.EscapeDataString throws on null, so ObjPath and the name must be set. A null
            // description or caption is sent as empty. The modify time is converted to UTC and
            // written in US format, and createtime is always sent empty.
            string sString = string.Format("filePath={0}&fileName={1}&fileDescr={2}&fileCaption={3}&modifytime={4}&createtime={5}&overwrite={6}",
                System.Uri.EscapeDataString(editObj.ObjPath), System.Uri.EscapeDataString(NewName), System.Uri.EscapeDataString(editObj.ObjDescr ?? ""),
                System.Uri.EscapeDataString(editObj.ObjCaption ?? ""), StringUtil.DateToStringUSFormat(editObj.ModifyTime.ToUniversalTime()), "", sOverwrite);
            BeginSendRequest(url + "&" + sString, "",null, null, null,"");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<bool> aRet = new FuncResult<bool>();
            if (fRet.Result)
            {
                string status = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out status))
                {
                    // int.Parse throws on non-numeric status text; the code is stored on both
                    // results.
                    aRet.status = int.Parse(status);
                    fRet.status = int.Parse(status);
                    if (status != "0")
                    {
                        aRet.Result = false;
                        // Known failure codes pick their own message: 4 not found, 8 permission,
                        // 11 duplicate, 9 update failed. Any other nonzero code, for example 6,
                        // gets the generic error.
                        if (status == "4")
                            aRet.Description = DictUtil.GetResource("API.File_NotFind");
                        else if (status == "8")
                            aRet.Description = DictUtil.GetResource("API.Permission");
                        else if (status == "11")
                            aRet.Description = DictUtil.GetResource("API.EditFile_Duplicate");
                        else if (status == "9")
                            aRet.Description = DictUtil.GetResource("API.Edit_UpdataFailed");
                        else
                            aRet.Description = DictUtil.GetResource("API.Error");
                    }
                    else
                    {
                        aRet.Result = true;
                        aRet.Description = DictUtil.GetResource("API.Successful");
                    }
                }
                else
                {
                    // No status key: the transport's description is passed through with a failure.
                    aRet.Description = fRet.Description;
                    aRet.Result = false;
                }

            }
            else
            {
                // On transport failure the message is copied and the result fails.
                aRet.Description = fRet.Description;
                aRet.Result = false;
            }
            if (this.ActionCallback != null)
            {
                ActionCallback(aRet);
            }
        }
    }
}
