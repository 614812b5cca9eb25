/*
 * Searches under a parent path for objects matching a name and returns them as ObjItemBase
 * entries. SendRequestToServer sends both values escaped in the query string. EndRequestToServer
 * checks RETURN_STATUS, and on 0 walks numbered result keys to build each item. The parent folder
 * itself is skipped. The list, possibly empty, is delivered through ActionCallback.
 */
using System;
using System.Collections.Generic;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// 搜索某个目录下所有得文件夹并返回
    /// </summary>
    public class APISearch : APIBase<List<ObjItemBase>>
    {
        private string ParentPath;
        private string ObjName;

        public APISearch(string parentPath, string objName)
        {
            ParentPath = parentPath;
            ObjName = objName;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_Search);

            string postString = string.Format("parentPath={0}&objName={1}", Uri.EscapeDataString(ParentPath), Uri.EscapeDataString(ObjName));

            BeginSendRequest(url + "&" + postString, "");
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<List<ObjItemBase>> objRet = new FuncResult<List<ObjItemBase>>();
            List<ObjItemBase> objlist = null;
            if (fRet.Result)
            {
                string strValue = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out strValue) == true)
                {
                    objRet.status = int.Parse(strValue);
                    fRet.status = int.Parse(strValue);
                    if (strValue != "0")
                    {
                        objRet.Result = false;
                        // Only statuses 1 and 3 have a message, so other non-zero codes fail with
                        // no description.
                        if (strValue == "1")
                            objRet.Description = DictUtil.GetResource("API.NotLogOn");
                        else if (strValue == "3")
                            objRet.Description = DictUtil.GetResource("API.FolderList_NullParent");
                    }
                    else
                    {
                        // The count comes from RETURN_OBJNAME_NUM and falls back to 0 when the key
                        // is absent or cannot be parsed.
                        int iResultCount = 0;
                        string strKey = "RETURN_OBJNAME_NUM";
                        if (mapResults.ContainsKey(strKey))
                        {
                            iResultCount = StringUtil.StrToInt(mapResults[strKey], 0);
                        }
                        string subIndex = "";
                        string strHead = "RETURN_";
                        objlist = new List<ObjItemBase>();
                        // Index 0 reads unsuffixed keys and index i reads "_i" keys, so a count of
                        // N reads N+1 entries.
                        for (int i = 0; i <= iResultCount; i++)
                        {
                            if (i == 0)
                                subIndex = "";
                            else
                                subIndex = "_" + i.ToString();
                            string objPath = mapResults[strHead + "OBJPATH" + subIndex];//item的URL
                            // Drops entries with an empty path and the parent folder itself,
                            // written with or without a trailing backslash. For example, with
                            // parent "\\A", both "\\A" and "\\A\\" are skipped, but "\\A\\B" is
                            // kept.
                            if (objPath == "" || objPath.CompareTo(ParentPath)==0||objPath.CompareTo(ParentPath+"\\")==0)
                            {
                                continue;
                            }

                            ObjItemBase obj = new ObjItemBase();

                            // Numeric fields that are missing or cannot be parsed fall back to 0
                            // through the StringUtil converters, instead of failing the whole
                            // search.
                            obj.ObjID = StringUtil.StrToLong(mapResults[strHead + "OBJID" + subIndex], 0);
                            obj.ObjName = mapResults[strHead + "OBJNAME" + subIndex];
                            obj.ObjPath = objPath;
                            obj.ObjType = StringUtil.StrToInt(mapResults[strHead + "OBJTYPE" + subIndex], 0);
                            obj.ObjSize = StringUtil.StrToLong(mapResults[strHead + "OBJSIZE" + subIndex], 0);
                            obj.SubFilesCount = StringUtil.StrToInt(mapResults[strHead + "SUBFILESCOUNT" + subIndex], 0);
                            obj.SubFolderCount = StringUtil.StrToInt(mapResults[strHead + "SUBFOLDERSCOUNT" + subIndex], 0);
                            // Server times are parsed and then converted to local time for
                            // display.
                            obj.ModifyTime = StringUtil.StrToDate(mapResults[strHead + "MODIFYTIME" + subIndex]).ToLocalTime();
                            obj.ShareID = StringUtil.StrToLong(mapResults[strHead + "SHAREID" + subIndex], 0);//当前目录所在的共享ID
                            obj.Permission = StringUtil.StrToDouble(mapResults[strHead + "PERMISSIONID" + subIndex], 0);//1是readonly,当前目录的权限
                            // A null MD5 becomes an empty string.
                            obj.Md5Code = mapResults[strHead + "MD5CODE" + subIndex] ?? "";
                            obj.CreatorID = StringUtil.StrToLong(mapResults[strHead + "CREATEID" + subIndex], 0);//创建者的ID
                            obj.CreateTime = StringUtil.StrToDate(mapResults[strHead + "CREATETIME" + subIndex]).ToLocalTime();//创建时间

                            objlist.Add(obj);
                        }
                        objRet.Result = true;
                        objRet.ObjValue = objlist;
                    }

                }
                else
                {
                    // A reply without RETURN_STATUS is reported as an unknown server error.
                    objRet.Result = false;
                    objRet.Description = DictUtil.GetResource("API.ServerUnknowError");
                }
            }
            else
            {
                objRet.Description = fRet.Description;
                objRet.Result = false;
            }

            ActionCallback?.Invoke(objRet);
        }
    }
}
