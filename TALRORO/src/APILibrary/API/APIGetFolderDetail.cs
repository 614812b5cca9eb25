/*
 * Fetches the details of one folder by path and maps them onto an ObjItemBase for the callback.
 * SendRequestToServer appends the escaped folderPath to the session URL. EndRequestToServer
 * handles the whole reply: it turns RETURN_STATUS into a failure message or, for status 0, into a
 * filled item. Some identity fields are derived from the path passed to the constructor, not from
 * the reply, so their values depend on how the caller writes that path.
 */
using System;

using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.APILibrary.MOD;
using System.Windows;

using TALRORO.APILibrary.API;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    public class APIGetFolderDetail : APIBase<ObjItemBase>
    {     
        
        /// <summary>
        /// The caller's path, sent in the query and reused as ObjPath and as the source of
        /// ParentID.
        /// </summary>
        String FolderPath;
        public APIGetFolderDetail(String Path)
        {
            FolderPath = Path;
        }     
        public override void SendRequestToServer()
        {
            string strURL = GetBaseUrlWithSessionID(APIURLsPool.API_GetFolderDetail, false);
            string strQuery = string.Format("folderPath={0}", Uri.EscapeDataString(FolderPath) );            
            BeginSendRequest(
                strURL + "&" + strQuery,
                "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            var result = new FuncResult<ObjItemBase>();
            if (fRet.Result == true)
            {
                string status = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out status))
                {
                    // int.Parse throws on a non-numeric RETURN_STATUS. The code is stored on both
                    // the callback result and fRet.
                    result.status = int.Parse(status);
                    fRet.status = int.Parse(status);
                    // Codes 1, 2, 4, 5 and 7 get localized messages. Any other nonzero code still
                    // gives Result false, but no Description is set here.
                    if (status != "0")
                    {
                        result.Result = false;
                        if (status == "1")
                        {
                            result.Description = DictUtil.GetResource("API.NotLogOn");
                        }                        
                        else if (status == "2")
                        {                            
                            result.Description = DictUtil.GetResource("API.Folder_NotFind");                                                     
                        }
                        else if (status == "4")
                        {
                            result.Description = DictUtil.GetResource("API.Folder_Denied");
                        }
                        else if (status == "5")
                        {
                            result.Description = DictUtil.GetResource("API.Folder_LoadFailed"); 
                        }
                        else if (status == "7")
                        {
                            result.Description = DictUtil.GetResource("API.Folder_NullInfo");
                        }
                    }
                    else
                    {
                        ObjItemBase item = new ObjItemBase();
                        item.ObjID = StringUtil.StrToLong(mapResults["RETURN_FOLDERID"]);
                        item.CustomerID = StringUtil.StrToLong(mapResults["RETURN_CUSTOMERID"]);
                        // Uid is copied from CustomerID; it has no reply key of its own.
                        item.Uid = item.CustomerID;
                        item.ObjName = mapResults["RETURN_FOLDERNAME"];
                        item.ObjCaption = mapResults["RETURN_FOLDERCAPTION"];
                        item.ObjDescr = mapResults["RETURN_FOLDERDESCR"];
                        // Both server times are converted with ToLocalTime, so the item holds
                        // local times.
                        item.CreateTime = StringUtil.StrToDate(mapResults["RETURN_CREATETIME"]).ToLocalTime();
                        item.ModifyTime = StringUtil.StrToDate(mapResults["RETURN_MODIFYTIME"]).ToLocalTime();
                        item.ObjSize = StringUtil.StrToLong(mapResults["RETURN_FOLDERSIZE"]);
                        // ParentID is the GetStableHashCode of the lower-cased parent path, so two
                        // folder paths whose parents differ only in letter case get equal ParentID
                        // values.
                        item.ParentID = FileSystemUtil.GetParnetFolderPath(FolderPath).ToLower().GetStableHashCode();
                        item.ObjPath = FolderPath;
                        item.ObjType = (int)ObjTypeEnum.Folder;
                        item.CreatorID = StringUtil.StrToLong(mapResults["RETURN_CREATORID"]);
                        item.SubFilesCount = StringUtil.StrToInt(mapResults["RETURN_SUBFILESCOUNT"]);
                        item.SubFolderCount = StringUtil.StrToInt(mapResults["RETURN_SUBFOLDERSCOUNT"]);

                        result.Result = true;
                        result.ObjValue = item;
                    }                    
                }
                else
                {
                    // A reply without RETURN_STATUS counts as a generic API error.
                    result.Result = false;
                    result.Description = TALRORO.Common.Util.DictUtil.GetResource("API.Error");
                }
            }
            else
            {
                // On transport failure the lower layer's description is passed through unchanged.
                result.Description = fRet.Description;
                result.Result = false;
            }
            if (ActionCallback != null)
            {
                ActionCallback(result);
            }
        }
      
    }
}
