/*
 * Creates a share from a ShareListDetail by encoding every share option into the query string of
 * the edit-share API, then reports the new share ID through ActionCallback. SendRequestToServer
 * builds the URL in one pass. EndRequestToServer maps RETURN_STATUS to a FuncResult<int> with a
 * localized description and, on success, reads RETURN_SHAREID.
 */
using System;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.APILibrary.MOD;
using TALRORO.Common;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API {
    public class API_EditShare : APIBase<int> {
        private ShareListDetail _shareListDetail;

        public API_EditShare(ShareListDetail shareListDetail) {
            _shareListDetail = shareListDetail;
        }

        public override void SendRequestToServer() {
            string url = GetUrlWithSessionID(APIURLsPool.API_GetEditShare, false);

            url += "&shareID=0";
            url += "&shareName=" + _shareListDetail.ShareName.EscapeDataString();
            url += "&shareDescr=" + _shareListDetail.ShareDescr.EscapeDataString();
            url += "&sharepassword=" + _shareListDetail.SharePassword.EscapeDataString();

            url += "&searchable=" + _shareListDetail.searchAble;

            url += "&users=" + _shareListDetail.toUsers.EscapeDataString();
            url += string.Format("&catID={0}", _shareListDetail.catID);
            url += string.Format("&subCatID={0}", _shareListDetail.subCatID);
            url += string.Format("&pricePerFile={0}", _shareListDetail.priceperfile);
            url += string.Format("&folderID={0}", _shareListDetail.ObjID);
            url += string.Format("&permissionID={0}", _shareListDetail.permissionID);
            string isShareToAllMembers = "N";
            // The recipient list doubles as a mode switch: "ALL_MEMBERS" in any case sends
            // isShareToAllMembers=Y, and anything else sends N.
            if (string.Compare(_shareListDetail.toUsers, "ALL_MEMBERS", true) == 0)
            {
                isShareToAllMembers = "Y";
            }
            url += "&isShareToAllMembers=" + isShareToAllMembers;
            // shareToGroup is added only for "GROUP_MEMBERS"; otherwise the parameter is absent
            // rather than set to N.
            if (string.Compare(_shareListDetail.toUsers, "GROUP_MEMBERS", true) == 0)
            {
                url += "&shareToGroup=Y";
            }
            url += "&folderPath=" + _shareListDetail.ObjPath;

            string strSendChgNotification = "false";
            // Only the value 1 turns notifications on; every other number, including 0 and 2,
            // sends "false".
            if (_shareListDetail.ShareChgNotification == 1)
            {
                strSendChgNotification = "true";
            }
            url += "&SendChgNotification=" + strSendChgNotification;

            url += "&filters=" + _shareListDetail.Filters;
            url += "&DisableComment=" + _shareListDetail.DisableComment;
            url += "&AccessLog=" + _shareListDetail.SaveAccessLog;
            url += string.Format("&ResharePermission={0}", _shareListDetail.ReShare);
            url += string.Format("&parentShareID={0}", _shareListDetail.ParentShareID);

            // The expiration date is added only when IsExpirationDate is false; when it is true
            // the parameter is left out.
            if (!_shareListDetail.IsExpirationDate) {
                url += "&expirationDate=" + _shareListDetail.ExpirationDate;
            }

            BeginSendRequest(url, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet) {
            // A new result of the public type is built so the caller gets an int share ID rather
            // than the transport's bool result.
            FuncResult<int> fr = new FuncResult<int>();

            if (fRet.Result) {
                string retValue = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out retValue)) {
                    // Parsing happens before the code is compared, so a non-numeric status throws
                    // here. The parsed value is copied to both the outgoing result and the
                    // incoming fRet.
                    fr.status = Int32.Parse(retValue);

                    fRet.status = Int32.Parse(retValue);
                    if (retValue != "0") // Fail 
                    {
                        fr.Result = false;
                        if (retValue == "1") {
                            fr.Description = DictUtil.GetResource("API.NotLogOn");
                        } else if (retValue == "2") {
                            fr.Description = DictUtil.GetResource("API.Share_NullShareInfo");
                        } else if (retValue == "3") {
                            fr.Description = DictUtil.GetResource("API.Share_DuplicateName");
                        } else if (retValue == "4") {
                            fr.Description = DictUtil.GetResource("API.Share_InvalidFolder");
                        } else if (retValue == "5") {
                            fr.Description = DictUtil.GetResource("API.OperationFailed");
                        } else if (retValue == "6") {
                            fr.Description = DictUtil.GetResource("API.Share_Invalidrecipient");
                        } else {
                            fr.Description = DictUtil.GetResource("API.Error");
                        }
                    } else    // Successful
                    {
                        fr.Result = true;
                        
                        string strShareID ="";
                        mapResults.TryGetValue("RETURN_SHAREID",out strShareID);

                        // The new share's ID, with 0 passed to StrToInt as the fallback value; for
                        // example "57" gives 57.
                        fr.ObjValue = StringUtil.StrToInt(strShareID, 0);
                        fr.Description = DictUtil.GetResource("API.Successful");                
                    }
                } else {
                    fr.Result = false;
                    fr.Description = DictUtil.GetResource("API.Error");
                }
            } else {
                // On transport failure, the transport's own description is passed on instead of a
                // localized one.
                fr.Description = fRet.Description;
                fr.Result = false;
            }

            if (null != this.ActionCallback) {
                this.ActionCallback(fr);
            }
        }
    }
}
