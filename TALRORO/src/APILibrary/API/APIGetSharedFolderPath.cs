/*
 * Holds three request classes that read flat RETURN_ key/value replies. One lists locked items
 * under a folder, and two ask for a publish URL, one keyed by a camera ID and one by a file or
 * folder path. Each SendRequestToServer builds a session URL with escaped query values and starts
 * the request. The base then calls EndRequestToServer, which builds the typed result for
 * ActionCallback. The lock list and the path publish URL parse their values in GetValueFromServer,
 * while the camera request fills its result inline.
 */
using System;
using System.Collections.Generic;
using TALRORO.WindowsPhoneDataEntities.EnumConstant;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.APILibrary.MOD;
using System.Windows;

using TALRORO.APILibrary.API;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    public class APIGetLockPathList : APIBase<List<LockItemInfo>>
    {
        string folderPath;
        bool isRecursive;       //是否递归

        /// <summary>
        /// Recursion defaults to true when the caller gives only a path.
        /// </summary>
        public APIGetLockPathList(string parentPath, bool isrecursive = true)
        {
            folderPath = parentPath;
            isRecursive = isrecursive;
        }

        public override void SendRequestToServer()
        {
            string strURL = GetBaseUrlWithSessionID(APIURLsPool.API_GetLockPathList);
            // The path is escaped, and the flag goes in as bool.ToString(), which gives "True" or
            // "False".
            string strQuery = string.Format("parentPath={0}&isRecursive={1}", Uri.EscapeDataString(folderPath),isRecursive.ToString());
            BeginSendRequest(
                strURL + "&" + strQuery,
                "");
        }

        /// <summary>
        /// A non-zero status sets Result false. Statuses 1, 2 and 30 get the messages below, and
        /// any other code leaves Description unset. The status is written to result as well as
        /// fRet, and a transport failure copies fRet's description.
        /// </summary>
        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            var result = new FuncResult<List<LockItemInfo>>();
            if (fRet.Result == true)
            {
                string status = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out status))
                {
                    result.status = int.Parse(status);
                    fRet.status = int.Parse(status);
                    if (status != "0")
                    {
                        result.Result = false;
                        if (status == "1")
                        {
                            result.Description = DictUtil.GetResource("API.NotLogOn");
                        }
                        else if (status == "2")
                        {
                            result.Description = "Failed";
                        }
                        else if (status == "30")
                        {
                            result.Description = "No file was Locked";
                        }
                    }
                    else
                    {
                        GetValueFromServer(result);
                    }
                }
                else
                {
                    result.Result = false;
                    result.Description = DictUtil.GetResource("API.Error");
                }
            }
            else
            {
                result.Description = fRet.Description;
                result.Result = false;
            }
            if (ActionCallback != null)
            {
                ActionCallback(result);
            }
        }

        protected override void GetValueFromServer(FuncResult<List<LockItemInfo>> fres)
        {
            base.GetValueFromServer(fres);
            // Without RETURN_OBJNAME_NUM, i stays 0 and only the unsuffixed record is tried.
            // Otherwise the value is the highest suffix, so 2 reads none, _1 and _2.
            int i = 0;
            string ObjNameNum = "RETURN_OBJNAME_NUM";
            if (mapResults.ContainsKey(ObjNameNum))
            {
                i = StringUtil.StrToInt(mapResults[ObjNameNum]);
            }
            string _retrunIndex = "";
            List<LockItemInfo> ls = new List<LockItemInfo>();
            for (int k = 0; k <= i; k++)
            {
                if (k == 0)
                {
                    _retrunIndex = "";
                }
                else
                {
                    _retrunIndex = "_" + k.ToString();
                }
                string path;
                // Indexes with no RETURN_OBJPATH are skipped without logging. A record that has a
                // path but lacks another key, or whose date fails to convert, is logged and
                // dropped.
                if(mapResults.TryGetValue("RETURN_OBJPATH" + _retrunIndex, out path))
                {
                    LockItemInfo item = new LockItemInfo();
                    try
                    {
                        item.ObjName = mapResults["RETURN_OBJNAME" + _retrunIndex];
                        item.ObjPath = mapResults["RETURN_OBJPATH" + _retrunIndex];
                        // ObjPath is made to end with the item itself: if it does not already end
                        // with ObjName (case-insensitive), the name is appended with exactly one
                        // backslash. Example: \Docs and a.txt give \Docs\a.txt, \Docs\ also gives
                        // \Docs\a.txt, and \Docs\a.txt is left as it is.
                        if (!item.ObjPath.EndsWith(item.ObjName, StringComparison.OrdinalIgnoreCase))
                        {
                            item.ObjPath += (item.ObjPath.EndsWith("\\", StringComparison.OrdinalIgnoreCase) ? "" : "\\") + item.ObjName;
                        }
                        item.ObjOwner = mapResults["RETURN_OBJOWNER" + _retrunIndex];
                        // Lock and expiration times are both parsed with the UTC string converter.
                        item.ObjLockTime = StringUtil.UTCStringFullToDate(mapResults["RETURN_OBJLOCKTIME" + _retrunIndex]);
                        item.ObjExpirationTime = StringUtil.UTCStringFullToDate(mapResults["RETURN_OBJEXPIREATIONTIME" + _retrunIndex]);
                        item.ObjType = mapResults["RETURN_OBJTYPE" + _retrunIndex];
                        item.ObjLockedBy = mapResults["RETURN_OBJLOCKEDBY" + _retrunIndex];
                        item.ObjOwnerName = mapResults["RETURN_OBJOWNERNAME" + _retrunIndex];
                        item.ObjLockType = mapResults["RETURN_OBJLOCKTYPE" + _retrunIndex];
                        item.ObjLockScope = mapResults["RETURN_OBJLOCKSCROPE" + _retrunIndex];
                        ls.Add(item);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.LogError(ex);
                        continue;
                    }
                }
            }
            fres.ObjValue = ls;
        }
    }

    public class APIGetPublishCameraURL : APIBase<PublishURL>
    {
        private string cameraID = string.Empty;
        public APIGetPublishCameraURL(string aCameraID)
        {
            this.cameraID = aCameraID;
        }
        public override void SendRequestToServer()
        {
            // The camera ID is sent as the path parameter and is escaped with the project's API
            // escaping helper, not Uri.EscapeDataString.
            String UrlToSend = string.Format("{0}&path={1}", GetBaseUrlWithSessionID(APIURLsPool.API_GetPublishUrl), StringUtil.GetAPIEscapeDataString(this.cameraID));
            BeginSendRequest(
                UrlToSend, "");
        }
        /// <summary>
        /// A non-zero status takes its text from the server's RETURN_STATUSDESCR, and a status-0
        /// reply is parsed here without GetValueFromServer. ActionCallback is invoked from both the
        /// transport-success and transport-failure branches.
        /// </summary>
        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            var result = new FuncResult<PublishURL>();
            if (fRet.Result == true)
            {
                string status = "";
                if(mapResults.TryGetValue("RETURN_STATUS",out status ))
                {
                    result.status = int.Parse(status);
                    fRet.status = int.Parse(status);
                    if (status != "0")
                    {
                        result.Result = false;
                        result.Description = mapResults["RETURN_STATUSDESCR"];

                    }
                    else
                    {
                        // Only the share ID and the URL are read, and status 0 sets Result to true
                        // explicitly.
                        PublishURL mu = new PublishURL();
                        mu.SharedID = mapResults["RETURN_SHAREID"];
                        mu.PublishUrl = mapResults["RETURN_PUBLISHURL"];
                        result.Result = true;
                        result.ObjValue = mu;
                    }
                    
                }
                else
                {
                    result.Result = false;
                    result.Description = TALRORO.Common.Util.DictUtil.GetResource("API.Error"); ;
                }

                if (ActionCallback != null)
                {
                    ActionCallback(result); ;
                }
            }
            else
            {
                result.Result = false;
                result.Description = fRet.Description;
                if (ActionCallback != null)
                {
                    ActionCallback(result); ;
                }
            }
        }
    }

    public class APIGetPublishUrl : APIBase<string>
    {
        private string FolderFilePath = string.Empty;
        public APIGetPublishUrl(string aFolderFilePath)
        {
            this.FolderFilePath = aFolderFilePath;
        }
        public override void SendRequestToServer()
        {
            string strURL = GetBaseUrlWithSessionID(APIURLsPool.API_Publish);
            // The path is escaped with UriUtil.EscapeDataString and sent with the one-argument
            // BeginSendRequest overload.
            string strQuery = string.Format("Path={0}", TALRORO.Common.Util.UriUtil.EscapeDataString(FolderFilePath));
            BeginSendRequest(
                strURL + "&" + strQuery);
        }

        /// <summary>
        /// Status handling is passed to the shared endRequestToServer helper, with null as its
        /// second argument.
        /// </summary>
        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            this.endRequestToServer(fRet, null);
        }

        protected override void GetValueFromServer(FuncResult<string> fres)
        {
            base.GetValueFromServer(fres);
            // Only RETURN_PUBLISHURL is read, and it becomes the string result.
            fres.ObjValue = mapResults["RETURN_PUBLISHURL"];
        }
    }

}
