/*
 * Fetches metadata for one file path and returns it as an ObjItemBase. SendRequestToServer sends
 * the escaped path. EndRequestToServer maps RETURN_STATUS either to a localized failure message
 * or, on "0", to an item built from RETURN_* entries plus the requested path. ActionCallback then
 * receives the result.
 */
using System;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System.IO;

namespace TALRORO.APILibrary.API
{
	/// <summary>
	/// get file detail
	/// </summary>
	public class APIGetFileDetail : APIBase<ObjItemBase>
	{
		/// <summary>
		/// Used both for the request and as the source of ObjPath and ParentID, so the item's path
		/// is the one the caller asked for.
		/// </summary>
		private string FilePath;
		public APIGetFileDetail(string Path)
		{
			this.FilePath = Path;
		}
        public override void SendRequestToServer()
        {
            string url = base.GetBaseUrlWithSessionID(APIURLsPool.API_GetFileDetail);
            string param = string.Format("filePath={0}", Uri.EscapeDataString(this.FilePath));

            base.BeginSendRequest(url + "&" + param, "");
        }
		protected override void EndRequestToServer(FuncResult<bool> fRet)
		{
			FuncResult<ObjItemBase> finalRet = new FuncResult<ObjItemBase>();
            if (fRet.Result)
            {
                string status = "";

                if (mapResults.TryGetValue("RETURN_STATUS", out status))
                {
                    finalRet.status = int.Parse(status);
                    fRet.status = int.Parse(status);
                    if (status != "0")
                    {
						finalRet.Result = false;
                        // Only statuses 1, 2, 4 and 5 get a message. Status 3 or any other value
                        // fails with no description.
                        if (status == "1")
                        {
							finalRet.Description = DictUtil.GetResource("API.NotLogOn");
                        }
                        else if (status == "2")
                        {
							finalRet.Description = DictUtil.GetResource("API.File_NotFind");
                        }
                        else if (status == "4")
                        {
							finalRet.Description = DictUtil.GetResource("API.File_Denied");
                        }
                        else if (status == "5")
                        {
							finalRet.Description = DictUtil.GetResource("API.File_LoadFailed");
                        }
                    }
                    else
                    {
                        // There is no try/catch here, so a missing key throws KeyNotFoundException
                        // out of this method before ActionCallback is reached.
                        ObjItemBase res = new ObjItemBase();
                        res.ObjID = StringUtil.StrToLong(mapResults["RETURN_FILEID"], 0); ;
                        res.CustomerID = StringUtil.StrToLong(mapResults["RETURN_CUSTOMERID"], 0); ;
                        // Uid copies the owner's customer ID from the response. The folder listing
                        // instead fills it from the signed-in customer.
                        res.Uid = res.CustomerID;
                        res.ObjName = mapResults["RETURN_FILENAME"];
                        res.ObjCaption = mapResults["RETURN_FILECAPTION"];
                        res.ObjDescr = mapResults["RETURN_FILEDESCR"];
                        // Both timestamps are parsed and then converted to local time.
                        res.CreateTime = StringUtil.StrToDate(mapResults["RETURN_CREATETIME"]).ToLocalTime();
                        res.ModifyTime = StringUtil.StrToDate(mapResults["RETURN_MODIFYTIME"]).ToLocalTime();
                        res.ObjSize = StringUtil.StrToLong(mapResults["RETURN_FILESIZE"], 0);
                        res.ObjPath = FilePath;
                        
                        // The parent path is lowercased before hashing, so "\Docs\a.txt" and
                        // "\DOCS\b.txt" get the same ParentID. APIGetFileFolderList uses the same
                        // formula, so matching parent paths give matching IDs.
                        res.ParentID = FileSystemUtil.GetParnetFolderPath(FilePath).ToLower().GetStableHashCode();
                        res.ObjType = (int)ObjTypeEnum.File;
                        res.PhotoWidth = StringUtil.StrToLong(mapResults["RETURN_PHOTOWIDTH"], 0);
                        res.PhotoHeight = StringUtil.StrToLong(mapResults["RETURN_PHOTOHEIGHT"], 0);
						res.CreatorID = StringUtil.StrToLong(mapResults["RETURN_CREATORID"],0);
						res.Md5Code = mapResults["RETURN_MD5CODE"];
						res.Permission = StringUtil.StrToDouble(mapResults["RETURN_PERMISSION"], 0);

						finalRet.Result = true;
						finalRet.ObjValue = res;
                    }
                }
                else
                {
					finalRet.Result = false;
                    finalRet.Description = DictUtil.GetResource("API.Error");
                }
            }
            else
            {
				finalRet.Description = fRet.Description;
				finalRet.Result = false;
            }
            if (ActionCallback != null)
            {
                ActionCallback(finalRet);
            }
		}

		
	}
}
