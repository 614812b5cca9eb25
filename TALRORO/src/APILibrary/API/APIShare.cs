/*
 * Creates a share for a folder. All share options go in the POST body to a session URL.
 * EndRequestToServer turns RETURN_STATUS into a localized message: codes 1–6 each have their own
 * resource key, and other non-zero codes get a generic error. The result is handed to
 * ActionCallback.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    public class APIShare : APIBase<bool>
    {
        long FolderID;
        string ShareName;
        string ShareDescription;
        double PermissionID;
        string SharePassword;
        string FolderPath;
        string SendChgNotification;
        string Users;
        string ShareToGroup;
        string IsShareToAllMembers;

        public APIShare(long folderID, string shareName, string shareDescription, double permissionID, string sharePassword, string folderPath, string sendChgNotification, string users, string shareToGroup, string isShareToAllMembers)
        {
            FolderID = folderID;
            ShareName = shareName;
            ShareDescription = shareDescription;
            PermissionID = permissionID;
            SharePassword = sharePassword;
            FolderPath = folderPath;
            SendChgNotification = sendChgNotification;
            Users = users;
            ShareToGroup = shareToGroup;
            IsShareToAllMembers = isShareToAllMembers;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_Share);

            // The folder id and permission id are formatted directly. The string values are
            // escaped, and searchable is always sent empty. FolderPath is stored by the
            // constructor but is not part of this body.
            string postString = string.Format("folderID={0}&shareName={1}&shareDescr={2}&sharepassword={3}&searchable={4}&isShareToAllMembers={5}&users={6}&shareToGroup={7}&SendChgNotification={8}&permissionID={9}",
                FolderID, ShareName.EscapeDataString(), ShareDescription.EscapeDataString(), SharePassword.EscapeDataString(), "",
                IsShareToAllMembers.EscapeDataString(), Users.EscapeDataString(), ShareToGroup.EscapeDataString(), SendChgNotification.EscapeDataString(), PermissionID);
            BeginSendRequest(url, postString);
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
                    // Status "0" means success, codes 1 through 6 map to specific messages, and
                    // every other code falls to the generic error resource, so a failure always
                    // has some description.
                    if (strValue != "0")
                    {
                        objRet.Result = false;
                        if (strValue == "1")
                            objRet.Description = DictUtil.GetResource("API.NotLogOn");
                        else if (strValue == "2")
                            objRet.Description = DictUtil.GetResource("API.Share_NullShareInfo");
                        else if (strValue == "3")
                            objRet.Description = DictUtil.GetResource("API.Share_DuplicateName");
                        else if (strValue == "4")
                            objRet.Description = DictUtil.GetResource("API.Share_InvalidFolder");
                        else if (strValue == "5")
                            objRet.Description = DictUtil.GetResource("API.OperationFailed");
                        else if (strValue == "6")
                            objRet.Description = DictUtil.GetResource("API.Share_Invalidrecipient");
                        else
                            objRet.Description = DictUtil.GetResource("API.Error");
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
                    objRet.Description = DictUtil.GetResource("API.Error");
                }
            }
            else
            {
                // A transport failure keeps the transport's description.
                objRet.Description = fRet.Description;
                objRet.Result = false;
            }

            ActionCallback?.Invoke(objRet);
        }
    }
}
