/*
 * Builds the same create-or-edit folder request as APINewEditFolder. Its result is a string
 * instead of a bool: on success it carries the folder ID from RETURN_FOLDERID. A non-empty
 * subfolder name selects create mode with a joined path; otherwise the folder's path and ObjName
 * are sent for an edit. The status codes map onto the same localized messages, and the new result
 * goes to ActionCallback if one is set.
 */
using System;

using TALRORO.Common;
using TALRORO.Common.APIUtil;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    //不接收服务器的传来的Description和Caption
    public class APINewEditFolderEx : APIBase<string>
    {
        /// <summary>
        /// Folder being edited, or the parent of the new subfolder.
        /// </summary>
        private ObjItemBase editObj;
        /// <summary>
        /// A non-empty name means a subfolder is created under editObj.
        /// </summary>
        private string subName;
        public APINewEditFolderEx(ObjItemBase obj, string subFolderName)
        {
            editObj = obj;
            subName = subFolderName;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_NewEditFolder, false);
            string sString;

            // A non-empty subfolder name selects create mode; an empty or null one selects edit
            // mode.
            if (!string.IsNullOrEmpty(subName))
            {
                // A backslash is added only when missing: \Docs with Work and \Docs\ with Work
                // both give \Docs\Work.
                if (editObj.ObjPath.EndsWith("\\"))
                    sString = string.Format("folderPath={0}",UriUtil.EscapeDataString(editObj.ObjPath + subName));
                else
                    sString = string.Format("folderPath={0}",UriUtil.EscapeDataString( editObj.ObjPath + "\\" + subName));
            }
            else
            {
                // Edit mode sends the current path and ObjName as the new folder name.
                sString = string.Format("folderPath={0}&newFolderName={1}",
                    UriUtil.EscapeDataString(editObj.ObjPath), UriUtil.EscapeDataString(editObj.ObjName));
            }

            // A null description or caption is left out of the query; an empty string is still
            // sent.
            if (editObj.ObjDescr != null)
                sString += "&folderDescr=" + UriUtil.EscapeDataString(editObj.ObjDescr);
            if (editObj.ObjCaption != null)
                sString += "&folderCaption=" + UriUtil.EscapeDataString(editObj.ObjCaption);

            BeginSendRequest(url + "&" + sString, "",null, null, null,"");

        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<string> aRet = new FuncResult<string>();
            if (fRet.Result)
            {
                string status = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out status))
                {
                    // int.Parse throws on non-numeric status text. Only the typed result gets the
                    // code here; fRet.status is not set.
                    aRet.status = int.Parse(status);
                    if (status == "0")
                    {
                        aRet.Result = true;
                        string folderID = "";
                        // When the key is missing, TryGetValue leaves folderID null, so the result
                        // can be a success with a null value.
                        mapResults.TryGetValue("RETURN_FOLDERID", out folderID);
                        aRet.ObjValue = folderID;
                        aRet.Description = DictUtil.GetResource("API.Successful");
                    }
                else
                {
                    // Same code table as APINewEditFolder: 1 not logged on, 2 parent, 3 create
                    // failed, 4 name, 5 has file, 7 and 8 permission, 9 update failed, 10 no
                    // space, 11 duplicate. Any other code gets the generic error.
                    aRet.Result = false;
                    if (status == "1")
                    {
                        aRet.Description = DictUtil.GetResource("API.NotLogOn");
                    }
                    else if (status == "2")
                        aRet.Description = DictUtil.GetResource("API.EditFolder_Parent");
                    else if (status == "3")
                        aRet.Description = DictUtil.GetResource("API.EditFolder_CreatFailed");
                    else if (status == "4")
                        aRet.Description = DictUtil.GetResource("API.EditFolder_NameIssue");
                    else if (status == "5")
                        aRet.Description = DictUtil.GetResource("API.EditFolder_ItHaveFile");
                    else if (status == "7")
                        aRet.Description = DictUtil.GetResource("API.Permission");
                    else if (status == "8")
                        aRet.Description = DictUtil.GetResource("API.Permission");
                    else if (status == "9")
                        aRet.Description = DictUtil.GetResource("API.Edit_UpdataFailed");
                    else if (status == "10")
                        aRet.Description = DictUtil.GetResource("API.NoSpace");
                    else if (status == "11")
                        aRet.Description = DictUtil.GetResource("API.EditFolder_Duplicate");
                    else
                        aRet.Description = DictUtil.GetResource("API.Error");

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
            // Without a callback the folder ID is dropped.
            if (this.ActionCallback != null)
            {
                ActionCallback(aRet);
            }
        }
    }
}
